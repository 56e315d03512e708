/*
 * Runs jobs 12 to 22 against the legacy library by building life rows and a journey with the
 * fixture helpers. Named change kinds are pushed through them, and the result is checked on the
 * knot, constellation, thread page, navigator, pilot, crossing and discovery views. Where the
 * Apply fixture is used, its returned life and journey are fed into the next call, so a run of
 * changes builds on the result before it. Each test makes its own rows and, when it needs one, its
 * own LocalStore over a fresh store. The shared Now value goes into every apply, so stored times
 * can be compared exactly.
 */
using System.Text.Json;
using Pelnevik.Domain;
using Pelnevik.Legacy.Canvas;
using Pelnevik.Legacy.Contracts;
using Pelnevik.Legacy.Discovery;
using Pelnevik.Legacy.Journey;
using Pelnevik.Legacy.Local;
using Pelnevik.Legacy.Sources;
using static Pelnevik.Tests.Fixtures;

namespace Pelnevik.Tests;

/// <summary>
/// The knot and the work on a thread (jobs 12–22), through the library code MainViewModel calls, in the order it
/// calls it: a change is applied to the life rows (LocalLife.Apply), then to the journey (LocalJourney.Apply), and
/// the journey follows the rows (LocalJourney.Follow), as ChangeLife does.
/// </summary>
public class JobsBTests
{
    // ---- 12. The knot: pick and read a star ----

    [Fact]
    public void Job12_the_knot_is_laid_from_the_threads_and_a_chosen_star_lights_itself_and_its_neighbours()
    {
        // Three threads in this order. With no arrangement applied, the knot is expected to keep
        // this order with none of them arranged.
        var sailing = Row("Sailing");
        var letters = Row("Letters");
        var chess = Row("Chess");
        // A person entity tied to Chess below. Lighting from Chess must reach this person even
        // though the tie never becomes a crossing.
        var ann = new LegacyEntity(Guid.NewGuid(), "person", "Ann Hale", "", null);
        var journey = Journey([sailing, letters, chess],
            [new("thread", sailing.Id, "thread", letters.Id, "influenced"),
             new("person", ann.Id, "thread", chess.Id, "in")],
            people: [ann]);

        // No kept knot is set on this journey, so KnotOf builds one from its threads and ties.
        // Compare the kept-knot test below.
        var knot = LocalJourney.KnotOf(journey);
        Assert.Equal([sailing.Id, letters.Id, chess.Id], knot.Threads.Select(t => t.Id));
        Assert.DoesNotContain(knot.Threads, t => t.Arranged);
        // Only a tie between two threads is a crossing; the person's tie to Chess is not.
        var crossing = Assert.Single(knot.Crossings);
        Assert.Equal((sailing.Id, letters.Id, "influenced"), (crossing.A, crossing.B, crossing.Kind));

        // Lit returns the chosen id plus the ids one tie away. From Sailing that is Sailing and
        // Letters, and from Chess it is Chess and the person. Order() on both sides makes the
        // check ignore the order Lit returns them in.
        var sky = Constellation.Layout(journey);
        Assert.Equal("thread", sky.Find(sailing.Id).Kind);
        Assert.Equal(new[] { sailing.Id, letters.Id }.Order(), Constellation.Lit(sky, journey, sailing.Id).Order());
        Assert.Equal(new[] { ann.Id, chess.Id }.Order(), Constellation.Lit(sky, journey, chess.Id).Order());
    }

    [Fact]
    public void Job12_a_kept_knot_is_read_as_it_was_kept_and_a_reading_names_only_whole_words_in_files()
    {
        var sailing = Row("Sailing");
        // An empty kept knot. Assert.Same proves KnotOf hands back this instance rather than
        // rebuilding from the journey, even though Sailing is in it.
        var kept = new LegacyKnot([], [], [], []);
        Assert.Same(kept, LocalJourney.KnotOf(Journey([sailing]) with { Knot = kept }));

        var ann = new LegacyEntity(Guid.NewGuid(), "person", "Ann", "", null);
        var jo = new LegacyEntity(Guid.NewGuid(), "person", "Jo", "", null);
        var journey = Journey([sailing], people: [ann, jo]);
        // Local helper that makes an indexed photo file named from its path, with an optional
        // title that LocalEvidence also reads.
        IndexedFile File(string path, string? title = null) =>
            new(path, "pc", "photo", Path.GetFileName(path), "Pictures", 1, Now.DateTime, null, null, null, [], title);
        // Four files cover the matching rules. A name inside a longer word does not match, a
        // lowercase name followed by a space does, and a thread name matches in a title whatever
        // its case. A two-letter name matches nothing.
        var found = LocalEvidence.For(journey,
            [File("/p/Annabel.jpg"), File("/p/ann at the lake.jpg"), File("/p/x.jpg", "SAILING in 1953"), File("/p/Jo.jpg")]);

        // Results are keyed by entity or thread id, and only the whole-word file counts for the
        // person.
        Assert.Equal(["/p/ann at the lake.jpg"], found[ann.Id].Select(f => f.Path));
        Assert.Equal(["/p/x.jpg"], found[sailing.Id].Select(f => f.Path));
        // A name shorter than three letters reads nowhere.
        Assert.False(found.ContainsKey(jo.Id));
    }

    // ---- 13. Arrange the knot ----

    [Fact]
    public void Job13_only_the_latest_arrangement_waits_and_a_sync_replays_it_over_the_knot_until_unarranged()
    {
        // Each store gets a fresh backing store, so the outbox starts empty.
        var sailing = Row("Sailing");
        var letters = Row("Letters");
        var journey = Journey([sailing, letters]);
        var store = new LocalStore(LegacyTests.FreshStore());
        // Helper that builds an arrange change placing only Sailing, at the given angle.
        LegacyChange Arrange(double angle) => new(Guid.NewGuid(), "arrange", Now, Arrangement:
            new LegacyArrangement([new LegacyThreadPlace(sailing.Id, angle)], []));

        // Each arrangement is applied, then waiting arrange and unarrange changes are superseded
        // before the new one is queued. With that order the outbox ends holding just the latest.
        foreach (var change in new[] { Arrange(0.5), Arrange(1.25) })
        {
            Assert.True(LocalJourney.Apply(journey, change).Ok);
            store.Supersede("arrange", "unarrange");
            store.Queue(change);
        }

        // Only the second arrangement, at angle 1.25, is still waiting.
        var waiting = Assert.Single(store.Waiting());
        // What a sync brings back has no placement; the waiting arrangement is laid over it.
        var shown = LocalJourney.Apply(journey, waiting.Change).Journey;
        var placed = LocalJourney.KnotOf(shown).Threads;
        // Sailing carries the later angle. Letters was never in an arrangement, so it stays
        // unarranged.
        Assert.Equal(1.25, placed.Single(t => t.Id == sailing.Id).Angle);
        Assert.False(placed.Single(t => t.Id == letters.Id).Arranged);

        // An unarrange change carries no payload and clears every placement from the shown
        // journey.
        var bare = LocalJourney.Apply(shown, new LegacyChange(Guid.NewGuid(), "unarrange", Now));
        Assert.True(bare.Ok);
        Assert.DoesNotContain(LocalJourney.KnotOf(bare.Journey).Threads, t => t.Arranged);
    }

    [Fact]
    public void Job13_an_arrangement_places_only_what_is_in_the_knot_the_last_place_counts_and_none_is_refused()
    {
        var sailing = Row("Sailing");
        var journey = Journey([sailing]);
        // Three places: Sailing twice and an id that is not in the journey. The expected result is
        // one thread at 0.7, so the unknown id is skipped and the later Sailing place replaces
        // 0.1.
        var arrangement = new LegacyArrangement(
            [new(sailing.Id, 0.1), new(Guid.NewGuid(), 2.0), new(sailing.Id, 0.7)], []);

        var edit = LocalJourney.Apply(journey, new LegacyChange(Guid.NewGuid(), "arrange", Now, Arrangement: arrangement));
        Assert.Equal([0.7], edit.Journey.Knot!.Threads.Select(t => t.Angle));
        // An arrange change with no Arrangement payload is refused.
        Assert.False(LocalJourney.Apply(journey, new LegacyChange(Guid.NewGuid(), "arrange", Now)).Ok);

        // A refused arrangement stays in the outbox, so its problem is still shown; a newer one does not drop it.
        var store = new LocalStore(LegacyTests.FreshStore());
        // Waiting()[0] is the only queued entry, so its Id is the one marked refused before the
        // supersede runs.
        store.Queue(new LegacyChange(Guid.NewGuid(), "arrange", Now, Arrangement: arrangement));
        store.Refused(store.Waiting()[0].Id, "No.");
        store.Supersede("arrange", "unarrange");
        Assert.Equal("No.", Assert.Single(store.Waiting()).Problem);
    }

    // ---- 14. Find anything ----

    [Fact]
    public void Job14_choosing_a_found_record_focuses_its_expedition_and_lights_the_threads_it_holds()
    {
        var sailing = Row("Sailing");
        var letters = Row("Letters");
        var chess = Row("Chess");
        // The expedition holds only Sailing. Letters is lit through its led tie to Sailing, while
        // Chess has no tie and stays dark.
        var voyage = new LegacyExpedition(Guid.NewGuid(), "The voyage", "Why we sailed", "events", "private", true, [sailing.Id]);
        var journey = Journey([sailing, letters, chess],
            [new("thread", letters.Id, "thread", sailing.Id, "led")], expeditions: [voyage]);

        // A record row focuses the expedition it was kept in (ChoiceItem.Focus); the expedition lights its threads
        // and what they touch, one step out.
        var sky = Constellation.Layout(journey);
        Assert.Equal(new[] { sailing.Id, letters.Id }.Order(), Constellation.Lit(sky, journey, voyage.Id).Order());
        // The expedition can be lit by id but gets no star of its own in the layout.
        Assert.Null(sky.Find(voyage.Id));
    }

    // ---- 15. Begin a thread or a theme ----

    [Fact]
    public void Job15_a_thread_begun_is_in_the_life_rows_and_drawn_into_the_journey_and_its_knot()
    {
        var id = Guid.NewGuid();
        // The name is padded with spaces to prove it is trimmed. Said is passed as the assertion
        // message, so a refusal shows its reason.
        var (life, journey, edit) = Apply(Life(), Journey([]), "begin", new LegacyEdit(New: id, Name: "  Sailing  "));

        Assert.True(edit.Ok, edit.Said);
        var row = Assert.Single(life.Threads);
        // A begun thread is stored acknowledged and in a state that Lifecycle counts as in the
        // knot.
        Assert.Equal((id, "Sailing", true), (row.Id, row.Name, row.Acknowledged));
        Assert.True(Lifecycle.InKnot(row.State));
        Assert.Equal([id], journey.Threads.Select(t => t.Id));
        Assert.Equal([id], LocalJourney.KnotOf(journey).Threads.Select(t => t.Id));
    }

    [Fact]
    public void Job15_beginning_a_name_already_noticed_pulls_that_thread_in_and_a_blank_name_is_refused()
    {
        // An unacknowledged seed row whose name differs only in case. Begin should adopt it and
        // keep its id, rather than add a second row.
        var noticed = Row("Sailing", Lifecycle.Seed, acknowledged: false);
        var (life, journey, edit) = Apply(Life(noticed), Journey([]), "begin",
            new LegacyEdit(New: Guid.NewGuid(), Name: "sailing"));

        Assert.True(edit.Ok, edit.Said);
        var row = Assert.Single(life.Threads);
        Assert.Equal(noticed.Id, row.Id);
        Assert.True(row.Acknowledged && Lifecycle.InKnot(row.State));
        Assert.Equal([noticed.Id], LocalJourney.KnotOf(journey).Threads.Select(t => t.Id));

        // A whitespace-only name is refused, and Assert.Same shows the rows come back as the very
        // same instance.
        var blank = LocalLife.Apply(life, Change("begin", new LegacyEdit(Name: " ")), Now);
        Assert.False(blank.Ok);
        Assert.Same(life, blank.Rows);
    }

    [Fact]
    public void Job15_a_theme_becomes_a_recovery_thread_holding_what_was_already_gathered_about_it()
    {
        // Only this row mentions sailing, in lowercase in its body. The other row is about chess
        // and must not be drawn in.
        var letter = new GatheredRow(Guid.NewGuid(), "letter", "From the harbour", "We went sailing every summer.",
            null!, null, null, null!, null, Now);
        var other = new GatheredRow(Guid.NewGuid(), "story", "Chess", "A long game.", null!, null, null, null!, null, Now);
        var id = Guid.NewGuid();
        // Starts from rows that hold only gathered items. The theme adds one recovery thread under
        // the New id and links matching gathered rows to it.
        var (life, journey, edit) = Apply(LifeRows.Empty with { Gathered = [letter, other] }, Journey([]), "theme",
            new LegacyEdit(New: id, Name: "Sailing"));

        Assert.True(edit.Ok, edit.Said);
        var row = Assert.Single(life.Threads);
        Assert.True(row.IsRecovery);
        // Exactly one artifact link points at the new thread, and it comes from the letter.
        Assert.Equal([letter.Id], life.Links.Where(l => l.FromKind == "artifact" && l.ToId == id).Select(l => l.FromId));
        Assert.Equal([id], journey.Threads.Select(t => t.Id));
    }

    // ---- 16. Write on a thread ----

    [Fact]
    public void Job16_what_is_written_on_a_thread_shows_on_its_page()
    {
        // One thread, present in both the life rows and the journey, so each change can act on it
        // in both.
        var sailing = Row("Sailing");
        var life = Life(sailing);
        var journey = Journey([sailing]);
        // Gather names a person the journey does not know yet: it is added first, then gathered with.
        var tom = Guid.NewGuid();
        (life, journey, _) = Apply(life, journey, "person", new LegacyEdit(New: tom, Name: "Tom"));
        (life, journey, _) = Apply(life, journey, "gather", new LegacyEdit(sailing.Id, New: Guid.NewGuid(),
            Kind: "story", Title: "The regatta", Body: "We won.", When: "summer 1953", Url: "", People: [tom], Places: []));
        (life, journey, _) = Apply(life, journey, "thread-place", new LegacyEdit(sailing.Id, New: Guid.NewGuid(),
            Name: "Harbour", Detail: "1950-1955"));
        (life, journey, _) = Apply(life, journey, "ask", new LegacyEdit(sailing.Id, New: Guid.NewGuid(), Body: "Who taught me"));
        (life, journey, _) = Apply(life, journey, "temperature", new LegacyEdit(sailing.Id, Temperature: "hot"));
        (life, journey, _) = Apply(life, journey, "worlds", new LegacyEdit(sailing.Id, Worlds: ["events", "places"]));

        // The count argument comes out on the page as the Lanterns fact, so 3 here is read back as
        // the string "3".
        var page = LifePages.Thread(life, sailing.Id, 3, Now);
        Assert.Equal("The regatta", Assert.Single(page.Gathered).Title);
        Assert.Equal(["Tom"], page.People.Select(p => p.Name));
        Assert.Equal(("Harbour", "1950-1955"), (page.Places[0].Name, page.Places[0].Detail));
        // The stored question gains a question mark on the page.
        Assert.Equal("Who taught me?", Assert.Single(page.Questions).Text);
        Assert.Equal("hot", page.Temperature);
        Assert.Equal(["events", "places"], page.InWorlds.Order());
        // The worlds chosen on the thread are mirrored onto the journey thread.
        Assert.Equal("3", page.Facts.Single(f => f.Name == "Lanterns").Value);
        Assert.Equal(["events", "places"], journey.Threads.Single().Worlds.Order());
        // The person added by the first change has also reached the journey's people.
        Assert.Contains(journey.People, p => p.Id == tom);
    }

    /// <summary>
    /// Each row gives a change kind, title, body and url, and the refusal text expected for it. The
    /// rows are a non-http link, a blank title and body, a blank question and a thread-person
    /// change with no person.
    /// </summary>
    [Theory]
    [InlineData("gather", "The regatta", "", "ftp://files.example/a", "A link starts with https:// or http://.")]
    [InlineData("gather", " ", " ", "", LocalLife.NothingToGather)]
    [InlineData("ask", null, " ", null, "What would you like to know?")]
    [InlineData("thread-person", null, null, null, "Who was it?")]
    public void Job16_writing_that_is_refused_leaves_the_rows_as_they_were(string kind, string? title, string? body,
        string? url, string said)
    {
        var sailing = Row("Sailing");
        var life = Life(sailing);
        // Every row uses the same edit shape, and fields a row leaves null are passed through as
        // null.
        var edit = LocalLife.Apply(life, Change(kind, new LegacyEdit(sailing.Id, New: Guid.NewGuid(), Title: title,
            Body: body, Url: url)), Now);
        Assert.False(edit.Ok);
        Assert.Equal(said, edit.Said);
        // A refusal returns the very same rows instance.
        Assert.Same(life, edit.Rows);
    }

    [Fact]
    public void Job16_a_rested_question_leaves_the_page_an_unticked_world_is_left_and_an_unknown_temperature_is_none()
    {
        var sailing = Row("Sailing");
        var life = Life(sailing);
        var question = Guid.NewGuid();
        life = LocalLife.Apply(life, Change("ask", new LegacyEdit(sailing.Id, New: question, Body: "Why the sea?")), Now).Rows;
        life = LocalLife.Apply(life, Change("worlds", new LegacyEdit(sailing.Id, Worlds: ["events", "places"])), Now).Rows;
        life = LocalLife.Apply(life, Change("temperature", new LegacyEdit(sailing.Id, Temperature: "hot")), Now).Rows;

        // Resting the question takes it off the page.
        life = LocalLife.Apply(life, Change("rest", new LegacyEdit(sailing.Id, Question: question)), Now).Rows;
        // Leaving events out of the world list is reported in Said, naming the world that was
        // left.
        var worlds = LocalLife.Apply(life, Change("worlds", new LegacyEdit(sailing.Id, Worlds: ["places"])), Now);
        Assert.Equal("No longer in Events.", worlds.Said);
        // An unknown temperature name leaves the page temperature null. The choices on offer stay
        // the three known keys, in this order.
        life = LocalLife.Apply(worlds.Rows, Change("temperature", new LegacyEdit(sailing.Id, Temperature: "lukewarm")), Now).Rows;

        var page = LifePages.Thread(life, sailing.Id, 0, Now);
        Assert.Empty(page.Questions);
        Assert.Equal(["places"], page.InWorlds);
        Assert.Null(page.Temperature);
        Assert.Equal(["cool", "warm", "hot"], page.Temperatures.Select(t => t.Key));
    }

    // ---- 17. Tell the story by meaning (Navigator) ----

    [Fact]
    public void Job17_the_navigator_tells_the_steps_in_the_order_they_were_arranged_with_what_was_reflected()
    {
        var sailing = Row("Sailing");
        // A gathered story linked into Sailing, so a step can rest on it.
        var regatta = new GatheredRow(Guid.NewGuid(), "story", "The regatta", "", null!, null, null, null!, null, Now);
        var life = LifeRows.Empty with
        {
            Threads = [sailing], Gathered = [regatta],
            Links = [new LinkRow("artifact", regatta.Id, "thread", sailing.Id, "in")],
        };
        var steps = new[] { Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid() };
        var words = new[] { "Dad taught me.", "Joined the Navy.", "Came home." };
        // Three steps are written. Only the first points at the gathered story; the other two
        // point at fresh ids that are not in the thread.
        for (var i = 0; i < 3; i++)
            life = LocalLife.Apply(life, Change("story-step", new LegacyEdit(sailing.Id, New: steps[i], Body: words[i],
                Item: i == 0 ? regatta.Id : Guid.NewGuid())), Now).Rows;
        // The third step moves up one place, giving first, third, second. Removing the second then
        // leaves the first and third.
        life = LocalLife.Apply(life, Change("story-step-move", new LegacyEdit(sailing.Id, Count: -1, Other: steps[2])), Now).Rows;
        life = LocalLife.Apply(life, Change("story-step-remove", new LegacyEdit(sailing.Id, Other: steps[1])), Now).Rows;
        // A reflect change of kind then answers the then question, and its body becomes the
        // navigator's Then text.
        life = LocalLife.Apply(life, Change("reflect", new LegacyEdit(sailing.Id, New: Guid.NewGuid(), Kind: "then",
            Title: "What did I believe then?", Body: "That the sea was endless.")), Now).Rows;
        // A lesson names its threads in a list rather than through a single thread id.
        var lesson = LocalLife.Apply(life, Change("lesson", new LegacyEdit(New: Guid.NewGuid(), Kind: "personal",
            Body: "Confidence grows through action.", Threads: [sailing.Id])), Now);
        Assert.True(lesson.Ok, lesson.Said);

        var view = NavigatorRules.Of(lesson.Rows, sailing.Id);
        Assert.Equal(["Dad taught me.", "Came home."], view.Steps.Select(s => s.Text));
        // A step rests only on what was gathered in the thread; the other stands on nothing.
        Assert.Equal([regatta.Id, null], view.Steps.Select(s => s.Artifact));
        Assert.Equal("That the sea was endless.", view.Then);
        Assert.Single(view.Questions.Single(q => q.Kind == "then").Answers);
        Assert.Equal("Confidence grows through action.", Assert.Single(view.Lessons).Text);
        // The thread row's Steps count follows the two steps that remain.
        Assert.Equal(2, lesson.Rows.Threads.Single().Steps);
    }

    [Fact]
    public void Job17_a_step_moved_past_either_end_stays_and_steps_from_before_the_order_line_up_by_when_written()
    {
        var sailing = Row("Sailing");
        var first = Guid.NewGuid();
        var second = Guid.NewGuid();
        // Writing rows from before any order was set, listed newest first. The moves below expect
        // the older step to come first.
        var life = Life(sailing) with
        {
            Writing =
            [
                new WritingRow("Came home.", Now.AddDays(-1), "step", null, second, sailing.Id),
                new WritingRow("Dad taught me.", Now.AddDays(-2), "step", null, first, sailing.Id),
            ],
        };

        // The older step is already at the top, so moving it up leaves it in place and still
        // succeeds.
        var up = LocalLife.Apply(life, Change("story-step-move", new LegacyEdit(sailing.Id, Count: -1, Other: first)), Now);
        Assert.True(up.Ok);
        Assert.Equal([first, second], NavigatorRules.Of(up.Rows, sailing.Id).Steps.Select(s => s.Id));
        var down = LocalLife.Apply(up.Rows, Change("story-step-move", new LegacyEdit(sailing.Id, Count: 1, Other: first)), Now);
        Assert.Equal([second, first], NavigatorRules.Of(down.Rows, sailing.Id).Steps.Select(s => s.Id));
        // Positions are numbered from 1 in the order shown.
        Assert.Equal([1, 2], NavigatorRules.Of(down.Rows, sailing.Id).Steps.Select(s => s.Position));
        // Removing a step id the thread does not have is refused.
        Assert.False(LocalLife.Apply(life, Change("story-step-remove", new LegacyEdit(sailing.Id, Other: Guid.NewGuid())), Now).Ok);
    }

    // ---- 18. Influence and inheritance (Pilot) ----

    [Fact]
    public void Job18_connecting_to_a_new_thread_makes_it_ties_them_and_the_pilot_follows_the_influence()
    {
        var sailing = Row("Sailing");
        var navy = Row("The Navy");
        var life = Life(sailing, navy);
        var journey = Journey([sailing, navy]);
        // Id for the thread that connecting to a new name will create.
        var made = Guid.NewGuid();

        (life, journey, var edit) = Apply(life, journey, "thread-connect", new LegacyEdit(sailing.Id, Other: null,
            Name: "Teaching", New: made, Kind: "led", Body: "I taught what the sea taught me."));
        // With Other null and a Name, thread-connect makes a thread called Teaching under the New
        // id. It ties Sailing to that thread with kind led and keeps the note.
        Assert.True(edit.Ok, edit.Said);
        (life, journey, _) = Apply(life, journey, "thread-connect", new LegacyEdit(navy.Id, Other: sailing.Id, Kind: "influenced"));

        Assert.Contains(journey.Threads, t => t.Id == made && t.Name == "Teaching");
        Assert.Contains(LocalJourney.KnotOf(journey).Threads, t => t.Id == made);
        // Connections are phrased from Sailing's side: its outgoing led reads "led to", and the
        // Navy's incoming influenced reads "shaped".
        var pilot = PilotRules.Of(life, sailing.Id)!;
        Assert.Equal(["Sailing led to Teaching.", "The Navy shaped Sailing."],
            pilot.Connections.Select(c => c.Said(pilot.Name)).Order());
        Assert.Equal("I taught what the sea taught me.", pilot.Connections.Single(c => c.Other == made).Note);
        // From the Navy, the pilot follows influence through Sailing on to Teaching, which gives a
        // single chain of three names.
        Assert.Equal(["The Navy", "Sailing", "Teaching"], Assert.Single(PilotRules.Of(life, navy.Id)!.Chains));

        // A kind the Pilot does not know is kept as related.
        (life, _, _) = Apply(life, journey, "thread-connect", new LegacyEdit(made, Other: navy.Id, Kind: "bent"));
        // The unknown kind is stored on the link as related.
        Assert.Contains(life.Links, l => l.FromId == made && l.ToId == navy.Id && l.Kind == "related");
    }

    [Fact]
    public void Job18_inheritance_is_kept_as_said_and_passed_on_only_to_people_held()
    {
        var sailing = Row("Sailing");
        // A person row. Passing on, further down, accepts only ids of people in the rows.
        var grandpa = new PersonRow(Guid.NewGuid(), "Grandpa", null!, null!, null!, false, false, Now, null);
        var life = Life(sailing) with { People = [grandpa] };

        // With Gone false and a person id, the thread is kept as inherited from that person and an
        // inherited-from link is written to them.
        var kept = LocalLife.Apply(life, Change("thread-inherited",
            new LegacyEdit(sailing.Id, Person: grandpa.Id, Gone: false, Name: "Grandpa")), Now);
        var pilot = PilotRules.Of(kept.Rows, sailing.Id)!;
        Assert.Equal((true, "Grandpa"), (pilot.Inherited, pilot.InheritedFrom));
        Assert.Contains(kept.Rows.Links, l => l.ToId == grandpa.Id && l.Kind == "inherited-from");

        // Untold: the flag is sent the other way round, and the source goes with it.
        var untold = LocalLife.Apply(kept.Rows, Change("thread-inherited",
            new LegacyEdit(sailing.Id, Gone: true, Name: "Grandpa")), Now);
        // After the Gone true change, both the inherited flag and its source are cleared.
        Assert.Equal((false, null), (PilotRules.Of(untold.Rows, sailing.Id)!.Inherited, PilotRules.Of(untold.Rows, sailing.Id)!.InheritedFrom));

        // Passing to an unknown person is refused, and a person listed twice is kept once.
        Assert.False(LocalLife.Apply(life, Change("thread-passed", new LegacyEdit(sailing.Id, People: [Guid.NewGuid()])), Now).Ok);
        var passed = LocalLife.Apply(life, Change("thread-passed", new LegacyEdit(sailing.Id, People: [grandpa.Id, grandpa.Id])), Now);
        Assert.Equal(["Grandpa"], PilotRules.Of(passed.Rows, sailing.Id)!.PassedTo.Select(p => p.Name));
    }

    // ---- 19. The crossing room ----

    [Fact]
    public void Job19_what_is_kept_at_a_crossing_is_in_both_threads_and_ties_them_once()
    {
        var sailing = Row("Sailing");
        var navy = Row("The Navy");
        var life = Life(sailing, navy);
        var journey = Journey([sailing, navy]);

        // Two keeps at the same crossing. Each adds shared content, but only one thread-to-thread
        // link is ever made.
        for (var i = 0; i < 2; i++)
            (life, journey, _) = Apply(life, journey, "crossing-keep", new LegacyEdit(sailing.Id, Other: navy.Id,
                New: Guid.NewGuid(), Title: "Shore leave " + i, When: "1944", Body: "Sailed home on leave."));

        // Milestones pair the year read from When with the title, in the order the items were
        // kept.
        var view = CrossingRules.Of(life, sailing.Id, navy.Id)!;
        Assert.Equal(2, view.Shared.Count);
        Assert.Equal([(1944, "Shore leave 0"), (1944, "Shore leave 1")], view.Milestones);
        // Keeping without naming a tie kind leaves the tie as related.
        Assert.Equal("related", view.Tie.Kind);
        Assert.Single(life.Links, l => l.FromKind == "thread" && l.ToKind == "thread");
        // The knot's crossing runs from Sailing to the Navy, the way the first keep named them.
        Assert.Equal((sailing.Id, navy.Id), (LocalJourney.KnotOf(journey).Crossings[0].A, LocalJourney.KnotOf(journey).Crossings[0].B));

        (life, _, var tie) = Apply(life, journey, "crossing-tie", new LegacyEdit(navy.Id, Other: sailing.Id, Kind: "led", Body: " It began there. "));
        // The tie was changed from the Navy's side, yet the sentence still runs from Sailing to
        // the Navy with the new kind. The note comes back with its outer spaces trimmed.
        Assert.Equal("Saved.", tie.Said);
        Assert.Equal("Sailing led to The Navy. It began there.", CrossingRules.TieSaid(CrossingRules.Of(life, sailing.Id, navy.Id)!));
    }

    [Fact]
    public void Job19_a_tie_of_unknown_kind_keeps_its_kind_a_blank_note_clears_it_and_a_thread_does_not_cross_itself()
    {
        var sailing = Row("Sailing");
        var navy = Row("The Navy");
        var life = Life(sailing, navy) with
        {
            Links = [new LinkRow("thread", sailing.Id, "thread", navy.Id, "influenced", "accepted", "A note")],
        };

        // The unknown kind leaves influenced in place, while the blank note clears the old note to
        // null.
        var tie = LocalLife.Apply(life, Change("crossing-tie", new LegacyEdit(sailing.Id, Other: navy.Id, Kind: "bent", Body: "  ")), Now);
        var link = Assert.Single(tie.Rows.Links);
        Assert.Equal(("influenced", null), (link.Kind, link.Note));

        // Keeping at a crossing of a thread with itself is refused, and so is a keep that gives
        // only When.
        Assert.False(LocalLife.Apply(life, Change("crossing-keep", new LegacyEdit(sailing.Id, Other: sailing.Id, Title: "x")), Now).Ok);
        Assert.False(LocalLife.Apply(life, Change("crossing-keep", new LegacyEdit(sailing.Id, Other: navy.Id, When: "1944")), Now).Ok);
        // No crossing view exists between a thread and itself.
        Assert.Null(CrossingRules.Of(life, sailing.Id, sailing.Id));
    }

    // ---- 20. Find connections between threads ----

    static string AiAnswer(string text) => JsonSerializer.Serialize(new { text, said = "" });

    [Fact]
    public void Job20_found_connections_are_offered_once_and_a_declined_pair_never_comes_back()
    {
        var sailing = Row("Sailing");
        var navy = Row("The Navy");
        var chess = Row("Chess");
        var journey = Journey([sailing, navy, chess]);
        var life = Life(sailing, navy, chess);
        // The model proposes two pairs, Navy to Sailing and Navy to Chess, each with a kind and a
        // reason.
        var reply = $$"""{"connections": [{"from": "{{navy.Id}}", "to": "{{sailing.Id}}", "kind": "influenced", "why": "The Navy took him to sea."}, {"from": "{{navy.Id}}", "to": "{{chess.Id}}", "kind": "related", "why": "He played chess aboard."}], "searches": []}""";
        // The fake site answers every request with the same AI reply and records each request in
        // Asked.
        var site = new Answers((_, _) => Json(AiAnswer(reply)));
        var store = new LocalStore(LegacyTests.FreshStore());

        IReadOnlyList<ProposedConnection> Find()
        {
            // Declined suggestions are read back into pairs, and any that PairOf gives no pair for
            // are dropped. Find then asks from Sailing and offers each result; the assertion
            // requires that every found connection is newly offered.
            var declined = store.Suggestions("declined").Select(ConnectionFinder.PairOf).OfType<(Guid, Guid)>();
            var found = ConnectionFinder.FindAsync(Client(site, "token"), journey, life, sailing.Id, declined, null).Result;
            Assert.Equal(found.Found.Count, found.Found.Count(c => store.Offer(ConnectionFinder.Suggest(c, journey))));
            return found.Found;
        }

        // Only what touches the thread being looked from is kept.
        var first = Assert.Single(Find());
        Assert.Equal((navy.Id, sailing.Id, "influenced"), (first.From, first.To, first.Kind));
        var offered = Assert.Single(store.Suggestions());
        Assert.Equal("The Navy and Sailing", offered.Title);
        Assert.Equal((navy.Id, sailing.Id), (Discover.Read(offered).From, Discover.Read(offered).To));
        // Offering the same pair a second time returns false.
        Assert.False(store.Offer(ConnectionFinder.Suggest(first, journey)));

        // After the decline, the next Find skips the pair and nothing is left offered. The site is
        // still asked, as the two AI requests show.
        store.Decide(offered.Id, "declined");
        Assert.Empty(Find());
        Assert.Empty(store.Suggestions());
        Assert.Equal(["/api/legacy/ai", "/api/legacy/ai"], site.Asked.Select(r => r.RequestUri!.AbsolutePath));
    }

    [Fact]
    public void Job20_a_search_is_read_again_and_a_connection_resting_on_a_page_not_found_is_dropped()
    {
        var sailing = Row("Sailing");
        var navy = Row("The Navy");
        var journey = Journey([sailing, navy]);
        // The first answer asks for a search. The second is sent when the request body contains
        // connections-research, and gives two readings of the same pair with different source
        // urls.
        var first = $$"""{"connections": [], "searches": ["Royal Navy 1944 convoys"]}""";
        var second = $$"""{"connections": [{"from": "{{sailing.Id}}", "to": "{{navy.Id}}", "kind": "led", "why": "The convoys began in his harbour.", "url": "https://history.example/convoys"}, {"from": "{{navy.Id}}", "to": "{{sailing.Id}}", "kind": "led", "why": "A second reading of the same pair.", "url": "https://nowhere.example/"}]}""";
        // Requests are routed by path: search requests get one hit, and every other request gets
        // an AI answer chosen by its body.
        var site = new Answers((r, body) => Json(r.RequestUri!.AbsolutePath == "/api/legacy/search"
            ? JsonSerializer.Serialize(new { hits = new[] { new { title = "Convoys", url = "https://history.example/convoys", snippet = "…" } }, said = "" })
            : AiAnswer(body.Contains("connections-research") ? second : first)));

        // Looks from no particular thread, with nothing declined.
        var found = ConnectionFinder.FindAsync(Client(site, "token"), journey, Life(sailing, navy), null, [], null).Result;

        // Only the connection whose url matches the search hit remains, carrying the hit's title
        // as its source.
        var connection = Assert.Single(found.Found);
        Assert.Equal(("Convoys", "https://history.example/convoys"), (connection.SourceTitle, connection.SourceUrl));
        Assert.Equal("Pelnevik found a connection, and checked it against the web. Look below.", found.Said);
        // Ask, search, then ask again: three requests in that order.
        Assert.Equal(["/api/legacy/ai", "/api/legacy/search", "/api/legacy/ai"], site.Asked.Select(r => r.RequestUri!.AbsolutePath));

        // With fewer than two threads nothing is asked at all.
        var alone = ConnectionFinder.FindAsync(Client(site, "token"), Journey([sailing]), Life(sailing), sailing.Id, [], null).Result;
        Assert.False(alone.Asked);
        // The count is still three from before, so the lone-thread call sent no request.
        Assert.Equal(3, site.Asked.Count);
    }

    [Fact]
    public void Job20_something_shared_across_two_threads_is_found_and_connecting_it_ties_them()
    {
        var sailing = Row("Sailing");
        var navy = Row("The Navy");
        var tom = new PersonRow(Guid.NewGuid(), "Tom", null!, null!, null!, true, false, Now, null);
        var a = new GatheredRow(Guid.NewGuid(), "photo", "On deck", "", null!, null, null, null!, null, Now);
        var b = new GatheredRow(Guid.NewGuid(), "letter", "From the ship", "", null!, null, null, null!, null, Now);
        // Each thread holds one gathered item, and both items link to the same person. That shared
        // person is what SharedAcross should find.
        var life = Life(sailing, navy) with
        {
            People = [tom], Gathered = [a, b],
            Links =
            [
                new LinkRow("artifact", a.Id, "thread", sailing.Id, "in"), new LinkRow("artifact", a.Id, "person", tom.Id, "in"),
                new LinkRow("artifact", b.Id, "thread", navy.Id, "in"), new LinkRow("artifact", b.Id, "person", tom.Id, "in"),
            ],
        };

        var match = Assert.Single(SharedAcross.Find(life, sailing.Id));
        // The match is of the People kind, names the shared person and points at the other thread.
        Assert.Equal((SharedAcross.People, "Tom", navy.Id), (match.Kind, match.Name, match.Other));

        // Connect takes the other thread in New and the match's Why as the note. It should leave a
        // related link and one crossing in the knot.
        var (after, journey, edit) = Apply(life, Journey([sailing, navy]), "connect",
            new LegacyEdit(Thread: sailing.Id, New: match.Other, Kind: "related", Body: match.Why));
        Assert.True(edit.Ok, edit.Said);
        Assert.Contains(after.Links, l => l.FromId == sailing.Id && l.ToId == navy.Id && l.Kind == "related");
        Assert.Single(LocalJourney.KnotOf(journey).Crossings);
    }

    // ---- 21. Keep PC files with a thread ----

    [Fact]
    public void Job21_files_dropped_on_a_thread_are_kept_once_with_that_thread_and_taken_off_it_alone()
    {
        var store = new LocalStore(LegacyTests.FreshStore());
        var sailing = Guid.NewGuid();
        var navy = Guid.NewGuid();
        var dropped = new[] { "/p/Regatta.JPG", "/p/notes.txt", "/p/setup.exe", "/p/regatta.jpg" };

        // The drop keeps only photos and documents, each once whatever its case.
        var kept = dropped.Where(p => FileFacts.KindOf(p) is not null).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // KindOf returns null for the executable, and the case-insensitive Distinct keeps the
        // first spelling of the photo.
        Assert.Equal(["/p/Regatta.JPG", "/p/notes.txt"], kept);
        Assert.Equal(["photo", "document"], kept.Select(FileFacts.KindOf));
        // Both files are new to Sailing, so AddThreadFile returns true for each.
        Assert.Equal(2, kept.Count(p => store.AddThreadFile(sailing, p, Now)));
        // The same path on the same thread returns false even at a later time, while the same path
        // on another thread is accepted.
        Assert.False(store.AddThreadFile(sailing, "/p/notes.txt", Now.AddHours(1)));
        Assert.True(store.AddThreadFile(navy, "/p/notes.txt", Now));

        // Removal is per thread, so the Navy keeps its copy of the file.
        store.RemoveThreadFile(sailing, "/p/notes.txt");
        Assert.Equal(["/p/Regatta.JPG"], store.ThreadFiles(sailing).Select(f => f.Path));
        Assert.Equal(["/p/notes.txt"], store.ThreadFiles(navy).Select(f => f.Path));
        // The stored time is the one passed when the file was added.
        Assert.Equal(Now, store.ThreadFiles(navy)[0].At);
    }

    // ---- 22. Archive or bring back a thread ----

    [Fact]
    public void Job22_an_archived_thread_leaves_the_knot_with_its_crossings_and_comes_back_when_revived()
    {
        var sailing = Row("Sailing");
        var navy = Row("The Navy");
        // The tie is in both the life links and the journey, so the knot starts with one crossing.
        var life = Life(sailing, navy) with { Links = [new LinkRow("thread", sailing.Id, "thread", navy.Id, "related")] };
        var journey = Journey([sailing, navy], [new("thread", sailing.Id, "thread", navy.Id, "related")]);

        (life, journey, var archived) = Apply(life, journey, "unfinished", new LegacyEdit(navy.Id, Kind: "archive"));
        Assert.True(archived.Ok, archived.Said);
        // Archive stamps ArchivedAt and drops the thread from the journey, from the knot's
        // crossings and from shared finds.
        Assert.NotNull(life.Threads.Single(t => t.Id == navy.Id).ArchivedAt);
        Assert.Equal([sailing.Id], journey.Threads.Select(t => t.Id));
        Assert.Empty(LocalJourney.KnotOf(journey).Crossings);
        Assert.Empty(SharedAcross.Find(life, navy.Id));

        (life, journey, var revived) = Apply(life, journey, "unfinished", new LegacyEdit(navy.Id, Kind: "revive"));
        // Revive clears ArchivedAt, and the thread comes back with its crossing, so the link was
        // kept through the archive.
        Assert.True(revived.Ok, revived.Said);
        Assert.Null(life.Threads.Single(t => t.Id == navy.Id).ArchivedAt);
        Assert.Contains(journey.Threads, t => t.Id == navy.Id);
        Assert.Contains(LocalJourney.KnotOf(journey).Threads, t => t.Id == navy.Id);
        Assert.Single(LocalJourney.KnotOf(journey).Crossings);
    }
}
