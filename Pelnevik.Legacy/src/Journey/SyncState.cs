namespace Pelnevik.Legacy.Journey;

/// <summary>
/// What one citation needs in order to decide whether to be checked right now. The caller owns
/// the failures and decides which flag is true. <c>Busy</c> comes last because it is
/// the temporary one, set the instant a check starts and cleared when it ends.
/// </summary>
public sealed record SyncState(
    DateTimeOffset? LastSynced,
    DateTimeOffset? LastTried,
    int Failures,
    bool Waiting,
    bool InFront,
    bool Busy);
