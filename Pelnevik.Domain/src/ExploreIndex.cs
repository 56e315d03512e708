namespace Pelnevik.Domain;

/// <summary>How many Expeditions and how many Suggestions a branch of the Explore tree holds.</summary>
public sealed record BranchCount(ExploreBranch Branch, int Expeditions, int Suggestions)
{
    /// <summary>The two together.</summary>
    public int All => Expeditions + Suggestions;
}

/// <summary>One place on the Explore index, and how many Expeditions sit in it.</summary>
public sealed record PlaceCount(string Place, int Expeditions);
