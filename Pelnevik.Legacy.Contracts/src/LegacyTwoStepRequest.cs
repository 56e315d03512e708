namespace Pelnevik.Legacy.Contracts;

// The second step: the pending sign-in and its code.
public sealed record LegacyTwoStepRequest(string Pending, string Code);
