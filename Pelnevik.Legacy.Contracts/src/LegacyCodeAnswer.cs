namespace Pelnevik.Legacy.Contracts;

// What the Keeper said back about the code request.
// In development, when the text can't be sent, the code is also returned so the app still works.
public sealed record LegacyCodeAnswer(bool Sent, string Said, string? DevCode = null);
