using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Pelnevik.Legacy.Sorting;

namespace Pelnevik.Legacy.App.ViewModels;

/// <summary>
/// One photo on the sort screen, and what the table says about it.
/// </summary>
public sealed partial class TablePhotoItem : ObservableObject
{
    [ObservableProperty]
    private System.Windows.Media.ImageSource? _image;

    /// <summary>
    /// Changing the state also changes which words are kept, skipped and spoken, so each dependent
    /// is raised with it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsKept), nameof(IsSkipped), nameof(StateText), nameof(Spoken))]
    private string? _state;

    /// <summary>
    /// The count only shows in the kept text, as "Kept 3" where three moments keep the photo.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StateText), nameof(Spoken))]
    private int _keptHere;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Spoken))]
    private string? _caption;

    public TablePhotoItem(MomentPhoto photo) => Photo = photo;

    /// <summary>What the record calls the photo.</summary>
    public MomentPhoto Photo { get; }

    /// <summary>Where the file is, so the menu can open it.</summary>
    public string Path => Photo.Path;

    /// <summary>The file's own name, kept as the screen reader's.</summary>
    public string Name => Photo.File.Name;

    /// <summary>
    /// The reasons this photo is probably not one to keep, if any.
    /// </summary>
    public string? Not => Photo.Not == null ? null : $"Probably not: {Photo.Not}";

    /// <summary>What the rest of the burst is, if there is any.</summary>
    public string? RepeatsText => Photo.Repeats.Count == 0 ? null : $"and {Photo.Repeats.Count} like it";

    /// <summary>
    /// Says where the photo is being kept and settles the words that speak for it.
    /// </summary>
    public void Stand(IReadOnlyDictionary<string, string> choices)
    {
        // The count is set before the state so that the state's change notices already see the new
        // count.
        KeptHere = PhotoChoices.KeptIn(Photo, choices).Count;
        State = PhotoChoices.SlotState(Photo, choices);
    }

    /// <summary>
    /// Only the exact words "kept" and "skipped" count; any other state, or none, gives an empty
    /// state text.
    /// </summary>
    public bool IsKept => State == "kept";

    public bool IsSkipped => State == "skipped";

    /// <summary>
    /// A photo kept in one moment reads "Kept"; kept in two or more it reads, for example, "Kept
    /// 2".
    /// </summary>
    public string StateText => State switch
    {
        "kept" => KeptHere > 1 ? $"Kept {KeptHere}" : "Kept",
        "skipped" => "Skipped",
        _ => ""
    };

    /// <summary>What a reader says about this cell, comma-joined.</summary>
    public string Spoken => string.Join(", ",
        new[] { Name, StateText.ToLowerInvariant(), RepeatsText, Not, Caption }.Where(s => !string.IsNullOrEmpty(s)));

    /// <summary>
    /// Lists and screen readers that fall back on ToString speak the same words as the cell.
    /// </summary>
    public override string ToString() => Spoken;
}
