using CommunityToolkit.Mvvm.ComponentModel;
using Pelnevik.Domain;

namespace Pelnevik.Legacy.App.ViewModels;

// One line on the pilot picture, in canvas units.
public sealed record PilotLineItem(
	double X1, double Y1,
	double X2, double Y2);

// One pilot on the picture: the dot and where the name sits beside it.
public sealed record PilotDotItem(
	Guid Id, string Name,
	double DotLeft, double DotTop,
	double LabelLeft, double LabelTop)
{
	/// <summary>
	/// Side of a pilot's dot in canvas units.
	/// </summary>
	public const double Dot = 14;
	public const double LabelWidth = 150;
	public const double CenterLabelWidth = 240;

	// What activating a pilot's dot says.
	public string OpenSaid => PilotRules.OpenOther(Name);
}

// One crossing to another pilot: who it goes to, what it says, and an
// optional note.
public sealed record PilotConnectionItem(
	Guid Other, string OtherName, string Said, string? Note)
{
	/// <summary>
	/// A null note means there is none; an empty note still counts as one.
	/// </summary>
	public bool HasNote => Note != null;

	public string OpenSaid => "Open the crossing";

	/// <summary>
	/// Repeats what the crossing says, so a screen reader can tell crossings apart; OpenSaid is the
	/// same for every crossing.
	/// </summary>
	public string OpenName => $"Open the crossing: {Said}";
}
