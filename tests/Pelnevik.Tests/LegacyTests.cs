/*
 * Checks legacy data against known facts: the gazetteer's lookups by name and by position, the
 * chart atlas's layers and land test, and the reading of a source's free text into people, places,
 * dates and events.
 */
using Pelnevik.Domain;
using Pelnevik.Legacy.Chart;
using Pelnevik.Legacy.Places;
using Pelnevik.Legacy.Sources;

namespace Pelnevik.Tests;

public class LegacyTests
{
    /// <summary>
    /// Loaded once for the class and shared by every test that reads it.
    /// </summary>
    static readonly Gazetteer Towns = Gazetteer.Load();

    /// <summary>
    /// Each call builds a new temp path from a 32-digit hex Guid, so stores never collide;
    /// StartTests uses it too.
    /// </summary>
    internal static string FreshStore() => Path.Combine(Path.GetTempPath(), "legacy-" + Guid.NewGuid().ToString("N") + ".db");

    [Fact]
    public void The_gazetteer_finds_towns_by_name_other_name_and_position()
    {
        Assert.Equal("Madison, Wisconsin, United States", Towns.Find("Madison, Wisconsin")[0].Label);
        // A match by another name labels the current town and adds the searched name in
        // parentheses.
        Assert.Equal("Mumbai, Maharashtra, India (as Bombay)", Towns.Find("Bombay")[0].Label);
        Assert.All(Towns.Find("Paris, Texas"), m => Assert.Equal("Texas", m.Town.State));
        Assert.Equal("London", Towns.Nearest(51.50, -0.10)!.Town.Short);
        // A point in the open Atlantic, with no town near, gives null.
        Assert.Null(Towns.Nearest(0, -30));
    }

    [Fact]
    public void The_atlas_loads_every_layer_the_chart_draws()
    {
        var atlas = ChartAtlas.Load();
        foreach (var kind in new[] { ChartLayerKind.Coastline, ChartLayerKind.Countries, ChartLayerKind.States,
                     ChartLayerKind.Lakes, ChartLayerKind.Rivers, ChartLayerKind.Boundary })
            Assert.NotEmpty(atlas.Layer(110, kind)!.Features);
        Assert.True(atlas.OnLand(48.86, 2.35, 110));
        Assert.False(atlas.OnLand(30, -40, 110));
    }

    [Fact]
    public void A_source_read_names_the_people_places_and_years_it_holds()
    {
        var source = new ExpeditionSource(Guid.NewGuid(), Guid.NewGuid(), "Family", "letter", "A letter",
            null, null, null, "In 1952 my grandmother Ann Hale moved to Hill Street with Tom.", null, null);
        // Tom is passed in the name list as well as written in the text.
        var read = SourceRules.Read(source, ["Tom"], []);
        // The relation word ahead of the name in the text is kept with the person.
        Assert.Contains(read.People, p => p.Name == "Ann Hale" && p.Relation == "grandmother");
        Assert.Contains(read.People, p => p.Name == "Tom");
        Assert.Contains(read.Places, p => p.Name == "Hill Street");
        Assert.Equal(1952, Assert.Single(read.Dates).Year);
        Assert.Single(read.Events);
    }
}
