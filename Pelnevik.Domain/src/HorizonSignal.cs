namespace Pelnevik.Domain;

/// <summary>A year paired with an excerpt of text.</summary>
public sealed record HorizonSignal(int Year, string Excerpt);
