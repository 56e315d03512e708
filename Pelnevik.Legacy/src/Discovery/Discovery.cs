using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelnevik.Legacy.Discovery;

/// <summary>
/// What a Suggestion carries with it, put together from the different kinds of
/// evidence. Every field is optional because each kind of suggestion uses a
/// different subset.
/// </summary>
/// <param name="From">Where the connection starts from.</param>
/// <param name="To">Where it points to.</param>
/// <param name="LinkKind">The kind of relationship.</param>
/// <param name="SourceTitle">The title of the source the suggestion was read from.</param>
/// <param name="SourceUrl">The location of the source the suggestion was read from.</param>
public sealed record SuggestionPayload(
	string? Name    = null,
	string? World   = null,
	int?    Year    = null,
	double? Latitude = null,
	double? Longitude = null,
	int  Files       = 0,
	string? Precision = null,
	Guid? PlaceId   = null,
	IReadOnlyList<PositionOption>? Options = null,
	Guid? From      = null,
	Guid? To        = null,
	string? LinkKind   = null,
	string? SourceTitle = null,
	string? SourceUrl   = null);

/// <summary>
/// One candidate position shown when a place's coordinates could not be read from the
/// files: a label and the coordinates it stands for.
/// </summary>
public sealed record PositionOption(string Label, double Latitude, double Longitude)
{
	/// <summary>
	/// Name and ToString both return Label, so the option shows as its label wherever it is
	/// displayed.
	/// </summary>
	public string Name => this.Label;
	public override string ToString() => this.Label;
}

/// <summary>
/// What was said on the status line when a scan finished: how many of each kind of
/// suggestion were created. <see cref="Total"/> counts people, events, places and
/// <paramref name="Positions">positions</paramref>, not
/// <paramref name="Files">files</paramref> — those are scanned, not suggested.
/// </summary>
public sealed record DiscoverySummary(int People, int Events, int Places, int Files,
	int Positions = 0, int Letters = 0)
{
	/// <summary>
	/// Files and Letters are left out, so a scan that read files but suggested nothing has a Total
	/// of 0 and takes the "Nothing new" wording.
	/// </summary>
	public int Total => this.People + this.Events + this.Places + this.Positions;

	/// <summary>
	/// Plain English for the status line at the end of a scan, saying what has just
	/// been added and, briefly, where it was found.
	/// </summary>
	public string Said => this.Total != 0
		? "Found in your " + (this.Letters == 0
			? "files"
			: this.Files == 0 ? "Outlook" : "files and Outlook")
		+ ": " + Join(Plural(this.People, "person", "people"),
			Plural(this.Events, "possible event", "possible events"),
			Plural(this.Places, "place to name", "places to name"),
			Plural(this.Positions, "place to locate", "places to locate")) + ". Look through them below."
		: this.Files == 0 && this.Letters == 0
			? "No photos or documents were found there."
			: "Read " + Join(
				this.Files   == 0 ? "" : $"{this.Files} files",
				this.Letters == 0 ? "" : $"{this.Letters} letters in Outlook")
			+ ". Nothing new to suggest this time.";

	/// <summary>
	/// A zero count yields an empty string so that Join leaves it out; 1 takes the singular
	/// wording.
	/// </summary>
	private static string Plural(int n, string one, string many)
		=> n == 0 ? "" : $"{n} {(n == 1 ? one : many)}";

	/// <summary>
	/// Drops empty parts, then joins the rest as a list: ["2 people", "", "1 place to name"] gives
	/// "2 people and 1 place to name", three parts give "a, b and c". No parts left gives an empty
	/// string.
	/// </summary>
	private static string Join(params string[] parts)
	{
		// Only parts that are completely empty are dropped; whitespace would still count as a
		// word.
		List<string> words = parts.Where(x => x.Length > 0).ToList();
		return words.Count <= 1 ? string.Concat(words)
			: string.Join(", ", words.Take(words.Count - 1)) + " and " + words[^1];
	}
}
