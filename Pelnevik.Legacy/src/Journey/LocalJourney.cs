/*
 * Applies a person's change to an immutable journey and returns the new journey with an accepted
 * flag and a message; it also folds rows the library has just written back into the journey. Every
 * step builds a new record with `with` and never edits one in place. Apply handles starting an
 * expedition and placing or clearing the knot's arrangement. Follow runs a fixed sequence of
 * steps, each passing its journey to the next, so a thread added early is visible to the later
 * steps. KnotOf returns the knot that all of these steps edit, and WithThread, WithoutThread and
 * WithWorlds keep threads, links and the knot in step.
 */
using System;
using System.Linq;
using Pelnevik.Domain;
using Pelnevik.Legacy.Contracts;

namespace Pelnevik.Legacy.Journey;

/// <summary>
/// THE ARCH, LOCALLY.
///
/// Here the declarations already live in SQLite, the people already share one
/// library, and there is no second copy to fetch. So the only thing the arch
/// needs NAMED is where the arrangement is (<see cref="KnotOf"/>): the stored
/// one, or the one computed from the rows this library already has.
/// </summary>
public static class LocalJourney
{
    /// <summary>The word stored with an expedition begun here, in the column
    /// that says where it came from.</summary>
    public const string Founded = "Founded";

    /// <summary>
    /// Any kind not matched below passes through as accepted, with the journey unchanged and an
    /// empty message.
    /// </summary>
    public static JourneyEdit Apply(LegacyJourney journey, LegacyChange change)
    {
        // A refusal returns the journey untouched and the flag false.
        JourneyEdit No(string said) => new JourneyEdit(journey, false, said);

        switch (change.Kind)
        {
            case "expedition":
            {
                // A change needs both an expedition id and its begin block. Without either,
                // nothing is made.
                if (change.Expedition is not { } id || change.Begin is not { } b)
                    return No("There is nothing in that change.");

                // ¿Nothing to understand? Then there is no expedition.
                if (string.IsNullOrWhiteSpace(b.Purpose))
                    return No("Say what you are trying to understand.");

                // A non-null problem text means the title is refused, and that text becomes the
                // message.
                if (ExpeditionTitles.Problem(b.Title) is { } problem)
                    return No(problem);

                // The world must resolve to a known World, whose Key is what gets stored.
                if (Pelnevik.Domain.Worlds.Of(b.World) is not { } world)
                    return No("Choose the World where people will first find it.");

                // The cleaned title is used for both the stored title and the duplicate key below.
                var title = ExpeditionTitles.Clean(b.Title);

                // Only threads this library knows may be started in.
                var known = journey.Threads.Select(t => t.Id).ToHashSet();
                // A missing list counts as empty. Unknown ids are dropped and repeats are removed:
                // with only a known, [a, x, a] becomes [a].
                var threads = (b.Threads ?? [])
                    .Where(known.Contains)
                    .Distinct()
                    .ToList();

                var key = ExpeditionTitles.Key(title);
                // A match by the same id comes first. Otherwise a founded expedition whose title
                // has the same key is reused, so beginning the same title twice joins rather than
                // duplicates.
                var had = journey.Expeditions.FirstOrDefault(e => e.Id == id)
                    ?? journey.Expeditions.FirstOrDefault(e => e.Founder && ExpeditionTitles.Key(e.Title) == key);
                if (had is not null)
                {
                    // Only the threads grow, with repeats removed. The existing title, purpose and
                    // world stay as they were, and the change still counts as accepted.
                    var joined = had with
                    {
                        Threads = had.Threads.Concat(threads).Distinct().ToList(),
                    };
                    return new JourneyEdit(
                        journey with
                        {
                            Expeditions = journey.Expeditions.Select(e => e.Id == had.Id ? joined : e).ToList(),
                        },
                        true,
                        $"{had.Title} was already yours.");
                }

                // The purpose is kept to at most 1000 characters.
                var purpose = b.Purpose.Trim(); var expedition = new LegacyExpedition(id, title,
                    purpose.Length > 1000 ? purpose[..1000] : purpose,
                    world.Key, Founded, true, threads);
                // The new expedition goes to the front of the list. Its Founder flag is true,
                // which lets a later begin with the same title find it by key.
                return new JourneyEdit(
                    journey with { Expeditions = [expedition, .. journey.Expeditions] }, true,
                    $"{title} has begun, private to you until you chart it.");
            }

            case "arrange":
            {
                // An unreadable arrangement is refused without touching the stored knot.
                if (change.Arrangement is not { } arrangement)
                    return No("That arrangement could not be read. Nothing changed.");

                // With no stored knot, the computed one is the base, and placing it stores it from
                // then on.
                var knot = KnotOf(journey);

                // The last place sent for a thread or world is the one that counts.
                var threads = (arrangement.Threads ?? [])
                    .GroupBy(t => t.Id)
                    .ToDictionary(g => g.Key, g => g.Last().Angle);
                // For worlds the whole last entry is kept, both angle and radius. If threads
                // [(t,10),(t,20)] are sent, t ends at 20.
                var worlds = (arrangement.Worlds ?? [])
                    .GroupBy(w => w.Id)
                    .ToDictionary(g => g.Key, g => g.Last());

                // Only threads and worlds already in the knot are placed. Ids not in the knot are
                // ignored, and anything not sent keeps its current place.
                var placed = knot with
                {
                    Threads = knot.Threads
                        .Select(t => threads.TryGetValue(t.Id, out var angle) ? t with { Angle = angle } : t)
                        .ToList(),
                    Worlds = knot.Worlds
                        .Select(w => worlds.TryGetValue(w.Id, out var place)
                            ? w with { Angle = place.Angle, Radius = place.Radius }
                            : w)
                        .ToList(),
                };
                // Storing the knot means later KnotOf calls return it instead of computing one.
                return new JourneyEdit(journey with { Knot = placed }, true, "Kept where you put it.");
            }

            case "unarrange":
            {
                var knot = KnotOf(journey);
                // Only the positions are cleared. Threads, crossings and forming stay, and the
                // knot is stored even if it was computed.
                var bare = knot with
                {
                    Threads = knot.Threads.Select(t => t with { Angle = null }).ToList(),
                    Worlds = knot.Worlds.Select(w => w with { Angle = null, Radius = null }).ToList(),
                };
                return new JourneyEdit(journey with { Knot = bare }, true, "Your knot is back in its own arrangement.");
            }

            default:
                // An empty message with the flag true, so unknown kinds are not treated as
                // failures.
                return new JourneyEdit(journey, true, "");
        }
    }

    /// ¿WHERE does the arrangement live in this library? Where one was stored,
    /// there; otherwise it is COMPUTED from the threads and the thread-to-thread
    /// links this library already has, with nothing placed.
    public static LegacyKnot KnotOf(LegacyJourney journey)
    {
        // A stored knot always wins over computing one.
        if (journey.Knot is { } knot)
            return knot;

        // Crossings are made only from links whose two ends are both threads of this journey. Each
        // computed thread has empty or false extras and no placement, and the knot has no forming
        // threads and no worlds. The result is not stored here.
        var ids = journey.Threads.Select(t => t.Id).ToHashSet();
        return new LegacyKnot(
            journey.Threads
                .Select(t => new LegacyKnotThread(t.Id, t.Name, t.State, t.StateName,
                    null, "", false, false, 0, Array.Empty<string>(), t.Worlds, null, null))
                .ToList(),
            journey.Links
                .Where(l => l.FromKind == "thread" && l.ToKind == "thread"
                    && ids.Contains(l.FromId) && ids.Contains(l.ToId))
                .Select(l => new LegacyKnotCrossing(l.FromId, l.ToId, l.Kind, null))
                .ToList(),
            Array.Empty<LegacyKnotThread>(),
            Array.Empty<LegacyKnotWorld>());
    }

    /// <summary>
    /// Brings the journey in step with what a change just wrote to the library:
    /// new people, places and threads, moved places, a thread's worlds, archived
    /// threads, threads drawn into the knot, inheritance, forming threads, and
    /// accepted links.
    /// </summary>
    public static LegacyJourney Follow(LegacyJourney journey, LifeRows life, LegacyChange change)
    {
        // A change without an edit has nothing to follow.
        if (change.Edit is not { } e)
            return journey;

        // Each step below replaces j, and the order matters: new threads must be in j before
        // worlds, draw-in and links are worked out.
        var j = journey;

        if (e.New is { } made)
        {
            // The person is added only if the row exists, is not the self, and is not already in
            // the journey.
            if (life.People.FirstOrDefault(p => p.Id == made && !p.IsSelf) is { } person
                && j.People.All(p => p.Id != made))
                j = j with
                {
                    People = [.. j.People, new LegacyEntity(person.Id, "person", person.Name, person.Relation,
                        null, null, null, null, null, null, true)],
                };

            // The place is added only when it is not already present. Its description comes from
            // Entity.
            if (life.Places.FirstOrDefault(p => p.Id == made) is { } place
                && j.Places.All(p => p.Id != made))
                j = j with { Places = [.. j.Places, Entity(place)] };

            // Only acknowledged threads join the journey.
            if (life.Threads.FirstOrDefault(t => t.Id == made && t.Acknowledged) is { } thread
                && j.Threads.All(t => t.Id != made))
                j = WithThread(j, thread);
        }

        // Null ids are skipped. Each place is refreshed only if it is both in the library and in
        // the journey.
        foreach (var id in new[] { e.Place, e.New }.OfType<Guid>())
        {
            if (life.Places.FirstOrDefault(p => p.Id == id) is not { } row
                || j.Places.FirstOrDefault(p => p.Id == id) is not { } shown)
                continue;

            // If nothing differs, the place keeps its record. Otherwise all four position fields
            // are copied together.
            if (shown.Latitude == row.Latitude && shown.Longitude == row.Longitude
                && shown.Precision == row.Precision && shown.PlacedBy == row.PlacedBy)
                continue;

            j = j with
            {
                Places = j.Places.Select(p => p.Id == id
                    ? p with { Latitude = row.Latitude, Longitude = row.Longitude, Precision = row.Precision, PlacedBy = row.PlacedBy }
                    : p).ToList(),
            };
        }

        // A name-based lookup: the thread whose id is e.New, or else the one whose name matches
        // the cleaned e.Name ignoring case. The result is null when neither exists.
        Guid? Named() =>
            life.Threads.FirstOrDefault(t => t.Id == e.New)?.Id
            ?? (e.Name is null
                ? null
                : life.Threads.FirstOrDefault(t =>
                    string.Equals(t.Name, LifeNames.CleanName(e.Name), StringComparison.OrdinalIgnoreCase))?.Id);

        // A thread's worlds are recomputed only for "worlds" changes, which name the thread, and
        // "thread" changes, which find it by id or name.
        Guid? worldsOf = change.Kind switch
        {
            "worlds" => e.Thread,
            "thread" => Named(),
            _ => null,
        };
        if (worldsOf is { } worldsThread)
            j = WithWorlds(j, worldsThread, life);

        // An archive edit removes the thread only if the library row now carries an ArchivedAt.
        Guid? archived = change.Kind == "unfinished" && e.Kind == "archive"
            && e.Thread is { } gone
            && life.Threads.FirstOrDefault(t => t.Id == gone)?.ArchivedAt is not null
                ? e.Thread
                : null;
        if (archived is { } archivedThread)
            j = WithoutThread(j, archivedThread);

        // An archived thread is kept out of draw-in, so it is not added back right after being
        // removed.
        Guid? drawnIn = change.Kind switch
        {
            "unfinished" when archived is not null => null,
            "unfinished" or "pull" => e.Thread,
            "theme" or "begin" or "holder-thread" => Named(),
            "thread-connect" when e.Other is null => Named(),
            _ => null,
        };
        // A thread is drawn in only if it is acknowledged and its state belongs in the knot.
        if (drawnIn is { } c
            && life.Threads.FirstOrDefault(t => t.Id == c && t.Acknowledged && Lifecycle.InKnot(t.State)) is { } drawnRow)
        {
            if (j.Threads.All(t => t.Id != c))
            {
                // A thread the journey lacks is added to its threads and to the knot together.
                j = WithThread(j, drawnRow);
            }
            else
            {
                // A thread already in the journey but missing from the knot goes into the knot
                // only. This stores a knot even when one was computed.
                var knot = KnotOf(j);
                if (knot.Threads.All(t => t.Id != c))
                    j = j with
                    {
                        Knot = knot with
                        {
                            Threads = [.. knot.Threads, new LegacyKnotThread(drawnRow.Id, drawnRow.Name, drawnRow.State,
                                Lifecycle.Words(drawnRow.State), drawnRow.Temperature, Lifecycle.Strength(0, 0, 0, 0, 0),
                                drawnRow.Inherited, drawnRow.IsRecovery, 0, Array.Empty<string>(), Array.Empty<string>(),
                                null, null)],
                        },
                    };
            }
        }

        // The inherited flag is synced only in a stored knot, and only when it differs from the
        // row.
        if (change.Kind == "thread-inherited" && e.Thread is { } ih
            && life.Threads.FirstOrDefault(t => t.Id == ih) is { } ihRow
            && j.Knot is { } inherited
            && inherited.Threads.Any(t => t.Id == ih && t.Inherited != ihRow.Inherited))
            j = j with
            {
                Knot = inherited with
                {
                    Threads = inherited.Threads
                        .Select(t => t.Id == ih ? t with { Inherited = ihRow.Inherited } : t)
                        .ToList(),
                },
            };

        // A thread that was drawn in, or one being let go, leaves the forming list.
        if ((drawnIn ?? (change.Kind == "let-go" ? e.Thread : null)) is { } away
            && j.Knot is { } formingKnot
            && formingKnot.Forming.Any(t => t.Id == away))
            j = j with
            {
                Knot = formingKnot with { Forming = formingKnot.Forming.Where(t => t.Id != away).ToList() },
            };

        if (j.Knot is { } drawnKnot)
        {
            var drawn = drawnKnot.Threads.Select(t => t.Id).ToHashSet();
            // Only accepted links between two threads already in the knot become crossings.
            var accepted = life.Links
                .Where(l => l.Status == "accepted" && l.FromKind == "thread" && l.ToKind == "thread"
                    && drawn.Contains(l.FromId) && drawn.Contains(l.ToId))
                .Select(l => new LegacyKnotCrossing(l.FromId, l.ToId, l.Kind, l.Note))
                .Distinct()
                .ToList();
            var kept = drawnKnot.Crossings.Where(accepted.Contains).ToList();
            // Existing crossings that are still accepted keep their order, and new ones are added
            // after them. Stored [AB, BC] with accepted [BC, CD] gives [BC, CD].
            var crossings = kept.Concat(accepted.Where(x => !kept.Contains(x))).ToList();
            // The knot is replaced only when the crossings actually differ.
            if (!crossings.SequenceEqual(drawnKnot.Crossings))
                j = j with { Knot = drawnKnot with { Crossings = crossings } };
        }

        // A link is added only when both ends are things the journey holds.
        var knownIds = j.Threads.Select(t => t.Id)
            .Concat(j.People.Select(p => p.Id))
            .Concat(j.Places.Select(p => p.Id))
            .ToHashSet();
        var have = j.Links.Select(l => (l.FromKind, l.FromId, l.ToKind, l.ToId, l.Kind)).ToHashSet();
        string[] kinds = ["thread", "person", "place"];
        // Links are only added here, never removed. Duplicates are spotted by the full kind, id
        // and link-kind tuple.
        var added = life.Links
            .Where(l => l.Status == "accepted" && kinds.Contains(l.FromKind) && kinds.Contains(l.ToKind)
                && knownIds.Contains(l.FromId) && knownIds.Contains(l.ToId)
                && !have.Contains((l.FromKind, l.FromId, l.ToKind, l.ToId, l.Kind)))
            .Select(l => new LegacyLink(l.FromKind, l.FromId, l.ToKind, l.ToId, l.Kind))
            .ToList();

        // Nothing added means the same journey is returned.
        return added.Count == 0 ? j : j with { Links = [.. j.Links, .. added] };
    }

    /// <summary>
    /// The description falls back from the years label to the kind, then to a short form of the
    /// notes.
    /// </summary>
    static LegacyEntity Entity(PlaceRow p) =>
        new LegacyEntity(p.Id, "place", p.Name, p.YearsLabel ?? p.Kind ?? Brief(p.Notes), p.FromYear,
            p.Latitude, p.Longitude, p.Precision, p.PlacedBy, p.ToYear, p.StillExists);

    static string? Brief(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        // Text longer than 80 characters is cut to 77, trailing spaces are trimmed, and "..." is
        // added, so the result never exceeds 80. A 100-character note becomes at most 80.
        return text.Trim().Length > 80 ? text.Trim()[..77].TrimEnd() + "..." : text.Trim();
    }

    /// <summary>
    /// The thread goes, and so does every link touching it at either end. A stored knot also loses
    /// its copy, its crossings, its forming entry and its world memberships; a knot is never
    /// computed here.
    /// </summary>
    public static LegacyJourney WithoutThread(LegacyJourney j, Guid id)
    {
        j = j with
        {
            Threads = j.Threads.Where(t => t.Id != id).ToList(),
            Links = j.Links.Where(l => l.FromId != id && l.ToId != id).ToList(),
        };
        if (j.Knot is { } knot)
            j = j with
            {
                Knot = knot with
                {
                    Threads = knot.Threads.Where(t => t.Id != id).ToList(),
                    Crossings = knot.Crossings.Where(c => c.A != id && c.B != id).ToList(),
                    Forming = knot.Forming.Where(t => t.Id != id).ToList(),
                    Worlds = knot.Worlds
                        .Select(w => w.Threads.Contains(id) ? w with { Threads = w.Threads.Where(t => t != id).ToList() } : w)
                        .ToList(),
                },
            };
        return j;
    }

    /// <summary>
    /// Callers check that the thread is absent first. The thread starts with no worlds, and its
    /// began year fills both year fields.
    /// </summary>
    static LegacyJourney WithThread(LegacyJourney j, ThreadRow t)
    {
        j = j with
        {
            Threads = [.. j.Threads, new LegacyThread(t.Id, t.Name, t.State, Lifecycle.Name(t.State),
                Array.Empty<string>(), t.BeganYear, t.BeganYear)],
        };
        // Threads whose state is outside the knot join the journey only.
        if (!Lifecycle.InKnot(t.State))
            return j;

        var knot = KnotOf(j);
        var drawn = new LegacyKnotThread(t.Id, t.Name, t.State, Lifecycle.Words(t.State), t.Temperature,
            Lifecycle.Strength(0, 0, 0, 0, 0), t.Inherited, t.IsRecovery, 0,
            Array.Empty<string>(), Array.Empty<string>(), null, null);
        // A knot computed from the threads above already holds this one; it is drawn once.
        return j with { Knot = knot with { Threads = [.. knot.Threads.Where(x => x.Id != t.Id), drawn] } };
    }

    /// A thread's worlds are the worlds its accepted links point at; the knot's
    /// copy of the thread and each world's member list follow them.
    static LegacyJourney WithWorlds(LegacyJourney j, Guid thread, LifeRows life)
    {
        // Threads not shown in the journey are left alone.
        if (j.Threads.FirstOrDefault(t => t.Id == thread) is not { } shown)
            return j;

        // World ids come from accepted thread-to-world links out of this thread.
        var ids = life.Links
            .Where(l => l.FromKind == "thread" && l.FromId == thread && l.ToKind == "world" && l.Status == "accepted")
            .Select(l => l.ToId)
            .ToHashSet();
        // Only ids among the domain's Worlds give keys and names. Membership below uses every
        // linked id.
        var worlds = Pelnevik.Domain.Worlds.All.Where(w => ids.Contains(w.Id)).ToList();
        var keys = worlds.Select(w => w.Key).ToList();
        // Journey threads hold world keys, compared as sets so order does not matter.
        if (!shown.Worlds.ToHashSet().SetEquals(keys))
            j = j with { Threads = j.Threads.Select(t => t.Id == thread ? t with { Worlds = keys } : t).ToList() };

        // Only a stored knot that holds this thread is touched.
        if (j.Knot is not { } knot || knot.Threads.All(t => t.Id != thread))
            return j;

        // The knot's copy of the thread holds world names, not keys.
        var names = worlds.Select(w => w.Name).ToList();
        var threads = knot.Threads
            .Select(t => t.Id != thread || t.Worlds.ToHashSet().SetEquals(names) ? t : t with { Worlds = names })
            .ToList();
        // Membership follows the links. With links only to W1, W1 gains the thread if it lacked
        // it, and W2 loses it if it had it.
        var knotWorlds = knot.Worlds
            .Select(w => ids.Contains(w.Id) == w.Threads.Contains(thread)
                ? w
                : w with
                {
                    Threads = ids.Contains(w.Id)
                        ? [.. w.Threads, thread]
                        : w.Threads.Where(x => x != thread).ToList(),
                })
            .ToList();

        // The knot is rebuilt only when its threads or worlds changed.
        if (!threads.SequenceEqual(knot.Threads) || !knotWorlds.SequenceEqual(knot.Worlds))
            return j with { Knot = knot with { Threads = threads, Worlds = knotWorlds } };
        return j;
    }
}
