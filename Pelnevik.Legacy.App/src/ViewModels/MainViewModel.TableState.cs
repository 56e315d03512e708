using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelnevik.Domain;
using Pelnevik.Legacy.Contracts;

namespace Pelnevik.Legacy.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Unlike the string properties below, this one may be null, so bindings and readers must allow
    /// for a missing role.
    /// </summary>
    [ObservableProperty] public partial string? LeadAskRole { get; set; }

    /// <summary>
    /// Starts as an empty string rather than null, so text bindings and length checks never see
    /// null before the first edit.
    /// </summary>
    [ObservableProperty] public partial string LeadAskNote { get; set;  } = "";

    /// <summary>
    /// Starts empty. The generated setter raises a change notice only when the new text differs
    /// from the old one.
    /// </summary>
    [ObservableProperty] public partial string RelateSearch { get; set;  } = "";

    /// <summary>
    /// Stays null until a choice is assigned. Code that reads it must treat null as nothing chosen.
    /// </summary>
    [ObservableProperty] public partial LegacyChoice? RelateTo { get; set; }

    /// <summary>
    /// Starts empty like the other note fields, so an untouched note reads as "" and never as null.
    /// </summary>
    [ObservableProperty] public partial string RelateNote { get; set;  } = "";

    /// <summary>The Evolved lessons page — the full browse of all lessons.</summary>
    [ObservableProperty] public partial LessonsView? LessonsPage { get; set; }

    /// <summary>'all' | 'durable' | 'evolved' | 'lens'.</summary>
    [ObservableProperty] public partial string LessonsMode { get; set;  } = "all";

    /// <summary>The thread lens when mode is "lens" (null = none).</summary>
    [ObservableProperty] public partial Guid? LessonsLens { get; set; }

    /// <summary>Suggested lessons for the current moment.</summary>
    [ObservableProperty] public partial IReadOnlyList<LessonItem> LessonsSuggested { get; set;  } = Array.Empty<LessonItem>();

    /// <summary>All lessons, further narrowed by the mode.</summary>
    [ObservableProperty] public partial IReadOnlyList<LessonItem> LessonsShown { get; set;  } = Array.Empty<LessonItem>();

    /// <summary>Durable lessons (the pure list).</summary>
    [ObservableProperty] public partial IReadOnlyList<LessonItem> LessonsDurable { get; set;  } = Array.Empty<LessonItem>();

    /// <summary>Evolved lessons (the pure list).</summary>
    [ObservableProperty] public partial IReadOnlyList<LessonItem> LessonsEvolved { get; set;  } = Array.Empty<LessonItem>();

    /// <summary>
    /// The default is a shared empty array. A change is announced only when a new list is assigned,
    /// so updates must replace the whole list; changing its contents raises no notice.
    /// </summary>
    [ObservableProperty] public partial IReadOnlyList<ThreadChip> LessonsLensThreads { get; set;  } = Array.Empty<ThreadChip>();

    /// <summary>The open lesson being composed.</summary>
    [ObservableProperty] public partial string NewLesson { get; set;  } = "";
    /// <summary>
    /// This is a plain string with no check. Its default "durable" matches one of the values
    /// LessonsMode uses, so both must keep the same spelling.
    /// </summary>
    [ObservableProperty] public partial string NewLessonKind { get; set;  } = "durable";
    /// <summary>
    /// Like the other list properties, the view refreshes only when a new list is assigned here.
    /// </summary>
    [ObservableProperty] public partial IReadOnlyList<PickThread> NewLessonThreads { get; set;  } = Array.Empty<PickThread>();

    /// <summary>The moment Table is over (null = ended / nothing).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTableOpen))]
    [NotifyPropertyChangedFor(nameof(IsKnotShown))]
    public partial MomentItem? TableMoment { get; set; }

    /// <summary>True when the tile has grown wide and paged.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowAll))]
    public partial bool OneAtATime { get; set; }

    // ----- Thread's Study of time ------------------------------------------

    [ObservableProperty] public partial bool HasMoreOnTable { get; set; }

    /// <summary>The oracle's current slot.</summary>
    [ObservableProperty] public partial int Slot { get; set; }

    /// <summary>What Thread's Look window is resolved on:
    /// 'slot' | 'past' | 'end' | 'thread'.</summary>
    [ObservableProperty] public partial string? LookingAt { get; set; }

    /// <summary>The "image corner" of the Look window — the art.</summary>
    [ObservableProperty] public partial System.Windows.Media.ImageSource? BigImage { get; set; }

    /// <summary>The Look window's big name (the thread, or "--slot--" / "end").</summary>
    [ObservableProperty] public partial string LookingName { get; set;  } = "";

    /// <summary>When it is ("12:31 AM" or a date), for the underlined read-line.</summary>
    [ObservableProperty] public partial string LookingWhen { get; set;  } = "";

    /// <summary>What has not been checked (the "Not:" line).</summary>
    [ObservableProperty] public partial string? LookingNot { get; set; }

    /// <summary>The closing line about why: a future or a past click,
    /// "Cannot go past the beginning", "Tomorrow is the end of the
    /// prepared time.", or the end's own voice.</summary>
    [ObservableProperty] public partial string? LookingState { get; set; }

    /// <summary>The moment's place line.</summary>
    [ObservableProperty] public partial string Position { get; set;  } = "";

    /// <summary>The sentence Thread repeats with its arrows — its own
    /// animation when the end speaks.</summary>
    [ObservableProperty] public partial string? RepeatsSaid { get; set; }

    /// <summary>True while the "if you look for thread" strip is shown.</summary>
    [ObservableProperty] public partial bool HasSlotStrip { get; set; }

    /// <summary>
    /// Nothing links this flag to LookingAt being "end", because it has no
    /// NotifyPropertyChangedFor. Whoever sets one must keep the other in step.
    /// </summary>
    [ObservableProperty] public partial bool AtEnd { get; set; }

    /// <summary>The end's own voice — its words in full.</summary>
    [ObservableProperty] public partial string EndSaid { get; set;  } = "";

    /// <summary>What Thread says about picking up a thread — its reason
    /// when there is one; null when there is nothing here to say.</summary>
    [ObservableProperty] public partial string? PickUpSaid { get; set; }

    /// <summary>The page the Look window's check goes after the moment
    /// in view.</summary>
    [ObservableProperty] public partial MomentItem? NextMoment { get; set; }

    /// <summary>True while a Study can be undone.</summary>
    [ObservableProperty] public partial bool CanUndo { get; set; }

    /// <summary>
    /// The window opens already on "Look again: ...".
    /// </summary>
    [ObservableProperty] public partial bool LookAgainPart { get; set; }
}
