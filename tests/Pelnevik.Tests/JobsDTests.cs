/*
 * Tests drive a per-test Pc through changes with Pc.Do, which hands the current life rows and
 * journey to Fixtures.Apply and stores the pair it returns. After each change, a test reads a page
 * back through a rules class such as HorizonRules, RecoveryRules, LessonRules, Timeline,
 * LifePages, ChartPlaces or CareSky, and asserts on what that page shows. A test that seeds rows
 * assigns pc.Life directly, bypassing Apply, and does so before the Do calls that depend on those
 * rows. The expedition tests call LocalJourney.Apply on a journey directly, so no life rows are
 * involved. The record tests use a LocalStore outbox, and one of them sends its waiting changes
 * through an HTTP client whose Answers handler checks each request.
 */
using System.Text.Json;
using Pelnevik.Domain;
using Pelnevik.Legacy.Canvas;
using Pelnevik.Legacy.Chart;
using Pelnevik.Legacy.Contracts;
using Pelnevik.Legacy.Journey;
using Pelnevik.Legacy.Local;
using static Pelnevik.Tests.Fixtures;

namespace Pelnevik.Tests;

/// <summary>
/// The build pages, people and places, and one's own expeditions (jobs 23–35), through the library code
/// MainViewModel calls, in the order it calls it: a change is applied to the life rows (LocalLife.Apply), then to
/// the journey (LocalJourney.Apply), and the journey follows the rows (LocalJourney.Follow), as ChangeLife does;
/// each page is then read again by the rules its panel loads with.
/// </summary>
public class JobsDTests
{
    /// <summary>This PC's copy of the life and the journey, changed as ChangeLife changes them.</summary>
    sealed class Pc
    {
        /// <summary>
        /// Starts empty. Each Do overwrites this field with the rows Apply returns, so any row a
        /// test seeds by assignment is carried into every later change.
        /// </summary>
        public LifeRows Life = LifeRows.Empty;
        /// <summary>
        /// Each new Pc gets its own journey from Fixtures.Journey(). The refused-expedition theory
        /// relies on this when it checks with Assert.Same that a refusal returns this very object.
        /// </summary>
        public LegacyJourney Journey = Fixtures.Journey();

        /// <summary>
        /// The time at is passed to Apply unchanged. Job28 passes a day ten days after Now so that
        /// the gathering it makes counts as work done on that day. The returned LocalEdit carries
        /// the Ok and Said values the tests check.
        /// </summary>
        public LocalEdit Do(string kind, LegacyEdit edit, DateTimeOffset? at = null)
        {
            // Life and Journey are both overwritten from the one returned tuple, so after any
            // change they always come from the same Apply call.
            LocalEdit done;
            (Life, Journey, done) = Apply(Life, Journey, kind, edit, at);
            return done;
        }

        /// <summary>
        /// Single fails the test when no thread or more than one thread has this name. Lookups by
        /// name therefore also check that the name is unique.
        /// </summary>
        public ThreadRow Thread(string name) => Life.Threads.Single(t => t.Name == name);

        /// <summary>A thread begun by hand, as BeginThread makes it.</summary>
        public Guid Begin(string name)
        {
            // The new id travels as New, and later changes refer to the thread by the id Begin
            // returns.
            var id = Guid.NewGuid();
            // Asserting Ok here makes a refused begin fail the calling test during setup, before
            // any of its own steps run.
            Assert.True(Do("begin", new(New: id, Name: name)).Ok);
            return id;
        }
    }

    // ---- 23. Horizon ----

    [Fact]
    public void Job23_a_hope_put_on_the_horizon_rests_wakes_and_is_pulled_into_the_knot()
    {
        var pc = new Pc();
        var id = Guid.NewGuid();
        // With Kind "possible", the new thread appears in the Possible list when the page is read
        // at Now.
        Assert.Equal("It is on your horizon.", pc.Do("horizon-add", new(New: id, Kind: "possible", Name: "Write a book")).Said);
        Assert.Equal([id], HorizonRules.Read(pc.Life, Now).Possible.Select(c => c.Thread.Id));

        // Resting takes the hope out of Possible and puts it in Resting when read at the same
        // moment. The read 31 days later below shows the rest has lapsed.
        Assert.True(pc.Do("horizon-rest", new(Thread: id)).Ok);
        var resting = HorizonRules.Read(pc.Life, Now);
        Assert.Empty(resting.Possible);
        Assert.Equal([id], resting.Resting.Select(c => c.Thread.Id));
        // A rest lasts thirty days, then the hope is back on its own.
        Assert.Equal([id], HorizonRules.Read(pc.Life, Now.AddDays(31)).Possible.Select(c => c.Thread.Id));

        // Waking ends the rest early, so the hope is Possible again at Now, without the thirty
        // days passing.
        Assert.True(pc.Do("wake", new(Thread: id)).Ok);
        Assert.Equal([id], HorizonRules.Read(pc.Life, Now).Possible.Select(c => c.Thread.Id));

        // Pulling makes the row's state count as in the knot. It also adds the thread to the
        // journey and to the journey's knot, and moves the thread on the Horizon page from
        // Possible to KnotThreads.
        Assert.Equal("Write a book has become an active thread.", pc.Do("pull", new(Thread: id)).Said);
        Assert.True(Lifecycle.InKnot(pc.Thread("Write a book").State));
        Assert.Contains(pc.Journey.Threads, t => t.Id == id);
        Assert.Contains(LocalJourney.KnotOf(pc.Journey).Threads, t => t.Id == id);
        var after = HorizonRules.Read(pc.Life, Now);
        Assert.Empty(after.Possible);
        Assert.Contains(after.KnotThreads, t => t.Id == id);
    }

    [Fact]
    public void Job23_only_what_was_noticed_goes_over_the_horizon_an_archived_thread_waits_unfinished_and_a_letter_opens_later()
    {
        var pc = new Pc();
        // An Emerging row not yet acknowledged stands for a noticed thread. It is written straight
        // into Life, so Apply never sees it being made.
        var noticed = Row("Tides", Lifecycle.Emerging, acknowledged: false);
        pc.Life = pc.Life with { Threads = [noticed] };
        var mine = Guid.NewGuid();
        // Kind "beyond" files the new thread under BeyondReach rather than Possible.
        pc.Do("horizon-add", new(New: mine, Kind: "beyond", Name: "Something about the sea"));
        Assert.Equal([mine], HorizonRules.Read(pc.Life, Now).BeyondReach.Select(c => c.Thread.Id));

        // Letting go is refused for the thread added by hand, which stays in the rows. The noticed
        // row, by contrast, is removed.
        var refused = pc.Do("let-go", new(Thread: mine));
        Assert.False(refused.Ok);
        Assert.Contains(pc.Life.Threads, t => t.Id == mine);
        Assert.True(pc.Do("let-go", new(Thread: noticed.Id)).Ok);
        Assert.DoesNotContain(pc.Life.Threads, t => t.Id == noticed.Id);

        // Words kept while exploring something beyond reach stay with it.
        Assert.True(pc.Do("explore", new(Thread: mine, New: Guid.NewGuid(), Body: "salt on the windows")).Ok);
        // The explored words are kept as a writing row tied to the thread, with Kind "beyond".
        Assert.Contains(pc.Life.Writing, w => w.Thread == mine && w.Kind == "beyond" && w.Text == "salt on the windows");

        // Archiving takes the thread out of the journey and lists it as unfinished with the status
        // "Put away". Reviving clears the unfinished list and puts the thread back in the journey.
        var sailing = pc.Begin("Sailing");
        Assert.True(pc.Do("unfinished", new(Thread: sailing, Kind: "archive")).Ok);
        var unfinished = Assert.Single(HorizonRules.Read(pc.Life, Now).Unfinished);
        Assert.Equal((sailing, "Put away"), (unfinished.Thread.Id, unfinished.Status));
        Assert.DoesNotContain(pc.Journey.Threads, t => t.Id == sailing);
        Assert.True(pc.Do("unfinished", new(Thread: sailing, Kind: "revive")).Ok);
        Assert.Empty(HorizonRules.Read(pc.Life, Now).Unfinished);
        Assert.Contains(pc.Journey.Threads, t => t.Id == sailing);

        // The letter is not Ready at 179 days past Now but is Ready at 180, so the boundary lies
        // between those two reads.
        Assert.True(pc.Do("future-letter", new(New: Guid.NewGuid(), Body: "Dear me")).Ok);
        Assert.False(Assert.Single(HorizonRules.Read(pc.Life, Now.AddDays(179)).Letters).Ready);
        Assert.True(Assert.Single(HorizonRules.Read(pc.Life, Now.AddDays(180)).Letters).Ready);
        // A body of only spaces is refused.
        Assert.False(pc.Do("future-letter", new(New: Guid.NewGuid(), Body: "  ")).Ok);
    }

    // ---- 24. Memory recovery: doorways ----

    [Fact]
    public void Job24_a_carried_question_is_answered_through_its_doorway_and_another_rests_and_reopens()
    {
        var pc = new Pc();
        var asked = Guid.NewGuid();
        // The body is sent without a question mark, and the page shows it with "?" added and the
        // status "open".
        Assert.True(pc.Do("question", new(New: asked, Body: "Where did grandad sail")).Ok);
        var open = Assert.Single(RecoveryRules.Read(pc.Life, Now).Questions);
        Assert.Equal(("Where did grandad sail?", "open"), (open.Text, open.Status));

        // AnswerQuestion opens the doorway with the question's id; KeepDoorway sends the words as an answer.
        Assert.Equal("Part of the answer, kept.", pc.Do("answer", new(Question: asked, New: Guid.NewGuid(), Body: "Round the cape")).Said);
        // Answering keeps one gathered row of kind "memory", titled with the question and holding
        // the answer's words. The answered question then leaves the Questions list.
        var memory = Assert.Single(pc.Life.Gathered);
        Assert.Equal(("memory", "Where did grandad sail?", "Round the cape"), (memory.Kind, memory.Title, memory.Body));
        Assert.Empty(RecoveryRules.Read(pc.Life, Now).Questions);

        var later = Guid.NewGuid();
        pc.Do("question", new(New: later, Body: "Who built the boat?"));
        // RestOrReopen sends "rest" unless the question already rests.
        Assert.True(pc.Do("rest", new(Question: later)).Ok);
        Assert.Equal("resting", Assert.Single(RecoveryRules.Read(pc.Life, Now).Questions).Status);
        Assert.True(pc.Do("reopen", new(Question: later)).Ok);
        Assert.Equal("open", Assert.Single(RecoveryRules.Read(pc.Life, Now).Questions).Status);
        // Both a blank answer and an answer to an id that was never asked are refused.
        Assert.False(pc.Do("answer", new(Question: later, New: Guid.NewGuid(), Body: " ")).Ok);
        Assert.False(pc.Do("answer", new(Question: Guid.NewGuid(), New: Guid.NewGuid(), Body: "words")).Ok);

        // Nothing kept from five years after birth up to now is one thin stretch, reaching this year.
        var thin = Assert.Single(RecoveryRules.Read(LifeRows.Empty with { BirthYear = 1950 }, Now).MissingYears);
        Assert.Equal((1955, Now.Year), (thin.From, thin.To));
    }

    [Fact]
    public void Job24_a_person_no_longer_here_waits_as_forgotten_until_a_memory_of_them_is_kept()
    {
        var pc = new Pc();
        var olga = Guid.NewGuid();
        // Gone true puts the person in the forgotten list, with a prompt built from their name.
        pc.Do("person", new(New: olga, Name: "Olga", Gone: true));
        var forgotten = Assert.Single(RecoveryRules.Read(pc.Life, Now).People);
        Assert.Equal((olga, "What do you remember about Olga?"), (forgotten.Id, forgotten.Prompt));

        // RememberPerson opens the doorway on its prompt; KeepDoorway keeps it as a memory about the person.
        Assert.False(pc.Do("remember", new(New: Guid.NewGuid(), Title: forgotten.Prompt, Body: "", Person: olga)).Ok);
        Assert.Equal("Recovered. Something came back.",
            pc.Do("remember", new(New: Guid.NewGuid(), Title: forgotten.Prompt, Body: "Her kitchen smelled of dill", Person: olga)).Said);
        var memory = Assert.Single(pc.Life.Gathered);
        // The kept memory is linked to the person with ToKind "person". Once that link exists, the
        // person drops out of the forgotten list.
        Assert.Contains(pc.Life.Links, l => l.FromId == memory.Id && l.ToKind == "person" && l.ToId == olga);
        Assert.Empty(RecoveryRules.Read(pc.Life, Now).People);
    }

    // ---- 25. Passed forward, legacy letter ----

    [Fact]
    public void Job25_the_legacy_letter_keeps_each_thing_once_as_a_lesson_worth_passing_forward()
    {
        var pc = new Pc();
        // Lines are trimmed and blank lines dropped. Two lessons are kept, and the stored letter
        // is those two lines joined by "\n".
        var letter = string.Join("\n", ["  Be kind first ", "", "Listen before you speak", "   "]);
        Assert.True(pc.Do("legacy-letter", new(New: Guid.NewGuid(), Body: letter)).Ok);
        // The viewer passed is null. In the theory below, a null viewer sees the same threads as
        // "self".
        var kept = PassedForwardRules.Read(pc.Life, null!, Now).LetterLessons;
        Assert.Equal(["Be kind first", "Listen before you speak"], kept.Select(l => l.Text));
        Assert.All(kept, l => Assert.True(l.WorthPassing));
        Assert.Equal("Be kind first\nListen before you speak", Assert.Single(pc.Life.Writing, w => w.Kind == "legacy-letter").Text);

        // Sending the letter again adds no second copy of a lesson.
        Assert.True(pc.Do("legacy-letter", new(New: Guid.NewGuid(), Body: "Be kind first")).Ok);
        Assert.Equal(2, pc.Life.LessonsOrNone.Count);
        // A letter made only of newlines and spaces has no line left after trimming, and it is
        // refused.
        Assert.False(pc.Do("legacy-letter", new(New: Guid.NewGuid(), Body: "\n \n")).Ok);
    }

    /// <summary>
    /// Visibilities are family for recipes, public for Sailing and private for Letters. Null and
    /// "self" see all three, "family" sees family and public, and "stranger" sees only public.
    /// </summary>
    [Theory]
    [InlineData(null, new[] { "Family recipes", "Sailing", "Letters" })]
    [InlineData("self", new[] { "Family recipes", "Sailing", "Letters" })]
    [InlineData("family", new[] { "Family recipes", "Sailing" })]
    [InlineData("stranger", new[] { "Sailing" })]
    public void Job25_passed_forward_seen_through_a_viewers_eyes_shows_only_what_they_may_see(string? viewer, string[] seen)
    {
        // Every inherited row gets the same positional values apart from its name. The visibility
        // is then set with a with-expression on the built row.
        ThreadRow Inherited(string name, string visibility) =>
            new ThreadRow(Guid.NewGuid(), name, "", Lifecycle.Active, null!, true, true, "Grandad", "", 1950, false, Now.AddYears(-1), null)
                with { Visibility = visibility };
        var (sailing, letters) = (Inherited("Sailing", "public"), Inherited("Letters", "private"));
        // The link runs from Letters to Sailing as "influenced". It shows up in Sailing's
        // StrengthenedBy only for viewers allowed to see Letters.
        var rows = LifeRows.Empty with
        {
            Threads = [Inherited("Family recipes", "family"), sailing, letters],
            Links = [new LinkRow("thread", letters.Id, "thread", sailing.Id, "influenced")],
        };
        var view = PassedForwardRules.Read(rows, viewer!, Now);
        Assert.Equal(seen.Order(), view.Inherited.Select(l => l.Thread.Name).Order());
        // AllThreads counts all three threads whatever the viewer may see.
        Assert.Equal(3, view.AllThreads);
        // A link names only a thread the viewer may see.
        Assert.Equal(seen.Contains("Letters") ? ["Letters"] : [],
            view.Inherited.Single(l => l.Thread.Id == sailing.Id).StrengthenedBy);
    }

    // ---- 26. Lessons ----

    [Fact]
    public void Job26_a_lesson_kept_through_a_thread_is_passed_forward_evolves_and_is_seen_by_family()
    {
        var pc = new Pc();
        var sailing = pc.Begin("Sailing");
        var lesson = Guid.NewGuid();
        // The second thread id matches no thread. The shown lesson lists only Sailing, so the
        // unmatched id leaves no trace.
        Assert.Equal("A lesson, kept.", pc.Do("lesson", new(New: lesson, Kind: "inherited", Body: "Reef early", Threads: [sailing, Guid.NewGuid()])).Said);
        // The Inherited filter, narrowed to Sailing, shows the lesson. The Personal filter shows
        // nothing, because this lesson was kept with Kind "inherited".
        var through = LessonRules.Read(pc.Life, LessonRules.Inherited, sailing);
        Assert.Equal([lesson], through.Shown.Select(c => c.Lesson.Id));
        Assert.Equal([sailing], through.Shown[0].Threads.Select(t => t.Id));
        Assert.Empty(LessonRules.Read(pc.Life, LessonRules.Personal, null).Shown);

        // PassLesson sends "on" for a lesson not yet marked, and the legacy view gathers it.
        Assert.True(pc.Do("lesson-pass", new(Kind: "on", Lesson: lesson)).Ok);
        // The Legacy filter shows only lessons marked to be passed on, and this one was marked
        // just above.
        Assert.Equal([lesson], LessonRules.Read(pc.Life, LessonRules.Legacy, null).Shown.Select(c => c.Lesson.Id));

        var now = Guid.NewGuid();
        // Evolving makes a new lesson whose Earlier is the old one. The old lesson stops holding,
        // the new one is worth passing, and the new one is still shown through Sailing.
        Assert.True(pc.Do("lesson-evolve", new(New: now, Body: "Reef before you think you must", Lesson: lesson)).Ok);
        var read = LessonRules.Read(pc.Life, LessonRules.All, sailing);
        var evolved = Assert.Single(read.EvolvedShown);
        Assert.Equal((now, lesson), (evolved.Lesson.Id, evolved.Earlier.Id));
        Assert.False(pc.Life.LessonsOrNone.Single(l => l.Id == lesson).StillHolds);
        Assert.True(evolved.Lesson.WorthPassing);
        Assert.Contains(read.Shown, c => c.Lesson.Id == now && c.Threads.Any(t => t.Id == sailing));

        // SaveLessonSeen sends the chosen visibility; a word not known keeps it private.
        Assert.True(pc.Do("lesson-visibility", new(Kind: "family", Lesson: now)).Ok);
        // "family" is a known word and is kept as it is. The next change shows that an unknown
        // word falls back to private.
        Assert.Equal("family", pc.Life.LessonsOrNone.Single(l => l.Id == now).Visibility);
        Assert.True(pc.Do("lesson-visibility", new(Kind: "everyone", Lesson: now)).Ok);
        Assert.Equal("private", pc.Life.LessonsOrNone.Single(l => l.Id == now).Visibility);
    }

    /// <summary>
    /// Accept keeps the text. Modify with words trims them and uses them. Modify with blank words
    /// keeps the old text. Reject keeps the text but sets the status to rejected. Either way, the
    /// suggestion leaves Suggested.
    /// </summary>
    [Theory]
    [InlineData("accept", null, "accepted", "Trust the tide")]
    [InlineData("modify", "  Trust the tide, mostly ", "accepted", "Trust the tide, mostly")]
    [InlineData("modify", " ", "accepted", "Trust the tide")]
    [InlineData("reject", null, "rejected", "Trust the tide")]
    public void Job26_a_suggested_lesson_is_accepted_modified_or_let_go(string decision, string? words, string status, string text)
    {
        // The row starts with the status "suggested" and is seeded straight into Life, with no
        // Apply call.
        var suggested = new LessonRow(Guid.NewGuid(), "Trust the tide", "personal", "suggested", false, true, Now.AddDays(-1), "private");
        var pc = new Pc();
        pc.Life = pc.Life with { Lessons = [suggested] };
        Assert.Equal([suggested.Id], LessonRules.Read(pc.Life, LessonRules.All, null).Suggested.Select(c => c.Lesson.Id));

        Assert.True(pc.Do("lesson-decide", new(Kind: decision, Body: words, Lesson: suggested.Id)).Ok);
        var now = pc.Life.LessonsOrNone.Single();
        Assert.Equal((status, text), (now.Status, now.Text));
        var read = LessonRules.Read(pc.Life, LessonRules.All, null);
        Assert.Empty(read.Suggested);
        // Only an accepted lesson is counted among the shown lessons. A rejected one is shown
        // nowhere.
        Assert.Equal(status == "accepted" ? 1 : 0, read.Shown.Count);
    }

    // ---- 27. Master timeline ----

    [Fact]
    public void Job27_the_timeline_draws_each_dated_thread_to_now_and_a_thread_filter_lists_its_moments()
    {
        var pc = new Pc();
        // The threads begin in 1990 and 2001, so the river starts at 1990 and lists Sailing before
        // Letters.
        Assert.True(pc.Do("thread", new(New: Guid.NewGuid(), Name: "Sailing", Worlds: ["places"], Year: 1990)).Ok);
        Assert.True(pc.Do("thread", new(New: Guid.NewGuid(), Name: "Letters", Worlds: ["people"], Year: 2001)).Ok);
        var sailing = pc.Thread("Sailing").Id;
        // When is given as the string "1992", and it comes back as year 1992 on the thread's
        // moment.
        Assert.True(pc.Do("gather", new(Thread: sailing, New: Guid.NewGuid(), Kind: "story", Title: "First regatta", When: "1992")).Ok);

        // 2026 is passed in as the current year, and every row runs To 2026. The unfiltered river
        // lists no events.
        var river = Timeline.Read(pc.Life, 2026)!;
        Assert.Equal(1990, river.First);
        Assert.Equal(["Sailing", "Letters"], river.Rows.Select(r => r.Name));
        Assert.All(river.Rows, r => Assert.Equal(2026, r.To));
        Assert.Empty(river.Events);
        // In 1995 only Sailing is alive, because Letters only begins in 2001.
        Assert.Equal([sailing], Timeline.AliveIn(river, 1995));

        // onlyThread keeps just that thread's row and lists the moments gathered on it.
        var one = Timeline.Read(pc.Life, 2026, onlyThread: sailing)!;
        Assert.Equal(["Sailing"], one.Rows.Select(r => r.Name));
        var moment = Assert.Single(one.Events);
        Assert.Equal((1992, "First regatta", "Sailing"), (moment.Year, moment.Title, moment.Thread));
        Assert.Equal(["Sailing begins", "Letters begins"], Timeline.Arc(pc.Life).Select(a => a.Phrase));

        // A fresh Pc has no dated threads, and its timeline is null rather than empty.
        Assert.Null(Timeline.Read(new Pc().Life, 2026));
    }

    // ---- 28. Closing for today ----

    [Fact]
    public void Job28_closing_names_the_thread_worked_today_and_a_later_day_is_quiet()
    {
        var pc = new Pc();
        var sailing = pc.Begin("Sailing");
        // The gathering is dated ten days after Now, and the closing reads below are taken
        // relative to that day.
        var today = Now.AddDays(10);
        Assert.True(pc.Do("gather", new(Thread: sailing, New: Guid.NewGuid(), Kind: "story", Body: "The old mooring"), today).Ok);

        // Read one hour after the gathering, the page names the thread and offers the standard
        // Clearer.
        var closing = ClosingRules.Read(pc.Life, today.AddHours(1));
        Assert.False(closing.Nothing);
        Assert.Equal("Today you worked on Sailing.", closing.Said);
        Assert.Equal(ClosingRules.Clearer, closing.Clearer);

        // Two days on, Nothing is true, Said is the Quiet text and no Clearer is offered.
        var quiet = ClosingRules.Read(pc.Life, today.AddDays(2));
        Assert.True(quiet.Nothing);
        Assert.Equal(ClosingRules.Quiet, quiet.Said);
        Assert.Null(quiet.Clearer);
    }

    // ---- 29. Charter; why anything costs money ----

    [Fact]
    public void Job29_the_charter_reads_plain_and_the_costs_page_is_typeset_with_curly_quotes()
    {
        // The charter and the costs page are read from their Current values, with no Pc involved.
        var charter = CharterReader.Current;
        Assert.Equal("The Pelnevik Charter", charter.Title);
        Assert.NotNull(charter.Adopted);
        Assert.NotNull(charter.Motto);
        Assert.Contains(charter.Sections, s => s.Blocks.OfType<CharterRule>().Any(r => r.Points.Count == 2));
        // The preamble, every rule's text and points, and every paragraph's text are flattened
        // into one list. Any other block kind adds nothing. Plain must leave no "**" in any of
        // them.
        var shown = charter.Preamble.Concat(charter.Sections.SelectMany(s => s.Blocks).SelectMany(b => b switch
        {
            CharterRule r => [r.Text, .. r.Points],
            CharterParagraph p => [p.Text],
            _ => Array.Empty<string>(),
        })).Select(CharterReader.Plain).ToList();
        Assert.NotEmpty(shown);
        Assert.All(shown, t => Assert.DoesNotContain("**", t));

        var costs = CostsPage.Current;
        Assert.Equal("Why anything costs money", costs.Title);
        Assert.Contains(costs.Lead, b => b.Kind == "strong" && b.Points.Count == 2);
        Assert.Equal(["what-stays-free", "where-the-money-goes"], costs.Sections.Select(s => s.Id));
        // Prepend puts each block's own text before its points, so every string is typeset and
        // checked.
        var typeset = costs.Lead.Concat(costs.Sections.SelectMany(s => s.Blocks))
            .SelectMany(b => b.Points.Prepend(b.Text)).Select(CostsPage.Typeset).ToList();
        Assert.All(typeset, t => Assert.DoesNotContain("\"", t));
        // Straight double quotes become opening and closing curly quotes, even inside parentheses,
        // and the apostrophe becomes a right single quote.
        Assert.Equal("He said “it’s free” (“really”).", CostsPage.Typeset("He said \"it's free\" (\"really\")."));
    }

    // ---- 30. People and places lists; adding someone ----

    [Fact]
    public void Job30_someone_added_by_hand_is_listed_and_in_the_journey_and_adding_the_name_again_finds_them()
    {
        var pc = new Pc();
        var olga = Guid.NewGuid();
        // The name is trimmed to "Olga Berg". With Gone true, she is listed under EmptyChair with
        // the detail "aunt".
        Assert.Equal("Olga Berg is in your Journey.", pc.Do("person", new(New: olga, Name: "  Olga Berg ", Detail: "aunt", Gone: true)).Said);
        var people = LifePages.People(pc.Life, Now);
        Assert.Equal(1, people.Count);
        Assert.Equal([(olga, "aunt")], people.EmptyChair.Select(p => (p.Id, p.Detail)));
        Assert.Equal([olga], people.Recent.Select(p => p.Id));
        Assert.Contains(pc.Journey.People, p => p.Id == olga && p.Name == "Olga Berg");

        // AddSomeone opens whoever the name finds, so the second id is never used.
        Assert.True(pc.Do("person", new(New: Guid.NewGuid(), Name: "olga berg")).Ok);
        // Adding the name again, in lower case, finds the same person. The rows still hold only
        // her id, and the journey still holds one person.
        Assert.Equal([olga], pc.Life.People.Select(p => p.Id));
        Assert.Single(pc.Journey.People);

        var farm = Guid.NewGuid();
        // The detail "1950-1962" is kept as the label and read as years 1950 to 1962. The journey
        // place takes 1950 as its Year.
        Assert.True(pc.Do("place", new(New: farm, Name: "The farm", Detail: "1950-1962")).Ok);
        var place = pc.Life.Places.Single();
        Assert.Equal(("1950-1962", 1950, 1962), (place.YearsLabel, place.FromYear, place.ToYear));
        Assert.Equal([farm], LifePages.Places(pc.Life, Now).Recent.Select(p => p.Id));
        Assert.Contains(pc.Journey.Places, p => p.Id == farm && p.Year == 1950);

        // A blank person name and a null place name are each refused, with a prompt asking for the
        // missing name.
        Assert.Equal("Who is it?", pc.Do("person", new(New: Guid.NewGuid(), Name: " ")).Said);
        Assert.Equal("Where was it?", pc.Do("place", new(New: Guid.NewGuid(), Name: null)).Said);
    }

    // ---- 31. Places chart ----

    [Fact]
    public void Job31_placed_places_are_charted_framed_and_scrubbed_by_year_and_a_moved_place_moves_on_the_chart()
    {
        var pc = new Pc();
        // The first two numbers are latitude and longitude, as the Latitude check after the move
        // below shows.
        pc.Do("place", new(New: Guid.NewGuid(), Name: "Bergen", Detail: "1950-1962", Position: new(60.39, 5.32, "town", "lookup")));
        pc.Do("place", new(New: Guid.NewGuid(), Name: "Oslo", Detail: "1970", Position: new(59.91, 10.75, "point", "person")));
        // A place given without a position is kept but does not appear on the chart.
        pc.Do("place", new(New: Guid.NewGuid(), Name: "Somewhere at sea"));
        // A position of exactly 0, 0 is refused.
        Assert.False(pc.Do("place", new(New: Guid.NewGuid(), Name: "Null Island", Position: new(0, 0, "point", "person"))).Ok);

        // Only the two positioned places are charted. Bergen is not Exact and Oslo is.
        var places = ChartPlaces.From(pc.Journey);
        Assert.Equal(["Bergen", "Oslo"], places.Select(p => p.Place.Name));
        Assert.Equal([false, true], places.Select(p => p.Exact));
        Assert.Equal((1950, 1970), ChartPlaces.Years(places));
        // In 1955, Bergen (1950–1962) is shown and Oslo (1970) is not.
        Assert.Equal([true, false], places.Select(p => ChartPlaces.InYear(p.Place, 1955)));

        // The camera is fitted to an 800 by 600 area. Mapped about the middle point 400, 300, each
        // charted place lands inside that area.
        var camera = ChartCamera.Fit(places.Select(p => (p.Place.Latitude!.Value, p.Place.Longitude!.Value)), 800, 600);
        foreach (var p in places)
        {
            var (x, y) = camera.ToScreen(p.X, p.Y, 400, 300);
            Assert.InRange(x, 0, 800);
            Assert.InRange(y, 0, 600);
        }
        // Closer and Farther zoom about the middle, which stays where it was.
        var closer = camera.ZoomAt(1.6, 400, 300, 400, 300);
        // The scale is compared to six decimal places.
        Assert.Equal(camera.Scale * 1.6, closer.Scale, 6);
        Assert.Equal((camera.X, camera.Y), (closer.X, closer.Y));

        var oslo = pc.Life.Places.Single(p => p.Name == "Oslo").Id;
        // Changing the position of Oslo moves it in the journey, and the chart built from the
        // journey shows the new latitude.
        Assert.True(pc.Do("position", new(Place: oslo, Position: new(63.43, 10.39, "town", "person"))).Ok);
        Assert.Equal(63.43, ChartPlaces.From(pc.Journey).Single(p => p.Place.Id == oslo).Place.Latitude);
    }

    // ---- 32. A person or place page ----

    [Fact]
    public void Job32_a_persons_page_keeps_memories_questions_lineage_and_ties_and_makes_them_a_thread_to_recover()
    {
        var pc = new Pc();
        var sailing = pc.Begin("Sailing");
        var letters = pc.Begin("Letters");
        var olga = Guid.NewGuid();
        pc.Do("person", new(New: olga, Name: "Olga", Gone: true));

        // Gathering about a person keeps the memory on Sailing and ties Sailing to Olga.
        Assert.Equal("Kept.", pc.Do("gather-about", new(Thread: sailing, Person: olga, New: Guid.NewGuid(), Kind: "memory", Title: "At the helm", Body: "She steered")).Said);
        Assert.True(pc.Do("ask", new(Person: olga, New: Guid.NewGuid(), Body: "Where was she born")).Ok);
        // The lineage adds Mette with the detail "parent". On the page, Olga herself is listed
        // with the detail "here".
        Assert.True(pc.Do("lineage", new(Person: olga, New: Guid.NewGuid(), Name: "Mette", Detail: "parent")).Ok);
        Assert.True(pc.Do("tie", new(Thread: letters, Person: olga)).Ok);

        var page = LifePages.Person(pc.Life, olga)!;
        Assert.Equal("At the helm", Assert.Single(page.Gathered).Title);
        // Sailing comes from the gathered memory and Letters from the tie.
        Assert.Equal(["Letters", "Sailing"], page.Threads.Select(t => t.Name));
        var question = Assert.Single(page.Questions);
        Assert.Equal("Where was she born?", question.Text);
        Assert.Equal(["Mette", "Olga"], page.Lineage.Select(l => l.Name));
        Assert.Equal("here", page.Lineage.Single(l => l.Id == olga).Detail);

        // Resting a question through the person removes it from that person's page.
        Assert.True(pc.Do("rest", new(Person: olga, Question: question.Id)).Ok);
        Assert.Empty(LifePages.Person(pc.Life, olga)!.Questions);

        // MakeHolderThread: someone no longer here becomes a thread to recover, in the knot.
        Assert.Equal("Olga is a thread in your knot.", pc.Do("holder-thread", new(Person: olga, New: Guid.NewGuid(), Name: "Olga")).Said);
        var held = pc.Thread("Olga");
        Assert.True(held.IsRecovery);
        Assert.Contains(pc.Journey.Threads, t => t.Id == held.Id);
        Assert.Contains(LifePages.Person(pc.Life, olga)!.Threads, t => t.Id == held.Id);
        // A tie to a thread id that does not exist is refused.
        Assert.False(pc.Do("tie", new(Thread: Guid.NewGuid(), Person: olga)).Ok);
    }

    [Fact]
    public void Job32_a_place_made_a_thread_of_its_own_takes_up_a_noticed_thread_of_its_name()
    {
        var pc = new Pc();
        var farm = Guid.NewGuid();
        pc.Do("place", new(New: farm, Name: "The farm"));
        Assert.Equal("Kept.", pc.Do("gather-at", new(Place: farm, New: Guid.NewGuid(), Kind: "story", Body: "Hay in August")).Said);
        Assert.Single(LifePages.Place(pc.Life, farm)!.Gathered);
        // A blank body is refused, leaving the single gathering above.
        Assert.False(pc.Do("gather-at", new(Place: farm, New: Guid.NewGuid(), Body: " ")).Ok);

        Assert.Equal("The farm is a thread now. A new thread may emerge from it.", pc.Do("holder-thread", new(Place: farm, New: Guid.NewGuid(), Name: "The farm")).Said);
        // A place is carried by a Recovery thread, whatever became of it.
        Assert.True(pc.Thread("The farm").IsRecovery);

        var harbour = Guid.NewGuid();
        pc.Do("place", new(New: harbour, Name: "Harbour"));
        // A noticed, unacknowledged thread named Harbour is seeded before the place is made a
        // thread.
        var noticed = Row("Harbour", Lifecycle.Emerging, acknowledged: false);
        pc.Life = pc.Life with { Threads = [.. pc.Life.Threads, noticed] };
        // Instead of adding a second Harbour, the change takes up the noticed row. That row
        // becomes acknowledged, is tied to the place and enters the journey.
        Assert.True(pc.Do("holder-thread", new(Place: harbour, New: Guid.NewGuid(), Name: "Harbour")).Ok);
        Assert.Single(pc.Life.Threads, t => t.Name == "Harbour");
        Assert.True(pc.Thread("Harbour").Acknowledged);
        Assert.Contains(LifePages.Place(pc.Life, harbour)!.Threads, t => t.Id == noticed.Id);
        Assert.Contains(pc.Journey.Threads, t => t.Id == noticed.Id);
        // Making a thread for a place id that does not exist is refused.
        Assert.False(pc.Do("holder-thread", new(Place: Guid.NewGuid(), New: Guid.NewGuid())).Ok);
    }

    // ---- 33. Create an expedition ----

    [Fact]
    public void Job33_an_expedition_begins_from_the_evidence_that_shares_its_words_and_beginning_it_again_joins_it()
    {
        var pc = new Pc();
        var boat = pc.Begin("Grandfather's boat");
        var chess = pc.Begin("Chess");
        pc.Do("person", new(New: Guid.NewGuid(), Name: "Harbour master"));
        // The sky is laid out from the journey as it stands after the two threads and the person
        // were added.
        var sky = Constellation.Layout(pc.Journey);

        const string purpose = "What happened to grandfather's boats after the war?";
        // The purpose says "grandfather's boats", yet the shared words reported are "grandfather"
        // and "boat". Chess shares no word and is not found.
        var found = EvidenceMatch.Find(sky, purpose, "Grandfather's boat");
        Assert.Equal(boat, found[0].Star.Id);
        Assert.Equal(["grandfather", "boat"], found[0].Shared);
        Assert.DoesNotContain(found, f => f.Star.Id == chess);

        // An unknown kind name still yields a World, and that world is used here for a begin that
        // succeeds.
        var world = ExpeditionKinds.Of("no such kind").World;
        var id = Guid.NewGuid();
        // The spaces in the title are collapsed and trimmed. The repeated thread id and the
        // unknown id are dropped, leaving [boat], and this PC is the Founder.
        var begun = LocalJourney.Apply(pc.Journey, new LegacyChange(Guid.NewGuid(), "expedition", Now, id,
            Begin: new LegacyNewExpedition("  The  Grandfather's   boat ", purpose, world, [boat, boat, Guid.NewGuid()])));
        Assert.True(begun.Ok);
        var made = Assert.Single(begun.Journey.Expeditions);
        Assert.Equal((id, "The Grandfather's boat", world, true), (made.Id, made.Title, made.World, made.Founder));
        Assert.Equal([boat], made.Threads);

        // BeginExpedition looks the title up by its key and resumes what is already founded.
        Assert.Equal(id, begun.Journey.Expeditions.First(e => e.Founder && ExpeditionTitles.Key(e.Title) == ExpeditionTitles.Key("grandfather's boat!")).Id);
        // A different case and a curly apostrophe still resolve to the same expedition. It stays
        // the only one, gains Chess and keeps its title.
        var again = LocalJourney.Apply(begun.Journey, new LegacyChange(Guid.NewGuid(), "expedition", Now, Guid.NewGuid(),
            Begin: new LegacyNewExpedition("Grandfather’s Boat", "More", world, [chess])));
        Assert.Equal("The Grandfather's boat was already yours.", again.Said);
        Assert.Equal([boat, chess], Assert.Single(again.Journey.Expeditions).Threads);
    }

    /// <summary>
    /// The cases are a blank purpose, a name with no letters, a one-letter name and a world that
    /// does not exist. Each is refused with its own message.
    /// </summary>
    [Theory]
    [InlineData("A title", " ", "events", "Say what you are trying to understand.")]
    [InlineData("!!", "Why?", "events", "Give the Expedition a name in words.")]
    [InlineData(" x ", "Why?", "events", "Give the Expedition a name: who, where, what or which moment it is into.")]
    [InlineData("A title", "Why?", "nowhere", "Choose the World where people will first find it.")]
    public void Job33_an_expedition_without_a_purpose_a_name_or_a_world_is_not_begun(string title, string purpose, string world, string said)
    {
        var journey = new Pc().Journey;
        var begun = LocalJourney.Apply(journey, new LegacyChange(Guid.NewGuid(), "expedition", Now, Guid.NewGuid(),
            Begin: new LegacyNewExpedition(title, purpose, world, [])));
        Assert.False(begun.Ok);
        Assert.Equal(said, begun.Said);
        // A refusal hands back the same journey object, with nothing copied or changed.
        Assert.Same(journey, begun.Journey);
    }

    // ---- 34. Your expeditions sky ----

    [Fact]
    public void Job34_the_expeditions_sky_shapes_what_each_journey_holds_and_shows_nothing_of_one_not_seen()
    {
        // Each source carries its thread's name, a title, its year as text and as a number, and a
        // body.
        LegacyCareSource Source(string thread, string title, string body, int year) =>
            new(Guid.NewGuid(), Guid.NewGuid(), thread, "story", title, year.ToString(), year, null, body, "");
        // Each journey's threads are the distinct thread names of its sources. Each names the
        // person "Olga Berg" and the place "Bergen".
        LegacyCareJourney Journey(string title, bool sees, params LegacyCareSource[] sources) =>
            new(Guid.NewGuid(), title, "", "events", "Events", "founded", "", [], sees, true,
                sources.Select(s => s.Thread).Distinct().ToList(), sources, "", ["Olga Berg"], ["Bergen"], []);
        var seen = Journey("The boat", true,
            Source("Sailing", "Olga Berg at Bergen", "Olga Berg sailed from Bergen in the storm.", 1952),
            Source("Letters", "A letter from Bergen", "Olga Berg wrote of the storm from Bergen.", 1953));
        var hidden = Journey("Someone else's", false, Source("Chess", "A game", "Bergen again", 1960));
        // The counts and the note are passed straight onto the page, as the field-by-field check
        // below shows.
        var care = new LegacyCare([new("founded", "Founded", "")], [seen, hidden], 1, 2, "Kept here.", 3);

        var page = CareSky.Build(care, 2026);
        Assert.Equal([seen.Id, hidden.Id], page.Expeditions.Select(e => e.Id));
        Assert.Equal((1, 2, "Kept here.", 3), (page.Asked, page.Review, page.KeptNote, page.More));
        var shaped = page.Expeditions[0];
        Assert.True(shaped.Sees);
        // The seen journey counts its two sources and its two distinct threads, and its stars
        // include the person it names.
        Assert.Equal((2, 2), (shaped.Sources, shaped.Threads));
        Assert.NotEmpty(shaped.Stars);
        Assert.Contains(shaped.Stars, s => s.Kind == "person" && s.Label == "Olga Berg");
        var blind = page.Expeditions[1];
        Assert.False(blind.Sees);
        // The journey not seen has one source, yet the page shows zero sources, zero threads and
        // no stars.
        Assert.Equal((0, 0), (blind.Sources, blind.Threads));
        Assert.Empty(blind.Stars);
    }

    // ---- 35. Expedition records ----

    [Fact]
    public async Task Job35_a_record_waits_on_this_pc_is_sent_with_the_next_sync_and_is_no_longer_waiting()
    {
        var store = new LocalStore(LegacyTests.FreshStore());
        var expedition = Guid.NewGuid();
        // Queue returns the change id. The waiting entry repeats that id, the expedition and the
        // kind "record", along with the record's source.
        var queued = store.Queue(expedition, new LegacyNewRecord("finding", "A crew list", "Harbour archive", "https://archive.example/1"));
        var waiting = Assert.Single(store.Waiting());
        // RefreshRecords lists what waits for the selected expedition.
        Assert.Equal((queued, expedition, "record"), (waiting.ChangeId, waiting.ExpeditionId, waiting.Change.Kind));
        Assert.Equal("Harbour archive", waiting.Record!.Source);

        LegacyOutbox? sent = null;
        // The handler checks for a POST to the sync path with Bearer authorization and keeps the
        // body it was sent. It answers with one successful outcome for the queued change.
        var client = Client(new Answers((request, body) =>
        {
            Assert.Equal((HttpMethod.Post, "/api/legacy/sync"), (request.Method, request.RequestUri!.AbsolutePath));
            Assert.Equal("Bearer", request.Headers.Authorization!.Scheme);
            sent = JsonSerializer.Deserialize<LegacyOutbox>(body, Web);
            return Json(new LegacySyncAnswer([new(queued, true, "Recorded.")],
                new LegacySync(Journey(), new LegacyCare([], [], 0, 0, "", 0), Now)));
        }), "t");

        // SyncNowAsync sends what waits and marks each change by its outcome.
        var result = await client.SyncAsync(new LegacyOutbox(store.Waiting().Select(w => w.Change).ToList()));
        // The sent change keeps the queued id, the kind, the expedition and the record's type,
        // text and source URL.
        var change = Assert.Single(sent!.Changes);
        Assert.Equal((queued, "record", expedition), (change.Id, change.Kind, change.Expedition));
        Assert.Equal(("finding", "A crew list", "https://archive.example/1"), (change.Record!.Type, change.Record.Text, change.Record.SourceUrl));
        var outcome = Assert.Single(result.Outcomes);
        Assert.True(outcome.Ok);
        // Sent takes the waiting entry's own Id, not the change id, so the outcome's id is matched
        // back through Waiting first.
        store.Sent(store.Waiting().Single(w => w.ChangeId == outcome.Id).Id);
        Assert.Empty(store.Waiting());
    }

    [Fact]
    public void Job35_a_record_refused_keeps_its_problem_and_an_expedition_renamed_by_the_site_carries_its_records()
    {
        var store = new LocalStore(LegacyTests.FreshStore());
        var local = Guid.NewGuid();
        // Two records are queued for the same local expedition, and they stay waiting in this
        // order.
        var first = store.Queue(local, new LegacyNewRecord("observation", "Nothing in the 1950 census"));
        store.Queue(local, new LegacyNewRecord("question", "Who owned the boat?"));

        // A refused change keeps its problem text and still waits. The other change has no
        // problem.
        store.Refused(store.Waiting().Single(w => w.ChangeId == first).Id, "That Expedition is closed.");
        var site = Guid.NewGuid();
        // Remap moves every waiting record from the local id to the site's id, and the records and
        // their order are unchanged.
        store.Remap(local, site);
        var waiting = store.Waiting();
        Assert.Equal(["That Expedition is closed.", null], waiting.Select(w => w.Problem));
        Assert.All(waiting, w => Assert.Equal(site, w.ExpeditionId));
        Assert.Equal(["Nothing in the 1950 census", "Who owned the boat?"], waiting.Select(w => w.Record!.Text));
    }
}
