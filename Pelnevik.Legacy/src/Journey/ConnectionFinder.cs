using System.Text.Json;
using Pelnevik.Domain;
using Pelnevik.Legacy.Contracts;
using Pelnevik.Legacy.Discovery;

namespace Pelnevik.Legacy.Journey;

/// <summary>The connections the librarian drew — all of them, or the ones about one focused
/// thread — or what she said instead.</summary>
public sealed record ConnectionsFound(IReadOnlyList<ProposedConnection> Found, string Said, bool Asked);

/// <summary>
/// Threads have descriptions and worlds now, so the AI draws relationships from what they mean.
/// She reads names, descriptions and dates: file names, paths and folders never reach the AI.
/// Declined pairs never resurface, and what she suspects but cannot stand behind, she checks
/// against the web.
/// </summary>
public static class ConnectionFinder
{
    /// <summary>The platform's row reading of one journey — the data half of the finder.</summary>
    public static ConnectionInput Input(
        LegacyJourney journey,
        LifeRows life,
        Guid? focus,
        IEnumerable<(Guid A, Guid B)> declined)
    {
        // ToDictionary throws on a duplicate id, so people, places and gathered rows must each
        // have unique ids.
        var people = life.People.ToDictionary(p => p.Id, p => p.Name);
        var places = life.Places.ToDictionary(p => p.Id, p => p.Name);
        var gathered = life.Gathered.ToDictionary(g => g.Id);

        // An artifact's title and words live on its gathered node. Threads are capped at a hundred
        // and fifty, the focused one first.
        var threads = journey.Threads
            .OrderByDescending(t => t.Id == focus)
            .Take(150)
            .Select(t =>
            {
                // A journey thread may have no matching life row; then it has no published
                // description and no start year to fall back on.
                var node = life.Threads.FirstOrDefault(r => r.Id == t.Id);
                var notes = new List<string>();
                // Descriptions are flattened and clipped to 300 characters so one long description
                // cannot crowd the rest of the input.
                if (node?.Description is { Length: > 0 } published) notes.Add(Clip(published, 300));
                notes.AddRange(life.Links
                    .Where(l => l.Status == "accepted" && l.FromKind == "artifact" && l.ToKind == "thread"
                        && l.ToId == t.Id && l.Kind == "in")
                    .Select(l => gathered.GetValueOrDefault(l.FromId))
                    .OfType<GatheredRow>()
                    .Select(g => g.Title ?? (g.Body is { Length: > 0 } b ? Clip(b, 120) : null))
                    .OfType<string>()
                    .Where(x => x.Length > 0)
                    .Take(4));
                // The journey's own start year wins; the life row's BeganYear fills in only when
                // the journey has none. The end year has no fallback.
                return new ConnectionThread(t.Id, t.Name, t.Worlds, t.FromYear ?? node?.BeganYear, t.ToYear,
                    life.Links.Where(l => l.Status == "accepted" && l.FromKind == "person" && l.ToKind == "thread"
                            && l.ToId == t.Id && l.Kind == "in")
                        .Select(l => people.GetValueOrDefault(l.FromId)).OfType<string>().Distinct().Take(8).ToList(),
                    life.Links.Where(l => l.Status == "accepted" && l.FromKind == "place" && l.ToKind == "thread"
                            && l.ToId == t.Id && l.Kind == "in")
                        .Select(l => places.GetValueOrDefault(l.FromId)).OfType<string>().Distinct().Take(8).ToList(),
                    notes);
            })
            .ToList();
        // Only the threads that survived the cap of 150 count; a link or decline touching a
        // dropped thread is left out of the input.
        var ids = threads.Select(t => t.Id).ToHashSet();

        // Declined pairs join the already-linked ones, so the AI is told about both and neither is
        // proposed again. Distinct works because both sources come ordered through
        // Connections.Pair.
        var linked = Linked(journey, life)
            .Concat(declined)
            .Where(p => ids.Contains(p.A) && ids.Contains(p.B))
            .Distinct()
            .Select(p => new ConnectionLinked(p.A, p.B))
            .ToList();

        // Proposed and Found stay null on the first ask; the research round fills them in with a
        // with-expression.
        return new ConnectionInput(focus, threads, linked, null, null);
    }

    /// <summary>Asks the cortex, then — when it suspected a connection but could not stand behind it —
    /// checks the web, and asks again with what the web said (one bounded round, never a loop).</summary>
    public static async Task<ConnectionsFound> FindAsync(
        PelnevikClient client,
        LegacyJourney journey,
        LifeRows life,
        Guid? focus,
        IEnumerable<(Guid A, Guid B)> declined,
        IProgress<string>? progress,
        CancellationToken ct = default)
    {
        var input = Input(journey, life, focus, declined);
        // With fewer than two threads there is no pair to link, so the service is never called and
        // Asked is false.
        if (input.Threads.Count < 2)
            return new ConnectionsFound([], "Connections need at least two threads.", false);

        var ids = input.Threads.Select(t => t.Id).ToList();
        // The skip set holds ordered pairs, so a reply naming a pair in either order is still
        // filtered out.
        var skip = input.Linked.Select(l => Connections.Pair(l.From, l.To)).ToHashSet();

        progress?.Report("Pelnevik is looking at your threads...");
        var answer = await client.AskAsync(new LegacyAiAsk("connections", Connections.Input(input)), ct);
        if (answer.Text is null)
            return new ConnectionsFound([], answer.Said, false);

        // With a focus, only connections touching the focused thread are kept, even if the AI
        // returned others.
        var proposed = Focused(Connections.Read(answer.Text, ids, skip, null), focus);
        var searches = Connections.Searches(answer.Text);
        if (searches.Count == 0)
            return new ConnectionsFound(proposed, Said(proposed, 0), Asked: true);

        var found = new List<FoundPage>();
        foreach (var query in searches)
        {
            progress?.Report($"Searching: {query}");
            var hits = await client.SearchAsync(query, ct);
            found.AddRange(hits.Hits.Select(h => new FoundPage(h.Title, h.Url, h.Snippet)));
        }
        // Searches that return no hits end the round, and the first answer is kept without a
        // second ask.
        if (found.Count == 0)
            return new ConnectionsFound(proposed, Said(proposed, 0), Asked: true);

        progress?.Report("Pelnevik is reading what the searches found...");
        var research = await client.AskAsync(new LegacyAiAsk("connections-research",
            Connections.Input(input with { Proposed = proposed, Found = found })), ct);
        // If the research ask fails, the first proposals stand, reported as if no search was done.
        if (research.Text is null)
            return new ConnectionsFound(proposed, Said(proposed, 0), Asked: true);

        // Passing the found pages lets Read tie each connection to a source page; the first read
        // passes null.
        var final = Focused(Connections.Read(research.Text, ids, skip, found), focus);
        return new ConnectionsFound(final, Said(final, searches.Count), Asked: true);
    }

    /// <summary>The thread pairs already linked, in the journey or in the life rows.</summary>
    static IEnumerable<(Guid A, Guid B)> Linked(LegacyJourney journey, LifeRows life) =>
        journey.Links.Where(l => l.FromKind == "thread" && l.ToKind == "thread")
                .Select(l => Connections.Pair(l.FromId, l.ToId))
            .Concat(life.Links.Where(l => l.FromKind == "thread" && l.ToKind == "thread")
                .Select(l => Connections.Pair(l.FromId, l.ToId)));

    static string Said(IReadOnlyList<ProposedConnection> found, int searched) => found.Count switch
    {
        0 => "Pelnevik found no connection she can stand behind this time.",
        1 => searched > 0
            ? "Pelnevik found a connection, and checked it against the web. Look below."
            : "Pelnevik found a connection. Look below.",
        _ => searched > 0
            ? $"Pelnevik found {found.Count} connections, and checked them against the web. Look below."
            : $"Pelnevik found {found.Count} connections. Look below.",
    };

    static string Clip(string text, int max)
    {
        // Splitting on null separators breaks on any whitespace, so line breaks and runs of spaces
        // become single spaces.
        var flat = string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // The ellipsis is added past max, so a clipped text is max + 1 characters long, e.g. 301
        // for a description.
        return flat.Length <= max ? flat : flat[..max] + "…";
    }

    static IReadOnlyList<ProposedConnection> Focused(IReadOnlyList<ProposedConnection> found, Guid? focus) =>
        focus is { } f ? found.Where(c => c.From == f || c.To == f).ToList() : found;

    /// <summary>One proposed connection as a suggestion row. The key pairs the two threads, so a
    /// declined pair never comes back — in either order.</summary>
    public static Suggestion Suggest(ProposedConnection c, LegacyJourney journey)
    {
        string Name(Guid id) => journey.Threads.FirstOrDefault(g => g.Id == id)?.Name ?? "a thread";

        // The pair is ordered before the key is built, so A–B and B–A give the same key and a
        // declined pair matches either way.
        var (a, b) = Connections.Pair(c.From, c.To);
        var description = c.SourceTitle is null
            ? c.Why
            : c.Why + " Found on: " + c.SourceTitle + ".";
        return new Suggestion(
            Guid.NewGuid(),
            $"connection:{a:N}:{b:N}",
            "connection",
            Name(c.From) + " and " + Name(c.To),
            description,
            JsonSerializer.Serialize(new SuggestionPayload(null, null, null, null, null, 0, null, null, null,
                c.From, c.To, c.Kind, c.SourceTitle, c.SourceUrl),
                new JsonSerializerOptions(JsonSerializerDefaults.Web)),
            "open");
    }

    /// <summary>The thread pair a connection-suggestion row names, or null for any other row.</summary>
    public static (Guid A, Guid B)? PairOf(Suggestion s)
    {
        if (s.Kind != "connection") return null;
        // Keys look like "connection:{a}:{b}"; anything else that fails to split into three parts
        // or parse two Guids yields null.
        var parts = s.Key.Split(':');
        return parts.Length == 3
            && Guid.TryParse(parts[1], out var a) && Guid.TryParse(parts[2], out var b)
            ? (a, b) : null;
    }
}
