namespace Pelnevik.Domain;

/// <summary>
/// Who lit a moment and when. Unlike the thread and given records, Person has no default here, so
/// every lighter must be constructed with one.
/// </summary>
public sealed record TrailLighter(int Person, DateTimeOffset At);


/// <summary>
/// Person defaults to -1, which stands for no linked person, because an int cannot be null.
/// </summary>
public sealed record TrailThread(string Thread, string By, DateTimeOffset At, int Person = -1);
/// <summary>
/// Like the other records, equality is by value, so two gifts with the same fields compare equal.
/// </summary>
public sealed record TrailGiven(string Kind, string What, string By, DateTimeOffset At, int Person = -1);


/// <summary>A typed claim, with the moment it was retyped from.</summary>
public sealed record TrailClaim(
	string Type,
	string Text,
	string By,
	DateTimeOffset At,
	string AcceptedBy,
	TrailMoment Retyped);


/// <summary>Something on someone's shelf — a read, a listen, a thing they did. AcceptedBy
/// is whose head it sits in, mine or theirs.</summary>
public sealed record TrailSource(string Title, string Kind, string For, string By, DateTimeOffset At, string AcceptedBy);


/// <summary>
/// A relation someone shared on trail: ClaimType and ClaimText are the claim it is
/// about, ClaimBy is the person it is about, By is who shared it, At is when.
/// </summary>
public sealed record TrailSupport(string ClaimType, string ClaimText, string ClaimBy, string By, DateTimeOffset At);


/// <summary>
/// A relation as it stands: Other is the other end, By is who asserted it.
/// At is when it was said.
/// </summary>
public sealed record TrailRelation(string Other, string By, DateTimeOffset At);
