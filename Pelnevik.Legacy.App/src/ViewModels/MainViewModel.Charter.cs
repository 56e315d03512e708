/*
 * Runs the reading panels of MainViewModel (charter, costs, closing, people, places) and a few
 * commands for help suggestions, worlds, loose threads and new threads. Every IsXOpen property
 * compares the single shared Panel value, so at most one of them reads true, and each setter
 * writes through Open. The Show commands close menus, close the table when it is open and clear
 * the chart flags before they set Panel. Two static Lines overloads flatten a costs or charter
 * document into CharterLine rows whose kind string marks how each row is styled. The holder
 * properties derive their wording from HolderPage.Kind and look the Selected id up in both Journey
 * and _life.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelnevik.Domain;
using Pelnevik.Legacy.Contracts;
using Pelnevik.Legacy.Journey;
using Pelnevik.Legacy.Local;

namespace Pelnevik.Legacy.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// If a change still waiting in _store carries this suggestion's id, only BuildSaid is set and
    /// nothing is sent. Otherwise ChangeHelp gets an edit that carries just the suggestion id, with
    /// every other field null or false. A null item does nothing.
    /// </summary>
    [RelayCommand]
    private void TakeBackSuggestion(HelpSuggestionItem? s) { if (s is null) return; if (_store.Waiting().Any(w => w.Change.Id == s.Suggestion)) { BuildSaid = "It goes to threadkeeper.example with the next sync, and can be taken back after that."; return; } ChangeHelp("take-back-suggestion", new LegacyEdit(null, null, null, null, null, null, null, null, null, null, null, null, Gone: false, null, null, null, null, Year: null, Position: null, Lesson: null, Threads: null, Count: null, Anonymous: false, Suggestion: s.Suggestion)); }
    /// <summary>
    /// ShowCharts runs first, using the current ChartsMode and dropping the shared page, and then
    /// the journey is opened.
    /// </summary>
    [RelayCommand]
    private void OpenJourneyOnExplore(Guid id) { ShowCharts(ChartsMode, keepSharedPage: false); OpenChartJourney(id); }
    /// <summary>
    /// A null item does nothing. ChangeHelp's result is discarded. "accept" sits in the sixth
    /// position of the edit, and the request id and the item's Journey are passed on.
    /// </summary>
    [RelayCommand]
    private void AcceptAskedOf(HelpAskedItem? a) => _ = a is null ? false : ChangeHelp("answer-asked", new LegacyEdit(null, null, null, null, null, "accept", null, null, null, null, null, null, Gone: false, null, null, null, null, Year: null, Position: null, Lesson: null, Threads: null, Count: null, Anonymous: false, Suggestion: null, Request: a.Request), a.Journey);
    /// <summary>
    /// Same as accepting, but with "decline" in the sixth position.
    /// </summary>
    [RelayCommand]
    private void DeclineAskedOf(HelpAskedItem? a) => _ = a is null ? false : ChangeHelp("answer-asked", new LegacyEdit(null, null, null, null, null, "decline", null, null, null, null, null, null, Gone: false, null, null, null, null, Year: null, Position: null, Lesson: null, Threads: null, Count: null, Anonymous: false, Suggestion: null, Request: a.Request), a.Journey);
    /// <summary>
    /// Setting false passes Panel.None together with Panel.Charter to Open. The getter is true only
    /// while Panel is Charter.
    /// </summary>
    public bool IsCharterOpen { get => Panel == Panel.Charter; set => Open(value ? Panel.Charter : Panel.None, Panel.Charter); }
    public string BeginLead => "Not a project. Not a journey. A thread: a person, a question, a chapter, something you keep coming back to.";
    /// <summary>
    /// One choice for each world in Worlds.All, built from its key and name.
    /// </summary>
    public IReadOnlyList<LegacyChoice> ExploreWorlds { get; } = [.. Pelnevik.Domain.Worlds.All.Select(w => new LegacyChoice(w.Key, w.Name))];
    public IReadOnlyList<CharterLine> Charter => CharterLines.Value;

    [RelayCommand]
    private void ShowCharter()
    {
        // Menus and the table are closed, and chart and expeditions are hidden, before Panel
        // changes, so the charter is the only view left showing.
        CloseMenus();
        if (IsTableOpen) CloseTable();
        ShowChart = false;
        ShowExpeditions = false;
        Panel = Panel.Charter;
    }

    public bool IsCostsOpen { get => Panel == Panel.Costs; set => Open(value ? Panel.Costs : Panel.None, Panel.Costs); }
    public string CostsMenuName => "Why anything costs money";
    public IReadOnlyList<CharterLine> Costs => CostsLines.Value;

    [RelayCommand]
    private void ShowCosts()
    {
        CloseMenus();
        if (IsTableOpen) CloseTable();
        ShowChart = false;
        ShowExpeditions = false;
        Panel = Panel.Costs;
    }

    /// <summary>
    /// Order of output: the title, then the lead blocks, then for each section a heading followed
    /// by its blocks. For example, one lead block and two sections of two blocks each give 1 + 1 +
    /// 2 × (1 + 2) = 8 lines.
    /// </summary>
    private static IReadOnlyList<CharterLine> Lines(CostsDoc doc)
    {
        // A block whose kind is "strong" becomes a motto and every other kind becomes a paragraph.
        // Points stay null rather than an empty list when the block has none.
        CharterLine Line(CostsBlock d) => new(d.Kind == "strong" ? "motto" : "paragraph", CostsPage.Typeset(d.Text), Points: d.Points.Count > 0 ? d.Points.Select(CostsPage.Typeset).ToList() : null);
        var list = new List<CharterLine> { new("title", doc.Title) };
        list.AddRange(doc.Lead.Select(Line));
        foreach (var s in doc.Sections)
        {
            list.Add(new CharterLine("section", s.Title));
            list.AddRange(s.Blocks.Select(Line));
        }
        return list;
    }

    public bool IsClosingOpen { get => Panel == Panel.Closing; set => Open(value ? Panel.Closing : Panel.None, Panel.Closing); }
    public string ClosingHeading => "Closing for today";
    public string ClosingConnectedLead => "It appears connected to:";
    public string ClosingBack => "Back to your knot";

    [RelayCommand]
    private void ShowClosing() => ShowBuild(Panel.Closing);

    [RelayCommand]
    private void ExploreSearch()
    {
        CloseMenus();
        IsSelectOpen = true;
    }

    [RelayCommand]
    private void LightWorld(Guid id)
    {
        // A null Knot or an unknown id returns before anything changes.
        var world = Knot?.Worlds.FirstOrDefault(w => w.Id == id);
        if (world is null) return;
        ShowKnot();
        // A world with no threads clears Lit instead of lighting an empty set, and says so.
        if (world.Threads.Count == 0) { Lit = null; Tell($"Nothing in your Journey is in {world.Name} yet."); return; }
        Lit = world.Threads.ToHashSet();
        // Singular and plural wording differ. A world "North" with 3 threads gives "North: 3
        // threads."
        Tell(world.Threads.Count == 1 ? $"{world.Name}: one thread." : $"{world.Name}: {world.Threads.Count} threads.");
    }

    [RelayCommand]
    private void PullLoose(Guid id)
    {
        // Recovery is shown first. A matching loose thread is remembered directly; otherwise a
        // thread in _life with that id opens a "remember" doorway. An unknown id only shows
        // recovery.
        ShowRecovery();
        var loose = RecoveryPage?.LooseThreads.FirstOrDefault(l => l.Thread.Id == id);
        if (loose is not null) { RememberLoose(loose); return; }
        var thread = _life.Threads.FirstOrDefault(t => t.Id == id);
        if (thread is not null) OpenDoorway(new Doorway("remember", $"What do you remember about {thread.Name}?", id));
    }

    [RelayCommand]
    private void BeginThread()
    {
        var name = BeginName.Trim();
        // A name made only of whitespace is rejected and the text box keeps its content.
        if (name.Length == 0) { Tell("Give the thread a name, even a rough one."); return; }
        // The id is made here and sent inside the edit so the new thread can be found in _life
        // afterwards.
        var id = Guid.NewGuid();
        var result = ChangeLife(Change("begin", new LegacyEdit(null, null, null, null, id, null, null, null, null, null, name, null, Gone: false, null, null, null, null, Year: null, Position: null, Lesson: null, Threads: null, Count: null, Anonymous: false, Suggestion: null)));
        // On failure BeginName is kept so the name can be corrected and tried again.
        if (!result.Ok) { Tell(result.Said); return; }
        BeginName = "";
        CloseMenus();
        // If no thread carries the new id, the lookup falls back to a case-insensitive match on
        // the cleaned name. If that fails too, nothing is focused.
        var made = _life.Threads.FirstOrDefault(t => t.Id == id)
                   ?? _life.Threads.FirstOrDefault(t => string.Equals(t.Name, LifeNames.CleanName(name), StringComparison.OrdinalIgnoreCase));
        ShowKnot();
        if (made is not null) Focus(made.Id);
        // While Offline, a note that the thread is kept locally until the next sync is added to
        // the result message.
        Tell(Offline ? result.Said + " Kept on this PC until the next sync." : result.Said);
    }

    /// <summary>
    /// Rows in order: the title, an optional adopted note, the preamble paragraphs, an optional
    /// motto, then each section as a numbered heading such as "3. Rights" followed by its blocks
    /// chosen by block type. An unknown block type becomes an empty paragraph.
    /// </summary>
    private static IReadOnlyList<CharterLine> Lines(CharterDoc doc)
    {
        var list = new List<CharterLine> { new("title", doc.Title) };
        if (doc.Adopted is { } adopted) list.Add(new CharterLine("note", adopted));
        list.AddRange(doc.Preamble.Select(p => new CharterLine("paragraph", CharterReader.Plain(p))));
        if (doc.Motto is { } motto) list.Add(new CharterLine("motto", CharterReader.Plain(motto)));
        foreach (var section in doc.Sections)
        {
            list.Add(new CharterLine("section", $"{section.Number}. {section.Title}"));
            foreach (var block in section.Blocks)
                list.Add(block switch
                {
                    CharterRule rule => new CharterLine("rule", CharterReader.Plain(rule.Text), rule.Label, Points: rule.Points.Select(CharterReader.Plain).ToList()),
                    CharterTerm term => Term(term.Text),
                    CharterSubheading sub => new CharterLine("subheading", sub.Text),
                    CharterParagraph paragraph => new CharterLine("paragraph", CharterReader.Plain(paragraph.Text)),
                    _ => new CharterLine("paragraph", "")
                });
        }
        return list;
    }

    private static CharterLine Term(string text)
    {
        // A head needs an opening "**" and a closing "**" after at least one character. For
        // "**Knot**: the whole", close is 6, the head is "Knot" and the rest is "the whole" once
        // leading colons and spaces are trimmed. "****x" or text with no closing marks falls
        // through to a plain term with no head.
        if (text.StartsWith("**", StringComparison.Ordinal) && text.IndexOf("**", 2, StringComparison.Ordinal) is var close && close > 2)
        {
            var word = text[2..close];
            var rest = CharterReader.Plain(text[(close + 2)..]).TrimStart(':', ' ');
            return new CharterLine("term", rest, Head: word);
        }
        return new CharterLine("term", CharterReader.Plain(text));
    }

    public bool IsPeopleOpen { get => Panel == Panel.People; set => Open(value ? Panel.People : Panel.None, Panel.People); }
    public bool IsPlacesOpen { get => Panel == Panel.Places; set => Open(value ? Panel.Places : Panel.None, Panel.Places); }

    public bool HasHolderPage => HolderPage is not null;
    public bool IsPersonOpen => HolderPage?.Kind == "person";
    public bool IsPlaceOpen => HolderPage?.Kind == "place";
    /// <summary>
    /// A null Journey counts as no match there, so only _life is checked.
    /// </summary>
    public bool HasHolderSelected => Selected is { } sel && ((Journey?.People.Any(p => p.Id == sel) ?? false) || (Journey?.Places.Any(p => p.Id == sel) ?? false) || _life.People.Any(p => p.Id == sel) || _life.Places.Any(p => p.Id == sel));
    /// <summary>A thread counts as selected if the id matches a thread in either the journey or the life.</summary>
    public bool HasThreadSelected => Selected is { } sel && ((Journey?.Threads.Any(t => t.Id == sel) ?? false) || _life.Threads.Any(t => t.Id == sel));
    public ObservableCollection<ThreadFileItem> HolderPhotos { get; } = [];
    /// <summary>
    /// Empty until a holder page is open; otherwise a parent and a child choice named after the
    /// page.
    /// </summary>
    public IReadOnlyList<LegacyChoice> LineageChoices => HolderPage is null ? [] : [new LegacyChoice("parent", "A parent of " + HolderPage.Name), new LegacyChoice("child", "A child of " + HolderPage.Name)];
    public string GatheredHeading => IsPlaceOpen ? "Connected stories" : "Stories, photos and letters";
    public string GatheredEmpty => IsPlaceOpen ? "Nothing yet." : "Nothing yet. Who was there? Often that question unlocks more than any date.";
    public string ThreadsHeading => IsPlaceOpen ? "Connected threads" : "Related threads";
    /// <summary>
    /// Empty without a page. A place page uses fixed wording, while any other page names the
    /// holder.
    /// </summary>
    public string NoThreadsSaid => HolderPage is { } page ? IsPlaceOpen ? $"No thread runs through here yet." : $"No thread connects {page.Name} to the knot yet." : "";
    public string MakeThreadLabel => HolderPage is { } page ? IsPlaceOpen ? $"Make {page.Name} a thread of its own" : $"Make {page.Name} a thread to recover" : "";
    public string PhotosSaid => IsPlaceOpen
        ? "Photos on this PC taken here, or whose folder or name mentions it. Read where they are; nothing is sent."
        : "Photos on this PC that show them, or whose folder or name mentions them. Read where they are; nothing is sent.";
    /// <summary>
    /// Only a person page marked Gone shows the empty chair.
    /// </summary>
    public bool ShowEmptyChair => IsPersonOpen && HolderPage?.Gone == true;
    /// <summary>
    /// The make-thread option shows for every place and for a gone person, but never for a living
    /// one.
    /// </summary>
    public bool ShowMakeThread => IsPlaceOpen || ShowEmptyChair;
    public bool HasPageSelected => HasThreadSelected || HasHolderSelected || HasJourneyFocused;

    [RelayCommand]
    private void ShowPeople()
    {
        CloseMenus();
        if (IsTableOpen) CloseTable();
        ShowChart = false;
        Panel = Panel.People;
    }

    private void LoadList(Panel which)
    {
        // Before the life is known, the waiting text is shown and the existing pages stay as they
        // are. Once known, the text is cleared and the chosen page is rebuilt at the current UTC
        // time.
        ListNotHere = _lifeKnown ? "" : LifeArrives;
        if (!_lifeKnown) return;
        // Any panel other than People rebuilds the places page.
        if (which == Panel.People) PeoplePage = LifePages.People(_life, DateTimeOffset.UtcNow);
        else PlacesPage = LifePages.Places(_life, DateTimeOffset.UtcNow);
    }

    private bool IsPlace(Guid id) => (Journey?.Places.Any(p => p.Id == id) ?? false) || _life.Places.Any(p => p.Id == id);

    [RelayCommand]
    private void ChooseHolder(Guid id)
    {
        // Without a Journey nothing happens, not even closing the panel.
        if (Journey is null) return;
        var place = IsPlace(id);
        Panel = Panel.None;
        // A place also turns the chart on before focusing. An id that is neither a place nor a
        // known person is not focused, though the panel still closes.
        if (place) ShowChart = true;
        if (place || Journey.People.Any(p => p.Id == id) || _life.People.Any(p => p.Id == id)) Focus(id);
    }
}
