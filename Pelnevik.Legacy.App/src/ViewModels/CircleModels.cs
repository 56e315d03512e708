using CommunityToolkit.Mvvm.ComponentModel;
using Pelnevik.Domain;
using Pelnevik.Legacy.Contracts;

namespace Pelnevik.Legacy.App.ViewModels;

/// <summary>
/// One of your people — the person, and who this one sees of your world.
/// </summary>
/// <remarks>
/// The row <em>is</em> the person: changing <see cref="Circle" /> is what moving one
/// does, and the move is told onwards with the row and its new circle.
/// </remarks>
public sealed partial class CircleItem : ObservableObject
{
    /// <summary>
    /// Only called when the circle differs from the one the row was built with.
    /// </summary>
    private readonly Action<CircleItem, string> moved;
    /// <summary>
    /// The circle the row came in with; a move back to it isn't told onwards.
    /// </summary>
    private readonly string was;

    /// <param name="moved">Told the new circle once this one is moved, with the row.</param>
    public CircleItem(LegacyCircleMember m, Action<CircleItem, string> moved)
    {
        // Kept before the circle is set, though setting the field directly never raises the change
        // handler.
        this.moved = moved;

        Id   = m.Id;
        Name = m.Name;

        // All three phrases are fixed at construction; a later move doesn't change what's said
        // beneath the name.
        Said        = SettingsRules.MemberSaid(m.Email, m.Accepted, m.Circle);
        StopSaid    = SettingsRules.StopSharing(m.Name);
        CircleSaid  = $"Circle for {m.Name}";

        // Set through the field rather than the property, so building the row tells nobody of a
        // move.
        _circle = m.Circle;
        was     = m.Circle;
    }

    public Guid Id { get; }

    public string Name { get; }

    /// <summary>What sits beneath their name.</summary>
    public string Said { get; }

    public string StopSaid { get; }

    /// <summary>Who your world sees of them.</summary>
    [ObservableProperty]
    private string _circle;

    public string CircleSaid { get; }

    /// <summary>
    /// Told of a move once it lands.
    /// </summary>
    partial void OnCircleChanged(string value)
    {
        // Compared with the starting circle, not the previous one, so a move back home is never
        // reported.
        if (value != was) moved(this, value);
    }
}

/// <summary>
/// One thing in the world, kept — as it's said, what it's called, and the words it's
/// kept for.
/// </summary>
public sealed record UploadItem(Guid Id, string Meta, string? Title, string? Body)
{
    /// <summary>Whether there's a title to write.</summary>
    public bool HasTitle => Title != null;

    /// <summary>Whether there's anything in the body to write.</summary>
    public bool HasBody => Body != null;
}
