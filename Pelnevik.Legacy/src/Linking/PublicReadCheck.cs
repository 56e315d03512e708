using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Pelnevik.Domain;
using Pelnevik.Legacy.Contracts;

namespace Pelnevik.Legacy.Linking;

/// <summary>
/// What asking a link for the file found, whether or not the person meant it to share.
/// </summary>
/// <param name="Ok">True when the link really does answer with a file.</param>
/// <param name="Link">The file the link names, and where it sits.</param>
/// <param name="FileName">What it is called there, as far as we can tell.</param>
/// <param name="ContentType">What it is, in words Pelnevik keeps.</param>
/// <param name="Length">How large it is.</param>
/// <param name="Sha256">The answer's own fingerprint of those bytes.</param>
/// <param name="Kept">Where that answer's bytes are kept, and who said so.</param>
/// <param name="Said">Why it did not answer, said so a person can act on.</param>
public sealed record PublicRead(bool Ok, FileLink? Link, string? FileName, string? ContentType, long Length,
    string? Sha256, string? Kept, string? Said, bool Unreachable = false)
{
    /// <summary>
    /// This is null whenever no file link was read.
    /// </summary>
    public FileProvider? Provider => Link?.Provider;

    /// <summary>
    /// The description of the file, as it goes into <c>_pelnevik/preservation.json</c>.
    /// </summary>
    public LegacyLinkedFile? Linked(DateTimeOffset at)
        => Ok && Link is { } l && Sha256 is { } sha
            ? new LegacyLinkedFile(l.Provider.Key, FileName!, ContentType!, Length, sha, at)
            : null;
}

/// <summary>
/// Asks a shared link for the file behind it, the same way a colleague opening the link would, and
/// keeps the answer's own fingerprint.
///
/// <para>
/// The point of this class is that Pelnevik will not say a file is available just because the link was
/// typed. Each provider's sharing setting decides who the link works for, and "anyone with the link"
/// has to be checked rather than assumed: people switch it off and switch it back on, sharing expires,
/// and a space admin's settings decide what "public" means on a SharePoint site. So the link is asked
/// for real, anonymously (no cookies, no saved login), and only a page that hands its bytes to a
/// stranger counts.
/// </para>
///
/// <para>
/// What is checked is the part the archive depends on, the file itself. Whether a named person can see
/// the surrounding Word view is not something Pelnevik can witness, any more than it can for a PDF
/// already in its safe store; a site permission is not a file permission.
/// </para>
/// </summary>
public sealed class PublicReadCheck : IDisposable
{
    /// <summary>How many times it will be sent on. More than this is a link going round in circles.</summary>
    public const int MostRedirects = 8;

    /// <summary>The largest file Pelnevik keeps one preservation copy of: 2 GB.</summary>
    private const long MostBytes = 2147483648L;

    private readonly HttpClient _http;

    /// <param name="handler">
    /// Left to tests, which hold a fake instead of the network. Anywhere else it is
    /// <see cref="Anonymous"/>: Pelnevik never sends a cookie with this, because a cookie is what said
    /// "this person is signed in", and that is the question being asked.
    /// </param>
    public PublicReadCheck(HttpMessageHandler? handler = null)
    {
        // With disposeHandler set to true, any handler passed in, including a test's fake, is
        // disposed along with this client.
        _http = new HttpClient(handler ?? Anonymous(), disposeHandler: true)
        {
            // Large files are normal here: a video, a declaration scan.
            Timeout = TimeSpan.FromMinutes(20),
        };
        _http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("PelnevikLegacy", "1.0"));
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// A handler that asks anonymously and finds out where a link points before following it.
    /// </summary>
    /// <remarks>
    /// Redirects are followed one at a time here, not by the handler, for one reason: when one leads to
    /// a page that asks for a sign-in, the handler by itself just ignores the request the link was to
    /// have served, and the error comes back on the page that was asking. Someone whose link has turned
    /// off sharing would be told only that a sign-in page had been reached, and it would read as ours.
    /// Stepping along ourselves, and knowing where each step points, lets the message be about the link
    /// they pasted.
    /// </remarks>
    public static HttpMessageHandler Anonymous() => new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        Credentials = null,
        PreAuthenticate = false,
        ConnectTimeout = TimeSpan.FromSeconds(20),
        AutomaticDecompression = DecompressionMethods.None,
    };

    /// <summary>Where a link goes when it does not want the reader's business.</summary>
    private static bool SignIn(Uri u)
    {
        var host = u.Host.ToLowerInvariant();
        // The host is compared lowercased, so mixed-case hosts in a redirect still match.
        return host is "login.microsoftonline.com" or "login.live.com" or "accounts.google.com"
                or "account.box.com"
            || ((host is "www.dropbox.com" or "dropbox.com") && u.AbsolutePath.StartsWith("/login", StringComparison.OrdinalIgnoreCase))
            || u.AbsolutePath.Contains("/_layouts/15/Authenticate.aspx", StringComparison.OrdinalIgnoreCase)
            || u.AbsolutePath.Contains("/_forms/default.aspx", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Asks the link where it goes, one place at a time. Answering with headers alone says nothing
    /// about the file: the reason a link looks right and will not save is that it leads somewhere else,
    /// generally a sign-in page that wants the reader's account, and a header-only request never sees
    /// why.
    /// </summary>
    /// <param name="firstBytesOnly">What it takes to be told a file is there: not all of it.</param>
    private async Task<Reached> FollowAsync(Uri start, bool firstBytesOnly, CancellationToken ct)
    {
        var uri = start;
        // The loop makes at most MostRedirects + 1 requests. With 8, a ninth redirect in a row
        // leaves the loop and ends at the round-and-round message below.
        for (var hop = 0; hop <= MostRedirects; hop++)
        {
            // GET, not HEAD: a link forwarding HEAD to a sign-in page would pass HEAD and fail GET.
            // Only https: a plain-text hop is refused.
            if (uri.Scheme != Uri.UriSchemeHttps)
                return new(null, "The link leads somewhere that is not secure (https).", false);

            // On the redirect, not when it arrives: refusing after the fact would name the sign-in page
            // the link was to reach, and the person would talk about that instead of their own settings.
            if (SignIn(uri))
                return new(null, "The link asks for a sign-in, so it is shared only with people who have an account.", false);

            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            // This asks for bytes 0 to 1023, the first 1 KB. A server may still send the whole
            // file with a 200, and both 200 and 206 are accepted below.
            if (firstBytesOnly) request.Headers.Range = new RangeHeaderValue(0, 1023);

            HttpResponseMessage response;
            try
            {
                // Only the headers are awaited. The body stays unread on the connection until the
                // caller reads it or disposes the response.
                response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            }
            catch (HttpRequestException)
            {
                // No answer to act on is not an answer to the question: "not shared with you" says
                // sharing is off, which is the one thing a network problem does not say.
                return new(null, null, true);
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                // A cancellation the caller did not ask for is the client's own timeout, so it
                // counts as no answer. A cancellation the caller asked for is not caught here and
                // propagates.
                return new(null, null, true);
            }

            var status = (int)response.StatusCode;
            // A 3xx without a Location header does not count as a redirect. It falls through to
            // the switch and ends as unreachable.
            if (status is >= 300 and < 400 && response.Headers.Location is { } next)
            {
                uri = next.IsAbsoluteUri ? next : new Uri(uri, next);
                response.Dispose();
                continue;
            }

            // The response is handed out undisposed. Whoever receives it in Reached must dispose
            // it.
            if (status is 200 or 206) return new(response, null, false);

            response.Dispose();
            return status switch
            {
                401 or 403 => new Reached(null, "The link asks for a sign-in, so it is shared only with people who have an account.", false),
                404 or 410 => new Reached(null, "No file answers at that link. It may have been moved, deleted or shared only with named people.", false),
                // Some server's own way of saying the link is gone, which is still not an answer to act on.
                _ => new Reached(null, null, true),
            };
        }
        return new(null, "The link sends a reader round and round instead of to the file.", false);
    }

    private static PublicRead Fail(FileLink? link, string said) => new(false, link, null, null, 0, null, null, said);

    private static PublicRead Unreached(FileLink link) =>
        new(false, link, null, null, 0, null, null,
            "The link could not be reached just now. Check that this PC is online, and try again in a moment.",
            Unreachable: true);

    /// <summary>
    /// Whether an answering link is handing over a page rather than the file: a sign-in screen, a
    /// request for permission, or a provider's notice, all of which come back a 200.
    /// </summary>
    private static bool IsPage(HttpResponseMessage r) =>
        r.Content.Headers.ContentType?.MediaType is "text/html" or "application/xhtml+xml";

    /// <summary>
    /// Asks the link, reads what it answers with, and keeps it: the whole check in one read.
    /// </summary>
    /// <param name="link">What the person put on the page.</param>
    /// <param name="folder">Where an answer's bytes are kept until they are preserved.</param>
    public async Task<PublicRead> CheckAsync(string link, string folder, CancellationToken ct = default)
    {
        // Only an absolute https link gets past this point. Anything else, blank included, is
        // refused before any request is made.
        if (string.IsNullOrWhiteSpace(link) || !Uri.TryCreate(link.Trim(), UriKind.Absolute, out var given)
            || given.Scheme != Uri.UriSchemeHttps)
        {
            return Fail(null, "Paste the link that starts with https://.");
        }
        // The reader is right in shape but wrong in content (a Drive folder, a Dropbox folder) says
        // so and stops, so the person fixes the link instead of hitting a problem further on.
        if (FileSources.Read(link) is not { } file) return Fail(null, "That link is not to a file in Microsoft 365, Google Drive or Dropbox.");
        if (file.Problem is { } problem) return Fail(file, problem);
        // Providers not marked ready stop here, before the network is touched.
        if (!file.Provider.Ready) return Fail(file, FileSources.NotYet(file.Provider));

        var (response, notPublic, unreachable) = await FollowAsync(new Uri(file.Direct), false, ct);
        if (unreachable) return Unreached(file);
        // A null response always comes with either unreachable set or a reason, so this fallback
        // wording matches the sign-in case.
        if (response is null) return Fail(file, notPublic ?? "The link asks for a sign-in, so it is shared only with people who have an account.");

        using (response)
        {
            if (IsPage(response))
                return Fail(file, "The link opens a page, not the file: usually a sign-in or a request for access.");

            // A missing Content-Length passes this check. The running count in the read loop
            // enforces the same limit for those answers.
            if (response.Content.Headers.ContentLength is > MostBytes)
                return Fail(file, "That file is larger than 2 GB, the most Pelnevik keeps one preservation copy of.");

            Directory.CreateDirectory(folder);
            var kept = Path.Combine(folder, Guid.NewGuid().ToString("N"));
            long length = 0;
            var head = new byte[64];
            var headLength = 0;
            string sha;
            try
            {
                await using var into = File.Create(kept);
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                // Read and write inside one loop: the request's response is disposed when this method's
                // `using` exits, so the stream can not be handed out and finished separately.
                await using var from = await response.Content.ReadAsStreamAsync(ct);
                var buffer = new byte[80 * 1024];
                int read;
                while ((read = await from.ReadAsync(buffer, ct)) > 0)
                {
                    // The first 64 bytes are gathered across reads, since one read may return
                    // fewer. For example, a first read of 40 bytes fills head[0..40] and the next
                    // read adds 24 more.
                    if (headLength < head.Length)
                    {
                        var take = Math.Min(read, head.Length - headLength);
                        Array.Copy(buffer, 0, head, headLength, take);
                        headLength += take;
                    }
                    length += read;
                    // The limit is checked before the chunk is hashed or written, so the chunk
                    // that crosses 2147483648 bytes (2^31, 2 GiB) never reaches the disk.
                    if (length > MostBytes)
                    {
                        // More than the largest form Pelnevik keeps of a record's bytes. Stop
                        // reading rather than filling the disk with it.
                        into.Close();
                        File.Delete(kept);
                        return Fail(file, "That file is larger than 2 GB, the most Pelnevik keeps one preservation copy of.");
                    }
                    hash.AppendData(buffer.AsSpan(0, read));
                    await into.WriteAsync(buffer.AsMemory(0, read), ct);
                }
                // Lowercase hex of the 32-byte digest, always 64 characters.
                sha = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
            }
            // A connection that dropped, that a proxy cut off, or that timed out is a question that did
            // not get asked, not a file that is absent or a setting that is off: the same wording as the
            // connection failing to open would say.
            catch (Exception ex) when ((ex is HttpRequestException or IOException) && !ct.IsCancellationRequested)
            {
                TryDelete(kept);
                return Unreached(file);
            }
            // An answer with no body reaches this point only after the loop has read nothing at
            // all.
            if (length == 0)
            {
                TryDelete(kept);
                return Fail(file, "The file at that link is empty.");
            }

            var name = NameOf(response, given);
            // What the link hands over is what it IS: some providers answer every such link with the
            // same generic type regardless of the file, so the bytes themselves have the word.
            var kind = FileKinds.Sniff(head.AsSpan(0, headLength), name ?? "");
            // A provider's notice arrives as an ordinary page. That is not a file, whatever it calls
            // itself.
            if (kind is null && LooksLikeAPage(head.AsSpan(0, headLength)))
            {
                TryDelete(kept);
                return Fail(file, "The link opens a page, not the file: usually a sign-in or a request for access.");
            }

            return new(true, file, name,
                ContentType: kind?.ContentType ?? (response.Content.Headers.ContentType?.MediaType ?? "application/octet-stream"),
                Length: length, Sha256: sha, Kept: kept,
                Said: "Public Read Access Verified");
        }
    }

    /// <summary>
    /// Asks the link whether it still answers, from a few bytes only rather than the whole file.
    /// </summary>
    /// <returns>
    /// <c>true</c> when the link still answers with the file, <c>false</c> when it no longer does
    /// (a file mode changed, removed, or re-locked), and <c>null</c> when the question could not be
    /// reached just now and so should not be asked wrongly.
    /// </returns>
    public async Task<bool?> AnswersAsync(string link, CancellationToken ct = default) =>
        (await AskAsync(link, ct)) switch { "available" => true, null => null, _ => false };

    /// <summary>
    /// Asks the link, and says what it found.
    /// </summary>
    /// <returns>
    /// <c>"available"</c> when the link still answers with the file, <c>"permission"</c> when it no
    /// longer does because sharing was turned off or the link re-locked, <c>"missing"</c> when the
    /// file it pointed at is gone or has moved, and <c>null</c> when the question could not be put at
    /// all, so a connection that dropped while the account was checked is not told the sharing was
    /// turned off.
    /// </returns>
    public async Task<string?> AskAsync(string link, CancellationToken ct = default)
    {
        // A link that cannot be read as a file source counts as "missing", not as an unanswered
        // question, so AnswersAsync reports false for it.
        if (FileSources.Read(link) is not { } file || file.Problem is not null) return "missing";
        var (response, notPublic, unreachable) = await FollowAsync(new Uri(file.Direct), true, ct);
        if (unreachable) return null;
        if (response is null)
            return notPublic == "The link asks for a sign-in, so it is shared only with people who have an account." ? "permission" : "missing";
        using (response)
        {
            // A page answer is the link handing a stranger a sign-in screen, a notice or a permission
            // request: sharing was turned off, or the file moved behind a login. Anything that hands
            // the bytes over is still the file.
            return IsPage(response) ? "permission" : "available";
        }
    }

    /// <summary>Whether what came back is a page, even without a page's own label.</summary>
    private static bool LooksLikeAPage(ReadOnlySpan<byte> head)
    {
        // A provider's notice can arrive without a page label, and one stating its own name is still not
        // a file. ASCII is enough: a page begins with words, and a file does not.
        var text = System.Text.Encoding.ASCII.GetString(head).TrimStart().ToLowerInvariant();
        // ASCII decoding turns non-ASCII bytes into '?', so binary content cannot match these
        // prefixes by accident.
        return text.StartsWith("<!doctype html", StringComparison.Ordinal) || text.StartsWith("<html",
            StringComparison.Ordinal);
    }

    /// <summary>
    /// What the link calls the file: the name a download offered, else the one in the link.
    /// </summary>
    private static string? NameOf(HttpResponseMessage r, Uri given)
    {
        var d = r.Content.Headers.ContentDisposition;
        var offered = (d?.FileNameStar ?? d?.FileName)?.Trim().Trim('"');
        if (string.IsNullOrWhiteSpace(offered))
        {
            // When nothing is offered, the last path segment is used if it has a dot. For example,
            // "/d/report%20v2.pdf" gives "report v2.pdf", while "/d/abc" gives no name.
            var last = Uri.UnescapeDataString(given.Segments.LastOrDefault()?.Trim('/') ?? "");
            offered = last.Contains('.') ? last : null;
        }
        // What the file is actually called is its own name: a path may be smuggled in.
        if (offered is null || Path.GetFileName(offered) is not { Length: > 0 and <= 260 } name) return null;
        return name;
    }

    /// <summary>Best-effort removal; an answer's bytes are nobody's until they are preserved.</summary>
    public static void TryDelete(string path)
    {
        // A file that is locked or not permitted is left in place without an error, so callers
        // must not rely on it being gone.
        try { if (path is not null && File.Exists(path)) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Where a link let the reader through to, and the two ways it did not.
    /// </summary>
    /// <param name="Response">The answer, left to whoever asked for it to read from and dispose.</param>
    /// <param name="NotPublic">
    /// The answer was a reason rather than a file: a sign-in page the link pointed to, or a file that
    /// is not there. The text says why, and is what a person is shown.
    /// </param>
    /// <param name="Unreachable">
    /// The question could not be put to the provider at all: no network, a DNS failure, a dropped
    /// connection. Telling the person to share the file then would be a wrong instruction given out
    /// of our own failure rather than theirs.
    /// </param>
    private sealed record Reached(HttpResponseMessage? Response, string? NotPublic, bool Unreachable);
}
