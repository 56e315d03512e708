using System.Text.RegularExpressions;

namespace Pelnevik.Domain;

/// <summary>
/// Local, defensible text matching used to surface relationships, places, dates and
/// values across the journal. This never invents a fact: the UI shows what matched and
/// where in your own words.
/// </summary>
public static class Mentions
{
    /// <summary>Every occurrence of <paramref name="name"/>, with a snippet around it.</summary>
    public static IReadOnlyList<string> Find(string text, string name)
    {
        // Names shorter than three characters after trimming return nothing, since one or two
        // letters would match inside too much ordinary text.
        if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(name) || name.Trim().Length < 3)
            return Array.Empty<string>();

        // whole-word, case-insensitive, tolerant of a trailing possessive
        string pattern = @"(?<![\p{L}\p{N}])" + Regex.Escape(name.Trim()).Replace(@"\ ", @"[\s\-]+") + @"(?:s|'s)?(?![\p{L}\p{N}])";
        // Matches are returned in text order, one excerpt per occurrence, so a name said twice
        // yields two entries even when the excerpts overlap.
        var hits = new List<string>();
        foreach (Match m in Regex.Matches(text, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            hits.Add(Excerpt(text, m.Index, m.Length));
        return hits;
    }

    /// <summary>
    /// Takes up to 60 characters on each side of the match, clamped to the text bounds. For a match
    /// at 10 of length 4 in 200 characters, the slice is 0 to 74.
    /// </summary>
    public static string Excerpt(string text, int index, int length, int around = 60)
    {
        int start = Math.Max(0, index - around), end = Math.Min(text.Length, index + length + around);
        string seg = text[start..end].Replace('\n', ' ').Replace('\r', ' ').Trim();
        // An ellipsis marks each side that was cut, so a slice starting at 0 gets no leading mark.
        return (start > 0 ? "…" : "") + seg + (end < text.Length ? "…" : "");
    }

    /// <summary>
    /// Only 1800–2099 can match, and the lookarounds stop a year being taken from inside a longer
    /// number such as 119845.
    /// </summary>
    static readonly Regex YearPattern = new(@"(?<!\d)(1[89]\d\d|20\d\d)(?!\d)", RegexOptions.Compiled);

    /// <summary>Earliest and latest four-digit years in the text (1800s–now+1).</summary>
    public static (int? From, int? To) Years(string text, int? thisYear = null)
    {
        if (string.IsNullOrWhiteSpace(text)) return (null, null);
        int now = thisYear ?? DateTime.UtcNow.Year;
        // Years beyond next year are dropped, so a 2099 in the text does not stretch the range.
        var years = YearPattern.Matches(text).Select(m => int.Parse(m.Value)).Where(y => y <= now + 1).ToList();
        if (years.Count == 0) return (null, null);
        // A single year gives From only; To stays null rather than repeating the same year.
        return (years.Min(), years.Count > 1 ? years.Max() : null);
    }

    /// <summary>Themes that appear in the text, by keyword (case-insensitive, word boundary-ish).</summary>
    public static IReadOnlyList<string> ThemesIn(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return Array.Empty<string>();
        // Punctuation and whitespace runs become single spaces and the text is padded, so " word " finds words at the edges.
        // Hyphens and apostrophes are kept so "self-worth" and "who i am" still match.
        string lower = " " + Regex.Replace(text.ToLowerInvariant(), @"[^\p{L}\p{N}\-']+", " ") + " ";
        // Themes come back in list order, each at most once.
        return Themes.Where(t => t.Words.Any(w => lower.Contains(" " + w + " "))).Select(t => t.Theme).ToList();
    }

    /// <summary>The shared theme vocabulary. Both read-side surfacing (which lessons fit a
    /// patch) and write-side tagging (which lessons belong to a session or reflection) use
    /// this same list, so a word that surfaces a lesson also earns the lesson a tag.</summary>
    public static readonly (string Theme, string[] Words)[] Themes =
    {
        ("Service",      new[]{"serve","served","serving","service","navy","army","marines","military","enlisted","deployment","deployed","volunteer"}),
        ("Family",       new[]{"family","daughter","son","wife","husband","mother","father","mom","dad","grandfather","grandmother","children","kids"}),
        ("Self Worth",   new[]{"self worth","self-worth","worthy","capable","proud of myself","believe in myself","good enough"}),
        ("Confidence",   new[]{"confidence","confident","courage","brave"}),
        ("Faith",        new[]{"faith","church","god","prayer","pray","believe"}),
        ("Curiosity",    new[]{"curious","curiosity","wonder","learn","learning","explore","exploring"}),
        ("Legacy",       new[]{"legacy","leave behind","remembered","pass on","pass down","generations"}),
        ("Mentorship",   new[]{"mentor","mentored","mentoring","taught","teaching","coach","coached"}),
        ("Leadership",   new[]{"lead","leader","leadership","led the","in charge","command"}),
        ("Work Ethic",   new[]{"hard work","work ethic","worked hard","never quit","finish what"}),
        ("Belonging",    new[]{"belong","belonging","home","fit in","outsider"}),
        ("Identity",     new[]{"identity","who i am","who i was","heritage","name"}),
        ("Entrepreneurship", new[]{"business","started a company","my own company","entrepreneur","customers"}),
        ("Writing",      new[]{"write","writing","book","wrote","story down"}),
        ("Loss",         new[]{"lost","loss","died","passed away","funeral","grief"}),
        ("Adventure",    new[]{"adventure","travel","sailing","sea","journey","road trip"}),
        ("Purpose",      new[]{"purpose","meaning","why i","reason to"}),
        ("Retirement",   new[]{"retire","retired","retirement"}),
    };
}
