using Velopack;
using Velopack.Sources;

namespace Pelnevik.Legacy.App.Services;

/// <summary>The app updates itself in the background: the next start uses the new version.
/// Quiet when there is no network or this copy was not installed.</summary>
public static class Updates
{
    // The one place a new version is published; every installed Legacy reads it on start.
    public const string Feed = "https://updates.example/legacy";

    /// <summary>
    /// Looks for a newer version, downloads it, and (if it finds one) returns a line to
    /// show the person.
    ///
    /// Windows never replaces a running program's executable; Velopack applies the downloaded
    /// version through its updater once this app has exited, so the new version is the
    /// one in use the next time Legacy opens.
    ///
    /// Quiet when out of reach: no network, or a copy not installed by Velopack, means null
    /// and a quiet start.
    /// </summary>
    public static async Task<string?> PrepareAsync()
    {
        try
        {
            // Every failure below, network or otherwise, lands in the catch and gives null.
            var manager = new UpdateManager(new SimpleWebSource(Feed));
            // A copy not installed by Velopack has no updater to hand the new version to.
            if (!manager.IsInstalled)
            {
                return null;
            }
            var update = await manager.CheckForUpdatesAsync();
            if (update == null)
            {
                return null;
            }
            await manager.DownloadUpdatesAsync(update);
            // The update is applied only after this process exits, so the running copy keeps going
            // unchanged.
            manager.WaitExitThenApplyUpdates(update.TargetFullRelease, true, false);
            return $"A newer Legacy ({update.TargetFullRelease.Version}) is ready. It is used the next time Legacy opens.";
        }
        catch (Exception)
        {
            return null;
        }
    }
}
