namespace Pelnevik.Legacy.App.ViewModels;

/// <summary>One thread a journey could join — the picker's rows for the Link dialog.</summary>
public sealed record LinkThreadChoice(Guid Id, string Name);
