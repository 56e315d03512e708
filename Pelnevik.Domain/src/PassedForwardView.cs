namespace Pelnevik.Domain;

// What a thread carries, and whether your family's eyes can follow it — shaped in the
// Rules, no runtime. The page only writes it out.
public sealed record InfluenceLine(ThreadRow Thread,
    IReadOnlyList<string> InheritedFrom, IReadOnlyList<string> StrengthenedBy,
    IReadOnlyList<string> AppliedIn, IReadOnlyList<string> PassedTo, IReadOnlyList<string> Changed)
{
    /// <summary>
    /// With no sources this is the bare thread name; with two it reads "Name · from A, B".
    /// </summary>
    public string InheritedSaid => Thread.Name + (InheritedFrom.Count > 0 ? " · from " + string.Join(", ", InheritedFrom) : "");
    /// <summary>
    /// There is no empty check, so an empty list still yields the "changed " prefix.
    /// </summary>
    public string ChangedSaid => "changed " + string.Join(", ", Changed);
    public string PassedSaid => "passed to " + string.Join(", ", PassedTo);
    public string Earned => Lifecycle.Words(Thread.State);

    /// <summary>
    /// Each list adds its line only when it has entries, always in this order. Changed never
    /// appears here.
    /// </summary>
    public IReadOnlyList<string> FactLines =>
    [
        .. (InheritedFrom.Count > 0 ? new[] { "Inherited from " + string.Join(", ", InheritedFrom) } : []),
        .. (StrengthenedBy.Count > 0 ? new[] { "Strengthened by " + string.Join(", ", StrengthenedBy) } : []),
        .. (AppliedIn.Count > 0 ? new[] { "Applied in " + string.Join(", ", AppliedIn) } : []),
        .. (PassedTo.Count > 0 ? new[] { "Passed to " + string.Join(", ", PassedTo) } : []),
    ];
}

public sealed record StillBeingWritten(ThreadRow Thread, string Words);

// What has reached the viewer, who they reached, and what the passed hand gave.
// Viewer: "family", any other viewer, or null for the writer.
public sealed record PassedForwardView(
    IReadOnlyList<InfluenceLine> Inherited, IReadOnlyList<InfluenceLine> Shaped,
    IReadOnlyList<InfluenceLine> PassedForward, IReadOnlyList<StillBeingWritten> StillBeingWritten,
    IReadOnlyList<InfluenceLine> Persisted, int AllThreads,
    IReadOnlyList<string> Final,
    IReadOnlyList<LessonRow> LetterLessons,
    string? Viewer, IReadOnlyList<PersonRow> Family)
{
    /// <summary>
    /// Only Persisted, Inherited, PassedForward and StillBeingWritten count here, so a view holding
    /// just Shaped, Final or LetterLessons entries still reads as empty.
    /// </summary>
    public bool Nothing => Persisted.Count + Inherited.Count + PassedForward.Count + StillBeingWritten.Count == 0;
    public string PersistedHeading => $"Threads that persisted, of the {AllThreads} in your knot";
    /// <summary>
    /// Null means the writer and shows no banner. Any viewer other than "family" gets the
    /// stranger's wording.
    /// </summary>
    public string ViewerSaid => Viewer == null ? "" :
        $"Seen through {(Viewer == "family" ? "your family's" : "a stranger's")} eyes: only threads you have shared with {(Viewer == "family" ? "Family or made public" : "everyone")}, and only the strongest.";
}
