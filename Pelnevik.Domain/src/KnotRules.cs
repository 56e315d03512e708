/*
 * Holds the fixed wording for beginning a thread: a heading, a lead, a prompt to name it, and two
 * messages built from the thread's name.
 */
namespace Pelnevik.Domain;

/// <summary>The words a knot shows, everywhere it is offered. One source.</summary>
public static class KnotRules
{
    public const string BeginHeading = "Begin a thread";

    public const string BeginLead =
        "Not a project. Not a journey. A thread: a person, a question, a chapter, " +
        "something you keep coming back to.";

    public const string NameIt = "Give the thread a name, even a rough one.";

    /// <summary>
    /// The name is inserted exactly as given, with no trimming.
    /// </summary>
    public static string Begun(string name) => $"{name} is a thread now. Gather what you remember.";

    public static string AlreadyYours(string name) => $"{name} is already a thread of yours.";
}
