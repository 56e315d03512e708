using System;

namespace Pelnevik.Legacy.Journey;

/// <summary>
/// One suggestion of your own: what it says, a note on its state, and
/// whether it can still be taken back (CanTakeBack). IsClaim tells the two
/// kinds of suggestion apart.
/// </summary>
public sealed record EvidenceMine(Guid Id, bool IsClaim, string Says, string Note, bool CanTakeBack);
