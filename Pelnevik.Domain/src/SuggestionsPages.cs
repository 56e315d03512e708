namespace Pelnevik.Domain;

/// <summary>
/// Values compare as written, in lower case.
/// </summary>
public static class ShapeKinds
{
    public const string Place = "place";
    public const string Person = "person";
    public const string Time = "time";
    public const string Theme = "theme";
    public const string Thing = "thing";
    public const string Thread = "thread";
}

/// <summary>
/// The states a Suggestion moves through: it is shown, waits for a commission,
/// and can be declined. A decline is a state rather than a deletion, because the
/// point of declining is that the same two sides are not offered the same thing
/// again — the record of the decline is what makes it stay declined.
/// </summary>
public static class SuggestionStates
{
    /// <summary>
    /// These strings are the stored state values; Declined must stay distinct so the same offer is
    /// not made again.
    /// </summary>
    public const string Shown = "shown";
    public const string Waiting = "waiting";
    public const string Declined = "declined";
}
