using System.Security.Cryptography;
using System.Text;
using Pelnevik.Domain;
using Pelnevik.Legacy.Contracts;
using SourceRules = Pelnevik.Domain.SourceRules;

namespace Pelnevik.Legacy.Journey;

// The book, from the care journey, continued. The journey names the threads and
// holds the almanac, the sources read, and the claims made of them; the domain
// composes the sections. Nothing here renders and nothing reasons.

public static class PublicationBook
{
  /// What a journey is a whole book of would be the chapters already there and
  /// the reading that has come since: the contribution after the latest numbered
  /// chapter, or the first one while none exists.
  public static int Next(LegacyCareJourney j)
  {
    // Numbers start at 0 for the first book. Otherwise the next number is one past the highest
    // existing one, so with books 0, 1 and 4 the next is 5. Gaps in numbering are not refilled.
    return j.Publications is { Count: > 0 }
      ? j.Publications.Max(x => x.Number) + 1
      : 0;
  }

  /// Every key already given to a reading, in any number of them: what a later
  /// one is made of without repeating.
  public static HashSet<string> InBooks(LegacyCareJourney j) =>
    (j.Publications ?? Array.Empty<LegacyPublication>())
      .SelectMany(p => p.Keys).ToHashSet(StringComparer.Ordinal);

  /// How much of the journey the earlier readings left out: what a later one has
  /// to say so that a second publication is not a list of the same entries again.
  public static int NotInBooks(LegacyCareJourney j)
  {
    var earlier = InBooks(j);
    return Everything(j).SelectMany(s => s.Items).Count(i => !earlier.Contains(i.Key));
  }

  public static PublicationSnapshot Compose(LegacyCareJourney j, DateTimeOffset now)
  {
    // Withholding is by key alone. An entry whose content and key are both unchanged never appears
    // in a second book.
    var earlier = InBooks(j);
    var all = Everything(j);

    // Everything above, less what a reading earlier in the journey already began
    // with: a later publication does not begin with the same almanac and threads.
    var sections = all.Select(s => s with
      { Items = s.Items.Where(i => !earlier.Contains(i.Key)).ToList() }).ToList();

    var trail = j.Trail;
    var founders = Holding(trail, "founder");
    var stewards = Holding(trail, "steward");
    // Blank names are dropped. Names are merged ignoring case and then sorted, so "ann" and "Ann"
    // count once.
    var contributors = (trail?.Threads.Select(t => t.By) ?? Array.Empty<string>())
      .Concat(trail?.Given.Select(g => g.By) ?? Array.Empty<string>())
      .Where(n => !string.IsNullOrWhiteSpace(n))
      .Distinct(StringComparer.OrdinalIgnoreCase)
      .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
      .ToList();

    var accepted = Accepted(j).ToList();
    var stats = new PublicationStats(
      j.Threads.Count,
      j.Sources.Count,
      j.Sources.Count(s => s.Reading is not null),
      accepted.Count,
      accepted.Sum(c => AcceptedCitations(c).Count()),
      sections[4].Items.Count);

    var identity = new PublicationIdentity(
      j.Id, trail?.Number, j.Title, j.WorldName, Next(j), now, founders, stewards, contributors);
    // The stats take their last count from sections[4], the voice section, after earlier keys are
    // withheld. This relies on Everything building its parts in the order evidence, trail,
    // recovery, reflection, voice.
    return new PublicationSnapshot(1, identity, sections, stats);
  }

  /// The whole of the journey, as distinct from what an earlier reading gave: the
  /// same ground a publication is made of, every entry with its own key. Composing
  /// takes this and withholds the keys a reading earlier in the journey already began with.
  public static IReadOnlyList<PublicationSection> Everything(LegacyCareJourney j)
  {
    var trail = j.Trail;
    var map = Reconstruction.Parse(j.Reconstruction);
    // When a thread was contributed more than once, the first contributor listed is the one
    // credited. Thread names match ignoring case.
    var threadBy = (trail?.Threads ?? Array.Empty<TrailThread>())
      .GroupBy(t => t.Thread, StringComparer.OrdinalIgnoreCase)
      .ToDictionary(g => g.Key, g => g.First().By, StringComparer.OrdinalIgnoreCase);
    var accepted = Accepted(j).ToList();

    // Evidence — the almanac the sources read, what they cite, made of.
    var evidence = new List<PublicationItem>();
    if (map is not null)
    {
      if (!string.IsNullOrWhiteSpace(map.Overview))
        evidence.Add(new PublicationItem($"overview:{H(map.Overview)}", "evidence",
          map.Overview, "As the sources read"));
      foreach (var p in map.Periods)
        evidence.Add(new PublicationItem($"period:{H($"{p.Name}|{p.From}|{p.To}|{p.Summary}")}",
          "evidence", p.Summary,
          $"{p.Name} ({JournalRules.Span(p.From, p.To)})"));
      foreach (var t in map.Timeline)
        evidence.Add(new PublicationItem($"timeline:{H($"{t.Year}|{t.End}|{t.Title}|{t.Thread}")}",
          "evidence", t.Title, JournalRules.Span(t.Year, t.End),
          null, null, new[] { $"From the thread {t.Thread}" }));
      foreach (var l in map.Landmarks)
        evidence.Add(new PublicationItem($"landmark:{H($"{l.Title}|{l.Year}|{l.Why}")}",
          "evidence", l.Why, l.Year is { } y ? $"{l.Title} ({y})" : l.Title));
    }

    // Unread is a gap to report, not a reading.
    var read = j.Sources.Count(s => s.Reading is not null);
    // The key carries the counts, as in "reading:3/5". When more sources are read, the key changes
    // and a fresh progress note can appear in a later book. Once every source is read, no note is
    // added.
    if (j.Sources.Count > 0 && read < j.Sources.Count)
      evidence.Add(new PublicationItem($"reading:{read}/{j.Sources.Count}", "evidence",
        PublicationRules.StillReading(read, j.Sources.Count), "How much it had read"));

    // Fact is the sharp edge: the writing says so, never text.
    foreach (var c in accepted.Where(c => c.Type is "fact" or "hypothesis" or "speculation"))
    {
      var citations = AcceptedCitations(c).ToList();
      // A fact with no accepted citation is labelled as unsupported rather than dropped. Citations
      // still under review do not count as support.
      var kind = c.Type == "fact" && citations.Count == 0
        ? $"{JourneyClaimTypes.Name(c.Type)}, not yet supported"
        : JourneyClaimTypes.Name(c.Type);
      evidence.Add(new PublicationItem(ClaimKey(c), "evidence", c.Text, kind, c.Person, Day(c.At),
        citations.Select(x => $"Cited: {x.Title} ({CitationKinds.Name(x.Kind)}{(x.Where is null ? "" : ", " + x.Where)})").ToList()));
    }

    // Trail — the work of shaping it, kept as work, not as a claim.
    var trailItems = new List<PublicationItem>();
    if (trail is not null)
    {
      foreach (var t in trail.Threads)
        trailItems.Add(new PublicationItem($"trail:thread:{H($"{t.Thread}|{t.By}|{t.At:O}")}",
          "evidence", $"{t.By} contributed the thread {t.Thread}.", "Contributed", null, Day(t.At)));
      foreach (var g in trail.Given)
        trailItems.Add(new PublicationItem($"trail:given:{H($"{g.Kind}|{g.What}|{g.By}|{g.At:O}")}",
          "evidence", g.What, g.Kind == "correction" ? "A correction" : "Given to it", g.By, Day(g.At)));
      foreach (var s in trail.Sources)
        trailItems.Add(new PublicationItem($"trail:cited:{H($"{s.Title}|{s.For}|{s.By}|{s.At:O}")}",
          "evidence", $"{s.Title} cited for “{s.For}”.", "A source cited", s.By, Day(s.At)));
      foreach (var c in trail.Claims.Where(c => c.Retyped is not null))
        trailItems.Add(new PublicationItem($"trail:retyped:{H($"{c.Text}|{c.Type}|{c.Retyped!.At:O}")}",
          "evidence", c.Text, $"Now read as {JourneyClaimTypes.Name(c.Type)}", c.Retyped.By, Day(c.Retyped.At)));
      foreach (var r in trail.Relations)
        trailItems.Add(new PublicationItem($"trail:related:{H($"{r.Other}|{r.At:O}")}",
          "evidence", $"Related to the journey {r.Other}.", "A relationship", r.By, Day(r.At)));
    }
    // Only discoveries that SourceRules counts as findings are published.
    foreach (var discovery in map?.Discoveries.Where(SourceRules.IsFinding) ?? Array.Empty<string>())
      trailItems.Add(new PublicationItem($"discovery:{H(discovery)}", "evidence", discovery, "A discovery"));

    // Recovery — what a source said beyond its summary: a person named in it, and
    // where something stands rather than is.
    var recovery = new List<PublicationItem>();
    // Sources of a voice kind are kept out of recovery here, so each source lands in exactly one
    // section.
    foreach (var s in j.Sources.Where(s => !VoiceKinds.Contains(s.Kind)))
    {
      recovery.Add(new PublicationItem(SourceKey(s), "recovery", s.Body ?? "", s.Title,
        threadBy.GetValueOrDefault(s.Thread), When(s), Provenance(s)));
    }
    foreach (var c in accepted)
      foreach (var x in AcceptedCitations(c))
        recovery.Add(new PublicationItem($"citation:{x.Id:N}", "recovery", x.Where ?? "", x.Title,
          x.Person, Day(x.At),
          new[] { $"{CitationKinds.Name(x.Kind)}, cited for “{c.Text}”", x.Link }.OfType<string>().ToList()));

    // Reflection — what was made of it, kept as reflection.
    var reflection = new List<PublicationItem>();
    if (!string.IsNullOrWhiteSpace(j.About))
      reflection.Add(new PublicationItem($"about:{H(j.About)}", "reflection", j.About, "What it is into"));
    if (trail?.DirectionWords is { Length: > 0 } dir)
      reflection.Add(new PublicationItem($"direction:{H(dir)}", "reflection", dir, "Where it is heading", trail.Direction?.By, trail.Direction is { } dm ? Day(dm.At) : null));
    foreach (var c in accepted.Where(c => c.Type is "question" or "missing"))
      reflection.Add(new PublicationItem(ClaimKey(c), "reflection", c.Text,
        c.Type == "question" ? "An unanswered question" : JourneyClaimTypes.Name(c.Type), c.Person, Day(c.At)));

    // Voice — what a person held that the map could not.
    var voice = new List<PublicationItem>();
    foreach (var c in accepted.Where(c => c.Type is "memory" or "oral-history" or "observation"))
    {
      voice.Add(new PublicationItem(ClaimKey(c), "voice", c.Text, JourneyClaimTypes.Name(c.Type), c.Person, Day(c.At)));
      // What a person attached to a note of another's, each as the person's own:
      // the sharpest a correction carries is wanted said by the one who raised it.
      foreach (var s in (c.Supporters ?? Array.Empty<LegacySupport>()).Where(s => !string.IsNullOrWhiteSpace(s.Note)))
        voice.Add(new PublicationItem($"support:{c.Id:N}:{H($"{s.Person}|{s.Note}")}", "voice", s.Note!,
          $"Beside “{Short(c.Text)}”", s.Person));
    }
    // A voice source with no body falls back to its title, so the item is never empty.
    foreach (var s in j.Sources.Where(s => VoiceKinds.Contains(s.Kind)))
      voice.Add(new PublicationItem(SourceKey(s), "voice",
        string.IsNullOrWhiteSpace(s.Body) ? s.Title : s.Body!, s.Title,
        threadBy.GetValueOrDefault(s.Thread), When(s), Provenance(s)));

    var parts = new[] { evidence, trailItems, recovery, reflection, voice };
    // Sections are paired with parts by position. The nth entry of PublicationRules.Sections is
    // named for parts[n], so reordering either list mislabels every section.
    return PublicationRules.Sections
      .Select((w, i) => new PublicationSection(w.Key, parts[i]))
      .ToList();
  }

  /// <summary>
  /// Only accepted claims are used, oldest first, which sets the order of items within each
  /// section.
  /// </summary>
  private static IEnumerable<LegacyClaim> Accepted(LegacyCareJourney j) =>
    (j.Claims ?? Array.Empty<LegacyClaim>()).Where(c => c.Review == "accepted").OrderBy(c => c.At);

  /// What bears on a claim — the person's word the writing leads with beside the
  /// work's name, each citation reviewed the way the claim is.
  private static IEnumerable<LegacyCitation> AcceptedCitations(LegacyClaim c) =>
    (c.Citations ?? Array.Empty<LegacyCitation>()).Where(x => x.Review == "accepted").OrderBy(x => x.At);

  /// The genealogical self-description. A repeated role, left open when its
  /// work was taken back, is not a holding and does not enter the book.
  private static IReadOnlyList<string> Holding(TrailFacts? trail, string role) =>
    (trail?.Roles ?? Array.Empty<TrailRole>())
      .Where(r => r.Role == role && r.EndedAt is null)
      .Select(r => r.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
  /// A stable key for a claim: its id and what it is, so a given type remains its
  /// own publication item even when two claims carry the same statement.
  private static string ClaimKey(LegacyClaim c) => $"claim:{c.Id:N}:{c.Type}";
  /// <summary>
  /// The key hashes the source's title, dates and body beside its id. A source whose body changes
  /// later reappears in the next book rather than being withheld.
  /// </summary>
  private static string SourceKey(LegacyCareSource s) => $"source:{s.Id:N}:" + H($"{s.Title}|{s.When}|{s.Year}|{s.Body}");

  /// Where a source came from, and — when its reading is already at hand — the
  /// people and places it named: the proof forced against omission.
  private static IReadOnlyList<string> Provenance(LegacyCareSource s)
  {
    var proof = new List<string> { $"{ArtifactKinds.Name(s.Kind)}, from the thread {s.Thread}" };
    if (s.Reading is { } json && Read(json) is { } r)
    {
      // At most eight names are listed, people first and then places. Duplicates are removed with
      // exact matching.
      var names = r.People.Select(p => p.Name).Concat(r.Places.Select(p => p.Name)).Distinct().Take(8).ToList();
      if (names.Count > 0)
        proof.Add("Named in it: " + string.Join(", ", names));
    }
    return proof;
  }

  private static SourceReading? Read(string json)
  {
    // Malformed reading JSON yields null, so the provenance simply lists no names rather than
    // failing the book.
    try { return System.Text.Json.JsonSerializer.Deserialize<SourceReading>(json, Reconstruction.Json); }
    catch (System.Text.Json.JsonException) { return null; }
  }

  private static string? When(LegacyCareSource s) => s.When ?? (s.Year is { } y ? JournalRules.Span(y, s.YearEnd) : null);
  /// <summary>
  /// The format has no culture argument, so month names follow the current culture.
  /// </summary>
  private static string Day(DateTimeOffset at) => at.ToString("MMMM d, yyyy");
  /// <summary>
  /// Text longer than 60 characters is cut to 57, trimmed and ended with an ellipsis, giving at
  /// most 58 characters.
  /// </summary>
  private static string Short(string text) => text.Length > 60 ? text[..57].TrimEnd() + "…" : text;
  /// <summary>
  /// The key suffix is the first 12 hex characters of a SHA-256 hash, lowercased, which is 48 bits.
  /// Because the hashed text includes the entry's fields, editing an entry gives it a new key, and
  /// it counts as new in the next book.
  /// </summary>
  private static string H(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..12].ToLowerInvariant();

  /// The kinds a source may take that a reading does not adopt as material: they
  /// are the voice of the place.
  public static readonly IReadOnlyList<string> VoiceKinds = new[] { "memory", "story", "recording", "observation" };
}
