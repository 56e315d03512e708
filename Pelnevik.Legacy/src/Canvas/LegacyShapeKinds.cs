namespace Pelnevik.Legacy.Canvas;

/// <summary>The six names a shape star wears — the only vocabulary a reader sees.</summary>
public static class LegacyShapeKinds
{
    /// <summary>
    /// These strings are compared directly by Named, so Place and Thread must keep their values.
    /// </summary>
    public const string Place = "place";
    public const string Person = "person";
    public const string Time = "time";
    public const string Theme = "theme";
    public const string Thing = "thing";
    public const string Thread = "thread";
}
