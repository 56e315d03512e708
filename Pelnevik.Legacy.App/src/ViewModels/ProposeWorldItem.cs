using CommunityToolkit.Mvvm.ComponentModel;
using Pelnevik.Domain;

namespace Pelnevik.Legacy.App.ViewModels;

// One world the work can be brought into.
public sealed partial class ProposeWorldItem : ObservableObject
{
	/// <summary>
	/// Changing Likely also raises a change for Said, so the spoken text follows it.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(Said))]
	private bool likely;

	public ProposeWorldItem(PelnevikWorld w)
	{
		Key = w.Key;
		Name = w.Name;
		// An empty intent list gives an empty string, so Said then ends in a full stop and a
		// space.
		Intent = string.Join(" · ", w.Intent);
	}

	public string Key { get; }
	public string Name { get; }
	public string Intent { get; }

	public string LikelyWord => ProposeRules.Likely;

	// What the world is, whether it is likely, then what it is about.
	public string Said =>
		$"{Name}{(Likely ? $", {ProposeRules.Likely.ToLowerInvariant()}" : "")}. {Intent}";
}
