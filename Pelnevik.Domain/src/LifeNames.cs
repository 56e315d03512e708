/*
 * Cleans user-typed thread names and turns a wanted list of worlds into join and leave lists,
 * which WorldsSaid then renders as one sentence. WorldsPlan's tuple output is the input WorldsSaid
 * expects.
 */
namespace Pelnevik.Domain;

/// <summary>Provides name cleaning utilities, including capitalization of the first letter in names, and planning of worldview membership changes.</summary>
public static class LifeNames
{
		public static string CleanName(string? name)
		{
				// Splitting with a null separator breaks on any whitespace, so runs of spaces,
				// tabs and newlines collapse to single spaces before edge punctuation is stripped;
				// "  my   story;" becomes "my story".
				var collapsed = string.Join(' ', (name ?? "").Split(default(char[]), StringSplitOptions.RemoveEmptyEntries))
						.Trim().Trim('.', ',', ';', ':');
				if (collapsed.Length == 0) collapsed = "A new thread";
				if (collapsed.Length > 120) collapsed = collapsed[..120];
				// The fallback keeps the string non-empty, so indexing the first character cannot
				// fail.
				return char.ToUpperInvariant(collapsed[0]) + collapsed[1..];
		}

		public static (IReadOnlyList<string> Join, IReadOnlyList<string> Leave) WorldsPlan(
				IEnumerable<string> inNow, IEnumerable<string> wanted)
		{
				var current = inNow.ToHashSet();
				// Wanted entries for which Worlds.Of yields null are dropped; both lists follow
				// Worlds.All order.
				var want = wanted.Select(w => Worlds.Of(w)?.Key).OfType<string>().ToHashSet();
				var all = Worlds.All.Select(w => w.Key).ToList();
				return (
						all.Where(k => want.Contains(k) && !current.Contains(k)).ToList(),
						all.Where(k => current.Contains(k) && !want.Contains(k)).ToList());
		}

		public static string WorldsSaid(IReadOnlyList<string> join, IReadOnlyList<string> leave)
		{
				string Names(IEnumerable<string> keys) =>
						string.Join(", ", keys.Select(k => Worlds.Of(k)!.Name));
				var bits = new List<string>();
				if (join.Count > 0) bits.Add("Now in " + Names(join) + ".");
				if (leave.Count > 0) bits.Add("No longer in " + Names(leave) + ".");
				return bits.Count == 0 ? "Nothing changed." : string.Join(" ", bits);
		}
}
