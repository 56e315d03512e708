using System;
using System.Collections.Generic;

namespace Pelnevik.Legacy.Contracts;

// The place we ask the rules about.
public sealed record LegacyPlacementInput(
    string? Branch, string Branch2, string Branch3,
    string Place, string From, string To, string? Type);

// What the lead sees for a place.
// Participants are the people still to be asked; Invitations are the invitations not yet answered.
public sealed record LegacyLead(
    string Role, int ClaimsWaiting,
    IReadOnlyList<LegacyOffer>   Offers,
    IReadOnlyList<LegacyWaiting> Waiting,
    IReadOnlyList<LegacyAsk> Participants,
    IReadOnlyList<LegacyInvitation> Invitations,
    string? Me = null);

/// <summary>
/// One open offer on the lead's overview; Request ties it to its request, Person and Role say who
/// offered it, Note may be null, and At is when it was made.
/// </summary>
public sealed record LegacyOffer(Guid Request, string Person, string Role, string? Note, DateTimeOffset At);

// What is waiting to be answered.
// Person is who it is from.
public sealed record LegacyWaiting(Guid Suggestion, string Kind, string Person, string What, string Text, DateTimeOffset At);

// One person still to be asked.
public sealed record LegacyAsk(string Ref, string Name);
