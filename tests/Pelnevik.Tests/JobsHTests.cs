/*
 * Drives the lantern, shared-thread, cloud-link, preservation, folder and Outlook reading,
 * suggestion and photo code through the calls the view model makes, against a real LocalStore in a
 * fresh temporary store. Network-facing types get an Answers handler whose replies each test
 * chooses, so a test can inspect the requests it recorded and the bodies it was sent. Changes to
 * life rows go through ChangeLife, which applies an edit to a fresh Journey and returns the
 * resulting edit, whose Rows are then passed into the next step. Several tests reopen the store or
 * rebase a synced state over Waiting changes to show that queued edits are kept and replayed once.
 * Unqualified helpers such as Now, Log, Change, Row, Journey, Json, Waiting and Apply come from
 * the statically imported Fixtures.
 */
using System.Net;
using Pelnevik.Domain;
using Pelnevik.Legacy.Contracts;
using Pelnevik.Legacy.Discovery;
using Pelnevik.Legacy.Journey;
using Pelnevik.Legacy.Linking;
using Pelnevik.Legacy.Local;
using Pelnevik.Legacy.Places;
using Pelnevik.Legacy.Sorting;
using Pelnevik.Legacy.Sources;
using static Pelnevik.Tests.Fixtures;
using SuggestionKinds = Pelnevik.Legacy.Discovery.SuggestionKinds;

namespace Pelnevik.Tests;

/// <summary>
/// Lanterns and shared threads, files and this PC, photos (jobs 49–58), through the library code MainViewModel
/// calls, in the order it calls it. A change made on the Journey goes through the life rows, then the journey, as
/// ChangeLife does; what is read from the network is read through a handler that answers as the test says.
/// </summary>
public class JobsHTests
{
    /// <summary>
    /// Builds a 200 response carrying the given bytes, labelled octet-stream unless a type is
    /// given; tests pass text/html to stand for a page where a file was expected.
    /// </summary>
    static HttpResponseMessage Bytes(byte[] body, string type = "application/octet-stream")
    {
        var content = new ByteArrayContent(body);
        // In Job51 the kept file still reads as image/jpeg while this header says octet-stream, so
        // the read check does not take the content type from this header alone.
        content.Headers.ContentType = new(type);
        return new HttpResponseMessage(HttpStatusCode.OK) { Content = content };
    }

    /// <summary>The first bytes of a JPEG, and enough after them to read as a file.</summary>
    static readonly byte[] Jpeg = [0xFF, 0xD8, 0xFF, 0xE0, .. Enumerable.Range(0, 200).Select(i => (byte)i)];

    /// <summary>One change made on this PC's rows, as ChangeLife makes it.</summary>
    static LocalEdit ChangeLife(LifeRows life, string kind, LegacyEdit edit) => Apply(life, Journey(), kind, edit).Edit;

    // ---- 49. Lanterns ----

    [Fact]
    public void Job49_a_lantern_lit_here_is_queued_kept_and_counted_once_when_the_sync_brings_the_log_back()
    {
        // Only the path is kept so the store can be opened a second time at the same place,
        // proving that the saved log and queue outlive this LocalStore object.
        var path = LegacyTests.FreshStore();
        var store = new LocalStore(path);
        var boat = new LegacySharedThread(Guid.NewGuid(), "The boat", "Tom");
        // The first argument is the count held: ten here, which becomes the 7 asserted below once
        // 3 are spent.
        var synced = Log(10, boat);
        // This saved log stands for what the last sync returned, and the same object is used again
        // as the base for Rebase.
        store.SaveLanternLog(synced);

        // LightLantern's edit, positional as the command builds it: thread, note, count, anonymity.
        var edit = new LegacyEdit(
            boat.Id, default, default, default, default, default, default,
            "Keep going", default, default, default, default, false, default,
            default, default, default,
            default, default, default, default,
            3, true);
        // Light is given change.At, so the given entry and the queued change carry the same time.
        var change = Change("light", edit);
        // The third item of the result is not needed here; the log loaded from the store is the
        // one lit, as the command does.
        var (next, ok, _) = LocalLanterns.Light(store.LoadLanternLog()!, edit, change.At);
        Assert.True(ok);
        // The change is queued and the new log saved, in that order, so a reopened store shows
        // both the spent lanterns and the change still to send.
        store.Queue(change);
        store.SaveLanternLog(next);

        // A second store on the same path reads only what was written to disk.
        var again = new LocalStore(path);
        var kept = again.LoadLanternLog()!;
        // Ten held, three given: 10 - 3 = 7.
        Assert.Equal(7, kept.Held);
        var given = Assert.Single(kept.Given);
        Assert.Equal((boat.Id, 3, "Keep going"), (given.Thread, given.Lanterns, given.Note));
        // The queued edit keeps the anonymity flag and the count, not only the thread.
        var queued = Assert.Single(again.Waiting()).Change.Edit!;
        Assert.Equal((boat.Id, 3, true), (queued.Thread, queued.Count, queued.Anonymous));

        // The sync brings the log as the site had it; the light still waiting is spent on it once.
        var rebased = LocalLanterns.Rebase(synced, Waiting(again));
        // Rebase starts again from the synced log of ten and spends the one waiting light, so Held
        // is 7 and there is a single entry of 3; the light is not counted twice against the
        // locally saved log.
        Assert.Equal(7, rebased.Held);
        Assert.Equal(3, Assert.Single(rebased.Given).Lanterns);
    }

    /// <summary>
    /// Starts from four held and one earlier entry of 2 that carries an expedition name, to show
    /// what Light refuses and how it sums into the entry with no expedition.
    /// </summary>
    [Fact]
    public void Job49_lighting_spends_only_what_is_held_on_a_thread_still_shared_and_sums_into_one_open_entry()
    {
        var boat = new LegacySharedThread(Guid.NewGuid(), "The boat", "Tom");
        var log = Log(4, boat) with
        {
            Given = [new(boat.Id, "The boat", "Tom", 2, null!, Now.AddDays(-9), "The voyage", LanternImpact.None)],
        };

        // Three edits each refused for a different reason: 5 is more than the 4 held, the thread
        // is not among the shared ones, and no thread is named.
        foreach (var refused in new[]
                 {
                     new LegacyEdit(Thread: boat.Id, Count: 5),
                     new LegacyEdit(Thread: Guid.NewGuid(), Count: 1),
                     new LegacyEdit(Count: 1),
                 })
        {
            var (same, ok, _) = LocalLanterns.Light(log, refused, Now);
            Assert.False(ok);
            // A refusal hands back the very same log instance, so a caller can keep using it
            // without copying.
            Assert.Same(log, same);
        }
        // With nothing held, even an edit without a count is refused, although a missing count
        // otherwise lights one.
        Assert.False(LocalLanterns.Light(log with { Held = 0 }, new LegacyEdit(Thread: boat.Id), Now).Ok);

        // 4 held, minus 1, then minus 3, leaves 0; the second light is taken from the log the
        // first returned.
        var (one, _, _) = LocalLanterns.Light(log, new LegacyEdit(Thread: boat.Id, Count: 1), Now);
        var (two, _, _) = LocalLanterns.Light(one, new LegacyEdit(Thread: boat.Id, Count: 3), Now);
        Assert.Equal(0, two.Held);
        // The open entry holds both lights; the one an expedition carried stays apart.
        Assert.Equal(new[] { (4, (string?)null), (2, "The voyage") }, two.Given.Select(g => (g.Lanterns, (string?)g.Expedition)));
    }

    // ---- 50. Shared with you ----

    static LegacySharedPage Page(Guid id, bool canContribute = true) =>
        new(id, "Tom", "The boat", Lifecycle.Active, false, null, "", 0, [], [], [], [], [], canContribute, null);

    /// <summary>
    /// Shows a light and a memory on a shared page at once, then again after a sync that reports no
    /// change, rebuilt from the queue.
    /// </summary>
    [Fact]
    public void Job50_a_lantern_and_a_memory_for_a_shared_thread_show_at_once_and_again_after_the_sync()
    {
        var store = new LocalStore(LegacyTests.FreshStore());
        var id = Guid.NewGuid();
        var boat = new LegacySharedThread(id, "The boat", "Tom");
        var owners = new[] { new LegacySharedOwner("Tom", [boat]) };
        var shared = new LegacyShared(owners, [], [Page(id)]);
        store.SaveShared(shared);
        // Five held; with no count chosen one is spent, leaving four.
        var log = Log(5, boat);

        // LightShared: no count chosen lights one; the page is shown the count actually spent.
        var edit = new LegacyEdit(Thread: id, Count: null, Body: "Go on", Anonymous: false);
        var light = Change("light", edit);
        // Count is null here, and Light resolves it to one.
        var (after, ok, _) = LocalLanterns.Light(log, edit, light.At);
        Assert.True(ok);
        // The page is given the count actually spent, 5 - 4 = 1, in place of the null the edit
        // carried.
        var lit = LocalShared.Apply(shared, light with { Edit = edit with { Count = log.Held - after.Held } }, light.At);
        store.Queue(light);

        // SendMemory.
        var memory = Change("contribute", new LegacyEdit(Thread: id, New: Guid.NewGuid(),
            Title: "The regatta", When: "1988", Body: "We won."));
        // The memory is applied over the page that already shows the light, so both appear in
        // sent.Shared.
        var sent = LocalShared.Apply(lit.Shared, memory, memory.At);
        Assert.True(sent.Ok);
        store.Queue(memory);

        var page = Assert.Single(sent.Shared.Pages!);
        // One person has lit a lantern and the most recent light on the page is one lantern.
        Assert.Equal((1, 1), (page.LanternPeople, page.MyLast!.Lanterns));
        // The sent memory takes its owner from the page it went to.
        Assert.Equal(("The regatta", "Tom"), (Assert.Single(sent.Shared.Sent).Title, sent.Shared.Sent[0].Owner));

        // The site says nothing changed: the pages held stay, and what waits is laid over them again.
        var merged = LocalShared.Merge(new LegacyShared(owners, [], null, "v2", Same: true), store.LoadShared());
        // Both waiting changes are replayed over the merged state; the queued light still has a
        // null count, yet the page again shows one lantern, so Rebase also reads no count as one.
        var shown = LocalShared.Rebase(merged, Waiting(store));
        var again = Assert.Single(shown.Pages!);
        Assert.Equal((1, 1), (again.LanternPeople, again.MyLast!.Lanterns));
        Assert.Equal("The regatta", Assert.Single(shown.Sent).Title);
    }

    /// <summary>
    /// Two pages, one that takes memories and one that does not, to show each reason a contribution
    /// or light is refused.
    /// </summary>
    [Fact]
    public void Job50_a_memory_goes_only_to_a_shared_thread_that_takes_one_and_only_with_words()
    {
        var open = Guid.NewGuid();
        var closed = Guid.NewGuid();
        var shared = new LegacyShared([], [], [Page(open), Page(closed, canContribute: false)]);

        // The page with canContribute false refuses a memory even with words.
        Assert.False(LocalShared.Apply(shared, Change("contribute", new LegacyEdit(Thread: closed, Body: "We won.")), Now).Ok);
        // A blank title and an empty body together carry no words, so nothing is sent.
        Assert.False(LocalShared.Apply(shared, Change("contribute", new LegacyEdit(Thread: open, Title: " ", Body: "")), Now).Ok);
        // A light for a thread that has no page is refused as well.
        Assert.False(LocalShared.Apply(shared, Change("light", new LegacyEdit(Thread: Guid.NewGuid(), Count: 1)), Now).Ok);
        // A refused Apply returns the original shared instance, not a copy.
        Assert.Same(shared, LocalShared.Apply(shared, Change("contribute", new LegacyEdit(Thread: closed, Body: "x")), Now).Shared);
    }

    // ---- 51. Link a cloud file as an artifact ----

    const string BoatLink = "https://www.dropbox.com/scl/fi/abc123/boat.jpg?rlkey=k&dl=0";

    /// <summary>
    /// Follows a public cloud link from the first anonymous read, through linking into two threads,
    /// to relinking the same artifact from a new address.
    /// </summary>
    [Fact]
    public async Task Job51_a_file_shared_with_anyone_is_checked_as_a_stranger_and_linked_into_a_thread_once()
    {
        // Every request is answered with the JPEG bytes, whatever its address.
        var answers = new Answers(_ => Bytes(Jpeg));
        // The check sends its requests through the given handler, which records each one in Asked.
        using var check = new PublicReadCheck(answers);
        // The copy read from the link is written into this folder and its path is returned as
        // Kept.
        var folder = Directory.CreateTempSubdirectory().FullName;

        // CheckAsync reads the file through the link and keeps it, so a later step can send it on
        // without reading it again.
        var read = await check.CheckAsync(BoatLink, folder);
        Assert.True(read.Ok);
        // The provider is taken from the host, the name from the link's path, and the length is 4
        // + 200 = 204 bytes.
        Assert.Equal(("dropbox", "boat.jpg", "image/jpeg", (long)Jpeg.Length), (read.Provider!.Key, read.FileName, read.ContentType, read.Length));
        // The file itself is asked for, anonymously: the link's dl=0 becomes dl=1, and no cookie goes with it.
        var asked = Assert.Single(answers.Asked);
        // Only one request is made, for the file itself.
        Assert.EndsWith("dl=1", asked.RequestUri!.Query);
        Assert.False(asked.Headers.Contains("Cookie"));
        // The kept copy holds exactly the bytes the handler sent.
        Assert.Equal(Jpeg, File.ReadAllBytes(read.Kept!));

        // AddArtifact's edit.
        var sailing = Row("Sailing");
        var letters = Row("Letters");
        var life = LifeRows.Empty with { Threads = [sailing, letters] };
        var item = Guid.NewGuid();
        // The title CheckLink fills in from the file's name when none was typed.
        LegacyEdit Linking(Guid thread) => new(Thread: thread, New: item, Kind: FileSources.KindOf(read.ContentType),
            Title: Path.GetFileNameWithoutExtension(read.FileName), Url: read.Link!.Source, Linked: read.Linked(Now));
        // The row's kind photo follows from image/jpeg, its title boat from boat.jpg, and its Url
        // is the link as given with dl=0, not the address that was read.
        var linked = ChangeLife(life, "link-file", Linking(sailing.Id));
        Assert.Equal(FileSources.Linked, linked.Said);
        var row = Assert.Single(linked.Rows.Gathered);
        Assert.Equal((item, "photo", "boat", "dropbox", FileSources.Available, BoatLink),
            (row.Id, row.Kind, row.Title, row.Provider, row.SourceStatus, row.Url));

        // The same file linked into another thread is joined to it, not gathered twice.
        var again = ChangeLife(linked.Rows, "link-file", Linking(letters.Id));
        Assert.Equal(FileSources.AlreadyLinked, again.Said);
        Assert.Single(again.Rows.Gathered);
        Assert.Equal(2, again.Rows.Links.Count(l => l.FromKind == "artifact" && l.FromId == item && l.ToKind == "thread"));

        // UpdateSource: the same artifact, from where the file is now.
        var moved = await check.CheckAsync("https://www.dropbox.com/scl/fi/def456/boat.jpg?rlkey=m&dl=0", folder);
        // file-relink names only the artifact, not a thread, and replaces where it points.
        var relinked = ChangeLife(again.Rows, "file-relink",
            new LegacyEdit(Item: item, Url: moved.Link!.Source, Linked: moved.Linked(Now)));
        Assert.True(relinked.Ok);
        // The single row now points at the new address.
        Assert.Contains("def456", Assert.Single(relinked.Rows.Gathered).Url);
    }

    /// <summary>
    /// Status 0 marks links refused before anything is asked: a folder, a link without https, and
    /// an unsupported provider; the other rows answer with a redirect to sign in, an HTML page, a
    /// missing file, or an unavailable server.
    /// </summary>
    [Theory]
    [InlineData("https://www.dropbox.com/scl/fo/abc/h?dl=0", 0, FileSources.Folder, false)]
    [InlineData("http://www.dropbox.com/s/abc/boat.jpg", 0, FileSources.NotALink, false)]
    [InlineData("https://app.box.com/s/abc", 0, "Files in Box cannot be linked yet. Box is coming.", false)]
    [InlineData(BoatLink, 302, FileSources.AsksSignIn, false)]
    [InlineData(BoatLink, 200, FileSources.APage, false)]
    [InlineData(BoatLink, 404, FileSources.NoFileThere, false)]
    [InlineData(BoatLink, 503, FileSources.Unreachable, true)]
    public async Task Job51_a_link_that_does_not_hand_a_stranger_the_file_is_not_linked_and_says_why(
        string link, int status, string said, bool unreachable)
    {
        // The status picks the reply; for status 0 it is never reached.
        var answers = new Answers(_ => status switch
        {
            200 => Bytes("<html><body>Sign in</body></html>"u8.ToArray(), "text/html"),
            302 => new HttpResponseMessage(HttpStatusCode.Found) { Headers = { Location = new("https://www.dropbox.com/login?cont=x") } },
            _ => new HttpResponseMessage((HttpStatusCode)status),
        });
        using var check = new PublicReadCheck(answers);
        var folder = Directory.CreateTempSubdirectory().FullName;

        var read = await check.CheckAsync(link, folder);

        // Only the 503 case is flagged Unreachable; the other refusals describe the link itself.
        Assert.False(read.Ok);
        Assert.Equal((said, unreachable), (read.Said, read.Unreachable));
        // A failed read gives no Linked value, so no edit can carry a link from it.
        Assert.Null(read.Linked(Now));
        // No request for the refused-before-asking rows and exactly one for the others, so a 503
        // is not asked again.
        Assert.Equal(status == 0 ? 0 : 1, answers.Asked.Count);
        // Nothing is left in the folder when the read fails.
        Assert.Empty(Directory.GetFiles(folder));
    }

    // ---- 52. Preserve and check linked files ----

    [Fact]
    public async Task Job52_after_the_sync_names_where_the_copy_goes_it_is_sent_there_and_the_artifact_is_kept_until_its_link_stops_answering()
    {
        // The handler captures this flag; setting it later turns the file the link hands out into
        // an HTML page.
        var page = false;
        // PUTs are answered Created; every other request gets the JPEG or, once page is true, a
        // page.
        var answers = new Answers(r => r.Method == HttpMethod.Put
            ? new HttpResponseMessage(HttpStatusCode.Created)
            : page ? Bytes("<html></html>"u8.ToArray(), "text/html") : Bytes(Jpeg));
        using var check = new PublicReadCheck(answers);
        // The writer shares the handler, so its PUT lands in the same Asked list after the check's
        // GET.
        using var writer = new PreservationWriter(answers);
        var read = await check.CheckAsync(BoatLink, Directory.CreateTempSubdirectory().FullName);
        var sailing = Row("Sailing");
        var item = Guid.NewGuid();
        // The artifact is linked without a title, and gathered but not yet preserved.
        var life = ChangeLife(LifeRows.Empty with { Threads = [sailing] }, "link-file", new LegacyEdit(Thread: sailing.Id,
            New: item, Kind: FileSources.KindOf(read.ContentType), Url: read.Link!.Source, Linked: read.Linked(Now))).Rows;
        // Exactly one gathered artifact is linked and lacks a preserved copy.
        Assert.Equal(1, life.Gathered.Count(a => a.IsLinked && !a.Preserved));

        // KeepPreserving: the outcome of the sync names where the copy goes; the copy already read goes there.
        var target = new LegacyPreserveTarget(item, "https://archive.example/put/1",
            new Dictionary<string, string> { ["Content-Type"] = "image/jpeg", ["x-ms-blob-type"] = "BlockBlob" },
            "copies/boat", read.Sha256!, Now.AddHours(1));
        // The target expires an hour after Now, so it is still open; the kept file from the read
        // is what gets sent.
        var (ok, said) = await writer.WriteAsync(target, new Uri("https://pelnevik.example"), read.Kept!, Now);
        Assert.Equal((true, PreservationWriter.Written), (ok, said));
        // The PUT is the last request made.
        var put = answers.Asked[^1];
        Assert.Equal((HttpMethod.Put, "https://archive.example/put/1"), (put.Method, put.RequestUri!.AbsoluteUri));
        // The target's Content-Type goes on the body, while its other header goes on the request
        // itself.
        Assert.Equal("image/jpeg", put.Content!.Headers.ContentType!.MediaType);
        Assert.Equal("BlockBlob", Assert.Single(put.Headers.GetValues("x-ms-blob-type")));
        // Sent holds the body of each request, here the bytes of the kept copy.
        Assert.Equal(Jpeg, answers.Sent[^1]);
        // The local copy is removed once it has been sent.
        PublicReadCheck.TryDelete(read.Kept!);
        Assert.False(File.Exists(read.Kept));

        // file-preserved records the key where the copy now lives, after which nothing linked is
        // left unpreserved.
        life = ChangeLife(life, "file-preserved", new LegacyEdit(Item: item, Detail: target.Key)).Rows;
        Assert.Equal(0, life.Gathered.Count(a => a.IsLinked && !a.Preserved));

        // CheckLinksAgain: the link now hands a stranger a page, so sharing was turned off; the copy is kept.
        page = true;
        // AskAsync looks at the stored Url again and returns a health value.
        var answer = await check.AskAsync(Assert.Single(life.Gathered).Url!);
        Assert.Equal(ArtifactHealth.PermissionIssue, answer);
        // The answer is carried in Detail, and the artifact's Health takes it.
        life = ChangeLife(life, "file-source", new LegacyEdit(Detail: answer, Item: item)).Rows;
        Assert.Equal(ArtifactHealth.PermissionIssue, Assert.Single(life.Gathered).Health);
    }

    /// <summary>
    /// Expected request counts: none for an expired target or one without https, one otherwise; 204
    /// and 409 both count as done, with 409 reported as already kept, and 500 as refused.
    /// </summary>
    [Theory]
    [InlineData(-1, "https://archive.example/put/1", 201, false, PreservationWriter.Expired, 0)]
    [InlineData(1, "http://archive.example/put/1", 201, false, PreservationWriter.Refused, 0)]
    [InlineData(1, "https://archive.example/put/1", 204, true, PreservationWriter.Written, 1)]
    [InlineData(1, "https://archive.example/put/1", 409, true, PreservationWriter.WasKept, 1)]
    [InlineData(1, "https://archive.example/put/1", 500, false, PreservationWriter.Refused, 1)]
    public async Task Job52_a_copy_goes_only_to_a_secure_place_still_open_and_one_already_held_counts_as_kept(
        int hours, string url, int status, bool ok, string said, int asked)
    {
        // Every request, whatever it is, gets the row's status.
        var answers = new Answers(_ => new HttpResponseMessage((HttpStatusCode)status));
        using var writer = new PreservationWriter(answers);
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, Jpeg);
        // No headers and an empty hash, so only the address, the expiry and the reply decide the
        // outcome.
        var target = new LegacyPreserveTarget(Guid.NewGuid(), url, new Dictionary<string, string>(), "k", "", Now.AddHours(hours));

        // hours of -1 makes the target expire before Now.
        Assert.Equal((ok, said), await writer.WriteAsync(target, new Uri("https://pelnevik.example"), path, Now));
        Assert.Equal(asked, answers.Asked.Count);
    }

    /// <summary>
    /// Maps what a stranger is handed to a health value: a file is available, a page or a 403 means
    /// permission, a 404 missing, and a 503 gives null, telling no answer apart from either.
    /// </summary>
    [Theory]
    [InlineData(200, "application/octet-stream", "available")]
    [InlineData(200, "text/html", "permission")]
    [InlineData(403, null, "permission")]
    [InlineData(404, null, "missing")]
    [InlineData(503, null, null)]
    public async Task Job52_looking_at_a_link_again_tells_a_refusal_from_a_gone_file_from_no_answer(
        int status, string? type, string? answer)
    {
        // Rows with no type get a bare status; the others get the file bytes labelled with that
        // type.
        var answers = new Answers(_ => type is null ? new HttpResponseMessage((HttpStatusCode)status) : Bytes(Jpeg, type));
        using var check = new PublicReadCheck(answers);

        // One request per check, for a range starting at byte 0.
        Assert.Equal(answer, await check.AskAsync(BoatLink));
        // Only the first bytes are asked for.
        Assert.Equal(0, Assert.Single(answers.Asked).Headers.Range!.Ranges.Single().From);
    }

    // ---- 53. Read PC folders and Outlook ----

    [Fact]
    public void Job53_a_folder_is_read_into_the_store_and_what_leaves_it_takes_its_choices_and_captions_along()
    {
        // A folder with a photo, a text file and a file of an unread type, to show what indexing
        // keeps and what leaving the folder removes.
        var store = new LocalStore(LegacyTests.FreshStore());
        var dir = Directory.CreateTempSubdirectory().FullName;
        var boat = Path.Combine(dir, "boat.png");
        // The .png file holds the JPEG bytes; it is listed by its name.
        File.WriteAllBytes(boat, Jpeg);
        File.WriteAllText(Path.Combine(dir, "letter.txt"), "Dear Tom");
        File.WriteAllText(Path.Combine(dir, "notes.xyz"), "not kept");

        // ReadOffer, then ReadSourceAsync.
        var source = store.AddSource("folder", "Boat", dir);
        // The same folder with its path in upper case gives back the existing source instead of
        // adding a second.
        Assert.Equal(source.Id, store.AddSource("folder", "Boat", dir.ToUpperInvariant()).Id);
        // ReplaceItems swaps in this source's whole list, so running it again after a deletion
        // drops what is gone.
        store.ReplaceItems(source.Id, FileIndexer.Index(source.Id, source.Path, null, CancellationToken.None));
        // The .xyz file is not indexed.
        Assert.Equal(["boat.png", "letter.txt"], store.Items().Select(f => f.Name).Order());
        var read = Assert.Single(store.Sources());
        Assert.Equal(2, read.Files);
        Assert.NotNull(read.ScannedAt);

        // The photo is chosen and captioned on the light table, then leaves the folder, which is read again.
        store.Choose(new Dictionary<string, string?> { [boat] = "kept" });
        // A caption is kept for the same path that was chosen.
        store.Caption(new Dictionary<string, CaptionKept?> { [boat] = new("Tom at the helm", CaptionOrigins.Photo) });
        // Removing the photo from disk is what the next read notices.
        File.Delete(boat);
        // After reindexing, the choice and caption tied to the missing path go with it.
        store.ReplaceItems(source.Id, FileIndexer.Index(source.Id, source.Path, null, CancellationToken.None));
        Assert.Equal("letter.txt", Assert.Single(store.Items()).Name);
        Assert.Empty(store.Choices());
        Assert.Empty(store.Captions());

        // StopReading.
        store.RemoveSource(source.Id);
        // Removing a source also removes its items.
        Assert.Empty(store.Items());
        Assert.Empty(store.Sources());
    }

    /// <summary>
    /// One inbox message as JSON with a sender and received time; the $$$ raw string treats single
    /// and double braces as text, so only {{{ }}} interpolates.
    /// </summary>
    static string From(string address, string name, string at) =>
        $$$"""{"from":{"emailAddress":{"address":"{{{address}}}","name":"{{{name}}}"}},"receivedDateTime":"{{{at}}}"}""";

    /// <summary>
    /// One sent message with a single recipient, an optional cc list, and a sent time.
    /// </summary>
    static string To(string address, string at, string cc = "") =>
        $$$"""{"toRecipients":[{"emailAddress":{"address":"{{{address}}}","name":""}}],"ccRecipients":[{{{cc}}}],"sentDateTime":"{{{at}}}"}""";

    /// <summary>
    /// Answers by address: the profile when the URL has /me?, inbox messages, sent messages, and
    /// anything else as calendar events.
    /// </summary>
    static HttpResponseMessage Graph(HttpRequestMessage r)
    {
        var url = r.RequestUri!.AbsoluteUri;
        // The profile lists the user's own addresses; a sender using one of them is the user, not
        // another person.
        if (url.Contains("/me?")) return Json("""{"mail":"ann@example.org","userPrincipalName":"ann@corp.example","otherMails":["ann.h@example.org"]}""");
        // Nine received messages: three from one sender, one with the address in different case;
        // two from a no-reply address; two from the user's other address; one from a sender who
        // wrote once; and one very old message.
        if (url.Contains("inbox"))
            return Json("{\"value\":[" + string.Join(",",
                From("Tom@Example.org", "Tom Hale", "2025-03-01T10:00:00Z"), From("tom@example.org", "Tom Hale", "2025-03-02T10:00:00Z"),
                From("tom@example.org", "Tom Hale", "2025-03-03T10:00:00Z"), From("noreply@shop.example", "Shop", "2025-03-04T10:00:00Z"),
                From("noreply@shop.example", "Shop", "2025-03-05T10:00:00Z"), From("ann.h@example.org", "Ann", "2025-03-06T10:00:00Z"),
                From("ann.h@example.org", "Ann", "2025-03-07T10:00:00Z"), From("sue@example.org", "Sue", "2025-03-08T10:00:00Z"),
                From("old@example.org", "Old", "2001-01-01T10:00:00Z")) + "]}");
        // Four sent messages: three to the same person as above and one to the user's other
        // address.
        if (url.Contains("sentitems"))
            return Json("{\"value\":[" + string.Join(",",
                To("tom@example.org", "2025-04-01T10:00:00Z"), To("tom@example.org", "2025-04-02T10:00:00Z"),
                To("tom@example.org", "2025-04-03T10:00:00Z"), To("ann.h@example.org", "2025-04-04T10:00:00Z")) + "]}");
        // Three events: an all-day trip over three days, a half-hour meeting that is not all day,
        // and an all-day event that was cancelled.
        return Json("""
            {"value":[
             {"id":"e1","subject":"Rome","isAllDay":true,"isCancelled":false,"type":"singleInstance",
              "start":{"dateTime":"2025-05-02T00:00:00.0000000"},"end":{"dateTime":"2025-05-05T00:00:00.0000000"},"location":{"displayName":"Rome"}},
             {"id":"e2","subject":"Standup","isAllDay":false,"start":{"dateTime":"2025-05-01T09:00:00"},"end":{"dateTime":"2025-05-01T09:30:00"}},
             {"id":"e3","subject":"Lisbon","isAllDay":true,"isCancelled":true,"start":{"dateTime":"2025-04-01T00:00:00"},"end":{"dateTime":"2025-04-03T00:00:00"}}
            ]}
            """);
    }

    /// <summary>
    /// Reads mail and calendar through the Graph-shaped handler with a token function, keeps what
    /// was found in the store, then turns it into suggestions.
    /// </summary>
    [Fact]
    public async Task Job53_outlook_is_read_with_the_microsoft_token_kept_on_this_pc_and_suggests_who_wrote_and_where_you_were()
    {
        var store = new LocalStore(LegacyTests.FreshStore());
        var answers = new Answers(Graph);
        // An Outlook source has no folder path.
        var outlook = store.AddSource(LocalSourceKinds.Microsoft365, "Outlook mail and calendar (Microsoft 365)", "");

        // The token function ignores its argument and always gives the same token, so each request
        // can be checked for it.
        var facts = await OutlookReader.ReadAsync(new HttpClient(answers), _ => Task.FromResult("token"), null, CancellationToken.None, Now);
        store.ReplaceOutlook(outlook.Id, facts);

        // Every request made carries the token as a bearer authorization.
        Assert.All(answers.Asked, r => Assert.Equal(("Bearer", "token"), (r.Headers.Authorization!.Scheme, r.Headers.Authorization.Parameter)));
        var kept = store.Outlook();
        // Tom, in either case, both ways; not the shop, not Ann's other address, not a single letter, not the old one.
        var tom = Assert.Single(kept.People);
        // Three letters each way with the sender, counted as one person whatever the case of the
        // address.
        Assert.Equal(("tom@example.org", "Tom Hale", 3, 3), (tom.Address, tom.Name, tom.WroteToYou, tom.YouWrote));
        // The half-hour meeting and the cancelled event are left out, leaving only the all-day
        // trip.
        Assert.Equal("Rome", Assert.Single(kept.Days).Subject);
        Assert.Equal(7, kept.Letters);
        // The source's file count shows the same seven letters.
        Assert.Equal(7, Assert.Single(store.Sources()).Files);

        // Discovery is given the indexed items, the journey, the user's name, no gazetteer and the
        // kept Outlook facts.
        var (found, summary) = Discover.From(store.Items(), Journey(), "Ann", null, kept);
        // Offer returns whether a suggestion was newly kept; two are, one person and one event.
        Assert.Equal(2, found.Count(store.Offer));
        Assert.Equal(["event", "person"], store.Suggestions().Select(s => s.Kind).Order());
        Assert.Equal("Found in your Outlook: 1 person and 1 possible event. Look through them below.", summary.Said);
    }

    /// <summary>
    /// Statuses 401 and 403 are a refusal; 500 or a request that throws is unreachable, with 0
    /// meaning the throwing case.
    /// </summary>
    [Theory]
    [InlineData(401, typeof(OutlookRefusedException))]
    [InlineData(403, typeof(OutlookRefusedException))]
    [InlineData(500, typeof(OutlookUnreachableException))]
    [InlineData(0, typeof(OutlookUnreachableException))]
    public async Task Job53_outlook_that_refuses_or_cannot_be_reached_says_so_and_keeps_nothing(int status, Type thrown)
    {
        // For status 0 the handler throws as a failed network call would.
        var answers = new Answers(_ => status == 0
            ? throw new HttpRequestException("no network")
            : new HttpResponseMessage((HttpStatusCode)status));

        // ThrowsAnyAsync accepts any exception, and IsType below then checks the exact type.
        var e = await Assert.ThrowsAnyAsync<Exception>(() =>
            OutlookReader.ReadAsync(new HttpClient(answers), _ => Task.FromResult("token"), null, CancellationToken.None, Now));

        Assert.IsType(thrown, e);
        // Reading stops at the first failed request.
        Assert.Single(answers.Asked);
    }

    // ---- 54. Review suggestions found on this PC ----

    static IndexedFile Found(string dir, string name, DateTime taken, double? lat = null, double? lon = null, params string[] authors) =>
        new(Path.Combine(dir, name), "pc", "photo", name, Path.GetFileName(dir), 1, taken, taken, lat, lon, authors, null);

    /// <summary>The change AcceptFound makes of a suggestion, with the name as typed and the option as chosen.</summary>
    static (string Kind, LegacyEdit Edit) Accepting(Suggestion s, string? name = null, PositionOption? option = null)
    {
        // Reads the suggestion's payload, which supplies the default name, options, year, world,
        // place, precision and link ends.
        var p = Discover.Read(s);
        // A name passed in, even empty, overrides the payload's; an empty name tests the refusal
        // to keep a place without one.
        name ??= p.Name ?? "";
        // With no option chosen, the first offered one is taken.
        option ??= p.Options?.FirstOrDefault();
        // Each suggestion kind becomes the change kind and edit acceptance makes; any kind not
        // listed becomes a place positioned from photo coordinates when both are present.
        return s.Kind switch
        {
            SuggestionKinds.Person => ("person", new LegacyEdit(Name: name, New: Guid.NewGuid())),
            SuggestionKinds.Event => ("thread", new LegacyEdit(Name: name, New: Guid.NewGuid(), Year: p.Year, Worlds: p.World is { } w ? [w] : null)),
            SuggestionKinds.Position => ("position", new LegacyEdit(Place: p.PlaceId, Position: option is { } o
                ? new LegacyPosition(o.Latitude, o.Longitude, p.Precision ?? LegacyPlaces.Town, LegacyPlaces.ByLookup) : null)),
            SuggestionKinds.Connection => ("connect", new LegacyEdit(Thread: p.From, New: p.To, Kind: p.LinkKind)),
            _ => ("place", new LegacyEdit(Name: name, New: Guid.NewGuid(), Position: p.Latitude is { } lat && p.Longitude is { } lon
                ? new LegacyPosition(lat, lon, p.Precision ?? LegacyPlaces.Area, LegacyPlaces.ByPhoto) : null)),
        };
    }

    /// <summary>
    /// Two photos by the same author produce one person suggestion that, once accepted and decided,
    /// is not offered again.
    /// </summary>
    [Fact]
    public void Job54_a_person_found_in_the_files_joins_the_journey_when_accepted_and_is_not_offered_again()
    {
        var store = new LocalStore(LegacyTests.FreshStore());
        var dir = Path.Combine(Path.GetTempPath(), "Letters");
        // The author is what suggests the person; both files share it.
        var files = new[] { "a.jpg", "b.jpg" }.Select(n => Found(dir, n, new(2019, 5, 1), null, null, "Tom Hale")).ToList();

        var (found, _) = Discover.From(files, Journey(), "Ann", null, null);
        // One offer, for the person.
        Assert.Equal(1, found.Count(store.Offer));
        var open = Assert.Single(store.Suggestions());
        Assert.Equal(SuggestionFrom.Files, SuggestionFrom.Of(open));

        var (kind, edit) = Accepting(open);
        // Apply returns the rows, the updated journey and the outcome; the journey is what later
        // reads see.
        var (rows, journey, done) = Apply(LifeRows.Empty, Journey(), kind, edit);
        Assert.Equal("Tom Hale is in your Journey.", done.Said);
        Assert.Equal("Tom Hale", Assert.Single(rows.People).Name);
        // On the knot and in Find anything at once, not only after a sync.
        Assert.Equal("Tom Hale", Assert.Single(journey.People).Name);
        // Marking it accepted is what keeps it from being offered again.
        store.Decide(open.Id, SuggestionStatus.Accepted);

        Assert.Empty(store.Suggestions());
        // A new discovery over the same files offers nothing, because the suggestion's key matches
        // the accepted one.
        Assert.Equal(0, Discover.From(files, Journey(), "Ann", null, null).Suggestions.Count(store.Offer));
        Assert.Equal(open.Key, Assert.Single(store.Suggestions(SuggestionStatus.Accepted)).Key);
    }

    /// <summary>
    /// Offers an event, a place and a position from one folder of photos, accepts each, adds a
    /// connection by hand, and shows a declined suggestion staying declined.
    /// </summary>
    [Fact]
    public void Job54_each_kind_found_is_taken_by_the_journey_as_accepted_and_a_declined_one_stays_declined()
    {
        var store = new LocalStore(LegacyTests.FreshStore());
        var dir = Path.Combine(Path.GetTempPath(), "Venice trip");
        // Ten photos on two days at one spot, in one folder: an event, and a place.
        var files = Enumerable.Range(0, 10)
            .Select(i => Found(dir, $"v{i}.jpg", new DateTime(2019, 5, 1 + i / 5, 10, i, 0), 45.4371, 12.3326)).ToList();
        // A place in the journey with no position, which the gazetteer can place, and so draws a
        // position suggestion.
        var madison = new LegacyEntity(Guid.NewGuid(), "place", "Madison, Wisconsin", "", null);
        var (found, _) = Discover.From(files, Journey(places: [madison]), "Ann", Gazetteer.Load(), null);
        // The count returned is not needed; only the offers made matter.
        found.Count(store.Offer);
        // Keyed by kind, so a second suggestion of the same kind would throw here.
        var open = store.Suggestions().ToDictionary(s => s.Kind);
        Assert.Equal(["event", "place", "position"], open.Keys.Order());

        var sailing = Row("Sailing");
        var letters = Row("Letters");
        // The place is added to the rows first, so the position suggestion has a row to set.
        var life = ChangeLife(LifeRows.Empty with { Threads = [sailing, letters] }, "place",
            new LegacyEdit(New: madison.Id, Name: madison.Name)).Rows;

        // A place photographed often needs a name typed before it can be kept.
        var (placeKind, unnamed) = Accepting(open["place"], name: "");
        // An empty name for the place is refused with a question.
        var unkept = ChangeLife(life, placeKind, unnamed);
        Assert.Equal((false, "Where was it?"), (unkept.Ok, unkept.Said));
        var (_, named) = Accepting(open["place"], name: "San Marco");
        life = ChangeLife(life, placeKind, named).Rows;
        var marco = life.Places.Single(p => p.Name == "San Marco");
        // Accepting falls back to Area precision only when the payload has none, so the Point here
        // came from the payload itself.
        Assert.Equal((LegacyPlaces.Point, LegacyPlaces.ByPhoto), (marco.Precision, marco.PlacedBy));

        var (eventKind, trip) = Accepting(open["event"]);
        // The event becomes a thread, and the message names where it was put.
        var thread = ChangeLife(life, eventKind, trip);
        Assert.EndsWith("is a thread in Events.", thread.Said);
        life = thread.Rows;

        var (positionKind, where) = Accepting(open["position"]);
        life = ChangeLife(life, positionKind, where).Rows;
        // The place gets its position from the lookup.
        Assert.Equal(LegacyPlaces.ByLookup, life.Places.Single(p => p.Id == madison.Id).PlacedBy);

        // A connection payload built by hand naming both threads and the kind of link.
        var connection = new Suggestion(Guid.NewGuid(), "connection:x", SuggestionKinds.Connection, "Sailing and Letters", "",
            $$"""{"from":"{{sailing.Id}}","to":"{{letters.Id}}","linkKind":"influenced"}""");
        var (connectKind, tie) = Accepting(connection);
        Assert.Equal("Sailing and Letters are connected.", ChangeLife(life, connectKind, tie).Said);

        // DeclineFound.
        store.Decide(open["event"].Id, SuggestionStatus.Declined);
        // Declining has the same effect as accepting on later offers: nothing comes back.
        Assert.Equal(0, Discover.From(files, Journey(places: [madison]), "Ann", Gazetteer.Load(), null).Suggestions.Count(store.Offer));
        // The declined suggestion keeps the key it was offered with.
        Assert.Equal(open["event"].Key, Assert.Single(store.Suggestions(SuggestionStatus.Declined)).Key);
    }

    // ---- 55–58. Photos ----

    /// <summary>An eye that sees a grid made from the file's own bytes.</summary>
    sealed class BytesEye : IPictureEye
    {
        /// <summary>
        /// Builds a 2 by 2 grid of 12 values from the file's bytes, repeating short files, so files
        /// with the same bytes give the same grid and fold together.
        /// </summary>
        public PixelGrid See(string path)
        {
            // Throws if the file is not there.
            var b = File.ReadAllBytes(path);
            // i % b.Length wraps the index; with three bytes [1, 2, 3] the grid reads 1, 2, 3 four
            // times.
            return new PixelGrid(2, 2, [.. Enumerable.Range(0, 12).Select(i => b[i % b.Length])]);
        }
    }

    /// <summary>
    /// The length is read from disk, so rewriting a file changes the IndexedFile built from it.
    /// </summary>
    static IndexedFile Photo(string path, DateTime taken) =>
        new(path, "pc", "photo", Path.GetFileName(path), "Pictures", new FileInfo(path).Length, taken, taken, null, null, [], null);

    /// <summary>
    /// Two slots: the first shows 1.jpg with 1b.jpg folded under it, the second shows 2.jpg alone;
    /// the trailing 3 is the number of photos in all.
    /// </summary>
    static Moment TwoSlots(out MomentPhoto first, out MomentPhoto second)
    {
        // Files with no time and length 1, which is enough for choices and captions.
        IndexedFile F(string p) => new(p, "pc", "photo", p, "Pictures", 1, default, null, null, null, [], null);
        PhotoLook L(string p) => new(p, 1, default, p, null);
        first = new MomentPhoto(F("/p/1.jpg"), L("/p/1.jpg"), [F("/p/1b.jpg")], null);
        second = new MomentPhoto(F("/p/2.jpg"), L("/p/2.jpg"), [], null);
        return new Moment("k", "A day", null, null, null, [first, second], 3);
    }

    /// <summary>Three photos of one morning, two of them the same picture.</summary>
    static List<IndexedFile> Morning(out string dir)
    {
        // Each call gets its own temporary folder, returned through dir.
        dir = Directory.CreateTempSubdirectory().FullName;
        var taken = new DateTime(2021, 5, 1, 10, 0, 0);
        // A lambda cannot capture an out parameter, so the folder is copied into a local first.
        var at = dir;
        return new[] { "a.jpg", "copy-of-a.jpg", "b.jpg" }.Select((n, i) =>
        {
            // a.jpg and copy-of-a.jpg share the same three bytes; b.jpg differs.
            File.WriteAllBytes(Path.Combine(at, n), n == "b.jpg" ? [9, 8, 7] : [1, 2, 3]);
            // Taken one minute apart from the same start, so all three fall into one moment.
            return Photo(Path.Combine(at, n), taken.AddMinutes(i));
        }).ToList();
    }

    /// <summary>
    /// Keeping a whole moment writes a choice for each photo shown; skipping it also writes one for
    /// each repeat.
    /// </summary>
    [Fact]
    public void Job55_keeping_a_moment_keeps_each_photo_shown_and_skipping_it_skips_the_repeats_too()
    {
        var store = new LocalStore(LegacyTests.FreshStore());
        var files = Morning(out _);
        // Only files without a current look are looked at, and each look is saved before moments
        // are built.
        store.SaveLooks(Looking.Needed(files, store.Looks()).Select(f => Looking.Eyes(f, new BytesEye())!));
        // The three photos form one moment, with the copy folded under the first.
        var moment = Assert.Single(Moments.From(files, store.Looks(), Gazetteer.Load()));

        store.Choose(PhotoChoices.KeepAll(moment).ToDictionary(x => x.Key, x => (string?)x.Value));
        // Tally gives kept, skipped and open slots: two kept, none open.
        Assert.Equal((2, 0, 0), PhotoChoices.Tally(moment, store.Choices()));
        // Two choices, for the two photos shown; the repeat has none.
        Assert.Equal(2, store.Choices().Count);

        store.Choose(PhotoChoices.SkipAll(moment).ToDictionary(x => x.Key, x => (string?)x.Value));
        Assert.Equal((0, 2, 0), PhotoChoices.Tally(moment, store.Choices()));
        // Skipping writes all three paths, repeat included.
        Assert.Equal(["skipped", "skipped", "skipped"], store.Choices().Values);
    }

    [Fact]
    public void Job55_photos_fall_into_moments_each_is_looked_at_once_and_again_when_changed_and_the_same_picture_folds_into_one()
    {
        // A moment ends at a long gap in time, or in distance.
        var day = new DateTime(2019, 7, 1, 9, 0, 0);
        // a and b share a place three hours apart; c is close in time but far away; d is at c's
        // place ten hours later.
        var apart = new[]
        {
            Found("/p", "a.jpg", day, 51.5, -0.1),
            Found("/p", "b.jpg", day.AddHours(3), 51.5, -0.1),
            Found("/p", "c.jpg", day.AddHours(5), 48.86, 2.35),   // close in time, far away
            Found("/p", "d.jpg", day.AddHours(15), 48.86, 2.35),  // same place, a long gap
        };
        // Moments of 2, 1 and 1: a with b, then c, then d; no looks are given, so nothing folds.
        Assert.Equal([1, 1, 2], Moments.From(apart, new Dictionary<string, PhotoLook>(), Gazetteer.Load()).Select(m => m.Count).Order());

        var store = new LocalStore(LegacyTests.FreshStore());
        var files = Morning(out var dir);
        var needed = Looking.Needed(files, store.Looks());
        // All three are new, so each needs a look.
        Assert.Equal(3, needed.Count);
        store.SaveLooks(needed.Select(f => Looking.Eyes(f, new BytesEye())!));
        // Once saved, none need one again.
        Assert.Empty(Looking.Needed(files, store.Looks()));
        var moment = Assert.Single(Moments.From(files, store.Looks(), Gazetteer.Load()));
        Assert.Equal(2, moment.Photos.Count);
        // Two photos shown, one folded, because the copy's grid matches the original's.
        Assert.Equal(1, moment.Folded);
        // A path with no file behind it gives no look.
        Assert.Null(Looking.Eyes(files[2] with { Path = Path.Combine(dir, "gone.jpg") }, new BytesEye()));

        // The copy now holds four bytes and no longer matches the original.
        File.WriteAllBytes(Path.Combine(dir, "copy-of-a.jpg"), [1, 2, 3, 4]);
        // Rebuilt from disk, so the changed file has a new length.
        var now = files.Select(f => Photo(f.Path, f.Taken!.Value)).ToList();

        // Only the rewritten file needs looking at again.
        Assert.Equal("copy-of-a.jpg", Assert.Single(Looking.Needed(now, store.Looks())).Name);
        // The stale look is not used, so the copy stands as a photo of its own and nothing folds.
        Assert.Equal(0, Assert.Single(Moments.From(now, store.Looks(), Gazetteer.Load())).Folded);
    }

    /// <summary>
    /// Toggling the first slot keeps then skips it; undoing puts back each path's earlier value,
    /// and keeping the folded repeat keeps the slot.
    /// </summary>
    [Fact]
    public void Job56_a_toggle_on_the_table_keeps_then_skips_a_slot_whole_undo_puts_back_what_had_no_choice_and_a_repeat_kept_keeps_its_slot()
    {
        // Only the first slot is toggled; the second is chosen near the end.
        var moment = TwoSlots(out var first, out var second);
        var store = new LocalStore(LegacyTests.FreshStore());

        // TogglePhoto, as Change keeps what each path held before for Undo.
        IReadOnlyDictionary<string, string?> Toggle()
        {
            // Read before the change, so the previous value of each path can be recorded.
            var choices = store.Choices();
            // A kept slot is skipped; any other state, none included, is kept.
            var changes = PhotoChoices.SlotState(first, choices) == "kept" ? PhotoChoices.Skip(first) : PhotoChoices.Keep(first);
            // Each changed path maps to its earlier choice or null, with paths matched regardless
            // of case.
            var before = changes.Keys.ToDictionary(p => p, p => (string?)choices.GetValueOrDefault(p), StringComparer.OrdinalIgnoreCase);
            // The change is made only after the before-values are taken.
            store.Choose(changes.ToDictionary(x => x.Key, x => (string?)x.Value));
            return before;
        }

        // First toggle keeps the slot, writing only the shown path.
        var firstBefore = Toggle();
        Assert.Equal("kept", PhotoChoices.SlotState(first, store.Choices()));
        // Second toggle skips it, which writes the repeat as well, as the two keys show.
        var secondBefore = Toggle();
        Assert.Equal("skipped", PhotoChoices.SlotState(first, store.Choices()));
        Assert.Equal(["/p/1.jpg", "/p/1b.jpg"], store.Choices().Keys.Order());

        // Undo of the skip: the shown path returns to kept and the repeat's null clears it,
        // leaving one choice.
        store.Choose(secondBefore);
        Assert.Equal(("kept", 1), (PhotoChoices.SlotState(first, store.Choices()), store.Choices().Count));
        // Undo of the keep clears the last choice, so the first slot is open again.
        store.Choose(firstBefore);
        Assert.Empty(store.Choices());
        Assert.Equal(0, PhotoChoices.FirstOpen(moment, store.Choices()));

        // A skipped slot is done and the next one is open; keeping a repeat of it keeps the slot.
        store.Choose(PhotoChoices.Skip(first).ToDictionary(x => x.Key, x => (string?)x.Value));
        // One slot skipped, one still open, none kept.
        Assert.Equal((0, 1, 1), PhotoChoices.Tally(moment, store.Choices()));
        // FirstOpen gives the index of the first slot with no choice: the second slot.
        Assert.Equal(1, PhotoChoices.FirstOpen(moment, store.Choices()));
        // The repeat is named in upper case; the path still matches and the skipped slot becomes
        // kept.
        store.Choose(new Dictionary<string, string?> { ["/P/1B.JPG"] = "kept" });
        Assert.Equal("kept", PhotoChoices.SlotState(first, store.Choices()));
        store.Choose(PhotoChoices.Keep(second).ToDictionary(x => x.Key, x => (string?)x.Value));
        Assert.Equal((2, 0, 0), PhotoChoices.Tally(moment, store.Choices()));
        // -1 when no slot is open.
        Assert.Equal(-1, PhotoChoices.FirstOpen(moment, store.Choices()));
    }

    /// <summary>
    /// A moment caption shows under each photo without its own words; words the same as the
    /// moment's are not counted as the photo's own, and an empty moment caption removes it
    /// everywhere.
    /// </summary>
    [Fact]
    public void Job57_a_moment_caption_stands_under_every_photo_but_one_with_its_own_words_which_can_be_taken_back()
    {
        var moment = TwoSlots(out var first, out var second);
        var store = new LocalStore(LegacyTests.FreshStore());
        // Computes the moment's caption from what is stored now, each time it is called.
        string? MomentSays() => Captions.MomentCaption(moment, store.Captions());
        // What a photo shows, given stored captions, the moment's caption and no other context.
        CaptionShown Shown(MomentPhoto p) => Captions.Of(p.File, store.Captions(), MomentSays(), CaptionContext.None);

        // KeepMomentCaption.
        store.Caption(Captions.GiveMoment(moment, " Summer at the lake ", store.Captions()));
        Assert.Equal("Summer at the lake", MomentSays());
        Assert.Equal(3, store.Captions().Count);
        // KeepCaption on the first photo.
        store.Caption(Captions.GivePhoto(first.Path, "Tom at the helm", MomentSays()));
        Assert.Equal(("Tom at the helm", CaptionSource.Yours), (Shown(first).Text, Shown(first).Source));

        // The moment's caption changed: the photo with its own words keeps them.
        store.Caption(Captions.GiveMoment(moment, "Summer 1988", store.Captions()));
        Assert.Equal(CaptionSource.Yours, Shown(first).Source);
        Assert.Equal(("Summer 1988", CaptionSource.Moment), (Shown(second).Text, Shown(second).Source));

        // Writing the moment's very words is not writing one's own; TakeCaptionBack gives the moment's back.
        store.Caption(Captions.GivePhoto(second.Path, "Summer 1988", MomentSays()));
        Assert.Equal(CaptionOrigins.Moment, store.Captions()[second.Path].Origin);
        // Empty words take the photo's own caption back, and it shows the moment's again.
        store.Caption(Captions.GivePhoto(first.Path, "", MomentSays()));
        Assert.Equal(("Summer 1988", CaptionSource.Moment), (Shown(first).Text, Shown(first).Source));

        // An empty moment caption takes it off every photo.
        store.Caption(Captions.GiveMoment(moment, "", store.Captions()));
        Assert.Empty(store.Captions());
        // With nothing stored the photo falls back to a drafted caption.
        Assert.Equal(CaptionSource.Drafted, Shown(first).Source);
    }

    /// <summary>
    /// Voice-note words stand above the photo's embedded title as a draft until words are kept for
    /// the photo, and forgetting the note brings the title back.
    /// </summary>
    [Fact]
    public void Job58_the_words_of_a_voice_note_draft_the_caption_above_the_photos_own_until_words_are_kept_or_it_is_forgotten()
    {
        var store = new LocalStore(LegacyTests.FreshStore());
        var path = "/p/1.jpg";
        // The last field is the title carried in the photo itself, shown before any note is made.
        var file = new IndexedFile(path, "pc", "photo", "1.jpg", "Pictures", 1, default, null, null, null, [], "IMG title");
        // The latest words among this photo's recordings are passed in; a photo with none passes
        // an empty list.
        CaptionShown Shown() => Captions.Of(file, store.Captions(), "Summer", CaptionContext.None,
            Spoken.LatestWords(store.Recordings().GetValueOrDefault(path, [])));

        // FinishRecording, then WriteDownAsync.
        var wav = Path.Combine(store.RecordingsFolder, "r1.wav");
        // The recording's id is its file name without extension, and it has no words yet.
        store.AddRecording(new Recording(Path.GetFileNameWithoutExtension(wav), path, wav, 4.2, null, Now));
        // A note with no words yet changes nothing; the embedded title still shows.
        Assert.Equal(CaptionSource.InThePhoto, Shown().Source);
        // Tidy collapses the spaces, capitalises the first word and ends with a full stop.
        store.SetRecordingWords("r1", Spoken.Tidy("we sailed   to the island"));
        Assert.Equal(("We sailed to the island.", CaptionSource.Spoken), (Shown().Text, Shown().Source));
        // A later note with no words in it leaves the draft to the last words said.
        store.AddRecording(new Recording("r2", path, wav, 125, null, Now.AddMinutes(1)));
        // Whitespace alone tidies to no words, so the earlier words remain the latest.
        store.SetRecordingWords("r2", Spoken.Tidy("   "));
        Assert.Equal("We sailed to the island.", Shown().Text);
        // 125 seconds are said as 2 minutes 5 seconds.
        Assert.EndsWith("2 minutes 5 seconds.", Spoken.Said(store.Recordings()[path].Single(r => r.Id == "r2")));

        // ForgetRecording: the draft falls back to the photo's own words.
        store.RemoveRecording("r1");
        // With the note that had words gone, the embedded title is shown again.
        Assert.Equal(CaptionSource.InThePhoto, Shown().Source);

        // Words kept for the photo outrank any voice note after them.
        store.Caption(Captions.GivePhoto(path, "The island", "Summer"));
        // This note already has words and is the newest, yet the kept caption still wins.
        store.AddRecording(new Recording("r3", path, wav, 2, "Another day.", Now.AddMinutes(2)));
        Assert.Equal(("The island", CaptionSource.Yours), (Shown().Text, Shown().Source));
    }
}
