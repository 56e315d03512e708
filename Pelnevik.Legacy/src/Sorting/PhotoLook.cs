namespace Pelnevik.Legacy.Sorting;

/// <summary>
/// What a photograph looks like, read from its pixels — kept against the file's
/// path, size and modification time, so a changed file is read again.
/// </summary>
public sealed record PhotoLook(
    string Path,
    long Size,
    DateTime Modified,
    string? Quick,
    PictureStats? Stats);
