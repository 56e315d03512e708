// Links: the lines drawn between what a person has kept.
//
// The lines drawn between Threads read as sentences: A "shaped" B, "was inherited by", "led to",
// "is connected to". The form is stored on the line.

namespace Pelnevik.Domain;

/// <summary>
/// Names for the ends of a line and the forms a line takes; the values are stored strings, so
/// renaming one strands stored lines.
/// </summary>
public static class Links
{
    public const string Thread      = "thread";
    public const string Artifact    = "artifact";
    public const string Person      = "person";
    public const string Place       = "place";
    public const string Lesson      = "lesson";
    public const string World       = "world";
    public const string OwnExpedition = "own-expedition";

    /// <summary>
    /// Each of these four must have an entry in ThreadKinds, or Describe reads it as "is connected
    /// to". A missing key gives a default tuple whose Verb is null, which triggers that fallback.
    /// </summary>
    public const string Influenced = "influenced";
    public const string Inherited  = "inherited";
    public const string Led        = "led";
    public const string Related    = "related";

    /// <summary>
    /// The words drawn alongside a line: "A shaped B", "A was inherited by B", "A led to B",
    /// "A is connected to B". An unknown kind reads as "is connected to".
    /// </summary>
    public static string Describe(string kind) =>
        ThreadKinds.FirstOrDefault(k => k.Kind == kind).Verb ?? "is connected to";

    public const string In = "in";

    // The lines drawn between people.
    public const string ParentOf   = "parent-of";
    public const string AppearsIn  = "appears-in";

    public const string TaughtBy = "taught-by";

    /// <summary>
    /// Hand-over forms, then the three states of a suggested line.
    /// </summary>
    public const string PassedTo = "passed-to";
    public const string InheritedFrom = "inherited-from";
    public const string ShapedBy      = "shaped-by";
    public const string Accepted  = "accepted";
    public const string Suggested = "suggested";
    public const string Dismissed = "dismissed";

    // The forms a line between two Threads can take.
    //
    // Each reads as "From <verb> To"
    public static readonly (string Kind, string Verb)[] ThreadKinds =
    {
        (Influenced, "shaped"),
        (Inherited,  "was inherited by"),
        (Led,        "led to"),
        (Related,    "is connected to"),
    };
}
