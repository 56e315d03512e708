using Pelnevik.Domain;
using Pelnevik.Legacy.Contracts;

namespace Pelnevik.Legacy.App.ViewModels;

/// <summary>
/// One name on the map: what it is, what is said of it, and where it leads.
/// </summary>
public sealed class MapLink
{
    public MapLink(
        string name,
        string? detail = null,
        string? target = null,
        string? says = null,
        bool empty = false)
    {
        Name = name;
        // An empty detail is stored as null, so HasDetail and Said treat "" and null alike.
        Detail = string.IsNullOrEmpty(detail) ? null : detail;
        Target = target;
        Says = says;
        Empty = empty;
    }

    public string Name { get; }
    public string? Detail { get; }
    public bool HasDetail => Detail is not null;

    /// <summary>Where it takes the reader; null when there is nowhere to take.</summary>
    public string? Target { get; }
    public bool IsLink => Target is not null;
    public bool IsText => Target is null;

    // What is said of the name here, read after it.
    public string? Says { get; }
    public bool HasSays => Says is not null;

    // Marks a line that is not one of the names in the list.
    public bool Empty { get; }

    /// <summary>One line to hear the link by — its name, what is said of it, and its detail.</summary>
    public string Said => string.Join(". ", new[] { Name, Says, Detail }.OfType<string>());
}

/// <summary>
/// One labelled set of links, with its own detail and target.
/// </summary>
public sealed class MapGroup
{
    public MapGroup(string name, string? detail, string? target, IReadOnlyList<MapLink> links)
    {
        Name = name;
        Detail = detail;
        Target = target;
        Links = links;
    }

    public string Name { get; }
    public string? Detail { get; }
    public bool HasDetail => Detail is not null;
    public string? Target { get; }
    public IReadOnlyList<MapLink> Links { get; }

    /// <summary>
    /// With no detail the line is the bare name, with no trailing ". ".
    /// </summary>
    public string Said => Detail is null ? Name : $"{Name}. {Detail}";
}

public sealed class MapCard
{
    public MapCard(LegacyChartJourney j, bool showBranch)
    {
        Id = j.Id;
        Kicker = j.State == JourneyStates.Charted ? MapRules.SeekingFounder
            : JourneyStates.Status(j.State, j.Number, j.PublishedAt is not null);
        Title = j.Title;
        About = string.IsNullOrWhiteSpace(j.About) ? null : j.About;
        // Only a journey in a state that has a Founder names one.
        Facts = MapRules.CardFacts(JourneyStates.HasFounder(j.State) ? j.Founder : null, j.Contributors,
            j.LastMoved ?? j.ChartedAt);
        Tags = TagsOf(j, showBranch);
    }

    public Guid Id { get; }

    public string Kicker { get; }
    public string Title { get; }

    /// <summary>The writer's words about the story.</summary>
    public string? About { get; }
    public bool HasAbout => About is not null;
    public string Facts { get; }
    public IReadOnlyList<MapLink> Tags { get; }
    public bool HasTags => Tags.Count > 0;

    // The card heard as one phrase: its kicker and title, what it is about,
    // the facts about it, then the names it is tagged with.
    public string Said => string.Join(". ", new[] { Kicker, Title, About, Facts }
        .OfType<string>()
        .Concat(Tags.Select(t => t.Name)));

    // The chips a story card wears — its branch, its place, its years, its type.
    private static IReadOnlyList<MapLink> TagsOf(LegacyChartJourney j, bool showBranch)
    {
        var chips = new List<MapLink>();
        if (showBranch)
        {
            var branch = ExploreMap.Branch(j.Branch);
            // Targets carry a kind prefix such as "branch:", "place:" or "type:" before the key.
            if (branch is not null) chips.Add(new MapLink(branch.Name, target: MainViewModel.MapBranch + branch.Key));
        }
        if (j.Place is { } place) chips.Add(new MapLink(place, target: MainViewModel.MapPlace + place));
        var years = ExploreMap.Years(j.From, j.To);
        // Years are shown as plain text with no target, so they read but do not link.
        if (years is { Length: > 0 }) chips.Add(new MapLink(years));
        if (ExploreMap.Type(j.Type) is { } type) chips.Add(new MapLink(type.Name, target: MainViewModel.MapType + type.Key));
        return chips;
    }
}

public sealed class MapSuggestionItem
{
    private readonly LegacySuggestion record;

    public MapSuggestionItem(LegacySuggestion s, bool showBranch)
    {
        record = s;
        bool pattern = s.Sort == SuggestionSorts.Pattern;
        Id = s.Id;
        Kicker = pattern ? MapRules.PatternKicker : MapRules.NamedKicker;
        Title = s.Title;
        Says = string.IsNullOrWhiteSpace(s.Says) ? null : s.Says;
        Watchers = MapRules.Watchers(s.Watchers);
        Begun = s.FirstStarted;
        BegunTitle = s.FirstStarted is null ? null : s.FirstStartedTitle;
        BegunMore = s.FirstStarted is null ? null : MapRules.BegunMore(s.Started);
        // A named subject is begun once, so once begun it is seen rather than started again; each
        // person starts a pattern about their own.
        ShowSee = !pattern && s.FirstStarted is not null;
        StartSaid = MapRules.Start(pattern);
        var branch = ExploreMap.Branch(s.Branch);
        Where = showBranch && branch is not null ? MapRules.Where(branch.Name, Worlds.NameOf(branch.Kind)) : null;
        BranchTarget = Where is null ? null : MainViewModel.MapBranch + branch!.Key;
        Watching = s.Watching;
        WatchWord = s.Watching ? MapRules.Watching : MapRules.Watch;
        WatchSaid = WatchWord + ": " + Title;
    }

    public Guid Id { get; }
    public string Kicker { get; }
    public string Title { get; }
    public string? Says { get; }
    public bool HasSays => Says is not null;
    public string Watchers { get; }

    /// <summary>The request it grew from — null for one nobody began.</summary>
    public Guid? Begun { get; }
    public string BegunPrefix => "Begun as ";
    public string? BegunTitle { get; }
    public string? BegunMore { get; }

    /// <summary>Whether the button to see the Expedition shows.</summary>
    public bool ShowSee { get; }
    public string SeeSaid => "See the Expedition";

    // The start button shows whenever the see button does not.
    public bool ShowStart => !ShowSee;
    public string StartSaid { get; }
    /// <summary>
    /// For a Title "River walk" and StartSaid "Start", this reads "Start: River walk".
    /// </summary>
    public string StartName => StartSaid + ": " + Title;

    public string? Where { get; }
    public bool HasWhere => Where is not null;

    /// <summary>Where the branch link leads.</summary>
    public string? BranchTarget { get; }
    public bool Watching { get; }
    public string WatchWord { get; }
    public string WatchSaid { get; }

    // The card reads as one phrase: its kicker and title once, then what it means.
    public string Said =>
        string.Join(". ", new[] { Kicker, Title, Says, Watchers,
                record.FirstStarted is null ? null : MapRules.BegunAs(BegunTitle, record.Started),
                Where }.OfType<string>());
}

/// <summary>One heading on the map's page, with whatever goes under it.</summary>
public sealed class MapSection
{
    public MapSection(string key, string heading, object body)
    {
        Key = key;
        Heading = heading;
        Body = body;
    }

    public string Key { get; }
    public string Heading { get; }

    // Optional lines a section may show: its count, a lead-in, the text when
    // it is empty, and a link to more.
    public string? Count { get; init; }
    public string? Lead { get; init; }
    public string? Empty { get; init; }
    public MapLink? More { get; init; }

    public object Body { get; }
}

public sealed class MapCardsBody(IReadOnlyList<MapCard> cards)
{
    public IReadOnlyList<MapCard> Cards { get; } = cards;
}

public sealed class MapSuggestionsBody(IReadOnlyList<MapSuggestionItem> suggestions)
{
    public IReadOnlyList<MapSuggestionItem> Suggestions { get; } = suggestions;
}

public sealed class MapGroupsBody(IReadOnlyList<MapGroup> groups)
{
    public IReadOnlyList<MapGroup> Groups { get; } = groups;
}

public sealed class MapLinksBody(IReadOnlyList<MapLink> links)
{
    public IReadOnlyList<MapLink> Links { get; } = links;
}

public sealed class MapLinkCardsBody(IReadOnlyList<MapLink> links)
{
    public IReadOnlyList<MapLink> Links { get; } = links;
}

public sealed class MapChipsBody(IReadOnlyList<MapLink> links)
{
    public IReadOnlyList<MapLink> Links { get; } = links;
}

public sealed class MapRuleBody(IReadOnlyList<MapLink> lines)
{
    public IReadOnlyList<MapLink> Lines { get; } = lines;
}

public sealed class MapFilterRow(string label, IReadOnlyList<ChartFilter> chips)
{
    public string Label { get; } = label;
    public IReadOnlyList<ChartFilter> Chips { get; } = chips;
}
