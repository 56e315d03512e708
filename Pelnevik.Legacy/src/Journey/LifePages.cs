/*
 * Builds the legacy page models for a thread, the people and places overviews, and single person
 * and place pages from LifeRows. Each builder asks LifeReader or HolderRules for a view of the
 * rows, then maps its rows and tuples into Legacy records. The id-based builders return null when
 * that view is null. Optional text is trimmed or dropped through Blank, and counts are formatted
 * with the "N0" format. The thread, person and place pages all map their gathered items through
 * the shared Gathered mapper and take the kind list from Kinds, and each page passes its own route
 * path as the last argument.
 */
namespace Pelnevik.Legacy.Journey;

using System;
using System.Collections.Generic;
using System.Linq;
using Pelnevik.Domain;
using Pelnevik.Legacy.Contracts;

public static class LifePages
{
    /// <summary>
    /// Returns null when LifeReader finds no thread for the id. The caller supplies lanterns, which
    /// is only shown as a fact, and now, which is only used to word the "Worked on" fact. The
    /// temperature choices are only those Lifecycle allows for the thread's current state.
    /// </summary>
    public static LegacyThreadPage Thread(LifeRows rows, Guid id, int lanterns, DateTimeOffset now)
    {
        var t = LifeReader.Thread(rows, id);
        if (t is null) return null;
        var th = t.Thread;
        return new LegacyThreadPage(th.Id, th.Name, LifeReader.Kicker(th), th.State, Lifecycle.Words(th.State),
            th.Temperature,
            Lifecycle.AllowedTemperatures(th.State).Select(x => new LegacyChoice(x, Lifecycle.TemperatureName(x))).ToList(),
            th.Description,
            new[]
            {
                new LegacyFact("Stories", t.Stories.ToString("N0")),
                new LegacyFact("Gathered", t.Gathered.Count.ToString("N0")),
                new LegacyFact("Connections", LifeReader.Connections(rows, id).ToString("N0")),
                new LegacyFact("Age", LifeReader.Age(th.BeganLabel, t.FirstYear, th.BeganYear, th.CreatedAt)),
                new LegacyFact("Worked on", LifeReader.LastWorked(th.LastWorkedAt, now)),
                new LegacyFact("Lanterns", lanterns.ToString("N0"))
            },
            t.Connections.Select(c => new LegacyThreadLink(c.Item1.Id, c.Item1.Name, c.Item1.Temperature)).ToList(),
            LifeReader.Adventurer,
            Kinds,
            Gathered(t.Gathered),
            t.People.Select(p => new LegacyNamed(p.Id, p.Name, Blank(p.Relation))).ToList(),
            t.Places.Select(p => new LegacyNamed(p.Id, p.Name, Blank(p.YearsLabel))).ToList(),
            t.Questions.Select(q => new LegacyQuestion(q.Id, q.Text)).ToList(),
            Worlds.All.Select(w => new LegacyChoice(w.Key, w.Name)).ToList(),
            t.InWorlds.ToList(),
            $"/thread/{th.Id}");
    }

    /// <summary>
    /// Closest and influential people become cards, and the other groups become short notes or
    /// named entries. The unfinished note picks the noun by count, so 1 gives "1 question still
    /// open" and 3 gives "3 questions still open".
    /// </summary>
    public static LegacyPeoplePage People(LifeRows rows, DateTimeOffset now)
    {
        var v = HolderRules.People(rows, now);
        return new LegacyPeoplePage(v.Count,
            v.Closest.Select(x => Card(x.Item1, x.Item2)).ToList(),
            v.Influential.Select(x => Card(x.Item1, x.Item2)).ToList(),
            v.Rediscovered.Select(x => new LegacyHolderNote(x.Item1.Id, x.Item1.Name, x.Item3)).ToList(),
            v.Unfinished.Select(x => new LegacyHolderNote(x.Item1.Id, x.Item1.Name,
                $"{x.Item2} {(x.Item2 == 1 ? "question" : "questions")} still open")).ToList(),
            v.EmptyChair.Select(x => new LegacyNamed(x.Item1.Id, x.Item1.Name, Blank(x.Item1.Relation))).ToList(),
            v.Recent.Select(x => new LegacyNamed(x.Item1.Id, x.Item1.Name, Blank(x.Item1.Relation))).ToList());
    }

    /// <summary>
    /// Mirrors People for places. A hidden place's note spells out its mention, story and people
    /// counts, for example "Mentioned 4 times. Stories: 2. People: 1.".
    /// </summary>
    public static LegacyPlacesPage Places(LifeRows rows, DateTimeOffset now)
    {
        var v = HolderRules.Places(rows, now);
        return new LegacyPlacesPage(v.Count,
            v.Influential.Select(x => Card(x.Item1, x.Item2)).ToList(),
            v.Map.Select(p => new LegacyNamed(p.Id, p.Name, Blank(p.YearsLabel))).ToList(),
            v.Hidden.Select(x => new LegacyHolderNote(x.Item1.Id, x.Item1.Name,
                $"Mentioned {x.Item2.Mentioned} times. Stories: {x.Item2.Stories}. People: {x.Item2.People}.")).ToList(),
            v.EmptyLot.Select(x => new LegacyNamed(x.Item1.Id, x.Item1.Name, Blank(x.Item1.YearsLabel))).ToList(),
            v.Forgotten.Select(p => new LegacyNamed(p.Id, p.Name, Blank(p.YearsLabel))).ToList(),
            v.Recent.Select(x => new LegacyNamed(x.Item1.Id, x.Item1.Name, Blank(x.Item1.YearsLabel))).ToList());
    }

    /// <summary>
    /// Returns null when HolderRules finds no such person.
    /// </summary>
    public static LegacyHolderPage Person(LifeRows rows, Guid id)
    {
        var v = HolderRules.Person(rows, id);
        if (v is null) return null;
        var p = v.Person;
        // For yourself the state is "You" and the relation is left off. Otherwise it is "Person"
        // or "No longer here", followed by the relation when there is one, so an absent aunt gives
        // "No longer here · aunt".
        var state = (p.IsSelf ? "You" : p.Present ? "Person" : "No longer here") + (p.Relation is null || p.IsSelf ? "" : " · " + p.Relation);
        // Only open questions are listed. A lineage is shown only with at least two entries, and
        // the current person is marked "here". The place-only slots get empty arrays and no
        // location.
        return new LegacyHolderPage(p.Id, "person", p.Name, state,
            new[]
            {
                new LegacyFact("Known since", p.KnownSince ?? "Not said"),
                new LegacyFact("Thread connections", v.Facts.Threads.Count.ToString("N0")),
                new LegacyFact("Stories", v.Facts.Stories.ToString("N0")),
                new LegacyFact("Gathered", v.Facts.ArtifactIds.Count.ToString("N0"))
            },
            Blank(p.Notes), !p.Present,
            "What comes to mind?", System.Array.Empty<string>(), Kinds,
            Gathered(v.Gathered),
            v.Facts.Threads.Select(t => new LegacyThreadLink(t.Item1, t.Item2, null)).ToList(),
            v.MyThreads.Select(t => new LegacyChoice(t.Id.ToString(), t.Name)).ToList(),
            v.Questions.Where(q => q.Status == "open").Select(q => new LegacyQuestion(q.Id, q.Text)).ToList(),
            v.Lineage.Count < 2 ? new List<LegacyNamed>() : v.Lineage.Select(x => new LegacyNamed(x.Id, x.Name, x.Id == p.Id ? "here" : null)).ToList(),
            v.FlowingThrough,
            System.Array.Empty<LegacyNamed>(), System.Array.Empty<LegacyNamed>(), System.Array.Empty<LegacyNamed>(),
            null, $"/people/{p.Id}");
    }

    /// <summary>
    /// Returns null when HolderRules finds no such place.
    /// </summary>
    public static LegacyHolderPage Place(LifeRows rows, Guid id)
    {
        var v = HolderRules.Place(rows, id);
        if (v is null) return null;
        var p = v.Place;
        // Builds the state from the existence flag and the kind, so a vanished farm gives "Place ·
        // No longer there · farm".
        var state = "Place" + (p.StillExists ? "" : " · No longer there") + (p.Kind is null ? "" : " · " + p.Kind);
        return new LegacyHolderPage(p.Id, "place", p.Name, state,
            new[]
            {
                new LegacyFact("Stories", v.Facts.Stories.ToString("N0")),
                new LegacyFact("People", v.People.Count.ToString("N0")),
                new LegacyFact("Threads", v.Facts.Threads.Count.ToString("N0")),
                new LegacyFact("Years", HolderRules.Years(p, v.Facts))
            },
            Blank(p.Notes), !p.StillExists,
            "When you think about this place, what comes to mind first?", HolderRules.Recall,
            Kinds, Gathered(v.Gathered),
            v.Facts.Threads.Select(t => new LegacyThreadLink(t.Item1, t.Item2, null)).ToList(),
            System.Array.Empty<LegacyChoice>(), System.Array.Empty<LegacyQuestion>(),
            System.Array.Empty<LegacyNamed>(), System.Array.Empty<string>(),
            v.People.Select(x => new LegacyNamed(x.Id, x.Name, Blank(x.Relation))).ToList(),
            v.Before.Select(x => new LegacyNamed(x.Id, x.Name, Blank(x.YearsLabel))).ToList(),
            v.After.Select(x => new LegacyNamed(x.Id, x.Name, Blank(x.YearsLabel))).ToList(),
            p.Latitude is double lat && p.Longitude is double lon ? LegacyPlaces.Said(lat, lon, p.Precision, p.PlacedBy) : null,
            $"/places/{p.Id}");
    }

    /// <summary>
    /// Shows at most six thread links. The final flag is set when the person is no longer present.
    /// </summary>
    private static LegacyHolderCard Card(PersonRow p, HolderFacts f) =>
        new(p.Id, p.Name, Blank(p.Relation), f.Threads.Take(6).Select(t => new LegacyThreadLink(t.Item1, t.Item2, null)).ToList(), !p.Present);

    /// <summary>
    /// Same card shape as for a person, but it uses the years label, and the flag is set when the
    /// place no longer exists.
    /// </summary>
    private static LegacyHolderCard Card(PlaceRow p, HolderFacts f) =>
        new(p.Id, p.Name, Blank(p.YearsLabel), f.Threads.Take(6).Select(t => new LegacyThreadLink(t.Item1, t.Item2, null)).ToList(), !p.StillExists);

    /// <summary>
    /// Linked items get a source line from FileSources along with their health and status. Attached
    /// items get a description of their file type, and null health and status. Provenance is set
    /// only when RestoredAt has a value.
    /// </summary>
    public static IReadOnlyList<LegacyGathered> Gathered(IEnumerable<GatheredRow> gathered) =>
        gathered.Select(a => new LegacyGathered(a.Id, ArtifactKinds.Name(a.Kind), a.Title, a.When,
            ArtifactKinds.Shown(a.Body),
            a.IsLinked ? FileSources.Line(a.Provider, a.SourceStatus, a.VerifiedAt, a.Preserved) : Attached(a.FileType),
            a.Url, false, a.IsLinked,
            a.IsLinked ? a.Health : null,
            a.IsLinked ? ArtifactHealth.Status(a.Health, a.Provider, a.VerifiedAt, a.RestoredAt) : null,
            a.RestoredAt is { } restoredAt ? ArtifactHealth.Provenance(restoredAt) : null)).ToList();

    /// <summary>
    /// Hands the content type straight to ArtifactKinds.Attached, so callers outside this class
    /// word attachments the same way.
    /// </summary>
    public static string Attached(string contentType) => ArtifactKinds.Attached(contentType);

    /// <summary>
    /// Null, empty and whitespace-only text all become null, and anything else is trimmed, so "
    /// aunt " gives "aunt". Pages then show nothing rather than a blank label.
    /// </summary>
    private static string Blank(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    /// <summary>
    /// Built once when the class is initialized, and the same list instance is handed to every
    /// page.
    /// </summary>
    public static IReadOnlyList<LegacyChoice> Kinds { get; } = ArtifactKinds.All.Select(k => new LegacyChoice(k.Item1, k.Item2)).ToList();
}
