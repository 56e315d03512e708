using Microsoft.Identity.Client;
using Pelnevik.Legacy.Sources;

namespace Pelnevik.Legacy.App.Services;

/// <summary>
/// The sign-in to Microsoft 365 that reading Outlook needs: the token that
/// <see cref="OutlookReader.ReadAsync" /> asks for, for <see cref="OutlookReader.Scopes" />, read only.
///
/// The application's registration is a setting, LEGACY_M365_CLIENT; without one, Outlook is not read.
/// </summary>
public sealed class Microsoft365
{
    private readonly IPublicClientApplication? _app =
        Environment.GetEnvironmentVariable("LEGACY_M365_CLIENT") is { Length: > 0 } client
            ? PublicClientApplicationBuilder.Create(client).WithRedirectUri("http://localhost").Build()
            : null;

    /// <summary>A token for Outlook: the kept sign-in when it still holds, else the person signs in.</summary>
    public async Task<string> TokenAsync(CancellationToken ct)
    {
        var app = _app ?? throw new OutlookRefusedException("This copy of Legacy has no Microsoft 365 registration, so Outlook can't be read.");
        try
        {
            var account = (await app.GetAccountsAsync()).FirstOrDefault();
            return (await app.AcquireTokenSilent(OutlookReader.Scopes, account).ExecuteAsync(ct)).AccessToken;
        }
        catch (MsalUiRequiredException)
        {
            try
            {
                return (await app.AcquireTokenInteractive(OutlookReader.Scopes).ExecuteAsync(ct)).AccessToken;
            }
            catch (MsalClientException e) when (e.ErrorCode == MsalError.AuthenticationCanceledError)
            {
                throw new OutlookRefusedException("Signing in to Microsoft was cancelled.");
            }
        }
    }
}
