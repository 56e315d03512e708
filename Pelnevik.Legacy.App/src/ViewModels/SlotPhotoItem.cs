using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Pelnevik.Legacy.App.ViewModels;

/// <summary>
/// One photo on a moment's side of a side-by-side review, and what it is doing there.
/// </summary>
public sealed partial class SlotPhotoItem(string path, string name, bool shown) : ObservableObject
{
    [ObservableProperty]
    private System.Windows.Media.ImageSource? _image;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Spoken))]
    private bool _isLooking;

    /// <summary>
    /// Changing the state also changes the state text, whether it is kept, and what is spoken.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StateText), nameof(IsKept), nameof(Spoken))]
    private string? _state;

    /// <summary>Where the file is, so the menu can open it.</summary>
    public string Path { get; } = path;

    /// <summary>The file's own name, kept as the screen reader's.</summary>
    public string Name { get; } = name;

    /// <summary>
    /// Whether this is the one the moment is showing rather than the one taken again.
    /// </summary>
    public bool Shown { get; } = shown;

    /// <summary>
    /// Only the exact word "kept" counts.
    /// </summary>
    public bool IsKept => State == "kept";

    /// <summary>
    /// Unlike the table, there is no count here, since a side holds one moment.
    /// </summary>
    public string StateText => State switch
    {
        "kept" => "Kept",
        "skipped" => "Skipped",
        _ => ""
    };

    /// <summary>What a reader says about this cell, comma-joined.</summary>
    public string Spoken => string.Join(", ",
        new[]
        {
            Shown ? "The one shown" : "Taken again",
            Name, StateText.ToLowerInvariant(), IsLooking ? "looking at it" : ""
        }.Where(s => !string.IsNullOrEmpty(s)));

    /// <summary>
    /// Lists and screen readers that fall back on ToString speak the same words as the cell.
    /// </summary>
    public override string ToString() => Spoken;
}
