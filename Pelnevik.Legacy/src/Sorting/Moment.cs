using Pelnevik.Legacy.Sources;

namespace Pelnevik.Legacy.Sorting;

/// <summary>One photograph as placed into a moment: the file itself, what the eyes make of it, and its folded repeats — other files of the moment that are the same picture.</summary>
public sealed record MomentPhoto(IndexedFile File, PhotoLook Look, IReadOnlyList<IndexedFile> Repeats, string? Not)
{
    /// <summary>
    /// Exposes the underlying file's path, so a photo is addressed by the same path as its source
    /// file rather than a copy of its own.
    /// </summary>
    public string Path => File.Path;
}

/// <summary>
/// One moment of the folder — a stretch of photographs close together in time, usually one event.
/// </summary>
public sealed record Moment(
    string Key,
    string Title,
    string? When,
    DateTime? From,
    DateTime? To,
    IReadOnlyList<MomentPhoto> Photos,
    int Count)
{
    /// <summary>How many photographs were folded away as repeats of the ones shown.</summary>
    public int Folded => Count - Photos.Count;

    /// <summary>How many of the shown photographs carry a reason to doubt them.</summary>
    public int ProbablyNot => Photos.Count(p => p.Not is not null);
}
