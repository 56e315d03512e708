/*
 * Assembles a thread's detail view from flat row collections by filtering link rows on endpoint
 * kinds and, often, accepted status, and formats the short labels shown beside a thread. Thread
 * collects the thread's accepted artifacts first, because people and places are gathered both from
 * direct links to the thread and from links leaving those artifacts.
 */
namespace Pelnevik.Domain;

/// <summary>Represents a lightweight thread view for display purposes, bundling related context including gathered artifacts, people, places, connections, and worldviews.</summary>
public sealed record ThreadView(
		ThreadRow Thread,
		IReadOnlyList<GatheredRow> Gathered,
		IReadOnlyList<PersonRow> People,
		IReadOnlyList<PlaceRow> Places,
		IReadOnlyList<(ThreadRow Other, LinkRow Link)> Connections,
		IReadOnlySet<string> InWorlds,
		IReadOnlyList<QuestionRow> Questions,
		int Stories,
		int? FirstYear);

/// <summary>Reads life data to construct thread views, compute connections, and determine worldview membership.</summary>
public static class LifeReader
{
		public static ThreadView? Thread(LifeRows rows, Guid id)
		{
				var thread = rows.Threads.FirstOrDefault(t => t.Id == id);
				if (thread is null) return null;

				var links = rows.Links;
				var artifactIds = links.Where(l => l.FromKind == "artifact" && l.ToKind == "thread" && l.ToId == id && l.Status == "accepted")
						.Select(l => l.FromId).ToHashSet();

				var gathered = rows.Gathered.Where(a => artifactIds.Contains(a.Id))
						.OrderBy(a => a.Year ?? int.MaxValue).ThenByDescending(a => a.CreatedAt).ToList();

				var personIds = links.Where(l => l.FromKind == "person" && l.ToKind == "thread" && l.ToId == id && l.Status == "accepted").Select(l => l.FromId)
						.Concat(links.Where(l => l.FromKind == "artifact" && artifactIds.Contains(l.FromId) && l.ToKind == "person").Select(l => l.ToId)).ToHashSet();

				// The person row marked IsSelf is left out even when linked.
				var people = rows.People.Where(p => personIds.Contains(p.Id) && !p.IsSelf)
						.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();

				var placeIds = links.Where(l => l.FromKind == "place" && l.ToKind == "thread" && l.ToId == id).Select(l => l.FromId)
						.Concat(links.Where(l => l.FromKind == "artifact" && artifactIds.Contains(l.FromId) && l.ToKind == "place").Select(l => l.ToId)).ToHashSet();

				var places = rows.Places.Where(p => placeIds.Contains(p.Id))
						.OrderBy(p => p.FromYear ?? 9999).ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();

				var threads = rows.Threads.ToDictionary(t => t.Id);
				// Links in either direction count; Other is the far endpoint, and links to ids
				// absent from Threads are dropped.
				var connections = links.Where(l => l.FromKind == "thread" && l.ToKind == "thread" && l.Status == "accepted" && (l.FromId == id || l.ToId == id))
						.Select(l => (Other: threads.GetValueOrDefault(l.FromId == id ? l.ToId : l.FromId), Link: l))
						.Where(x => x.Other is not null)
						.Select(x => (x.Other!, x.Link))
						.ToList();

				var inWorlds = links.Where(l => l.FromKind == "thread" && l.FromId == id && l.ToKind == "world" && l.Status == "accepted")
						.Select(l => Worlds.OfId(l.ToId)?.Key).OfType<string>().ToHashSet();

				var questions = rows.Questions.Where(q => q.AboutKind == "thread" && q.AboutId == id && q.Status == "open")
						.OrderBy(q => q.CreatedAt).ToList();

				// FirstYear is the earliest of every artifact Year and YearEnd and the thread's
				// BeganYear: artifacts 1990 and 1995 with YearEnd 1993 and BeganYear 1988 give
				// 1988; with no dates it is null.
				var dates = gathered.SelectMany(a => new[] { a.Year, a.YearEnd }).OfType<int>().ToList();
				if (thread.BeganYear is { } began) dates.Add(began);

				return new ThreadView(thread, gathered, people, places, connections, inWorlds, questions,
						gathered.Count(a => a.Kind is "story" or "memory"),
						dates.Count > 0 ? dates.Min() : null);
		}

		/// <summary>
		/// Same filter as the view's connections, but links to thread ids missing from Threads are
		/// still counted.
		/// </summary>
		public static int Connections(LifeRows rows, Guid id) =>
				rows.Links.Count(l => l.FromKind == "thread" && l.ToKind == "thread" && l.Status == "accepted" && (l.FromId == id || l.ToId == id));

		public static string Age(string? beganLabel, int? firstYear, int? beganYear, DateTimeOffset createdAt)
		{
				if (beganLabel is not null) return beganLabel;
				// The label wins, then firstYear over beganYear: null firstYear and beganYear 1990
				// give "Since 1990".
				if ((firstYear ?? beganYear) is { } year) return $"Since {year}";
				return $"In Pelnevik since {createdAt:MMMM yyyy}";
		}

		public static string LastWorked(DateTimeOffset? lastWorked, DateTimeOffset now)
		{
				if (lastWorked is not { } worked) return "not yet";
				// Elapsed time, not calendar days, decides: 30 hours ago reads "yesterday", and a
				// future time reads "today".
				var days = (now - worked).TotalDays;
				return days < 1 ? "today" : days < 2 ? "yesterday" : $"{worked:MMMM d, yyyy}";
		}

		public static string Kicker(ThreadRow t) =>
				"Thread" + (t.IsRecovery ? " · Recovery" : "")
				+ (t.Inherited ? " · Inherited" + (t.InheritedFrom is null ? "" : $" from {t.InheritedFrom}") : "");

		public static readonly string[] Adventurer =
				["What happened?", "Who was there?", "What do I remember?", "What evidence exists?"];

		public static string Ask(string text)
		{
				var asked = text.Trim();
				if (!asked.EndsWith('?')) asked += "?";
				// A 450-character question becomes 399 characters plus "?", exactly 400; empty
				// text becomes "?".
				return asked.Length > 400 ? asked[..399] + "?" : asked;
		}

		/// <summary>
		/// Splits on commas, semicolons and newlines, drops names over 120 characters, and removes
		/// case-insensitive duplicates, keeping the first spelling.
		/// </summary>
		public static IEnumerable<string> Split(string? names) =>
				(names ?? "").Split([',', ';', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
						.Where(n => n.Length is > 0 and <= 120)
						.Distinct(StringComparer.OrdinalIgnoreCase);
}
