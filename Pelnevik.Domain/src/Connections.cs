using System.Text.Json;
using System.Text.Json.Nodes;

namespace Pelnevik.Domain;

/// <summary>
/// Connections. One model reads a retelling once, and names the connections between its parts that a search, which
/// only matches words the thread already carries, cannot find. Every connection still rests on what the threads say
/// about one life, and says so: a connection nobody read back to its author is not a connection.
/// </summary>
public static class Connections
{
    /// <summary>The two purposes the Logos resolves are registered under; the model is chosen server-side, never by the page.</summary>
    public const string Find = "connections";
    /// <summary>
    /// Purposes below lists both names, and Instructions answers only these two. Any other name
    /// gets null.
    /// </summary>
    public const string Research = "connections-research";

    /// <summary>How large a request may be, so that no one's whole account is paid to guess at once.</summary>
    public const int MaxThreads = 150;

    /// <summary>Of what the reader may search for, so that one click cannot spend the retelling's allowance.</summary>
    public const int MaxSearches = 3;

    /// <summary>How many connections a reading may yield, alike for Lantern and Expedition.</summary>
    public const int MaxFound = 6;

    /// <summary>How much of the prompt may be sent, in characters: roughly all of 150 threads.</summary>
    public const int MaxInputChars = 60_000;

    /// <summary>How much of what a connection rests on may be shown; the reader reads words, not the model's.</summary>
    public const int MaxWhy = 400;

    /// <summary>How long one web search may be, in characters.</summary>
    public const int MaxQuery = 200;

    /// <summary>
    /// Everything the Logos may be asked under. Keep it in step with the cases in Instructions.
    /// </summary>
    public static readonly IReadOnlyList<string> Purposes = [Find, Research];

    /// <summary>
    /// Web defaults write camelCase property names, which is what the prompt's keys are read as.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Matched with case counted, so "Led" is not a kind and falls back to "related".
    /// </summary>
    private static readonly HashSet<string> Kinds = ["influenced", "led", "inherited", "related"];

    /// <summary>
    /// Null for any purpose not listed, so the caller can refuse rather than send an empty prompt.
    /// Both prompts name 6 and 3, which must agree with MaxFound and MaxSearches.
    /// </summary>
    public static string? Instructions(string purpose) => purpose switch
    {
        Find => """
            You help a person see their own life more clearly. You are given the threads of their Journey (the parts of their life they
            named: events, places, people, ideas, objects), each with an id, its Worlds, its years, the people and places in it, and a few
            of their own notes. Threads already connected are listed under "linked". When "focus" names a thread, every connection
            you propose must include that thread.

            Find connections between two of their threads that searching their words alone would not reveal: one shaped the other, one
            led to the other, one was inherited from the other, or they are connected through a shared time, place, person, cause or
            history. Prefer connections the person may not have noticed. Never invent a fact about their life: every connection must rest
            on what the threads say, and say what it rests on. A connection that needs outside knowledge (history, geography, how
            something worked at the time) may be proposed with a web search that would test it.

            Answer with one JSON object: {"connections": [{"from": "<thread id>", "to": "<thread id>", "kind": "influenced|led|inherited|related",
            "why": "<one or two plain sentences, as you would say them to the person, naming both threads>"}], "searches": ["<web search>"]}.
            At most 6 connections and 3 searches. Use only thread ids you were given; never pair a thread with itself or repeat a linked pair.
            When nothing holds, answer {"connections": [], "searches": []}.
            """,
        Research => """
            You help a person see their own life more clearly. You are given the threads of their Journey, connections proposed between
            them, and what web searches found ("found": title, url, snippet). Keep the connections that what the threads say, or what was
            found, supports; drop the rest. A connection that rests on something found must name that page by its exact url.

            Answer with one JSON object: {"connections": [{"from": "<thread id>", "to": "<thread id>", "kind": "influenced|led|inherited|related",
            "why": "<one or two plain sentences naming both threads and what it rests on>", "url": "<the exact url it rests on, or null>"}]}.
            At most 6. Use only thread ids you were given, and only urls from "found". Never invent a fact about their life.
            """,
        _ => null,
    };

    /// <summary>The searches a request would spend, of those asked for: distinct, and few.</summary>
    public static IReadOnlyList<string> Searches(string answer) =>
        Object(answer)?["searches"] is JsonArray searches
            ? [.. searches.OfType<JsonValue>()
                .Select(q => q.TryGetValue(out string? value) ? Line(value, MaxQuery) : null).OfType<string>()
                .Where(s => s.Length >= 3).Distinct(StringComparer.OrdinalIgnoreCase).Take(MaxSearches)]
            : [];

    /// <summary>
    /// What the model proposed, as far as it can be trusted: ids that were sent, nothing a pair of which already
    /// links, nothing repeated, and nothing resting on a page that was not found.
    /// </summary>
    public static IReadOnlyList<ProposedConnection> Read(
        string answer, IReadOnlyCollection<Guid> threads, ISet<(Guid, Guid)> skip, IReadOnlyList<FoundPage>? found = null)
    {
        // The key read is the value of Find, "connections", which is also the JSON key both
        // prompts ask for. Renaming the purpose would stop every answer from being read.
        if (Object(answer)?[Find] is not JsonArray list) return [];
        var known = threads.ToHashSet();
        // One entry per url, matched exactly. When a url repeats, the first page wins. With no
        // pages found, any connection that cites a url is dropped.
        var usable = (found ?? []).GroupBy(f => f.Url, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        // Pairs already kept from this same answer. Because of Pair, A→B and B→A count as one.
        var seen = new HashSet<(Guid, Guid)>();
        var kept = new List<ProposedConnection>();
        foreach (var o in list.OfType<JsonObject>())
        {
            // Drops an id that is not a Guid, an id that was not sent, or a thread paired with
            // itself.
            if (!Guid.TryParse(Text(o, "from"), out var from) || !Guid.TryParse(Text(o, "to"), out var to)
                || from == to || !known.Contains(from) || !known.Contains(to)) continue;
            var pair = Pair(from, to);
            // skip holds pairs already linked. It must be filled through Pair, or a reversed pair
            // would get through.
            if (skip.Contains(pair) || !seen.Add(pair)) continue;
            // A missing or unknown kind is kept as "related" rather than losing the connection.
            var kind = Text(o, "kind"); kind = kind is not null && Kinds.Contains(kind) ? kind : "related";
            var why = Line(Text(o, "why"), MaxWhy);
            // After collapsing whitespace, a reason under 10 characters is treated as no reason,
            // and the whole connection goes.
            if (why is not { Length: >= 10 }) continue;
            FoundPage? evidence = null;
            // An empty url counts as none. A url outside what was found discards the connection,
            // instead of keeping it without evidence.
            if (Text(o, "url") is { Length: > 0 } url && !usable.TryGetValue(url, out evidence)) continue;
            kept.Add(new(from, to, kind, why, evidence?.Title, evidence?.Url));
            // Stops at six kept connections, not six read, so rejected entries do not use up the
            // allowance.
            if (kept.Count >= MaxFound) break;
        }
        return kept;
    }

    /// <summary>Read as a pair regardless of order, because a connection is stored once whichever it was spoken from.</summary>
    public static (Guid, Guid) Pair(Guid a, Guid b) => a.CompareTo(b) <= 0 ? (a, b) : (b, a);

    /// <summary>The prompt, written as compact JSON, never pretty.</summary>
    public static string Input(ConnectionInput input) => JsonSerializer.Serialize(input, JsonOptions);

    /// <summary>
    /// Takes the text from the first '{' to the last '}', so prose or code fences around the JSON
    /// are ignored. Text that does not parse, or parses to something other than an object, yields
    /// null.
    /// </summary>
    private static JsonObject? Object(string? answer)
    {
        if (answer is null) return null;
        var start = answer.IndexOf('{');
        var end = answer.LastIndexOf('}');
        if (start < 0 || end <= start) return null;
        try { return JsonNode.Parse(answer[start..(end + 1)]) as JsonObject; }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Only string values count. A number or a nested object given for an id or reason reads as
    /// null.
    /// </summary>
    private static string? Text(JsonObject o, string name) => o[name] is JsonValue v && v.TryGetValue(out string? value) ? value : null;

    /// <summary>Put onto one line and capped, because what the model offers goes back to the person and the stores alike.</summary>
    private static string? Line(string? text, int max)
    {
        if (text is null) return null;
        // Splitting on null splits on any whitespace, so newlines and runs of spaces become single
        // spaces. For example, " a\n  b " becomes "a b". Text that is all whitespace becomes null.
        var words = string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // Text over max keeps the first max characters, trimmed, plus an ellipsis. A 450-character
        // reason becomes at most 400 characters plus "…".
        return words.Length == 0 ? null : words.Length <= max ? words : words[..max].TrimEnd() + "…";
    }
}

/// <summary>The stored threads, before a reading or a connection has been put there.</summary>
public sealed record ConnectionThread(
    Guid Id,
    string Name,
    IReadOnlyList<string> Worlds,
    int? From,
    int? To,
    IReadOnlyList<string> People,
    IReadOnlyList<string> Places,
    IReadOnlyList<string> Notes);
