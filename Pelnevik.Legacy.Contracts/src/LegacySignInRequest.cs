namespace Pelnevik.Legacy.Contracts;

// Proof of identity first: email, the code, and what device this is.
public sealed record LegacySignInRequest(string Email, string Code, string Device);
