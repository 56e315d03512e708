namespace Pelnevik.Legacy.Contracts;

/// <summary>
/// Key and Name are separate strings, so a selected Key can be matched while Name changes.
/// </summary>
public sealed record LegacyChoice(string Key, string Name);
