/*
 * Immutable view records that turn stored rows into ready-made strings and flags for display.
 * HorizonCardView derives nearly everything from its Section string: the section picks the status
 * text, the rest label and which actions are offered, and beyond-reach switches most of them off.
 * FutureLetterView and PossibleFuture each build one sentence, and PossibleFuture maps its two
 * properties to lowercase JSON names.
 */
using System.Text.Json.Serialization;

namespace Pelnevik.Domain;

// What the threads screen is drawn from.
public sealed record HorizonCardView(
    ThreadRow Thread,
    string Section,            // "approaching" · "unfinished" · "emerging" · "calling" · "beyond-reach"
    int Layer,
    string Summary,
    IReadOnlyList<NamedThread> ConnectedTo,
    IReadOnlyList<HorizonSignal> Signals,
    IReadOnlyList<int> SignalYears,
    IReadOnlyList<string> Worlds,
    string WhyThisMatters,
    string Reflection,
    bool Resting,
    string LastActive)
{
    public bool Beyond => Section == "beyond-reach";
    public bool Unfinished => Section == "unfinished";
    // Noticed while not yet acknowledged.
    public bool Noticed => !Thread.Acknowledged;

    // An unfinished thread still in the knot is drawn as dormant. Every other kind wears its own state.
    public string DrawnState => Unfinished && Lifecycle.InKnot(Thread.State) ? "dormant" : Thread.State;

    /// <summary>
    /// Beyond-reach reads "Undefined"; unfinished reads "Put away" once ArchivedAt is set, else
    /// "Dormant"; every other section is named from DrawnState through Lifecycle.Name.
    /// </summary>
    public string Status => Beyond ? "Undefined" : Unfinished ? (Thread.ArchivedAt != null ? "Put away" : "Dormant") : Lifecycle.Name(DrawnState);
    /// <summary>
    /// A null LastActive drops the prefix; otherwise it leads the summary followed by ". ".
    /// </summary>
    public string SummaryLine => (Unfinished && LastActive != null ? LastActive + ". " : "") + Summary;
    public string RestLabel => Section == "emerging" ? "Let it develop" : Section == "calling" ? "Not yet" : "Not now";
    public bool CanTellMore => Section is "approaching" or "calling";
    public string MayCross => ConnectedTo.Count > 0 && !Unfinished ? "If you pull it, it may cross: " + string.Join(", ", ConnectedTo.Select(x => x.Name)) + ". Not predictions. Possible intersections." : "";

    public string Signal(HorizonSignal s) => $"{s.Year} “{s.Excerpt}”";
    public IReadOnlyList<string> SignalLines => Signals.Select(Signal).ToList();
    public string TemperatureName => Thread.Temperature is { } temperature ? Lifecycle.TemperatureName(temperature) : null;
    public string NoticedSaid => Noticed ? "Pelnevik noticed" : null;
    public bool HasConnected => !Beyond && ConnectedTo.Count > 0;
    // Only for an emerging thread with no connections: the worlds it appears in.
    public string AppearsIn => !HasConnected && Section == "emerging" && Worlds.Count > 0 ? "Appears in: " + string.Join(", ", Worlds) : null;
    public bool HasWhy => !Beyond;
    public bool CanLetGo => !Beyond && Noticed;
    public bool CanPull => !Beyond && !Unfinished;
    public bool CanRest => CanPull && !Resting;
    /// <summary>
    /// Unlike CanRest, this does not exclude beyond-reach, so a resting beyond-reach card can still
    /// be woken.
    /// </summary>
    public bool CanWake => !Unfinished && Resting;
    public bool CanArchive => Unfinished && Thread.ArchivedAt is null;
}

public sealed record FutureLetterView(WritingRow Letter, IReadOnlyList<string> WorkedSince, bool Ready)
{
    public string WhatHappened => WorkedSince.Count > 0 ? "Since then you have worked on " + string.Join(", ", WorkedSince) + "." : "Nothing has been written in Pelnevik since. That is a story too.";
}

public sealed record PossibleFuture([property: JsonPropertyName("chain")] IReadOnlyList<string> Chain, [property: JsonPropertyName("possible")] string Possible)
{
    /// <summary>
    /// Chain must hold at least one item, since Chain[^1] throws on an empty list; ["a", "b", "c"]
    /// reads "You have spent time exploring a, b and c."
    /// </summary>
    public string Said => "You have spent time exploring " + string.Join(", ", Chain.Take(Chain.Count - 1)) + " and " + Chain[^1] + ".";
}
