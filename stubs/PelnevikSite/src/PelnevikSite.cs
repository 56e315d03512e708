// A stand-in for the Pelnevik site, not the site. It answers the calls PelnevikClient makes
// (../shared/SITE.md) on http://localhost:5000/, so the App can sign in, sync and keep copies of
// linked files against this machine. Accounts and copies are kept in memory for the run only, and
// every change is decided by the project's own library code. Nothing is emailed: sign-in codes
// are printed on this console and answered to the App.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Pelnevik.Domain;
using Pelnevik.Legacy.Contracts;
using Pelnevik.Legacy.Journey;

namespace Pelnevik.Site;

public static class StandIn
{
    private const string Base32 = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
    private const string Kept = "Kept.";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly LegacyTwoStepAnswer NotSixDigits = new(false, "Type the six digits your app shows.");

    /// <summary>Guards the accounts, tokens and pending sign-ins below; answers are made under it.</summary>
    private static readonly Lock Gate = new();
    private static readonly Dictionary<string, Account> Accounts = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, Account> Tokens = [];
    private static readonly Dictionary<string, Account> Pending = [];
    private static readonly ConcurrentDictionary<Guid, byte[]> Copies = new();

    public static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = FileSources.MostBytes);
        // Quiet about each request, so the sign-in codes printed below stand out.
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();

        app.MapPost("api/legacy/signin/code", (LegacyCodeRequest ask) => Code(ask.Email.Trim()));
        app.MapPost("api/legacy/signin", (LegacySignInRequest ask) => SignIn(ask));
        app.MapPost("api/legacy/signin/two-step", (LegacyTwoStepRequest ask) => TwoStep(ask));
        app.MapPost("api/legacy/signout", (HttpRequest r) => Signed(r, (_, token) =>
        {
            Tokens.Remove(token);
            return new LegacyAnswer(true, "Signed out.");
        }));
        app.MapPost("api/legacy/account/signout-others", (HttpRequest r) => Signed(r, (a, token) =>
        {
            foreach (var other in Tokens.Where(t => t.Value == a && t.Key != token).Select(t => t.Key).ToList())
                Tokens.Remove(other);
            return new LegacyAnswer(true, SettingsRules.SignedOutElsewhere);
        }));

        app.MapGet("api/legacy/sync", (HttpRequest r) => Signed(r, (a, _) => Payload(a)));
        app.MapPost("api/legacy/sync", (HttpRequest r, LegacyOutbox outbox) => Signed(r, (a, _) =>
            new LegacySyncAnswer(outbox.Changes.Select(c => Keep(a, c)).ToList(), Payload(a))));

        app.MapPost("api/legacy/account/two-step/start", (HttpRequest r) => Signed(r, (a, _) =>
        {
            a.Secret = RandomNumberGenerator.GetString(Base32, 32);
            return new LegacyTwoStepStart(true, "",
                $"otpauth://totp/Pelnevik:{Uri.EscapeDataString(a.Email)}?secret={a.Secret}&issuer=Pelnevik", a.Secret);
        }));
        app.MapPost("api/legacy/account/two-step/on", (HttpRequest r, LegacyTwoStepCode code) => Signed(r, (a, _) =>
        {
            if (!SixDigits(code.Code)) return NotSixDigits;
            a.TwoStepSince = DateTimeOffset.UtcNow;
            a.Recovery = NewRecoveryCodes();
            return new LegacyTwoStepAnswer(true, "Two-step sign-in is on.", a.Recovery, a.TwoStepSince);
        }));
        app.MapPost("api/legacy/account/two-step/off", (HttpRequest r, LegacyTwoStepCode code) => Signed(r, (a, _) =>
        {
            if (!SixDigits(code.Code)) return NotSixDigits;
            a.TwoStepSince = null;
            a.Secret = null;
            a.Recovery = [];
            return new LegacyTwoStepAnswer(true, SettingsRules.TwoStepIsOff);
        }));
        app.MapPost("api/legacy/account/two-step/codes", (HttpRequest r, LegacyTwoStepCode code) => Signed(r, (a, _) =>
        {
            if (!SixDigits(code.Code)) return NotSixDigits;
            a.Recovery = NewRecoveryCodes();
            return new LegacyTwoStepAnswer(true, SettingsRules.KeepCodesSaid, a.Recovery);
        }));

        app.MapPost("api/legacy/ai", (HttpRequest r, LegacyAiAsk ask) => Signed(r, (_, _) => Ask(ask)));
        app.MapPost("api/legacy/search", (HttpRequest r, LegacySearchAsk ask) => Signed(r, (_, _) =>
            new LegacySearchAnswer([], "This stand-in searches nothing.")));

        // The copies of linked files: no token, as PreservationWriter sends none.
        app.MapPut("api/legacy/keep/{artifact:guid}", async (Guid artifact, HttpRequest r) =>
        {
            using var bytes = new MemoryStream();
            await r.Body.CopyToAsync(bytes);
            return Copies.TryAdd(artifact, bytes.ToArray()) ? Results.Created() : Results.Conflict();
        });
        app.MapGet("api/legacy/keep/{artifact:guid}", (Guid artifact) =>
            Copies.TryGetValue(artifact, out var bytes) ? Results.File(bytes, "application/octet-stream") : Results.NotFound());

        app.Run("http://localhost:5000");
    }

    /// <summary>One account, kept for the run: its sign-in, its two-step, the changes laid and what they made.</summary>
    private sealed class Account(string email)
    {
        public string Email { get; } = email;
        public string Name { get; } = email[..email.IndexOf('@')];
        public DateTimeOffset Since { get; } = DateTimeOffset.UtcNow;
        public string? Code { get; set; }
        public string? Secret { get; set; }
        public DateTimeOffset? TwoStepSince { get; set; }
        public IReadOnlyList<string> Recovery { get; set; } = [];
        public HashSet<Guid> Laid { get; } = [];
        /// <summary>The hash each artifact was last linked with, since the held GatheredRow has none.</summary>
        public Dictionary<Guid, string> Hashes { get; } = [];
        public LegacySync Held { get; set; } = null!;
    }

    private static LegacyCodeAnswer Code(string email)
    {
        if (email.IndexOf('@') < 1) return new(false, "That does not look like an email address.");
        var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
        lock (Gate)
        {
            if (!Accounts.TryGetValue(email, out var a))
            {
                Accounts[email] = a = new Account(email);
                a.Held = Start(a);
            }
            a.Code = code;
        }
        Console.WriteLine($"Sign-in code for {email}: {code}");
        return new(true, $"This stand-in sends no email: the code for {email} is shown here.", code);
    }

    private static LegacySignInAnswer SignIn(LegacySignInRequest ask)
    {
        lock (Gate)
        {
            if (!Accounts.TryGetValue(ask.Email.Trim(), out var a) || a.Code is null || a.Code != ask.Code)
                return new(false, SettingsRules.CodeDidNotMatch);
            a.Code = null;
            if (a.TwoStepSince is null) return Welcome(a);
            var pending = RandomNumberGenerator.GetHexString(32);
            Pending[pending] = a;
            return new(false, "Now the code your authenticator app shows, or a recovery code.", true, pending);
        }
    }

    /// <summary>A wrong code keeps the same pending sign-in, so the App lets the person try again.</summary>
    private static LegacySignInAnswer TwoStep(LegacyTwoStepRequest ask)
    {
        lock (Gate)
        {
            if (!Pending.TryGetValue(ask.Pending, out var a))
                return new(false, "That sign-in has ended. Start again with your email.");
            var used = a.Recovery.FirstOrDefault(c => string.Equals(Plain(c), Plain(ask.Code), StringComparison.OrdinalIgnoreCase));
            if (!SixDigits(ask.Code) && used is null)
                return new(false, SettingsRules.CodeDidNotMatch, true, ask.Pending);
            a.Recovery = a.Recovery.Where(c => c != used).ToList();
            Pending.Remove(ask.Pending);
            return Welcome(a);
        }
    }

    private static LegacySignInAnswer Welcome(Account a)
    {
        var token = RandomNumberGenerator.GetHexString(64);
        Tokens[token] = a;
        return new(true, SettingsRules.SignedInAs(a.Email), Token: token, Name: a.Name, Email: a.Email);
    }

    /// <summary>Answers for the account whose Bearer token this stand-in gave and has not ended; 401 otherwise.</summary>
    private static IResult Signed(HttpRequest r, Func<Account, string, object> answer)
    {
        var authorization = r.Headers.Authorization.ToString();
        var token = authorization.StartsWith("Bearer ", StringComparison.Ordinal) ? authorization["Bearer ".Length..] : "";
        lock (Gate)
            return Tokens.TryGetValue(token, out var a) ? Results.Ok(answer(a, token)) : Results.Unauthorized();
    }

    /// <summary>
    /// Lays a change over what the account holds and accepts it: the App queued it only after its own
    /// Apply took it. A linked file, or one asked about again, is answered where to keep its copy; a
    /// restoration, whether a copy is held.
    /// </summary>
    private static LegacyChangeOutcome Keep(Account a, LegacyChange c)
    {
        if (a.Laid.Add(c.Id)) a.Held = Lay(a.Held, [(c, c.At)], a.Name);
        if (c.Kind is LegacyChangeKinds.LinkFile or LegacyChangeKinds.FileRelink
            && c.Edit is { Linked: { } linkedFile } && (c.Edit.New ?? c.Edit.Item) is { } id)
            a.Hashes[id] = linkedFile.Sha256;
        return (c.Kind, c.Edit) switch
        {
            (LegacyChangeKinds.LinkFile, { New: { } artifact, Linked: not null }) => Preserve(c, artifact, a.Hashes[artifact]),
            (LegacyChangeKinds.PreserveAgain, { Item: { } artifact }) when a.Hashes.TryGetValue(artifact, out var sha) =>
                Preserve(c, artifact, sha),
            (LegacyChangeKinds.Restore or LegacyChangeKinds.RestoreCheck, { Item: { } artifact }) => new(c.Id, true, Kept,
                Restoration: Copies.ContainsKey(artifact)
                    ? new(artifact, ArtifactHealth.Restored, ["Pelnevik holds its preservation copy: " + ArtifactHealth.OpenRestored + "."], KeepAt(artifact))
                    : new(artifact, ArtifactHealth.Unprotected, [ArtifactHealth.NoCopy])),
            _ => new(c.Id, true, Kept),
        };
    }

    /// <summary>Accepts a change, answering where to keep the artifact's copy.</summary>
    private static LegacyChangeOutcome Preserve(LegacyChange c, Guid artifact, string sha) => new(c.Id, true, Kept,
        Preserve: new(artifact, KeepAt(artifact), new Dictionary<string, string>(), artifact.ToString("N"),
            sha, DateTimeOffset.UtcNow.AddDays(1)));

    private static string KeepAt(Guid artifact) => $"api/legacy/keep/{artifact}";

    /// <summary>The account's empty start: an empty Journey under its name, the lanterns a new account is given.</summary>
    private static LegacySync Start(Account a) => new(
        new LegacyJourney(a.Name, a.Since, [], [], [], [], [], [], []), new LegacyCare([], [], 0, 0, "", 0), a.Since,
        LifeRows.Empty, [], new LegacyLanternLog(LanternRules.Welcome, [], [], [], [], []),
        new LegacyCharts([], Doors: [], Following: [], Mine: [], Suggestions: [], Watching: []), new LegacyShared([], []),
        // The handle is null until one is chosen, as LocalSettings reads it.
        new LegacySettings(a.Email, a.Name, null, "", "", "", [], null!, false, null, [], [], []), []);

    /// <summary>
    /// Lays changes over what the account holds, in order, by the library calls MainViewModel.Rebase
    /// lays waiting changes over a payload with. Each change is laid once, so the rows it makes keep
    /// their ids from one sync to the next.
    /// </summary>
    private static LegacySync Lay(LegacySync held, IReadOnlyList<(LegacyChange Change, DateTimeOffset At)> changes, string me)
    {
        var life = held.Life!;
        var journey = held.Journey;
        foreach (var (change, at) in changes)
        {
            if (change.Edit != null && LocalLife.Apply(life, change, at) is { Ok: true } edited) life = edited.Rows;
            if (LocalJourney.Apply(journey, change) is { Ok: true } edit) journey = edit.Journey;
        }
        foreach (var (change, _) in changes)
            journey = LocalJourney.Follow(journey, life, change);
        // An expedition's records are kept as they were written.
        journey = journey with
        {
            Records = [.. journey.Records, .. changes
                .Where(c => c.Change is { Expedition: not null, Record: not null })
                .Select(c => new LegacyRecord(c.Change.Id, c.Change.Expedition!.Value, c.Change.Record!.Type, c.Change.Record.Text, c.At, c.Change.Record.Source))],
        };

        var log = LocalLanterns.Rebase(held.LanternLog!, changes);
        var (charts, chartsLog) = LocalCharts.Rebase(held.Charts!, log, changes, me);
        var care = LocalPublications.Rebase(
            LocalLookAgain.Rebase(
                LocalPublishing.Rebase(
                    LocalMine.Rebase(
                        LocalClaims.Rebase(
                            LocalLead.Rebase(held.Care, changes, me),
                            changes, me),
                        changes, id => charts.Journeys.FirstOrDefault(j => j.Id == id)?.Title, me),
                    changes),
                changes),
            changes.Select(c => c.Change));
        return held with
        {
            Journey = journey, Care = care, Life = life, LanternLog = chartsLog ?? log, Charts = charts,
            Shared = LocalShared.Rebase(held.Shared!, changes), Settings = LocalSettings.Rebase(held.Settings!, changes),
        };
    }

    /// <summary>What the account holds now, its two-step as it stands.</summary>
    private static LegacySync Payload(Account a) =>
        a.Held with { At = DateTimeOffset.UtcNow, Settings = a.Held.Settings! with { TwoStepSince = a.TwoStepSince } };

    /// <summary>
    /// Answers a connections question from the ConnectionInput sent: a "related" connection between
    /// two threads, not linked or declined, that share a person or place (the focused thread's
    /// first), and no searches.
    /// </summary>
    private static LegacyAiAnswer Ask(LegacyAiAsk ask)
    {
        if (Connections.Instructions(ask.Purpose) is null)
            return new(null!, "This stand-in answers only the connections questions.");
        var input = JsonSerializer.Deserialize<ConnectionInput>(ask.Input, Json);
        var threads = input?.Threads ?? [];
        var skip = (input?.Linked ?? []).Select(l => Connections.Pair(l.From, l.To)).ToHashSet();
        static IEnumerable<string> Names(ConnectionThread t) => (t.People ?? []).Concat(t.Places ?? []);
        var found = (
            from x in threads
            from y in threads
            where x.Id.CompareTo(y.Id) < 0 && !skip.Contains(Connections.Pair(x.Id, y.Id))
            let both = Names(x).Intersect(Names(y), StringComparer.OrdinalIgnoreCase).ToList()
            where both.Count > 0
            orderby x.Id == input!.Focus || y.Id == input.Focus descending
            select new
            {
                From = x.Id,
                To = y.Id,
                Kind = "related",
                Why = $"{string.Join(" and ", both)} {(both.Count == 1 ? "is" : "are")} in both {x.Name} and {y.Name}.",
            }).Take(1).ToList();
        var text = JsonSerializer.Serialize(new { Connections = found, Searches = Array.Empty<string>() }, Json);
        return new(text, found.Count > 0 ? "Read from the threads sent." : "No two threads sent share a person or place.");
    }

    private static bool SixDigits(string? code) => code is { Length: 6 } && code.All(char.IsAsciiDigit);

    private static string Plain(string code) => new(code.Where(char.IsLetterOrDigit).ToArray());

    private static IReadOnlyList<string> NewRecoveryCodes() =>
        Enumerable.Range(0, 8).Select(_ => RandomNumberGenerator.GetString(Base32, 10).ToLowerInvariant().Insert(5, "-")).ToList();
}
