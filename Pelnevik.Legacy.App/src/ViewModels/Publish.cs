/*
 * Turns each readiness state into a row of the publishing sheet and works out, per row, what a
 * founder may tick and what others are told. Each row passes its tick changes back through a
 * callback, keyed by the item's key.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Pelnevik.Domain;

namespace Pelnevik.Legacy.App.ViewModels;

// One light on the publish picture.
public sealed record PublishLight(string Name, string State, bool Green)
{
	public string Said => $"{Name}: {State}";
}

// One line of the publishing sheet, the thing a person reviews and ticks.
public sealed class PublishItemRow
{
	/// <summary>
	/// Called with the row's key and the new tick value.
	/// </summary>
	private Action<string, bool> _remember;
	private bool _ticked;

	public PublishItemRow(
		ReadinessState s, bool founder, bool ticked,
		Action<string, bool> remember)
	{
		_remember = remember;
		_ticked = ticked;

		Key = s.Item.Key;
		Name = s.Item.Name;
		Met = s.Met;
		Done = PublishingWords.Done(s.Met);
		// An empty detail becomes null, like the row's other optional texts.
		Detail = s.Detail.Length > 0 ? s.Detail : null;
		Waiting = s.Waiting;

		// A way forward is given only when something is waiting.
		Way = s.Waiting == null
			? null
			: PublishingWords.Way(s.Item.Key);

		Lines = Array.Empty<string>();

		// Needs both the stale flag and a confirmation time.
		Stale = s.Stale && s.ConfirmedAt is DateTimeOffset at
			? PublishingWords.Stale(at)
			: null;

		CanTick = founder && s.Item.Confirm;

		Ask = s.Item.Ask;

		// Non-founders see this for confirmable items; when unconfirmed, the time passed is null.
		ReviewedNote = founder || !s.Item.Confirm
			? null
			: PublishingWords.Reviewed(s.Confirmed ? s.ConfirmedAt : null);

		IsSummary = founder && s.Item.Key == "summary";
		IsModel = founder && s.Item.Key == "model";
	}

	public string Key { get; }
	public string Name { get; }
	public bool Met { get; }
	public string Done { get; }
	public string Said => $"{Name}: {Done}";
	public string? Detail { get; }
	public string? Waiting { get; }
	public string? Way { get; }
	public IReadOnlyList<string> Lines { get; init; }
	public string? Stale { get; }
	public bool CanTick { get; }
	public string Ask { get; }
	public string? ReviewedNote { get; }

	public bool IsSummary { get; }
	public bool IsModel { get; }

	public bool Ticked
	{
		get => _ticked;
		set
		{
			// Setting the same value still calls back.
			_ticked = value;
			_remember(Key, value);
		}
	}
}

// One family of checks on the publishing sheet.
public sealed record PublishAreaItem(
	string Key, string Title, string Count, bool Green,
	IReadOnlyList<PublishItemRow> Items, bool CanSave,
	string SaveSaid);
