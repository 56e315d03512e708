using Pelnevik.Domain;
using Pelnevik.Legacy.Contracts;

namespace Pelnevik.Legacy.Journey;

/// <summary>
/// What the journeys page changes locally: the marks a person places.
/// </summary>
public static partial class LocalPublishing
{
    public static bool Is(string kind) => LegacyChangeKinds.OfPublishing.Contains(kind);

    public sealed record Done(LegacyCare Care, bool Ok, string Said);

    /// <summary>
    /// Marks kept while a later change waited: each waiting mark is applied
    /// in turn to the whole care, and only those that succeed are kept.
    /// </summary>
    public static LegacyCare Rebase(
        LegacyCare care, IEnumerable<(LegacyChange Change, DateTimeOffset At)> waiting)
    {
        foreach (var (change, at) in waiting)
        {
            // Kinds outside the publishing set are passed over here.
            if (!Is(change.Kind)) continue;
            var done = Apply(care, change, at);
            // A mark that fails against the current care is dropped, and later marks build on the
            // care as it stands.
            if (done is { Ok: true }) care = done.Care;
        }
        return care;
    }
}
