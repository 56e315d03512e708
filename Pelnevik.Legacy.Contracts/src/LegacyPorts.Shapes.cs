namespace Pelnevik.Legacy.Contracts;

/// <summary>One change in a commit, of a given kind, with the record, edit, expedition or arrangement it carries.</summary>
public sealed record LegacyChange(Guid Id, string Kind, DateTimeOffset At,
	Guid? Expedition = null, LegacyNewRecord? Record = null, LegacyEdit? Edit = null,
	LegacyNewExpedition? Begin = null, LegacyArrangement? Arrangement = null);
