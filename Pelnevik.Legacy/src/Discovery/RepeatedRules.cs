/*
 * Builds the wording for repeated-name suggestions. KeyPrefix marks their keys, and
 * SuggestionFrom.Of reads those keys as gathered.
 */
namespace Pelnevik.Legacy.Discovery;

/// <summary>
///     The wording and decisions behind "Pelnevik found these repeated names".
/// </summary>
public static class RepeatedRules
{
    public const string KeyPrefix = "named:";

    public static string Appears(string name)
    {
        return $"{name} appears throughout your Journey.";
    }

    public static string Asks(bool person)
    {
        return person ? "Would you like Pelnevik to remember them?" : "Would you like Pelnevik to remember it?";
    }

    public static string Evidence(int things, IReadOnlyCollection<int> years)
    {
        // Years appear only when two or more are given; 5 and {1950, 1962} gives "Named in 5
        // things you have gathered, from 1950 to 1962."
        return $"Named in {things} things you have gathered" +
               (years.Count >= 2 ? $", from {years.Min()} to {years.Max()}." : ".");
    }
}
