using Pelnevik.Domain;

namespace Pelnevik.Tests;

public class DomainTests
{
    static readonly DateTimeOffset Now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);

    internal static ThreadRow Thread(string name, string state = "seed", bool acknowledged = true) =>
        new(Guid.NewGuid(), name, "", state, "warm", acknowledged, false, "", "", null, false,
            Now.AddDays(-400), null);

    internal static LifeRows Life(ThreadRow[] threads, GatheredRow[]? gathered = null, LinkRow[]? links = null,
        MentionRow[]? mentions = null) =>
        LifeRows.Empty with { Threads = threads, Gathered = gathered ?? [], Links = links ?? [], Mentions = mentions };

    [Fact]
    public void Charter_and_costs_page_read_their_embedded_documents()
    {
        var charter = CharterReader.Current;
        Assert.Equal("The Pelnevik Charter", charter.Title);
        Assert.NotNull(charter.Adopted);
        Assert.NotNull(charter.Motto);
        Assert.Contains(charter.Sections, s => s.Blocks.OfType<CharterRule>().Any(r => r.Points.Count == 2));

        var costs = CostsPage.Current;
        Assert.Equal("Why anything costs money", costs.Title);
        Assert.Contains(costs.Lead, b => b.Kind == "strong" && b.Points.Count == 2);
        Assert.Equal(["what-stays-free", "where-the-money-goes"], costs.Sections.Select(s => s.Id));
    }

    [Fact]
    public void Anchors_fall_back_to_their_kinds_questions_and_spread_across_kinds()
    {
        var moon = Anchors.All.Single(a => a.Year == 1969);
        Assert.Equal(2, moon.Questions.Count);
        Assert.Contains(Anchors.All, a => a.Year == 2020 && a.Questions[0] == "Who did you miss most?");
        var near = Anchors.Between(1964, 1990, take: 2);
        Assert.Equal(["music", "world"], near.Select(a => a.Kind).Order());
    }

    [Fact]
    public void Refresh_moves_a_thread_by_what_the_life_holds()
    {
        var gathered = Thread("Sailing");
        var mentioned = Thread("Letters");
        var quiet = Thread("Chess");
        var artifact = new GatheredRow(Guid.NewGuid(), "story", "A regatta", "", "Aug 1953", 1953, null, "text", null, Now);
        var sources = Enumerable.Range(0, 3).Select(_ => Guid.NewGuid()).ToArray();
        var life = Life([gathered, mentioned, quiet], [artifact],
            [new LinkRow("artifact", artifact.Id, "thread", gathered.Id, "in")],
            [.. sources.Select((s, i) => new MentionRow(mentioned.Id, s, 1990 + i, Now, null))]);

        var next = LifeFacts.Refresh(life, Now).Threads.ToDictionary(t => t.Name, t => t.State);

        Assert.Equal(Lifecycle.Approaching, next["Sailing"]);
        Assert.Equal(Lifecycle.Calling, next["Letters"]);
        Assert.Same(LifeFacts.Refresh(Life([quiet]), Now).Threads[0], quiet);
    }

    [Fact]
    public void A_thread_marked_as_endured_becomes_legacy()
    {
        var endured = Thread("Garden", Lifecycle.Active) with { PulledAt = Now.AddDays(-90), LastWorkedAt = Now.AddDays(-1), EnduredAt = Now.AddDays(-2) };
        Assert.Equal(Lifecycle.Legacy, LifeFacts.Refresh(Life([endured]), Now).Threads[0].State);
    }

    [Fact]
    public void Link_kinds_read_by_their_kind()
    {
        Assert.Equal("shaped", Links.Describe(Links.Influenced));
        Assert.Equal("is connected to", Links.Describe("unknown"));
        Assert.Equal("related", PilotRules.KindOf("unknown"));
        Assert.Equal(Links.Led, PilotRules.KindOf(Links.Led));
    }
}
