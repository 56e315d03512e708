namespace Pelnevik.Legacy.Sorting;

/// <summary>
/// A caption somebody typed, kept as typed, with where it came from.
/// </summary>
public sealed record CaptionKept(string Text, string Origin);

/// <summary>
/// The caption that gets shown, with where it came from.
/// </summary>
public sealed record CaptionShown(string Text, CaptionSource Source)
{
    /// <summary>
    /// What somebody is told about the caption, in their own words.
    /// </summary>
    public string Said => Source switch
    {
        CaptionSource.Yours => "Your caption for this photo.",
        CaptionSource.Spoken =>
            "What you said about it, written down by this PC. Correct anything it heard wrong, then keep it.",
        CaptionSource.InThePhoto =>
            "The words already in the photo. Keep them, or write your own.",
        CaptionSource.Moment => "The caption you gave the whole moment. Write one for this photo if it needs its own.",
        _ when Text.Length == 0 =>
            "Nothing says when or where it was taken. Write what you know.",
        _ =>
            "Drafted from when and where it was taken, and the names in it. Nothing is kept until you keep it.",
    };
}

/// <summary>
/// What a caption for a photo can be drafted from, settled once and handed to
/// every photograph being written rather than asked for each one: the towns
/// known to the gazetteer and the places already recorded.
/// </summary>
public sealed record CaptionContext(
    Places.Gazetteer? Towns,
    IReadOnlyList<Contracts.LegacyEntity> Places)
{
    /// <summary>
    /// Used when there is nothing to draft from: no gazetteer and no recorded places. Places is an
    /// empty array rather than null, so callers can enumerate it without checking. This one
    /// instance is shared by every caller, and a record with these values compares equal to it.
    /// </summary>
    public static readonly CaptionContext None = new(null, Array.Empty<Contracts.LegacyEntity>());
}
