using Pelnevik.Legacy.Journey;

namespace Pelnevik.Legacy.App.ViewModels;

/// <summary>A copy the workstation has noticed — not yet fetched, but one "Copy all new copies" will bring home.</summary>
public sealed record PendingCopy(string Path, string Url);

/// <summary>One thing the machine has suggested — what it says, why, and whether you can take it back.</summary>
public sealed record HelpSuggestionItem(Guid Suggestion, string Says, string? Note, bool CanTakeBack)
{
    /// <summary>What the authority said, followed by the quoted note when there is one.</summary>
    public string Said => Note == null ? Says : Says + ". “" + Note + "”";
}

/// <summary>One thing the machine has asked — the journey it worked from, the question, and the lead's answer when there is one.</summary>
public sealed record HelpAskedItem(Guid Journey, Guid Request, string Says, string? Note)
{
    /// <summary>What the lead said, followed by the quoted note when there is one.</summary>
    public string Said => Note == null ? Says : Says + " “" + Note + "”";
}
