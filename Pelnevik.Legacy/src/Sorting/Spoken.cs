using System.Globalization;
using System.Text.RegularExpressions;

namespace Pelnevik.Legacy.Sorting;

/// <summary>
/// What was said aloud about a photograph: how long one voice note may run, the words heard
/// made into a sentence, and how a kept recording reads.
/// </summary>
public static class Spoken
{
    private static readonly CultureInfo En = CultureInfo.GetCultureInfo("en-US");

    /// <summary>The longest one voice note runs; past it the recorder says it has stopped.</summary>
    public static readonly TimeSpan Longest = TimeSpan.FromMinutes(5);

    /// <summary>
    /// The words as heard, made into a sentence: runs of white space become one space, the ends
    /// are trimmed, the first letter is upper-cased and a full stop ends it unless it already ends
    /// in ".", "!" or "?". Null when nothing was heard.
    /// </summary>
    public static string? Tidy(string words)
    {
        var said = Regex.Replace(words, @"\s+", " ").Trim();
        if (said.Length == 0) return null;
        said = char.ToUpper(said[0], En) + said[1..];
        return said.EndsWith('.') || said.EndsWith('!') || said.EndsWith('?') ? said : said + ".";
    }

    /// <summary>The words of the most recent recording that has any written down; null when none has.</summary>
    public static string? LatestWords(IReadOnlyList<Recording> recordings) =>
        recordings.Where(r => !string.IsNullOrWhiteSpace(r.Words)).MaxBy(r => r.At)?.Words;

    /// <summary>
    /// How a recording reads: when it was said and how long it ran, then its words when they are
    /// written down — "Said 4 September 2025, 3:12 PM, 42 seconds: It was Rome."
    /// </summary>
    public static string Said(Recording recording)
    {
        var said = $"Said {recording.At.ToString("d MMMM yyyy, h:mm tt", En)}, {Length(recording.Seconds)}";
        return string.IsNullOrWhiteSpace(recording.Words) ? said + "." : $"{said}: {recording.Words}";
    }

    /// <summary>"1 second", "42 seconds", "1 minute", "2 minutes 5 seconds": whole seconds, never under one.</summary>
    private static string Length(double seconds)
    {
        var all = Math.Max(1, (int)Math.Round(seconds));
        string Of(int n, string unit) => n == 1 ? $"1 {unit}" : $"{n} {unit}s";
        if (all < 60) return Of(all, "second");
        return all % 60 == 0 ? Of(all / 60, "minute") : $"{Of(all / 60, "minute")} {Of(all % 60, "second")}";
    }
}
