using CommunityToolkit.Mvvm.ComponentModel;
using Pelnevik.Legacy.Canvas;
using Pelnevik.Legacy.Discovery;
using Pelnevik.Legacy.Local;

namespace Pelnevik.Legacy.App.ViewModels;

/// <summary>One row in the journey's list. Kind is the English word, or "source";
/// Detail is the date or place; FocusId selects a journey member when the row is
/// contained by a visit.</summary>
public sealed record ChoiceItem(
    Guid Id, string Kind, string KindName, string Name, string? Detail, Guid? FocusId = null)
{
    /// <summary>
    /// A row contained by a visit focuses the member it names; every other row focuses itself.
    /// </summary>
    public Guid Focus => FocusId ?? Id;

    /// <summary>
    /// The detail is left out when it is null or empty, so no dangling comma follows the name.
    /// </summary>
    public override string ToString() => Detail is { Length: > 0 }
        ? $"{KindName}: {Name}, {Detail}"
        : $"{KindName}: {Name}";
}

/// <summary>One substantive kind offered to the Journey list. An empty key is all
/// of them.</summary>
public sealed record ChoiceFilter(string Key, string Name)
{
    public override string ToString() => Name;
}

/// <summary>One piece of an opened tile's story. Kind selects its presentation.</summary>
public sealed record RevealLine(string Text, string Kind)
{
    public override string ToString() => Text;
}

/// <summary>One thing a traveller marked on the Journey's map - a place, a person,
/// or a thread - offered as evidence for each of the Journey's threads.</summary>
public sealed partial class EvidenceChoice : ObservableObject
{
    public EvidenceChoice(
        Star star, string? why, IReadOnlyList<Guid> threads, string? note)
    {
        Star = star;
        Why = why;
        Threads = threads;
        Note = note;
        // A star starts ticked only when it has at least one thread to serve; one with none stays
        // unticked, and CanCheck keeps it that way.
        isChecked = threads.Count > 0;
    }

    public Star Star { get; }
    public string Name => Star.Name;
    /// <summary>
    /// Any kind other than person or place is named a thread, so an unknown kind still shows as
    /// one.
    /// </summary>
    public string KindName => Star.Kind switch
    {
        "person" => "Person",
        "place" => "Place",
        _ => "Thread",
    };
    /// <summary>The reason the service gave, when untethered.</summary>
    public string? Why { get; }
    /// <summary>Threads this star can serve; empty means no strong enough link.</summary>
    public IReadOnlyList<Guid> Threads { get; }
    /// <summary>The service's accepted note for every loaded thread, or null.</summary>
    public string? Note { get; }
    public bool CanCheck => Threads.Count > 0;

    /// <summary>Checked stars join the Journey when you save the Slate.</summary>
    [ObservableProperty] private bool isChecked;

    public override string ToString() => KindName + ": " + Name;
}

/// <summary>One service <see cref="Suggestion"/> for the traveller's row: the raw
/// record, who offered it, and the value the payload yields - a name they may edit
/// before they agree, and for positions the choice they are picking among.</summary>
public sealed partial class SuggestionItem : ObservableObject
{
    public SuggestionItem(Suggestion suggestion)
    {
        Suggestion = suggestion;
        From = SuggestionFrom.Of(suggestion);
        Payload = Discover.Read(suggestion);
        // An empty string rather than null, so the editable name box always has text to bind, even
        // when the payload carried no name.
        name = Payload.Name ?? "";
        // A payload without options yields an empty list, so HasOptions and the counts in
        // AcceptText and DeclineText never see null.
        Options = Payload.Options ?? [];
        // Starts on the first reading the writer offered, so accepting a position without touching
        // the choice takes that one; with no options it stays null.
        option = Options.FirstOrDefault();
    }

    /// <summary>The writer's choices, for a page that gave several.</summary>
    public IReadOnlyList<PositionOption> Options { get; }

    /// <summary>Whether the writer offered a choice to pick among.</summary>
    public bool HasOptions => Options.Count > 0;

    public Suggestion Suggestion { get; }

    /// <summary>Who offered the suggestion, in words the traveller can agree to.</summary>
    public string From { get; }

    /// <summary>What the suggestion's payload carried.</summary>
    public SuggestionPayload Payload { get; }

    public string Title => Suggestion.Title;

    public string Evidence => Suggestion.Evidence;

    /// <summary>The traveller's word for what is being proposed.</summary>
    public string KindName => Suggestion.Kind switch
    {
        "person" => "A person",
        "event" => "Perhaps an event",
        "position" => "Where it is",
        "connection" => "A connection",
        _ => "A place",
    };

    /// <summary>Whether the payload carries the page it was drawn from.</summary>
    public bool HasSource => Payload.SourceUrl is { Length: > 0 };

    /// <summary>The visible text of that link - the page's own title, with the arrow
    /// ↗ so the traveller knows it opens in a browser - falling back to the plain
    /// words when the site sent no title.</summary>
    public string SourceText => Payload.SourceTitle is { Length: > 0 } t
        ? "Read the page: " + t + " ↗"
        : "Read the page ↗";

    /// <summary>Whether the traveller writes the name, or the page supplied one
    /// they may edit before they accept: a person's name is never the writer's to
    /// change, and a link has no name at all.</summary>
    public bool Nameable => Suggestion.Kind is "place" or "event";

    /// <summary>The sentence the traveller agrees to, by kind.</summary>
    public override string ToString() => KindName + ": " + Title;

    /// <summary>What agreeing means, by kind - and, when the writer offered
    /// several places, which one the traveller is taking.</summary>
    public string AcceptText => Suggestion.Kind switch
    {
        "person" => "Add to my Journey",
        "event" => "Add as a thread",
        "position" when Options.Count != 1 => "This one",
        "position" => "Yes, this is it",
        "connection" => "Connect them",
        _ => "Add this place",
    };

    public string DeclineText => Suggestion.Kind switch
    {
        "position" when Options.Count != 1 => "None of these",
        "position" => "No",
        "connection" => "Not really",
        _ => "Not this",
    };

    /// <summary>The name to give a suggested place or happening, which the page
    /// supplied and the traveller may edit before agreeing.</summary>
    [ObservableProperty] private string name;

    /// <summary>Set while the traveller's answer travels to the service.</summary>
    [ObservableProperty] private bool busy;

    /// <summary>For a position, the choice among the writer's readings that the
    /// traveller agrees to; untouched and the first stands.</summary>
    [ObservableProperty] private PositionOption? option;
}

/// <summary>The traveller-friendly view of a <see cref="LocalSource"/>.</summary>
public sealed record SourceItem(LocalSource Source)
{
    /// <summary>Microsoft mailboxes and calendars: not a folder on this computer,
    /// so no file path is shown for them.</summary>
    public bool IsOutlook => Source.Kind == LocalSourceKinds.Microsoft365;

    public string Name => Source.Name;
    /// <summary>
    /// Mailboxes have no folder here, so the sentence stands where a path would be.
    /// </summary>
    public string Path => IsOutlook
        ? "Mail and calendar, read from Microsoft by this PC; never sent to pelnevik.world."
        : Source.Path;
    /// <summary>
    /// A source never scanned reads as not read yet; otherwise the time is shown in this computer's
    /// zone, and letters are counted with thousands separators.
    /// </summary>
    public string Read => Source.ScannedAt is { } at
        ? IsOutlook
            ? $"{Source.Files:N0} letters and the calendar read {at.ToLocalTime():d MMM yyyy, h:mm tt}."
            : $"{Source.Files} photos and documents read {at.ToLocalTime():d MMM yyyy, h:mm tt}."
        : "Not read yet.";

    public override string ToString() => Name;
}

/// <summary>One kind of box on the Slate offering to be read - OneDrive, or the
/// This PC defaults - empty when the service names nothing to offer.</summary>
public sealed record SourceOffer(string Kind, string Name, string Path, string Note)
{
    /// <summary>The action named, so the first read is one button away.</summary>
    public override string ToString() => "Read " + Name;
}

/// <summary>A kind of folder the service named that this PC has not approved: it
/// waits, honestly, until a newer install of the product - which knows how to read
/// it - reads it on their behalf.</summary>
public sealed record SourceLater(string Name, string Note)
{
    public override string ToString() => Name + ": " + Note;
}
