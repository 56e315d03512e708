using System.Collections.ObjectModel;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelnevik.Domain;
using Pelnevik.Legacy.Canvas;
using Pelnevik.Legacy.Contracts;
using Pelnevik.Legacy.Journey;
using Velopack;

namespace Pelnevik.Legacy.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private void LoadContribute()
    {
        // These names must match the Contribute properties exactly; a property missing here will
        // not refresh in the view.
        foreach (var p in new[] { "ContributePart", "ContributeRefused", "ContributeMay", "ContributeThreads", "ContributeHasThreads", "ContributeNone", "ContributeLabel", "ContributeGive", "ContributeGiveSaid", "ContributeUnderstoodSaid", "ContributeReviewed", "ContributeMine", "ContributeHasMine" })
            OnPropertyChanged(p);
    }

    /// <summary>
    /// Suggests one of your threads as evidence, once you have said you
    /// understand who will see it. Where the lead's role allows it, the
    /// suggestion applies at once.
    /// </summary>
    [RelayCommand]
    private void GiveThread()
    {
        var t = ContributeThread;
        // A choice whose key is not a Guid is treated as no choice at all.
        if (t is null || !Guid.TryParse(t.Key, out var id))
        {
            BuildSaid = "Choose one of your threads.";
            return;
        }

        if (!ContributeUnderstood)
        {
            BuildSaid = "Tick the box to say you understand who will see it.";
            return;
        }

        // Direct decides from the lead's role whether the suggestion is marked to apply at once; a
        // missing lead passes a null role.
        var made = Pelnevik.Domain.JourneyRoles.Direct("thread", Lead?.Role);
        if (ChangeHelp(
            "suggest-evidence",
            new LegacyEdit(id, null, null, null, null, "thread", Title: t.Name, Detail: made ? "at-once" : null)))
        {
            // The choice and the tick are cleared only when the change goes through, so a refused
            // suggestion can be retried as it stands.
            ContributeThread = null;
            ContributeUnderstood = false;
        }
    }

    /// <summary>
    /// Withdraws a thread that was given.
    /// </summary>
    [RelayCommand]
    private void WithdrawThread(LegacyChoice? t)
    {
        if (t is null || !Guid.TryParse(t.Key, out var id))
            return;

        ChangeHelp("withdraw-thread", new LegacyEdit(id, Title: t.Name));
    }

    /// <summary>
    /// What each Expedition kind means, in the order offered.
    /// </summary>
    public IReadOnlyList<ExpeditionKind> ExpeditionKinds
    {
        get;
    } = Pelnevik.Legacy.Canvas.ExpeditionKinds.All;

    /// <summary>
    /// The ways to look, in the order offered.
    /// </summary>
    public IReadOnlyList<WorldChoice> WorldChoices => Constellation.WorldOrder.Select(ToWorldChoice).ToList();

    /// <summary>
    /// The parts of the Journey the walkthrough offers as evidence.
    /// </summary>
    public ObservableCollection<EvidenceChoice> Evidence
    {
        get;
    } = [];

    /// <summary>
    /// True while the walkthrough is showing the evidence step.
    /// </summary>
    private bool CreatePreviewing => CreateStep == CreateStep.Evidence;

    /// <summary>
    /// Whether the Create panel is showing the goal step.
    /// </summary>
    public bool AtGoal => CreateStep == CreateStep.Goal;

    /// <summary>
    /// Whether the Create panel is showing the taxonomy step.
    /// </summary>
    public bool AtTaxonomy => CreateStep == CreateStep.Taxonomy;

    /// <summary>
    /// Whether the Create panel is showing the evidence step.
    /// </summary>
    public bool AtEvidence => CreateStep == CreateStep.Evidence;

    /// <summary>
    /// What the current kind is for, in one line.
    /// </summary>
    public string CreateExample => Pelnevik.Legacy.Canvas.ExpeditionKinds.Of(CreateKind).Example;

    /// <summary>
    /// Opens a new Expedition's walkthrough at the first step.
    /// </summary>
    private void StartCreate()
    {
        CreatePurpose = "";
        CreateTitle = "";
        CreateKind = "custom";
        CreateWorld = "events";
        Evidence.Clear();
        CreateStep = CreateStep.Goal;
        // WorldChoices builds a new list on every read, so the view is told to read it again when
        // the walkthrough opens.
        OnPropertyChanged(nameof(WorldChoices));
    }

    /// <summary>
    /// Moves to the next part of the walkthrough.
    /// </summary>
    [RelayCommand]
    private void CreateNext()
    {
        if (CreateStep == CreateStep.Goal)
        {
            if (string.IsNullOrWhiteSpace(CreatePurpose))
            {
                CreateMessage = "Say what you are trying to understand, in your own words.";
                return;
            }

            // A title the seeker typed is kept; one is drawn from the goal only when the title is
            // blank, so going back and forward does not overwrite an edit.
            if (string.IsNullOrWhiteSpace(CreateTitle))
                CreateTitle = TitleFrom(CreatePurpose);

            CreateStep = CreateStep.Taxonomy;
        }
        else if (CreateStep == CreateStep.Taxonomy)
        {
            if (string.IsNullOrWhiteSpace(CreateTitle))
            {
                CreateMessage = "Give the Expedition a name.";
                return;
            }

            // Evidence is rebuilt on each entry to the evidence step, so a changed goal or title
            // gives a fresh list and clears earlier ticks.
            FindEvidence();
            CreateStep = CreateStep.Evidence;
        }
    }

    /// <summary>
    /// Moves back one step.
    /// </summary>
    [RelayCommand]
    private void CreateBack()
    {
        if (CreateStep == CreateStep.Evidence)
        {
            // Leaving the evidence step drops its highlight unless the seeker has something
            // selected.
            EndPreview();
            CreateStep = CreateStep.Taxonomy;
        }
        else if (CreateStep == CreateStep.Taxonomy)
        {
            CreateStep = CreateStep.Goal;
        }
    }

    /// <summary>
    /// A short descriptive name, drawn from the goal. The seeker may change it.
    /// </summary>
    public static string TitleFrom(string purpose)
    {
        // Only the first line of the goal is used, with trailing question marks, full stops and
        // exclamation marks removed; a 100-character line becomes its first 80 characters with any
        // trailing space trimmed.
        var first = purpose.Trim().Split('\n')[0].Trim().TrimEnd('?', '.', '!').Trim();
        return first.Length <= 80 ? first : first[..80].TrimEnd();
    }

    /// <summary>
    /// Finds what in the seeker's Journey may bear on the question. Offline,
    /// from the Journey they already hold.
    /// </summary>
    private void FindEvidence()
    {
        Evidence.Clear();

        if (Sky is null || Journey is null)
        {
            EvidenceSaid = "Your Journey has not been read yet.";
            return;
        }

        // Each match carries the words it shares with the purpose and title; those words become
        // the "Shares" line shown under the choice.
        foreach (var (star, shared) in EvidenceMatch.Find(Sky, CreatePurpose, CreateTitle))
        {
            // A thread is underwritten by itself; anything else by the
            // threads it runs through.
            var threads = star.Kind == "thread"
                ? new List<Guid> { star.Id }
                : Sky.Lines.Where(l => l.From == star.Id || l.To == star.Id)
                    .Select(l => l.From == star.Id ? l.To : l.From)
                    .Where(id => Sky.Find(id)?.Kind == "thread")
                    .Distinct()
                    .ToList();

            var said = "Shares “" + string.Join("”, “", shared) + "” with what you are asking.";
            var note = star.Kind == "thread"
                ? null
                : threads.Count == 0
                    ? "Not in a thread yet, so it cannot be added."
                    : "Comes through " + Words.List(threads.Select(t => Sky.Find(t)!.Name).ToList()) + ".";

            Evidence.Add(new EvidenceChoice(star, said, threads, note));
        }

        EvidenceSaid = Evidence.Count == 0
            ? "Nothing in your Journey shares words with this yet. Begin it anyway: what you find and record will gather here."
            : "These parts of your Journey may bear on it. Untick anything that does not belong.";

        // Highlighting and the sound happen only when something matched; Selected is cleared so
        // the lit set is what the sky shows.
        if (Evidence.Count > 0)
        {
            Selected = null;
            Lit = Evidence.Select(e => e.Star.Id).ToHashSet();
            _sounds.Found();
        }
    }

    /// <summary>
    /// Drops whatever the walkthrough is highlighting, when what the seeker
    /// asked for does not stay on screen.
    /// </summary>
    private void EndPreview()
    {
        // A lit set stays when the seeker has a selection on screen; only the preview's own
        // highlight is dropped.
        if (Selected is null)
            Lit = null;
    }

    /// <summary>
    /// Begins the Expedition with the ticked evidence, then lets what it
    /// gathers emerge on the sky.
    /// </summary>
    [RelayCommand]
    private async Task BeginExpeditionAsync()
    {
        if (Journey is null || Creating)
            return;

        // Several ticked choices may come through the same thread; Distinct keeps each thread once
        // in the new Expedition. Choices with no threads add nothing.
        var chosen = Evidence.Where(e => e.IsChecked).SelectMany(e => e.Threads).Distinct().ToList();

        // Beginning again with the same title resumes that Expedition rather
        // than opening a second.
        var key = ExpeditionTitles.Key(CreateTitle);
        // Titles are compared by ExpeditionTitles.Key, not as typed, and only Expeditions this
        // Journey founded are matched; any other match gets a fresh id.
        var id = Journey.Expeditions.FirstOrDefault(e => e.Founder && ExpeditionTitles.Key(e.Title) == key)?.Id
                 ?? Guid.NewGuid();

        // Lit is copied before ChangeLife runs, so the stars highlighted during the evidence step
        // still emerge after the change has been applied.
        var lit = Lit?.ToList() ?? new List<Guid>();

        var begun = ChangeLife(new LegacyChange(
            Guid.NewGuid(),
            "expedition",
            DateTimeOffset.UtcNow,
            id,
            Begin: new LegacyNewExpedition(CreateTitle.Trim(), CreatePurpose.Trim(), CreateWorld, chosen)));

        if (!begun.Ok)
        {
            CreateMessage = begun.Said;
            return;
        }

        // Creating is set only after the change succeeds, so a refused change leaves the
        // walkthrough open with its message; the guard above stops a second start while the emerge
        // pause is running.
        Creating = true;
        try
        {
            CreateStep = CreateStep.Done;
            Panel = Panel.None;

            // Which of the chosen threads and lit stars are really here. One
            // removed before this could apply is dropped, not named.
            var found = chosen.Concat(lit).Where(x => Sky?.Find(x) is not null)
                .Distinct().ToList();

            Emerging = found;
            _sounds.Emerge();
            // The pause grows with what emerges: 400 ms plus 350 ms per item, so three found ids
            // hold the view for 1450 ms before Emerging is cleared.
            await Task.Delay(TimeSpan.FromMilliseconds(400 + found.Count * 350));
            Emerging = null;

            Focus(id);
            Status = Offline
                ? begun.Said + " It reaches pelnevik.world at the next sync."
                : begun.Said;
        }
        finally
        {
            Creating = false;
        }
    }

    public bool IsCrossingOpen
    {
        get => Panel == Panel.Crossing;
        // Closing passes Panel.Crossing as the second argument, so that Open can tell which panel
        // is being closed.
        set => Open(value ? Panel.Crossing : Panel.None, Panel.Crossing);
    }

    /// <summary>
    /// Whether the pair's crossing could be read.
    /// </summary>
    public bool CrossingKnown => Crossing is not null;

    public bool CrossingMissing => Crossing is null;

    public string CrossingKicker => "Where two threads cross";

    public string CrossingNotTwo => "Those two threads are not both in your Journey.";

    /// <summary>
    /// The two threads' names, joined by rule.
    /// </summary>
    public string CrossingHeading => Crossing is { } v
        ? CrossingRules.Title(v.A.Name, v.B.Name)
        : "Where two threads cross";

    /// <summary>
    /// Each thread's name on its own.
    /// </summary>
    public string CrossingAName => Crossing?.A.Name ?? "";

    public string CrossingBName => Crossing?.B.Name ?? "";

    /// <summary>
    /// What the link between the two says, as a sentence.
    /// </summary>
    public string CrossingTieSaid => Crossing is { } v ? CrossingRules.TieSaid(v) : "";

    public string CrossingMilestonesHeading => "Milestones where they meet";

    public string CrossingKeptInBoth => "Kept in both";

    public string CrossingNamingHeading => "Where one already names the other";

    public string CrossingSaidHeading => "What you said about it";

    public string CrossingEmptySaid => "Nothing is kept where these two cross yet. The crossing often becomes more important than either thread.";

    public string CrossingTaughtHeading => "What it taught";

    public string CrossingWhoHeading => "Who is in both";

    public string CrossingAsks => Crossing is { } v ? CrossingRules.Asks(v.A.Name, v.B.Name) : "";

    public string CrossingNameIt => "A few words to name it";

    public string CrossingWhenSaid => "When, in your words";

    public string CrossingTellIt => "Tell it";

    public string CrossingKeepInBoth => "Keep it in both";

    public string CrossingHowHeading => "How they cross";

    public string CrossingKindLabel => Crossing is { } v ? CrossingRules.KindLabel(v.A.Name) : "";

    public string CrossingNoteSaid => "In a sentence (optional)";

    public string CrossingSave => "Save";

    public string CrossingAConnections => Crossing is { } v ? CrossingRules.ConnectionsOf(v.A.Name) : "";

    public string CrossingBConnections => Crossing is { } v ? CrossingRules.ConnectionsOf(v.B.Name) : "";

    public int CrossingTitleMax => CrossingRules.TitleMax;

    public int CrossingWhenMax => CrossingRules.WhenMax;

    public int CrossingBodyMax => CrossingRules.BodyMax;

    public int CrossingNoteMax => CrossingRules.NoteMax;

    /// <summary>
    /// The Milestones where the pair meets, one line each.
    /// </summary>
    public IReadOnlyList<string> CrossingMilestones
        => Crossing?.Milestones.Select(m => CrossingRules.Milestone(m.Year, m.Text)).ToList() ?? new();

    public bool CrossingHasMilestones => CrossingMilestones.Count > 0;

    public IReadOnlyList<LegacyGathered> CrossingShared
        => Crossing is { } v ? LifePages.Gathered(v.Shared) : Array.Empty<LegacyGathered>();

    public bool CrossingHasShared => CrossingShared.Count > 0;

    /// <summary>
    /// Where one of the pair's threads already names the other.
    /// </summary>
    public IReadOnlyList<CrossingNamingItem> CrossingNaming
        => Crossing?.Naming.Select(n => new CrossingNamingItem(
            CrossingRules.NamingMeta(n),
            n.Gathered.Title,
            n.Gathered.Body))
            .ToList() ?? new();

    public bool CrossingHasNaming => CrossingNaming.Count > 0;

    /// <summary>
    /// The reflections kept at either thread.
    /// </summary>
    public IReadOnlyList<CrossingSaidItem> CrossingReflections
        => Crossing?.Reflections.Select(r => new CrossingSaidItem(
            CrossingRules.ReflectionMeta(r),
            r.Writing.Text))
            .ToList() ?? new();

    public bool CrossingHasReflections => CrossingReflections.Count > 0;

    public bool CrossingEmpty => Crossing?.Empty ?? false;

    /// <summary>
    /// The lessons kept at the crossing, one line each.
    /// </summary>
    public IReadOnlyList<string> CrossingLessons
        => Crossing?.Lessons.Select(l => l.Text).ToList() ?? new();

    public bool CrossingHasLessons => CrossingLessons.Count > 0;

    /// <summary>
    /// The people in both threads.
    /// </summary>
    public IReadOnlyList<LegacyNamed> CrossingPeople
        => Crossing?.People.Select(p => new LegacyNamed(p.Id, p.Name, p.Relation)).ToList() ?? new();

    public bool CrossingHasPeople => CrossingPeople.Count > 0;

    /// <summary>
    /// The kinds of link a thread may have, each phrased toward the second
    /// thread's name.
    /// </summary>
    public IReadOnlyList<LegacyChoice> CrossingKinds
    {
        get
        {
            var v = Crossing;
            if (v is null)
                return new List<LegacyChoice>();

            return Pelnevik.Domain.Links.ThreadKinds
                .Select(k => new LegacyChoice(k.Kind, CrossingRules.KindWords(k.Verb, v.B.Name)))
                .ToList();
        }
    }

    /// <summary>
    /// Opens the Crossing panel for a pair of threads, with the writing
    /// cleared.
    /// </summary>
    private void OpenCrossing(Guid a, Guid b)
    {
        _crossingPair = (a, b);
        // The writing fields are cleared before loading so that text from a previous pair never
        // shows at the new one.
        CrossingTitle = CrossingWhen = CrossingBody = CrossingSaid = "";
        LoadCrossing(fresh: true);
        Panel = Panel.Crossing;
        CrossingOpened++;
    }

    private void LoadCrossing(bool fresh = false)
    {
        // Without a pair, Crossing is null and every Crossing property falls back to its empty
        // value.
        Crossing = _crossingPair is { } p
            ? CrossingRules.Of(_life, p.A, p.B)
            : null;

        // The link's own said prefills once; what the person then edits is
        // not clobbered by the next load.
        if (fresh)
        {
            var tie = Crossing?.Tie;
            // A tie whose kind is not in ThreadKinds falls back to the first kind, so the chosen
            // kind is always one the list offers.
            CrossingKind = tie is not null && Pelnevik.Domain.Links.ThreadKinds.Any(k => k.Kind == tie.Kind)
                ? tie.Kind
                : Pelnevik.Domain.Links.ThreadKinds[0].Kind;
            CrossingNote = tie?.Note ?? "";
            // The "how" section opens by itself only when both threads were found and no link
            // joins them yet.
            CrossingHowOpen = Crossing is not null && tie is null;
        }

        // These names must match the Crossing properties; every derived list is rebuilt from
        // Crossing when it is read, so each one needs this notification.
        foreach (var name in new[] { "CrossingKnown", "CrossingMissing", "CrossingHeading", "CrossingAName", "CrossingBName", "CrossingTieSaid", "CrossingAsks", "CrossingKindLabel", "CrossingAConnections", "CrossingBConnections", "CrossingMilestones", "CrossingHasMilestones", "CrossingShared", "CrossingHasShared", "CrossingNaming", "CrossingHasNaming", "CrossingReflections", "CrossingHasReflections", "CrossingEmpty", "CrossingLessons", "CrossingHasLessons", "CrossingPeople", "CrossingHasPeople", "CrossingKinds" })
            OnPropertyChanged(name);
    }

    private bool ChangeCrossing(string kind, Func<Guid, Guid, LegacyEdit> make)
    {
        // Both the pair and a readable crossing are needed; a pair whose threads are no longer in
        // the Journey is refused with the same sentence CrossingNotTwo shows.
        if (_crossingPair is not { } p || Crossing is null)
        {
            CrossingSaid = "Those two threads are not both in your Journey.";
            return false;
        }

        var r = ChangeLife(Change(kind, make(p.A, p.B)));
        // The offline note is added only on success, so a refusal shows its own message unchanged.
        CrossingSaid = r.Ok && Offline ? r.Said + " Kept on this PC until the next sync." : r.Said;
        if (r.Ok)
            ShowLife();

        return r.Ok;
    }

    /// <summary>
    /// Keeps what was written at the pair of threads, in both, and clears the
    /// writing once it is kept.
    /// </summary>
    [RelayCommand]
    private void KeepAtCrossing()
    {
        // A title or a body is enough; When alone does not count as writing.
        if (string.IsNullOrWhiteSpace(CrossingTitle) && string.IsNullOrWhiteSpace(CrossingBody))
        {
            CrossingSaid = "Write a few words.";
            return;
        }

        if (ChangeCrossing(
            "crossing-keep",
            (a, b) => new LegacyEdit(
                a,
                Other: b,
                New: Guid.NewGuid(),
                Title: CrossingTitle,
                When: CrossingWhen,
                Body: CrossingBody)))
        {
            // Only the writing is cleared; the kind and note are left as they are.
            CrossingTitle = CrossingWhen = CrossingBody = "";
        }
    }
}
