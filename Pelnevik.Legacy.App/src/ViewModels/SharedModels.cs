using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Pelnevik.Domain;
using Pelnevik.Legacy.Contracts;

namespace Pelnevik.Legacy.App.ViewModels;

/// <summary>
/// One thing you kept or a friend kept, the way it's said in the lists.
/// </summary>
public sealed class SharedGatheredItem
{
    public SharedGatheredItem(LegacyGathered g)
    {
        // Only the meta is worked out; the other fields are copied as they arrive, nulls included.
        Meta     = SharedRules.GatheredMeta(g.KindName, g.When, g.Added);
        Title    = g.Title;
        Body     = g.Body;
        Attached = g.Attached;
        Url      = g.Url;
    }

    public string  Meta     { get; }
    public string? Title    { get; }
    public string? Body     { get; }
    public string? Attached { get; }
    public string? Url      { get; }

    /// <summary>What Field says of it — the meta, then the title, the body, the file's<br />
    /// name, and a link; the meta always, anything the entry doesn't have left out.</summary>
    public string Said => string.Join(". ", new[] { Meta, Title, Body, Attached, Url }.OfType<string>());
}

/// <summary>
/// One of the worlds laid in the world list: your own, and each friend's you're
/// following. The tick is the whole choice — on, it's shown; off, left out.
/// </summary>
public sealed partial class WorldTick : ObservableObject
{
    public WorldTick(string key, string name, bool on)
    {
        // A null key marks your own world; every friend's tick carries their account.
        Key  = key;
        Name = name;
        // Set through the property, which raises a change while no one is listening yet.
        On   = on;
    }

    /// <summary>The friend's account, or nothing for your own world.</summary>
    public string? Key { get; }

    /// <summary>Your world, or their name.</summary>
    public string Name { get; }

    /// <summary>
    /// The generated property tells the list when the tick turns on or off.
    /// </summary>
    [ObservableProperty]
    public partial bool On { get; set; }
}
