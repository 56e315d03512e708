using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;

namespace Pelnevik.Legacy.App.ViewModels;

/// <summary>
/// One file in a knowing's box: its name, what it is and how big, and a picture of it<br />
/// if the file is one. <see cref="Missing" /> is a file that's in the list but not<br />
/// where the app keeps it.
/// </summary>
public sealed record ThreadFileItem(string Path, string Name, string Detail, BitmapSource? Picture, bool Missing)
{
    /// <summary>Whether there's a picture to draw.</summary>
    public bool HasPicture => Picture != null;

    /// <summary>The sound of it: the name, and what a file that has moved away says<br />
    /// besides — so Field can say what has gone without the box being opened.</summary>
    public override string ToString() => Missing ? $"{Name}, {Detail}" : Name;
}

/// <summary>
/// A file the folder holds that belongs to nobody yet: its name and how big. Which<br />
/// knowing it belongs to isn't guessed at; the page offers the ask.
/// </summary>
public sealed record MayBelongItem(string Path, string Name, string Detail)
{
    /// <summary>The sound of it: the name, and that it may belong here.</summary>
    public override string ToString() => $"{Name}, may belong here";
}

/// <summary>
/// One thread laid out on the river: its name, where its card sits and how wide, the<br />
/// state and temperature words its card is drawn with, and the one sentence that<br />
/// voices it. Each card is only ever equal to itself.
/// </summary>
public sealed record RiverThread(
    Guid   Id,
    string Name,
    double Left,
    double Top,
    double Width,
    string State,
    string Temperature,
    string Said)
{
    /// <summary>
    /// Two cards with the same values stay distinct, so a list can tell a redrawn card from the old
    /// one.
    /// </summary>
    public bool Equals(RiverThread? other) => ReferenceEquals(this, other);

    /// <summary>
    /// The hash follows the identity used in Equals; a value-based hash would break lookups.
    /// </summary>
    public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
}
