// Looking again - the words around a Thread's Expedition.
//
// A Thread's Expedition is read again each time its Founder or a Steward presses "Look again".
// These are the sentences said about that asking.

namespace Pelnevik.Domain;

/// <summary>
/// Fixed sentences and counted sentences around asking an Expedition to read again. Each counted
/// method picks singular wording only for exactly 1 and plural for every other count. Waits with 0
/// unread tells apart a finished reconstruction from sources that are read but not yet
/// reconstructed. Read with 0 sources still reports a reconstruction, for an asking that rebuilt
/// without reading anything new. The title is inserted as given, so it should already be
/// display-ready. ChangedSince covers sources edited after they were read; those are picked up by
/// the next asking, not the current one. NothingNew and Waits both measure newness against the
/// Expedition's last look.
/// </summary>
public static class LookAgainRules
{
    /// <summary>
    /// The button a Founder or a Steward presses to ask the Expedition to look again.
    /// </summary>
    public const string Button = "Look again";

    /// <summary>
    /// What is said when the Expedition has already been asked and has not finished yet.
    /// </summary>
    public const string AlreadyReading = "The Expedition is already reading.";

    /// <summary>
    /// What is said when an Expedition with nothing new in it is asked.
    /// </summary>
    public const string NothingNew =
        "Nothing new to read since the Expedition last looked. A thread contributed to it, or "
        + "something added to one, is read.";

    /// <summary>
    /// What is said when an Expedition's last asking ended before it finished.
    /// </summary>
    public const string Stopped =
        "The Expedition stopped before it finished. A steward can ask it to look again.";

    /// <summary>
    /// What a person who neither made an Expedition nor stewards its Thread is told: the
    /// button is for its Founder and a Steward.
    /// </summary>
    public const string NotYours =
        "Its Founder or a Steward asks the Expedition to look again.";

    /// <summary>
    /// What is said of the button before an Expedition has begun at all.
    /// </summary>
    public const string NotUnderway =
        "An Expedition looks again once it is under way.";

    /// <summary>
    /// The sentence where there is nothing yet for the Expedition to read.
    /// </summary>
    public const string NothingContributed =
        "Nothing has been contributed yet. When people contribute their threads, the "
        + "Expedition reads every source gathered in them.";

    /// <summary>
    /// What is said when an Expedition has gone from pelnevik.world since the page was opened.
    /// </summary>
    public const string Gone =
        "That journey is not on pelnevik.world any more.";

    /// <summary>
    /// The sentence where the Expedition read, but the reading could not be kept.
    /// </summary>
    public const string NotKept =
        "What the Expedition read could not be kept. Ask it to look again.";

    /// <summary>
    /// The sentence under the Expedition's reconstruction: sources are read by their words,
    /// on this PC - not by what is inside a picture or a document.
    /// </summary>
    public const string OnThisPc =
        "Legacy reads each new or changed source by its words, here on this PC, and "
        + "reconstructs what its sources hold. What is inside a picture or a document is "
        + "not read here.";

    /// <summary>
    /// The sentence on the Expedition while its sources are being read - countable, so it
    /// is said in its true number.
    /// </summary>
    public static string Reading(int sources) => sources == 1
        ? "The Expedition is reading 1 source."
        : $"The Expedition is reading {sources} sources.";

    /// <summary>
    /// The line a Thread carries about its Expedition, said in its true number: sources
    /// still to be read, or what is kept.
    /// </summary>
    public static string Waits(int unread, bool reconstructed) => unread switch
    {
        0 when reconstructed => "Nothing new since the Expedition last looked.",
        0                    => "Its sources are read. What they hold is not reconstructed yet.",
        1                    => "1 source is new or changed since the Expedition last looked.",
        _                    => $"{unread} sources are new or changed since the Expedition last looked.",
    };

    /// <summary>
    /// What is said when an asking has read, in its true number.
    /// </summary>
    public static string Read(int sources, string title) => sources switch
    {
        0 => $"The Expedition reconstructed what {title} holds from its sources.",
        1 => $"The Expedition read 1 new or changed source and reconstructed what {title} holds.",
        _ => $"The Expedition read {sources} new or changed sources and reconstructed what {title} holds.",
    };

    /// <summary>
    /// The line on a Thread whose sources changed again after they were read: the next
    /// asking reads the new text.
    /// </summary>
    public static string ChangedSince(int sources) => sources == 1
        ? "1 source changed again after it was read: it is read the next time the Expedition looks."
        : $"{sources} sources changed again after they were read: they are read the next "
          + "time the Expedition looks.";
}
