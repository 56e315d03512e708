/*
 * Backs the lessons page and the locally held archive rows. LoadLessons reads a view from
 * LessonRules over the current rows, lens and mode, and turns it into item lists and thread chips.
 * The lesson commands each pack their values into a LegacyEdit and hand it to Build under a kind
 * string. KeepLife and ForgetLife replace the held rows and lanterns. ChangeLife applies a change
 * first to the rows and then to the Journey, and only when both succeed does it commit the rows,
 * queue and save the change, and schedule a sync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using Pelnevik.Domain;
using Pelnevik.Legacy.Contracts;
using Pelnevik.Legacy.Journey;

namespace Pelnevik.Legacy.App.ViewModels;

public sealed partial class MainViewModel
{
    private void LoadLessons()
    {
        var view = LessonRules.Read(_life, LessonsMode, LessonsLens);
        LessonsPage = view;
        LessonsSuggested = view.Suggested.Select(c => new LessonItem(c, true, null)).ToList();
        // Only shown lessons get SeenChosen as their callback. Suggested, durable and evolved
        // items get null.
        LessonsShown = view.Shown.Select(c => new LessonItem(c, false, SeenChosen)).ToList();
        LessonsDurable = view.DurableShown.Select(c => new LessonItem(c, false, null)).ToList();
        LessonsEvolved = view.EvolvedShown.Select(c => new LessonItem(c, false, null)).ToList();
        LessonsLensThreads = view.Threads.Select(t => new ThreadChip(t.Id, t.Name)).ToList();
        // Ticks are read from the old list by id before it is replaced. A thread stays ticked if
        // it was ticked before or is the current lens. Only the first 20 threads are offered, so a
        // ticked thread beyond that drops out.
        var ticked = NewLessonThreads.Where(p => p.Picked).Select(p => p.Id).ToHashSet();
        NewLessonThreads = view.Threads.Take(20).Select(t => new PickThread(t.Id, t.Name, ticked.Contains(t.Id) || LessonsLens == t.Id)).ToList();
    }

    [RelayCommand]
    private void LensLessons(Guid? id) { LessonsLens = id; }

    [RelayCommand]
    private void KeepLesson()
    {
        var picked = NewLessonThreads.Where(p => p.Picked).Select(p => p.Id).ToList();
        var act = Build("lesson", new LegacyEdit(null, null, null, null, Guid.NewGuid(), NewLessonKind, null, NewLesson, null, null, null, null, false, null, null, null, null, null, null, null, picked, null, false, null, null, null, null, null, null, null, null, null, null, null, null, null));
        // The property pattern is false for a null result. The text is cleared and the ticks reset
        // to the lens thread only after a successful build, so a failed save keeps what was typed.
        if (act is { Ok: true })
        {
            NewLesson = "";
            foreach (var p in NewLessonThreads) p.Picked = LessonsLens == p.Id;
        }
    }

    [RelayCommand]
    private void AcceptLesson(LessonItem lesson) { Decide(lesson, "accept"); }
    [RelayCommand]
    private void ModifyLesson(LessonItem lesson) { Decide(lesson, "modify"); }
    [RelayCommand]
    private void RejectLesson(LessonItem lesson) { Decide(lesson, "reject"); }

    private void Decide(LessonItem lesson, string decision)
    {
        if (lesson == null) return;
        // Lesson words are sent only for "modify". Accept and reject send the decision with a null
        // text.
        Build("lesson-decide", new LegacyEdit(null, null, null, null, null, decision, null, decision == "modify" ? lesson.Words : null, null, null, null, null, false, null, null, null, null, null, null, lesson.Id, null, null, false, null, null, null, null, null, null, null, null, null, null, null, null, null));
    }
    [RelayCommand]
    private void PassLesson(LessonItem lesson)
    {
        if (lesson == null) return;
        // Toggles the flag: it sends "off" when the lesson is already worth passing and "on"
        // otherwise.
        Build("lesson-pass", new LegacyEdit(null, null, null, null, null, lesson.Card.Lesson.WorthPassing ? "off" : "on", null, null, null, null, null, null, false, null, null, null, null, null, null, lesson.Id, null, null, false, null, null, null, null, null, null, null, null, null, null, null, null, null));
    }

    [RelayCommand]
    private void EvolveLesson(LessonItem lesson)
    {
        if (lesson == null) return;
        // A fresh id is sent alongside the source lesson's id and its current words.
        Build("lesson-evolve", new LegacyEdit(null, null, null, null, Guid.NewGuid(), null, null, lesson.Words, null, null, null, null, false, null, null, null, null, null, null, lesson.Id, null, null, false, null, null, null, null, null, null, null, null, null, null, null, null, null));
    }
    /// <summary>
    /// The save is queued on the dispatcher, so it runs after the current call returns. If there is
    /// no current Application, nothing is saved.
    /// </summary>
    private void SeenChosen(LessonItem lesson)
    { Application.Current?.Dispatcher.BeginInvoke(() => SaveLessonSeen(lesson)); }

    [RelayCommand]
    private void SaveLessonSeen(LessonItem lesson)
    {
        if (lesson == null) return;
        Build("lesson-visibility", new LegacyEdit(null, null, null, null, null, lesson.Seen, null, null, null, null, null, null, false, null, null, null, null, null, null, lesson.Id, null, null, false, null, null, null, null, null, null, null, null, null, null, null, null, null));
    }

    private string LifeArrives => Offline
        ? "This page comes with a sync, and " + SiteName + " could not be reached. Choose Sync under You once it can be."
        : "This page comes with the next sync with pelnevik.world.";

    /// <summary>Keeps fresh life rows with the lanterns that measure them.</summary>
    private void KeepLife(LifeRows rows, IReadOnlyList<LegacyLanterns> lanterns)
    {
        _life = rows;
        // ToDictionary throws if two entries share a Thread.
        _lanterns = lanterns.ToDictionary(l => l.Thread, l => l.Lanterns);
        // ChangeLife refuses edits until this flag is set.
        _lifeKnown = true;
        ArchiveChanged();
    }

    /// <summary>Makes this PC's archive unread again: no rows, counts, charts, sharing, or contents page.</summary>
    private void ForgetLife()
    {
        _life = LifeRows.Empty;
        _lanterns = new();
        LanternLog = null;
        _chartsSynced = null;
        _sharedSynced = null;
        KeepSettings(null, []);
        SharedPage = null;
        Charts = null;
        ChartJourney = null;
        Shared = null;
        // After this, edit-carrying changes return NotHereYet until KeepLife runs again.
        _lifeKnown = false;
        _wholeSynced = false;
        ArchiveChanged();
    }

    /// <summary>A thread page, with the lanterns this PC holds for it.</summary>
    private LegacyThreadPage ThreadPageOf(Guid id)
        => LifePages.Thread(_life, id, _lanterns.GetValueOrDefault(id), DateTimeOffset.UtcNow);

    /// <summary>Whether this PC holds the part of the Journey itself rather than a link to it.</summary>
    private bool InLife(Guid id)
        => _life.Threads.Any(t => t.Id == id)
            || _life.People.Any(p => p.Id == id)
            || _life.Places.Any(p => p.Id == id);

    /// <summary>A change made from a local edit.</summary>
    private static LegacyChange Change(string kind, LegacyEdit edit)
        => new LegacyChange(Guid.NewGuid(), kind, DateTimeOffset.UtcNow, null, null, edit, null, null);

    /// <summary>Applies a lifetime action to both read models and keeps the queued order.</summary>
    private LocalEdit ChangeLife(LegacyChange change)
    {
        var now = DateTimeOffset.UtcNow;
        var journey = Journey;
        // && binds tighter than ||. A change with no edit can still proceed while the rows are
        // unknown, provided a Journey exists.
        if (journey == null || change.Edit != null && !_lifeKnown)
            return new LocalEdit(_life, false, NotHereYet);
        var rows = _life;
        var said = "";
        if (change.Edit != null)
        {
            var local = LocalLife.Apply(_life, change, now);
            // A local failure is returned as LocalLife produced it.
            if (!local.Ok) return local;
            rows = local.Rows;
            said = local.Said;
        }
        var view = LocalJourney.Apply(journey, change);
        // Nothing has been committed yet, so a rejected Journey change leaves _life as it was.
        if (!view.Ok) return new LocalEdit(_life, false, view.Said);
        // Edit-free changes take their message from the Journey result.
        if (change.Edit == null) said = view.Said;
        _life = rows;
        ArchiveChanged();
        var reorder = change.Kind is "arrange" or "unarrange";
        // For both reorder kinds, Supersede is called before the new change is queued.
        if (reorder) _store.Supersede("arrange", "unarrange");
        _store.Queue(change);
        _store.SaveLife(_life, Lanterns());

        var follow = LocalJourney.Follow(view.Journey, _life, change);
        // Only a Journey result that is a different instance is saved and shown. Reorders set
        // Journey and its knot directly, while other changes go through Apply.
        if (!ReferenceEquals(follow, journey))
        {
            _store.SaveChangedJourney(follow);
            if (reorder) { Journey = follow; ShowKnotOf(follow); }
            else Apply(follow, Status);
        }
        // Reorders play no sound.
        if (!reorder) _sounds.Choose();
        SyncSoon();
        return new LocalEdit(_life, true, said);
    }

    /// <summary>
    /// Rebuilds the saveable list from the per-thread dictionary.
    /// </summary>
    private List<LegacyLanterns> Lanterns()
        => _lanterns.Select(x => new LegacyLanterns(x.Key, x.Value)).ToList();
}
