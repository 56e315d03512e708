namespace Pelnevik.Legacy.Journey;

/// <summary>One page of the Journal: its blocks, in the order they are laid on the sheet.</summary>
public sealed record JournalPage(IReadOnlyList<JournalBlock> Blocks);
