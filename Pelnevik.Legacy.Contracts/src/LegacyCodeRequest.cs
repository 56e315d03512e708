namespace Pelnevik.Legacy.Contracts;

// Ask the Keeper to send a sign-in code to an email.
public sealed record LegacyCodeRequest(string Email);
