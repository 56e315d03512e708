using Pelnevik.Legacy.Contracts;
using Pelnevik.Legacy.Journey;
using Pelnevik.Legacy.Local;

namespace Pelnevik.Tests;

/// <summary>What the program's start reads from this PC, as MainViewModel.StartAsync reads it.</summary>
public class StartTests
{
    static readonly LegacySettings Settings = new("me@example.org", "Ann", 1950, "", "", "", [], "", false, null, [], [], []);

    static IEnumerable<(LegacyChange, DateTimeOffset)> Waiting(LocalStore store) =>
        store.Waiting().Where(w => w.Problem == null).Select(w => (w.Change, w.CreatedAt));

    [Fact]
    public void A_fresh_store_starts_empty_and_signed_out()
    {
        var store = new LocalStore(LegacyTests.FreshStore());
        Assert.Empty(store.Items());
        Assert.Null(store.LoadJourney());
        Assert.Null(store.LoadCare());
        Assert.Null(store.LoadLife());
        Assert.Null(store.LoadCharts());
        Assert.Null(store.LoadShared());
        Assert.Null(store.LoadSettings());
        Assert.Empty(store.Waiting());
        Assert.Empty(store.Suggestions());
        Assert.Null(store.Setting("token"));
    }

    [Fact]
    public void Kept_settings_come_back_with_the_changes_still_waiting_replayed_over_them()
    {
        var path = LegacyTests.FreshStore();
        var store = new LocalStore(path);
        store.SaveSettings(Settings);
        var at = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero);
        store.Queue(new LegacyChange(Guid.NewGuid(), "identity", at, Edit: new LegacyEdit(Name: " Ann Hale ", Year: 1951)));
        store.Queue(new LegacyChange(Guid.NewGuid(), "circle-invite", at.AddMinutes(1),
            Edit: new LegacyEdit(Detail: "tom@example.org", Kind: "family")));
        store.Queue(new LegacyChange(Guid.NewGuid(), "circle-invite", at.AddMinutes(2),
            Edit: new LegacyEdit(Detail: "ME@example.org")));

        var again = new LocalStore(path);
        var shown = LocalSettings.Rebase(again.LoadSettings()!, Waiting(again));
        Assert.Equal("Ann Hale", shown.Name);
        Assert.Equal(1951, shown.BirthYear);
        Assert.Equal("tom", Assert.Single(shown.Circle).Name);
    }
}
