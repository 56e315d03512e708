namespace Pelnevik.Domain;

/// <summary>The raw material for two things: a holder's "Also around" reach, and a story's "Also in the archive" companions. Each is what your own link statements say lives in the archive around this one, nearest first, listed for you to open.</summary>
public sealed record HolderFacts(Guid Id, string Name, IReadOnlyList<(Guid Id, string Title)> Threads, IReadOnlyList<Guid> ArtifactIds, int Stories, int Mentioned, int People, int? FirstYear, int? LastYear, DateTimeOffset? LastTouched)
{
    /// <summary>Threads connected to it: how many threads it is part of.</summary>
    public int Influence => Threads.Count;
}

/// <summary>The People view: each person with their vital facts already connected, and just this, for you to build on: who is closest (reached through time with them), who your archive returns to most, who you have met since you last looked, who you have left unfinished (their thread refused), who you have not yet met (an empty chair, still empty), and who is new to you. A read only window: nothing recorded, nothing changes.</summary>
public sealed record PeopleView(
    int Count,
    IReadOnlyList<(PersonRow Person, HolderFacts Facts)> Closest,
    IReadOnlyList<(PersonRow Person, HolderFacts Facts)> Influential,
    IReadOnlyList<(PersonRow Person, HolderFacts Facts, string By)> Rediscovered,
    IReadOnlyList<(PersonRow Person, int Refused)> Unfinished,
    IReadOnlyList<(PersonRow Person, HolderFacts Facts)> EmptyChair,
    IReadOnlyList<(PersonRow Person, HolderFacts Facts)> Recent);

/// <summary>The Places view: the same constellation, the archive's influence map (places most bound up in the stories between one another, the map read without the map picture), the places you were once closest to, places your records reach but you have never yet opened, and the place you have barely seen.</summary>
public sealed record PlacesView(
    int Count,
    IReadOnlyList<(PlaceRow Place, HolderFacts Facts)> Influential,
    IReadOnlyList<PlaceRow> Map,
    IReadOnlyList<(PlaceRow Place, HolderFacts Facts)> Hidden,
    IReadOnlyList<(PlaceRow Place, HolderFacts Facts)> EmptyLot,
    IReadOnlyList<PlaceRow> Forgotten,
    IReadOnlyList<(PlaceRow Place, HolderFacts Facts)> Recent);
