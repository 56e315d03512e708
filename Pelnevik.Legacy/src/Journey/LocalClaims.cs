using Pelnevik.Domain;
using Pelnevik.Legacy.Contracts;

namespace Pelnevik.Legacy.Journey;

/// <summary>
///     The journey's claims, kept on this device and set right by it.
///     <para>
///         Until now a claim existed only once it had reached Turso, and so only on a machine with
///         a site configured: with none it died in the outbox, and with one a traveller's currency
///         and devices were not proof they were a steward. Here instead the journey's care record
///         takes the claim and its citation, and ticks either one, exactly as it takes a place or a
///         waypoint: true at once, set right when the traveller's account is known.
///     </para>
///     <para>
///         The record is edited on a copy and handed back to the conflict-review path, so that its
///         three-way merge, its loser logging and its ordering per record all apply to a claim
///         unchanged. The only new rule is <see cref="Rebase" />: a claim may only arrive after its
///         journey, because the whole record lives in one document (the fee and the pledges have no
///         external record either.)
///     </para>
/// </summary>
public static class LocalClaims
{
    /// <summary>
    /// True for the change kinds this class applies; Rebase replays only these.
    /// </summary>
    public static bool Is(string kind)
    {
        return LegacyChangeKinds.OfTheClaims.Contains(kind);
    }

    /// <summary>
    ///     Applies one change to the journey's claims on a copy of the care record, or refuses it
    ///     with what the traveller is told and leaves the record as it was.
    /// </summary>
    public static Done Apply(LegacyCare care, LegacyChange change, string me, DateTimeOffset now)
    {
        const string NotHere = "That claim is not here.";
        const string ClaimToStewards =
            "Your claim went to its Founder and Stewards. Their answer will be beside it under Your claims.";
        const string CitationToStewards =
            "Your citation went to its Founder and Stewards. Their answer will be beside it under Your claims.";

        // A change with no edit is read through an all-null edit with Gone false, so every case
        // below reads fields without a null check and fails on its own validation instead.
        var e = change.Edit ?? new LegacyEdit(null, null, null, null, null,
            null, null, null, null, null, null, null, false, null, null, null, null, null, null,
            null, null, null, false, null, null, null, null, null, null, null, null, null, null,
            null, null, null);

        // A change with no journey id, or for a journey not in this record, is refused and the
        // record is unchanged.
        if (change.Expedition is not { } id || care.Journeys.FirstOrDefault(j => j.Id == id) is not { } journey)
            return new Done(care, false, NotHere);

        var claims = (journey.Claims ?? Array.Empty<LegacyClaim>()).ToList();
        // Only the exact detail "at-once" accepts at once; anything else leaves the claim or
        // citation open for the Founder and Stewards.
        var atOnce = e.Detail == "at-once";
        var accept = e.Kind == "accept";

        // The journey and care record are rebuilt with "with", never changed in place, so a
        // refusal can hand back the very record it was given.
        Done Kept(IEnumerable<LegacyClaim> next, string said)
        {
            return new Done(care with
            {
                Journeys = care.Journeys
                    .Select(j => j.Id == id ? journey with { Claims = next.ToList() } : j)
                    .ToList()
            }, true, said);
        }

        Done Refused(string said)
        {
            return new Done(care, false, said);
        }

        LegacyClaim? FindClaim(Guid? claim)
        {
            return claim is { } c ? claims.FirstOrDefault(x => x.Id == c) : null;
        }

        (LegacyClaim Claim, LegacyCitation Citation)? FindCitation(Guid? citation)
        {
            if (citation is not { } x) return null;
            var found = claims
                .SelectMany(c => (c.Citations ?? Array.Empty<LegacyCitation>()).Select(k => (Claim: c, Citation: k)))
                .FirstOrDefault(p => p.Citation.Id == x);
            // With no match, FirstOrDefault on the tuple gives a default pair whose Claim is null;
            // that is turned into null here.
            if (found.Claim is null) return null;
            return found;
        }

        IEnumerable<LegacyClaim> Replace(LegacyClaim was, LegacyClaim? becomes)
        {
            // Passing null as becomes removes the claim: the null is dropped by OfType.
            return claims.Select(c => c.Id == was.Id ? becomes : c).OfType<LegacyClaim>();
        }

        LegacyCitation? NewCitation(Guid citationId, string review)
        {
            var source = e.Source;
            if (source is null || string.IsNullOrWhiteSpace(source.Title)) return null;
            return new LegacyCitation(citationId, source.Kind, source.Title.Trim(), ClaimRules.Link(source.Url),
                string.IsNullOrWhiteSpace(source.Where) ? null : source.Where.Trim(), me, true, review, now, null);
        }

        switch (change.Kind)
        {
            case "claim":
            {
                // The claim id falls back to the change id. Replaying the same change therefore
                // gives the same id, and the duplicate check below refuses it instead of adding a
                // second copy.
                var claimId = e.Claim ?? change.Id;
                // A claim id already present is refused, but with the same words a fresh claim
                // gets, so a repeat tells the traveller nothing different.
                if (claims.Any(c => c.Id == claimId)) return Refused(ClaimToStewards);

                var sourced = !string.IsNullOrWhiteSpace(e.Source?.Title);
                var problem = ClaimRules.Problem(e.Kind, e.Body, sourced);
                if (problem != null) return Refused(problem);
                if (sourced)
                {
                    var citationProblem = ClaimRules.CitationProblem(e.Source!.Kind, e.Source.Title, e.Source.Url);
                    if (citationProblem != null) return Refused(citationProblem);
                }

                // A claim and its first citation share one review state, so an at-once claim
                // starts with an accepted source.
                var review = atOnce ? "accepted" : "open";
                var citation = NewCitation(e.Citation ?? change.Id, review);
                var claim = new LegacyClaim(claimId, e.Kind, e.Body.Trim(), me, true, now, review, null, null,
                    citation is null ? Array.Empty<LegacyCitation>() : new[] { citation },
                    Array.Empty<LegacySupport>());
                return Kept(claims.Append(claim),
                    atOnce ? ClaimWords.Added(journey.Title, claim.Type) : ClaimToStewards);
            }
            case "cite":
            {
                var claim = FindClaim(e.Claim);
                // Citing needs an accepted claim; an open or missing one reads as not here.
                if (claim is not { Review: "accepted" }) return Refused(NotHere);

                var problem = ClaimRules.CitationProblem(e.Source?.Kind, e.Source?.Title, e.Source?.Url);
                if (problem != null) return Refused(problem);

                var citationId = e.Citation ?? change.Id;
                var citations = claim.Citations ?? Array.Empty<LegacyCitation>();
                // As with claims, a citation id already present is refused with the words a fresh
                // one gets.
                if (citations.Any(x => x.Id == citationId)) return Refused(CitationToStewards);

                var citation = NewCitation(citationId, atOnce ? "accepted" : "open");
                return Kept(Replace(claim, claim with { Citations = citations.Append(citation).ToList() }),
                    atOnce ? "The source is cited." : CitationToStewards);
            }
            case "support":
            {
                var claim = FindClaim(e.Claim);
                if (claim is not { Review: "accepted" }) return Refused(NotHere);
                if (!JourneyClaimTypes.TakesSupport(claim.Type))
                    return Refused(
                        "Only an observation, a memory or an oral history is supported by people. Anything else needs a cited source.");
                // Support is evidence from others, so the claim's own author may not add it.
                if (claim.Mine) return Refused("It is your own claim: others support it.");

                var supporters = (claim.Supporters ?? Array.Empty<LegacySupport>()).ToList();
                // Withdrawing support removes only this traveller's entries and succeeds even when
                // there were none.
                if (e.Gone)
                    return Kept(Replace(claim, claim with { Supporters = supporters.Where(s => !s.Mine).ToList() }),
                        "You no longer support it.");
                // A traveller supports a claim at most once.
                if (supporters.Any(s => s.Mine)) return Refused("You support it already.");

                string? note = null;
                if (!string.IsNullOrWhiteSpace(e.Body))
                {
                    note = e.Body.Trim();
                    // A note is cut to 300 characters and then end-trimmed, so one of 350
                    // characters whose 300th is a space ends shorter than 300.
                    if (note.Length > 300) note = note[..300].TrimEnd();
                }

                return Kept(
                    Replace(claim, claim with
                    {
                        Supporters = supporters.Append(new LegacySupport(me, note, true)).ToList()
                    }),
                    "Your support is with the claim. It is evidence that people saw, remember or heard the same, never a vote.");
            }
            case "decide-claim":
            {
                var claim = FindClaim(e.Claim);
                if (claim is null) return Refused(NotHere);
                // Review always belongs to someone other than the author.
                if (claim.Mine) return Refused("Someone else reviews your own claims.");
                if (claim.Review != "open") return Refused("That has been answered already.");
                // A declined claim is removed from the record.
                if (!accept) return Kept(Replace(claim, null), "Declined. They see your answer beside their claim.");

                // Accepting a claim also accepts the open citations its own author gave; open
                // citations from anyone else stay open for their own decision.
                return Kept(Replace(claim, claim with
                {
                    Review = "accepted",
                    Citations = (claim.Citations ?? Array.Empty<LegacyCitation>())
                        .Select(x => x.Review == "open" && x.Person == claim.Person ? x with { Review = "accepted" } : x)
                        .ToList()
                }), "Accepted: the claim is part of the journey, shown as what it is.");
            }
            case "decide-citation":
            {
                if (FindCitation(e.Citation) is not { } found) return Refused("That citation is not here.");
                var (claim, citation) = found;
                if (citation.Mine) return Refused("Someone else reviews your own claims.");
                if (citation.Review != "open") return Refused("That has been answered already.");

                // The answered citation is taken out and, if accepted, put back; ordering by At
                // returns it to the place its time gives it, not to the end.
                var rest = (claim.Citations ?? Array.Empty<LegacyCitation>()).Where(x => x.Id != citation.Id);
                return Kept(Replace(claim, claim with
                    {
                        Citations = (accept ? rest.Append(citation with { Review = "accepted" }) : rest)
                            .OrderBy(x => x.At)
                            .ToList()
                    }),
                    accept ? "Accepted: the source is cited." : "Declined. They see your answer beside their citation.");
            }
            case "retype":
            {
                var claim = FindClaim(e.Claim);
                if (claim is not { Review: "accepted" }) return Refused(NotHere);
                if (!JourneyClaimTypes.IsType(e.Kind))
                    return Refused("Its Founder or a Steward changes what kind of claim it is.");
                if (claim.Type == e.Kind) return Refused(ClaimWords.AlreadyType(e.Kind));

                // Only accepted citations count toward whether the new kind is allowed.
                var accepted = (claim.Citations ?? Array.Empty<LegacyCitation>()).Count(x => x.Review == "accepted");
                var problem = ClaimRules.RetypeProblem(e.Kind, accepted);
                if (problem != null) return Refused(problem);

                return Kept(Replace(claim, claim with { Type = e.Kind, RetypedAt = now }),
                    ClaimWords.Retyped(e.Kind));
            }
            case "take-back-claim":
            {
                var claim = FindClaim(e.Claim);
                // A traveller takes back only their own claims, and only while open or accepted.
                if (claim is not { Mine: true, Review: "open" or "accepted" }) return Refused(NotHere);
                return Kept(Replace(claim, null), "Taken back.");
            }
            case "take-back-citation":
            {
                if (FindCitation(e.Citation) is not { Citation: { Mine: true, Review: "open" or "accepted" } } found)
                    return Refused("That citation is not here.");

                return Kept(Replace(found.Claim, found.Claim with
                {
                    Citations = (found.Claim.Citations ?? Array.Empty<LegacyCitation>())
                        .Where(x => x.Id != found.Citation.Id)
                        .ToList()
                }), "Taken back.");
            }
            default:
                return Refused(NotHere);
        }
    }

    /// <summary>
    ///     What applying a change came to: the care record, whether the change took, and what the
    ///     traveller is told.
    /// </summary>
    public sealed record Done(LegacyCare Care, bool Ok, string Said);

    /// <summary>
    ///     What is still kept, in the order it was made, for journeys this device keeps itself: the
    ///     claims whose place and whose journey are not yet in the claims store.
    ///     <para>
    ///         A place and a journey travel with the claims they hold, but the journey's claims follow
    ///         them. Until the site next answers those claims would not find their journey, and
    ///         so would sit behind a failure for no better reason than that the copy was refreshed.
    ///         They are kept instead, in order, after the record is set right, as the journeys' own
    ///         claims still pending are kept (<see cref="Legacy.Editing.LegacyRecordSync.StillPending" />.)
    ///         The change is applied twice across that gap, but only as it was at the time, so the
    ///         record ends as it would have if the site had been there all along.
    ///         <para>
    ///             One that is refused now (its journey is itself still kept, or this journey has a
    ///             different one at its place) fails again and keeps the change, so nothing a device
    ///             does to its journeys is taken away when it is told of somebody else's.
    ///         </para>
    ///     </para>
    /// </summary>
    public static LegacyCare Rebase(LegacyCare care, IEnumerable<(LegacyChange, DateTimeOffset)> waiting,
        string me)
    {
        // The order is the order the changes were made; a later cite, support or take-back can
        // name a claim that only an earlier change in the same list adds.
        foreach (var (change, at) in waiting)
            if (Is(change.Kind))
            {
                // The change is applied with the time it was first made, not the time of replay,
                // so the times on claims, citations and retypes match the first application.
                var done = Apply(care, change, me, at);
                // A refused change leaves care as it was and the loop goes on, so one stale change
                // never blocks the ones after it.
                if (done is { Ok: true }) care = done.Care;
            }

        return care;
    }

}
