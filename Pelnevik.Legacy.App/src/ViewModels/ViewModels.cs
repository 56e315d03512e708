namespace Pelnevik.Legacy.App.ViewModels;

using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Pelnevik.Legacy.Contracts;
using Sorting = Pelnevik.Legacy.Sorting;

/// <summary>
/// One band of the river timeline: the years it covers, where it is drawn, and
/// what it reads aloud.
/// </summary>
public sealed record RiverYear(int From, int To, double Left, double Top, double Width, double Height, bool Unexplored, string Text, double Weight, string Said)
{
    /// <summary>
    /// Two bands with the same years, place and words are still different bands; equality and
    /// hashing go by reference, so a list can hold identical-looking entries and find, select or
    /// remove each one on its own.
    /// </summary>
    public bool Equals(RiverYear? other) => ReferenceEquals(this, other);

    public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
}

/// <summary>
/// One label on the river timeline, drawn at its own place beside the bands.
/// </summary>
public sealed record RiverLabel(double Left, double Top, string Text)
{
    /// <summary>What this says when it is the one in the crosshair, and the label either way.</summary>
    public string Said => Text;

    /// <summary>
    /// Equality and hashing go by reference, not by value, so two labels with the same text and
    /// place stay distinct items in a list.
    /// </summary>
    public bool Equals(RiverLabel? other) => ReferenceEquals(this, other);

    public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
}

/// <summary>
/// One period of the record named above the band it covers.
/// </summary>
public sealed record RiverPeriod(string Name, double Left, double Width)
{
    public double Top => 8;

    /// <summary>The same words the label says, which are all there is of it.</summary>
    public string Said => Name;

    /// <summary>
    /// Compared by reference, so periods with the same name and extent remain separate items.
    /// </summary>
    public bool Equals(RiverPeriod? other) => ReferenceEquals(this, other);

    public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
}

/// <summary>
/// One mark on the river timeline, carrying the words it says.
/// </summary>
public sealed record RiverMark(double Left, double Top, string Said)
{
    /// <summary>
    /// Compared by reference, so marks at the same place saying the same words remain separate
    /// items.
    /// </summary>
    public bool Equals(RiverMark? other) => ReferenceEquals(this, other);

    public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
}

/// <summary>
/// One year where threads bunch together on the river timeline, read aloud
/// with the threads it holds.
/// </summary>
public sealed record RiverDense(int Year, string Threads)
{
    /// <summary>What this says when it is the one in the crosshair.</summary>
    public string Said => $"{Year}: {Threads}";

    /// <summary>
    /// Compared by reference, so two entries for the same year remain separate items.
    /// </summary>
    public bool Equals(RiverDense? other) => ReferenceEquals(this, other);

    public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
}

/// <summary>
/// One recording in the library, with the words for what its listen button
/// says, re-announced whenever playing changes.
/// </summary>
public sealed partial class RecordingItem : ObservableObject
{
    public RecordingItem(Sorting.Recording recording) => this.Recording = recording;

    public Sorting.Recording Recording { get; }

    public string Said => Sorting.Spoken.Said(this.Recording);

    [ObservableProperty]
    private bool playing;

    public string ListenSaid => this.Playing ? "Stop listening" : "Listen";

    /// <summary>
    /// ListenSaid is computed, so nothing raises its change by itself; without this the button
    /// would keep saying "Listen" while playing.
    /// </summary>
    partial void OnPlayingChanged(bool value) => this.OnPropertyChanged(nameof(this.ListenSaid));
}

/// <summary>
/// One photograph's small picture, filled in once it has been read.
/// </summary>
public sealed partial class ThumbItem : ObservableObject
{
    public ThumbItem(string path) => this.Path = path;

    public string Path { get; }

    [ObservableProperty]
    private ImageSource? image;
}

/// <summary>
/// One moment of the day as the photo library sees it.
/// </summary>
public sealed partial class MomentItem : ObservableObject
{
    public MomentItem(Sorting.Moment moment)
    {
        this.Moment = moment;
        // Only photos whose Not is null count as keepers here; with none, the strip is empty, and
        // past five the rest are left out.
        this.Strip = new ObservableCollection<ThumbItem>(
            moment.Photos.Where(p => p.Not == null).Take(5).Select(p => new ThumbItem(p.Path)));
        this.standing = string.Empty;
    }

    public Sorting.Moment Moment { get; private set; }

    public string Title => this.Moment.Title;

    public string When => this.Moment.When;

    /// <summary>
    /// Up to five of this moment's keepers in their order.
    /// </summary>
    public ObservableCollection<ThumbItem> Strip { get; }

    /// <summary>
    /// A count of 3 with 1 folded and 2 probably not reads "3 photos, 1 a repeat folded away, 2
    /// probably not ones to keep".
    /// </summary>
    public string Counted
    {
        get
        {
            // Only exactly one takes the singular; zero reads "0 photos".
            string said = this.Moment.Count == 1 ? "1 photo" : $"{this.Moment.Count} photos";
            if (this.Moment.Folded > 0)
            {
                said += this.Moment.Folded == 1 ? ", 1 a repeat folded away" : $", {this.Moment.Folded} of them repeats folded away";
            }

            if (this.Moment.ProbablyNot > 0)
            {
                said += this.Moment.ProbablyNot == 1 ? ", 1 probably not one to keep" : $", {this.Moment.ProbablyNot} probably not ones to keep";
            }

            return said;
        }
    }

    /// <summary>
    /// How the list reads this moment's choices: blank until something in it
    /// has been kept or skipped.
    /// </summary>
    [ObservableProperty]
    private string standing;

    /// <summary>
    /// Whether nothing in this moment is left to look at.
    /// </summary>
    [ObservableProperty]
    private bool decided;

    [ObservableProperty]
    private string? caption;

    public void Stand(IReadOnlyDictionary<string, string> choices)
    {
        (int kept, int skipped, int left) = Sorting.PhotoChoices.Tally(this.Moment, choices);
        // A moment with nothing left to look at counts as decided even when nothing in it was kept
        // or skipped.
        this.Decided = left == 0;
        // Stays blank until at least one choice is made, so Spoken ends with an empty tail for
        // untouched moments.
        this.Standing = kept + skipped == 0 ? string.Empty
            : left == 0 ? $"Kept {kept}, skipped {skipped}."
            : $"Kept {kept}, skipped {skipped}, {left} still to look at.";
    }

    /// <summary>
    /// Standing comes last so a blank one adds nothing spoken after the counts.
    /// </summary>
    public string Spoken => $"{this.Title}, {this.When}. {this.Counted}. {this.Standing}";

    public override string ToString() => this.Spoken;
}
