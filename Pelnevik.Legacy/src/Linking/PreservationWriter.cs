using System.Net.Http;
using System.Net.Http.Headers;
using Pelnevik.Legacy.Contracts;

namespace Pelnevik.Legacy.Linking;

/// <summary>
/// Uploads verified preservation files to the URLs Pelnevik gave, and says
/// what came of it, in words Dispatches can keep.
/// </summary>
/// <remarks>
/// Nothing here touches Dispatches' data. The result of an attempt is an
/// event line the caller writes through the API, which is what keeps the
/// one-writer rule: Pelnevik cannot mark a preservation as
/// done in Dispatches' store, so the statement has to come back as an event
/// and be written as one.
///
/// <para>One client is held for the writer's life. An upload may run for
/// a long time, so its timeout is long.</para>
/// </remarks>
public sealed class PreservationWriter : IDisposable
{
    /// <summary>What Dispatches records when the upload was accepted.</summary>
    public const string Written =
        "Its preservation copy is kept in Pelnevik's archive.";

    /// <summary>What Dispatches records when Pelnevik already holds it.</summary>
    public const string WasKept = "Its preservation copy was already kept.";

    /// <summary>What means nothing more can succeed and the next cycle will ask afresh.</summary>
    public const string Expired =
        "The place to keep its preservation copy is no longer open. Pelnevik is asked again at the next sync.";

    /// <summary>What means this place will not take it.</summary>
    public const string Refused =
        "Pelnevik's archive did not take the preservation copy. It is tried again later.";

    private readonly HttpClient _http;

    /// <summary>
    /// Without a handler given, redirects and cookies are off, so a request goes only to the
    /// address it names and carries nothing from an earlier answer.
    /// </summary>
    public PreservationWriter(HttpMessageHandler? handler = null)
    {
        HttpMessageHandler h = handler ?? new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
        };

        // True hands ownership of the handler to the client, so disposing the writer also disposes
        // a handler passed in.
        _http = new HttpClient(h, true)
        {
            // Long, because an archive takes as long to send as it takes
            // to move; short enough that a stalled connection is ended
            // rather than held open forever.
            Timeout = TimeSpan.FromHours(2),
        };
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Where a statement's upload goes, or nowhere fit to send it to.
    /// </summary>
    /// <remarks>
    /// Only an address over a scheme that keeps the bytes to themselves:
    /// an https address, or a loopback one for a place hosted on its own
    /// machine.
    /// </remarks>
    public static Uri? Where(LegacyPreserveTarget target, Uri? site)
    {
        // An absolute address is used as given; a relative one is joined to the site, and with no
        // site it fits nowhere and gives null.
        Uri? url = Uri.TryCreate(target.Url, UriKind.Absolute, out Uri? absolute)
            ? absolute
            : site is not null && Uri.TryCreate(site, target.Url, out Uri? joined) ? joined : null;

        // Any other scheme, plain http included, is answered with null rather than an address, so
        // callers treat it as nowhere to send.
        return url is not null && (url.Scheme == Uri.UriSchemeHttps || url.IsLoopback) ? url : null;
    }

    /// <summary>
    /// Fetches a file from an https or loopback address into the given path.
    /// </summary>
    /// <returns>Whether the bytes are now there; the caller verifies them.</returns>
    public async Task<bool> DownloadAsync(
        string url, Uri? site, string path, CancellationToken ct = default)
    {
        // The same joining and scheme rule as Where, applied to a bare string because a download
        // has no target record.
        Uri? address = Uri.TryCreate(url, UriKind.Absolute, out Uri? absolute)
            ? absolute
            : site is not null && Uri.TryCreate(site, url, out Uri? joined) ? joined : null;

        if (address is null || (address.Scheme != Uri.UriSchemeHttps && !address.IsLoopback))
        {
            return false;
        }

        try
        {
            using HttpResponseMessage response = await _http.GetAsync(
                address, HttpCompletionOption.ResponseHeadersRead, ct);

            if (!response.IsSuccessStatusCode)
            {
                return false;
            }

            // The file is created only after a success status, so a refused fetch leaves no empty
            // file behind.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await using var into = File.Create(path);
            await response.Content.CopyToAsync(into, ct);
            return true;
        }
        catch (HttpRequestException) { return false; }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested) { return false; }
    }

    /// <summary>Sends one verified file to where Pelnevik said to, once.</summary>
    /// <returns>
    /// Whether the archive has the file, and the words Dispatches should
    /// be given either way. A statement whose term has run out refuses
    /// rather than trying a URL that cannot take the bytes any more.
    /// </returns>
    public async Task<(bool Ok, string Said)> WriteAsync(
        LegacyPreserveTarget target, Uri? site, string path,
        DateTimeOffset now, CancellationToken ct = default)
    {
        // Checked before any I/O: a statement at or past its term is never sent, even if the file
        // is ready.
        if (target.Until <= now)
        {
            return (false, Expired);
        }

        Uri? url = Where(target, site);

        // An address that is not https or loopback is reported as refused, not expired, so it is
        // tried again later rather than asked for afresh.
        if (url is null)
        {
            return (false, Refused);
        }

        try
        {
            await using FileStream file = File.OpenRead(path);
            using var request = new HttpRequestMessage(HttpMethod.Put, url) { Content = new StreamContent(file) };
            // Set from the file so the PUT carries a known length instead of being sent chunked.
            request.Content.Headers.ContentLength = file.Length;

            // The headers the target names are forwarded without being read.
            foreach ((string header, string value) in target.Headers)
            {
                // Matched without regard to case, so "content-type" and "Content-Type" both go on
                // the content.
                if (header.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
                {
                    // Content headers have to go where the content is; a
                    // request header here is quietly dropped by HttpClient,
                    // and the upload then arrives without what says what it
                    // is.
                    request.Content.Headers.TryAddWithoutValidation(header, value);
                }
                else
                {
                    request.Headers.TryAddWithoutValidation(header, value);
                }
            }

            using HttpResponseMessage response =
                await _http.SendAsync(request, ct);

            // 409 counts as success: the archive already holds this copy, so nothing is lost by
            // not writing it again.
            return (int)response.StatusCode switch
            {
                200 or 201 or 204 => (true, Written),
                409 => (true, WasKept),
                // A URL past its term answers with this.
                403 when target.Until <= DateTimeOffset.UtcNow => (false, Expired),
                _ => (false, Refused),
            };
        }
        catch (HttpRequestException) { return (false, Refused); }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // A place that stopped answering is retried later.
            return (false, Refused);
        }
    }
}
