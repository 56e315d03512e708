using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Pelnevik.Domain;

/// <summary>
/// The two ways a suggestion can be phrased. A named suggestion names its subject; a pattern is a subject
/// people fill with their own.
/// </summary>
public static class SuggestionSorts
{
    /// <summary>
    /// These two strings are the stored values of a suggestion's sort. Any other string fails
    /// SuggestionSorts.Is.
    /// </summary>
    public const string Named = "named";
    public const string Pattern = "pattern";

    /// <summary>True for one of the two sorts.</summary>
    public static bool Is(string? sort) => sort == Named || sort == Pattern;
}

/// <summary>
/// The hard rules on a posted suggestion, held in one place. The checks point things out and never change the title.
/// </summary>
public static partial class SuggestionRules
{
    /// <summary>
    /// This is the highest character count, by its name, for what a suggestion says. It is used
    /// only by code outside this file.
    /// </summary>
    public const int SaysMax = 240;

    /// <summary>
    /// Whole words only, in any letter case. "Families" matches, but "familial" and "householder"
    /// do not.
    /// </summary>
    [GeneratedRegex(@"\b(family|families|clan|household)\b", RegexOptions.IgnoreCase)]
    private static partial Regex FamilyWord();

    /// <summary>The first thing wrong with a draft, or null when it can be published as it stands.</summary>
    public static string? Problem(ExploreBranch? branch, string title, string sort)
    {
        // The checks run in a fixed order, and only the first problem found is returned.
        if (branch is null) return "That is not one of Explore's branches.";
        if (!SuggestionSorts.Is(sort)) return "Say whether it is a named subject or a pattern people fill with their own.";
        var titleProblem = ExpeditionTitles.Problem(title);
        if (titleProblem is not null) return titleProblem;
        // A named subject in a branch that holds only patterns is refused. The flag is set only on
        // "ancestors" and "heirlooms" among the branches listed.
        if (sort == SuggestionSorts.Named && branch.PatternsOnly)
            return branch.Name + " holds only patterns: subjects a person fills with their own, never a named person or family.";
        return null;
    }

    /// <summary>Things the editor ought to look at before posting, phrased as the boundary rather than as a decision already made.</summary>
    public static IReadOnlyList<string> Checks(ExploreBranch branch, string title, string sort)
    {
        var checks = new List<string>();
        // Patterns are never flagged. Only a named subject can name a private person or family.
        if (sort != SuggestionSorts.Named) return checks;

        // The first KindRule entry is the "people" world. Any named suggestion in a people branch
        // gets this flag, whatever its title says.
        if (branch.Kind == ExploreMap.KindRule[0].Kind)
            checks.Add("Names a person: only a public figure in public life, or someone who died 50 years ago or more.");
        // This flag depends only on the title, so it can be added alongside the people flag. A
        // named title in any world that uses a family word is flagged.
        if (FamilyWord().IsMatch(title))
            checks.Add("Names a family: families count as private people unless they are historic public families.");

        return checks;
    }
}
