namespace Pelnevik.Domain;

/// <summary>
/// The words of a journey's contribution model: who brings threads, claims, artifacts and sources into
/// it. "Invited" means a journey takes what it takes from the people who hold a responsibility there;
/// Lanterns, following and offering to help are open to everyone all the same.
/// </summary>
public static class ContributionRules
{
    /// <summary>
    /// Says and Refusal compare against these stored values. Any other value gets empty words from
    /// Says.
    /// </summary>
    public const string Open = "open";
    /// <summary>
    /// Only this value can make Refusal return words. Every other model lets a contribution
    /// through.
    /// </summary>
    public const string Invited = "invited";

    /// The model's name.
    public static string Name(string model) => JourneyStates.Contributions(model);

    /// What it means, said under the choice.
    public static string Says(string model) => model switch
    {
        Open => "Anyone signed in may offer threads, artifacts, claims and sources. Its Founder and Stewards review them.",
        Invited => "Only people who hold a responsibility here contribute. Anyone may still light Lanterns, follow it and offer to help.",
        _ => ""
    };

    /// <summary>
    /// The words a contribution is refused with, or null if <paramref name="model"/> lets someone in
    /// anyway (an open journey, or someone holding a responsibility).
    /// </summary>
    public static string? Refusal(string title, string model, string role) =>
        model != Invited || JourneyRoles.IsHeld(role) ? null
        : title + " takes contributions by invitation: offer to help, and its Founder or a Steward will answer.";

    /// <summary>
    /// This is the order in which the models are offered as a choice.
    /// </summary>
    public static readonly string[] All = { Open, Invited };
}
