using Pelnevik.Legacy.Local;

namespace Pelnevik.Legacy.App.Services;

/// <summary>
/// The signed-in person's word, kept under their own Windows logon.
///
/// The token is stored protected to this Windows user, in the store the history
/// already keeps for this machine, and never kept in a file of its own.
/// </summary>
public sealed class Vault(LocalStore store)
{
    /// <summary>
    /// The same entropy must be given to Protect and Unprotect; changing it makes every stored
    /// token unreadable, and each is then forgotten.
    /// </summary>
    private static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes("Pelnevik.Legacy.token.v1");

    /// <summary>
    /// Where the history this machine keeps is, above every journey.
    /// The LEGACY_STORE override points the whole stack at another file.
    /// </summary>
    public static string StorePath =>
        Environment.GetEnvironmentVariable("LEGACY_STORE")
        is { Length: > 0 } over
        ? over
        : Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Pelnevik", "Legacy", "legacy.db");

    /// The site a person's word belongs to. The LEGACY_SITE override points at another site.
    public static Uri Site =>
        Uri.TryCreate(Environment.GetEnvironmentVariable("LEGACY_SITE"), UriKind.Absolute, out var over)
            ? over.AbsolutePath.EndsWith('/') ? over : new($"{over}/")
            : new("https://site.example/");

    /// <summary>
    /// The store only ever holds base64 of the DPAPI-protected bytes, never the token itself.
    /// </summary>
    public string? Token
    {
        get
        {
            // A missing setting means nobody is signed in.
            var v = store.Setting("token");
            if (v is null)
            {
                return null;
            }
            try
            {
                return System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(
                    Convert.FromBase64String(v), Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser));
            }
            catch (Exception e) when (e is System.Security.Cryptography.CryptographicException or FormatException)
            {
                // a token written under another Windows user or machine cannot be opened
                // here; it is forgotten and the person signs in again.
                store.SetSetting("token", null);
                // Clearing the setting means the failed decryption is not tried again on the next
                // read.
                return null;
            }
        }
        // Setting null removes the token rather than protecting an empty value.
        set => store.SetSetting("token",
            value is null ? null
            : Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(
                System.Text.Encoding.UTF8.GetBytes(value), Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser)));
    }

    public string? Email
    {
        get => store.Setting("email");
        set => store.SetSetting("email", value);
    }

    /// <summary>Whether the little sounds this app makes are on; they are unless switched off.</summary>
    public bool SoundOn
    {
        // Any value other than "off", a missing one included, means sound is on.
        get => store.Setting("sound") != "off";
        set => store.SetSetting("sound", value ? "on" : "off");
    }
}
