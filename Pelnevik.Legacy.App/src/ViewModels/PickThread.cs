/*
 * Thread rows: ThreadChip is a plain id and name. PickThread adds a picked flag that raises change
 * notifications when it is toggled.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Pelnevik.Legacy.App.ViewModels;

public sealed class ThreadChip
{
    public ThreadChip(Guid id, string name)
    {
        Id = id;
        Name = name;
    }

    public Guid Id { get; }
    public string Name { get; }
}

/// <summary>A thread and whether it is picked.</summary>
public sealed partial class PickThread(Guid id, string name, bool picked) : ObservableObject
{
    public Guid Id { get; } = id;
    public string Name { get; } = name;
    [ObservableProperty] private bool picked = picked;
}
