
namespace Pelnevik.Legacy.Contracts;

/// <summary>The answer to a two-step check.</summary>
/// <param name="Ok"><c>true</c> when the check passed.</param>
/// <param name="Said">What the check said.</param>
/// <param name="Codes">The reasons given when <paramref name="Ok"/> is <c>false</c>; <c>null</c> when none.</param>
/// <param name="Since">When the device was first seen; <c>null</c> when not given.</param>
public sealed record LegacyTwoStepAnswer(
    bool Ok,
    string Said,
    IReadOnlyList<string>? Codes   = null,
    DateTimeOffset?        Since   = null);

/// <summary>The current balance.</summary>
/// <param name="Thread">The Thread the reader is in (<c>Guid.Empty</c> when none).</param>
/// <param name="Lanterns">The balance on that thread.</param>
public sealed record LegacyLanterns(Guid Thread, int Lanterns);

/// <summary>The history kept beside the balance.</summary>
/// <param name="Held">What the reader can take to a Thread right now.</param>
/// <param name="Gifts">Held but not yet recorded against a Thread.</param>
/// <param name="Received">Lit for them by someone else.</param>
/// <param name="Given">Taken from them.</param>
/// <param name="Found">Shared in by being together.</param>
/// <param name="Shared">Threads they have been a trusted member of.</param>
public sealed record LegacyLanternLog(
    int                                  Held,
    IReadOnlyList<LegacyLanternGift>    Gifts,
    IReadOnlyList<LegacyLanternLit>     Received,
    IReadOnlyList<LegacyLanternGiven>   Given,
    IReadOnlyList<LegacyLanternFound>   Found,
    IReadOnlyList<LegacySharedThread>   Shared);

/// <summary>A gift that is sitting with its reader, not yet on any Thread.</summary>
/// <param name="Said">What was said to the Traveller, verbatim.</param>
/// <param name="At">When it came.</param>
public sealed record LegacyLanternGift(string Said, DateTimeOffset At);

/// <summary>Lanterns a fellow Traveller gave them.</summary>
/// <param name="Thread">The Thread the light was placed on.</param>
/// <param name="ThreadName">What <paramref name="Thread"/> is called; <c>null</c> if not resolved.</param>
/// <param name="From">Who sent it, as they appear to the reader.</param>
/// <param name="Lanterns">How many.</param>
/// <param name="Note">The note they left with it.</param>
/// <param name="At">When it came.</param>
/// <param name="Expedition">What the Expedition was called when it was given, when it had one.</param>
public sealed record LegacyLanternLit(
    Guid    Thread,
    string? ThreadName,
    string  From,
    int     Lanterns,
    string? Note,
    DateTimeOffset At,
    string? Expedition);
