/*
 * Checks domain rules on fixed data: the built-in anchor years with their questions, and
 * LifeFacts.Refresh, which is expected to move each thread's lifecycle state from what the life
 * rows hold.
 */
using Pelnevik.Domain;
using static Pelnevik.Tests.Fixtures;

namespace Pelnevik.Tests;

public class DomainTests
{
    [Fact]
    public void Anchors_fall_back_to_their_kinds_questions_and_spread_across_kinds()
    {
        var moon = Anchors.All.Single(a => a.Year == 1969);
        Assert.Equal(2, moon.Questions.Count);
        Assert.Contains(Anchors.All, a => a.Year == 2020 && a.Questions[0] == "Who did you miss most?");
        // Between(1964, 1990, take: 2) is expected to return two anchors of different kinds; Order
        // sorts the kinds so the check does not depend on the order they come back in.
        var near = Anchors.Between(1964, 1990, take: 2);
        Assert.Equal(["music", "world"], near.Select(a => a.Kind).Order());
    }

    [Fact]
    public void Refresh_moves_a_thread_by_what_the_life_holds()
    {
        var gathered = Row("Sailing", Lifecycle.Seed);
        var mentioned = Row("Letters", Lifecycle.Seed);
        var quiet = Row("Chess", Lifecycle.Seed);
        var endured = Row("Garden") with { PulledAt = Now.AddDays(-90), LastWorkedAt = Now.AddDays(-1), EnduredAt = Now.AddDays(-2) };
        var artifact = new GatheredRow(Guid.NewGuid(), "story", "A regatta", "", "Aug 1953", 1953, null, "text", null, Now);
        var sources = Enumerable.Range(0, 3).Select(_ => Guid.NewGuid()).ToArray();
        // Sailing gets a linked artifact, Letters gets three mentions from distinct sources dated
        // 1990 to 1992, and Chess gets nothing at all.
        var life = Life(gathered, mentioned, quiet, endured) with
        {
            Gathered = [artifact],
            Links = [new LinkRow("artifact", artifact.Id, "thread", gathered.Id, "in")],
            Mentions = [.. sources.Select((s, i) => new MentionRow(mentioned.Id, s, 1990 + i, Now, null))],
        };

        var next = LifeFacts.Refresh(life, Now).Threads.ToDictionary(t => t.Name, t => t.State);

        Assert.Equal(Lifecycle.Approaching, next["Sailing"]);
        Assert.Equal(Lifecycle.Calling, next["Letters"]);
        // A thread marked as endured becomes legacy.
        Assert.Equal(Lifecycle.Legacy, next["Garden"]);
        // Assert.Same expects Refresh to hand back the unchanged thread itself, not an equal copy.
        Assert.Same(LifeFacts.Refresh(Life(quiet), Now).Threads[0], quiet);
    }
}
