/*
 * Checks that a LocalStore on a new file has no items, saved states, waiting work, suggestions or
 * token, and that a setting written through one store is read by another opened on the same file.
 */
using Pelnevik.Legacy.Local;

namespace Pelnevik.Tests;

/// <summary>What the program's start reads from this PC, as MainViewModel.StartAsync reads it.</summary>
public class StartTests
{
    [Fact]
    public void A_fresh_store_starts_empty_and_signed_out_and_a_token_kept_is_read_after_a_restart()
    {
        var path = LegacyTests.FreshStore();
        var store = new LocalStore(path);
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

        store.SetSetting("token", "tok");
        // A second LocalStore on the same path acts as the program after a restart.
        Assert.Equal("tok", new LocalStore(path).Setting("token"));
    }
}
