using Pelnevik.Domain;
using Pelnevik.Legacy.Contracts;

namespace Pelnevik.Legacy.Journey;

/// The choices about who leads a journey or team, made the same way on
/// this device while you are offline. The same rules the server keeps,
/// so the same answer arrives whichever way the lead went. Answering an
/// offer or a waiting person, deciding between what more than one said,
/// inviting, taking an invitation back, stepping down. The journey
/// record removing oneself and the replace both need the rows outside
/// the care record and stay with the server.
public static class LocalLead
{
    /// <summary>
    /// Care is returned unchanged whenever Ok is false, so callers can always keep Care.
    /// </summary>
    public sealed record Done(LegacyCare Care, bool Ok, string Said);

    public static bool Is(string kind) =>
        kind is "answer-offer" or "decide" or "invite" or "take-back" or "step-down";

    /// Apply the change to the journey it reaches. Failing is not an
    /// error here: it means another device has already done it, which
    /// is the right dialog rather than a crash.
    public static Done Apply(LegacyCare care, LegacyChange change, string me, DateTimeOffset now)
    {
        var e = change.Edit;
        LegacyLead? lead;
        bool mayDecide;
        // Only changes that name an expedition are applied here; any other change fails further
        // down with the same "no longer waiting" text.
        if (change.Expedition is { } id)
        {
            var journey = care.Journeys.FirstOrDefault(j => j.Id == id);
            if (journey is null || (lead = journey.Lead) is null)
                return new Done(care, false, "That is no longer waiting.");
            // Answering offers, deciding, and inviting need a moderating role; stepping down and
            // taking back do not.
            mayDecide = JourneyRoles.Moderates(lead.Role);

            Done Change(LegacyLead next, string said)
                => new(care with
                {
                    Journeys = care.Journeys.Select(j =>
                            j.Id == id ? journey with { Lead = next } : j).ToList(),
                }, true, said);
            switch (change.Kind)
            {
                // This case must stay above the plain step-down case: switch cases are tried in
                // order, so a founder is refused before the lead would be cleared.
                case "step-down" when lead.Role == "founder":
                    return new Done(care, false, "A Founder stays its Founder.");
                case "step-down":
                    return new Done(care with
                    {
                        Journeys = care.Journeys.Select(j =>
                                j.Id == id ? journey with { Lead = null } : j).ToList(),
                    }, true, LeadRules.SteppedDown(lead.Role));
                // Fails when the caller may not decide or when no offer matches the request, which
                // is also how a replay after another device answered ends up.
                case "answer-offer" when !mayDecide
                    || lead.Offers.All(o => e?.Request is not { } r || o.Request != r):
                    return new Done(care, false, "That is no longer waiting.");
                case "answer-offer":
                    return new Done(care with
                    {
                        Journeys = care.Journeys.Select(j => j.Id != id ? j
                            : journey with
                            {
                                Lead = lead with
                                {
                                    Offers = lead.Offers.Where(o =>
                                        e?.Request is not { } r || o.Request != r).ToList(),
                                },
                            }).ToList(),
                    }, true, "Answered. home.example records it with the next sync.");
                // Same shape as answer-offer, matched on Suggestion against the Waiting list
                // instead of Request against Offers.
                case "decide" when !mayDecide
                    || lead.Waiting.All(w => e?.Suggestion is not { } s || w.Suggestion != s):
                    return new Done(care, false, "That is no longer waiting.");
                case "decide":
                    return new Done(care with
                    {
                        Journeys = care.Journeys.Select(j => j.Id != id ? j
                            : journey with
                            {
                                Lead = lead with
                                {
                                    Waiting = lead.Waiting.Where(w =>
                                        e?.Suggestion is not { } s || w.Suggestion != s).ToList(),
                                },
                            }).ToList(),
                    }, true, "Answered. home.example records it with the next sync.");
                case "invite" when !mayDecide:
                    return new Done(care, false, "That is no longer waiting.");
                case "invite":
                    // The person must already be a participant, matched by Ref against the edit's
                    // Detail.
                    var person = lead.Participants.FirstOrDefault(p => p.Ref == e?.Detail);
                    if (person is null)
                        return new Done(care, false, "Choose someone to ask.");
                    if (!Pelnevik.Domain.JourneyRoles.CanOffer(e?.Kind))
                        return new Done(care, false,
                            "Choose a responsibility to ask them to take on.");
                    // Only one open invitation per person, matched by name, whoever sent it.
                    if (lead.Invitations.Any(i => i.Person == person.Name))
                        return new Done(care, false, LeadRules.AskedAlready(person.Name));
                    // The invitation takes the change id as its request, so a later take-back can
                    // find it by that id.
                    var next = lead with
                    {
                        Invitations = lead.Invitations.Append(new LegacyInvitation(
                            change.Id, person.Name, me, e!.Kind, now, true)).ToList(),
                    };
                    return Change(next,
                        LeadRules.Asked(person.Name, e.Kind));
                // Only an invitation marked Mine with a matching request can be taken back;
                // anything else fails.
                case "take-back" when lead.Invitations.All(i =>
                    e?.Request is not { } r || i.Request != r || !i.Mine):
                    return new Done(care, false, "That is no longer waiting.");
                case "take-back":
                    return Change(lead with
                    {
                        Invitations = lead.Invitations.Where(i =>
                            e?.Request is not { } r || i.Request != r).ToList(),
                    }, "Taken back.");
                // An unrecognised kind fails with an empty message.
                default:
                    return new Done(care, false, "");
            }
        }
        return new Done(care, false, "That is no longer waiting.");
    }

    /// Re-derive what a lead asked, against a fresh pull. Our lead records
    /// waiting on the server are kept in the order they were made, so the
    /// same answer comes out the same way on every device, however many
    /// times it is asked.
    public static LegacyCare Rebase(
        LegacyCare care, IEnumerable<(LegacyChange Change, DateTimeOffset At)> waiting,
        string me)
    {
        foreach (var (change, at) in waiting)
            if (Is(change.Kind))
            {
                // As with lanterns, refused changes are dropped and the rest still replay in order
                // against the updated care.
                var done = Apply(care, change, me, at);
                if (done.Ok) care = done.Care;
            }
        return care;
    }
}
