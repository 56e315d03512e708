namespace Pelnevik.Legacy.Sorting;

/// <summary>The five precedences of a caption's source.</summary>
public enum CaptionSource
{
    /// <summary>
    /// Declared order is the precedence; reordering changes values and ranking.
    /// </summary>
    Yours,
    Spoken,
    InThePhoto,
    Moment,
    Drafted,
}
