/*
 * Exercises the local, offline side of the Explore and journey pages by building small record
 * graphs and checking what each operation returns. Shared helpers at the top turn a title and a
 * state into chart journeys, care journeys, leads and sources, and every test passes the same
 * fixed instant and acting user so results repeat. Most tests send a named change through one
 * Apply method and assert on the new copy it returns, leaving the input untouched. Several also
 * replay the change through Rebase to show that a change laid again over a synced copy is not
 * counted twice.
 */
using Pelnevik.Domain;
using Pelnevik.Legacy.Contracts;
using Pelnevik.Legacy.Journey;
using Pelnevik.Legacy.Local;
using Pelnevik.Legacy.Places;
using PdfSharpCore.Fonts;
using static Pelnevik.Tests.Fixtures;

namespace Pelnevik.Tests;

/// <summary>Explore: the charts, the map and what is done on a journey's page (jobs 36–48).</summary>
public class JobsGTests
{
    /// <summary>
    /// Fixed instant used as "now" throughout, so charted dates built as offsets from it give a
    /// stable order and asserted timestamps compare exactly.
    /// </summary>
    static readonly DateTimeOffset At = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// The acting user's name, passed to every Apply and expected back wherever an operation
    /// records who did it, such as Founder, Publisher or DirectionBy.
    /// </summary>
    const string Me = "Ann Hale";

    /// <summary>
    /// Builds a chart journey whose state decides its other fields: an active journey gets a start
    /// time of At and a non-null value in the slot after state, a charted one gets a null Founder,
    /// and any other state gets the acting user as Founder. The charted date defaults to At and the
    /// contribution model defaults to "open".
    /// </summary>
    static LegacyChartJourney Journey(string title, string world = "people", string state = "charted",
        DateTimeOffset? charted = null, DateTimeOffset? published = null, string model = "open") =>
        new(Guid.NewGuid(), title, "", world, state, state == "active" ? 7 : null, charted ?? At,
            state == "active" ? At : null, published, null, 0, state == "charted" ? null! : Me, [], 0, [], 0,
            model, null!, [0, 0, 0, 0, 0, 0, 0], false, 0);

    /// <summary>
    /// Builds a lead for the given role, with any list left out becoming empty, so a test names
    /// only the offers, waiting entries or participants it checks.
    /// </summary>
    static LegacyLead Lead(string role, IReadOnlyList<LegacyOffer>? offers = null, IReadOnlyList<LegacyWaiting>? waiting = null,
        IReadOnlyList<LegacyAsk>? participants = null) =>
        new(role, 0, offers ?? [], waiting ?? [], participants ?? [], [], "me-ref");

    /// <summary>
    /// Wraps a chart journey as a care journey with the same id, title, about text and world, plus
    /// the world's display name from Worlds.NameOf. A null role gives no Lead at all, and the field
    /// after the trail is 0 only when a trail is given.
    /// </summary>
    static LegacyCareJourney Cared(LegacyChartJourney j, string? role = null, bool sees = true,
        IReadOnlyList<LegacyCareSource>? sources = null, LegacyReadiness? readiness = null, TrailFacts? trail = null) =>
        new(j.Id, j.Title, j.About, j.World, Worlds.NameOf(j.World), "building", "", [], sees, true, [], sources ?? [],
            null!, [], [], [], trail, trail is null ? null : 0, null, role is null ? null : Lead(role), null, null, readiness);

    /// <summary>
    /// A care holding just the given journeys, with no requests and zeroed totals.
    /// </summary>
    static LegacyCare Care(params LegacyCareJourney[] journeys) => new([], journeys, 0, 0, "", 0);

    /// <summary>
    /// A source with a fresh id on the given thread. Its hash defaults to "h1", which the
    /// look-again test changes to show that a reading is tied to the text it was made from.
    /// </summary>
    static LegacyCareSource Source(Guid thread, string title, string body, string? hash = "h1") =>
        new(Guid.NewGuid(), thread, "Grandmother's letters", "letter", title, "1952", 1952, null, body, null!, hash);

    // ----- 36 -----

    [Fact]
    public void Job36_the_charts_filter_by_world_seeking_and_published_and_the_doors_count_what_is_held()
    {
        // Three journeys with different states, charted one, two and three days back, so both the
        // filters and the ordering can be checked.
        var seeking = Journey("Green tomatoes", "objects", "charted", At.AddDays(-1));
        var founded = Journey("USS Arizona", "objects", "proposed", At.AddDays(-2));
        var out_ = Journey("Battle of Midway", "events", "active", At.AddDays(-3), published: At);
        // The list is given out of order on purpose, so the expected order below has to come from
        // the lister, not from the input.
        var charts = new LegacyCharts([founded, out_, seeking]);

        // Local helper reducing each filtered list to ids so whole sequences can be compared.
        IEnumerable<Guid> Charts(string? world, bool seeking_, bool published) =>
            ExploreLists.Charts(charts.Journeys, LocalCharts.Dates, world, seeking_, published).Select(j => j.Id);

        // With no filter all three come back, newest charted date first, not in the order they
        // were given.
        Assert.Equal([seeking.Id, founded.Id, out_.Id], Charts(null, false, false));
        Assert.Equal([seeking.Id, founded.Id], Charts("objects", false, false));
        // The seeking flag keeps only the journey still in the "charted" state.
        Assert.Equal([seeking.Id], Charts(null, true, false));
        // The published flag keeps only the journey with a PublishedAt.
        Assert.Equal([out_.Id], Charts(null, false, true));
        // Filters combine: no published journey is in the objects world, so the result is empty.
        Assert.Empty(Charts("objects", false, true));
        // Under way holds only the active journey; gathering below holds the charted and proposed
        // ones, newest first.
        Assert.Equal([out_.Id], ExploreLists.UnderWay(charts.Journeys, LocalCharts.Dates).Select(j => j.Id));
        Assert.Equal([seeking.Id, founded.Id], ExploreLists.Gathering(charts.Journeys, LocalCharts.Dates).Select(j => j.Id));

        // A World's door counts from the journeys until the site sends its own counts.
        Assert.Equal((0, 2), LocalCharts.Door(charts, "objects"));
        // Each door reads as (under way, gathering), e.g. events has one active journey and
        // nothing gathering.
        Assert.Equal((1, 0), LocalCharts.Door(charts, "events"));
        // Once the charts carry a door for that world, its counts are returned as sent instead of
        // being counted from the journeys.
        Assert.Equal((5, 9), LocalCharts.Door(charts with { Doors = [new LegacyWorldDoor("objects", 5, 9)] }, "objects"));
        // Narrows to the objects world first, so the world-level under way and gathering lists see
        // only those two journeys.
        var here = WorldLists.Here(charts.Journeys, LocalCharts.Dates, "objects");
        Assert.Empty(WorldLists.UnderWay(here, LocalCharts.Dates));
        Assert.Equal([seeking.Id, founded.Id], WorldLists.Gathering(here, LocalCharts.Dates).Select(j => j.Id));
    }

    [Fact]
    public void Job36_a_related_journey_reaches_into_the_other_world_from_either_side()
    {
        // Only the events journey lists the relation, and the places journey relates to nothing,
        // so it must never appear below.
        var ship = Journey("USS Arizona", "objects");
        var battle = Journey("Pearl Harbor", "events") with { Related = [ship.Id] };
        var alone = Journey("Route 66", "places");
        var all = new[] { ship, battle, alone };
        // The journeys each world holds by itself; ReachingIn adds related journeys from outside
        // that world.
        var objects = WorldLists.Here(all, LocalCharts.Dates, "objects");
        var events = WorldLists.Here(all, LocalCharts.Dates, "events");

        // In the objects world the battle reaches in through its own Related list.
        Assert.Equal([battle.Id], WorldLists.ReachingIn(all, objects, LocalCharts.Dates, j => j.Id, j => j.Title,
            j => j.Related ?? [], "objects").Select(j => j.Id));
        // In the events world the ship reaches in even though its own Related list is empty, so
        // the relation is read from either side.
        Assert.Equal([ship.Id], WorldLists.ReachingIn(all, events, LocalCharts.Dates, j => j.Id, j => j.Title,
            j => j.Related ?? [], "events").Select(j => j.Id));
    }

    // ----- 37 -----

    [Fact]
    public void Job37_the_map_lists_a_branch_by_place_and_finds_journeys_before_suggestions()
    {
        // Only this journey has place, years and type, so it is the only one an era or type filter
        // can keep.
        var ship = Journey("USS Arizona", "objects", "proposed") with
            { Branch = "ships", Place = "Honolulu, Hawaii", From = 1915, To = 1941, Type = "object-history" };
        // Same branch but only a place, which lets the era filter below drop it.
        var boat = Journey("The Arizona ferry", "objects", "proposed") with { Branch = "ships", Place = "Yuma, Arizona" };
        // Different branch, so the branch predicate excludes it from the list while the title
        // search still finds it.
        var elsewhere = Journey("Arizona Territory", "places", "proposed") with { Branch = "countries-regions" };
        // One suggestion filed under ships, used by both the branch counts and the title search.
        var suggestion = new LegacySuggestion(Guid.NewGuid(), "ships", "Arizona class battleships", "named", "", 3, 0, null, null!, At);
        var journeys = new[] { ship, boat, elsewhere };

        // An empty filter lists every journey on the ships branch.
        var all = MapLists.List(journeys, LocalCharts.Placing, MapLists.InBranch("ships"), new ExploreFilter(null, null, null, false));
        // Both sides are sorted because this call's order is not what is being tested.
        Assert.Equal(new[] { ship.Id, boat.Id }.Order(), all.Journeys.Select(j => j.Id).Order());
        // Places are listed once each, here in alphabetical order.
        Assert.Equal(["Honolulu, Hawaii", "Yuma, Arizona"], all.Places);
        // Types come only from journeys that carry one, so the ferry adds nothing.
        Assert.Equal(["object-history"], all.Types.Select(t => t.Key));
        // CleanPlace trims the typed text, and the place filter then matches " hawaii " against
        // "Honolulu, Hawaii" regardless of case.
        var hawaii = MapLists.List(journeys, LocalCharts.Placing, MapLists.InBranch("ships"),
            new ExploreFilter(ExploreMap.CleanPlace(" hawaii "), null, null, false));
        Assert.Equal([ship.Id], hawaii.Journeys.Select(j => j.Id));
        // The era filter keeps the journey with years and drops the ferry, which has none.
        var inWar = MapLists.List(journeys, LocalCharts.Placing, MapLists.InBranch("ships"),
            new ExploreFilter(null, "world-war-1", null, false));
        Assert.Equal([ship.Id], inWar.Journeys.Select(j => j.Id));

        // Counts each branch's journeys and suggestions across the whole list.
        var counts = MapLists.Counts(journeys, LocalCharts.Placing, [suggestion], LocalCharts.Said);
        // Ships holds two journeys and one suggestion.
        Assert.Equal((2, 1), (counts["ships"].Expeditions, counts["ships"].Suggestions));
        // A branch with no journeys still has an entry, with zero.
        Assert.Equal(0, counts["towns"].Expeditions);

        // The search ignores branches and case, and matches "arizona" in all three titles.
        var (found, suggested) = MapLists.Find("arizona", journeys, j => j.Title, [suggestion], s => s.Title);
        // The expected order is alphabetical by title, not the order the journeys were given in.
        Assert.Equal([elsewhere.Id, boat.Id, ship.Id], found.Select(j => j.Id));
        Assert.Equal([suggestion.Id], suggested.Select(s => s.Id));
        // A one-letter query finds no journeys.
        Assert.Empty(MapLists.Find("a", journeys, j => j.Title, [suggestion], s => s.Title).Journeys);
    }

    // ----- 38 -----

    [Fact]
    public void Job38_watching_a_subject_flips_once_and_a_suggestion_is_checked_against_its_branch()
    {
        // Starts with three watchers and not watched by the acting user.
        var subject = new LegacySuggestion(Guid.NewGuid(), "ships", "Arizona class battleships", "named", "", 3, 0, null, null!, At);
        var charts = new LegacyCharts([], Suggestions: [subject]);

        // The Watch button sends the suggestion's own watching flag as Gone, as WatchSuggestion does.
        var watch = Change("watch", new LegacyEdit(Gone: false, Suggestion: subject.Id));
        // No log is passed, since watching costs no lanterns.
        var watched = LocalCharts.Apply(charts, null, watch, Me, At);
        Assert.True(watched.Ok);
        // Watching turns on and watchers go from 3 to 4.
        Assert.Equal((true, 4), (watched.Charts!.Suggestions![0].Watching, watched.Charts.Suggestions[0].Watchers));
        // Replayed over the copy that already shows it, nothing is counted twice.
        var (again, _) = LocalCharts.Rebase(watched.Charts, null, [(watch, At)], Me);
        Assert.Equal(4, again.Suggestions![0].Watchers);
        // Gone: true ends the watch, taking watchers from 4 back to 3.
        var unwatched = LocalCharts.Apply(watched.Charts, null, Change("watch", new LegacyEdit(Gone: true, Suggestion: subject.Id)), Me, At);
        Assert.Equal((false, 3), (unwatched.Charts!.Suggestions![0].Watching, unwatched.Charts.Suggestions[0].Watchers));

        // SuggestSubject sends the sort as Kind, the subject as Title and the branch as Detail.
        LocalCharts.Done Suggest(string sort, string title, string branch) =>
            LocalCharts.Apply(charts, null, Change("suggest", new LegacyEdit(Kind: sort, Title: title, Detail: branch)), Me, At);
        // A named subject on the ships branch is accepted.
        Assert.True(Suggest("named", "The Mississippi showboats", "ships").Ok);
        // On the ancestors branch a named subject is refused while a pattern subject is accepted,
        // so the sort allowed depends on the branch.
        Assert.False(Suggest("named", "The Hale family", "ancestors").Ok);
        Assert.True(Suggest("pattern", "My grandmother's people", "ancestors").Ok);
        // A title that differs from the existing suggestion only in case and spacing counts as a
        // duplicate and is refused.
        Assert.False(Suggest("named", "arizona class  BATTLESHIPS", "ships").Ok);
        // A branch that does not exist is refused.
        Assert.False(Suggest("named", "The Mississippi showboats", "no-such-branch").Ok);
    }

    // ----- 39 -----

    [Fact]
    public void Job39_charting_a_journey_takes_a_lantern_and_charting_its_title_again_supports_the_same_one()
    {
        // A store on a fresh backing store, used to queue the change so it can be replayed after a
        // simulated restart.
        var store = new LocalStore(LegacyTests.FreshStore());
        var charts = new LegacyCharts([]);
        // A log holding three lanterns.
        var log = Log(3);

        // ChartIt: a new id for a new title, the World chosen, and no Founder asked for.
        var id = Guid.NewGuid();
        // The title is given with extra spaces on purpose, to show it is trimmed and collapsed.
        var chart = Change("chart", journey: id, edit: new LegacyEdit(Title: "  Green   Tomatoes ", Body: "Picked before they ripen.", Detail: "objects"));
        // The id in the change becomes the journey's id.
        var done = LocalCharts.Apply(charts, log, chart, Me, chart.At, counted: false);
        Assert.True(done.Ok, done.Said);
        // Queued after a successful apply, so Waiting can return it at the end of the test.
        store.Queue(chart);
        var made = Assert.Single(done.Charts!.Journeys);
        // The new journey keeps the change's id, the collapsed title "Green Tomatoes" and the
        // objects world, and stays charted with no Founder.
        Assert.Equal((id, "Green Tomatoes", "objects", "charted", (string?)null), (made.Id, made.Title, made.World, made.State, made.Founder));
        // Charting takes one lantern: three held becomes two.
        Assert.Equal(2, done.Log!.Held);

        // The same title again names the journey already there: a second Lantern for it, never a second journey.
        var again = Change("chart", journey: made.Id, edit: new LegacyEdit(Title: "green tomatoes", Detail: "objects"));
        // Applied over the results of the first chart, so the log is already down to two.
        var supported = LocalCharts.Apply(done.Charts, done.Log, again, Me, again.At);
        // Still one journey, now with two lanterns from the acting user, and the log drops from
        // two to one.
        Assert.Equal((1, 2, 1), (supported.Charts!.Journeys.Count, supported.Charts.Journeys[0].MyLanterns, supported.Log!.Held));

        // Founding one asked for takes its Founder; a title with no World it can be found in is refused.
        var founded = LocalCharts.Apply(charts, log, Change("chart", journey: Guid.NewGuid(), edit: new LegacyEdit(Kind: "found", Title: "USS Arizona", Detail: "objects")), Me, At);
        Assert.Equal(("proposed", Me), (founded.Charts!.Journeys[0].State, founded.Charts.Journeys[0].Founder));
        // No Detail gives no world, and for this title none is found, so the change is refused.
        Assert.False(LocalCharts.Apply(charts, log, Change("chart", journey: Guid.NewGuid(), edit: new LegacyEdit(Kind: "found", Title: "Zqx")), Me, At).Ok);

        // After a restart the queued chart is laid again over the synced copy, once.
        var waiting = Waiting(store);
        // Replayed over the empty synced charts with a full log marked as not fresh, the queued
        // chart yields exactly one journey, with its original id.
        var (kept, _) = LocalCharts.Rebase(charts, Log(3), waiting, Me, logFresh: false);
        Assert.Equal(id, Assert.Single(kept.Journeys).Id);
    }

    // ----- 40 -----

    [Fact]
    public void Job40_following_founding_and_lighting_a_journey_change_its_copy_and_the_lanterns_held()
    {
        // Starts with two followers.
        var j = Journey("Green tomatoes") with { Followers = 2 };
        var charts = new LegacyCharts([j]);

        // FollowJourney sends the journey's Following flag as Gone.
        var followed = LocalCharts.Apply(charts, null, Change("follow", journey: j.Id, edit: new LegacyEdit(Gone: false)), Me, At);
        Assert.Equal((true, 3), (followed.Charts!.Journeys[0].Following, followed.Charts.Journeys[0].Followers));
        // Gone: true unfollows, taking the count back to 2.
        var unfollowed = LocalCharts.Apply(followed.Charts, null, Change("follow", journey: j.Id, edit: new LegacyEdit(Gone: true)), Me, At);
        Assert.Equal((false, 2), (unfollowed.Charts!.Journeys[0].Following, unfollowed.Charts.Journeys[0].Followers));

        // Founding a charted journey moves it to proposed with the acting user as Founder.
        var found = LocalCharts.Apply(charts, null, Change("found", journey: j.Id, edit: new LegacyEdit()), Me, At);
        Assert.Equal(("proposed", Me), (found.Charts!.Journeys[0].State, found.Charts.Journeys[0].Founder));
        // Once it has a Founder, a second person founding it is refused.
        Assert.False(LocalCharts.Apply(found.Charts, null, Change("found", journey: j.Id, edit: new LegacyEdit()), "Tom", At).Ok);

        // LightJourney: the count chosen, its note and whether to be named.
        var lit = LocalCharts.Apply(charts, Log(5), Change("light-journey", journey: j.Id, edit: new LegacyEdit(Body: "Keep going", Count: 3)), Me, At);
        Assert.True(lit.Ok, lit.Said);
        // Three lanterns are the acting user's, one supporter is counted, and two remain held.
        Assert.Equal((3, 1, 2), (lit.Charts!.Journeys[0].MyLanterns, lit.Charts.Journeys[0].Supporters, lit.Log!.Held));
        // Two more from the remaining two: lanterns become 5, the supporter count stays 1 because
        // it is the same person, and the log is empty.
        var more = LocalCharts.Apply(lit.Charts, lit.Log, Change("light-journey", journey: j.Id, edit: new LegacyEdit(Count: 2)), Me, At);
        Assert.Equal((5, 1, 0), (more.Charts!.Journeys[0].MyLanterns, more.Charts.Journeys[0].Supporters, more.Log!.Held));
        // Three more when only two are held is refused.
        var tooMany = LocalCharts.Apply(lit.Charts, lit.Log, Change("light-journey", journey: j.Id, edit: new LegacyEdit(Count: 3)), Me, At);
        Assert.False(tooMany.Ok);
        // On refusal the very same log instance comes back, so nothing was spent.
        Assert.Same(lit.Log, tooMany.Log);
        // A journey that is not in the charts is refused.
        Assert.False(LocalCharts.Apply(charts, Log(1), Change("light-journey", journey: Guid.NewGuid(), edit: new LegacyEdit()), Me, At).Ok);
    }

    // ----- 41 -----

    [Fact]
    public void Job41_a_claim_waits_for_review_then_is_cited_supported_and_grouped_as_evidence()
    {
        var j = Journey("Green tomatoes", state: "proposed");
        // The acting user is this journey's steward.
        var care = Care(Cared(j, "steward"));

        // MakeClaim: the claim takes the change's own id, as ChangeClaims sets it.
        var claim = Change("claim", journey: j.Id, edit: new LegacyEdit(Kind: "memory", Body: "Grandmother fried them every August."));
        // The claim's id is set to the change's own id, so later decide, support and cite changes
        // can name it.
        claim = claim with { Edit = claim.Edit! with { Claim = claim.Id } };
        // Made by a second user, so the acting user can review it as someone else's.
        var made = LocalClaims.Apply(care, claim, "Tom", At);
        Assert.True(made.Ok, made.Said);
        // Tom's own claim is his; a steward reads it as waiting, made by someone else.
        var mine = JourneyEvidence.Of(j, made.Care.Journeys[0], "supporter");
        Assert.Single(mine.Mine);
        // Rewritten as made by the second user and not Mine, so the steward view treats it as
        // another person's.
        var othersClaim = made.Care with { Journeys = [made.Care.Journeys[0] with
            { Claims = [made.Care.Journeys[0].Claims![0] with { Mine = false, Person = "Tom" }] }] };
        var review = JourneyEvidence.Of(j, othersClaim.Journeys[0], "steward");
        // For a steward it waits for review and is not yet in any group.
        var waiting = Assert.Single(review.Waiting);
        Assert.Equal(claim.Id, waiting.Id);
        Assert.Empty(review.Groups);

        // Accepting moves it out of Waiting.
        var accepted = LocalClaims.Apply(othersClaim, Change("decide-claim", journey: j.Id, edit: new LegacyEdit(Kind: "accept", Claim: claim.Id)), Me, At);
        Assert.True(accepted.Ok, accepted.Said);
        var supported = LocalClaims.Apply(accepted.Care, Change("support", journey: j.Id, edit: new LegacyEdit(Claim: claim.Id, Body: "I was there.")), Me, At);
        Assert.True(supported.Ok, supported.Said);
        // A second support from the same person is refused.
        Assert.False(LocalClaims.Apply(supported.Care, Change("support", journey: j.Id, edit: new LegacyEdit(Claim: claim.Id)), Me, At).Ok);
        var cite = Change("cite", journey: j.Id, edit: new LegacyEdit(Claim: claim.Id, Detail: "at-once",
            Source: new LegacySourceInput("letter", "Letter to Mary, 1952", null!, "page 2")));
        // The citation's id is the change's own id, matched against the view below.
        cite = cite with { Edit = cite.Edit! with { Citation = cite.Id } };
        var cited = LocalClaims.Apply(supported.Care, cite, Me, At);
        Assert.True(cited.Ok, cited.Said);

        // After accept, support and cite, the steward sees one group holding one claim.
        var view = JourneyEvidence.Of(j, cited.Care.Journeys[0], "steward");
        var line = Assert.Single(Assert.Single(view.Groups).Claims);
        Assert.Equal(claim.Id, line.Id);
        // The claim carries the citation made above.
        Assert.Equal([cite.Id], line.Citations.Select(c => c.Id));
        // Supporting is true because the acting user supported it.
        Assert.True(line.Supporting);
        Assert.Empty(view.Waiting);

        // Only a cited claim becomes a Supported Fact; a declined claim leaves the record.
        Assert.True(LocalClaims.Apply(cited.Care, Change("retype", journey: j.Id, edit: new LegacyEdit(Claim: claim.Id, Kind: "fact")), Me, At).Ok);
        // The same retype on the accepted but uncited copy is refused.
        Assert.False(LocalClaims.Apply(accepted.Care, Change("retype", journey: j.Id, edit: new LegacyEdit(Claim: claim.Id, Kind: "fact")), Me, At).Ok);
        // Declining removes the claim from the journey entirely.
        var declined = LocalClaims.Apply(othersClaim, Change("decide-claim", journey: j.Id, edit: new LegacyEdit(Kind: "decline", Claim: claim.Id)), Me, At);
        Assert.Empty(declined.Care.Journeys[0].Claims!);
        // A journey with no care record gives the shared empty view.
        Assert.Same(EvidenceView.None, JourneyEvidence.Of(Journey("Seeking"), null, "steward"));

        // A sourced claim replayed at the next sync keeps its first citation's id, so a later change naming it still lands.
        var sourced = Change("claim", journey: j.Id, edit: new LegacyEdit(Kind: "fact", Body: "They were grown from saved seed.",
            Source: new LegacySourceInput("letter", "Letter to Mary, 1952", null!, "page 2")));
        sourced = sourced with { Edit = sourced.Edit! with { Claim = sourced.Id } };
        // The citation id from a direct apply equals the one from a Rebase replay, so the id comes
        // from the change and not from a fresh value, and later changes naming it still find it.
        Assert.Equal(LocalClaims.Apply(care, sourced, Me, At).Care.Journeys[0].Claims![0].Citations![0].Id,
            LocalClaims.Rebase(care, [(sourced, At)], Me).Journeys[0].Claims![0].Citations![0].Id);
    }

    // ----- 42 -----

    [Fact]
    public void Job42_a_lead_answers_an_offer_asks_someone_takes_it_back_and_relates_two_journeys()
    {
        var j = Journey("Green tomatoes", state: "proposed");
        var other = Journey("Heirloom seeds", "ideas", "proposed");
        // An offer to serve as steward, whose Request id is used to answer it.
        var offer = new LegacyOffer(Guid.NewGuid(), "Tom", "steward", null, At);
        // The acting user leads as founder and has one known participant, looked up by ref when
        // inviting.
        var care = Care(Cared(j) with { Lead = Lead("founder", offers: [offer], participants: [new LegacyAsk("p-7", "Mary")]) });

        // Accepting removes the offer from the lead's list.
        var answered = LocalLead.Apply(care, Change("answer-offer", journey: j.Id, edit: new LegacyEdit(Kind: "accept", Request: offer.Request)), Me, At);
        Assert.True(answered.Ok, answered.Said);
        Assert.Empty(answered.Care.Journeys[0].Lead!.Offers);
        // Answering the same request again finds nothing and is refused.
        Assert.False(LocalLead.Apply(answered.Care, Change("answer-offer", journey: j.Id, edit: new LegacyEdit(Kind: "accept", Request: offer.Request)), Me, At).Ok);

        // AskToHelp sends the role as Kind and the person's ref as Detail.
        var invite = Change("invite", journey: j.Id, edit: new LegacyEdit(Kind: "pilot", Detail: "p-7"));
        var asked = LocalLead.Apply(answered.Care, invite, Me, At);
        Assert.True(asked.Ok, asked.Said);
        var invitation = Assert.Single(asked.Care.Journeys[0].Lead!.Invitations);
        // The invitation takes the change's id, resolves the ref to the participant's name, and
        // keeps the role.
        Assert.Equal((invite.Id, "Mary", "pilot"), (invitation.Request, invitation.Person, invitation.Role));
        // Asking the same person for the same role again is refused.
        Assert.False(LocalLead.Apply(asked.Care, Change("invite", journey: j.Id, edit: new LegacyEdit(Kind: "pilot", Detail: "p-7")), Me, At).Ok);
        // Asking someone to become founder is refused.
        Assert.False(LocalLead.Apply(answered.Care, Change("invite", journey: j.Id, edit: new LegacyEdit(Kind: "founder", Detail: "p-7")), Me, At).Ok);
        // Take-back removes the invitation named by its request id.
        var takenBack = LocalLead.Apply(asked.Care, Change("take-back", journey: j.Id, edit: new LegacyEdit(Request: invitation.Request)), Me, At);
        Assert.Empty(takenBack.Care.Journeys[0].Lead!.Invitations);
        // A lead whose role is only supporter cannot answer offers.
        Assert.False(LocalLead.Apply(care with { Journeys = [Cared(j) with { Lead = Lead("supporter", offers: [offer]) }] },
            Change("answer-offer", journey: j.Id, edit: new LegacyEdit(Kind: "accept", Request: offer.Request)), Me, At).Ok);

        // RelateJourney: at once for a lead who relates, tied on both sides; Unrelate takes it from both.
        var charts = new LegacyCharts([j, other]);
        // Kind "at-once" relates both journeys immediately.
        var relate = Change("relate", journey: j.Id, edit: new LegacyEdit(Kind: "at-once", Body: "Same seeds", Other: other.Id));
        var related = LocalCharts.Apply(charts, null, relate, Me, At);
        Assert.True(related.Ok, related.Said);
        // The relation is tied on both sides: each journey lists the other.
        Assert.Equal([other.Id], related.Charts!.Journeys[0].Related);
        Assert.Equal([j.Id], related.Charts.Journeys[1].Related);
        // The relation's id is the change's id, which is what Unrelate names.
        Assert.Equal(relate.Id, related.Charts.Journeys[1].Relations![0].Id);
        // With no Kind the relation is only suggested: the apply succeeds but nothing is related
        // yet.
        var suggested = LocalCharts.Apply(charts, null, relate with { Edit = relate.Edit! with { Kind = null } }, Me, At);
        Assert.True(suggested.Ok);
        Assert.Null(suggested.Charts!.Journeys[0].Related);
        // Unrelating from the other journey's side clears both lists.
        var unrelated = LocalCharts.Apply(related.Charts, null, Change("unrelate", journey: other.Id, edit: new LegacyEdit(Relation: relate.Id)), Me, At);
        Assert.All(unrelated.Charts!.Journeys, x => Assert.Empty(x.Related!));

        // SaveDirection writes where it is heading, and a Founder is never ended.
        var directed = LocalCharts.Apply(charts, null, Change("direct", journey: j.Id, edit: new LegacyEdit(Body: " Find the seed. ")), Me, At);
        // The direction is trimmed and records who set it.
        Assert.Equal(("Find the seed.", Me), (directed.Charts!.Journeys[0].Direction, directed.Charts.Journeys[0].DirectionBy));
        // Two holders: the acting user as founder and a second user as steward, who is also listed
        // in Stewards.
        var held = charts with { Journeys = [j with { Holders = [new("f", Me, "founder"), new("s", "Tom", "steward")], Stewards = ["Tom"] }, other] };
        // Ending the founder's hold is refused.
        Assert.False(LocalCharts.Apply(held, null, Change("end", journey: j.Id, edit: new LegacyEdit(Detail: "f")), Me, At).Ok);
        // Ending the steward's hold removes the holder and also clears the name from Stewards.
        var ended = LocalCharts.Apply(held, null, Change("end", journey: j.Id, edit: new LegacyEdit(Detail: "s")), Me, At);
        Assert.Equal((1, 0), (ended.Charts!.Journeys[0].Holders!.Count, ended.Charts.Journeys[0].Stewards.Count));
    }

    // ----- 43 -----

    [Fact]
    public void Job43_a_helper_offers_gives_an_artifact_and_a_thread_and_withdraws_the_thread()
    {
        var j = Journey("Green tomatoes", state: "active");
        // The acting user is a contributor here.
        var care = Care(Cared(j, "contributor"));

        var offer = Change("offer", journey: j.Id, edit: new LegacyEdit(Kind: "steward", Body: "  I keep the seeds. "));
        // The offer is recorded as a pending request on the care.
        var offered = LocalMine.Apply(care, offer, At, j.Title, true, Me);
        Assert.True(offered.Ok, offered.Said);
        var request = Assert.Single(offered.Care.Requests!);
        // The request takes the change's id, keeps the role, trims the note and is marked as an
        // offer.
        Assert.Equal((offer.Id, "steward", "I keep the seeds.", true), (request.Request, request.Role, request.Note, request.Offer));
        // A second offer on the same journey is refused.
        Assert.False(LocalMine.Apply(offered.Care, Change("offer", journey: j.Id, edit: new LegacyEdit(Kind: "pilot")), At, j.Title).Ok);
        // Take-back removes the request named by the offer's id.
        Assert.Empty(LocalMine.Apply(offered.Care, Change("take-back", journey: j.Id, edit: new LegacyEdit(Request: offer.Id)), At).Care.Requests!);

        // Asked of you: answering takes the request away.
        var ask = new LegacyMyRequest(j.Id, j.Title, Guid.NewGuid(), "pilot", null, "Mary", At, false);
        // A request made of the acting user by someone else; answering it removes it.
        var answered = LocalMine.Apply(care with { Requests = [ask] }, Change("answer-asked", journey: j.Id, edit: new LegacyEdit(Kind: "accept", Request: ask.Request)), At);
        Assert.True(answered.Ok);
        Assert.Empty(answered.Care.Requests!);

        // GiveArtifact: a contributor gives at once; the same artifact is not given twice.
        var artifact = Guid.NewGuid();
        // Detail "at-once" gives the artifact straight away instead of suggesting it.
        var give = Change("suggest-evidence", journey: j.Id, edit: new LegacyEdit(Kind: "artifact", Title: "Seed packet", Detail: "at-once", Item: artifact));
        var given = LocalMine.Apply(care, give, At, j.Title, true, Me);
        // It is recorded as already accepted and keeps the artifact's id.
        Assert.Equal(("accepted", artifact), (given.Care.Suggestions![0].Status, given.Care.Suggestions[0].Artifact));
        // Giving the same artifact again under a new change id is refused, so the check is by
        // artifact, not by change.
        Assert.False(LocalMine.Apply(given.Care, give with { Id = Guid.NewGuid() }, At, j.Title).Ok);
        // Taking back removes the suggestion named by the give change's id.
        Assert.Empty(LocalMine.Apply(given.Care, Change("take-back-suggestion", journey: j.Id, edit: new LegacyEdit(Suggestion: give.Id)), At).Care.Suggestions!);
        // A correction with a blank body is refused.
        Assert.False(LocalMine.Apply(care, Change("suggest-evidence", journey: j.Id, edit: new LegacyEdit(Kind: "correction", Body: " ")), At).Ok);

        // GiveThread at once: the journey holds the thread; WithdrawThread takes it out again.
        var thread = Guid.NewGuid();
        // The journey already holds a source from this thread.
        var withSource = Care(Cared(j, "contributor", sources: [Source(thread, "Letter", "A letter.")]));
        // The first positional argument is the thread id.
        var gave = LocalMine.Apply(withSource, Change("suggest-evidence", journey: j.Id, edit: new LegacyEdit(thread, Kind: "thread", Title: "Grandmother's letters", Detail: "at-once")), At, j.Title, true, Me);
        // The thread is listed as the acting user's own, and its title joins the journey's
        // threads.
        Assert.Equal([thread], gave.Care.Journeys[0].MyThreads);
        Assert.Contains("Grandmother's letters", gave.Care.Journeys[0].Threads);
        // Withdrawing names the thread and its title.
        var withdrawn = LocalMine.Apply(gave.Care, Change("withdraw-thread", journey: j.Id, edit: new LegacyEdit(thread, Title: "Grandmother's letters")), At);
        Assert.True(withdrawn.Ok, withdrawn.Said);
        // The thread, its sources and its title are all removed, so nothing from it is left behind
        // on the journey.
        Assert.Empty(withdrawn.Care.Journeys[0].MyThreads!);
        Assert.Empty(withdrawn.Care.Journeys[0].Sources);
        Assert.DoesNotContain("Grandmother's letters", withdrawn.Care.Journeys[0].Threads);
    }

    // ----- 44 -----

    [Fact]
    public void Job44_a_journey_is_placed_on_a_branch_of_its_world_and_its_place_is_found_as_a_town()
    {
        var j = Journey("USS Arizona", "objects", "proposed");
        var charts = new LegacyCharts([j]);

        // KeepPlacement sends the typed fields as they are, blanks as null.
        var place = Change("place-on-explore", journey: j.Id, edit: new LegacyEdit(Placement:
            new LegacyPlacementInput("ships", "ships", null!, " Honolulu,  Hawaii ", "1915", "1941", "object-history")));
        // Typed text comes in as strings and is parsed and cleaned on apply.
        var placed = LocalCharts.Apply(charts, null, place, Me, At);
        Assert.True(placed.Ok, placed.Said);
        var p = placed.Charts!.Journeys[0];
        // The place's spaces are trimmed and collapsed, the years parsed to numbers, and Branch2
        // is left empty.
        Assert.Equal(("ships", (string?)null, "Honolulu, Hawaii", 1915, 1941, "object-history"), (p.Branch, p.Branch2, p.Place, p.From, p.To, p.Type));

        // Each call starts from the unplaced charts, so every case stands alone.
        LocalCharts.Done Place(string? branch, string? from = null, string? to = null) => LocalCharts.Apply(charts, null,
            Change("place-on-explore", journey: j.Id, edit: new LegacyEdit(Placement: new LegacyPlacementInput(branch, null!, null!, null!, from!, to!, null))), Me, At);
        // A branch not of this journey's world is refused.
        Assert.False(Place("towns").Ok);
        // A missing branch is refused.
        Assert.False(Place(null).Ok);
        // A from year later than the to year is refused.
        Assert.False(Place("ships", "1941", "1915").Ok);
        // A lone from year fills both ends of the span.
        Assert.Equal((1861, 1861), (Place("ships", "1861").Charts!.Journeys[0].From, Place("ships", "1861").Charts!.Journeys[0].To));

        // Loads the bundled list of towns.
        var towns = Gazetteer.Load();
        // A bare name that matches more than one town returns the first match and flags it as
        // ambiguous.
        var (town, other) = towns.Locate("Madison")!.Value;
        Assert.Equal("Madison", town.Town.Short);
        Assert.True(other);
        // Adding the state narrows it to a single town.
        Assert.False(towns.Locate("Madison, Wisconsin")!.Value.Ambiguous);
        // Blank input finds nothing.
        Assert.Null(towns.Locate("  "));
    }

    // ----- 45 -----

    static LegacyReadiness Readiness(params LegacyReviewed[] reviewed) =>
        new(0, [], [], [], 2, 2, 3, 1, 3, 2, 2, At.AddDays(-5), null, null, At.AddDays(-5), At.AddDays(-5), reviewed);

    [Fact]
    public void Job45_the_founder_reviews_each_area_and_publishes_only_once_it_has_a_founder()
    {
        // An active journey with about text, direction, type, branch and a founder, filling what
        // publishing looks at.
        var j = Journey("Green tomatoes", "objects", "active") with
            { About = "Picked before they ripen.", Direction = "Find the seed.", DirectionAt = At.AddDays(-9), Type = "object-history",
              Branch = "ships", Holders = [new("f", Me, "founder")] };
        // Readiness with nothing reviewed yet.
        var care = Care(Cared(j, "founder", readiness: Readiness()));

        // Nothing is ready before any area is reviewed.
        var before = JourneyPublishing.Of(j, care.Journeys[0].Readiness!);
        Assert.False(before.Ready);
        var legal = before.Areas.Single(a => a.Key == "legal");
        Assert.False(legal.Green);

        // SaveReview sends the area as Kind and the ticked keys; a key of another area is not kept.
        var review = Change("review", journey: j.Id, edit: new LegacyEdit(Kind: "legal", Ticked: ["terms", "ownership", "rights", "personal"]));
        var reviewed = LocalPublishing.Apply(care, review, At);
        Assert.True(reviewed.Ok, reviewed.Said);
        // Only the three keys of the legal area are kept.
        Assert.Equal(["terms", "ownership", "rights"], reviewed.Care.Journeys[0].Readiness!.Reviewed.Select(r => r.Item));
        // Those three are enough to turn the legal area green.
        Assert.True(JourneyPublishing.Of(j, reviewed.Care.Journeys[0].Readiness!).Areas.Single(a => a.Key == "legal").Green);
        // A steward cannot save a review.
        Assert.False(LocalPublishing.Apply(Care(Cared(j, "steward", readiness: Readiness())), review, At).Ok);
        // An area that does not exist is refused.
        Assert.False(LocalPublishing.Apply(care, Change("review", journey: j.Id, edit: new LegacyEdit(Kind: "nowhere", Ticked: ["terms"])), At).Ok);

        // After a sync the waiting review is laid again over the care that came down.
        Assert.Equal(3, LocalPublishing.Rebase(care, [(review, At)]).Journeys[0].Readiness!.Reviewed.Count);

        // Publish goes to both copies: the charts carry when it was published, and only once.
        var charts = new LegacyCharts([j]);
        var publish = Change("publish", journey: j.Id, edit: new LegacyEdit());
        // Publishing stamps the time and the acting user on the chart copy.
        var published = LocalCharts.Apply(charts, null, publish, Me, At);
        Assert.Equal((At, Me), (published.Charts!.Journeys[0].PublishedAt, published.Charts.Journeys[0].Publisher));
        // The care copy accepts the same change.
        Assert.True(LocalPublishing.Apply(care, publish, At).Ok);
        // Publishing a second time is refused.
        Assert.False(LocalCharts.Apply(published.Charts, null, publish, Me, At).Ok);
        // A change with no journey named is refused.
        Assert.False(LocalCharts.Apply(new LegacyCharts([Journey("Seeking")]), null,
            publish with { Expedition = null }, Me, At).Ok);
        var seeking = Journey("Seeking");
        // A charted journey with no Founder cannot be published.
        Assert.False(LocalCharts.Apply(new LegacyCharts([seeking]), null, Change("publish", journey: seeking.Id, edit: new LegacyEdit()), Me, At).Ok);

        // The summary and how contributions work are written on both copies too.
        var summary = Change("summary", journey: j.Id, edit: new LegacyEdit(Body: " Tomatoes, green. "));
        // The summary is trimmed the same way on both copies.
        Assert.Equal("Tomatoes, green.", LocalCharts.Apply(charts, null, summary, Me, At).Charts!.Journeys[0].About);
        Assert.Equal("Tomatoes, green.", LocalPublishing.Apply(care, summary, At).Care.Journeys[0].About);
        // Setting contributions to "invited" succeeds, while "anyone" below is refused.
        Assert.Equal("invited", LocalCharts.Apply(charts, null, Change("contributions", journey: j.Id, edit: new LegacyEdit(Kind: "invited")), Me, At).Charts!.Journeys[0].ContributionModel);
        Assert.False(LocalCharts.Apply(charts, null, Change("contributions", journey: j.Id, edit: new LegacyEdit(Kind: "anyone")), Me, At).Ok);
    }

    // ----- 46 -----

    sealed class SystemFonts : IFontResolver
    {
        /// <summary>
        /// Folder that GetFont reads every face from.
        /// </summary>
        static readonly string Folder = "/usr/share/fonts/truetype/dejavu";
        /// <summary>
        /// Family used when none is asked for.
        /// </summary>
        public string DefaultFontName => "Serif";
        /// <summary>
        /// The one family matched by name maps to the mono face with no suffix; every other family
        /// maps to the serif face with -Bold and then -Italic added, e.g. bold and italic gives
        /// "DejaVuSerif-Bold-Italic".
        /// </summary>
        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) =>
            new(familyName.Equals("Consolas", StringComparison.OrdinalIgnoreCase) ? "DejaVuSansMono" : "DejaVuSerif" + (bold ? "-Bold" : "") + (italic ? "-Italic" : ""));
        /// <summary>
        /// Reads face name plus ".ttf" from the folder, so a face with no such file makes
        /// File.ReadAllBytes throw.
        /// </summary>
        public byte[] GetFont(string faceName) => File.ReadAllBytes(Path.Combine(Folder, faceName + ".ttf"));
    }

    [Fact]
    public void Job46_a_published_journey_becomes_a_book_that_is_kept_once_and_printed_to_a_pdf()
    {
        // Published at the fixed instant, as a book needs.
        var j = Journey("Green tomatoes", "objects", "active", published: At);
        var thread = Guid.NewGuid();
        var held = Cared(j, "founder", sources: [Source(thread, "Letter to Mary", "In 1952 my grandmother Ann Hale moved to Hill Street.")])
            with { Threads = ["Grandmother's letters"] };
        var care = Care(held);
        // With no books yet, the next book number is 0.
        Assert.Equal(0, PublicationBook.Next(held));
        var fresh = PublicationBook.NotInBooks(held);
        // The source is not yet in any book, so the count of material outside books is above zero.
        Assert.True(fresh > 0);

        // MakeBook: the snapshot's JSON goes in the change and its hash in the book.
        var snap = PublicationBook.Compose(held, At);
        // The JSON carried in the change, whose hash the kept book must match.
        var json = snap.ToJson();
        var change = Change("publication", journey: j.Id, edit: new LegacyEdit(Publication: new LegacyPublicationInput(Guid.NewGuid(), snap.Identity.Number, json)));
        // Needs no user or time; everything needed is in the change.
        var made = LocalPublications.Apply(care, change);
        Assert.True(made.Ok, made.Said);
        var book = Assert.Single(made.Care.Journeys[0].Publications!);
        // The book keeps the snapshot's number and the hash of the exact JSON sent.
        Assert.Equal((0, PublicationSnapshot.Hash(json)), (book.Number, book.Hash));
        Assert.Equal(1, PublicationBook.Next(made.Care.Journeys[0]));
        // After one book the next number is 1 and nothing is left outside books.
        Assert.Equal(0, PublicationBook.NotInBooks(made.Care.Journeys[0]));
        // Replayed after a sync that already brought it, the book is not kept twice.
        Assert.Single(LocalPublications.Rebase(made.Care, [change]).Journeys[0].Publications!);
        // Text that is not a snapshot is refused.
        Assert.False(LocalPublications.Apply(care, change with { Edit = change.Edit! with
            { Publication = new LegacyPublicationInput(Guid.NewGuid(), 0, "not a snapshot") } }).Ok);

        // OpenBook reads it back from what was kept, lays it out, and prints it.
        var read = PublicationSnapshot.Read(book.Snapshot)!;
        var blocks = BookLayout.Of(read, book.Hash);
        // The layout ends with a hash block that carries the book's hash.
        Assert.Equal(BookBlock.Hash, blocks[^1].Kind);
        Assert.Contains(book.Hash, blocks[^1].Text);
        // The book's own faces are Windows fonts; here the system's DejaVu faces stand in for them.
        if (GlobalFontSettings.FontResolver is not SystemFonts) GlobalFontSettings.FontResolver = new SystemFonts();
        // A fresh folder under the temp path keeps runs from colliding.
        var file = Path.Combine(Path.GetTempPath(), "books-" + Guid.NewGuid().ToString("N"), BookLayout.FileName(read));
        var saved = BookPdf.Write(blocks, read, file);
        Assert.Equal(file, saved);
        // The first four bytes are the PDF header.
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(file), 0, 4));
        // The file name is the title, a dash and the name for book 0.
        Assert.EndsWith("Green tomatoes - " + PublicationRules.Name(0) + ".pdf", file);
    }

    // ----- 47 -----

    [Fact]
    public void Job47_looking_again_reads_each_new_source_and_keeps_the_reconstruction_it_makes()
    {
        var j = Journey("Green tomatoes", "objects", "active");
        var thread = Guid.NewGuid();
        // One source whose text names people and a place, for the reconstruction to pick up.
        var letter = Source(thread, "Letter to Mary", "In 1952 my grandmother Ann Hale moved to Hill Street with Tom.");
        var care = Care(Cared(j, "founder", sources: [letter]));

        // Looking again is allowed for a steward on an active journey.
        Assert.Null(JourneyLookAgain.Problem("active", "steward"));
        // It is not allowed for a contributor, nor for a founder while the journey is only
        // proposed.
        Assert.NotNull(JourneyLookAgain.Problem("active", "contributor"));
        Assert.NotNull(JourneyLookAgain.Problem("proposed", "founder"));

        // LookAgain: the work goes in the change's LookAgain slot and is applied to the care.
        var done = JourneyLookAgain.Read(care.Journeys[0], j.Title, 2026);
        // Reading yields work to apply, with one reading per unread source.
        var work = Assert.IsType<LegacyLookAgain>(done.Work);
        Assert.Equal([letter.Id], work.Readings.Select(r => r.Source));
        var change = Change("look-again", journey: j.Id, edit: new LegacyEdit(LookAgain: work));
        // The work travels in the change and is applied to the care.
        var applied = LocalLookAgain.Apply(care, change, At);
        Assert.True(applied.Ok, applied.Said);
        var after = applied.Care.Journeys[0];
        Assert.NotNull(after.Sources[0].Reading);
        // The source gets its reading and its hash is cleared.
        Assert.Null(after.Sources[0].Hash);
        // The reconstruction records when it was made.
        Assert.Equal(At, after.ReconstructedAt);
        // The reconstruction parses, and the person named in the letter appears in it.
        Assert.Contains(Reconstruction.Parse(after.Reconstruction)!.People, p => p.Name == "Ann Hale");
        // No source is left unread.
        Assert.Equal(0, JourneyLookAgain.Unread(after));
        // Nothing new since: no work, and a reading made from other words than the source holds now is not kept.
        Assert.Null(JourneyLookAgain.Read(after, j.Title, 2026).Work);
        // Same source with a different hash, so the reading in the work was made from other text
        // than the source holds now.
        var changed = Care(Cared(j, "founder", sources: [letter with { Hash = "h2" }]));
        // That reading is not kept, though the apply goes ahead.
        Assert.Null(LocalLookAgain.Apply(changed, change, At).Care.Journeys[0].Sources[0].Reading);
        // A reconstruction that is not valid JSON is refused.
        Assert.False(LocalLookAgain.Apply(care, change with { Edit = new LegacyEdit(LookAgain: work with { Reconstruction = "{" }) }, At).Ok);
    }

    // ----- 48 -----

    static TrailFacts Trail(string title, Guid? thread = null) => new(title, At.AddDays(-30), Me, false,
        [new TrailRole(0, Me, "founder", At.AddDays(-30), null)],
        [new TrailThread("Grandmother's letters", Me, At.AddDays(-20), 0)],
        [], [], [], [], [], [], null, null, null, null, At.AddDays(-10), 7, null);

    [Fact]
    public void Job48_holds_show_the_path_the_reconstruction_and_who_gave_what_and_the_journal_its_pages()
    {
        var j = Journey("Green tomatoes", "objects", "active");
        var thread = Guid.NewGuid();
        var letter = Source(thread, "Letter to Mary", "In 1952 my grandmother Ann Hale moved to Hill Street with Tom.");
        // Founder role, one unread source, a trail and one thread title.
        var care = Care(Cared(j, "founder", sources: [letter], trail: Trail(j.Title)) with { Threads = ["Grandmother's letters"] });

        // Before the Expedition has read anything it is at Discover Evidence.
        var waiting = JourneyHolds.Of(j, care.Journeys[0], [j], false);
        Assert.Equal((true, true, 2), (waiting.Shown, waiting.Expedition, waiting.Step));
        // While under way the work heading is shown.
        Assert.Equal(HoldsRules.UnderwayHeading, waiting.WorkHeading);
        // Contributions from the trail are attributed relative to the viewer, here the founder.
        Assert.Equal("yours, Founder", Assert.Single(waiting.Contributed!).By);
        // At step 2 the first two miles are done, the third is here and three are ahead.
        Assert.Equal(["done", "done", "here", "ahead", "ahead", "ahead"], JourneyHolds.Path(waiting.Step).Select(s => s.State));
        // Miles are numbered from 1, one per path entry.
        Assert.Equal([1, 2, 3, 4, 5, 6], JourneyHolds.Path(waiting.Step).Select(s => s.Mile));
        // At step 0 the first entry, "begin", is the one marked here.
        Assert.Equal("begin", JourneyHolds.Path(0)[0].Key);
        Assert.Equal("here", JourneyHolds.Path(0)[0].State);

        // Reading the source and applying the work moves the journey on.
        var work = JourneyLookAgain.Read(care.Journeys[0], j.Title, 2026).Work!;
        var read = LocalLookAgain.Apply(care, Change("look-again", journey: j.Id, edit: new LegacyEdit(LookAgain: work)), At).Care.Journeys[0];
        var holds = JourneyHolds.Of(j, read, [j], false);
        // Once reconstructed the step is at least 4, the work heading goes and the reconstructed
        // heading takes its place.
        Assert.True(holds.Step >= 4);
        Assert.Null(holds.WorkHeading);
        Assert.Equal(HoldsRules.Reconstructed(j.Title), holds.ReconstructedHeading);
        Assert.Contains(holds.Sections!, s => s.Key == "people");

        // A journey it is related to is named from the charts; one not carried here shows why.
        var other = Journey("Heirloom seeds", "ideas", "proposed");
        // A relation with a note, and the other journey carried in the charts list passed below.
        var related = j with { Related = [other.Id], Relations = [new LegacyRelation(Guid.NewGuid(), other.Id, "Same seeds")] };
        // The related entry carries the relation's note.
        Assert.Equal("Same seeds", Assert.Single(JourneyHolds.Of(related, read, [related, other], false).Related).Note);
        // A journey with no care record is not shown, and the note says why.
        var outside = JourneyHolds.Of(j, null, [j], false);
        Assert.Equal((false, HoldsRules.NotCarried), (outside.Shown, outside.Note));
        // A care record the viewer cannot see shows the kept-until-published note.
        Assert.Equal(HoldsRules.KeptUntilPublished, JourneyHolds.Of(j, care.Journeys[0] with { Sees = false }, [j], false).Note);

        // The journal's first page opens with the contents heading.
        var journal = JourneyJournal.Of(j, read);
        Assert.NotNull(journal);
        Assert.Equal(j.Id, journal.Id);
        Assert.Equal("What it holds", journal.Pages[0].Blocks[0].Heading);
        // A proposed journey has no journal.
        Assert.Null(JourneyJournal.Of(j with { State = "proposed" }, read));
        // Nor does one the viewer cannot see.
        Assert.Null(JourneyJournal.Of(j, read with { Sees = false }));
    }

    [Fact]
    public void Job48_the_timeline_shows_its_first_entries_until_the_whole_of_it_is_asked_for()
    {
        var j = Journey("Green tomatoes", "objects", "active");
        var thread = Guid.NewGuid();
        // Thirty sources, each with its own year and hash, so the reconstruction has more timeline
        // entries than are shown at first.
        var sources = Enumerable.Range(0, 30).Select(i =>
            Source(thread, "Letter " + i, $"In {1900 + i} the crop came in early at Hill Street.", "h" + i)).ToList();
        var care = Care(Cared(j, "founder", sources: sources));
        // Read and apply as in the earlier tests, so every source is read.
        var work = JourneyLookAgain.Read(care.Journeys[0], j.Title, 2026).Work!;
        var read = LocalLookAgain.Apply(care, Change("look-again", journey: j.Id, edit: new LegacyEdit(LookAgain: work)), At).Care.Journeys[0];
        var entries = Reconstruction.Parse(read.Reconstruction)!.Timeline.Count;
        // Guards the premise: without more entries than the cap, the rest of the test proves
        // nothing.
        Assert.True(entries > HoldsRules.TimelineShown, $"{entries} timeline entries");

        // Last argument false asks for the first entries only.
        var first = JourneyHolds.Of(j, read, [j], false);
        Assert.Equal(HoldsRules.TimelineShown, first.Sections!.Single(s => s.Key == "timeline").Lines.Count);
        // TimelineMore counts the entries held back, so shown plus more equals the whole.
        Assert.Equal(entries - HoldsRules.TimelineShown, first.TimelineMore);
        // True asks for the whole timeline, so every entry is listed and nothing is held back.
        var whole = JourneyHolds.Of(j, read, [j], true);
        Assert.Equal(entries, whole.Sections!.Single(s => s.Key == "timeline").Lines.Count);
        Assert.Equal(0, whole.TimelineMore);
    }
}
