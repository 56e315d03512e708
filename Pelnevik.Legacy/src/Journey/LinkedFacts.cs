namespace Pelnevik.Legacy.Journey;

/// <summary>A day, a position and the place names that can link two records.</summary>
public sealed record LinkedFacts(DateOnly? Day, double? Latitude, double? Longitude, IReadOnlyList<string> Names);
