using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.IO.Compression;
using Pelnevik.Legacy.Contracts;

namespace Pelnevik.Legacy.Journey;

/// <summary>
/// Talks to whichever Pelnevik site is on the other end — a school server, the public
/// site, a demonstration — through nothing but its published API. The client holds no
/// knowledge of which one it is. It holds two things only: the site's address (given at
/// construction) and, once signed in, the sign-in token (assigned to <see cref="Token"/>).
/// </summary>
public sealed class PelnevikClient
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, used the same way for
    /// request bodies and answers.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly HttpClient _patient;   // a more patient channel, for the questions and searches

    /// <summary>
    /// Makes a client. <paramref name="patient"/> is the same sign-in to the same site but
    /// with a longer time allowed before it gives up — left null, the ordinary channel is
    /// used throughout, as every other call keeps it.
    /// </summary>
    public PelnevikClient(HttpClient http, HttpClient? patient = null)
    {
        _http = http;
        // With no patient client supplied, both fields hold the same HttpClient, so the questions
        // and searches use the ordinary timeout.
        _patient = patient ?? _http;
    }

    /// <summary>
    /// The sign-in token, once the user has signed in.
    /// </summary>
    public string? Token { get; set; }

    /// <summary>The Pelnevik site this client talks to.</summary>
    public Uri? Site => _http.BaseAddress;

    /// <summary>Asks Pelnevik to send a sign-in code to the email address.</summary>
    public Task<LegacyCodeAnswer> SendCodeAsync(string email, CancellationToken ct = default)
        => PostAsync<LegacyCodeAnswer>("api/legacy/signin/code", new LegacyCodeRequest(email), false, ct);

    /// <summary>
    /// Signs in with the code. The answer carries the credential for later calls.
    /// </summary>
    public Task<LegacySignInAnswer> SignInAsync(string email, string code, string device, CancellationToken ct = default)
        => PostAsync<LegacySignInAnswer>("api/legacy/signin", new LegacySignInRequest(email, code, device), false, ct);

    /// <summary>
    /// Finishes a sign-in that asked for a second step. <paramref name="pending"/> names
    /// the step to take and <paramref name="code"/> carries the step's answer.
    /// </summary>
    public Task<LegacySignInAnswer> TwoStepAsync(string pending, string code, CancellationToken ct = default)
        => PostAsync<LegacySignInAnswer>("api/legacy/signin/two-step", new LegacyTwoStepRequest(pending, code), false, ct);

    /// <summary>
    /// Ends this viewer's access. Best-effort by design: the local Token is cleared even
    /// when the site cannot be reached or has already signed the viewer out — the next
    /// call then simply fails and the user is back at the sign-in form.
    /// </summary>
    public async Task SignOutAsync(CancellationToken ct = default)
    {
        try
        {
            // Only an unreachable site or an already-ended sign-in is swallowed. Any other
            // exception escapes before the next line runs, and then Token is left set.
            await PostAsync<LegacyAnswer>("api/legacy/signout", new { }, true, ct);
        }
        catch (Exception ex) when (ex is PelnevikUnreachableException or SignedOutException)
        {
            // There's nothing useful the viewer can do with a failure here.
        }
        // The token is cleared only after the site has been asked, because the signout call needs
        // the token to sign its own request.
        Token = null;
    }

    /// <summary>
    /// Syncs with the site: pulls what's new for the signed-in account.
    /// </summary>
    public Task<LegacySync> SyncAsync(CancellationToken ct = default)
        => GetAsync<LegacySync>("api/legacy/sync", ct);

    /// <summary>
    /// Asks the site to start the 2-step sign-in setup for the signed-in account.
    /// </summary>
    public Task<LegacyTwoStepStart> TwoStepStartAsync(CancellationToken ct = default)
        => PostAsync<LegacyTwoStepStart>("api/legacy/account/two-step/start", new { }, true, ct);

    /// <summary>
    /// Confirms the one-off code to switch 2-step sign-in on.
    /// </summary>
    public Task<LegacyTwoStepAnswer> TwoStepOnAsync(string code, CancellationToken ct = default)
        => PostAsync<LegacyTwoStepAnswer>("api/legacy/account/two-step/on", new LegacyTwoStepCode(code), true, ct);

    /// <summary>
    /// Switches 2-step sign-in off, confirmed by <paramref name="code"/>.
    /// </summary>
    public Task<LegacyTwoStepAnswer> TwoStepOffAsync(string code, CancellationToken ct = default)
        => PostAsync<LegacyTwoStepAnswer>("api/legacy/account/two-step/off", new LegacyTwoStepCode(code), true, ct);

    /// <summary>
    /// Issues a fresh set of backup codes, confirmed by <paramref name="code"/>.
    /// </summary>
    public Task<LegacyTwoStepAnswer> TwoStepCodesAsync(string code, CancellationToken ct = default)
        => PostAsync<LegacyTwoStepAnswer>("api/legacy/account/two-step/codes", new LegacyTwoStepCode(code), true, ct);

    /// <summary>
    /// Asks the site to stop the signed-in account's other sign-ins.
    /// </summary>
    public Task<LegacyAnswer> SignOutOthersAsync(CancellationToken ct = default)
        => PostAsync<LegacyAnswer>("api/legacy/account/signout-others", new { }, true, ct);

    /// <summary>
    /// Syncs with the site, also pushing this viewer's own changes held in <paramref name="outbox"/>.
    /// </summary>
    public Task<LegacySyncAnswer> SyncAsync(LegacyOutbox outbox, CancellationToken ct = default)
        => PostAsync<LegacySyncAnswer>("api/legacy/sync", outbox, true, ct);

    /// <summary>
    /// A marker of the charts the viewer already holds, sent as a header with every sync
    /// so the site need send only what has moved.
    /// </summary>
    public string? ChartsHeld { get; set; }

    /// <summary>The same, for the shared material.</summary>
    public string? SharedHeld { get; set; }

    /// <summary>The same, for the care material.</summary>
    public string? CareHeld { get; set; }

    /// <summary>Asks the site a question of the viewer's own pupils, in plain English.
    /// Sent over the patient channel, so a longer answer is still waited for.</summary>
    public Task<LegacyAiAnswer> AskAsync(LegacyAiAsk ask, CancellationToken ct = default)
        => PostAsync<LegacyAiAnswer>("api/legacy/ai", ask, true, ct, _patient);

    /// <summary>Searches what the viewer's own pupils have written for whatever words are
    /// given. Sent over the patient channel, as the questions are.</summary>
    public Task<LegacySearchAnswer> SearchAsync(string query, CancellationToken ct = default)
        => PostAsync<LegacySearchAnswer>("api/legacy/search", new LegacySearchAsk(query), true, ct, _patient);

    private async Task<T> GetAsync<T>(string path, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        return await SendAsync<T>(request, signedIn: true, ct);
    }

    private async Task<T> PostAsync<T>(string path, object body, bool signedIn, CancellationToken ct,
        HttpClient? via = null)
    {
        // The request is disposed when this method returns, and that happens only after SendAsync
        // has finished with it.
        using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body, options: Json) };
        return await SendAsync<T>(request, signedIn, ct, via);
    }

    private async Task<T> SendAsync<T>(HttpRequestMessage request, bool signedIn, CancellationToken ct,
        HttpClient? via = null)
    {
        if (signedIn)
        {
            // A signed-in call made with no token fails here, before anything is sent, with the
            // same exception a 401 from the site would give.
            if (Token is null) throw new SignedOutException();
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
            // The sync headers go only on requests whose path is exactly "api/legacy/sync", so
            // both the GET and the POST form of sync carry them and no other call does. The match
            // is on the path string as written, so a different spelling of the same path would go
            // without them.
            if (request.RequestUri?.OriginalString == "api/legacy/sync")
            {
                if (ChartsHeld is not null) request.Headers.Add(LegacyCharts.Held, ChartsHeld);
                if (SharedHeld is not null) request.Headers.Add(LegacyShared.Held, SharedHeld);
                if (CareHeld is not null) request.Headers.Add(LegacyCare.Held, CareHeld);
            }
        }

        HttpResponseMessage response;
        try
        {
            // The patient channel is used only when a caller passes it in as via; every other call
            // goes through _http.
            response = await (via ?? _http).SendAsync(request, ct);
        }
        catch (HttpRequestException ex)
        {
            // Failures of DNS, connection or TLS arrive as HttpRequestException and are shown as a
            // connection problem on this PC.
            throw new PelnevikUnreachableException("Pelnevik could not be reached. Check this PC's connection.", ex);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new PelnevikUnreachableException("Pelnevik took too long to answer.", ex);
        }

        using (response)
        {
            // A 401 is checked before the general failure test so that a rejected token surfaces
            // as SignedOutException, which sends the user back to sign in, rather than as a
            // passing problem worth retrying.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                throw new SignedOutException();
            // Any status outside 200–299 other than 401 is treated as a passing fault on the site,
            // with the numeric code shown, for example 503.
            if (!response.IsSuccessStatusCode)
                throw new PelnevikUnreachableException(
                    $"Pelnevik answered with a problem ({(int)response.StatusCode}). Try again in a moment.");

            try
            {
                T? value;
                // A body marked gzip is unpacked by hand here before it is read as JSON. Any other
                // encoding is left to ReadFromJsonAsync as it stands.
                if (response.Content.Headers.ContentEncoding.Contains("gzip"))
                {
                    await using var zipped = await response.Content.ReadAsStreamAsync(ct);
                    await using var gzip = new GZipStream(zipped, CompressionMode.Decompress);
                    value = await JsonSerializer.DeserializeAsync<T>(gzip, Json, ct);
                }
                else
                {
                    value = await response.Content.ReadFromJsonAsync<T>(Json, ct);
                }
                // A body of the JSON literal null deserializes to null and is refused here, so
                // callers never receive a null T.
                return value ?? throw new PelnevikUnreachableException("Pelnevik's answer was empty.");
            }
            catch (JsonException ex)
            {
                throw new PelnevikUnreachableException("Pelnevik's answer could not be read.", ex);
            }
        }
    }
}
