using System.Text.Json;
using Pelnevik.Domain;
using Pelnevik.Legacy.Contracts;

namespace Pelnevik.Legacy.Journey;

/// The Journey's full Journal, built from what this device has in its care and arranged for the page.
public static class JourneyJournal
{
    /// A Journal's pages, in the order they fall. None means there are no pages to turn to, which is every case but a live Expedition.
    public static JournalView? Of(LegacyChartJourney j, LegacyCareJourney? care)
    {
        // A Journal has pages while its Expedition is under way, and this Journey is awake to show them.
        if (j.State != "active" || care == null || !care.Sees) return null;

        // The world's own name is preferred; the name kept in care covers a world this device does
        // not know.
        string worldName = Worlds.Of(j.World)?.Name ?? care.WorldName;
        // A reconstruction that is missing or does not parse leaves the Journal on its single
        // "still underway" page.
        Reconstruction? r = Reconstruction.Parse(care.Reconstruction);

        List<JournalPage> pages = [];

        int read;
        if (r == null)
        {
            // Only sources already carrying a reading count as read, so with three of five read
            // the page reports three against five.
            read = care.Sources.Count(s => s.Reading is not null);
            pages.Add(new JournalPage([
                new JournalBlock("Still underway", null, Array.Empty<JournalLine>(), false, false,
                    JournalRules.StillReading(read, care.Sources.Count))]));
        }
        else
        {
            pages.Add(new JournalPage([
                new JournalBlock("What it holds", null, Array.Empty<JournalLine>(), false, false, r.Overview),
                new JournalBlock("Significant periods", null,
                    r.Periods.Select(p => new JournalLine(p.Name, p.Summary, null, HoldsRules.PeriodYears(p.Name, p.From, p.To))).ToList(),
                    true, true, null, true),
            ]));

            // The timeline page is left out when empty, so the page count runs from four to five.
            if (r.Timeline.Count > 0)
                pages.Add(new JournalPage([
                    new JournalBlock("Timeline", null,
                        r.Timeline.Select(t => new JournalLine(t.Title, t.Thread, null, JournalRules.Span(t.Year, t.End))).ToList(),
                        true, false, null, false, " · ", false),
                ]));

            // People and places show their own empty wording; relationships show nothing extra
            // when there are none.
            pages.Add(new JournalPage([
                new JournalBlock("Key people", "No one is named in the sources yet.",
                    r.People.Select(p => new JournalLine(JournalRules.FigureName(p.Name, p.Relation), JournalRules.InSources(p.Sources), p.Evidence, null)).ToList()),
                new JournalBlock("Important locations", "No place is named in the sources yet.",
                    r.Places.Select(p => new JournalLine(p.Name, JournalRules.InSources(p.Sources), p.Evidence, null)).ToList()),
                new JournalBlock("How they connect", null,
                    r.Relationships.Select(x => new JournalLine(x.Says, null, null, null)).ToList(),
                    false, true, null, false, " · ", false),
            ]));

            // Artifacts list every source in care, read or not, with a quote only where a kept
            // reading holds one.
            pages.Add(new JournalPage([
                new JournalBlock("Artifacts", null,
                    care.Sources.Select(s => new JournalLine(s.Title, JournalRules.ArtifactLine(s.Kind, s.When, s.Year, s.Thread), QuoteOf(s.Reading), null)).ToList(),
                    true),
            ]));

            pages.Add(new JournalPage([
                new JournalBlock("Milestones", "None stand out yet.",
                    r.Landmarks.Select(l => new JournalLine(HoldsRules.LandmarkTitle(l.Title, l.Year), l.Why, null, null)).ToList(),
                    false, false, null, true),
                new JournalBlock("Discoveries", "Nothing hidden has come to light yet. Every source added is read.",
                    r.Discoveries.Select(d => new JournalLine(d, null, null, null)).ToList(),
                    false, false, null, false, " · ", false),
                new JournalBlock("Evidence that gathers together", null,
                    r.Clusters.Select(c => new JournalLine(c.Name, string.Join(", ", c.Titles), null, null)).ToList(),
                    false, true, null, false, ": "),
            ]));
        }

        // A fixed three notes pages follow the Journal's content pages whatever the reconstruction
        // holds.
        int notesPages = 3;

        return new JournalView(
            j.Id, j.Title, JournalRules.Kicker(worldName), JournalRules.Number(j.Number),
            JournalRules.Who(j.Founder, j.Commissioner),
            JournalRules.Dates(j.ActivatedAt?.ToLocalTime(), care.ReconstructedAt?.ToLocalTime()),
            "There is more to your story than you currently know.",
            pages, notesPages);
    }

    /// The words a reading kept for its artifact, for the page to show beneath it.
    public static string? QuoteOf(string? reading)
    {
        // An empty reading, one that does not parse, or one with an empty quote all show no quote.
        if (string.IsNullOrWhiteSpace(reading)) return null;
        try { return JsonSerializer.Deserialize<SourceReading>(reading, Reconstruction.Json)?.Quote is { Length: > 0 } q ? q : null; }
        catch (JsonException) { return null; }
    }

}

/// The Journal of the Journey while its Expedition is in the Journey's own care.
public sealed record JournalView(
    Guid Id,
    string Title,
    string Kicker,
    string Number,
    string Who,
    string Dates,
    string Promise,
    IReadOnlyList<JournalPage> Pages,
    int NotesPages)
{
    /// What the Journal calls what printed itself.
    public string PrintedAs => JournalRules.PrintedAs(Title);
}
