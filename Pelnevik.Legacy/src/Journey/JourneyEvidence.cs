/*
 * Builds the evidence panel for one journey from its care data and the reader's role. A journey in
 * the "charted" state gets the empty view. When there is no care data, or it cannot be seen, the
 * view holds only a notice, an optional count summary and the reader's own pending items.
 * Otherwise accepted claims are sorted oldest first, turned into display lines, and bucketed into
 * groups in ClaimGroups.All order. Moderators also get the items awaiting an answer. A single
 * "closed" message, worked out once from the contribution model, switches off making, supporting
 * and retracting.
 */
using Pelnevik.Domain;
using Pelnevik.Legacy.Contracts;

namespace Pelnevik.Legacy.Journey;

/// <summary>
/// The evidence exchange in one reading view model. A reader who cannot see
/// the claims gets a quiet line. Otherwise the accepted claims are grouped by
/// the part of the story they speak to. The reader's own pending claims and
/// citations are listed, and a moderator also gets those awaiting an answer.
/// </summary>
public static class JourneyEvidence
{
    public static EvidenceView Of(LegacyChartJourney j, LegacyCareJourney? care,
        string? role)
    {
        // Returns before any role or refusal check, so a charted journey never shows the closed
        // message.
        if (j.State == "charted") return EvidenceView.None;
        var adds = JourneyRoles.AddsEvidence(role);
        var moderates = JourneyRoles.Moderates(role);
        // A null refusal means contributions are open, so closed stays null; otherwise it holds
        // the model's wording.
        var closed = ContributionRules.Refusal(j.Title,
            j.ContributionModel, role) is null ? null
            : ContributionRules.Says(j.ContributionModel);
        // The first notice is used when care exists but cannot be seen, or the journey has no
        // publish time; only a published journey with no care data gets the sync notice. Make
        // needs care data as well as an open model.
        if (care == null || !care.Sees)
            return new EvidenceView(
                true,
                (care != null || j.PublishedAt == null)
                    ? "What it holds is seen by the people building it until its Founder publishes it."
                    : "What it holds comes to this PC while it is in your care: follow it, or light a Lantern for it, and it comes with the next sync.",
                care?.ClaimCount is { } cc
                    ? ClaimWords.Counted(cc.Claims, cc.Citations, cc.EvidenceRequested)
                    : null,
                Array.Empty<EvidenceGroup>(), Array.Empty<EvidenceWaiting>(), Mine(care?.Claims ?? Array.Empty<LegacyClaim>()),
                Make: care != null && closed == null, Closed: closed,
                Adds: adds, Moderates: moderates, Seen: false);
        var all = care.Claims ?? Array.Empty<LegacyClaim>();
        // Only accepted claims are shown as lines; open and other reviews reach the view only
        // through the waiting and mine lists.
        var accepted = all.Where(c => c.Review == "accepted").OrderBy(c => c.At).ToList();
        var lines = accepted.Select(Line).ToList();
        // Groups follow ClaimGroups.All order, and a group with no matching line is dropped, so
        // the list may be empty.
        var groups = ClaimGroups.All
            .Select(g => new EvidenceGroup(g, ClaimGroups.Name(g),
                lines.Where(l => GroupOf(l) == g).ToList()))
            .Where(g => g.Claims.Count > 0).ToList();
        // Readers who do not moderate get an empty list rather than null.
        var waiting = moderates ? ModeratorWaiting(all, accepted)
            : new List<EvidenceWaiting>();
        var mine = Mine(all);
        return new EvidenceView(true, null, null, groups, waiting, mine,
            Make: closed == null, Closed: closed,
            Adds: adds, Moderates: moderates, Seen: true);

        // A local function, so it can use closed and moderates from the enclosing method.
        EvidenceClaim Line(LegacyClaim c)
        {
            // Only accepted citations are counted or listed, so an open citation does not raise
            // the claim's evidence reading.
            var citations = (c.Citations ?? Array.Empty<LegacyCitation>())
                .Where(x => x.Review == "accepted").ToList();
            var supporters = c.Supporters ?? Array.Empty<LegacySupport>();
            // The claimant counts as one backer, so two supporters read as 3. GroupOf passes 1
            // instead, so grouping depends only on type and accepted citation count.
            var reading = ClaimRules.Read(c.Type, citations.Count, 1 + supporters.Count);
            return new EvidenceClaim(c.Id, c.Type, reading.Label, reading.Status, c.Text,
                reading.Evidence, reading.Opportunity,
                citations.Select(x => new EvidenceCitation(x.Id, x.Title,
                    ClaimWords.CitationLine(x.Kind, x.Where, x.Person), x.Link, x.Mine)).ToList(),
                supporters.Where(s => s.Note != null)
                    .Select(s => "“" + s.Note + "” · " + s.Person).ToList(),
                ClaimWords.ClaimedBy(c.Type, reading.Label, c.Person, c.Mine,
                    c.At.ToLocalTime(), c.RetypedAt?.ToLocalTime()),
                c.Mine, JourneyClaimTypes.TakesSupport(c.Type) && !c.Mine && closed == null,
                supporters.Any(s => s.Mine), closed == null, moderates);
        }
    }

    /// <summary>The group a claim's type and citations place it in.</summary>
    private static string GroupOf(EvidenceClaim c) =>
        ClaimRules.Read(c.Type, c.Citations.Count, 1).Group;

    /// <summary>
    /// Open claims by others, and open citations by others on accepted claims,
    /// for a moderator to answer.
    /// </summary>
    private static List<EvidenceWaiting> ModeratorWaiting(
        IReadOnlyList<LegacyClaim> all, List<LegacyClaim> accepted) =>
        all.Where(c => c.Review == "open" && !c.Mine)
            .Select(c => new EvidenceWaiting(c.Id, true,
                ClaimWords.ClaimFrom(c.Type, c.Person, c.At.ToLocalTime()),
                "“" + c.Text + "”"))
            .Concat(accepted.SelectMany(c => (c.Citations ?? Array.Empty<LegacyCitation>())
                .Where(x => x.Review == "open" && !x.Mine)
                .Select(x => new EvidenceWaiting(x.Id, false,
                    ClaimWords.CitationFrom(x.Person, c.Text),
                    $"{x.Title} · {CitationKinds.Name(x.Kind)}{(x.Where == null ? "" : " · " + x.Where)}{(x.Link == null ? "" : " · " + x.Link)}"))))
            .ToList();

    /// <summary>
    /// The reader's own claims and citations that have not been accepted,
    /// with the note on each decision, newest first.
    /// </summary>
    private static List<EvidenceMine> Mine(
        IReadOnlyList<LegacyClaim> claims) =>
        claims.Where(c => c.Mine && c.Review != "accepted")
            .Select(c => (c.At, Mine: new EvidenceMine(c.Id, true,
                ClaimWords.YourClaim(c.Type, c.Text, c.At.ToLocalTime(), c.Review),
                c.DecisionNote, CanTakeBack: c.Review == "open")))
            .Concat(claims.SelectMany(c => (c.Citations ?? Array.Empty<LegacyCitation>())
                .Where(x => x.Mine && x.Review != "accepted")
                .Select(x => (x.At, Mine: new EvidenceMine(x.Id, false,
                    ClaimWords.YourCitation(x.Title, c.Text,
                        x.At.ToLocalTime(), x.Review),
                    x.DecisionNote, CanTakeBack: x.Review == "open")))))
            .OrderByDescending(p => p.At).Select(p => p.Mine).ToList();
}
