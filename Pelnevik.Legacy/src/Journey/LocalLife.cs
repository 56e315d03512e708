/*
 * Applies one named change to a snapshot of a person's life rows and returns a LocalEdit holding
 * the rows, a success flag and a sentence to show. Apply copies the incoming rows into a private
 * Working object and resolves the thread, person and place the edit names. It then switches on the
 * change kind, and each case checks its input, edits the working lists through Replace, Link,
 * Touch, Gather and the name lookups, and ends with fail, done or gone. A failed change hands back
 * the input rows untouched, so any edit made before the failure is dropped. Story keeps step
 * positions in order, and small helpers trim text, compare names and check positions.
 */
using Pelnevik.Domain;
using Pelnevik.Legacy.Contracts;

namespace Pelnevik.Legacy.Journey;

/// <summary>
/// Stateless: every call builds its own Working copy, so calls share nothing but their arguments.
/// </summary>
public static class LocalLife
{
    /// <summary>
    /// Shared failure sentences, used by every case whose thread, person or place id does not
    /// resolve in the working rows.
    /// </summary>
    public const string NoThread = "That thread is not in your Journey any more.";
    public const string NoPerson = "That person is not in your Journey any more.";
    public const string NoPlace = "That place is not in your Journey any more.";
    /// <summary>
    /// Gather accepts a link on its own, so its message mentions documents; the gather-about and
    /// gather-at cases need a title or body, hence the shorter NothingToKeep.
    /// </summary>
    public const string NothingToGather = "Write a few words, or add a photo or document.";
    public const string NothingToKeep = "Write a few words, or add a photo.";

    /// <summary>Apply one change to a seed or upstream pull.</summary>
    public static LocalEdit Apply(LifeRows rows, LegacyChange change, DateTimeOffset now)
    {
        // A change without an edit fails before any copying, returning the rows it was given.
        var e = change.Edit;
        if (e is null) return new LocalEdit(rows, false, "There is nothing in that change.");
        // All later reads and writes go through this copy; the rows passed in are only read.
        var life = new Working(rows, now);
        var id = e.Thread;
        // Each lookup yields null both when the edit gives no id and when the id is not among the
        // rows, so a case cannot tell those apart except by checking e.Thread, e.Person or e.Place
        // again. These are the rows as they stood before the change; once a case replaces one, the
        // local variable no longer equals the stored row.
        var thread = id is not null ? life.Threads.FirstOrDefault(t => t.Id == id) : null;
        var personId = e.Person;
        var person = personId is not null ? life.People.FirstOrDefault(p => p.Id == personId) : null;
        var placeId = e.Place;
        var place = placeId is not null ? life.Places.FirstOrDefault(p => p.Id == placeId) : null;
        // fail returns the original rows, discarding anything the working copy gained; done
        // returns the working rows; gone also runs them through LifeFacts.Refresh with the same
        // moment before returning.
        LocalEdit fail(string said) => new(rows, false, said);
        LocalEdit done(string said) => new(life.Rows(), true, said);
        LocalEdit gone(string said) => new(Pelnevik.Domain.LifeFacts.Refresh(life.Rows(), now), true, said);
        switch (change.Kind)
        {
            case "gather":
                if (thread is null) return fail(NoThread);
                var url = e.Url;
                if (url is { Length: > 0 } && !(Uri.TryCreate(url.Trim(), UriKind.Absolute,
                    out var u) && (u.Scheme == "http" || u.Scheme == "https")))
                    return fail("A link starts with https:// or http://.");
                // At least one of title, body or link must hold non-space text.
                if (string.IsNullOrWhiteSpace(e.Title) && string.IsNullOrWhiteSpace(e.Body)
                    && string.IsNullOrWhiteSpace(e.Url)) return fail(NothingToGather);
                // Only the one resolved thread is attached, while the people and place ids from
                // the edit pass straight through to Gather.
                life.Gather(e, new[] { thread.Id }, e.People ?? Array.Empty<Guid>(), e.Places ?? Array.Empty<Guid>());
                return done("Gathered. The knot grows.");
            case "temperature":
                if (thread is null) return fail(NoThread);
                // A temperature outside Lifecycle.Temperatures clears the value instead of
                // failing, so an unknown word ends in "No temperature set."
                var hot = life.Replace(thread, thread with
                {
                    Temperature = Lifecycle.Temperatures.Contains(e.Temperature)
                        ? e.Temperature : null,
                });
                return done(hot.Temperature is null
                    ? "No temperature set."
                    : $"{hot.Name} feels {Lifecycle.TemperatureName(hot.Temperature).ToLowerInvariant()}.");
            case "thread-person":
                if (thread is null) return fail(NoThread);
                // NameProblem's own wording is replaced by a question; only its null or non-null
                // result matters here.
                if (NameProblem(e.Name) is not null) return fail("Who was it?");
                // Only the first piece LifeReader.Split returns is used; PersonNamed reuses a
                // person whose name matches case-insensitively, or adds one with e.New as its id.
                var about = life.PersonNamed(LifeReader.Split(e.Name).First(), e.New);
                // Relation is filled from Detail only when the person has none yet, and Present
                // can only be turned off: e.Gone sets it false, otherwise it keeps its stored
                // value.
                about = life.Replace(about, about with
                {
                    Relation = about.Relation ?? Blank(e.Detail, 120),
                    Present = !e.Gone && about.Present,
                });
                life.Link("person", about.Id, "thread", thread.Id, "in");
                life.Touch(thread);
                return done($"{about.Name} is part of this thread now.");
            case "thread-place":
                if (thread is null) return fail(NoThread);
                if (NameProblem(e.Name) is not null) return fail("Where was it?");
                var where = life.PlaceNamed(LifeReader.Split(e.Name).First(), e.New);
                // Detail is read as years text; when present it is stored as the label and
                // Mentions.Years supplies the from and to years kept beside it.
                var years = Blank(e.Detail, 120);
                if (years is not null)
                {
                    var (from, to) = Mentions.Years(years);
                    where = life.Replace(where, where with { YearsLabel = years, FromYear = from, ToYear = to });
                }
                // Link adds the person-in-thread or place-in-thread row once; repeating the change
                // accepts a suggested link instead of duplicating it.
                life.Link("place", where.Id, "thread", thread.Id, "in");
                life.Touch(thread);
                return done($"{where.Name} is part of this thread now.");
            case "ask":
                if (string.IsNullOrWhiteSpace(e.Body)) return fail("What would you like to know?");
                // A thread takes precedence when both thread and person resolve. Only the person
                // question is trimmed and cut to 380 characters before LifeReader.Ask; the thread
                // question passes the body as written.
                if (thread is not null)
                    life.Questions.Add(new QuestionRow(e.New ?? Guid.NewGuid(),
                        LifeReader.Ask(e.Body), "thread", thread.Id, "open", now));
                else if (person is not null)
                    life.Questions.Add(new QuestionRow(e.New ?? Guid.NewGuid(),
                        LifeReader.Ask(e.Body.Trim()[..Math.Min(e.Body.Trim().Length, 380)]), "person", person.Id,
                        "open", now));
                else return fail(e.Thread is not null ? NoThread : NoPerson);
                return done("A question worth exploring, kept.");
            case "rest":
                // An unknown question id changes nothing and the change still reports "It can
                // rest."
                var resting = life.Questions.FirstOrDefault(q => q.Id == e.Question);
                if (resting is not null) life.Replace(resting, resting with { Status = "resting" });
                return done("It can rest.");
            case "worlds":
                if (thread is null) return fail(NoThread);
                // Materialised with ToList because the removal below tests membership against this
                // fixed set while Links is being changed.
                var mine = life.Links
                    .Where(l => l.FromKind == "thread" && l.FromId == thread.Id && l.ToKind == "world")
                    .ToList();
                // Only accepted world links whose ToId Worlds.OfId recognises count as current;
                // LifeNames.WorldsPlan compares those keys with the requested ones and yields what
                // to add and what to remove.
                var (add, remove) = LifeNames.WorldsPlan(
                    from l in mine where l.Status == "accepted"
                    let w = Worlds.OfId(l.ToId) where w is not null select w!.Key,
                    e.Worlds ?? Array.Empty<string>());
                foreach (var k in add) life.Links.Add(new LinkRow(
                    "thread", thread.Id, "world", Worlds.Of(k).Id, "in", "accepted"));
                // Removal is limited to this thread's own world links, of any status, pointing at
                // that world.
                foreach (var k in remove)
                    life.Links.RemoveAll(l => mine.Contains(l) && l.ToId == Worlds.Of(k).Id);
                return done(LifeNames.WorldsSaid(add, remove));
            case "person":
                if (NameProblem(e.Name) is not null) return fail("Who is it?");
                // NameProblem already capped the trimmed name at 120, so this cut keeps it as it
                // is.
                var personName = e.Name.Trim()[..Math.Min(e.Name.Trim().Length, 120)];
                // A person already present under the same name, ignoring case, is left unchanged:
                // Detail and Gone only apply to a newly made person.
                var kept = life.People.FirstOrDefault(p => Same(p.Name, personName));
                if (kept is null)
                    life.People.Add(kept = new PersonRow(e.New ?? Guid.NewGuid(), personName,
                        Blank(e.Detail, 120), null, null, !e.Gone, false, now, now));
                return done($"{kept.Name} is in your Journey.");
            case "place":
                // Places allow 160 characters, unlike the 120 NameProblem enforces.
                if (string.IsNullOrWhiteSpace(e.Name) || e.Name.Trim().Length > 160)
                    return fail("Where was it?");
                // A position, when given, is checked before any row is made, so a bad position
                // stops the whole change.
                if (e.Position is not null)
                {
                    var problem = PositionProblem(e.Position);
                    if (problem is not null) return fail(problem);
                }
                var placeName = e.Name.Trim()[..Math.Min(e.Name.Trim().Length, 160)];
                var placed = life.Places.FirstOrDefault(p => Same(p.Name, placeName));
                if (placed is null)
                {
                    var placeYears = Blank(e.Detail, 120);
                    // Without years text both years stay null instead of asking Mentions.Years.
                    var (from, to) = placeYears is null ? (null, null) : Mentions.Years(placeYears);
                    life.Places.Add(placed = new PlaceRow(e.New ?? Guid.NewGuid(), placeName,
                        null, placeYears, from, to, !e.Gone, null, null, null, null, null, now, now));
                }
                // A position is only written onto a place that has no latitude yet; an existing
                // placement is kept here and can only be changed by the position case.
                if (e.Position is { } spot && placed.Latitude is null)
                    life.Replace(placed, Placed(placed, spot, now));
                return done($"{placed.Name} is in your Journey.");
            case "position":
                if (place is null) return fail(NoPlace);
                // PositionProblem also rejects a missing position, so past this check e.Position
                // is set.
                var positionProblem = PositionProblem(e.Position);
                if (positionProblem is not null) return fail(positionProblem);
                var placedAt = e.Position!;
                life.Replace(place, Placed(place, placedAt, now));
                return done($"{place.Name} is placed: "
                    + $"{Pelnevik.Legacy.Contracts.LegacyPlaces.Said(placedAt.Latitude, placedAt.Longitude, placedAt.Precision, placedAt.PlacedBy)}.");
            case "connect":
                if (thread is null) return fail(NoThread);
                // The other thread's id is read from e.New, not e.Other; an absent one becomes
                // Guid.Empty and matches nothing.
                var otherThreadId = e.New ?? Guid.Empty;
                var other = life.Threads.FirstOrDefault(t => t.Id == otherThreadId);
                if (other is null || other.Id == thread.Id)
                    return fail("Which thread does it touch?");
                // A kind not listed in Links.ThreadKinds falls back to "related".
                life.Link("thread", thread.Id, "thread", other.Id,
                    Links.ThreadKinds.Any(k => k.Kind == e.Kind) ? e.Kind! : "related");
                return done($"{thread.Name} and {other.Name} are connected.");
            case "thread":
                var nameError = NameProblem(e.Name);
                if (nameError is not null) return fail(nameError);
                // The first requested world decides where the thread lives; when Worlds.Of
                // resolves nothing the change fails before a thread is made.
                var world = Worlds.Of(e.Worlds?.FirstOrDefault());
                if (world is null) return fail("Choose one of the seven Worlds for it.");
                var clean = LifeNames.CleanName(e.Name!);
                // A thread of the same cleaned name, ignoring case, is reused instead of
                // duplicated.
                var named = life.Threads.FirstOrDefault(t => Same(t.Name, clean));
                if (named is null)
                    life.Threads.Add(named = new ThreadRow(e.New ?? Guid.NewGuid(), clean,
                        null, "active", null, true, false, null, null, null, false, now, now,
                        null, "person", null, null, null, null, null, "private", 0, null));
                // Begun year and description only fill gaps: an existing value wins. A year
                // outside 1000 to 2200, for example 950, is ignored, not rejected.
                named = life.Replace(named, named with
                {
                    BeganYear = named.BeganYear ?? (e.Year is >= 1000 and <= 2200 ? e.Year : null),
                    Description = named.Description ?? Blank(e.Body, 1000),
                });
                life.Link("thread", named.Id, "world", world.Id, "in");
                return done($"{named.Name} is a thread in {world.Name}.");
            case "gather-about":
                if (person is null) return fail(NoPerson);
                if (string.IsNullOrWhiteSpace(e.Body) && string.IsNullOrWhiteSpace(e.Title))
                    return fail(NothingToKeep);
                // The thread is optional here; a stale thread id is dropped and the item is kept
                // about the person alone.
                var aboutThread = e.Thread is { } tid && life.Threads.Any(t => t.Id == tid)
                    ? new[] { tid } : Array.Empty<Guid>();
                life.Gather(e, aboutThread, new[] { person.Id }, Array.Empty<Guid>());
                // The person is fetched again by id because Gather may already have replaced that
                // row when its name appears in the text, and Replace only finds a row equal to the
                // one passed.
                life.Replace(life.People.First(x => x.Id == person.Id),
                    life.People.First(x => x.Id == person.Id) with { LastTouchedAt = now });
                return done("Kept.");
            case "gather-at":
                if (place is null) return fail(NoPlace);
                if (string.IsNullOrWhiteSpace(e.Body) && string.IsNullOrWhiteSpace(e.Title))
                    return fail(NothingToKeep);
                life.Gather(e, Array.Empty<Guid>(), Array.Empty<Guid>(), new[] { place.Id });
                // Same re-fetch as for people, since Gather's mention pass may have replaced the
                // place row.
                life.Replace(life.Places.First(x => x.Id == place.Id),
                    life.Places.First(x => x.Id == place.Id) with { LastTouchedAt = now });
                return done("Kept.");
            case "lineage":
                if (person is null) return fail(NoPerson);
                if (NameProblem(e.Name) is not null) return fail("What was their name?");
                // A relative is looked up or added by name before the same-person test; if that
                // test then fails, the new row is dropped with the working copy.
                var cleanName = e.Name!.Trim()[..Math.Min(e.Name.Trim().Length, 120)];
                var relative = life.People.FirstOrDefault(p => Same(p.Name, cleanName));
                if (relative is null)
                    life.People.Add(relative = new PersonRow(e.New ?? Guid.NewGuid(), cleanName,
                        null, null, null, true, false, now, null));
                if (relative.Id == person.Id) return fail("That is the same person.");
                // Detail "child" makes the named person parent of the relative; any other detail
                // makes the relative parent of the person. For example person Ana with relative
                // Eli and Detail "child" links Ana parent-of Eli and says "Eli, after Ana."
                var child = e.Detail == "child";
                if (child) life.Link("person", person.Id, "person", relative.Id, "parent-of");
                else life.Link("person", relative.Id, "person", person.Id, "parent-of");
                return done(child ? $"{relative.Name}, after {person.Name}." : $"{relative.Name}, before {person.Name}.");
            case "tie":
                if (person is null) return fail(NoPerson);
                // The thread is looked up again from e.Thread with Guid.Empty as the missing
                // value, which no thread has.
                var tieThreadId = e.Thread ?? Guid.Empty;
                var tieThread = life.Threads.FirstOrDefault(t => t.Id == tieThreadId);
                if (tieThread is null) return fail(NoThread);
                life.Link("person", person.Id, "thread", tieThread.Id, "in");
                life.Touch(tieThread);
                life.Replace(person, person with { LastTouchedAt = now });
                return done($"{person.Name} is part of it now.");
            case "holder-thread":
                // A person or a place is carried by a Recovery thread. The link is
                // the same one either way; the sentence is not.
                var who = person is not null ? (person.Id, person.Name, !person.Present, "person")
                    : place is not null ? (place.Id, place.Name, true, "place")
                    : (Guid.Empty, "", false, "");
                if (who.Item4.Length == 0) return fail(e.Place is not null ? NoPlace : NoPerson);
                var carried = LifeNames.CleanName(who.Item2);
                // The carrying thread is found by the person's or place's cleaned name, ignoring
                // case, so the same name always lands on one thread.
                var holder = life.Threads.FirstOrDefault(t => Same(t.Name, carried));
                if (holder is null)
                    life.Threads.Add(holder = new ThreadRow(e.New ?? Guid.NewGuid(), carried,
                        null, "active", null, true, false, null, null, null, false, now, now,
                        null, "person", null, null, null, null, null, "private", 0, null));
                else if (!holder.Acknowledged || Lifecycle.OnHorizon(holder.State))
                    holder = life.Replace(holder, holder with
                    {
                        Acknowledged = true, State = "pulled",
                    });
                // IsRecovery can only be switched on here, never off.
                holder = life.Replace(holder, holder with { IsRecovery = who.Item3 || holder.IsRecovery });
                life.Link(who.Item4, who.Item1, "thread", holder.Id, "in");
                return done(who.Item4 == "person"
                    ? $"{who.Item2} is a thread in your knot."
                    : $"{who.Item2} is a thread now. A new thread may emerge from it.");
            case "begin":
                if (string.IsNullOrWhiteSpace(e.Name))
                    return fail("Give the thread a name, even a rough one.");
                var begunName = LifeNames.CleanName(e.Name);
                var already = life.Threads.FirstOrDefault(t => Same(t.Name, begunName));
                // An existing thread of that name is not duplicated; it is pulled into the knot if
                // needed, and the change still succeeds with the already-yours sentence and a
                // Refresh.
                if (already is not null)
                {
                    if (!already.Acknowledged || Lifecycle.OnHorizon(already.State))
                        life.Replace(already, already with
                        {
                            Acknowledged = true, State = "pulled", PulledAt = now,
                            RestUntil = null, ArchivedAt = null, StateSince = now, LastActivityAt = now,
                        });
                    return gone(KnotRules.AlreadyYours(already.Name));
                }
                // A begun thread is made directly with the given id or a fresh one; unlike
                // "thread" it needs no world.
                life.Threads.Add(new ThreadRow(e.New ?? Guid.NewGuid(), begunName, null, "active", null,
                    true, false, null, null, null, false, now, now, null, "person", null, null, null, now,
                    now, "private", 0, now));
                return done(KnotRules.Begun(begunName));
            case "pull":
                if (thread is null) return fail(NoThread);
                // A thread already in the knot and acknowledged is reported as such without change
                // and without a Refresh.
                if (Lifecycle.InKnot(thread.State) && thread.Acknowledged)
                    return done($"{thread.Name} is already in your knot.");
                life.Replace(thread, thread with
                {
                    Acknowledged = true, PulledAt = now, RestUntil = null, ArchivedAt = null,
                    State = "pulled", StateSince = now, LastActivityAt = now,
                });
                return gone($"{thread.Name} has become an active thread.");
            case "horizon-rest":
                if (thread is null) return fail(NoThread);
                // Rest lasts thirty days from the given moment, for example until the fourth of
                // the following month when started on the fifth of a thirty-one-day month.
                life.Replace(thread, thread with { RestUntil = now.AddDays(30), LastActivityAt = now });
                return done($"{thread.Name} can develop on its own for now.");
            case "wake":
                if (thread is null) return fail(NoThread);
                life.Replace(thread, thread with { RestUntil = null });
                return done($"{thread.Name} is back in view.");
            case "unfinished":
                if (thread is null) return fail(NoThread);
                // Any kind other than revive or archive is treated as resting, and only records
                // activity.
                var word = e.Kind switch
                {
                    "revive" => $"{thread.Name} is awake again.",
                    "archive" => $"{thread.Name} is put away. It is still yours.",
                    _ => $"{thread.Name} can rest.",
                };
                life.Replace(thread, e.Kind switch
                {
                    "revive" => thread with
                    {
                        ArchivedAt = null, RestUntil = null, LastActivityAt = now,
                        LastWorkedAt = Lifecycle.InKnot(thread.State) ? now : thread.LastWorkedAt,
                    },
                    "archive" => thread with { ArchivedAt = now, LastActivityAt = now },
                    _ => thread with { LastActivityAt = now },
                });
                return gone(word);
            case "horizon-add":
                // The horizon is kept only when Pelnevik noticed it. The person
                // sometimes names a thread they see; that is still not something
                // it has noticed, so it becomes a seed, and Keep makes it yours.
                if (string.IsNullOrWhiteSpace(e.Name)) return fail("Name it, even roughly.");
                var horizonName = LifeNames.CleanName(e.Name);
                // A name that already matches a thread changes nothing and still succeeds.
                var existing = life.Threads.FirstOrDefault(t => Same(t.Name, horizonName));
                if (existing is not null) return done($"{existing.Name} is already yours.");
                // Kind "beyond" sets the state to "beyond-reach"; anything else makes it a "seed".
                var beyond = e.Kind == "beyond";
                life.Threads.Add(new ThreadRow(e.New ?? Guid.NewGuid(), horizonName, null,
                    beyond ? "beyond-reach" : "seed", null, true, false, null, null, null, false, now, null,
                    Pelnevik.Domain.Reflections.For(horizonName), "person", null, null, null, null, now,
                    "private", 0, now));
                return done(beyond ? "It is on your horizon. It does not need words yet."
                    : "It is on your horizon.");
            case "explore":
                if (thread is null) return fail(NoThread);
                if (string.IsNullOrWhiteSpace(e.Body)) return fail("Any words at all. Even a feeling.");
                // The body is known to hold text here, so Blank returns non-null. The prompt is
                // the thread's stored reflection or, failing that, one made from its name.
                life.Writing.Add(new WritingRow(
                    Blank(e.Body, 4000)!, now, "beyond",
                    thread.Reflection ?? Pelnevik.Domain.Reflections.For(thread.Name),
                    e.New ?? Guid.NewGuid(), thread.Id));
                life.Replace(thread, thread with { LastActivityAt = now });
                return done("Kept. It can stay undefined as long as it needs.");
            case "let-go":
                // Nothing is catalogued to organise any more. A thread Pelnevik
                // never noticed leaves no record; a thread the person began or
                // has kept cannot be put away behind their back.
                if (thread is null) return fail(NoThread);
                // Only an unacknowledged thread is removed; an acknowledged one fails with an
                // explanation.
                if (thread.Acknowledged)
                    return fail($"{thread.Name} is yours: only what Pelnevik noticed can go over the horizon.");
                // The thread row alone is removed from the list; the method does nothing else to
                // other rows here.
                life.Threads.Remove(thread);
                return done($"{thread.Name} has gone over the horizon.");
            case "future-letter":
                if (string.IsNullOrWhiteSpace(e.Body)) return fail("Write as much or as little as you like.");
                life.Writing.Add(new WritingRow(Blank(e.Body, 8000)!, now, "future",
                    "Three years from now, what would you be glad you started today?",
                    e.New ?? Guid.NewGuid(), null));
                return done("Your letter is kept. Years from now you can read it again.");
            case "remember":
                if (string.IsNullOrWhiteSpace(e.Body)) return fail("Whatever comes to mind. A word is enough.");
                // Thread, person and place are each optional; the memory is tied to whichever
                // resolved, and with none it is kept unattached.
                var aboutThings = thread is not null ? new[] { thread.Id } : Array.Empty<Guid>();
                life.Gather(e with { Kind = "memory" }, aboutThings,
                    person is not null ? new[] { person.Id } : Array.Empty<Guid>(),
                    place is not null ? new[] { place.Id } : Array.Empty<Guid>());
                // Each row is fetched again by id because Gather has already touched the thread
                // and may have replaced the person or place through a mention.
                if (thread is not null)
                    life.Replace(life.Threads.First(t => t.Id == thread.Id),
                        life.Threads.First(t => t.Id == thread.Id) with { LastActivityAt = now });
                if (person is not null)
                    life.Replace(life.People.First(x => x.Id == person.Id),
                        life.People.First(x => x.Id == person.Id) with { LastTouchedAt = now });
                if (place is not null)
                    life.Replace(life.Places.First(x => x.Id == place.Id),
                        life.Places.First(x => x.Id == place.Id) with { LastTouchedAt = now });
                return gone("Recovered. Something came back.");
            case "question":
                if (string.IsNullOrWhiteSpace(e.Body)) return fail("What would you like to know?");
                // This question is kept with no subject kind or id, unlike those made by "ask".
                life.Questions.Add(new QuestionRow(e.New ?? Guid.NewGuid(),
                    Pelnevik.Domain.RecoveryRules.Question(e.Body), null, null, "open", now));
                return done("Kept. Some questions stay open for ever, and that is fine.");
            case "answer":
                var question = life.Questions.FirstOrDefault(q => q.Id == e.Question);
                if (question is null) return fail("That question is not in your Journey any more.");
                if (string.IsNullOrWhiteSpace(e.Body)) return fail("Any part of an answer will do.");
                // The answer attaches to the question's thread only if that thread still exists; a
                // person subject is attached by id without checking the people list.
                var fits = question.AboutKind == "thread" && question.AboutId is { } onto
                    && life.Threads.Any(t => t.Id == onto) ? new[] { onto } : Array.Empty<Guid>();
                var whoCounts = question.AboutKind == "person" && question.AboutId is { } body
                    ? new[] { body } : Array.Empty<Guid>();
                // The answer becomes a memory titled with the question text, and any When text is
                // dropped.
                life.Gather(e with { Kind = "memory", Title = question.Text, When = null }, fits, whoCounts,
                    Array.Empty<Guid>());
                life.Replace(question, question with { Status = "answered" });
                return done("Part of the answer, kept.");
            case "reopen":
                var closed = life.Questions.FirstOrDefault(q => q.Id == e.Question);
                if (closed is null) return fail("That question is not in your Journey any more.");
                life.Replace(closed, closed with { Status = "open" });
                return done("It is open again.");
            case "theme":
                // Finding the same story again: a theme with existing material
                // becomes that Recovery thread, with its material carried into
                // the new structure; otherwise a new Recovery thread is made.
                if (string.IsNullOrWhiteSpace(e.Name)) return fail("Which idea?");
                var cleanTheme = LifeNames.CleanName(e.Name);
                var found = life.Threads.FirstOrDefault(t => Same(t.Name, cleanTheme));
                // A missing theme becomes a new active thread; an existing unacknowledged one is
                // pulled in. An acknowledged one keeps its state.
                if (found is null)
                    life.Threads.Add(found = new ThreadRow(e.New ?? Guid.NewGuid(), cleanTheme,
                        null, "active", null, true, false, null, null, null, false, now, now,
                        null, "person", null, null, null, now, now, "private", 0, null));
                else if (!found.Acknowledged)
                    found = life.Replace(found, found with
                    {
                        Acknowledged = true, State = "pulled", PulledAt = now,
                        RestUntil = null, ArchivedAt = null, StateSince = now,
                    });
                // Whatever path led here, the thread ends as a Recovery thread with a reflection
                // and fresh activity.
                found = life.Replace(found, found with
                {
                    IsRecovery = true, Reflection = found.Reflection
                        ?? Pelnevik.Domain.Reflections.For(found.Name), LastActivityAt = now,
                });
                // Every kept item whose title or body mentions any word from the theme's name is
                // linked into the thread, so earlier material is carried over without copying it.
                var words = Pelnevik.Domain.RecoveryRules.WordsOf(e.Name.Trim());
                foreach (var item in life.Gathered.Where(a => words.Any(w =>
                    Mentions.Find(a.Title + " " + a.Body, w).Count > 0)).ToList())
                    life.Link("artifact", item.Id, "thread", found.Id, "in");
                return gone($"{found.Name} is a thread now. It was there all along.");
            case "legacy-letter":
                // The Legacy person stanza: words composed in one room become
                // kept lessons, in one order, with the letter preserved.
                var things = PassedForwardRules.Things((e.Body ?? "").Split('\n'));
                if (things.Count == 0) return fail("Even one thing is enough to begin.");
                foreach (var text in things)
                {
                    // A lesson with exactly the same text, case included, is marked accepted and
                    // worth passing instead of being added again.
                    var same = life.Lessons.FirstOrDefault(l => l.Text == text);
                    if (same is not null) life.Replace(same, same with { WorthPassing = true, Status = "accepted" });
                    else life.Lessons.Add(new LessonRow(Guid.NewGuid(), text, "passed-forward",
                        "accepted", true, true, now, "private"));
                }
                // The letter keeps the lines as the rules returned them, joined with newlines,
                // under a fixed prompt.
                life.Writing.Add(new WritingRow(string.Join("\n", things),
                    now, "legacy-letter",
                    "If someone only learned five things from your life, what would you want them to know?",
                    e.New ?? Guid.NewGuid(), null));
                return done("Kept. Each one is a lesson worth passing forward; tie them to the stories "
                    + "that taught them in Lessons.");
            // The moved relationships mean nothing here yet; the kinds are
            // known so that pulled history cannot kill the kernel.
            case "follow" or "light-journey" or "light" or "found":
                // These kinds succeed with an empty sentence and no row change, so a pulled
                // history containing them is not rejected.
                return done("");
            case "lesson":
                // Something for a later person: one thing worth passing forward.
                var lessonText = LessonRules.Clean(e.Body);
                if (lessonText is null) return fail("What did it teach?");
                var lessonId = e.New ?? Guid.NewGuid();
                life.Lessons.Add(new LessonRow(lessonId, lessonText, LessonRules.KindOf(e.Kind),
                    "accepted", false, true, now, "private"));
                // Only distinct ids of threads present in the rows are linked; the rest are
                // skipped silently.
                foreach (var thing in (e.Threads ?? Array.Empty<Guid>()).Distinct()
                    .Where(id => life.Threads.Any(t => t.Id == id)))
                    life.Link("lesson", lessonId, "thread", thing, "appears-in");
                return gone("A lesson, kept.");
            case "lesson-decide":
                var decided = life.Lessons.FirstOrDefault(l => l.Id == e.Lesson);
                if (decided is null) return fail("That lesson is not in your Journey any more.");
                // "reject" only changes the status; the lesson row stays.
                if (e.Kind == "reject")
                {
                    life.Replace(decided, decided with { Status = "rejected" });
                    return done("Let go.");
                }
                // "modify" takes the cleaned body as new text, keeping the old text if it cleans
                // to null; any other kind just accepts the lesson unchanged.
                life.Replace(decided, decided with
                {
                    Status = "accepted",
                    Text = e.Kind == "modify" ? LessonRules.Clean(e.Body) ?? decided.Text : decided.Text,
                });
                return done("The lesson is yours.");
            case "lesson-evolve":
                // Keeps both: the old belief is recorded as no longer holding
                // and joined to the new one in the same reflection.
                var earlier = life.Lessons.FirstOrDefault(l => l.Id == e.Lesson);
                // Both a known lesson and usable new text are needed; either missing gives the
                // same failure.
                if (earlier is null || LessonRules.Clean(e.Body) is not { } changed) return fail("What does it say now?");
                life.Replace(earlier, earlier with { StillHolds = false });
                var newerId = e.New ?? Guid.NewGuid();
                // The newer lesson inherits kind, worth-passing flag and visibility, and carries
                // the earlier lesson's id as its last value.
                life.Lessons.Add(new LessonRow(newerId, changed, earlier.Kind, "accepted", earlier.WorthPassing,
                    true, now, earlier.Visibility, earlier.Id));
                // The earlier lesson's thread ids are listed first because Link adds to Links, and
                // adding while enumerating a List throws.
                foreach (var thing in life.Links
                    .Where(l => l.FromKind == "lesson" && l.FromId == earlier.Id && l.ToKind == "thread")
                    .Select(l => l.ToId).ToList()) life.Link("lesson", newerId, "thread", thing, "appears-in");
                return gone("Both are kept: what you believed then, and what you believe now.");
            case "lesson-pass":
                var forward = life.Lessons.FirstOrDefault(l => l.Id == e.Lesson);
                if (forward is null) return fail("That lesson is not in your Journey any more.");
                // Only kind "on" marks the lesson; any other kind, including none, unmarks it.
                life.Replace(forward, forward with { WorthPassing = e.Kind == "on" });
                return done(e.Kind == "on" ? "Marked as worth passing forward." : "No longer marked to pass forward.");
            case "lesson-visibility":
                var lesson = life.Lessons.FirstOrDefault(l => l.Id == e.Lesson);
                if (lesson is null) return fail("That lesson is not in your Journey any more.");
                var how = Visibility.Normalize(e.Kind);
                life.Replace(lesson, lesson with { Visibility = how });
                return done(Pelnevik.Domain.LessonRules.Seen(how));
            case "story-step":
                // A step the person wrote themselves, at the end of the story.
                // The referenced artefact is optional and kept.
                if (thread is null) return fail(NoThread);
                var wording = Blank(e.Body, 600);
                if (wording is null) return fail("Write the step in a sentence.");
                // Story also fixes positions of older steps that had none, so the last step's
                // position is reliable before the new one is added.
                var path = Story(life, thread.Id);
                // The referenced item is kept only when it is a gathered row; an unknown id is
                // dropped, not refused.
                var aboutIt = e.Item is not null && life.Gathered.Any(g => g.Id == e.Item)
                    ? e.Item : null;
                // The new step goes after the last one, or at 1 for a thread with no steps.
                life.Writing.Add(new WritingRow(wording, now, "step",
                    null, e.New ?? Guid.NewGuid(), thread.Id,
                    (path.LastOrDefault()?.Position ?? 0) + 1, aboutIt));
                // Steps counts the thread's steps and moves with every add and remove.
                life.Replace(thread, thread with { Steps = thread.Steps + 1, LastWorkedAt = now });
                return done("A step of the story, kept.");
            case "story-step-move":
                // Arrange the path by hand. The ingredients do not move with it.
                if (thread is null) return fail(NoThread);
                var ownedByTheThread = Story(life, thread.Id);
                var index = ownedByTheThread.FindIndex(w => w.Id == e.Other);
                if (index < 0) return fail("That step is not in the story any more.");
                // Only the sign of Count matters: -3 moves one place up, 2 one place down, 0 or
                // none not at all. A move past either end leaves the order as it was and still
                // succeeds.
                var next = index + Math.Sign(e.Count ?? 0);
                if (next >= 0 && next < ownedByTheThread.Count)
                {
                    var moving = ownedByTheThread[index];
                    var theirs = ownedByTheThread[next];
                    // Positions are unique among a row's steps, so they swap.
                    life.Writing[life.Writing.IndexOf(moving)] = moving with { Position = theirs.Position };
                    life.Writing[life.Writing.IndexOf(theirs)] = theirs with { Position = moving.Position };
                }
                return done("The story is arranged.");
            case "story-step-remove":
                // Taken out of the path, not the act of living.
                if (thread is null) return fail(NoThread);
                var removed = Story(life, thread.Id).FirstOrDefault(w => w.Id == e.Other);
                if (removed is null) return fail("That step is not in the story any more.");
                // The other steps keep their positions; the gap does not affect ordering by
                // position.
                life.Writing.Remove(removed);
                // The count cannot go below zero.
                life.Replace(thread, thread with { Steps = Math.Max(0, thread.Steps - 1) });
                return done("Taken out of the story.");
            case "reflect":
                // A private Pilot note about a thread: kept with it, not
                // shared, not a conclusion.
                if (thread is null) return fail(NoThread);
                // A reflection has no length limit; int.MaxValue only trims the spaces.
                var reflection = Blank(e.Body, int.MaxValue);
                if (reflection is null) return fail("Write as much or as little as you like.");
                var kind = NavigatorRules.KindOf(e.Kind);
                // Without a title the prompt is the first navigator or pilot question of the
                // chosen kind; First needs one of them to have that kind.
                var prompt = Blank(e.Title, 400)
                    ?? (Pelnevik.Domain.NavigatorRules.Questions.Concat(Pelnevik.Domain.NavigatorRules.PilotQuestions)
                        .First(q => q.Kind == kind)).Question;
                life.Writing.Add(new WritingRow(reflection, now, kind, prompt,
                    e.New ?? Guid.NewGuid(), thread.Id));
                life.Replace(thread, thread with { LastWorkedAt = now });
                return done("Kept.");
            case "everything-private":
                // Threads and lessons are set to "private", gathered items only when they already
                // carry a visibility, and people and places lose theirs to null.
                for (var i = 0; i < life.Threads.Count; i++)
                    life.Threads[i] = life.Threads[i] with { Visibility = "private" };
                for (var i = 0; i < life.Gathered.Count; i++)
                    if (life.Gathered[i].Visibility is not null)
                        life.Gathered[i] = life.Gathered[i] with { Visibility = "private" };
                for (var i = 0; i < life.People.Count; i++)
                    life.People[i] = life.People[i] with { Visibility = null };
                for (var i = 0; i < life.Places.Count; i++)
                    life.Places[i] = life.Places[i] with { Visibility = null };
                for (var i = 0; i < life.Lessons.Count; i++)
                    life.Lessons[i] = life.Lessons[i] with { Visibility = "private" };
                return done("Everything is private again.");
            case "thread-connect":
                // A connection between two things of my life, not a theme:
                // kept as text and a link, no catalogue, no finding.
                if (thread is null) return fail(NoThread);
                var otherId = e.Other ?? Guid.Empty;
                // The other thread is found by id first; failing that, a given name finds or makes
                // a thread, acknowledging an unacknowledged one. The lambda is invoked at once so
                // this stays one expression.
                var touched = life.Threads.FirstOrDefault(t => t.Id == otherId)
                    ?? (string.IsNullOrWhiteSpace(e.Name) ? null
                        : ((Func<ThreadRow?>)(() =>
                        {
                            var clean = Pelnevik.Domain.LifeNames.CleanName(e.Name!);
                            var byName = life.Threads.FirstOrDefault(t => Same(t.Name, clean));
                            if (byName is null)
                                life.Threads.Add(byName = new ThreadRow(e.New ?? Guid.NewGuid(), clean,
                                    null, "active", null, true, false, null, null, null, false,
                                    now, now, null, "person", null, null, null, now, now, "private", 0, now));
                            else if (!byName.Acknowledged)
                                byName = life.Replace(byName, byName with
                                {
                                    Acknowledged = true, State = "pulled", PulledAt = now,
                                    RestUntil = null, ArchivedAt = null, StateSince = now, LastActivityAt = now,
                                });
                            return byName;
                        }))());
                // A name that resolves back to the same thread fails, and anything the lambda made
                // is dropped with the working copy.
                if (touched is null || touched.Id == thread.Id) return fail("Which thread does it touch?");
                // PilotRules.KindOf picks the link kind and the body, up to 1000 characters,
                // becomes the link's note.
                life.Link("thread", thread.Id, "thread", touched.Id, PilotRules.KindOf(e.Kind),
                    Blank(e.Body, 1000));
                life.Touch(thread);
                return gone(PilotRules.Connected(thread.Name, touched.Name));
            case "thread-inherited":
                // What may not have begun with me: kept as the person said it.
                if (thread is null) return fail(NoThread);
                // e.Gone means not inherited, which also clears InheritedFrom.
                var has = !e.Gone;
                var inheritedFrom = has ? Blank(e.Name, 200) : null;
                life.Replace(thread, thread with { Inherited = has, InheritedFrom = inheritedFrom });
                // The giver link is made only when a source text was given and the person id is
                // among the people rows.
                if (inheritedFrom is not null && e.Person is { } giver && life.People.Any(p => p.Id == giver))
                    life.Link("thread", thread.Id, "person", giver, "inherited-from");
                return done(PilotRules.InheritedKept(thread.Name, has));
            case "thread-passed":
                // An accepted way a thread can end: this pass-to person, not a
                // new one, and never an implicit ending.
                if (thread is null) return fail(NoThread);
                // Duplicate and unknown people are dropped; at least one known person is needed.
                var passTo = (e.People ?? Array.Empty<Guid>()).Distinct()
                    .Where(p => life.People.Any(x => x.Id == p)).ToList();
                if (passTo.Count == 0) return fail("Who carries it on?");
                foreach (var p in passTo) life.Link("thread", thread.Id, "person", p, "passed-to");
                return done("Passed forward, noted.");
            case "crossing-keep":
                // The two overlapping threads at once: one gathered kept
                // between them, the tie made only if there is not already one.
                var crossedId = e.Other ?? Guid.Empty;
                var crossed = life.Threads.FirstOrDefault(t => t.Id == crossedId);
                if (thread is null || crossed is null || crossed.Id == thread.Id)
                    return fail("Those two threads are not both in your Journey.");
                if (string.IsNullOrWhiteSpace(e.Title) && string.IsNullOrWhiteSpace(e.Body))
                    return fail("Write a few words.");
                // Kept as a story with any link removed, attached to both threads at once.
                life.Gather(e with { Kind = "story", Url = null },
                    new[] { thread.Id, crossed.Id }, Array.Empty<Guid>(), Array.Empty<Guid>());
                // The related link is only added when CrossingRules.Connected finds no existing
                // tie between the two.
                if (!Pelnevik.Domain.CrossingRules.Connected(life.Links, thread.Id, crossed.Id))
                    life.Link("thread", thread.Id, "thread", crossed.Id, "related");
                return gone("Kept where the two cross.");
            case "crossing-tie":
                // A named or described tie between two threads.
                var tieId = e.Other ?? Guid.Empty;
                var tied = life.Threads.FirstOrDefault(t => t.Id == tieId);
                if (thread is null || tied is null || tied.Id == thread.Id)
                    return fail("Those two threads are not both in your Journey.");
                // A related link is made first when no tie exists, so TieOf below finds one.
                if (Pelnevik.Domain.CrossingRules.TieOf(life.Links, thread.Id, tied.Id) is null)
                    life.Link("thread", thread.Id, "thread", tied.Id, "related");
                var link = Pelnevik.Domain.CrossingRules.TieOf(life.Links, thread.Id, tied.Id)!;
                // A kind outside Links.ThreadKinds keeps the tie's own kind. The note is always
                // overwritten, so an empty body clears it.
                var kindOf = Links.ThreadKinds.Any(k => k.Kind == e.Kind) ? e.Kind! : link.Kind;
                var note = Blank(e.Body, 400);
                var linkAt = life.Links.IndexOf(link);
                // Links are changed by index because Replace does not handle LinkRow.
                life.Links[linkAt] = link with { Kind = kindOf, Note = note };
                return done("Saved.");
            case "link-file":
                if (thread is null) return fail(NoThread);
                var linked = e.Linked;
                // FileSources.LinkProblem checks the URL and the provider, checksum and length
                // sent with it; a missing length counts as 0.
                var linkProblem = FileSources.LinkProblem(e.Url, linked?.Provider, linked?.Sha256,
                    linked?.Length ?? 0L);
                if (linkProblem is not null) return fail(linkProblem);
                // A file already linked from an earlier gather, per FileSources.SameFile, is
                // reused and tied to this thread instead of being gathered twice.
                var known = life.Gathered.FirstOrDefault(a => a.IsLinked
                    && FileSources.SameFile(null, a.Url, null, e.Url));
                if (known is not null)
                {
                    life.Link("artifact", known.Id, "thread", thread.Id, "in");
                    life.Touch(thread);
                    return done("That file is already linked in your Journey. It is in this thread now too.");
                }
                // A known kind from the edit wins; otherwise the kind comes from the file's
                // content type.
                var fileKind = ArtifactKinds.Known(e.Kind) ? e.Kind! : FileSources.KindOf(linked!.ContentType);
                // The file name stands in as title when none is given, both cut to 200 characters.
                life.Gather(e with { Kind = fileKind, Title = Blank(e.Title, 200) ?? Blank(linked!.FileName, 200) },
                    new[] { thread.Id }, e.People ?? Array.Empty<Guid>(), e.Places ?? Array.Empty<Guid>());
                // Gather appends its new item last, so the last row is the one just made.
                var newest = life.Gathered[^1];
                life.Replace(newest, newest with
                {
                    Provider = linked!.Provider, SourceStatus = "available", VerifiedAt = linked.VerifiedAt,
                    FileName = Blank(linked.FileName, 260),
                });
                return done("Linked. The file stays where it is, and Pelnevik keeps a preservation copy.");
            case "file-source":
                var checkedFile = life.Gathered.FirstOrDefault(a => a.Id == e.Item && a.IsLinked);
                if (checkedFile is null) return fail("That is not a linked artifact in your Journey any more.");
                // VerifiedAt moves to the change's own time only when the status is "available";
                // other statuses keep the last verification.
                var status = ArtifactHealth.StatusOf(e.Detail);
                life.Replace(checkedFile, checkedFile with
                {
                    SourceStatus = status,
                    VerifiedAt = status == "available" ? change.At : checkedFile.VerifiedAt,
                });
                return done("Looked at again.");
            case "file-relink":
                var relinked = life.Gathered.FirstOrDefault(a => a.Id == e.Item && a.IsLinked);
                if (relinked is null) return fail("That is not a linked artifact in your Journey any more.");
                var source = e.Linked;
                var relinkProblem = FileSources.LinkProblem(e.Url, source?.Provider, source?.Sha256,
                    source?.Length ?? 0L);
                if (relinkProblem is not null) return fail(relinkProblem);
                // The new source replaces URL, provider and status; the file name is kept when the
                // new one is blank, and WarmCopy is reset to false.
                life.Replace(relinked, relinked with
                {
                    Url = Blank(e.Url, 1000), Provider = source!.Provider,
                    FileName = Blank(source.FileName, 260) ?? relinked.FileName,
                    SourceStatus = "available", VerifiedAt = source.VerifiedAt, WarmCopy = false,
                });
                return done("Its source location is updated. It opens from there again.");
            case "notice-seen":
            case "restore-check":
            case "restore":
                // These kinds are acknowledged without touching any row.
                return done("Noted.");
            case "file-preserved":
                var preserved = life.Gathered.FirstOrDefault(a => a.Id == e.Item && a.IsLinked);
                if (preserved is null) return fail("That is not a linked artifact in your Journey any more.");
                // The detail must hold text, though only the Preserved flag is stored.
                if (string.IsNullOrWhiteSpace(e.Detail)) return fail("There is nothing in that change.");
                life.Replace(preserved, preserved with { Preserved = true });
                return done("Its preservation copy is kept.");
            case "preserve-again":
                // This only checks the artifact exists; no row changes.
                if (!life.Gathered.Any(a => a.Id == e.Item && a.IsLinked))
                    return fail("That is not a linked artifact in your Journey any more.");
                return done("Pelnevik was asked again where to keep its preservation copy.");
            default:
                return fail("This change is not one Legacy knows.");
        }
    }

    /// <summary>A thread's steps in their place, lining up any from before the order
    /// was kept, so they can be moved one another.</summary>
    private static List<WritingRow> Story(Working life, Guid thread)
    {
        // Steps with a position come first in position order, unpositioned ones last; ties are
        // broken by when each was written.
        var path = life.Writing.Where(w => w.Kind == "step" && w.Thread == thread)
            .OrderBy(w => w.Position ?? int.MaxValue).ThenBy(w => w.At).ToList();
        // Some came from before the order existed: line those up in the order they
        // were made, after those that knew their place.
        for (var i = 0; i < path.Count; i++)
            if (path[i].Position is null)
            {
                // An unpositioned step gets one more than the step before it, or 1 when first. For
                // example positions 1, 2, none, none become 1, 2, 3, 4. The row is written back to
                // Writing as well, so later lookups by value find the new row.
                var lined = path[i] with { Position = (i == 0 ? 0 : path[i - 1].Position ?? i) + 1 };
                life.Writing[life.Writing.IndexOf(path[i])] = lined;
                path[i] = lined;
            }
        return path;
    }

    /// <summary>
    /// A missing position fails with its own message; otherwise LegacyPlaces.Problem judges
    /// latitude, longitude, precision and who placed it.
    /// </summary>
    private static string? PositionProblem(LegacyPosition? p)
        => p is null ? "That is not a position on the Earth."
            : Pelnevik.Legacy.Contracts.LegacyPlaces.Problem(p.Latitude, p.Longitude, p.Precision, p.PlacedBy);

    /// <summary>
    /// Coordinates are rounded to six decimals with Math.Round's default midpoint rule, for example
    /// 59.3293456 becomes 59.329346, and the place is marked touched.
    /// </summary>
    private static PlaceRow Placed(PlaceRow p, LegacyPosition at, DateTimeOffset now)
        => p with
        {
            Latitude = Math.Round(at.Latitude, 6), Longitude = Math.Round(at.Longitude, 6),
            Precision = at.Precision, PlacedBy = at.PlacedBy, LastTouchedAt = now,
        };
    /// <summary>
    /// Null for a usable name; only the trimmed length counts, so "  Ana  " is 3 letters.
    /// </summary>
    private static string? NameProblem(string? name)
        => string.IsNullOrWhiteSpace(name) ? "Give it a name."
            : name.Trim().Length > 120 ? "Keep the name to 120 letters." : null;
    /// <summary>
    /// Null for empty or space-only text, otherwise trimmed and cut to most characters. For example
    /// Blank("  Oslo  ", 3) gives "Osl".
    /// </summary>
    private static string? Blank(string? text, int most)
        => string.IsNullOrWhiteSpace(text) ? null
            : text.Trim().Length <= most ? text.Trim() : text.Trim()[..most];
    /// <summary>
    /// Ordinal, case-insensitive comparison: "oslo" and "OSLO" match, but letters that differ
    /// beyond case do not.
    /// </summary>
    private static bool Same(string a, string b)
        => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A mutable copy of one LifeRows: each collection is copied to its own list so cases can add,
    /// remove and replace rows, and Rows builds the finished snapshot from them.
    /// </summary>
    private sealed class Working
    {
        /// <summary>
        /// The rows the copy was made from; Rows starts from them so values outside the eight lists
        /// carry over.
        /// </summary>
        private LifeRows Made;
        /// <summary>
        /// The change moment, used for every timestamp Working writes itself.
        /// </summary>
        private DateTimeOffset Now;

        public Working(LifeRows rows, DateTimeOffset now)
        {
            Made = rows;
            Now = now;
            Threads = Made.Threads.ToList();
            Gathered = Made.Gathered.ToList();
            Links = Made.Links.ToList();
            People = Made.People.ToList();
            Places = Made.Places.ToList();
            Questions = Made.Questions.ToList();
            Writing = Made.Writing.ToList();
            // LessonsOrNone is read so a snapshot without lessons still gives an empty list to
            // work with.
            Lessons = Made.LessonsOrNone.ToList();
        }

        public List<ThreadRow> Threads { get; }
        public List<GatheredRow> Gathered { get; }
        public List<LinkRow> Links { get; }
        public List<PersonRow> People { get; }
        public List<PlaceRow> Places { get; }
        public List<QuestionRow> Questions { get; }
        public List<WritingRow> Writing { get; }
        public List<LessonRow> Lessons { get; }

        /// <summary>
        /// Lessons stay null when they began null and none were added, so a snapshot without
        /// lessons does not gain an empty list.
        /// </summary>
        public LifeRows Rows() => Made with
        {
            Threads = Threads, Gathered = Gathered, Links = Links, People = People,
            Places = Places, Questions = Questions, Writing = Writing,
            Lessons = Made.Lessons == null && Lessons.Count == 0 ? null : Lessons,
        };

        /// <summary>
        /// Swaps a row for its new version in the matching list and returns the new version. The
        /// row is found by equality, so a stale copy that no longer matches leaves the list
        /// unchanged even though the new row is returned.
        /// </summary>
        public T Replace<T>(T old, T next) where T : class
        {
            // The list is chosen by the old row's runtime type; links and writing are not handled
            // here and raise an ArgumentException, which is why those are replaced by index
            // elsewhere.
            System.Collections.Generic.IList<T> a = old switch
            {
                ThreadRow => (IList<T>)Threads, PersonRow => (IList<T>)People, PlaceRow => (IList<T>)Places,
                QuestionRow => (IList<T>)Questions, LessonRow => (IList<T>)Lessons,
                GatheredRow => (IList<T>)Gathered,
                _ => throw new ArgumentException("Not a row Legacy changes.", nameof(old)),
            };
            var at = a.IndexOf(old);
            if (at >= 0) a[at] = next;
            return next;
        }

        /// <summary>
        /// The thread is fetched again by id so an earlier replacement does not hide it; First
        /// throws when the id is not in Threads.
        /// </summary>
        public void Touch(ThreadRow t) => Replace(Threads.First(x => x.Id == t.Id),
            Threads.First(x => x.Id == t.Id) with { LastWorkedAt = Now });

        /// <summary>
        /// Adds a link unless one with the same two ends and kind exists. An existing suggested
        /// link becomes accepted, and a non-null note replaces the old one, while a null note
        /// leaves it.
        /// </summary>
        public void Link(string fromKind, Guid fromId, string toKind, Guid toId, string kind,
            string? note = null)
        {
            var found = Links.FindIndex(l => l.FromKind == fromKind && l.FromId == fromId
                && l.ToKind == toKind && l.ToId == toId && l.Kind == kind);
            if (found < 0) Links.Add(new LinkRow(fromKind, fromId, toKind, toId, kind, "accepted", note));
            else
            {
                if (Links[found].Status == "suggested") Links[found] = Links[found] with { Status = "accepted" };
                if (note is not null) Links[found] = Links[found] with { Note = note };
            }
        }

        /// <summary>
        /// Reuses the person with this name, ignoring case, or adds one with the given id or a new
        /// one; either way the returned row carries LastTouchedAt set to Now.
        /// </summary>
        public PersonRow PersonNamed(string name, Guid? newId)
        {
            var held = People.FirstOrDefault(p => Same(p.Name, name));
            if (held is null) People.Add(held = new PersonRow(newId ?? Guid.NewGuid(), name,
                null, null, null, true, false, Now, Now));
            return Replace(held, held with { LastTouchedAt = Now });
        }

        /// <summary>
        /// Same lookup-or-add as PersonNamed, for places.
        /// </summary>
        public PlaceRow PlaceNamed(string name, Guid? newId)
        {
            var held = Places.FirstOrDefault(p => Same(p.Name, name));
            if (held is null) Places.Add(held = new PlaceRow(newId ?? Guid.NewGuid(), name,
                null, null, null, null, true, null, null, null, null, null, Now, Now));
            return Replace(held, held with { LastTouchedAt = Now });
        }

        /// <summary>
        /// Adds one gathered item and its links. Thread ids are linked only when the thread exists,
        /// and each such thread is touched; people and place ids are linked as given.
        /// </summary>
        public void Gather(LegacyEdit e, IReadOnlyList<Guid> threads, IReadOnlyList<Guid> people,
            IReadOnlyList<Guid> places)
        {
            // The when text, at most 120 characters, also gives the from and to years through
            // Mentions.Years.
            var when = Blank(e.When, 120);
            var (from, to) = Mentions.Years(when);
            // An unknown kind is stored as "memory"; title, body and URL are trimmed and cut to
            // 200, 20000 and 1000 characters.
            var item = new GatheredRow(e.New ?? Guid.NewGuid(),
                Pelnevik.Domain.ArtifactKinds.Known(e.Kind) ? e.Kind! : "memory",
                Blank(e.Title, 200), Blank(e.Body, 20000), when, from, to, null, Blank(e.Url, 1000), Now);
            Gathered.Add(item);
            foreach (var t in threads.Where(t => Threads.Any(x => x.Id == t)))
            { Link("artifact", item.Id, "thread", t, "in"); Touch(Threads.First(x => x.Id == t)); }
            foreach (var p in people) Link("artifact", item.Id, "person", p, "in");
            foreach (var p in places) Link("artifact", item.Id, "place", p, "in");
            // Words noticed in what was kept join it to a name of my life it
            // mentions, with no finding: one whole-name pass after the save.
            var words = (item.Title + "\n" + item.Body).Trim();
            // With no title or body the text is only a newline, which trims to empty, and the
            // mention pass is skipped.
            if (words.Length == 0) return;
            // People other than the self whose name Mentions.Find sees in the text are linked and
            // touched. The list is copied first because Replace assigns into People while it is
            // being read.
            foreach (var held in People.Where(p => !p.IsSelf
                && Mentions.Find(words, p.Name).Count > 0).ToList())
            {
                Link("artifact", item.Id, "person", held.Id, "in");
                Replace(held, held with { LastTouchedAt = Now });
            }
            // Places get the same pass; any place, not only a marked one, can be matched by name.
            foreach (var held in Places.Where(p => Mentions.Find(words, p.Name).Count > 0).ToList())
            {
                Link("artifact", item.Id, "place", held.Id, "in");
                Replace(held, held with { LastTouchedAt = Now });
            }
        }
    }
}
