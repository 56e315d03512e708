using CommunityToolkit.Mvvm.Input;
using Pelnevik.Domain;
using Pelnevik.Legacy.App.Services;
using Pelnevik.Legacy.Contracts;
using Pelnevik.Legacy.Journey;
using Pelnevik.Legacy.Places;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Pelnevik.Legacy.App.ViewModels;

public sealed partial class MainViewModel
{
    // ---------- the town a hamlet or crossroads stands in ----------

    // Shows the town a charted place is shown at, with the words beside it. Set
    // to nothing when the place is nothing, it has no town, or the gazetteer could
    // not be loaded: it is an answer, never an error.
    private async void LocateTown(LegacyChartJourney j)
    {
        // A place with no branch gets no town either: both fields are cleared together, so the
        // view never shows a town without its words.
        if (j.Branch == null || j.Place is not { } place)
        {
            PlacementTown = null;
            PlacementShownAt = null;
            return;
        }
        try
        {
            // The gazetteer task is shared by every call, so only one load runs; if it faults, the
            // catch clears it so a later call starts a new load.
            Gazetteer towns = await (_townsLoading ??= Task.Run(Gazetteer.Load));
            // The await can finish after the owner has opened another journey or chosen another
            // place; a late answer for the old one must not overwrite the fields, so it is dropped
            // here.
            LegacyChartJourney? now = ChartJourney;
            // Comparing both the id and the place means a changed place on the same journey also
            // drops the stale answer.
            if (now is null || now.Id != j.Id || now.Place != place) return;
            (TownMatch town, bool Ambiguous)? found = towns.Locate(place);
            if (found is null)
            {
                PlacementTown = null;
                PlacementShownAt = null;
                return;
            }
            PlacementTown = found.Value.town.Town;
            // Empty parts are dropped by OfType<string>, so with no default town, or when the lead
            // does not moderate, only the shown-at words and the credit are joined, with single
            // spaces.
            PlacementShownAt = string.Join(" ", new[]
            {
                PlacementWords.ShownAt(found.Value.town.Town.Label, found.Value.Ambiguous),
                found.Value.Ambiguous && LeadModerates
                    ? "Write its state or country below to choose another." : null,
                "Town names: GeoNames.",
            }.OfType<string>());
        }
        catch (Exception)
        {
            // Clearing the cached task lets a failed load be retried instead of the faulted task
            // being awaited again forever.
            _townsLoading = null;        // try again next time a place is chosen
            PlacementTown = null;
            PlacementShownAt = null;
        }
    }

    // "Keep this place": it reads the placement fields, only a lead who moderates
    // may keep them, and the journey is re-read after (the model moves the journey
    // when it moves its place).
    [RelayCommand]
    private void KeepPlacement()
    {
        if (!LeadModerates)
        {
            BuildSaid = "Its Founder or a Steward places it on Explore.";
            return;
        }
        LegacyPlacementInput input = new(NonBlank(PlaceBranch), NonBlank(PlaceBranch2),
            NonBlank(PlaceBranch3), NonBlank(PlacePlace), NonBlank(PlaceFrom), NonBlank(PlaceTo), NonBlank(PlaceType));
        // Nothing is re-read when the change is refused; the typed fields stay as they were.
        if (!ChangeJourney("place-on-explore", new LegacyEdit(Placement: input))) return;
        LegacyChartJourney? j = ChartJourney;
        if (j is null) return;
        // Clearing the marker makes LoadPlacement refill the form from the re-read journey instead
        // of keeping what was typed.
        _placementFor = null;
        LoadPlacement(j);
    }

    // ===== "Suggest a journey" =====

    // The seven worlds, in charter order, each with whether this title's own words
    // point it out. Built once: seven rows.
    public IReadOnlyList<ProposeWorldItem> ProposeWorlds { get; } =
        Worlds.All
            .Select(w => new ProposeWorldItem(w))
            .ToList();

    public bool IsProposePage => ChartsShow == ProposeMode && IsChartsOpen;
    public bool HasProposeFrom => ProposeFrom is not null;
    public string ProposeFromTitle => ProposeFrom?.Title ?? "";
    public string ProposeFromUnder =>
        ProposeFrom is { } s && ExploreMap.Branch(s.Branch) is { } b
            ? ProposeRules.StartedUnder(b.Name, s.Sort == "pattern") : "";
    public string ProposeFromTarget =>
        ProposeFrom is { } t ? MapBranch + t.Branch : "";

    // The words the page says.
    public string ProposeBack => _proposeBackSaid;
    public string ProposeMenu => "Suggest a journey";
    public string ProposeExpedition => "Suggest an Expedition";
    public string ProposeSays =>
        "Your Lantern charts it: it stays for good, and anyone can find it, support " +
        "it, follow it, or take responsibility for it as its Founder. You are not " +
        "signing up for the work, unless you want to.";
    public string ProposeStartedFrom => "Started from Explore: ";
    public string ProposeTitleLabel => "What is the journey into?";
    public string ProposeTitlePlaceholder =>
        ProposeFrom is { } s && s.Sort == "pattern"
            ? ProposeRules.PatternPlaceholder(s.Title)
            : "Green Tomatoes, USS Arizona, The Pleasant family, Battle of Midway…";
    public string ProposeWorldLegend => "Where will people first find it?";
    public string ProposeWorldNote =>
        "Every journey includes all seven Worlds. This is only where it is listed first.";
    public string ProposeAboutLabel => "In a few words, what is it? (optional)";
    public string ProposeAboutPlaceholder =>
        "Heirloom tomatoes picked before they ripen, and the people who grow them.";
    public string ProposeFoundLabel =>
        "I'll take responsibility for it as its Founder: I will begin this journey.";
    public string ProposeSeen =>
        "Everyone can see a charted journey, its name and these words. If it is " +
        "already charted, you are taken to it.";

    public int ProposeTitleMax => ExpeditionTitles.Max;
    public int ProposeAboutMax => ExpeditionTitles.AboutMax;
    public string ProposeChartIt => "Chart it";

    // Opens the page, from a suggestion on Explore or from nothing. A pattern
    // begins a journey of its own, so its title is not copied into the box.
    [RelayCommand]
    private void SuggestJourney(Guid? suggestion)
    {
        CloseMenus();
        LegacySuggestion? from = suggestion is { } id
            ? Charts?.Suggestions?.FirstOrDefault(s => s.Id == id) : null;
        // Back returns to the charts view that was showing only when the owner was on a plain
        // charts page; from a journey, the shared page, or this page itself, back goes to the
        // charts.
        bool fromCharts = Panel == Panel.Charts && ChartsShow != ProposeMode
            && ChartJourney is null && !IsSharedPage;
        _proposeBackMode = fromCharts ? ChartsShow : ChartsMode;
        _proposeBackSaid = fromCharts ? ChartsBack : "Back to the charts";
        OnPropertyChanged(nameof(ProposeBack));
        // The flag marks the fields below as set by the code, not chosen by the owner, so their
        // change handlers do not treat them as the owner's choice.
        _proposeSetting = true;
        ProposeFrom = from;
        ProposeAbout = "";
        ProposeFound = false;
        // A suggestion whose branch is known counts as an owner's choice, so MarkLikely will not
        // replace its world as the title changes.
        _proposeWorldChosen = from is not null && ExploreMap.Branch(from.Branch) is not null;
        ProposeTitle = from is not null && from.Sort != "pattern" ? from.Title : "";
        ProposeWorld = from is not null ? ExploreMap.Branch(from.Branch)?.Kind : null;
        _proposeSetting = false;
        // Run after the title is set, so the likely worlds match the copied title, or none when
        // the box is empty.
        MarkLikely();
        BuildSaid = "";
        ShowCharts(ProposeMode);
    }

    // The heading while the page is open: the title being typed if there is one,
    // never "Untitled". A charted journey is opened at its own name instead.
    private string ProposeHeading
    {
        get
        {
            string t = ExpeditionTitles.Clean(ProposeTitle);
            return t is { Length: > 0 } ? t : "A journey not yet begun";
        }
    }

    // The worlds this title's words point to are marked as it is typed; the first
    // of them is chosen unless the owner has chosen one already.
    private void MarkLikely()
    {
        List<string> keys = [.. ProposeRules.LikelyFor(ProposeTitle).Select(w => w.Key)];
        foreach (ProposeWorldItem w in ProposeWorlds) w.Likely = keys.Contains(w.Key);
        // Marks are always refreshed; only the automatic choice stops once the owner has chosen a
        // world.
        if (_proposeWorldChosen) return;
        _proposeSetting = true;
        // With no likely world this sets ProposeWorld to null, clearing an earlier automatic
        // choice.
        ProposeWorld = keys.FirstOrDefault();
        _proposeSetting = false;
    }

    private void LoadPropose()
    {
        ChartsKicker = "Suggest a journey";
        ChartsHeading = ProposeHeading;
        ChartsLead = "There is more to your story than you currently know.";
    }

    [RelayCommand]
    private void ProposeGoBack() { BuildSaid = ""; ShowCharts(_proposeBackMode); }

    [RelayCommand]
    private void ChartIt()
    {
        LegacyCharts? c = Charts;
        if (c is null) { BuildSaid = LifeArrives; return; }
        // An empty key never matches: a blank title is not taken as an existing journey.
        string key = ExpeditionTitles.Key(ProposeTitle);
        // Titles that clean to the same key are one journey; when several exist, the first charted
        // wins, so the same one is always opened.
        LegacyChartJourney? existing = key.Length == 0 ? null
            : c.Journeys.Where(j => ExpeditionTitles.Key(j.Title) == key)
                        .OrderBy(j => j.ChartedAt).FirstOrDefault();
        // The existing id is reused so the change names that journey; Apply is expected to refuse
        // it, and the refusal then opens it.
        Guid newId = existing?.Id ?? Guid.NewGuid();
        string about = ProposeAbout.Trim();
        LegacyChange change = new(
            Guid.NewGuid(), "chart", DateTimeOffset.UtcNow, newId,
            Edit: new LegacyEdit(Kind: ProposeFound ? "found" : null, Title: ProposeTitle,
                Body: about.Length == 0 ? null : about,
                Detail: ProposeWorld, Suggestion: ProposeFrom?.Id));
        LocalCharts.Done done = LocalCharts.Apply(
            c, LanternLog, change, MyName, change.At, counted: false);
        if (!done.Ok)
        {
            // A journey that already exists is taken to instead.
            if (existing is not null) OpenCharted(existing.Id, done.Said);
            else BuildSaid = done.Said;
            return;
        }
        // Queued only after the local apply succeeds, so a refused change is never sent to sync.
        _store.Queue(change);
        // The lantern log is saved only when Apply returned a new one; an unchanged or null log is
        // not written.
        if (!ReferenceEquals(done.Log, LanternLog) && done.Log is { } log)
        {
            _store.SaveLanternLog(log);
            LanternLog = log;
        }
        Charts = done.Charts;
        _sounds.Choose();
        SyncSoon();
        // The title box is cleared when the page is next opened, not here.
        OpenCharted(newId, Offline
            ? done.Said + " Kept on this PC until the next sync."
            : done.Said);
    }

    private void OpenCharted(Guid id, string said)
    {
        // Back is where the owner began.
        ChartsShow = _proposeBackMode;
        OpenChartJourney(id);
        BuildSaid = said;
    }

    // ===== Publishing: the review before a journey leaves harbor. Every press is
    // a change the Publishing reducer checks before it is kept. =====

    public string PublishHeading => "Prepare it to leave harbor";
    public string PublishSummaryLabel => "What it is into";
    public string PublishSaveSummary => "Save the summary";
    public string PublishModelLegend => "How contributions work here";
    public string PublicationLightsHeading => "Publishing readiness";
    public string PublishBackSaid => PublishingWords.Way("founder");
    public string PublishSaveModel => "Save how contributions work";
    public int PublishSummaryMax => ExpeditionTitles.AboutMax;

    // The contribution models: the charter words for them, over the ids the
    // server holds.
    public IReadOnlyList<Pelnevik.Legacy.Contracts.LegacyChoice> PublishModelChoices { get; } =
        ContributionRules.All.Select(m => new Pelnevik.Legacy.Contracts.LegacyChoice(m, ContributionRules.Name(m))).ToArray();
    public bool PublicationHasLights => PublishLights.Count > 0;
    public bool JourneyShown => !PublishOpen;

    // Only the Founder publishes.
    private bool PublishesIt => Lead?.Role == "founder";

    private void LoadPublishing(LegacyChartJourney j)
    {
        LegacyCareJourney? care = _care?.Journeys.FirstOrDefault(c => c.Id == j.Id);
        bool founder = PublishesIt;
        // Any state other than "charted" shows the publication part.
        PublicationPart = j.State != "charted";
        bool live = j.PublishedAt is not null;
        PublicationHeading = live ? "Published" : "Not published yet";
        // No review view once the journey is published, or while there is no readiness for it;
        // then the page closes below.
        ReadinessView? view = live || care?.Readiness is not { } r
            ? null : JourneyPublishing.Of(j, r);
        bool sees = care?.Sees ?? false;
        PublicationLines = live
            ? [PublishingWords.OpenSince(j.PublishedAt!.Value.ToLocalTime(), j.Publisher),
               PublishingWords.StillBuilt]
            : [PublishingWords.NotYet("What it holds is seen by the people building " +
                "it until its Founder publishes it."),
               .. (sees && !founder
                   ? new[] { "You are one of the people building it, so you see what it " +
                      "holds." } : Array.Empty<string>())];
        PublishLights = view is null ? [] : [.. view.Areas.Select(a =>
            new PublishLight(a.Name, PublishingWords.Light(a), a.Green))];
        PublicationOpensIt = view is not null && founder && care?.Readiness is { } r2
            ? PublishingWords.OpensIt(r2.Threads, r2.ThreadPeople, r2.Artifacts,
                j.State == "active") : null;
        PublicationGo = view is not null && founder
            ? PublishingWords.Go(view.Ready) : null;
        PublicationFounderReviews = view is not null && !founder
            ? "Its Founder reviews it before it is published. Publishing waits " +
              "until every light is green."
            : null;
        // The draft words are pre-filled only when the open journey changes: what
        // has been typed and not kept is the owner's and is never overwritten.
        if (_publishFor != j.Id)
        {
            _publishFor = j.Id;
            _publishTicks.Clear();
            PublishSummaryDraft = j.About ?? "";
            PublishModel = j.ContributionModel;
        }
        if (view is null)
        {
            PublishOpen = false;
            return;
        }
        PublishFounder = founder;
        PublishKicker = Pelnevik.Domain.PublishingWords.Kicker(j.Title);
        PublishLead = Pelnevik.Domain.PublishingWords.Lead(j.Title);
        PublishNotFounder = founder ? null
            : "You are one of the people building it: you see how far it has " +
              "come. Its Founder makes the reviews.";
        PublishAreas = [.. view.Areas.Select(a =>
        {
            // A tick not yet saved is kept while the page is rebuilt; otherwise the box starts as
            // the current review has it.
            List<PublishItemRow> items = [.. a.Items.Select(i => new PublishItemRow(i, founder,
                _publishTicks.TryGetValue(i.Item.Key, out bool t) ? t : i.Confirmed,
                (key, on) => _publishTicks[key] = on))];
            return new PublishAreaItem(a.Key, a.Name, a.Count, a.Green, items,
                items.Any(i => i.CanTick), PublishingWords.SaveReview(a.Name));
        })];
        PublishReadyHeading = view.Ready
            ? "Ready to leave harbor" : "Not ready yet";
        PublishReadySays = view.Ready
            ? "Every review is green. Publishing opens it to the world and is not " +
              "taken back. It does not end the Expedition: people can still " +
              "contribute, light Lanterns and offer to help."
            : PublishingWords.NotReadySays(view.NotYet.Select(a => a.Name).ToList());
        PublishButton = PublishingWords.PublishButton(j.Title);
        // Publishing needs both the founder and every area green.
        PublishCanPublish = founder && view.Ready;
    }

    [RelayCommand]
    private void OpenPublishing()
    {
        LegacyChartJourney? j = ChartJourney;
        if (j is null) return;
        BuildSaid = "";
        PublishOpen = true;
        LoadPublishing(j);
    }

    [RelayCommand]
    private void ClosePublishing() => PublishOpen = false;

    // Handback: a category that is set up goes back to where that is done.
    [RelayCommand]
    private void PublishWay(PublishItemRow? row)
    {
        PublishOpen = false;
        // Only the category item leads anywhere further: it opens the placement form; every other
        // row just closes the review.
        if (row?.Key == "category") PlacementFormOpen = true;
    }

    /// <summary>A governance change queued for this journey, refused on the spot
    /// when this device has no Community Lead's authority or nothing to change.</summary>
    private bool ChangePublishing(string kind, LegacyEdit edit)
    {
        LegacyCare? care = _care;
        LegacyChartJourney? j = ChartJourney;
        if (care is null || j is null) { BuildSaid = LifeArrives; return false; }
        LegacyChange change = new(Guid.NewGuid(), kind, DateTimeOffset.UtcNow,
            Expedition: j.Id, Edit: edit);
        LocalPublishing.Done done = LocalPublishing.Apply(care, change, change.At);
        // The said words are shown even on refusal, so the owner learns why.
        BuildSaid = done.Ok && Offline
            ? done.Said + " Kept on this PC until the next sync." : done.Said;
        if (!done.Ok) return false;
        _store.Queue(change);
        // Care is non-null when Ok is true; the view is refreshed only after the change is queued.
        ShowCare(done.Care!);
        _sounds.Choose();
        SyncSoon();
        return true;
    }

    /// <summary>Publish's own edits change the journey and keep the care view's
    /// copy of it in step.</summary>
    private bool ChangeJourneyAndCare(string kind, LegacyEdit edit)
    {
        LegacyChartJourney? j = ChartJourney;
        if (j is null) return false;
        if (!ChangeJourney(kind, edit)) return false;
        // The care copy is updated locally after the journey change; if this apply fails, the
        // journey change still counts as done and is not rolled back.
        if (_care is { } care &&
            LocalPublishing.Apply(care, new LegacyChange(
                    Guid.NewGuid(), kind, DateTimeOffset.UtcNow, j.Id, Edit: edit),
                DateTimeOffset.UtcNow) is { Ok: true } done)
            ShowCare(done.Care!);
        return true;
    }

    [RelayCommand]
    private void SaveReview(PublishAreaItem? area)
    {
        if (area is null) return;
        if (!PublishesIt) { BuildSaid = "Its Founder reviews it before publishing."; return; }
        // Only items the founder may tick are sent; ticks on blocked items are never part of the
        // review.
        List<string> ticked = [.. area.Items.Where(i => i.CanTick && i.Ticked)
            .Select(i => i.Key)];
        if (!ChangePublishing("review", new LegacyEdit(
                Kind: area.Key, Ticked: ticked)))
            return;
        // Pending ticks for the area are dropped only after the review is kept, so a refused save
        // leaves them as typed.
        foreach (PublishItemRow i in area.Items) _publishTicks.Remove(i.Key);
    }

    [RelayCommand]
    private void SavePublishSummary()
    {
        if (!PublishesIt) { BuildSaid = "Its Founder writes its summary."; return; }
        ChangeJourneyAndCare("summary", new LegacyEdit(Body: PublishSummaryDraft));
    }

    // Opens the journey to the world. Only its Founder publishes, and only once
    // every review is green: there are no overrides.
    [RelayCommand]
    private void Publish()
    {
        if (!PublishesIt) { BuildSaid = "Its Founder publishes it."; return; }
        if (!PublishCanPublish) { BuildSaid = PublishReadySays; return; }
        ChangeJourneyAndCare("publish", new LegacyEdit());
    }
}
