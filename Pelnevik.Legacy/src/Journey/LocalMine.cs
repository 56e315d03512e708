namespace Pelnevik.Legacy.Journey;

using Contracts;
using Domain;

/// <summary>The phone's own changes, applied to its own copy of the care.</summary>
public static class LocalMine
{
    /// <summary>The kinds of change applied here.</summary>
    public static bool Is(string kind) =>
        kind is "offer" or "answer-asked" or "take-back" or "suggest-evidence" or "take-back-suggestion" or "withdraw-thread";

    /// <summary>What the journey became and what to say.</summary>
    public sealed record Done(LegacyCare Care, bool Ok, string Said);

    /// <summary>
    /// One change of hand, applied to the phone's copy. A thing asked is answered by the asked;
    /// a thing offered is taken back by the one who offered it; a thing suggested waits until
    /// the Founder or a Steward keeps it, unless it is given at once.
    /// Only its own kinds; anything else returns the care unchanged and Ok=false.
    /// </summary>
    public static Done Apply(LegacyCare care, LegacyChange change, DateTimeOffset now, string title = "",
        bool active = false, string myName = "")
    {
        var e = change.Edit ?? new LegacyEdit();
        // A change with no expedition names no journey, so nothing can apply; Rebase skips it the
        // same way.
        if (change.Expedition is not Guid id)
            return new Done(care, false, "That is no longer waiting.");
        var requests = care.Requests ?? [];
        var suggestions = care.Suggestions ?? [];

        // These replace only Requests or Suggestions. Every other part of the care is carried over
        // as it was.
        Done Keep(IReadOnlyList<LegacyMyRequest> next, string said) => new(care with { Requests = next }, true, said);
        Done Kept(IReadOnlyList<LegacyMySuggestion> next, string said) => new(care with { Suggestions = next }, true, said);

        switch (change.Kind)
        {
            case "offer":
                if (!JourneyRoles.CanOffer(e.Kind)) return new Done(care, false, "Choose a responsibility to take on.");
                // One request per journey: an offer already made or a question already asked comes first.
                var existing = requests.FirstOrDefault(r => r.Journey == id);
                // Only one request is allowed per journey. The message depends on whether the
                // existing one was offered or asked.
                if (existing != null)
                    return new Done(care, false, existing.Offer
                        ? "You have offered already: its Founder or a Steward will answer."
                        : "You have been asked already: answer that first.");
                // A blank note is stored as null, not as an empty string.
                var note = string.IsNullOrWhiteSpace(e.Body) ? null : e.Body.Trim();
                var added = requests.Append(new LegacyMyRequest(id, title, change.Id, e.Kind, note, "", now, Offer: true))
                    .ToList();
                return Keep(added, HelpRules.Offered(e.Kind));
            case "answer-asked":
                // Only a request that was asked, not offered, can be answered. The removal below
                // drops every request sharing that request id.
                var asked = requests.FirstOrDefault(r => r.Request == e.Request && !r.Offer);
                if (asked is null) return new Done(care, false, "That is no longer waiting.");
                // The asked answers; the thing being offered does not answer itself.
                return Keep(requests.Where(r => r.Request != asked.Request).ToList(),
                    e.Kind == "accept" ? HelpRules.Accepted(asked.Role) : "You existing no. Nothing has changed.");
            case "take-back":
                // This refuses unless some offered request has this id. Asked requests with the
                // same id are removed along with it.
                if (requests.All(r => r.Request != e.Request || !r.Offer))
                    return new Done(care, false, "That is no longer waiting.");
                return Keep(requests.Where(r => r.Request != e.Request).ToList(), "Taken back.");
            case "suggest-evidence":
                // Suggest a thread of one's own for the journey. A thread already here, or already
                // waiting to be kept, is not suggested again.
                if (e.Kind == "thread")
                {
                    if (e.Thread is not Guid thread)
                        return new Done(care, false, "Choose one of your threads.");
                    var name = e.Title?.Trim();
                    // A blank or whitespace title becomes "Your thread"; for example, "  " gives
                    // "Your thread".
                    name = name is { Length: > 0 } ? name : "Your thread";
                    var already = care.Journeys.FirstOrDefault(j => j.Id == id);
                    if (already is { MyThreads: { } held } && held.Contains(thread))
                        return new Done(care, false, HelpRules.ThreadThereAlready(name, title));
                    if (suggestions.Any(x => x.Journey == id && x.Thread == thread && x.Status == "open"))
                        return new Done(care, false, HelpRules.ThreadWaiting(name));
                    var atOnce = e.Detail == "at-once";
                    var suggested = new LegacyMySuggestion(id, change.Id, "thread", name, null, now,
                        atOnce ? "accepted" : "open", null, !atOnce, thread);
                    // New suggestions go first, so the list stays newest first.
                    if (!atOnce) return Kept(new[] { suggested }.Concat(suggestions).ToList(), HelpRules.SuggestedTo(title));
                    // Part of it from this device at once: the journey gains
                    // the thread, and what it held becomes part of the trail.
                    var next = care with { Suggestions = new[] { suggested }.Concat(suggestions).ToList() };
                    // If the journey is not in this copy, only the accepted suggestion is recorded
                    // and no journey is touched.
                    if (already != null)
                        next = next with
                        {
                            Journeys = next.Journeys.Select(j => j.Id != id ? j : j with
                            {
                                MyThreads = (j.MyThreads ?? []).Append(thread).ToArray(),
                                Threads = j.Threads.Contains(name) ? j.Threads : j.Threads.Append(name).ToArray(),
                                Trail = j.Trail is { } t && j.Me is { } me
                                    ? t with { Threads = t.Threads.Append(new TrailThread(name, myName, now, me)).ToArray() }
                                    : j.Trail,
                            }).ToList(),
                        };
                    return new Done(next, true, HelpRules.PartOfItNow(name, active));
                }
                var body = string.IsNullOrWhiteSpace(e.Body) ? null : e.Body.Trim();
                if (e.Kind == "correction" && body is null)
                    return new Done(care, false, "Say what should be corrected.");
                if (e.Kind == "artifact" && e.Item is null)
                    return new Done(care, false, HelpRules.ArtifactLabel(false));
                if (e.Kind is not ("correction" or "artifact"))
                    return new Done(care, false, "Choose what you are suggesting.");
                // The same artifact is not handed in again while it is waiting or kept.
                if (e.Kind == "artifact" && suggestions.Any(s => s.Journey == id && s.Artifact == e.Item && s.Status is "open" or "accepted"))
                    return new Done(care, false, "That artifact is part of it, or waiting for review, already.");
                var givenAtOnce = e.Detail == "at-once";
                // A correction keeps its trimmed body, which is non-null after the check above. An
                // artifact keeps the edit's title, or "" if there is none.
                var kept = e.Kind == "correction" ? body! : (e.Title ?? ""); // an artifact's name is the journey's own (ArtifactView)
                var suggestion = new LegacyMySuggestion(id, change.Id, e.Kind, kept, e.Item, now,
                    givenAtOnce ? "accepted" : "open", null, !givenAtOnce);
                return Kept(new[] { suggestion }.Concat(suggestions).ToList(),
                    givenAtOnce ? (e.Kind == "correction" ? "Your correction is recorded on the journey." : HelpRules.GivenNow(kept)) : HelpRules.SuggestedTo(title));
            case "withdraw-thread":
            {
                // Take back a thread of one's own: no longer part of the journey. Out of the journey
                // it is held by name and as a source, and what the trail read from that thread is no
                // longer read.
                if (e.Thread is not Guid withdrawn || care.Journeys.FirstOrDefault(j => j.Id == id) is not { } journey
                    || journey.MyThreads?.Contains(withdrawn) != true)
                    return new Done(care, false, "That thread is not part of the journey.");
                // The source's own name comes first and the edit's title is the fallback. If both
                // are missing, threadName is null and Threads and Trail stay unchanged.
                var threadName = journey.Sources.FirstOrDefault(x => x.ThreadId == withdrawn)?.Thread ?? e.Title?.Trim();
                // The name stays while another source still carries it.
                var stillCarried = journey.Sources.Where(x => x.ThreadId != withdrawn).Select(x => x.Thread).ToHashSet();
                var updated = journey with
                {
                    MyThreads = (journey.MyThreads ?? Array.Empty<Guid>()).Where(x => x != withdrawn).ToList(),
                    Sources = journey.Sources.Where(x => x.ThreadId != withdrawn).ToList(),
                    Threads = threadName != null && !stillCarried.Contains(threadName) ? journey.Threads.Where(x => x != threadName).ToList() : journey.Threads,
                    Trail = journey.Trail is { } trail && threadName != null
                        ? trail with { Threads = trail.Threads.Where(x => x.Thread != threadName || x.Person != journey.Me).ToList() }
                        : journey.Trail,
                };
                return new Done(care with { Journeys = care.Journeys.Select(j => j.Id != id ? j : updated).ToList() },
                    true, "Your thread is no longer part of the journey. What it held is no longer read here.");
            }
            case "take-back-suggestion":
                // Only a suggestion still waiting is taken back, or an artifact already kept.
                var mine = suggestions.FirstOrDefault(s => s.Suggestion == e.Suggestion);
                // && binds tighter than ||, so this refuses a missing suggestion, or one that is
                // neither open nor an accepted artifact. An accepted correction or thread cannot
                // be taken back here.
                if (mine is null || mine.Status != "open" && !(mine.Status == "accepted" && mine.Kind == "artifact"))
                    return new Done(care, false, "That is no longer waiting.");
                return Kept(suggestions.Where(s => s.Suggestion != mine.Suggestion).ToList(), "Taken back.");
            default:
                // Kinds not listed in Is are reported with an empty message, and care comes back
                // unchanged.
                return new Done(care, false, "");
        }
    }

    /// <summary>
    /// Converges the phone's copy with its changes still waiting: each change of the kinds
    /// handled here is applied afresh, in order, and one that no longer applies is skipped.
    /// </summary>
    public static LegacyCare Rebase(LegacyCare care,
        IEnumerable<(LegacyChange Change, DateTimeOffset At)> waiting, Func<Guid, string?>? titleOf = null,
        string myName = "")
    {
        foreach (var (change, at) in waiting)
        {
            if (!Is(change.Kind)) continue;
            // Each change is applied with its own queued time as "now". The title is empty when
            // there is no expedition, no titleOf, or titleOf returns null. Because active is left
            // false, replayed thread messages always use the not-active wording, and those
            // messages are thrown away anyway.
            var done = Apply(care, change, at, change.Expedition is Guid id ? titleOf?.Invoke(id) ?? "" : "",
                myName: myName);
            // A change that no longer applies leaves care as it was, and the next change builds on
            // the last one that did apply.
            if (done is { Ok: true }) care = done.Care;
        }
        return care;
    }
}
