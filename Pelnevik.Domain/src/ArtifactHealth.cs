using System.Globalization;

namespace Pelnevik.Domain;

/// <summary>
/// The counts behind the practice health dashboard: what the volume is holding, how
/// many of it is healthy, and how much needs attention.
/// </summary>
public sealed record HealthCounts(
    int Healthy,
    int Permission,
    int Missing,
    int Restored,
    int ActionRequired)
{
    /// <summary>Everything the volume is holding.</summary>
    public int Total => Healthy + Permission + Missing;
}

/// <summary>
/// DATA-PRESERVATION-POLICY.md's record of an artifact's state, and before that
/// ARTIFACT-HEALTH-AND-SELF-HEALING.md's: the source's state and the copy's. Kept apart
/// because the two change on their own.
/// </summary>
public static class ArtifactHealth
{
    public const string Available = "available";
    public const string PermissionIssue = "permission";
    public const string MissingSource = "missing";

    // The artifact's state, said apart from how its source is.
    public const string Healthy = "healthy";
    /// <summary>
    /// These state values equal the source-status strings above, so the output of StatusOf can be
    /// returned directly as a state.
    /// </summary>
    public const string Permission = "permission";
    public const string Missing = "missing";
    public const string Unprotected = "unprotected";   // the source is gone and there is no copy
    public const string Restoring = "restoring";       // the source is gone, the copy is coming back
    public const string Restored = "restored";         // opened from the copy, and said to be
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>The headings the card shows.</summary>
    public const string HealthHeading = "Artifact Health";
    public const string RecoveryHeading = "Artifact Recovery In Progress";

    /// <summary>"Update source location" — one thing, spelt the way the card shows it.</summary>
    public const string UpdateSource = "Update source location";

    /// <summary>"Restore it from the archive" — one thing, spelt the way the card shows it.</summary>
    public const string RestoreIt = "Restore it from the archive";

    /// <summary>"Open the restored copy" — one thing, spelt the way the card shows it.</summary>
    public const string OpenRestored = "Open the restored copy";
    public const string NoCopy =
        "Pelnevik has no preservation copy of it, so it cannot be restored. Link it again from where it is now.";
    public const string SourceIsThere =
        "Its source answers, so there is nothing to restore: it opens from where it lives.";
    public const string StillRestoring = "It is still coming back from the archive. This process may take several hours.";
    public const string NotYours = "That artifact is not one you can restore.";
    public const string NotTheSameFile =
        "That link opens a different file (its fingerprint differs from the one linked). Link it as a new artifact instead.";
    public const string SourceUpdated = "Its source location is updated. It opens from there again.";
    public const string ArchiveNotSetUp =
        "Pelnevik's archive is not set up yet, so nothing can be restored from it.";
    public const string Seen = "Noted.";

    /// <summary>A source status, narrowed to available, permission or missing.</summary>
    public static string StatusOf(string said) =>
        said == Available ? Available : said == PermissionIssue ? PermissionIssue : MissingSource;

    /// <summary>
    /// One artifact's state, from what is known of it. A source that answers is healthy
    /// however the copy stands.
    /// </summary>
    public static string Of(string? sourceStatus, bool preserved, bool warmCopy, DateTimeOffset? restored)
    {
        // A null source status, meaning the source has never been checked, counts as healthy, as
        // does a source that answers.
        if (sourceStatus is null || sourceStatus == Available)
            return Healthy;
        // A warm copy is checked before the preserved flag, so a restore in progress or finished
        // outranks the source's plain status.
        if (warmCopy) return restored.HasValue ? Restored : Restoring;
        // Any status other than available or permission becomes missing here. It becomes
        // unprotected only when nothing was preserved.
        return preserved ? StatusOf(sourceStatus) : Unprotected;
    }

    /// <summary>Whether the artifact has fallen out and can still be brought back.</summary>
    public static bool CanRestore(string? state) => state is Missing or Permission;

    /// <summary>The practice dashboard's counts, derived from the artifacts' states.</summary>
    public static HealthCounts Count(IEnumerable<string?> states)
    {
        // Materialized once because the states are scanned once per state value, and the source
        // may be a single-pass query.
        var all = states.ToList();
        int Of(string s) => all.Count(x => x == s);
        // For example, 2 missing, 1 unprotected, 1 restoring and 3 restored give ActionRequired 4
        // and Missing 7. The Missing count includes everything whose source is gone, restored
        // artifacts too.
        int ActionRequired = Of(Missing) + Of(Unprotected) + Of(Restoring);
        return new HealthCounts(
            Healthy: Of(Healthy),
            Permission: Of(Permission),
            Missing: ActionRequired + Of(Restored),
            Restored: Of(Restored),
            ActionRequired: ActionRequired);
    }

    /// <summary>The dashboard rows, in the order the office reads them.</summary>
    public static IReadOnlyList<string> Dashboard(HealthCounts c) =>
    [
        $"Healthy Sources: {c.Healthy}",
        $"Permission Issues: {c.Permission}",
        $"Missing Sources: {c.Missing}",
        $"Restored Artifacts: {c.Restored}",
        $"Action Required: {c.ActionRequired}",
    ];

    /// <summary>
    /// What the artifact card shows of the artifact's state.
    /// </summary>
    public static IReadOnlyList<string> Status(string? state, string? provider, DateTimeOffset? verified,
        DateTimeOffset? restored)
    {
        switch (state)
        {
            case Healthy:
            {
                var rows = new List<string>
                {
                    "Status: Source Available",
                    "Source: " + SourceName(provider),
                };
                // The date is shown in the server's local time zone, with the invariant culture so
                // the separators stay as written whatever the thread culture is.
                string when = verified.HasValue
                    ? verified.Value.ToLocalTime().ToString("MM/dd/yyyy", Invariant)
                    : "not yet";
                rows.Add("Last Verification: " + when);
                return rows;
            }
            case Permission:
                return ["Status: Source Unavailable", "The source asks for a sign-in: its sharing was changed.",
                    "Preservation Copy Available"];
            case Missing:
                return ["Status: Source Unavailable", "Preservation Copy Available", "Recovery Required"];
            case Unprotected:
                return ["Status: Source Unavailable", "No preservation copy was made before the source was lost."];
            case Restoring:
                return [RecoveryHeading];
            case Restored:
                return ["Status: Restored From Preservation Archive", "Original source unavailable.",
                    "Pelnevik successfully restored this artifact from archival storage."];
        }
        // A null or unrecognized state shows no rows instead of throwing.
        return [];
    }

    /// <summary>The name the card gives an artifact's source provider.</summary>
    public static string SourceName(string? provider) =>
        provider == "microsoft365" ? "Microsoft OneDrive" : FileSources.NameOf(provider);

    /// <summary>What a person sees on an artifact whose copy Pelnevik restored.</summary>
    public static IReadOnlyList<string> Provenance(DateTimeOffset restored) =>
    [
        "Preservation Note",
        "This artifact was restored from the Pelnevik Preservation Archive after the original source became unavailable.",
        "Restored: " + restored.ToLocalTime().ToString("MMMM d, yyyy", Invariant),
    ];

    /// <summary>What the artifact owner sees after a restoration.</summary>
    public static IReadOnlyList<string> AfterRestoration(int costCents) =>
    [
        "Artifact Restored",
        "Original source unavailable.",
        "Recovery Cost: " + FrontierFunds.Money(costCents) + " Frontier Funds",
        "Source Health: Needs Attention",
        "Recommended Action: Update source location.",
    ];

    /// <summary>What is shown while a copy is on its way back from the archive.</summary>
    public static readonly IReadOnlyList<string> Recovery =
    [
        "The original source for this artifact is no longer available.",
        "Pelnevik has located a preservation copy and is restoring it from archival storage.",
        "This process may take several hours.",
        "The artifact owner has been notified.",
    ];

    /// <summary>The notice the owner gets when a restoration begins.</summary>
    public static readonly IReadOnlyList<string> Notice =
    [
        "The original source for an artifact appears to be unavailable.",
        "Pelnevik has initiated restoration from the Preservation Archive.",
        "After restoration, we recommend updating the source location to avoid future recovery delays.",
    ];
}
