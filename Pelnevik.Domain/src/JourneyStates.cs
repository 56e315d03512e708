/*
 * Maps stored journey state strings and contribution models to the words shown for them, along
 * with the zero-padded journey number and the one-line status.
 */
namespace Pelnevik.Domain;

public static class JourneyStates
{
    public const string Potential = "potential";
    public const string Charted = "charted";
    public const string Proposed = "proposed";
    public const string Active = "active";

    /// <summary>
    /// Any state not listed, including "potential" itself, reads "Potential".
    /// </summary>
    public static string Name(string state) => state switch
    {
        Active => "Expedition",
        Proposed => "Founded",
        Charted => "Seeking Founder",
        _ => "Potential",
    };

    /// <summary>
    /// Only proposed and active journeys have a Founder.
    /// </summary>
    public static bool HasFounder(string state) => state is Proposed or Active;

    /// <summary>
    /// A null number gives an empty string. The number is padded to three digits, so 7 gives "No.
    /// 007" and 1234 gives "No. 1234".
    /// </summary>
    public static string Number(int? n) =>
        n is not { } given ? "" : $"No. {given:000}";

    /// <summary>
    /// Unlike Name, potential and unknown states read "Founded" here.
    /// </summary>
    public static string Stage(string state, int? number) => state switch
    {
        Active => "Expedition " + Number(number),
        Charted => "Charted",
        _ => "Founded",
    };

    /// <summary>
    /// Where a journey stands, in one line.
    /// Publishing is a separate fact laid over that stage.
    /// </summary>
    public static string Status(string state, int? number, bool published) =>
        $"{Stage(state, number)}{(published ? " · Published" : "")}";

    /// <summary>
    /// Any model other than "open" or "invited" gives an empty string.
    /// </summary>
    public static string Contributions(string model) => model switch
    {
        "open" => "Open",
        "invited" => "By invitation",
        _ => "",
    };
}
