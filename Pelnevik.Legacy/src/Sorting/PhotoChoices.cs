using Pelnevik.Legacy.Sources;

namespace Pelnevik.Legacy.Sorting;

/// <summary>
/// The light table's rules over the choices kept by path ("kept" or "skipped"): a slot is one
/// photograph of a moment with the frames taken again beneath it, and it stands as kept when any
/// of its frames is kept, and otherwise as its own photograph stands.
/// </summary>
public static class PhotoChoices
{
    /// <summary>"kept" when any frame of the slot is kept; otherwise the slot's own photo's choice, null when it has none.</summary>
    public static string? SlotState(MomentPhoto photo, IReadOnlyDictionary<string, string> choices) =>
        KeptIn(photo, choices).Count > 0 ? "kept" : choices.GetValueOrDefault(photo.Path);

    /// <summary>The frames of the slot that are kept, its own photo first, then the ones taken again in their order.</summary>
    public static IReadOnlyList<IndexedFile> KeptIn(MomentPhoto photo, IReadOnlyDictionary<string, string> choices) =>
        Frames(photo).Where(f => choices.GetValueOrDefault(f.Path) == "kept").ToList();

    /// <summary>Keeping a slot keeps its own photo; the ones taken again are left as they are.</summary>
    public static IReadOnlyDictionary<string, string> Keep(MomentPhoto photo) =>
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { [photo.Path] = "kept" };

    /// <summary>Skipping a slot skips its own photo and every one taken again with it.</summary>
    public static IReadOnlyDictionary<string, string> Skip(MomentPhoto photo) =>
        Frames(photo).DistinctBy(f => f.Path, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(f => f.Path, _ => "skipped", StringComparer.OrdinalIgnoreCase);

    /// <summary>Every slot of the moment kept, as <see cref="Keep"/> keeps one.</summary>
    public static IReadOnlyDictionary<string, string> KeepAll(Moment moment) => All(moment, Keep);

    /// <summary>Every slot of the moment skipped, as <see cref="Skip"/> skips one.</summary>
    public static IReadOnlyDictionary<string, string> SkipAll(Moment moment) => All(moment, Skip);

    /// <summary>How many slots of the moment stand kept, how many skipped, and how many have no choice yet.</summary>
    public static (int kept, int skipped, int undecided) Tally(Moment moment, IReadOnlyDictionary<string, string> choices)
    {
        var states = moment.Photos.Select(p => SlotState(p, choices)).ToList();
        var kept = states.Count(s => s == "kept");
        var skipped = states.Count(s => s == "skipped");
        return (kept, skipped, states.Count - kept - skipped);
    }

    /// <summary>The place of the first slot with no choice yet; -1 when every slot has one.</summary>
    public static int FirstOpen(Moment moment, IReadOnlyDictionary<string, string> choices)
    {
        for (var i = 0; i < moment.Photos.Count; i++)
            if (SlotState(moment.Photos[i], choices) is not ("kept" or "skipped")) return i;
        return -1;
    }

    private static IEnumerable<IndexedFile> Frames(MomentPhoto photo) => new[] { photo.File }.Concat(photo.Repeats);

    private static IReadOnlyDictionary<string, string> All(Moment moment, Func<MomentPhoto, IReadOnlyDictionary<string, string>> each)
    {
        // Later slots write over earlier ones, should two slots share a path.
        var all = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (path, state) in moment.Photos.SelectMany(each)) all[path] = state;
        return all;
    }
}
