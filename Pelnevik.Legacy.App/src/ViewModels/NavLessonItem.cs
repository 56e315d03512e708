/*
 * Editable lesson rows where Words starts as the fixed Text, keeping the original beside the edit.
 * There are also immutable rows for missing pieces.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Pelnevik.Legacy.App.ViewModels;

public sealed partial class NavLessonItem : ObservableObject
{
    public NavLessonItem(Guid id, string text)
    {
        Id = id;
        Text = text;
        _words = text;
    }

    public Guid Id { get; }
    public string Text { get; }

    [ObservableProperty] private string _words;
}

/// A piece the memory is missing, said honestly.
public sealed record NavGapItem(string Says, string Label);
