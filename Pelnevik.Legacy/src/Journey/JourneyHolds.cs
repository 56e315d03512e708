using Pelnevik.Domain;
using Pelnevik.Legacy.Contracts;

namespace Pelnevik.Legacy.Journey;

/// <summary>
/// What a journey holds, shaped for its page (<see cref="HoldsView"/>): the threads and sources in
/// it while this PC carries it, the journeys related to it, and for an Expedition how far it has
/// got, what it has reconstructed, who contributed what, and its trail.
/// </summary>
public static class JourneyHolds
{
    /// <summary>
    /// One journey's holds. <paramref name="care"/> is what this PC carries of it, null when it
    /// carries nothing; <paramref name="all"/> are the charted journeys its relations are named
    /// from; <paramref name="whole"/> shows every timeline entry instead of the first
    /// <see cref="HoldsRules.TimelineShown"/>.
    /// </summary>
    public static HoldsView Of(LegacyChartJourney j, LegacyCareJourney? care,
        IReadOnlyList<LegacyChartJourney> all, bool whole)
    {
        var shown = care is { Sees: true };
        var expedition = j.State == JourneyStates.Active;
        var sources = shown ? care!.Sources : Array.Empty<LegacyCareSource>();
        var read = sources.Count(s => !string.IsNullOrEmpty(s.Reading));
        var r = shown ? Reconstruction.Parse(care!.Reconstruction) : null;

        // Each related journey, named from the charts, with the relation it is drawn under.
        var related = (j.Related ?? Array.Empty<Guid>())
            .Select(id => all.FirstOrDefault(x => x.Id == id))
            .OfType<LegacyChartJourney>()
            .Select(other =>
            {
                var relation = (j.Relations ?? Array.Empty<LegacyRelation>()).FirstOrDefault(x => x.Other == other.Id);
                return new HoldsRelated(other.Id, other.Title,
                    HoldsRules.RelatedLine(Worlds.Of(other.World)?.Name ?? other.World, other.State),
                    relation?.Id, relation?.Note, j.Title);
            })
            .ToList();

        // The timeline shows its first entries unless the whole of it was asked for.
        var timeline = r?.Timeline ?? Array.Empty<TimelineEntry>();
        var timelineShown = whole ? timeline.Count : Math.Min(timeline.Count, HoldsRules.TimelineShown);
        var sections = r is null ? Array.Empty<HoldsSection>() : new[]
        {
            new HoldsSection("periods", HoldsRules.PeriodsHeading,
                r.Periods.Select(p => new HoldsLine(p.Name, p.Summary, HoldsRules.PeriodYears(p.Name, p.From, p.To))).ToList()),
            new HoldsSection("timeline", HoldsRules.TimelineHeading,
                timeline.Take(timelineShown).Select(t => new HoldsLine(HoldsRules.TimelineLine(t.Year, t.End, t.Title, t.Thread))).ToList(),
                timelineShown < timeline.Count ? HoldsRules.WholeTimeline : null),
            new HoldsSection("people", HoldsRules.PeopleHeading,
                r.People.Select(p => new HoldsLine(HoldsRules.FigureName(p.Name, p.Relation), HoldsRules.FigureFacts(p.Sources, p.Known, false))).ToList()),
            new HoldsSection("places", HoldsRules.PlacesHeading,
                r.Places.Select(p => new HoldsLine(HoldsRules.FigureName(p.Name, p.Relation), HoldsRules.FigureFacts(p.Sources, p.Known, true))).ToList()),
            new HoldsSection("connects", HoldsRules.ConnectsHeading,
                r.Relationships.Select(x => new HoldsLine(x.Says)).ToList()),
            new HoldsSection("clusters", HoldsRules.ClustersHeading,
                r.Clusters.Select(c => new HoldsLine(HoldsRules.ClusterLine(c.Name, c.Titles))).ToList()),
            new HoldsSection("landmarks", HoldsRules.LandmarksHeading,
                r.Landmarks.Select(l => new HoldsLine(HoldsRules.LandmarkTitle(l.Title, l.Year), l.Why)).ToList()),
            new HoldsSection("discoveries", HoldsRules.DiscoveriesHeading,
                r.Discoveries.Select(d => new HoldsLine(d)).ToList()),
        }.Where(s => s.Lines.Count > 0).ToArray();

        // Before anything is reconstructed, an Expedition says what it is waiting for or reading.
        string? workHeading = null, work = null;
        if (shown && expedition && r is null)
        {
            workHeading = sources.Count == 0 ? HoldsRules.WaitingHeading : HoldsRules.UnderwayHeading;
            work = sources.Count == 0 ? HoldsRules.NothingContributed : HoldsRules.Reading(read, sources.Count);
        }

        // Who contributed a thread or gave an artifact: "yours" for this PC's own, with the
        // responsibility they hold now.
        var trail = shown ? care!.Trail : null;
        string By(string by, int person) => HoldsRules.ContributedBy(
            person >= 0 && person == care!.Me, by,
            trail!.Roles.LastOrDefault(x => x.Person == person && x.EndedAt is null)?.Role);
        var contributed = trail?.Threads.Select(t => new HoldsThread(t.Thread, By(t.By, t.Person))).ToList();
        var given = trail?.Given.Where(g => g.Kind != "correction").Select(g => new HoldsThread(g.What, By(g.By, g.Person))).ToList();

        HoldsTrail? steps = null;
        if (trail is not null)
        {
            var (head, folded, tail) = ExpeditionTrail.Fold(ExpeditionTrail.Compose(trail));
            HoldsStep Step(TrailStep s) => new(ExpeditionTrail.Day(s.At), s.Says, s.Quote);
            steps = new HoldsTrail(ExpeditionTrail.Says(j.PublishedAt is not null),
                head.Select(Step).ToList(), folded.Select(Step).ToList(), tail.Select(Step).ToList());
        }

        return new HoldsView(
            shown,
            // Not carried here, or carried but kept from this reader until it is published.
            shown ? null : care is null ? HoldsRules.NotCarried : HoldsRules.KeptUntilPublished,
            shown,
            shown ? care!.Threads : Array.Empty<string>(),
            sources.Count > 0 ? HoldsRules.SourcesLine(sources.Select(s => s.Kind)) : null,
            expedition && sources.Count > 0 ? HoldsRules.ReadLine(read, sources.Count, r?.ReadInside ?? 0) : null,
            true,
            related,
            expedition,
            HoldsRules.StepOf(expedition, sources.Count, read, r is not null, r?.Discoveries.Count ?? 0),
            workHeading,
            work,
            r is null ? null : HoldsRules.Reconstructed(j.Title),
            r?.Overview,
            sections,
            timeline.Count - timelineShown,
            contributed is { Count: > 0 } ? contributed : null,
            given is { Count: > 0 } ? given : null,
            steps,
            care is { Sees: false } && expedition ? ExpeditionTrail.Kept : null);
    }

    /// <summary>
    /// The steps of an Expedition (<see cref="HoldsRules.Steps"/>), numbered from 1: those before
    /// <paramref name="step"/> are "done", the one at it is "here", the rest are "ahead".
    /// </summary>
    public static IReadOnlyList<(int Mile, string Key, string Name, string State)> Path(int step) =>
        HoldsRules.Steps.Select((s, i) => (i + 1, s.key, s.label, i < step ? "done" : i == step ? "here" : "ahead")).ToList();
}
