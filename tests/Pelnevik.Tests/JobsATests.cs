/*
 * Tests the account and sync jobs through the same library calls the App's commands make, in the
 * same order. Network jobs drive a PelnevikClient over Fixtures.Answers, which answers by request
 * path and records every request and body for later checks; local jobs call LocalStore,
 * LocalSettings and LocalLife directly. Several tests reopen a LocalStore on the same path to
 * prove what survives a restart, and settings tests chain Decided, which applies one change and
 * fails the test on any refusal.
 */
using System.IO.Compression;
using System.Net;
using System.Text.Json;
using Pelnevik.Domain;
using Pelnevik.Legacy.Contracts;
using Pelnevik.Legacy.Journey;
using Pelnevik.Legacy.Local;
using static Pelnevik.Tests.Fixtures;

namespace Pelnevik.Tests;

/// <summary>Group A, account and sync: each job through the library calls its command makes, in their order.</summary>
public class JobsATests
{
    /// <summary>
    /// The shared starting settings, with the account's own address and Ann born 1950; tests derive
    /// variants with with-expressions, so this instance itself is left as it is.
    /// </summary>
    static readonly LegacySettings Settings = new("me@example.org", "Ann", 1950, "", "", "", [], null!, false, null, [], [], []);

    static LegacySettings Decided(LegacySettings s, string kind, LegacyEdit edit)
    {
        // Now.Year, 2026, is passed as the current year, which bounds the birth years the identity
        // rules accept.
        var done = LocalSettings.Apply(s, Change(kind, edit, Now), Now.Year);
        // Passing done.Said as the message puts the refusal text into the failure output, so a
        // refused change in a chain shows why.
        Assert.True(done.Ok, done.Said);
        return done.Settings;
    }

    // ── Job 1: sign in with the emailed code and a second step ──

    [Fact]
    public async Task Job1_sign_in_sends_the_code_then_the_second_step_and_the_token_signs_later_calls()
    {
        // The fake site answers by path: the code call returns "123456" as DevCode, the first
        // sign-in asks for a second step under pending id "pending-1", the two-step call hands out
        // token "tok", and anything else gets an empty sync.
        var site = new Answers(r => r.RequestUri!.AbsolutePath switch
        {
            "/api/legacy/signin/code" => Json(new LegacyCodeAnswer(true, "Sent.", "123456")),
            "/api/legacy/signin" => Json(new LegacySignInAnswer(false, "One more step.", true, "pending-1")),
            "/api/legacy/signin/two-step" => Json(new LegacySignInAnswer(true, "Welcome.", false, null, "tok", "Ann", "ann@example.org")),
            _ => Json(new LegacySync(null!, null!, Now)),
        });
        var client = Client(site);

        var code = await client.SendCodeAsync("ann@example.org");
        // DevCode stands in for the emailed code, so the sign-in body is expected to carry
        // "123456" with "PC-1" as its third field.
        var first = await client.SignInAsync("ann@example.org", code.DevCode!, "PC-1");
        Assert.True(first is { Ok: false, NeedsTwoStep: true, Pending: "pending-1" });
        var second = await client.TwoStepAsync(first.Pending!, "654321");
        Assert.Equal(("tok", "Ann", "ann@example.org"), (second.Token, second.Name, second.Email));
        // The token is set on the client by hand after the two-step answer, so the test expects it
        // only on the sync that follows.
        client.Token = second.Token;
        await client.SyncAsync();

        Assert.Equal(["/api/legacy/signin/code", "/api/legacy/signin", "/api/legacy/signin/two-step", "/api/legacy/sync"],
            site.Asked.Select(r => r.RequestUri!.AbsolutePath));
        // Signing in goes without a token; the first call after it carries the one the site gave.
        Assert.Equal([null, null, null, "tok"], site.Asked.Select(r => r.Headers.Authorization?.Parameter));
        // Sent holds bodies in request order, so index 1 is the sign-in body and index 2 the
        // two-step body; the records compare by value.
        Assert.Equal(new LegacySignInRequest("ann@example.org", "123456", "PC-1"), JsonSerializer.Deserialize<LegacySignInRequest>(site.Sent[1], Web));
        Assert.Equal(new LegacyTwoStepRequest("pending-1", "654321"), JsonSerializer.Deserialize<LegacyTwoStepRequest>(site.Sent[2], Web));
    }

    /// <summary>
    /// Each row gives the status, the body and the exception expected: a 401 becomes
    /// SignedOutException, while a 503, a JSON null and broken JSON all become
    /// PelnevikUnreachableException.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, "{}", typeof(SignedOutException))]
    [InlineData(HttpStatusCode.ServiceUnavailable, "{}", typeof(PelnevikUnreachableException))]
    [InlineData(HttpStatusCode.OK, "null", typeof(PelnevikUnreachableException))]
    [InlineData(HttpStatusCode.OK, "{not json", typeof(PelnevikUnreachableException))]
    [InlineData((HttpStatusCode)0, "", typeof(PelnevikUnreachableException))]   // no network at all
    public async Task Job1_an_answer_the_client_cannot_use_is_said_as_signed_out_or_out_of_reach(HttpStatusCode status, string body, Type expected)
    {
        // For status 0 the handler throws HttpRequestException instead of answering, which is how
        // the client meets a failed connection.
        var client = Client(new Answers(_ => status == 0
            ? throw new HttpRequestException("no route")
            : new HttpResponseMessage(status) { Content = new StringContent(body) }));
        var thrown = await Record.ExceptionAsync(() => client.SendCodeAsync("ann@example.org"));
        Assert.IsType(expected, thrown);
        // Only the 503 row checks the message, which is expected to carry the status code in
        // brackets.
        if (status == HttpStatusCode.ServiceUnavailable) Assert.Contains("(503)", thrown!.Message);
    }

    [Fact]
    public async Task Job1_a_signed_in_call_without_a_token_is_never_sent()
    {
        var site = new Answers(_ => Json(new LegacyAnswer(true, "")));
        // Client(site) is built with no token, so the client must throw before sending; Asked
        // staying empty proves nothing reached the handler.
        await Assert.ThrowsAsync<SignedOutException>(() => Client(site).SignOutOthersAsync());
        Assert.Empty(site.Asked);
    }

    // ── Job 2: sign this PC out ──

    [Fact]
    public async Task Job2_signing_out_clears_the_token_even_when_the_site_already_ended_it_and_forgets_the_journey()
    {
        // Every answer is 401, as when the site has already ended the token; SignOutAsync is still
        // expected to finish and clear the token rather than throw.
        var site = new Answers(_ => new HttpResponseMessage(HttpStatusCode.Unauthorized));
        var client = Client(site);
        client.Token = "tok";
        await client.SignOutAsync();
        Assert.Null(client.Token);
        var signOut = site.Asked.Single();
        Assert.Equal(("/api/legacy/signout", "tok"), (signOut.RequestUri!.AbsolutePath, signOut.Headers.Authorization?.Parameter));

        // A journey, settings, life rows, a queued change and a folder source are written, then
        // ForgetJourney runs, then a fresh LocalStore on the same path shows what was kept on
        // disk.
        var path = LegacyTests.FreshStore();
        var store = new LocalStore(path);
        store.SaveJourney(Journey());
        store.SaveSettings(Settings);
        store.SaveLife(LifeRows.Empty, []);
        store.Queue(Change("identity", new LegacyEdit(Name: "Ann Hale"), Now));
        var folder = store.AddSource("folder", "Pictures", Path.GetTempPath());
        store.ForgetJourney();

        var again = new LocalStore(path);
        Assert.Null(again.LoadJourney());
        Assert.Null(again.LoadSettings());
        Assert.Null(again.LoadLife());
        Assert.Empty(again.Waiting());
        // The sources and what was read from them belong to the PC, not the account.
        Assert.Equal(folder.Id, Assert.Single(again.Sources()).Id);
    }

    // ── Job 3: sync ──

    [Fact]
    public async Task Job3_a_sync_sends_what_waits_marks_each_outcome_and_remaps_the_ids_of_what_follows()
    {
        // Ids: begin creates a thread under the local id made, the site answers that it became
        // real, and later refers to made, so the remap must rewrite it.
        var store = new LocalStore(LegacyTests.FreshStore());
        var made = Guid.NewGuid();
        var real = Guid.NewGuid();
        var begin = Change("begin", new LegacyEdit(New: made, Name: "The mill"), Now);
        var identity = Change("identity", new LegacyEdit(Name: "Ann Hale"), Now.AddSeconds(1));
        var later = Change("temperature", new LegacyEdit(Thread: made, Temperature: "hot"), Now.AddSeconds(2));
        store.Queue(begin);
        store.Queue(identity);
        var life = LifeRows.Empty with { Threads = [Row("The mill") with { Id = real }] };
        // The handler runs while SyncAsync is awaiting, so queuing later here puts it in the store
        // after the outbox was built and before the outcomes are marked.
        var site = new Answers(r =>
        {
            // A change made while the sync is on its way waits for the next one.
            store.Queue(later);
            var answer = new LegacySyncAnswer(
                [new LegacyChangeOutcome(begin.Id, true, "Begun.", Became: [new LegacyBecame(made, real)]),
                 new LegacyChangeOutcome(identity.Id, false, "That name is not allowed.")],
                new LegacySync(null!, null!, Now, life, Settings: Settings));
            // The answer is sent gzipped with a gzip Content-Encoding, so the client is expected
            // to decompress before reading JSON; leaveOpen keeps zipped usable after the
            // GZipStream is disposed, which is what flushes the last bytes into it.
            var zipped = new MemoryStream();
            using (var gzip = new GZipStream(zipped, CompressionMode.Compress, true))
                JsonSerializer.Serialize(gzip, answer, Web);
            var content = new ByteArrayContent(zipped.ToArray());
            content.Headers.ContentEncoding.Add("gzip");
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = content };
        });
        var client = Client(site);
        client.Token = "tok";
        // ChartsHeld is expected to travel as the X-Legacy-Charts header on the sync request.
        client.ChartsHeld = "charts-7";

        // As SyncNowAsync: only what has no problem goes, and each outcome is kept against its row.
        var waiting = store.Waiting().Where(w => w.Problem is null).ToList();
        var sync = await client.SyncAsync(new LegacyOutbox(waiting.Select(w => w.Change).ToList()));
        // Each outcome is matched to its waiting row by change id: an accepted change is marked
        // sent, a refused one that is not to be tried again keeps its row with the problem text,
        // and each Became pair rewrites the old id to the new one in what still waits.
        foreach (var outcome in sync.Outcomes)
        {
            var item = waiting.Single(w => w.ChangeId == outcome.Id);
            if (outcome.Ok) store.Sent(item.Id);
            else if (!outcome.Again) store.Refused(item.Id, outcome.Said);
            foreach (var became in outcome.Became ?? []) store.Remap(became.From, became.To);
        }

        var sent = site.Asked.Single();
        Assert.Equal((HttpMethod.Post, "/api/legacy/sync", "tok"), (sent.Method, sent.RequestUri!.AbsolutePath, sent.Headers.Authorization?.Parameter));
        Assert.Equal(["charts-7"], sent.Headers.GetValues("X-Legacy-Charts"));
        // Only begin and identity went: the outbox was read before the handler queued later.
        Assert.Equal([begin.Id, identity.Id], JsonSerializer.Deserialize<LegacyOutbox>(site.Sent.Single(), Web)!.Changes.Select(c => c.Id));

        var now = store.Waiting();
        // begin has left the waiting list, identity stays with its problem, and later, still
        // waiting, now names real instead of made.
        Assert.Equal([identity.Id, later.Id], now.Select(w => w.ChangeId));
        Assert.Equal("That name is not allowed.", now[0].Problem);
        Assert.Equal(real, now[1].Change.Edit!.Thread);

        // As Rebase: what still waits without a problem is laid over what the site sent.
        var replay = now.Where(w => w.Problem == null).ToList();
        // Only later is replayed, since identity has a problem; its temperature lands on the
        // thread the site returned under real, and the refused name change leaves the name as Ann.
        var rows = sync.Payload.Life!;
        foreach (var w in replay)
            if (LocalLife.Apply(rows, w.Change, w.CreatedAt) is { Ok: true } edited) rows = edited.Rows;
        Assert.Equal("hot", rows.ThreadOn(real)!.Temperature);
        Assert.Equal("Ann", LocalSettings.Rebase(sync.Payload.Settings!, replay.Select(w => (w.Change, w.CreatedAt))).Name);
    }

    /// <summary>
    /// Arguments run synced, tried, failures, waiting, inFront, busy, due; neighbouring rows
    /// bracket one threshold a minute apart, so moving a threshold shows up as one row flipping.
    /// </summary>
    [Theory]
    // lastSynced and lastTried are minutes ago, -1 for never.
    [InlineData(-1, -1, 0, true, true, true, false)]      // busy: never, even with changes waiting
    [InlineData(-1, 3, 3, true, false, false, false)]     // waiting after three failures: four minutes...
    [InlineData(-1, 4, 3, true, false, false, true)]      // ...and then due, in front or not
    [InlineData(-1, 14, 10, true, false, false, false)]   // the back-off stops doubling at fifteen minutes
    [InlineData(-1, 15, 10, true, false, false, true)]
    [InlineData(14, 14, 0, false, true, false, false)]    // in front: every fifteen minutes
    [InlineData(15, 15, 0, false, true, false, true)]
    [InlineData(60, 60, 0, false, false, false, false)]   // behind with nothing waiting: left alone
    [InlineData(60, 1, 1, false, true, false, true)]      // in front and failing: the back-off, not fifteen minutes
    public void Job3_the_clock_syncs_when_something_waits_or_the_window_is_in_front(
        int synced, int tried, int failures, bool waiting, bool inFront, bool busy, bool due)
    {
        // Ago turns minutes into an instant before Now, with -1 giving null for never.
        DateTimeOffset? Ago(int minutes) => minutes < 0 ? null : Now.AddMinutes(-minutes);
        Assert.Equal(due, SyncClock.Due(new SyncState(Ago(synced), Ago(tried), failures, waiting, inFront, busy), Now));
    }

    [Theory]
    [InlineData(-1, false, false, true)]   // never synced
    [InlineData(4, false, false, false)]   // synced a moment ago
    [InlineData(5, false, false, true)]
    [InlineData(4, true, false, true)]     // something waits
    [InlineData(-1, true, true, false)]    // a sync is running
    public void Job3_coming_back_to_the_window_syncs_when_it_has_been_a_while_or_something_waits(int synced, bool waiting, bool busy, bool due)
    {
        DateTimeOffset? last = synced < 0 ? null : Now.AddMinutes(-synced);
        // Here lastTried is null with no failures and the window in front, so only the last sync,
        // waiting and busy decide; the rows put the threshold between 4 and 5 minutes.
        Assert.Equal(due, SyncClock.Returned(new SyncState(last, null, 0, waiting, true, busy), Now));
    }

    [Fact]
    public void Job3_a_journey_that_differs_only_in_when_it_was_read_is_not_a_change()
    {
        var journey = Journey();
        // Same is expected to ignore At, which changes on every read, but not Name; the check on
        // LifeRows shows a differing BirthYear counts as a change.
        Assert.True(SyncClock.Same(journey, journey with { At = Now.AddHours(1) }));
        Assert.False(SyncClock.Same(journey, journey with { Name = "Ann Hale" }));
        Assert.False(SyncClock.Same(LifeRows.Empty, LifeRows.Empty with { BirthYear = 1950 }));
    }

    // ── Job 4: two-step sign-in, recovery codes, sign out elsewhere ──

    [Fact]
    public async Task Job4_two_step_turns_on_with_the_apps_code_and_its_date_survives_a_restart()
    {
        // A fixed date, so the test can see the site's TwoStepSince come back unchanged through
        // the client and through the store.
        var since = new DateTimeOffset(2026, 5, 2, 9, 0, 0, TimeSpan.Zero);
        var site = new Answers(r => r.RequestUri!.AbsolutePath switch
        {
            "/api/legacy/account/two-step/start" => Json(new LegacyTwoStepStart(true, "", "otpauth://totp/Pelnevik:ann?secret=ABCD", "ABCD")),
            "/api/legacy/account/two-step/on" => Json(new LegacyTwoStepAnswer(true, "", ["one", "two"], since)),
            "/api/legacy/account/two-step/codes" => Json(new LegacyTwoStepAnswer(true, "", ["three"])),
            _ => Json(new LegacyAnswer(true, "Every other device has been signed out.")),
        });
        var client = Client(site);
        client.Token = "tok";
        client.ChartsHeld = "charts-7";

        var start = await client.TwoStepStartAsync();
        // ScanIt is expected to end its text with the secret, for typing in by hand.
        Assert.EndsWith("type this key: ABCD", SettingsRules.ScanIt(start.Secret!));
        var on = await client.TwoStepOnAsync("123456");
        var codes = await client.TwoStepCodesAsync("234567");
        var others = await client.SignOutOthersAsync();
        Assert.Equal(["one", "two"], on.Codes!);
        Assert.Equal(since, on.Since);
        Assert.Equal(["three"], codes.Codes!);
        Assert.True(others.Ok);

        // All four calls, start, on, codes and sign out others, are expected as POSTs carrying the
        // token.
        Assert.All(site.Asked, r => Assert.Equal((HttpMethod.Post, "tok"), (r.Method, r.Headers.Authorization?.Parameter)));
        // The sync markers go with the sync only.
        Assert.All(site.Asked, r => Assert.False(r.Headers.Contains("X-Legacy-Charts")));
        // Sent[1] is the body of the on call, which carries the six digits typed.
        Assert.Equal(new LegacyTwoStepCode("123456"), JsonSerializer.Deserialize<LegacyTwoStepCode>(site.Sent[1], Web));

        // As TwoStepIs: the synced settings keep the date, so it stands before the next sync.
        var path = LegacyTests.FreshStore();
        // Saving and loading through two separate LocalStore instances on one path shows the date
        // is written out, not just held in memory.
        new LocalStore(path).SaveSettings(Settings with { TwoStepSince = on.Since });
        Assert.Equal(since, new LocalStore(path).LoadSettings()!.TwoStepSince);
    }

    // ── Job 5: profile and preferences ──

    [Fact]
    public void Job5_identity_and_preferences_as_the_form_sends_them_land_on_the_settings_and_replay_after_a_restart()
    {
        // The edits as SaveIdentity and SavePreferences build them, argument by argument.
        var identity = new LegacyEdit(
            null, null, null, null, null, null, "she/her", "Born by the river.", null, null, " Ann Hale ", "Eastern Kentucky",
            false, null, null, null, null, 1951);
        var preferences = new LegacyEdit(
            null, null, null, null, null, null, null, null, null, null, null, null,
            false, null, null, null, null, null, null, null, null, null,
            false, null, null, null, null, null, null, null, null, null,
            ["recovery-prompts", "not-a-preference", "show-dormant"]);
        // Decided chains the identity edit and then the preferences edit; the name sent as " Ann
        // Hale " is expected back trimmed, and the other identity fields as sent.
        var shown = Decided(Decided(Settings, "identity", identity), "preferences", preferences);
        Assert.Equal(("Ann Hale", 1951, "Eastern Kentucky", "she/her", "Born by the river."),
            (shown.Name, shown.BirthYear, shown.Region, shown.Pronouns, shown.Biography));
        // The unknown "not-a-preference" is expected to be dropped, and the kept ones come back as
        // show-dormant then recovery-prompts, reversing the order sent.
        Assert.Equal(["show-dormant", "recovery-prompts"], shown.On);

        var path = LegacyTests.FreshStore();
        var store = new LocalStore(path);
        store.SaveSettings(Settings);
        store.Queue(Change("identity", identity, Now));
        store.Queue(Change("preferences", preferences, Now.AddSeconds(1)));
        // Changes waiting for other parts of the settings replay too, but for one that would be refused.
        store.Queue(Change("circle-invite", new LegacyEdit(Detail: "tom@example.org", Kind: "family"), Now.AddSeconds(2)));
        // An invite to the account's own address in other letter case is expected to be refused,
        // so only Tom's invite survives the replay; with no name sent, his name is expected to be
        // "tom".
        store.Queue(Change("circle-invite", new LegacyEdit(Detail: "ME@example.org"), Now.AddSeconds(3)));
        var again = new LocalStore(path);
        // Waiting keeps only changes with no problem and pairs each with its queue time; Rebase
        // replays them in order over the settings reloaded from disk.
        var replayed = LocalSettings.Rebase(again.LoadSettings()!, Waiting(again));
        Assert.Equal((shown.Name, shown.BirthYear, shown.Region), (replayed.Name, replayed.BirthYear, replayed.Region));
        Assert.Equal(shown.On, replayed.On);
        Assert.Equal("tom", Assert.Single(replayed.Circle).Name);
    }

    [Theory]
    [InlineData("", null, "Ann", null)]            // a blank name keeps the one held; a blank year clears it
    [InlineData("Ann", 1900, "Ann", null)]         // 1900 and before is not a birth year
    [InlineData("Ann", 1901, "Ann", 1901)]
    [InlineData("Ann", 2027, "Ann", null)]         // nor a year still to come
    public void Job5_a_name_and_birth_year_are_kept_only_when_they_can_be_true(string name, int? year, string kept, int? born)
    {
        var shown = Decided(Settings, "identity", new LegacyEdit(Name: name, Year: year));
        Assert.Equal((kept, born), (shown.Name, shown.BirthYear));
        // A 200-character name is expected to be cut to 120 characters rather than refused.
        Assert.Equal(120, Decided(Settings, "identity", new LegacyEdit(Name: new string('a', 200))).Name.Length);
    }

    // ── Job 6: privacy, circle, family uploads ──

    [Fact]
    public void Job6_everything_private_closes_the_public_page_and_makes_each_row_private()
    {
        // The same everything-private change goes to both sides: on the settings it is expected to
        // close the public page, on the life rows to make the family thread and the public person
        // private.
        var everything = Change("everything-private", new LegacyEdit(), Now);
        var open = Settings with { Handle = "ann", PublicPelnevik = true };
        Assert.False(LocalSettings.Apply(open, everything, Now.Year).Settings.PublicPelnevik);

        var shared = Row("The mill") with { Visibility = "family" };
        var person = new PersonRow(Guid.NewGuid(), "Tom", "brother", "", "", true, false, Now, null, "public");
        var rows = LifeRows.Empty with { Threads = [shared], People = [person] };
        Assert.Equal(1, SettingsRules.Shared(rows).Threads);
        var ruled = LocalLife.Apply(rows, everything, Now);
        Assert.True(ruled.Ok);
        // SharedCounts of all zeros after the change means nothing is left shared in any of its
        // five counts.
        Assert.Equal(new SharedCounts(0, 0, 0, 0, 0), SettingsRules.Shared(ruled.Rows));
    }

    [Fact]
    public void Job6_a_circle_member_is_invited_moved_and_let_go_as_the_form_sends_it()
    {
        // The edits are positional, as the form builds them: here the id is the fifth argument,
        // the circle the sixth, the name the eleventh and the email the twelfth.
        var id = Guid.NewGuid();
        // As InviteToCircle, MoveCircle and StopSharingWith build their edits.
        var invited = Decided(Settings, "circle-invite", new LegacyEdit(
            null, null, null, null, id, "selected", null, null, null, null, "Tom", "tom@example.org"));
        Assert.Equal(new LegacyCircleMember(id, "Tom", "tom@example.org", "selected", false), Assert.Single(invited.Circle));
        // The move sends the new circle in the sixth position and the member's id in the
        // twenty-sixth.
        var moved = Decided(invited, "circle-change", new LegacyEdit(
            null, null, null, null, null, "family", null, null, null, null, null, null,
            false, null, null, null, null, null, null, null, null, null,
            false, null, null, id));
        Assert.Equal("family", Assert.Single(moved.Circle).Circle);
        var remove = Change("circle-remove", new LegacyEdit(Other: id), Now);
        var gone = LocalSettings.Apply(moved, remove, Now.Year);
        Assert.Equal((true, "Tom no longer sees what you share."), (gone.Ok, gone.Said));
        Assert.Empty(gone.Settings.Circle);
        // Removing the same member again is expected to be refused, since no one with that id is
        // left.
        Assert.False(LocalSettings.Apply(gone.Settings, remove, Now.Year).Ok);
    }

    [Theory]
    [InlineData("  ME@Example.org ", "That is your own address.")]
    [InlineData("TOM@example.org", "That person is already in your circle.")]
    [InlineData("tom.example.org", "That does not look like an email address.")]
    [InlineData("", "Enter your email address.")]
    public void Job6_an_invitation_is_refused_to_oneself_twice_or_without_an_address(string email, string said)
    {
        // Tom is already a member, so the first row is expected to match the account's own address
        // after trimming and ignoring case, and the second to match Tom's ignoring case alone.
        var held = Settings with { Circle = [new LegacyCircleMember(Guid.NewGuid(), "Tom", "tom@example.org", "family", true)] };
        var done = LocalSettings.Apply(held, Change("circle-invite", new LegacyEdit(Detail: email), Now), Now.Year);
        Assert.Equal((false, said), (done.Ok, done.Said));
        // Assert.Same expects a refusal to hand back the very settings instance it was given.
        Assert.Same(held, done.Settings);
    }

    [Theory]
    [InlineData(false, "Kept in your Pelnevik.")]
    [InlineData(true, "Not kept.")]
    public void Job6_a_family_upload_leaves_the_waiting_list_kept_or_let_go(bool letGo, string said)
    {
        var upload = new LegacyUpload(Guid.NewGuid(), "Tom", "The mill", "The wheel", "It turned until 1962.");
        var held = Settings with { Waiting = [upload] };
        // As KeepUpload and LetUploadGo build the edit: Gone says let go, Item names the upload.
        var decide = Change("upload-decide", new LegacyEdit(
            null, null, null, null, null, null, null, null, null, null, null, null,
            letGo, null, null, null, null, null, null, null, null, null,
            false, null, null, null, null, upload.Id), Now);
        // Gone sits in the thirteenth position and Item in the twenty-eighth; either way the
        // upload leaves the waiting list, and only the message differs.
        var done = LocalSettings.Apply(held, decide, Now.Year);
        Assert.Equal((true, said), (done.Ok, done.Said));
        Assert.Empty(done.Settings.Waiting);
        // Deciding the same upload twice is expected to be refused with this message.
        Assert.Equal("That memory is not waiting any more.", LocalSettings.Apply(done.Settings, decide, Now.Year).Said);
    }

    // ── Job 7: the public page ──

    [Fact]
    public void Job7_the_public_page_opens_on_a_lowercased_handle_closes_keeping_it_and_opens_again_on_it()
    {
        // As OpenPublic builds its edit: the handle typed goes in Name.
        var opened = LocalSettings.Apply(Settings, Change("public-pelnevik", new LegacyEdit(
            null, null, null, null, null, null, null, null, null, null, " Ann-Hale "), Now), Now.Year);
        // The handle goes in the eleventh position, and " Ann-Hale " is expected back trimmed and
        // lower-cased.
        Assert.True(opened.Ok);
        Assert.Equal(("ann-hale", true), (opened.Settings.Handle, opened.Settings.PublicPelnevik));
        Assert.StartsWith(SettingsRules.PublicOpen("ann-hale"), opened.Said);

        // Closing keeps the handle, so opening again with an empty Name is expected to reuse it.
        var closed = Decided(opened.Settings, "public-pelnevik", new LegacyEdit(Name: "ann-hale", Gone: true));
        Assert.Equal(("ann-hale", false), (closed.Handle, closed.PublicPelnevik));
        var again = Decided(closed, "public-pelnevik", new LegacyEdit(Name: ""));
        Assert.Equal(("ann-hale", true), (again.Handle, again.PublicPelnevik));
    }

    [Theory]
    [InlineData("api", SettingsRules.HandleReserved)]
    [InlineData("ab", SettingsRules.HandleShape)]
    [InlineData("-ann", SettingsRules.HandleShape)]
    [InlineData("ann hale", SettingsRules.HandleShape)]
    [InlineData("  ", SettingsRules.HandleFirst)]
    public void Job7_a_handle_that_cannot_be_an_address_is_refused(string handle, string said)
    {
        // Rows cover a reserved word, a handle too short, one starting with a hyphen, one with a
        // space and a blank one, each with its own refusal text.
        var done = LocalSettings.Apply(Settings, Change("public-pelnevik", new LegacyEdit(Name: handle), Now), Now.Year);
        Assert.Equal((false, said), (done.Ok, done.Said));
    }

    // ── Job 9: dismiss a notice ──

    [Fact]
    public void Job9_a_seen_notice_is_queued_with_its_id_and_stays_hidden_until_the_site_knows()
    {
        // Two notices: seen is the one dismissed here and other stays unseen, so the filter below
        // has one of each.
        var seen = new LegacyNotice(Guid.NewGuid(), Guid.NewGuid(), "A copy was restored", "The mill", "founder", [], Now);
        var other = seen with { Id = Guid.NewGuid(), Title = "A source moved" };
        var rows = LifeRows.Empty with { Threads = [Row("The mill")] };
        // As NoticeSeen: the change is decided on the rows, then queued.
        var change = Change("notice-seen", new LegacyEdit(Item: seen.Id), Now);
        var noted = LocalLife.Apply(rows, change, Now);
        Assert.True(noted.Ok);
        // Dismissing a notice is expected to be accepted without changing any thread row.
        Assert.Equal(rows.Threads, noted.Rows.Threads);
        var path = LegacyTests.FreshStore();
        new LocalStore(path).Queue(change);

        // As Rebase, after a restart: the notices the site still sends are shown but for those seen here.
        var waiting = new LocalStore(path).Waiting().Where(w => w.Problem == null).ToList();
        // The ids of queued notice-seen changes, taken from Item, form the set of notices hidden
        // until the site stops sending them.
        var read = waiting.Where(w => w.Change.Kind == "notice-seen").Select(w => w.Change.Edit?.Item).ToHashSet();
        Assert.Equal([other], new[] { seen, other }.Where(n => !read.Contains(n.Id)));
        // notice-seen is expected to be one of the kinds listed in OfTheFiles.
        Assert.Contains(change.Kind, LegacyChangeKinds.OfTheFiles);
    }

    // ── Job 10: a pelnevik-legacy: link ──

    [Theory]
    [InlineData("pelnevik-legacy:people/6f9619ff-8b86-d011-b42d-00c04fc964ff", "people", "6f9619ff-8b86-d011-b42d-00c04fc964ff")]
    [InlineData(" pelnevik-legacy://places/ ", "places", null)]
    [InlineData("pelnevik-legacy:///EXPEDITIONS/6f9619ff-8b86-d011-b42d-00c04fc964ff/", "expeditions", "6f9619ff-8b86-d011-b42d-00c04fc964ff")]
    [InlineData("pelnevik-legacy://thread/6f9619ff-8b86-d011-b42d-00c04fc964ff", "thread", "6f9619ff-8b86-d011-b42d-00c04fc964ff")]
    [InlineData("PELNEVIK-LEGACY:knot", "knot", null)]
    // Links that name nothing in Legacy open nothing.
    [InlineData("https://example.org/thread", null, null)]
    [InlineData("pelnevik-legacy://thread", null, null)]
    [InlineData("pelnevik-legacy://knot/6f9619ff-8b86-d011-b42d-00c04fc964ff", null, null)]
    [InlineData("pelnevik-legacy://people?x=1", null, null)]
    [InlineData("pelnevik-legacy://thread/00000000-0000-0000-0000-000000000000", null, null)]
    public void Job10_a_link_handed_over_by_windows_names_the_page_and_what_to_open_on_it(string link, string? page, string? id)
    {
        // Read is expected to ignore case and surrounding spaces, accept one to three slashes and
        // a trailing slash, and lower-case the page; it returns null for another scheme, a query,
        // an empty Guid, a thread with no id, and an id on knot, which opens only bare.
        Assert.Equal(page is null ? null : new LegacyLinkTarget(page, id is null ? null : Guid.Parse(id)), LegacyLinks.Read(link));
        // The hand-over takes lines of up to 200 characters; a link is at most 120.
        Assert.Null(LegacyLinks.Read(link.PadRight(121)));
    }
}
