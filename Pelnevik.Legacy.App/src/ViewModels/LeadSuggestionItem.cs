using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Pelnevik.Domain;
using Pelnevik.Legacy.Contracts;

namespace Pelnevik.Legacy.App.ViewModels;

/// <summary>One suggestion waiting on the Help screen, with the user's note to say back with it.</summary>
public sealed partial class LeadSuggestionItem(LegacyWaiting w) : ObservableObject
{
    public Guid Suggestion { get; } = w.Suggestion;
    public string From { get; } = LeadRules.From(w.Kind, w.Person, w.At.ToLocalTime());
    /// <summary>
    /// Only a correction is quoted, since its wording is what the user is asked to weigh.
    /// </summary>
    public string What { get; } = w.Kind == "correction" ? $"“{w.What}”" : w.What;
    public string? Text { get; } = w.Text is null ? null : $"“{w.Text}”";
    public string NoteFor { get; } = LeadRules.NoteFor(w.Person);
    /// <summary>
    /// Missing text is dropped rather than read as an empty part, so no doubled stops are spoken.
    /// </summary>
    public string Said => string.Join(". ", new[] { From, What, Text }.OfType<string>());
    /// <summary>
    /// Observable, so what the user types as a reply note reaches the view and back.
    /// </summary>
    [ObservableProperty] private string note = "";
}
