using Pelnevik.Legacy.Journey;

namespace Pelnevik.Legacy.App.ViewModels;

/// <summary>One thing two linked journeys share — a person or a source — with both sets of proof and a Connect button where they are not yet one thing.</summary>
public sealed record SharedMatchItem(SharedMatch Match, bool Connected)
{
    /// <summary>Person or Source.</summary>
    public string Kind => Match.Kind;

    /// <summary>The shared name and the linked journey it also appears in.</summary>
    public string Title => Match.Name + ", also in " + Match.OtherName;

    /// <summary>What this journey's own records say.</summary>
    public string Here => "Here: " + string.Join("; ", Match.Here.Select(e => e.Title + " (" + e.From + ")"));

    /// <summary>What the linked journey's records say.</summary>
    public string There => "In " + Match.OtherName + ": " + string.Join("; ", Match.There.Select(e => e.Title + " (" + e.From + ")"));

    // Nothing stands between the two lists until somebody decides that they are the same thing.
    public bool CanConnect => !Connected;
}
