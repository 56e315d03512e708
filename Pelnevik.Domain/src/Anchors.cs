using System.Text.Json;

namespace Pelnevik.Domain;

/// <summary>
/// A memory prompt: something to look back at, and the questions that draw out what
/// was there.
/// </summary>
public sealed record Anchor(
    int? Year,
    string Title,
    string Kind,
    IReadOnlyList<string> Questions);

/// <summary>
/// The catalog of anchors, read from the shared file (<c>Rules/anchors.json</c>, also compiled into
/// the app) so this desk and the cards offer the same questions.
/// </summary>
public static class Anchors
{
    /// <summary>
    /// The manifest name comes from the project's root namespace plus the file's folder path, so
    /// moving or renaming the JSON file breaks this lookup.
    /// </summary>
    public const string ResourceName = "Pelnevik.Rules.anchors.json";

    /// <summary>
    /// Property names are lower case because System.Text.Json matches JSON names case-sensitively
    /// by default, and these must equal the file's keys.
    /// </summary>
    private sealed record File(
        Dictionary<string, string[]> questions,
        Raw[] anchors,
        Raw[] personal,
        string[] time);

    private sealed record Raw(int? year, string title, string kind, string[]? ask);

    /// <summary>
    /// Lazy in its default mode caches a thrown exception, so a missing resource fails every later
    /// access the same way and does not retry.
    /// </summary>
    private static readonly Lazy<File> Library = new(() =>
    {
        using var stream = typeof(Anchors).Assembly.GetManifestResourceStream(ResourceName)
                           ?? throw new InvalidOperationException($"{ResourceName} is not embedded.");
        return JsonSerializer.Deserialize<File>(stream)!;
    });

    /// <summary>
    /// An anchor's own questions win. Otherwise the questions for its kind are used, and if the
    /// kind has none, one generic question.
    /// </summary>
    private static Anchor Make(Raw r) => new(
        r.year, r.title, r.kind,
        (IReadOnlyList<string>)(r.ask
                                ?? (Library.Value.questions.TryGetValue(r.kind, out var q)
                                    ? q
                                    : ["What do you remember?"])));

    /// <summary>
    /// This builds a new list on every access, so callers may keep or change the result without
    /// affecting the catalog.
    /// </summary>
    public static IReadOnlyList<Anchor> All => Library.Value.anchors.Select(Make).ToList();

    public static IReadOnlyList<Anchor> Personal => Library.Value.personal.Select(Make).ToList();

    /// <summary>
    /// Anchors.Between below widens the span by one year on each side, so 1990–1995 takes 1989
    /// through 1996. Anchors with no year never match, because a comparison with a null int? is
    /// false. Numbering each anchor within its kind and sorting by that number first deals the
    /// kinds out in turns: every kind's earliest anchor, then every kind's second, and so on. The
    /// last sort puts the picks back in year order.
    /// </summary>
    public static IReadOnlyList<string> TimeQuestions => Library.Value.time;

    /// <summary>Anchors near a span of years, spread across kinds, in year order.</summary>
    public static IReadOnlyList<Anchor> Between(int from, int to, int take = 8) =>
        All.Where(a => a.Year >= from - 1 && a.Year <= to + 1)
            .GroupBy(a => a.Kind)
            .SelectMany(g => g.Select((a, i) => (a, n: i)))
            .OrderBy(x => x.n).ThenBy(x => x.a.Year)
            .Select(x => x.a).Take(take)
            .OrderBy(a => a.Year).ToList();
}
