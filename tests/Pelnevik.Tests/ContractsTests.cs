using Pelnevik.Legacy.Contracts;

namespace Pelnevik.Tests;

public class ContractsTests
{
    [Fact]
    public void A_pelnevik_legacy_link_names_the_page_it_opens()
    {
        var id = Guid.NewGuid();
        var link = LegacyLinks.For("thread/" + id.ToString("N"));
        Assert.Equal($"pelnevik-legacy://thread/{id:D}", link);
        Assert.Equal(new LegacyLinkTarget(LegacyLinks.Thread, id), LegacyLinks.Read(link));
        Assert.Equal(new LegacyLinkTarget(LegacyLinks.Knot, null), LegacyLinks.Read("PELNEVIK-LEGACY:knot"));
    }

    [Theory]
    [InlineData("https://example.org/thread")]
    [InlineData("pelnevik-legacy://thread")]
    [InlineData("pelnevik-legacy://knot/6f9619ff-8b86-d011-b42d-00c04fc964ff")]
    [InlineData("pelnevik-legacy://people?x=1")]
    [InlineData("pelnevik-legacy://thread/00000000-0000-0000-0000-000000000000")]
    public void Links_that_name_nothing_in_legacy_are_refused(string link) => Assert.Null(LegacyLinks.Read(link));
}
