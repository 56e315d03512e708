using Pelnevik.Domain;
using Pelnevik.Legacy.Contracts;

namespace Pelnevik.Legacy.Journey;

/// <summary>
/// Applies a publication that the sync carries as a signed snapshot to the journey it
/// belongs to. A book already recorded there, with the same id or the same number, is
/// acknowledged and left as it is. Otherwise the book is recorded together with the
/// snapshot's verified publication time, hash and keys.
/// </summary>
public static class LocalPublications
{
    /// <summary>Whether the shell may acknowledge the change (<c>Ok</c>) and why not.</summary>
    public sealed record Done(LegacyCare Care, bool Ok, string Said);

    public static Done Apply(LegacyCare care, LegacyChange change)
    {
        // Wrong kind, no expedition or no publication all give the same refusal as an unknown
        // journey or an unreadable snapshot.
        if (change.Kind != "publication" || change.Expedition is not { } id ||
            change.Edit?.Publication is not { } book)
            return new Done(care, false, "The sync has not brought this book to this PC.");

        var journey = care.Journeys.FirstOrDefault(j => j.Id == id);
        if (journey is null) return new Done(care, false, "The sync has not brought this book to this PC.");

        // A snapshot is only applied once it verifies: unreadable JSON is not a book.
        var snapshot = PublicationSnapshot.Read(book.Snapshot);
        if (snapshot is null) return new Done(care, false, "The sync has not brought this book to this PC.");

        // Matching on either the id or the number keeps a replayed change from adding a second
        // book, and two books never share a number. A duplicate still returns Ok with nothing to
        // say.
        if ((journey.Publications ?? Array.Empty<LegacyPublication>()).Any(p => p.Id == book.Id || p.Number == book.Number))
            return new Done(care, true, ""); // already here — OK, but nothing said

        var publication = new LegacyPublication(
            book.Id, book.Number, snapshot.Identity.PublishedAt,
            PublicationSnapshot.Hash(book.Snapshot), snapshot.Keys(), book.Snapshot);

        // A null publication list counts as empty, so the first book yields a one-element list;
        // the care is rebuilt rather than changed in place.
        var next = journey with { Publications = [.. journey.Publications ?? Array.Empty<LegacyPublication>(), publication] };
        return new Done(care with
        {
            Journeys = [.. care.Journeys.Select(j => j.Id == id ? next : j)],
        }, true, PublicationRules.Kept(PublicationRules.Name(book.Number), journey.Title));
    }

    /// <summary>
    /// Replays the waiting publication changes in order. Each change that applies is
    /// kept.
    /// </summary>
    public static LegacyCare Rebase(LegacyCare care, IEnumerable<LegacyChange> waiting)
    {
        foreach (var change in waiting)
        {
            if (change.Kind != "publication") continue;
            // Each applied change feeds the next, so order matters: a later change with the same
            // id or number becomes a no-op. Refused changes are skipped without stopping the
            // replay.
            var done = Apply(care, change);
            if (done is { Ok: true }) care = done.Care;
        }
        return care;
    }
}
