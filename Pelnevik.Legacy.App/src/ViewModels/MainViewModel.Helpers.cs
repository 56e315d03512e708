/*
 * Supplies shared pieces for the main view model: property-name lists, reveal timer intervals,
 * lazily built text lines for two pages, a fixed mail-and-calendar source offer, and converters
 * from contract records to display items. Each reveal timer tick advances the reveal by one step,
 * and the charts header setter rebuilds the breadcrumb trail.
 */
using System.Net.Http;
using System.Security;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelnevik.Domain;
using Pelnevik.Legacy.App.Controls;
using Pelnevik.Legacy.Contracts;

namespace Pelnevik.Legacy.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private static readonly string[] ExploreFlags =
    [
        nameof(IsExploreActivity), nameof(ExploreHere), nameof(BuildHere),
        nameof(IsMapShown), nameof(IsWorldsShown), nameof(IsChartedShown), nameof(IsExpeditionsShown),
    ];

    public static readonly TimeSpan RevealStep = TimeSpan.FromMilliseconds(325);
    public static readonly TimeSpan RevealStepPlain = TimeSpan.FromMilliseconds(125);

    /// <summary>
    /// Built on first access and then reused.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<CharterLine>> CharterLines =
        new(() => Lines(CharterReader.Current));

    private static readonly Lazy<IReadOnlyList<CharterLine>> CostsLines =
        new(() => Lines(CostsPage.Current));

    private static readonly SourceOffer OutlookOffer = new(
        Local.LocalSourceKinds.Microsoft365,
        "Outlook mail and calendar (Microsoft 365)",
        "",
        "Who wrote to you and when, and the days set aside in your calendar: read from Microsoft by this PC, never sent to pelnevik.example.");

    private bool IsChartJourneyOf(LegacyCareJourney c)
    {
        return c.Id == ChartJourney.Id;
    }
    private WorldChoice ToWorldChoice(string key)
    {
        // Uses the name of the matching world in the current journey; otherwise it capitalizes the
        // key, so "forest" becomes "Forest". The key must be non-empty.
        return new(key, Journey?.Worlds.FirstOrDefault(w => w.Key == key)?.Name
                      ?? char.ToUpperInvariant(key[0]) + key[1..]);
    }
    private void OnRevealTick(object? sender, EventArgs e)
    {
        RevealNext();
    }
    private void SetChartsHeader(string kicker,string heading,string lead,MapLink[] crumbs)
    {
        ChartsKicker = kicker;
        ChartsHeading = heading;
        ChartsLead = lead;
        // An empty crumb array keeps the previous trail. Otherwise the trail starts at Explore and
        // puts a "›" before each crumb, so two crumbs give five links.
        if (crumbs.Length == 0) return;
        var trail = new List<MapLink> { new("Explore", null, MapHome) };
        foreach (var c in crumbs) { trail.Add(new("›", null)); trail.Add(c); }
        MapCrumbs = trail;
    }
    internal static MapCard ToMapCard(LegacyChartJourney j,bool showBranch)
    {
        return new(j,showBranch);
    }
    internal static MapSuggestionItem ToMapSuggestion(LegacySuggestion s,bool showBranch)
    {
        return new(s,showBranch);
    }
}
