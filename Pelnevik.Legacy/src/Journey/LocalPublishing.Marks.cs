using Pelnevik.Domain;
using Pelnevik.Legacy.Contracts;

namespace Pelnevik.Legacy.Journey;

public static partial class LocalPublishing
{
    /// <summary>
    /// One mark, applied to this PC's copy of the care. A review records the Founder's ticks in
    /// one area, dated now; a summary rewrites what the journey is into. The care holds neither
    /// how contributions work nor whether it is published (the charts' copy of the journey
    /// carries both), so those are checked and leave the care as it is. Only its Founder makes
    /// these marks. Anything else returns the care unchanged and Ok=false.
    /// </summary>
    public static Done Apply(LegacyCare care, LegacyChange change, DateTimeOffset now)
    {
        var e = change.Edit ?? new LegacyEdit();
        // A change that names no journey this care holds has nothing to mark.
        if (change.Expedition is not Guid id || care.Journeys.FirstOrDefault(j => j.Id == id) is not { } journey)
            return new Done(care, false, "That journey is not here.");
        var founder = journey.Lead?.Role == "founder";

        // Replaces only the journey this change touched; the rest of the care is carried over.
        Done Keep(LegacyCareJourney next, string said) =>
            new(care with { Journeys = care.Journeys.Select(j => j.Id == id ? next : j).ToList() }, true, said);

        switch (change.Kind)
        {
            case "review" when !founder:
                return new Done(care, false, PublishingWords.FounderReviewsIt);
            case "review":
            {
                // The area is the edit's Kind. Reviews are kept as they come: each ticked item of
                // the area is added, dated now, and the newest review of an item is the one read.
                if (journey.Readiness is not { } r) return new Done(care, false, "That journey is not here.");
                if (ReadinessRules.AreaName(e.Kind ?? "") is not { Length: > 0 } area)
                    return new Done(care, false, PublishingWords.ChooseReview);
                var keys = ReadinessRules.TickedIn(e.Kind!);
                var ticked = (e.Ticked ?? []).Where(keys.Contains).Distinct();
                return Keep(journey with
                {
                    Readiness = r with { Reviewed = r.Reviewed.Concat(ticked.Select(k => new LegacyReviewed(k, now))).ToList() },
                }, PublishingWords.ReviewSaved(area));
            }
            case "summary" when !founder:
                return new Done(care, false, PublishingWords.FounderWritesSummary);
            case "summary":
                return ProposeRules.About(e.Body) is { } about
                    ? Keep(journey with { About = about }, PublishingWords.SummaryWritten)
                    : new Done(care, false, PublishingWords.WriteIt);
            case "contributions" when !founder:
                return new Done(care, false, PublishingWords.FounderChooses);
            case "contributions":
                return ContributionRules.All.Contains(e.Kind)
                    ? new Done(care, true, PublishingWords.ModelChosen(e.Kind!))
                    : new Done(care, false, PublishingWords.ChooseModel);
            case "publish" when !founder:
                return new Done(care, false, PublishingWords.FounderPublishes);
            case "publish":
                return new Done(care, true, PublishingWords.PublishedNow(journey.Title));
            default:
                // Kinds outside the publishing set are refused with an empty message.
                return new Done(care, false, "");
        }
    }
}
