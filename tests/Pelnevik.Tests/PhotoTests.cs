using Pelnevik.Legacy.Local;
using Pelnevik.Legacy.Places;
using Pelnevik.Legacy.Sorting;
using Pelnevik.Legacy.Sources;

namespace Pelnevik.Tests;

public class PhotoTests
{
    /// <summary>An eye that sees a grid made from the file's own bytes.</summary>
    internal sealed class BytesEye : IPictureEye
    {
        public PixelGrid See(string path)
        {
            var b = File.ReadAllBytes(path);
            return new PixelGrid(2, 2, [.. Enumerable.Range(0, 12).Select(i => b[i % b.Length])]);
        }
    }

    internal static IndexedFile Photo(string path, DateTime taken) =>
        new(path, "pc", "photo", Path.GetFileName(path), "Pictures", new FileInfo(path).Length, taken, taken, null, null, [], null);

    [Fact]
    public void Photos_are_looked_at_once_and_the_same_picture_folds_into_one()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var taken = new DateTime(2021, 5, 1, 10, 0, 0);
        var files = new[] { "a.jpg", "copy-of-a.jpg", "b.jpg" }.Select((n, i) =>
        {
            File.WriteAllBytes(Path.Combine(dir, n), n == "b.jpg" ? [9, 8, 7] : [1, 2, 3]);
            return Photo(Path.Combine(dir, n), taken.AddMinutes(i));
        }).ToList();
        var store = new LocalStore(LegacyTests.FreshStore());

        var needed = Looking.Needed(files, store.Looks());
        Assert.Equal(3, needed.Count);
        store.SaveLooks(needed.Select(f => Looking.Eyes(f, new BytesEye())!));
        Assert.Empty(Looking.Needed(files, store.Looks()));

        var moment = Assert.Single(Moments.From(files, store.Looks(), Gazetteer.Load()));
        Assert.Equal(2, moment.Photos.Count);
        Assert.Equal(1, moment.Folded);
        Assert.Null(Looking.Eyes(Photo(Path.Combine(dir, "b.jpg"), taken) with { Path = Path.Combine(dir, "gone.jpg") }, new BytesEye()));
    }

    internal static Moment TwoSlots(out MomentPhoto first, out MomentPhoto second)
    {
        IndexedFile F(string p) => new(p, "pc", "photo", p, "Pictures", 1, default, null, null, null, [], null);
        PhotoLook L(string p) => new(p, 1, default, p, null);
        first = new MomentPhoto(F("/p/1.jpg"), L("/p/1.jpg"), [F("/p/1b.jpg")], null);
        second = new MomentPhoto(F("/p/2.jpg"), L("/p/2.jpg"), [], null);
        return new Moment("k", "A day", null, null, null, [first, second], 3);
    }

    [Fact]
    public void The_light_table_keeps_a_slot_by_one_photo_and_skips_it_whole()
    {
        var moment = TwoSlots(out var first, out var second);
        var store = new LocalStore(LegacyTests.FreshStore());
        Assert.Equal(0, PhotoChoices.FirstOpen(moment, store.Choices()));

        store.Choose(PhotoChoices.Skip(first).ToDictionary(x => x.Key, x => (string?)x.Value));
        Assert.Equal(["/p/1.jpg", "/p/1b.jpg"], store.Choices().Keys.Order());
        Assert.Equal((0, 1, 1), PhotoChoices.Tally(moment, store.Choices()));
        Assert.Equal(1, PhotoChoices.FirstOpen(moment, store.Choices()));

        // Keeping the repeat of a skipped slot keeps the slot.
        store.Choose(new Dictionary<string, string?> { ["/P/1B.JPG"] = "kept" });
        Assert.Equal("kept", PhotoChoices.SlotState(first, store.Choices()));
        store.Choose(PhotoChoices.Keep(second).ToDictionary(x => x.Key, x => (string?)x.Value));
        Assert.Equal((2, 0, 0), PhotoChoices.Tally(moment, store.Choices()));
        Assert.Equal(-1, PhotoChoices.FirstOpen(moment, store.Choices()));
    }

    [Fact]
    public void A_voice_note_is_kept_and_its_latest_words_become_the_caption()
    {
        var store = new LocalStore(LegacyTests.FreshStore());
        var at = new DateTimeOffset(2024, 3, 2, 15, 4, 0, TimeSpan.Zero);
        store.AddRecording(new Recording("r1", "/p/1.jpg", "r1.wav", 2.4, null, at));
        store.AddRecording(new Recording("r2", "/p/1.jpg", "r2.wav", 125, null, at.AddMinutes(1)));
        store.SetRecordingWords("r1", Spoken.Tidy("  this  was rome "));
        store.SetRecordingWords("r2", Spoken.Tidy("   "));

        var kept = store.Recordings()["/p/1.jpg"];
        Assert.Equal("This was rome.", Spoken.LatestWords(kept));
        Assert.EndsWith("2 minutes 5 seconds.", Spoken.Said(kept.Single(r => r.Id == "r2")));
        store.RemoveRecording("r1");
        Assert.Null(Spoken.LatestWords(store.Recordings()["/p/1.jpg"]));
    }
}
