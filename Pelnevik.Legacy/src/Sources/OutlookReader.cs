using System.Text.Json;

namespace Pelnevik.Legacy.Sources;

/// <summary>
/// Everything Microsoft holds about who the person mails and meets — read once, locally.
/// Nothing is written back to Outlook.
/// </summary>
public static class OutlookReader
{
    public const string Graph = "https://graph.microsoft.com/v1.0/";
    public const int MaxLetters = 20_000;
    public const int MaxEntries = 5_000;
    public const int Years = 15;

    /// <summary>
    /// Read only. <c>Mail.ReadBasic</c> is the narrowest read that still reaches who was written
    /// to and when — addressee and time, never a letter's words, which is the whole point.
    /// </summary>
    public static readonly string[] Scopes = ["User.Read", "Mail.ReadBasic", "Calendars.Read"];

    /// <summary>How many items Graph is asked for per page, and how often progress is reported.</summary>
    private const int Page = 500;

    /// <summary>A calendar entry shorter than a day is a meeting, not being somewhere.</summary>
    public static readonly TimeSpan DayOrMore = TimeSpan.FromHours(20);

    // A machine never answers, and counting it would put a notification service or a newsletter —
    // an address whose reply nobody reads — at the centre of the height of someone's life.
    private static readonly string[] Machines =
    [
        "noreply", "no-reply", "no_reply", "donotreply", "do-not-reply", "do_not_reply",
        "notification", "notify", "newsletter", "news@", "mailer-daemon", "postmaster",
        "bounce", "alert", "digest", "automated", "auto-confirm", "autoconfirm",
        "unsubscribe", "updates@", "marketing@", "promo", "offers@", "deals@",
        "receipts@", "billing@", "invoice", "statement", "calendar-notification", "reminder",
    ];

    public static async Task<OutlookFacts> ReadAsync(
        HttpClient http,
        Func<CancellationToken, Task<string>> token,
        IProgress<string>? progress,
        CancellationToken ct,
        DateTimeOffset? now = null)
    {
        // The cutoff is the same calendar moment fifteen years back, and it applies to mail and
        // calendar alike.
        var since = (now ?? DateTimeOffset.UtcNow).AddYears(-Years);

        // "Letters out" counts letters to a human, not to "Me" — addresses of their own are
        // excluded, including, because people always have a second one, the alternates Graph lists.
        var own = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The identity document is disposed once its addresses are copied into own; the strings
        // outlive it.
        using (var identity = await GetAsync(http, token, Graph + "me?$select=mail,userPrincipalName,otherMails", ct))
            foreach (var a in Addresses(identity.RootElement))
                own.Add(a);

        var tallies = new Dictionary<string, Tally>(StringComparer.OrdinalIgnoreCase);

        // --- Mail received: the Inbox, so it is what has actually been written TO them.
        int usedIn = 0, readIn = 0;

        await foreach (var m in PagesAsync(http, token,
            Graph + $"me/mailFolders/inbox/messages?$select=from,receivedDateTime&$top={Page}", MaxLetters, ct))
        {
            readIn++;
            // Progress is reported on every 500th letter read, skipped ones included: at 500,
            // 1,000 and so on.
            if (readIn % Page == 0)
                progress?.Report($"Reading Outlook: {readIn:N0} letters to you so far.");

            // Letters without a parseable time, or older than the cutoff, are skipped but still
            // counted in readIn.
            if (When(m, "receivedDateTime") is not { } at || at < since) continue;
            if (!m.TryGetProperty("from", out var from) || Person(from) is not { } p) continue;
            // A letter that arrives from one of their own addresses is not counted as received.
            if (own.Contains(p.Address)) continue;

            Tally(tallies, p).Received(at);
            usedIn++;
        }

        // --- Mail sent — Sent Items means deliberately, so this is who they chose to reach.
        int usedOut = 0, readOut = 0;

        await foreach (var m in PagesAsync(http, token,
            Graph + $"me/mailFolders/sentitems/messages?$select=toRecipients,ccRecipients,sentDateTime&$top={Page}", MaxLetters, ct))
        {
            readOut++;
            if (readOut % Page == 0)
                progress?.Report($"Reading Outlook: {readOut:N0} letters you sent so far.");

            if (When(m, "sentDateTime") is not { } at || at < since) continue;

            bool any = false;
            // A person named on both To and Cc of one letter is tallied as sent twice.
            foreach (var field in new[] { "toRecipients", "ccRecipients" })
            {
                if (!m.TryGetProperty(field, out var recipients) || recipients.ValueKind != JsonValueKind.Array) continue;

                foreach (var r in recipients.EnumerateArray())
                {
                    if (Person(r) is not { } p || own.Contains(p.Address)) continue;

                    Tally(tallies, p).Sent(at);
                    any = true;
                }
            }
            // Letters whose every recipient was automated or their own are read but not counted as
            // used.
            if (any) usedOut++;
        }

        // --- The calendar, newest first: what actually happened — not the cancelled entries,
        //     and not the short meetings that are no day of being somewhere.
        progress?.Report("Reading Outlook: your calendar.");
        var entries = new List<CalendarDays>();
        await foreach (var e in PagesAsync(http, token,
            Graph + $"me/events?$select=subject,start,end,isAllDay,location,isCancelled,type&$orderby=start/dateTime desc&$top={Page}", MaxEntries, ct))
        {
            if (Entry(e) is not { } day) continue;
            // Entries arrive newest first, so the first kept entry older than the cutoff ends the
            // whole read. Entries that Entry rejects are skipped before this check and never end
            // it.
            if (day.Start < since.UtcDateTime) break;
            entries.Add(day);
        }

        // Tallies with fewer than two letters are dropped, so a single one-off exchange never
        // becomes a correspondent. Ordering by address breaks ties, so equal counts always come
        // out in the same order.
        var correspondents = tallies.Values
            .Where(t => t.Letters >= 2)
            .Select(t => new Correspondent(t.Address, t.Name, t.In, t.Out, t.First, t.Last))
            .OrderByDescending(c => c.Letters)
            .ThenBy(c => c.Address, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // usedIn counts received letters, and usedOut counts sent letters with at least one
        // counted recipient, so a letter to five people adds one, not five.
        return new OutlookFacts(correspondents, entries, usedIn + usedOut);
    }

    /// <summary>
    /// Every address a person mails from — the primary, the user principal name, and the
    /// alternates Graph lists when asked for them.
    ///
    /// A person never writes to themselves, but they do write to their "other" address, and that
    /// address would otherwise top their own list of who they write to most.
    /// </summary>
    private static IEnumerable<string> Addresses(JsonElement me)
    {
        foreach (var name in new[] { "mail", "userPrincipalName" })
            if (me.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
                && el.GetString() is { Length: > 0 } s)
                yield return s.Trim();

        if (me.TryGetProperty("otherMails", out var other) && other.ValueKind == JsonValueKind.Array)
            foreach (var el in other.EnumerateArray())
                if (el.GetString() is { Length: > 0 } s)
                    yield return s.Trim();
    }

    /// <summary>The sender or recipient held here, or none when the address is missing or automated.</summary>
    private static (string Address, string Name)? Person(JsonElement holder)
    {
        if (!holder.TryGetProperty("emailAddress", out var a)) return null;

        var address = a.TryGetProperty("address", out var addr) ? addr.GetString()?.Trim() : null;

        if (string.IsNullOrEmpty(address) || !address.Contains('@') || LooksAutomated(address)) return null;

        var name = a.TryGetProperty("name", out var n) ? n.GetString()?.Trim() : null;

        // The address is lowercased so one person written in differing case shares one tally; a
        // missing name becomes an empty string, never null.
        return (address.ToLowerInvariant(), string.IsNullOrEmpty(name) ? "" : name);
    }

    public static bool LooksAutomated(string address)
    {
        var a = address.ToLowerInvariant();
        // This is a substring match on the lowercased address, so any address containing one of
        // the fragments anywhere, not only at the start, is treated as automated.
        return Machines.Any(m => a.Contains(m, StringComparison.Ordinal));
    }

    private static Tally Tally(Dictionary<string, Tally> tallies, (string Address, string Name) p)
    {
        if (!tallies.TryGetValue(p.Address, out var t))
            tallies[p.Address] = t = new Tally(p.Address);

        t.Saw(p.Name);

        return t;
    }

    /// <summary>
    /// An appointment somebody sat through, or none.
    ///
    /// Cancelled ones and recurring-series templates never happened, so counting them put presence
    /// where none was — and presence is what this measures.
    /// </summary>
    private static CalendarDays? Entry(JsonElement e)
    {
        if (e.TryGetProperty("isCancelled", out var cancelled) && cancelled.ValueKind == JsonValueKind.True) return null;
        if (e.TryGetProperty("type", out var type) && type.GetString() == "seriesMaster") return null;

        // An entry missing either time, or ending before it starts, is dropped rather than guessed
        // at.
        if (Moment(e, "start") is not { } start || Moment(e, "end") is not { } end || end < start) return null;

        var allDay = e.TryGetProperty("isAllDay", out var ad) && ad.ValueKind == JsonValueKind.True;

        // A timed half-hour creates no day to be present on. An all-day event is already a day.
        if (!allDay && end - start < DayOrMore) return null;

        var subject = e.TryGetProperty("subject", out var s) ? Clip(s.GetString(), 200) : null;
        if (string.IsNullOrEmpty(subject)) return null;

        var place = e.TryGetProperty("location", out var l) && l.ValueKind == JsonValueKind.Object
                    && l.TryGetProperty("displayName", out var d) ? Clip(d.GetString(), 200) : null;

        // Without an id an entry is dropped, so every returned entry can be told apart by id.
        var id = e.TryGetProperty("id", out var ev) ? ev.GetString() : null;
        if (string.IsNullOrEmpty(id)) return null;

        // All-day entries keep only their dates, so an entry on one named day runs from that date
        // to the next.
        return new CalendarDays(id, subject, allDay ? start.Date : start, allDay ? end.Date : end, allDay,
                                string.IsNullOrEmpty(place) ? null : place);
    }

    /// <summary>
    /// Graph gives floating wall-clock times — "2025-06-03T10:12:46" with no offset — and every
    /// request asks for them through "Prefer: outlook.timezone=UTC", so both kinds arrive in UTC.
    ///
    /// An all-day event is the exception. It is answered at midnight on the <b>named</b> day, and
    /// is a calendar date rather than an instant — pushing it through a timezone moved a bank
    /// holiday into another day — so it is read back as the day actually meant.
    /// </summary>
    private static DateTime? Moment(JsonElement e, string name)
    {
        if (!(e.TryGetProperty(name, out var t) && t.TryGetProperty("dateTime", out var v) && v.GetString() is { } raw))
            return null;

        if (!DateTime.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture,
                               System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var when))
            return null;

        // All-day values keep the named date with no kind attached, so nothing later shifts them
        // by a zone.
        return e.TryGetProperty("isAllDay", out var a) && a.ValueKind == JsonValueKind.True
            ? DateTime.SpecifyKind(when.Date, DateTimeKind.Unspecified)
            : when.ToLocalTime();
    }

    private static DateTimeOffset? When(JsonElement m, string name)
    {
        if (m.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
            && DateTimeOffset.TryParse(el.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                                       System.Globalization.DateTimeStyles.AssumeUniversal, out var v))
            return v;

        return null;
    }

    private static string? Clip(string? text, int max)
    {
        var t = text?.Trim();
        // Text is trimmed before clipping: 250 characters after trimming keep the first 200.
        return t is null ? null : t.Length <= max ? t : t[..max];
    }

    // ---------------------------------------------------------------- Graph

    /// <summary>
    /// One page at a time, each @odata.nextLink a link Microsoft produced — never typed.
    /// A 429 waits the time it asked for, at most three times, so a busy tenant is neither
    /// hammered nor allowed to hold the read open forever.
    /// </summary>
    private static async IAsyncEnumerable<JsonElement> PagesAsync(
        HttpClient http,
        Func<CancellationToken, Task<string>> token,
        string? first,
        int max,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        var url = first;
        int produced = 0;

        while (url is not null && produced < max)
        {
            using var page = await GetAsync(http, token, url, ct);

            if (!page.RootElement.TryGetProperty("value", out var values) || values.ValueKind != JsonValueKind.Array)
                break;

            foreach (var item in values.EnumerateArray())
            {
                // produced is checked before it is incremented, so with max 20,000 the 20,001st
                // item ends the sequence here, even mid-page. The outer loop's own check stops any
                // further page from being fetched.
                if (produced++ >= max) yield break;
                yield return item.Clone();    // detach from the disposed page
            }

            // A nextLink that is missing or does not start with the Graph root ends paging quietly
            // rather than throwing, so only Graph-produced links are ever followed.
            url = page.RootElement.TryGetProperty("@odata.nextLink", out var next)
                && next.GetString() is { } nextUrl && nextUrl.StartsWith(Graph, StringComparison.Ordinal)
                    ? nextUrl
                    : null;
        }
    }

    private static async Task<JsonDocument> GetAsync(
        HttpClient http, Func<CancellationToken, Task<string>> token, string url, CancellationToken ct)
    {
        // Every request, including every nextLink, must begin with the Graph root; anything else
        // throws before a token is fetched.
        if (!url.StartsWith(Graph, StringComparison.Ordinal))
            throw new InvalidOperationException("Legacy reads Outlook only from Microsoft Graph.");

        for (var attempt = 0; ; attempt++)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new("Bearer", await token(ct));

            // Times come back in UTC, whatever zone the mailbox is set to.
            request.Headers.Add("Prefer", "outlook.timezone=\"UTC\"");

            HttpResponseMessage response;
            try
            {
                // Only the headers are awaited here, so a refusal or throttle status is acted on
                // before any body is read.
                response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            }
            catch (HttpRequestException ex)
            {
                throw new OutlookUnreachableException("Microsoft could not be reached.", ex);
            }
            catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
            {
                // A caller's own cancellation passes through unchanged; only a timeout nobody
                // asked for becomes OutlookUnreachableException.
                throw new OutlookUnreachableException("Microsoft took too long to answer.", ex);
            }

            using (response)
            {
                if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
                    throw new OutlookRefusedException("Microsoft no longer lets Legacy read this Outlook. Stop reading it, then connect it again.");

                if (response.StatusCode is System.Net.HttpStatusCode.TooManyRequests or System.Net.HttpStatusCode.ServiceUnavailable or System.Net.HttpStatusCode.GatewayTimeout)
                {
                    if (attempt >= 3)
                        throw new OutlookUnreachableException("Microsoft is busy; Outlook will be read again later.", null);

                    // Without a Retry-After delta the wait doubles: attempts 0, 1 and 2 wait 2, 4
                    // and 8 seconds, and attempt 3 throws. At most three waits ever happen.
                    var wait = response.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(2 << attempt);
                    // Whatever the server asks for, no single wait exceeds 30 seconds.
                    await Task.Delay(wait > TimeSpan.FromSeconds(30) ? TimeSpan.FromSeconds(30) : wait, ct);
                    continue;
                }

                if (!response.IsSuccessStatusCode)
                    throw new OutlookUnreachableException($"Microsoft answered {(int)response.StatusCode}.", null);

                await using var stream = await response.Content.ReadAsStreamAsync(ct);
                return await JsonDocument.ParseAsync(stream, cancellationToken: ct);
            }
        }
    }
}
