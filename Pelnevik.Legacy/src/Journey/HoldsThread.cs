namespace Pelnevik.Legacy.Journey;

/// <summary>One thread the writer holds in mind apart from concerns
/// (held.thread, held.orphan). A missing person folds to the bare title.
/// <see cref="Said"/> is the Thread sentence joined with By when it
/// holds.</summary>
public sealed record HoldsThread(string Thread, string? By)
{
    /// <summary>
    /// A null By leaves the bare Thread; an empty By still adds a trailing ", ".
    /// </summary>
    public string Said => By is null ? Thread : Thread + ", " + By;
}
