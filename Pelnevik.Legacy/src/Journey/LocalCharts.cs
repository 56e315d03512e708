/*
 * Computes, in memory, what a change does to this browser's copy of the charts and lantern log,
 * and returns a Done holding the new copy, the new log, whether it took, and the words to show.
 * Apply routes "watch", "suggest" and "chart" to their own helpers and handles every other kind
 * against one existing journey. Each branch builds new records with `with` and fresh lists and
 * never mutates its inputs, so a failed change hands back the very copy and log it was given.
 * Rebase replays the changes still waiting on a copy, feeding each success into the next. Merge
 * builds the copy to keep from what came down and reapplies this browser's follows, lanterns and
 * watches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelnevik.Domain;
using Pelnevik.Legacy.Contracts;

namespace Pelnevik.Legacy.Journey;

/// <summary>
/// Applies a change to this browser's copy of the charts the way the cloud applies
/// it, so the copy shows the change before the cloud confirms it.
/// </summary>
public static class LocalCharts
{
    /// <summary>Whether a change of this kind is applied to the local copy.</summary>
    public static bool Is(string kind) => kind is
        "follow" or "direct" or "relate" or "found" or "watch" or "chart"
        or "light-journey" or "contributions" or "suggest" or "summary"
        or "publish" or "end" or "step-down" or "unrelate" or "place-on-explore";

    /// <summary>What one change leaves the copy as. <paramref name="counted"/> says
    /// its lanterns are counted in the log already.</summary>
    public static Done Apply(LegacyCharts charts, LegacyLanternLog? log,
        LegacyChange change, string? me, DateTimeOffset now, bool counted = false)
    {
        // A missing edit becomes an all-null edit with Gone false, so the branches below can read
        // fields without null checks on the edit itself.
        var e = change.Edit ?? new LegacyEdit(null, null, null, null, null, null, null,
            null, null, null, null, null, false, null, null, null, null, null, null, null,
            null, null, false, null, null, null, null, null, null, null, null, null, null,
            null, null, null);

        // These three kinds come before the journey lookup: watch and suggest act on suggestions,
        // and chart may create a journey that does not exist yet.
        if (change.Kind == "watch") return Watch(charts, log, e);
        if (change.Kind == "suggest") return Suggest(charts, log, e);
        if (change.Kind == "chart") return Chart(charts, log, change, me, now, counted);

        // Every remaining kind needs an expedition id naming a journey already in the copy;
        // otherwise nothing changes and Ok is false.
        if (change.Expedition is not { } id
            || charts.Journeys.FirstOrDefault(j => j.Id == id) is not { } journey)
            return new(charts, log, false, "That journey is not here.");

        // Replace the journey this change touched.
        LegacyCharts Keep(LegacyChartJourney next) => charts with
        {
            Journeys = charts.Journeys.Select(x => x.Id == id ? next : x).ToList()
        };

        // Kinds listed in Is but not matched here were dispatched above; anything else reaches the
        // failed result at the end.
        switch (change.Kind)
        {
            case "follow":
            {
                // Gone true means unfollow, so on is the state the change asks for.
                var on = !e.Gone;
                // Asking for the state already held still counts as success, and leaves the copy
                // and the follower count untouched.
                if (journey.Following == on)
                    return new(charts, log, true, on
                        ? "You follow it now: it is in your care under Following."
                        : "You no longer follow it.");

                // Followers is floored at zero, so an unfollow against a count of 0 stays 0
                // instead of going to -1.
                var following = Keep(journey with { Following = on, Followers = Math.Max(0, journey.Followers + (on ? 1 : -1)) });
                return new(following, log, true, on
                    ? "You follow it now: it is in your care under Following."
                    : "You no longer follow it.");
            }

            case "found":
            {
                // Only a journey still "charted" can be founded; any other state is taken to have
                // a Founder already.
                if (journey.State != "charted")
                    return new(charts, log, false, "It has a Founder already.");

                // A founded journey moves to "proposed" with the caller as Founder; me may be
                // null, and is stored as it comes.
                return new(Keep(journey with { State = "proposed", Founder = me }), log, true,
                    "You are its Founder now. Others can contribute threads, and anyone can fund it to make it an Expedition.");
            }

            case "light-journey":
            {
                // When counted, the log is left exactly as given and only the journey gains
                // lanterns.
                if (counted)
                {
                    // Counted where the change was made, so every browser
                    // reads it the same and counts it once (see Rebase).
                    var count = Math.Max(1, e.Count ?? 1);
                    // Supporters rises only when this browser held no lanterns on the journey
                    // before, so repeat lighting never counts the same supporter twice.
                    return new(Keep(journey with
                    {
                        MyLanterns = journey.MyLanterns + count,
                        Supporters = journey.MyLanterns == 0 ? journey.Supporters + 1 : journey.Supporters,
                        LastLanternAt = now
                    }), log, true, ExploreRules.Supported(journey.Title, count));
                }

                // With no log, held is 0, so any explicit count above zero fails at the next
                // check.
                var held = log?.Held ?? 0;
                // An explicit request larger than the lanterns held fails at once, e.g. asking 5
                // with 3 held.
                if (e.Count is { } asked && asked > held)
                    return new(charts, log, false, LanternRules.NotEnough(held));

                // HowMany decides how many lanterns actually pass for the request and what is
                // held; null from it means none can be lit.
                if (LanternRules.HowMany(e.Count, held) is not { } pass)
                    return new(charts, log, false, LanternRules.NotEnough(held));

                var lit = journey with
                {
                    MyLanterns = journey.MyLanterns + pass,
                    Supporters = journey.MyLanterns == 0 ? journey.Supporters + 1 : journey.Supporters,
                    LastLanternAt = now
                };

                // The log loses exactly what was lit: with Held 4, if HowMany gives 3, the log is
                // left holding 1. A null log stays null.
                return new(Keep(lit), log is null ? null : log with { Held = held - pass },
                    true, ExploreRules.Supported(journey.Title, pass));
            }

            // Blank or whitespace-only text clears the direction; otherwise the trimmed text is
            // cut to 600 characters and trimmed again, since the cut can end on spaces.
            case "direct":
            {
                // Write where it is heading, or take it back.
                var steer = string.IsNullOrWhiteSpace(e.Body)
                    ? null
                    : e.Body.Trim()[..Math.Min(e.Body.Trim().Length, 600)].TrimEnd();

                // Author and time are cleared together with the text, so the three fields are
                // always all set or all null.
                var steered = Keep(journey with
                {
                    Direction = steer,
                    DirectionBy = steer is null ? null : me,
                    DirectionAt = steer is null ? null : now
                });

                return new(steered, log, true, steer is null
                    ? "Where it is heading is no longer written."
                    : "Where it is heading is written for everyone to see.");
            }

            // A missing placement becomes an all-null input, letting ExploreMap.Place report what
            // is lacking instead of failing here.
            case "place-on-explore":
            {
                var p = e.Placement ?? new LegacyPlacementInput(null, null, null,
                    null, null, null, null);

                // The current year is passed so the placement can be checked against it.
                var (placement, problem) = ExploreMap.Place(journey.World, p.Branch,
                    p.Branch2, p.Branch3, p.Place, p.From, p.To, p.Type, now.Year);

                // When Place returns no placement it is expected to return a problem, which is
                // shown as the failure words.
                if (placement is null) return new(charts, log, false, problem!);

                // All seven placement fields are overwritten together from the validated result,
                // including any that came back null.
                var placed = Keep(journey with
                {
                    Branch = placement.Branch, Branch2 = placement.Branch2,
                    Branch3 = placement.Branch3, Place = placement.Place,
                    From = placement.From, To = placement.To, Type = placement.Type,
                });

                // The words name the branch as ExploreMap resolves it, not as the caller spelled
                // it.
                return new(placed, log, true,
                    PlacementWords.Sits(journey.Title, ExploreMap.Branch(placement.Branch).Name));
            }

            case "summary":
            {
                // About cleans and validates the text; null means nothing usable was written.
                var about = ProposeRules.About(e.Body);
                if (about is null) return new(charts, log, false, "Write what it is into.");

                return new(Keep(journey with { About = about }), log, true,
                    "The summary is written.");
            }

            case "contributions":
            {
                // The chosen model travels in the edit's Kind field and must be one of
                // ContributionRules.All.
                if (!ContributionRules.All.Contains(e.Kind!))
                    return new(charts, log, false, "Choose how contributions work here.");

                return new(Keep(journey with { ContributionModel = e.Kind }), log, true,
                    PublishingWords.ModelChosen(e.Kind!));
            }

            case "publish":
            {
                // A journey is published once; a second publish fails and keeps the first
                // publisher and time.
                if (journey.PublishedAt is { })
                    return new(charts, log, false, PublishingWords.PublishedAlready(journey.Title));

                // Publishing needs a Founder, so a journey still "charted" is refused.
                if (journey.State == "charted")
                    return new(charts, log, false, PublishingWords.NeedsFounder(journey.Title));

                // Publisher is recorded as the caller, who may be null.
                return new(Keep(journey with { PublishedAt = now, Publisher = me }), log, true,
                    PublishingWords.PublishedNow(journey.Title));
            }

            // End and step-down share one path: both remove a holder by its Ref, carried in the
            // edit's Detail, and differ only in their words.
            case "end":
            case "step-down":
            {
                var holders = journey.Holders ?? Array.Empty<LegacyHolder>();
                // No holder with that Ref means nothing changes; the failure words depend on which
                // kind was asked.
                if (holders.FirstOrDefault(h => h.Ref == e.Detail) is not { } h)
                    return new(charts, log, false, change.Kind == "end"
                        ? "Its Founder ends a responsibility; anyone may step down from their own."
                        : "That is no longer waiting.");

                // A founder holder can never be removed by either kind.
                if (h.Role == "founder")
                    return new(charts, log, false, "A Founder stays its Founder.");

                // Every holder sharing the found Ref is removed, and Stewards is rebuilt from
                // those left, so it cannot keep a name whose holder is gone.
                var rest = holders.Where(x => x.Ref != h.Ref).ToList();

                return new(Keep(journey with
                    { Holders = rest, Stewards = rest.Where(x => x.Role == "steward").Select(x => x.Name).ToList() }),
                    log, true, change.Kind == "end"
                        ? LeadRules.Ended(h.Name, h.Role)
                        : LeadRules.SteppedDown(h.Role));
            }

            case "relate":
            {
                // Between the two it names, on both sides: each keeps the
                // other, with the note that came with it.
                if (e.Other is not { } otherId || otherId == id || charts.Journeys.FirstOrDefault(x => x.Id == otherId) is not { } there)
                    return new(charts, log, false, "That journey is not here.");

                // A journey already related to the other is refused, checked only on this side's
                // Related list.
                if ((journey.Related ?? Array.Empty<Guid>()).Contains(otherId))
                    return new(charts, log, false, LeadRules.RelatedAlready(journey.Title, there.Title));

                // Any edit Kind other than "at-once" succeeds but leaves the copy unchanged,
                // returning only words saying the relation was suggested.
                if (e.Kind != "at-once")
                    return new(charts, log, true, LeadRules.RelateSuggested(journey.Title));

                // The note is trimmed, and blank becomes null.
                var note = string.IsNullOrWhiteSpace(e.Body) ? null : e.Body.Trim();

                var related = charts with
                {
                    Journeys = charts.Journeys.Select(x =>
                    {
                        // Tie gives one side the other's id, keeping Related free of duplicates
                        // and sorted, and appends a relation whose id is this change's id. Both
                        // sides get the same id, which is what lets unrelate find the pair.
                        LegacyChartJourney Tie(Guid to) => x with
                        {
                            Related = new List<Guid>(new[] { to }.Concat(x.Related ?? Array.Empty<Guid>()).Distinct().Order()),
                            Relations = (x.Relations ?? Array.Empty<LegacyRelation>())
                                .Append(new LegacyRelation(change.Id, to, note)).ToList(),
                        };

                        // Only the two named journeys are rebuilt; all others pass through
                        // untouched.
                        return x.Id == id ? Tie(otherId) : x.Id == otherId ? Tie(id) : x;
                    }).ToList()
                };

                // The words use the other World's name when Worlds knows it, or its raw key
                // otherwise.
                return new(related, log, true,
                    LeadRules.Related(there.Title, Worlds.Of(there.World)?.Name ?? there.World));
            }

            // The relation is found by id on this journey only; the other side is reached through
            // the relation's Other.
            case "unrelate":
            {
                // Either side takes the relationship away, from both.
                if ((journey.Relations ?? Array.Empty<LegacyRelation>()).FirstOrDefault(r => r.Id == e.Relation) is not { } gone)
                    return new(charts, log, false, "Its Founder or a Steward takes a relationship away.");

                // Drop strips the other journey's id from Related and every relation with the
                // shared id from Relations.
                LegacyChartJourney Drop(LegacyChartJourney x, Guid from) => x with
                {
                    Related = (x.Related ?? Array.Empty<Guid>()).Where(r => r != from).ToList(),
                    Relations = (x.Relations ?? Array.Empty<LegacyRelation>()).Where(r => r.Id != gone.Id).ToList()
                };

                // Both journeys are rebuilt in one pass: this one drops gone.Other and the other
                // drops this id.
                var unrelated = charts with
                {
                    Journeys = charts.Journeys.Select(x =>
                        x.Id == id ? Drop(x, gone.Other) : x.Id == gone.Other ? Drop(x, id) : x).ToList()
                };

                return new(unrelated, log, true, "They are no longer related.");
            }
        }

        // A kind with no branch in this method ends here with nothing changed, Ok false and no
        // words.
        return new(charts, log, false, "");
    }

    // Watching, or no longer watching, a suggestion on Explore.
    private static Done Watch(LegacyCharts charts, LegacyLanternLog? log, LegacyEdit e)
    {
        // The suggestion must be present among the held suggestions; a null list is treated as
        // empty.
        if (e.Suggestion is not { } id || (charts.Suggestions ?? Array.Empty<LegacySuggestion>()).FirstOrDefault(x => x.Id == id) is not { } suggestion)
            return new(charts, log, false, "That suggestion is not on Explore.");

        var on = !e.Gone;
        // As with following, asking for the state already held succeeds without touching the
        // watcher count.
        if (suggestion.Watching == on)
            return new(charts, log, true, on ? MapRules.StillWatching(suggestion.Title) : MapRules.NotWatching(suggestion.Title));

        // Watchers is floored at zero on unwatch.
        var next = suggestion with { Watching = on, Watchers = Math.Max(0, suggestion.Watchers + (on ? 1 : -1)) };

        // Suggestions is known to be non-null here, because the lookup above found a suggestion in
        // it.
        return new(charts with
        {
            Suggestions = charts.Suggestions.Select(x => x.Id == id ? next : x).ToList()
        }, log, true, on ? MapRules.Watched(suggestion.Title) : MapRules.Unwatched(suggestion.Title));
    }

    /// <summary>
    /// Checks a new suggestion and returns the copy unchanged; nothing is added to the held
    /// suggestions.
    /// </summary>
    private static Done Suggest(LegacyCharts charts, LegacyLanternLog? log, LegacyEdit e)
    {
        // The branch is resolved from the edit's Detail and passed to the rules check before its
        // Key is read.
        var branch = ExploreMap.Branch(e.Detail);

        if (SuggestionRules.Problem(branch, e.Title, e.Kind) is { } said)
            return new(charts, log, false, said);

        var title = ExpeditionTitles.Clean(e.Title);
        var key = ExpeditionTitles.Key(title);
        // Titles are compared by key within the same branch, so the same title on two branches is
        // allowed, while two that differ only in what Key normalises away on one branch are not.
        if ((charts.Suggestions ?? Array.Empty<LegacySuggestion>())
            .FirstOrDefault(x => x.Branch == branch.Key && ExpeditionTitles.Key(x.Title) == key)
                is { } already)
            return new(charts, log, false, MapRules.AlreadyShown(already.Title));

        return new(charts, log, true, MapRules.Kept(title));
    }

    /// <summary>
    /// Charts a journey by title: lights or founds a matching journey already held, or else adds a
    /// new one.
    /// </summary>
    private static Done Chart(LegacyCharts charts, LegacyLanternLog? log, LegacyChange change, string? me, DateTimeOffset now, bool counted)
    {
        var e = change.Edit ?? new LegacyEdit(null, null, null, null, null, null, null,
            null, null, null, null, null, false, null, null, null, null, null, null, null,
            null, null, false, null, null, null, null, null, null, null, null, null, null,
            null, null, null);

        // An edit Kind of "found" makes the caller Founder; any other kind lights a lantern or
        // charts without one.
        var founds = e.Kind == "found";

        // A title with a problem fails before anything is looked up; said is reused below for the
        // success words.
        if (ExpeditionTitles.Problem(e.Title) is { } said) return new(charts, log, false, said);
        var title = ExpeditionTitles.Clean(e.Title);
        var key = ExpeditionTitles.Key(title);

        var sid = e.Suggestion;
        // A suggestion id that matches nothing leaves source null, and the journey is then begun
        // without a suggestion.
        var source = sid is null ? null
            : (charts.Suggestions ?? Array.Empty<LegacySuggestion>()).FirstOrDefault(x => x.Id == sid);

        // The expedition id wins; failing that, the earliest charted journey with the same title
        // key is taken, so charting a known title reuses it instead of adding a duplicate.
        var there = charts.Journeys.FirstOrDefault(j => j.Id == change.Expedition)
            ?? charts.Journeys.Where(j => ExpeditionTitles.Key(j.Title) == key)
                .OrderBy(j => j.ChartedAt).FirstOrDefault();

        if (there is not null)
        {
            LegacyChartJourney placed;

            // Founding an existing journey only takes effect while it is "charted"; otherwise the
            // journey is kept and the words say whether the caller or someone else founded it.
            if (founds)
            {
                if (there.State == "charted")
                    (placed, said) = (there with { State = "proposed", Founder = me },
                        ProposeRules.YouFounded(there.Title));
                else
                    (placed, said) = (there, there.Founder == me
                        ? ProposeRules.YouFounded(there.Title)
                        : ProposeRules.FoundedAlready(there.Title));
            }
            else
            {
                // Lighting an existing journey takes one lantern; unless counted, HowMany must
                // allow one against what is held, or the change fails.
                var held = log?.Held ?? 0;
                if (!counted && LanternRules.HowMany(null, held) is null)
                    return new(charts, log, false, LanternRules.NotEnough(held));

                // One lantern is added, and Supporters rises only on this browser's first lantern
                // for the journey.
                placed = there with
                {
                    MyLanterns = there.MyLanterns + 1,
                    Supporters = there.MyLanterns == 0 ? there.Supporters + 1 : there.Supporters,
                    LastLanternAt = now
                };

                // With Held 3 and not counted, the log is left holding 2; a counted change or a
                // null log is left as it was.
                if (!counted && log is not null) log = log with { Held = held - 1 };
                said = ExploreRules.Supported(there.Title, 1);
            }

            // Both paths then go through Begun, so a journey reached from a suggestion is counted
            // among that suggestion's starts.
            var begun = Begun(placed, source, charts.Suggestions, now);

            // Suggestions come from Begun, which hands back the incoming list unchanged when there
            // is no source, so a null list stays null.
            return new(charts with
            {
                Journeys = charts.Journeys.Select(x => x.Id == there.Id ? begun.Journey : x).ToList(),
                Suggestions = begun.Suggestions
            }, log, true, said);
        }

        // A new journey needs a World, chosen by ProposeRules from the Detail, the title and
        // whether it is founded.
        if (ProposeRules.WorldFor(e.Detail, title, founds) is not { } world)
            return new(charts, log, false, "Choose the World where people will first find it.");

        // The new journey takes its id from the change, so the cloud's copy and this one share the
        // same id.
        if (change.Expedition is not { } cid)
            return new(charts, log, false, "That journey is not here.");

        // A new journey takes one of the lanterns held, unless it is counted already.
        if (!counted && log is not null && log.Held > 0) log = log with { Held = log.Held - 1 };

        // A founded journey starts "proposed" with the caller as Founder, any other starts
        // "charted"; it is dated now and given one entry per known World in its zeroed list.
        var journey = new LegacyChartJourney(cid, title, ProposeRules.About(e.Body),
            world.Key, founds ? "proposed" : "charted", null, now, null, null, now, 1,
            founds ? me : null, Array.Empty<string>(), 0, Array.Empty<string>(), 0, null, null,
            Worlds.All.Select(_ => 0).ToList(), false, 1, null, null, null, null, null,
            null, null, null, null, now, null, null, null, null, null);

        // A journey begun from a suggestion is remembered by it, so Explore can
        // point "Now there" at it.
        var seeded = Begun(journey, source, charts.Suggestions, now);

        // The chosen World's door counts one more proposed journey; a null Doors list stays null.
        var doors = charts.Doors?.Select(d => d.World == world.Key
            ? d with { Proposed = d.Proposed + 1 }
            : d).ToList();

        // The new journey is put first in the list, ahead of every journey already held.
        var result = charts with
        {
            Journeys = new[] { seeded.Journey }.Concat(charts.Journeys).ToList(),
            Suggestions = seeded.Suggestions,
            Doors = doors
        };

        return new(result, log, true, founds
            ? ProposeRules.YouFounded(title)
            : ProposeRules.Charted(title));
    }

    // Counts the journey among the starts of the suggestion it was begun from,
    // unless that suggestion already names it as its first.
    private static (LegacyChartJourney Journey, IReadOnlyList<LegacySuggestion>? Suggestions)
        Begun(LegacyChartJourney j, LegacySuggestion? source,
            IReadOnlyList<LegacySuggestion>? suggestions, DateTimeOffset now)
    {
        // Nothing changes when there is no source, no suggestion list, or the source already names
        // this journey as its first start, so replaying the same chart does not count it twice.
        if (source is null || suggestions is null || source.FirstStarted == j.Id)
            return (j, suggestions);

        // A journey not placed yet takes the suggestion's branch, when that
        // branch belongs to its World.
        var place = ExploreMap.Branch(source.Branch);
        // The suggestion's branch is applied only when the journey has none and the branch's Kind
        // equals the journey's World, and LastMoved is then set to now.
        var branched = j.Branch is null && place?.Kind == j.World
            ? j with { Branch = place.Key, LastMoved = now }
            : j;

        // The suggestion remembers the first journey begun from it.
        var counted = source with
        {
            Started = source.Started + 1,
            FirstStarted = source.FirstStarted ?? j.Id,
            FirstStartedTitle = source.FirstStartedTitle ?? j.Title
        };

        // Only the source suggestion is replaced in the returned list; the others keep their place
        // and contents.
        return (branched, suggestions.Select(x => x.Id == source.Id ? counted : x).ToList());
    }

    /// <summary>
    /// Lays the changes still waiting to go up on the copy, in order; a change
    /// that does not take is skipped.
    /// </summary>
    public static (LegacyCharts Charts, LegacyLanternLog? Log) Rebase(
        LegacyCharts charts, LegacyLanternLog? log,
        IEnumerable<(LegacyChange Change, DateTimeOffset When)> waiting,
        string? me, bool logFresh = true)
    {
        // Changes are applied in the order given, each using its own time as now.
        foreach (var (change, when) in waiting)
        {
            // Kinds Apply does not handle locally are skipped without touching the copy.
            if (!Is(change.Kind)) continue;
            // With logFresh true, lanterns are taken from the log as each change is replayed; with
            // it false they count as already in the log and are not taken again. A failed change
            // is skipped, and the next builds on the last success.
            if (Apply(charts, log, change, me, when, counted: !logFresh) is not { Ok: true } done) continue;
            (charts, log) = (done.Charts, done.Log);
        }

        return (charts, log);
    }

    /// <summary>
    /// The copy to keep: what came down, or what was held when nothing changed,
    /// with this browser's own standing laid on every journey and on Explore's
    /// suggestions.
    /// </summary>
    public static LegacyCharts Merge(LegacyCharts brought, LegacyCharts? held)
    {
        // When the download reports Same, the held journeys, suggestions and doors are kept, since
        // nothing new came down; with no held copy the journeys become empty.
        var journeys = brought.Same ? held?.Journeys ?? Array.Empty<LegacyChartJourney>() : brought.Journeys;
        var suggestions = brought.Same ? held?.Suggestions : brought.Suggestions;

        var following = (brought.Following ?? Array.Empty<Guid>()).ToHashSet();
        // Mine must name each journey at most once, since ToDictionary throws on a repeated key.
        var mine = (brought.Mine ?? Array.Empty<LegacyMyLanterns>())
            .ToDictionary(m => m.Journey, m => m.Lanterns);

        var watching = (brought.Watching ?? Array.Empty<Guid>()).ToHashSet();

        // Following and MyLanterns are overwritten on every journey from the download's lists; a
        // journey missing from Mine gets 0 lanterns.
        var journeysBack = journeys.Select(j => j with
        {
            Following = following.Contains(j.Id),
            MyLanterns = mine.GetValueOrDefault(j.Id)
        }).ToList();

        var doors = brought.Same ? held?.Doors : brought.Doors;

        // Version and this browser's own lists always come from the download, even when the
        // journeys were kept from the held copy.
        return new LegacyCharts(journeysBack, brought.Version, false, doors, brought.Following, brought.Mine,
            suggestions?.Select(x => x with { Watching = watching.Contains(x.Id) }).ToList(),
            brought.Watching);
    }

    /// <summary>How things stand in a World's doors, counted from what is held.</summary>
    public static (int Active, int Proposed) Door(LegacyCharts charts, string world)
    {
        // Door counts that came down win; counting journeys is only a fallback when the World has
        // no door entry or Doors is null.
        if (charts.Doors?.FirstOrDefault(d => d.World == world) is { } d) return (d.Active, d.Proposed);

        var all = charts.Journeys.Where(j => j.World == world).ToList();
        // Everything not "active" is counted as proposed, including "charted": three journeys in a
        // World with one active gives (1, 2).
        return (all.Count(j => j.State == "active"), all.Count(j => j.State != "active"));
    }

    // The dates a journey carries, as Domain means them.
    public static JourneyDates Dates(LegacyChartJourney j) => new(
        j.World, j.State, j.ChartedAt, j.ActivatedAt, j.PublishedAt,
        j.LastLanternAt);

    // A journey's place in the tree, as Domain sorts and colours it.
    public static JourneyPlacing Placing(LegacyChartJourney j) => new(
        j.World, j.State, j.Branch, j.Branch2, j.Branch3, j.Place, j.From, j.To,
        j.Type, j.ChartedAt, j.LastMoved ?? j.ChartedAt);

    // A suggestion's facts, as Domain places it on Explore.
    public static SuggestionFacts Said(LegacySuggestion s) => new(
        s.Branch, s.Title, s.Sort, s.Watchers, s.CreatedAt);

    // What a change leaves: the copy, the lantern log, whether it took, and what to say.
    public sealed record Done(LegacyCharts? Charts, LegacyLanternLog? Log, bool Ok, string Said);
}
