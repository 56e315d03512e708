/*
 * Builds the horizon view from a set of life rows by sorting threads into sections by lifecycle
 * state and rest status. Each section's threads are turned into cards that carry connected
 * threads, yearly signals, worlds and evidence text. Alongside the cards it collects future
 * letters, knot threads and suggested futures. Read computes shared lookups once (facts by id,
 * accepted links, year-sorted mentions, reach worlds, open-question targets, threads per source)
 * and passes them to Card for every card. Card in turn uses the public text builders Summarize,
 * Evidence and LastActive.
 */
namespace Pelnevik.Domain
{
    public static class HorizonRules
    {
        /// <summary>
        /// A future is suggested only when at least three distinct acknowledged thread names
        /// contain one of its roots as a case-insensitive substring. No thread, acknowledged or
        /// not, may already carry the future's name. For example, threads named "Grandfather's
        /// watch", "Home in the valley" and "Family recipes" together qualify "Family History".
        /// </summary>
        public static readonly (string Name, string[] Roots)[] Futures = new[] {
            ("Mentoring Others",    new[] {"leadership","teaching","legacy","writing","mentorship","work","service"}),
            ("Building Something New", new[] {"curiosity","technology","business","work","craft"}),
            ("Write a Book",        new[] {"writing","legacy","grandfather","family","story","faith"}),
            ("Family History",      new[] {"grandfather","grandmother","family","ancestry","home","legacy"}),
            ("Giving Back",         new[] {"service","faith","community","legacy","mentorship"}),
            ("Teaching",            new[] {"teaching","learning","curiosity","mentorship","craft"}),
        };

        public static HorizonView Read(LifeRows rows, DateTimeOffset now)
        {
            var summaries = LifeFacts.Of(rows);
            var byId = summaries.ToDictionary(s => s.Thread.Id);
            // Only accepted links feed card connections and lesson counts.
            var links = rows.Links.Where(l => l.Status == "accepted").ToList();

            // Mentions are ordered by stated year, falling back to the year of At. Card relies on
            // this order, so the first mention in each year group is the earliest one.
            var mentions = rows.MentionsOrNone.OrderBy(m => m.Year ?? m.At.Year).ThenBy(m => m.At).ToList();
            var reaches = rows.ReachesOrNone.GroupBy(r => r.Thread).ToDictionary(g => g.Key, g => g.Select(r => r.World).ToList());
            var openQuestions = rows.Questions.Where(q => q.AboutId != null).Select(q => q.AboutId!.Value).ToList();

            // Maps each source to the distinct threads it mentions, so Card can find threads named
            // in the same source.
            var bySource = mentions.GroupBy(m => m.Source).ToDictionary(g => g.Key, g => g.Select(m => m.Thread).Distinct().ToList());

            // Archived threads never reach the state sections; they surface only under unfinished.
            var horizonSummaries = summaries.Where(s => Lifecycle.OnHorizon(s.Thread.State) && s.Thread.ArchivedAt == null).ToList();

            // The resting and awake filters are complementary, so each horizon thread falls into
            // exactly one of them.
            var resting = horizonSummaries
                .Where(s => s.Thread.RestUntil is { } u && u > now)
                .Select(s => Card(s, "resting", layer: 2, now, byId, mentions, bySource, reaches, links, openQuestions)).ToList();

            var awake = horizonSummaries
                .Where(s => s.Thread.RestUntil is null || s.Thread.RestUntil <= now)
                .ToList();

            // Drawn from all summaries rather than only horizon threads, so archived threads
            // appear here whatever their state.
            var unfinished = summaries
                .Where(s => (s.Thread.Acknowledged && s.Thread.State == "dormant") || s.Thread.ArchivedAt != null)
                .OrderByDescending(s => s.Mentions)
                .Select(s => Card(s, "unfinished", layer: 4, now, byId, mentions, bySource, reaches, links, openQuestions)).ToList();

            // Each awake thread matches at most one of the following state filters, and threads in
            // any other state get no card. Each section uses its own ordering.
            var approach = awake.Where(s => s.Thread.State == "approaching")
                .OrderByDescending(s => s.Artifacts)
                .Select(s => Card(s, "approaching", layer: 3, now, byId, mentions, bySource, reaches, links, openQuestions)).ToList();

            var calling = awake.Where(s => s.Thread.State == "calling")
                .OrderByDescending(s => s.MentionYears).ThenByDescending(s => s.Mentions)
                .Select(s => Card(s, "calling", layer: 2, now, byId, mentions, bySource, reaches, links, openQuestions)).ToList();

            var emerging = awake.Where(s => s.Thread.State == "emerging")
                .OrderByDescending(s => s.Mentions)
                .Select(s => Card(s, "emerging", layer: 1, now, byId, mentions, bySource, reaches, links, openQuestions)).ToList();

            var sensed = awake.Where(s => s.Thread.State == "seed")
                .OrderByDescending(s => s.Thread.CreatedAt)
                .Select(s => Card(s, "possible", layer: 1, now, byId, mentions, bySource, reaches, links, openQuestions)).ToList();

            var beyond = awake.Where(s => s.Thread.State == "beyond-reach")
                .OrderBy(s => s.Thread.CreatedAt)
                .Select(s => Card(s, "beyond-reach", layer: 0, now, byId, mentions, bySource, reaches, links, openQuestions)).ToList();

            var letters = rows.Writing
                .Where(w => w.Kind == "future")
                .OrderByDescending(w => w.At)
                .Select(w =>
                {
                    // Lists up to eight threads active after the letter was written, oldest
                    // activity first.
                    var since = summaries
                        .Where(s => s.Thread.LastActivityAt is { } t && t > w.At)
                        .OrderBy(s => s.Thread.LastActivityAt)
                        .Select(s => s.Thread.Name)
                        .Take(8)
                        .ToList();
                    // A letter written 200 days before now is ready; one written 100 days before
                    // is not.
                    return new FutureLetterView(w, since, Ready: now - w.At >= TimeSpan.FromDays(LetterReadyDays));
                }).ToList();

            // Knot threads are ordered by when they were pulled, falling back to creation time.
            var knotThreads = summaries.Where(s => s.Thread.Acknowledged && Lifecycle.InKnot(s.Thread.State))
                .OrderBy(s => s.Thread.PulledAt ?? s.Thread.CreatedAt)
                .Select(s => new NamedThread(s.Thread.Id, s.Thread.Name)).ToList();

            return new HorizonView(
                approach,
                calling,
                emerging,
                sensed,
                beyond,
                unfinished,
                resting,
                letters,
                knotThreads,
                Possibilities(summaries));
        }

        private static HorizonCardView Card(
            ThreadFacts s,
            string section,
            int layer,
            DateTimeOffset now,
            Dictionary<Guid, ThreadFacts> byId,
            IReadOnlyList<MentionRow> mentions,
            Dictionary<Guid, List<Guid>> bySource,
            Dictionary<Guid, List<string>> reaches,
            IReadOnlyList<LinkRow> links,
            IReadOnlyList<Guid> openQuestions)
        {
            var t = s.Thread;
            // These mentions keep the year order set in Read.
            var m = mentions.Where(x => x.Thread == t.Id).ToList();
            // Threads that share a source with this thread, excluding itself. Duplicates are
            // removed by Distinct below.
            var through = m.SelectMany(x => bySource.GetValueOrDefault(x.Source, new List<Guid>())).Where(id => id != t.Id);
            // Thread-to-thread links count in either direction, and each yields the id at the
            // other end.
            var edge = links
                .Where(l => l.FromKind == "thread" && l.ToKind == "thread" && (l.FromId == t.Id || l.ToId == t.Id))
                .Select(l => l.FromId == t.Id ? l.ToId : l.FromId);

            // Source-based connections come before link-based ones. Ids without facts are dropped,
            // only acknowledged threads in the knot are kept, and at most six remain.
            var connected = through.Concat(edge).Distinct().Where(byId.ContainsKey).Select(id => byId[id].Thread)
                .Where(o => o.Acknowledged && Lifecycle.InKnot(o.State))
                .Select(o => new NamedThread(o.Id, o.Name)).Take(6).ToList();

            // One signal per year, using the excerpt of that year's earliest mention, keeping the
            // six latest years.
            var signals = m
                .GroupBy(x => x.Year ?? x.At.Year)
                .OrderBy(g => g.Key)
                .Select(g => new HorizonSignal(g.Key, g.First().Excerpt))
                .TakeLast(6).ToList();

            var years = m.Select(x => x.Year ?? x.At.Year).Distinct().OrderBy(y => y).ToList();

            // World keys are gathered from this thread and its connected threads. Names are listed
            // in Worlds.All order, with at most five kept.
            var keys = new HashSet<string>(connected.Select(c => c.Id).Append(t.Id).SelectMany(id => reaches.GetValueOrDefault(id, new List<string>())));
            var worlds = Worlds.All.Where(w => keys.Contains(w.Key)).Select(w => w.Name).Take(5).ToList();

            // Indexing byId cannot fail here because connected was already filtered by
            // ContainsKey.
            int activeConnected = connected.Count(c => byId[c.Id].Thread.State is "active" or "intertwined" or "pulled" or "rediscovered");
            // Counts each lesson link that points at this thread or at any connected thread.
            int lessonLinks = links.Count(l => l.FromKind == "lesson" && l.ToKind == "thread" && (l.ToId == t.Id || connected.Any(c => c.Id == l.ToId)));
            int openQLinked = connected.Count(c => openQuestions.Contains(c.Id)) + (openQuestions.Contains(t.Id) ? 1 : 0);

            return new HorizonCardView(
                Thread: t,
                Section: section,
                Layer: layer,
                Summary: HorizonRules.Summarize(s, years),
                ConnectedTo: connected,
                Signals: signals,
                SignalYears: years,
                Worlds: worlds,
                WhyThisMatters: HorizonRules.Evidence(activeConnected, lessonLinks, s.People, openQLinked, s.Mentions),
                Reflection: t.Reflection ?? Reflections.For(t.Name),
                Resting: t.RestUntil is { } u && u > now,
                LastActive: HorizonRules.LastActive(t, now));
        }

        public const string LetterQuestion = "Three years from now, what would you be glad you started today?";
        public const string Lead = "Some threads are complete.\nSome are active.\nSome are waiting for you to notice them.";
        public const string NothingCalling = "Nothing is calling just yet. As you gather memories and stories, the things that keep coming back will appear here on their own.";

        // six months before a letter can be opened
        public const int LetterReadyDays = 180;
        public const int RestDays = 30;

        public static string Summarize(ThreadFacts s, IReadOnlyList<int> years)
            => Summarize(s.Thread.State, s.Thread.Origin, s.Mentions, years);

        /// <summary>
        /// The years list must be ascending, which Card ensures. For example, four mentions in
        /// [2015, 2019, 2023] while calling yield "You've returned to this idea 4 times over 9
        /// years. Returning since 2015." Two mentions within a single year yield "It has come up
        /// twice."
        /// </summary>
        public static string Summarize(string state, string? origin, int mentions, IReadOnlyList<int> years)
        {
            if (state == "beyond-reach") return "You can't quite explain it yet.";
            if (mentions == 0) return origin == "person" ? "You put it on your horizon." : "Pelnevik only just noticed it.";
            var n = mentions switch { 1 => "once", 2 => "twice", _ => $"{mentions} times" };
            if (years.Count >= 2)
                return state == "calling"
                    ? $"You've returned to this idea {n} over {years[^1] - years[0] + 1} years. Returning since {years[0]}."
                    : $"You've returned to this idea {n} over {years[^1] - years[0] + 1} years.";
            if (mentions < 3) return $"It has come up {n}.";
            return $"It has appeared {n}.";
        }

        /// <summary>
        /// Mentions matter only when no other count is positive. For example, (2, 1, 0, 0, 5) gives
        /// "This thread appears connected to 2 active threads, 1 lesson."
        /// </summary>
        public static string Evidence(int activeThreads, int lessons, int people, int unfinished, int mentions)
        {
            string N(int n, string one, string many) => $"{n} {(n == 1 ? one : many)}";
            var parts = new List<string>();
            if (activeThreads > 0) parts.Add(N(activeThreads, "active thread", "active threads"));
            if (lessons > 0) parts.Add(N(lessons, "lesson", "lessons"));
            if (people > 0) parts.Add(N(people, "person", "people"));
            if (unfinished > 0) parts.Add(N(unfinished, "unfinished story", "unfinished stories"));
            if (parts.Count == 0) return mentions > 0
                ? $"It is named in {N(mentions, "thing", "things")} you wrote. Nothing else is tied to it yet."
                : "Nothing is tied to it yet. It is only visible.";
            return "This thread appears connected to " + string.Join(", ", parts) + ".";
        }

        public static string? LastActive(ThreadRow t, DateTimeOffset now)
        {
            // Last worked time is preferred over pull time. With neither set, no label is shown.
            var then = t.LastWorkedAt ?? t.PulledAt;
            if (then is null) return null;
            // Both divisions truncate. 400 days gives one year, so "a year ago". 300 days gives 9
            // months. 50 days gives one month, which reads as recently.
            var years = (int)((now - then.Value).TotalDays / 365.25);
            if (years >= 2) return $"Last active {years} years ago";
            if (years == 1) return "Last active a year ago";
            var months = (int)((now - then.Value).TotalDays / 30.4);
            return months < 2 ? "Last active recently" : $"Last active {months} months ago";
        }

        /// <summary>
        /// Futures are checked in table order, and at most the first three that qualify are
        /// returned, each with up to four evidence names.
        /// </summary>
        private static IReadOnlyList<PossibleFuture> Possibilities(IReadOnlyList<ThreadFacts> summaries)
        {
            var named = summaries.Where(s => s.Thread.Acknowledged).Select(s => s.Thread.Name).ToList();
            var exists = summaries.Select(s => s.Thread.Name.ToLowerInvariant()).ToHashSet();
            var found = new List<PossibleFuture>();
            foreach (var (name, roots) in Futures)
            {
                if (exists.Contains(name.ToLowerInvariant())) continue;
                var evidence = named.Where(n => roots.Any(r => n.Contains(r, StringComparison.OrdinalIgnoreCase))).Distinct().Take(4).ToList();
                if (evidence.Count >= 3) found.Add(new PossibleFuture(evidence, name));
            }
            return found.Take(3).ToList();
        }
    }
}
