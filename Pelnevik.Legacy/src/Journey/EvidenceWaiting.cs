using System;

namespace Pelnevik.Legacy.Journey;

/// <summary>
/// A suggestion that is waiting for your decision: the line it concerns and
/// its quote. IsClaim tells the two kinds of suggestion apart.
/// </summary>
public sealed record EvidenceWaiting(Guid Id, bool IsClaim, string Line, string Quote);
