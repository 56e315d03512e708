/*
 * Backs the map subject suggestion and the Navigator way of working a thread, then hands off to
 * the Pilot load. LoadNavigator takes a snapshot from NavigatorRules.Of into Navigator, refills
 * the two observable collections from it and raises change notices for the computed lists, which
 * are rebuilt on every read. The commands send edits through ChangeThread with Change, or through
 * ChangeMap, and clear their inputs only when that call returns true. Answer drafts survive
 * reloads in _navDrafts, keyed by question kind.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelnevik.Domain;
using Pelnevik.Legacy.Contracts;

namespace Pelnevik.Legacy.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Acts only on a map branch. Either pattern flag makes the type "pattern". A blank reason is
    /// sent as null. The last argument is MapAt with the branch prefix sliced off, so MapAt must be
    /// at least as long as MapBranch; for example, "ab/cd" under branch "ab/" gives "cd".
    /// </summary>
    [RelayCommand]
    private void SuggestSubject()
    {
        if (!IsMapBranch) return;
        var type = MapSuggestPattern || MapSuggestPatternsOnly ? "pattern" : "named";
        var why = MapSuggestWhy.Trim();
        if (ChangeMap("suggest", new LegacyEdit(null, null, null, null, null, type, MapSuggestTitle,
            why.Length == 0 ? null : why, null, null, null, MapAt[MapBranch.Length..])))
        {
            // The inputs reset only after a successful change, and the pattern box falls back to
            // the patterns-only setting.
            MapSuggestWhy = MapSuggestTitle = "";
            MapSuggestPattern = MapSuggestPatternsOnly;
        }
    }

    // A thread can be walked three ways. Navigator gathers the story's meaning
    // and surfaces candidate lessons.
    public IReadOnlyList<LegacyChoice> ThreadModes { get; } =
    [
        new LegacyChoice("adventurer", "I'll explore on my own."),
        new LegacyChoice("navigator", "I'd like some help."),
        new LegacyChoice("pilot", "Take the controls."),
    ];

    /// Plain premise for the chooser — framing, not instruction.
    public string ThreadModesSaid => "Three ways to work this thread";

    /// <summary>
    /// Both flags are false without a thread page, whatever ThreadMode holds.
    /// </summary>
    public bool ThreadAdventurer => HasThreadPage && ThreadMode == "adventurer";
    public bool ThreadNavigator => HasThreadPage && ThreadMode == "navigator";

    public ObservableCollection<NavQuestionItem> NavQuestions { get; } = [];
    public ObservableCollection<NavLessonItem> NavLessonsSuggested { get; } = [];

    /// <summary>
    /// Each read makes a new list. Numbers start at 1, and the up and down flags mark the ends;
    /// with three steps only the first cannot move up and only the third cannot move down.
    /// </summary>
    public IReadOnlyList<NavStepItem> NavSteps =>
        Navigator is { } v ? v.Steps.Select((s, i) =>
            new NavStepItem(s.Id, i + 1, s.Text, RestsOnName(s.Artifact), i > 0, i < v.Steps.Count - 1)).ToList() : [];
    public bool NavHasSteps => NavSteps.Count > 0;
    /// <summary>
    /// This is not simply the opposite of NavHasSteps, since it stays false when Navigator is null,
    /// so the empty prompt shows only in navigator mode.
    /// </summary>
    public bool NavNoSteps => Navigator is not null && NavSteps.Count == 0;
    // A step may only rest on something already gathered: choose from the Gathered layer.
    public IReadOnlyList<LegacyChoice> NavGathered
    {
        get
        {
            // The first choice has an empty key and stands for no artifact; AddStoryStep turns
            // that key into a null reference.
            if (OpenThread is not { } id) return [];
            var choices = new List<LegacyChoice> { new("", "Rests on nothing gathered") };
            // Only accepted artifact-to-thread links to this thread count. A link whose artifact
            // is missing from Gathered yields null and is dropped by OfType. Undated artifacts
            // sort last through int.MaxValue, and an untitled one shows its kind name.
            choices.AddRange(_life.Links
                .Where(l => l.FromKind == "artifact" && l.ToKind == "thread" && l.ToId == id && l.Status == "accepted")
                .Select(l => _life.Gathered.FirstOrDefault(g => g.Id == l.FromId))
                .OfType<GatheredRow>().OrderBy(g => g.Year ?? int.MaxValue)
                .Select(g => new LegacyChoice(g.Id.ToString(),
                    g.Title ?? ArtifactKinds.Name(g.Kind))));
            return choices;
        }
    }
    public IReadOnlyList<NavigatorSaid> NavBeginnings => Navigator?.Beginnings ?? [];
    /// <summary>
    /// The Then and Now section needs both values present.
    /// </summary>
    public bool NavHasThenNow => Navigator is { Then: not null, Now: not null };
    public IReadOnlyList<NavGapItem> NavGaps =>
        Navigator?.Gaps.Select(g => new NavGapItem(NavigatorRules.GapSays(g), g.Label)).ToList() ?? [];
    public IReadOnlyList<string> NavThemes =>
        Navigator?.Themes.Select(NavigatorRules.ThemeSays).ToList() ?? [];
    public bool NavHasNotices => NavGaps.Count > 0 || NavThemes.Count > 0;
    /// <summary>
    /// Any lesson whose status is not "suggested" is listed as "text · kind name".
    /// </summary>
    public IReadOnlyList<string> NavLessonsKept =>
        Navigator?.Lessons.Where(l => l.Status != "suggested")
            .Select(l => $"{l.Text} · {NavigatorRules.LessonKind(l.Kind)}").ToList() ?? [];
    /// <summary>
    /// This is built once, when the view model is created.
    /// </summary>
    public IReadOnlyList<LegacyChoice> NavLessonKinds { get; } = NavigatorRules.LessonKinds
        .Select(k => new LegacyChoice(k.Kind, k.Name)).ToList();

    public string NavStoryHeading => "The story, as you tell it";
    public string NavByMeaning => "Arrange it by meaning, not by date.";
    public string NavNoStepsSaid => "No steps yet. Start with the first thing that comes to mind: “Dad taught me that I was capable.”";
    public string NavStepSaid => "The next step of the story";
    public string NavStepPlaceholder => "Joined the Navy";
    public string NavRestsOnSaid => "Something gathered it rests on";
    public string NavAddStep => "Add the step";
    public string NavUp => "Up";
    public string NavDown => "Down";
    public string NavTakeOut => "Take out";
    public string NavMeaningHeading => "What did this mean?";
    public string NavKeepIt => "Keep it";
    public string NavThenNowHeading => "Then and now";
    public string NavThenSaid => "Then";
    public string NavNowSaid => "Now";
    public string NavNoticesHeading => "What Navigator notices";
    public string NavRememberFirst => "What do you remember first?";
    public string NavLessonsHeading => "What it taught";
    public string NavLessonEmerging => "A lesson may be emerging:";
    public string NavResonate => "Does this resonate?";
    public string NavItDoes => "It does";
    public string NavInMyWords => "In my words";
    public string NavNotReally => "Not really";
    public string NavLessonSaid => "A lesson";
    public string NavLessonPlaceholder => "Confidence grows through action.";
    public string NavKeepLesson => "Keep the lesson";

    /// <summary>
    /// Gives null when there is no artifact or it is no longer in Gathered; otherwise it gives the
    /// title or the kind name.
    /// </summary>
    private string RestsOnName(Guid? artifact)
    {
        if (artifact is not { } id) return null;
        return _life.Gathered.FirstOrDefault(g => g.Id == id) is { } g
            ? g.Title ?? ArtifactKinds.Name(g.Kind) : null;
    }

    private void LoadNavigator()
    {
        // Drafts are saved before the collection is cleared, so a question of the same kind gets
        // its typed answer back after the reload.
        foreach (var q in NavQuestions) _navDrafts[q.Kind] = q.Draft;
        // A snapshot is taken only in navigator mode with an open thread; otherwise every Nav list
        // becomes empty.
        Navigator = OpenThread is { } id && ThreadMode == "navigator"
            ? NavigatorRules.Of(_life, id) : null;
        NavQuestions.Clear();
        NavLessonsSuggested.Clear();
        if (Navigator is { } v)
        {
            foreach (var q in v.Questions)
                NavQuestions.Add(new NavQuestionItem(q.Kind, q.Question, q.Answers, _navDrafts.GetValueOrDefault(q.Kind, "")));
            foreach (var l in v.Lessons.Where(l => l.Status == "suggested"))
                NavLessonsSuggested.Add(new NavLessonItem(l.Id, l.Text));
        }
        // Keeps the chosen artifact while it is still offered. Otherwise it falls back to the
        // first choice, or to null when no thread is open.
        if (NavRestsOn is null || !NavGathered.Contains(NavRestsOn)) NavRestsOn = NavGathered.FirstOrDefault();
        // These properties are computed and have no backing field, so the view hears of changes
        // only through these notices.
        foreach (var p in new[] { "NavSteps", "NavHasSteps", "NavNoSteps", "NavGathered", "NavBeginnings",
            "NavHasThenNow", "NavGaps", "NavThemes", "NavHasNotices", "NavLessonsKept",
            "ThreadAdventurer", "ThreadNavigator" }) OnPropertyChanged(p);
        LoadPilot();
    }

    [RelayCommand]
    private void AddStoryStep()
    {
        // An empty or unparsable key becomes a null artifact.
        var rests = NavRestsOn?.Key is { Length: > 0 } k && Guid.TryParse(k, out var g) ? g : (Guid?)null;
        if (ChangeThread(id => Change("story-step", new(id, null, null, null, Guid.NewGuid(), null, null, NavStepText,
            null, null, null, null, false, null, null, null, null, null, null, null, null, null, false,
            null, null, null, null, rests))))
        {
            NavStepText = "";
            NavRestsOn = NavGathered.FirstOrDefault();
        }
    }

    [RelayCommand]
    private void MoveStepUp(NavStepItem step)
    {
        // A move of -1 shifts the step one place earlier by its id.
        if (step is not null) ChangeThread(id => Change("story-step-move", new(id, null, null, null, null,
            null, null, null, null, null, null, null, false,
            null, null, null, null, null, null, null, null, -1, false, null, null, step.Id)));
    }
    [RelayCommand]
    private void MoveStepDown(NavStepItem step)
    {
        // A move of +1 shifts the step one place later.
        if (step is not null) ChangeThread(id => Change("story-step-move", new(id, null, null, null, null,
            null, null, null, null, null, null, null, false,
            null, null, null, null, null, null, null, null, 1, false, null, null, step.Id)));
    }
    [RelayCommand]
    private void TakeOutStep(NavStepItem step)
    {
        // Removes the step by its id; this sends no offset.
        if (step is not null) ChangeThread(id => Change("story-step-remove", new(id, null, null, null, null,
            null, null, null, null, null, null, null, false,
            null, null, null, null, null, null, null, null, null, false, null, null, step.Id)));
    }
    [RelayCommand]
    private void KeepReflection(NavQuestionItem q)
    {
        if (q is null) return;
        // The draft is cleared at once and restored if the change fails, so a failed save keeps
        // the answer.
        var answer = q.Draft;
        q.Draft = "";
        if (!ChangeThread(id => Change("reflect", new(id, null, null, null, Guid.NewGuid(), q.Kind, q.Question, answer))))
            q.Draft = answer;
    }
    [RelayCommand]
    private void RememberNavGap(NavGapItem gap)
    {
        // Opens recovery with a "remember" doorway that carries the thread id and the gap's label.
        if (gap is null || OpenThread is not { } id) return;
        IsRecoveryOpen = true;
        OpenDoorway(new Doorway("remember", "What do you remember first?",
            id, null, null, null, gap.Label));
    }
    [RelayCommand]
    private void LessonItDoes(NavLessonItem l) => DecideNavLesson(l, "accept");
    [RelayCommand]
    private void LessonInMyWords(NavLessonItem l) => DecideNavLesson(l, "modify");
    [RelayCommand]
    private void LessonNotReally(NavLessonItem l) => DecideNavLesson(l, "reject");
    /// <summary>
    /// The thread id is not used here. Only a "modify" decision passes the host's reworded text.
    /// </summary>
    private void DecideNavLesson(NavLessonItem l, string decision)
    {
        if (l is null) return;
        // A suggestion is nothing yet: accepting or modifying it is the host's word.
        ChangeThread(_ => Change("lesson-decide", new(null, null, null, null, null, decision, null,
            decision == "modify" ? l.Words : null, null, null, null, null, false,
            null, null, null, null, null, null, l.Id)));
    }
    [RelayCommand]
    private void KeepNavLesson()
    {
        // The new lesson gets a fresh id and is tied to the open thread as a one-item list. Its
        // text clears only on success.
        if (ChangeThread(id => Change("lesson", new(null, null, null, null, Guid.NewGuid(), NavLessonKind, null, NavLessonText,
            null, null, null, null, false, null, null, null, null, null, null, null, [id]))))
            NavLessonText = "";
    }

    public bool ThreadPilot => HasThreadPage && ThreadMode == "pilot";

    public ObservableCollection<NavQuestionItem> PilotQuestions { get; } = [];

}
