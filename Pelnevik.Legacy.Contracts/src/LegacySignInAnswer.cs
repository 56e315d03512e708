namespace Pelnevik.Legacy.Contracts;

// What the Keeper said when someone tried to get in.
// `NeedsTwoStep` means the code was right, but the account needs a second step too.
public sealed record LegacySignInAnswer(
    bool Ok,
    string Said,
    bool NeedsTwoStep = false,
    string? Pending = null,
    string? Token = null,
    string? Name = null,
    string? Email = null);
