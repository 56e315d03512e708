namespace Pelnevik.Legacy.Sorting;

/// <summary>
/// One thing said aloud about a photograph: the sound file it was kept in, how long it ran,
/// the words heard in it once they are written down, and when it was said.
/// </summary>
public sealed record Recording(string Id, string Path, string File, double Seconds, string? Words, DateTimeOffset At);
