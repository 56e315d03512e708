namespace Pelnevik.Domain;

/// <summary>A named slice of the timeline.</summary>
public sealed record Period(string Name, int From, int To, string Summary);
