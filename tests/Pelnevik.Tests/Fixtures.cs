using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Pelnevik.Domain;
using Pelnevik.Legacy.Contracts;
using Pelnevik.Legacy.Journey;
using Pelnevik.Legacy.Local;

namespace Pelnevik.Tests;

/// <summary>What the job tests share: the time they run at, the changes and rows they make, ChangeLife as the App
/// runs it, and a web that answers as each test says.</summary>
internal static class Fixtures
{
    internal static readonly DateTimeOffset Now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);
    internal static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    /// <summary>A change as the App's commands make it: its id, kind, time, journey and edit.</summary>
    internal static LegacyChange Change(string kind, LegacyEdit edit, DateTimeOffset? at = null, Guid? journey = null) =>
        new(Guid.NewGuid(), kind, at ?? Now, journey, Edit: edit);

    internal static ThreadRow Row(string name, string state = Lifecycle.Active, bool acknowledged = true) =>
        new(Guid.NewGuid(), name, "", state, null!, acknowledged, false, null!, "", null, false, Now.AddDays(-30), null);

    internal static LifeRows Life(params ThreadRow[] threads) => LifeRows.Empty with { Threads = threads };

    internal static LegacyJourney Journey(IEnumerable<ThreadRow>? threads = null, IReadOnlyList<LegacyLink>? links = null,
        IReadOnlyList<LegacyEntity>? people = null, IReadOnlyList<LegacyEntity>? places = null,
        IReadOnlyList<LegacyExpedition>? expeditions = null) =>
        new("Ann", Now, [], (threads ?? []).Select(t => new LegacyThread(t.Id, t.Name, t.State, Lifecycle.Name(t.State), [], null, null)).ToList(),
            people ?? [], places ?? [], links ?? [], expeditions ?? [], []);

    /// <summary>One change as ChangeLife makes it: the rows first, then the journey, which follows the rows; when
    /// either refuses, both stay as they were.</summary>
    internal static (LifeRows Life, LegacyJourney Journey, LocalEdit Edit) Apply(LifeRows life, LegacyJourney journey,
        string kind, LegacyEdit edit, DateTimeOffset? at = null)
    {
        var change = Change(kind, edit, at);
        var local = LocalLife.Apply(life, change, change.At);
        if (!local.Ok) return (life, journey, local);
        var view = LocalJourney.Apply(journey, change);
        if (!view.Ok) return (life, journey, new LocalEdit(life, false, view.Said));
        return (local.Rows, LocalJourney.Follow(view.Journey, local.Rows, change), local);
    }

    internal static LegacyLanternLog Log(int held, params LegacySharedThread[] shared) => new(held, [], [], [], [], shared);

    /// <summary>What waits to be sent and has no problem, as Rebase lays it over what a sync brought.</summary>
    internal static IEnumerable<(LegacyChange, DateTimeOffset)> Waiting(LocalStore store) =>
        store.Waiting().Where(w => w.Problem == null).Select(w => (w.Change, w.CreatedAt));

    /// <summary>Answers each request the way the test says, and keeps what was asked and the body sent with it.</summary>
    internal sealed class Answers(Func<HttpRequestMessage, string, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public Answers(Func<HttpRequestMessage, HttpResponseMessage> answer) : this((request, _) => answer(request)) { }

        public List<HttpRequestMessage> Asked { get; } = [];
        public List<byte[]> Sent { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var body = request.Content is null ? [] : await request.Content.ReadAsByteArrayAsync(ct);
            Asked.Add(request);
            Sent.Add(body);
            return answer(request, Encoding.UTF8.GetString(body));
        }
    }

    internal static PelnevikClient Client(HttpMessageHandler site, string? token = null) =>
        new(new HttpClient(site) { BaseAddress = new Uri("https://pelnevik.test/") }) { Token = token };

    internal static HttpResponseMessage Json(object body) => new(HttpStatusCode.OK) { Content = JsonContent.Create(body, options: Web) };

    internal static HttpResponseMessage Json(string json) =>
        new(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
}
