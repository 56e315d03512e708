/*
 * Maps a thread name to a reflective question. A few fixed names get their own question, and any
 * other name gets a generic question built around it.
 */
namespace Pelnevik.Domain;

/// <summary>Rough reflections for common thread names.</summary>
public static class Reflections
{
    public static string For(string name)
    {
        // Invariant lowercasing makes the match ignore case, so "Family History" matches, but
        // extra spaces or other wordings fall to the default.
        var lower = name.ToLowerInvariant();
        // The default arm uses the name as passed in, not the lowercased copy.
        return lower switch
        {
            "write a book" or "writing" =>
                "If nobody ever saw it, would you still want to write it?",
            "family history" =>
                "What story would be lost if you never recovered it?",
            "mentorship" =>
                "Who are you already teaching without realizing it?",
            "legacy" =>
                "What keeps showing up when you imagine the future?",
            "service" =>
                "Who did you become by serving?",
            "self worth" =>
                "When did you first believe you were capable?",
            "curiosity" =>
                "What question has followed you the longest?",
            "faith" =>
                "What has your faith held for you that nothing else could?",
            "family" =>
                "What do you hope your family remembers?",
            _ =>
                $"What keeps bringing {name} back?"
        };
    }
}
