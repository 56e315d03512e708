using System;
using System.Collections.Generic;
using System.Linq;
using Pelnevik.Domain;
using Pelnevik.Legacy.Contracts;

namespace Pelnevik.Legacy.App.ViewModels;

/// <summary>One paper, in plain language, for the user on the Help screen to read.</summary>
public sealed record JourneyStep(int Number, string Name, bool Done, bool Here)
{
    /// <summary>
    /// Being here wins over being done, so a step that is both reads ", where it is now"; step 2
    /// named Filing and here reads "2. Filing, where it is now".
    /// </summary>
    public string Said => $"{Number}. {Name}{(Here ? ", where it is now" : Done ? ", done" : "")}";
}

/// <summary>One line of the closed book, the wording and what stood around it.</summary>
public sealed class LanternEntry
{
    public LanternEntry(string headline, string? note, DateTimeOffset at,
        IReadOnlyList<string>? since = null, Guid? thread = null, Guid? shared = null)
    {
        Headline = headline;
        // The note is wrapped in curly quotes once, here, so the spoken line and the shown note
        // agree.
        Note = note is null ? null : $"“{note}”";
        // The time is turned to local before formatting, so the date shown is the user's own day,
        // such as "March 4, 2025".
        When = at.ToLocalTime().ToString("MMMM d, yyyy");
        // A missing list becomes empty, so Since is never null and HasSince can count it directly.
        Since = since ?? [];
        Thread = thread;
        Shared = shared;
    }

    public string Headline { get; }
    public string? Note { get; }
    public string When { get; }
    public IReadOnlyList<string> Since { get; }
    public Guid? Thread { get; }

    /// <summary>True for the line that says nothing came to notice between fixes.</summary>
    public bool Quiet => LanternRules.IsQuiet(Since);

    /// <summary>Whether there really is anything for the user to read.</summary>
    public bool HasSince => Since.Count > 0 && !Quiet;

    /// <summary>The one line read instead of things, on a fix nothing validated since.</summary>
    public string? QuietSaid => !Quiet ? null : Since[0];

    /// <summary>The ring the fix was lifted onto, or null for one held only here.</summary>
    public Guid? Shared { get; }

    /// <summary>What is read back for this line.</summary>
    public string Said => Headline + (Note is null ? "" : " " + Note);
}

/// <summary>One request the Help desk may answer on the boss's terms.</summary>
public sealed record LeadOfferItem(Guid Request, string Says, string? Note)
{
    /// <summary>What is read back for this line.</summary>
    public string Said => Note is null ? Says : $"{Says} “{Note}”";
}

/// <summary>One person who could hold a role, their name in plain language for the user.</summary>
public sealed record PeopleHolderItem(string Ref, string Name, string Role, bool CanEnd)
{
    public string Said => Name;
    public string EndLabel => LeadRules.EndLabel(Name, Role);
}

/// <summary>One kind of role, who holds it and what it means, for the Help screen to read.</summary>
public sealed record PeopleRoleItem(string Plural, string Says, IReadOnlyList<PeopleHolderItem> People)
{
    public bool NoneYet => People.Count == 0;
    /// <summary>
    /// An empty role reads "None yet" in place of names, then the meaning follows after a full
    /// stop.
    /// </summary>
    public string Said => $"{Plural}: {(People.Count == 0 ? "None yet" : string.Join(", ", People.Select(p => p.Name)))}. {Says}";
}
