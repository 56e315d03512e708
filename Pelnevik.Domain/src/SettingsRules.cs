/*
 * Holds the Settings page's fixed words, field limits and option lists, with a few pure helpers
 * that turn input into either a normalized value or a message. Ticked preference keys pass through
 * On, which keeps only known keys, in the order the two preference lists give; a null set of ticks
 * gives an empty list. A handle should go through HandleOf before HandleProblem checks it, because
 * the pattern and the reserved set are both lowercase and compared case-sensitively. Shared
 * tallies a person's rows into SharedCounts, which SharedLine turns into one sentence.
 * EmailProblem and HandleProblem return a message, or null when the input will do.
 */
using System.Text.RegularExpressions;

namespace Pelnevik.Domain;

// The words and the few rules of Settings.
public static partial class SettingsRules
{
    /// <summary>
    /// Upper lengths for the profile and invite fields. None of the helpers in this class reads
    /// them.
    /// </summary>
    public const int NameMax = 120;
    public const int RegionMax = 120;
    public const int PronounsMax = 40;
    public const int BiographyMax = 4000;
    public const int EmailMax = 200;

    public const string Heading = "Settings";
    // The sections, in the order they read. An id, then its heading.
    public static readonly (string Id, string Words)[] Sections =
    [
        ("identity",    "Identity"),
        ("preferences", "Threads"),
        ("memory",      "Memory recovery"),
        ("sources",     "Sources"),
        ("privacy",     "Privacy"),
        ("sharing",     "Sharing"),
        ("public",      "Public Pelnevik"),
        ("account",     "Account"),
    ];
    public const string IdentityHeading = "Identity";
    public const string DisplayName = "Display name";
    public const string BirthYear = "Birth year";
    public const string HomeRegion = "Home region";
    public const string Pronouns = "Pronouns (optional)";
    public const string AboutYou = "A few lines about you";
    public const string RegionPlaceholder = "Eastern Kentucky";
    /// <summary>
    /// Shown beside the birth year field. Born keeps only a year after 1900 and no later than the
    /// current year, and gives null for anything else.
    /// </summary>
    public const string BirthYearSaid =
        "Your birth year helps Pelnevik notice missing years and offer what was happening around a time. " +
        "It is never shown to anyone.";
    public const string Save = "Save";
    public const string Saved = "Saved.";
    public const string PreferencesHeading = "Thread preferences";
    public const string MemoryHeading = "Memory recovery";
    /// <summary>
    /// Preference keys. The first items of ThreadPreferences and MemoryPreferences repeat these
    /// same literals instead of naming the constants, so a renamed key must change in both places
    /// or the two will no longer agree.
    /// </summary>
    public const string ShowDormant = "show-dormant";
    public const string ShowInherited = "show-inherited";
    public const string ShowEmerging = "show-emerging";
    public const string RecoveryPrompts = "recovery-prompts";
    public const string HistoricalAnchors = "historical-anchors";
    public const string AncestryReminders = "ancestry-reminders";
    // The thread preferences, and the memory preferences.
    public static readonly (string Preference, string Words)[] ThreadPreferences =
    [
        ("show-dormant",    "Show resting threads in the knot"),
        ("show-inherited",  "Show inherited threads in the knot"),
        ("show-emerging",   "Show threads forming at the edge of the knot"),
    ];
    /// <summary>
    /// Coming after ThreadPreferences, this list sets the order in which On returns the kept keys,
    /// whatever order they were ticked in.
    /// </summary>
    public static readonly (string Preference, string Words)[] MemoryPreferences =
    [
        ("recovery-prompts",    "Offer recovery prompts"),
        ("historical-anchors",  "Historical anchors: the Moon landing, Challenger, Who Shot JR?, anything that helps a memory come back"),
        ("ancestry-reminders",  "Family discovery and ancestry reminders"),
    ];

    // Of what the person ticked, the preferences that are asked for: a complete
    // set, the rest off.
    public static IReadOnlyList<string> On(IEnumerable<string> ticked) =>
        ThreadPreferences.Concat(MemoryPreferences).Select(p => p.Preference)
            .Where(k => (ticked ?? []).Contains(k)).ToList();

    public const string KnotFollows = "Saved. The knot follows at the next sync.";

    public const string SourcesHeading = "Sources";
    public const string SourcesSite =
        "Where the Adventurer gathers from: what you write and tell Pelnevik, and links. Photos, documents, recordings " +
        "and videos are linked in Pelnevik Legacy, from your own Microsoft 365, Google Drive or Dropbox. Nothing is read " +
        "from anywhere else. Email and outside research are not connected.";
    public const string SourcesPc =
        "Where the Adventurer gathers from: what you write and tell Pelnevik; on this PC the folders, mail and calendars " +
        "you add under Your Files; and the files you link there from your own Microsoft 365, Google Drive or Dropbox. " +
        "What is read on this PC stays on it; nothing from it goes to pelnevik.example.";
    public const string OpenYourPc = "Your Files";

    public const string FamilyUploads = "Family uploads";
    public const string NoUploads = "When someone you share a thread with adds a memory to it, it waits here until you keep it.";
    public const string KeepIt = "Keep it";
    public const string NotThisOne = "Not this one";
    public const string Kept = "Kept in your Pelnevik.";
    public const string NotKept = "Not kept.";
    public const string NoUpload = "That memory is not waiting any more.";

    public const string PrivacyHeading = "Privacy";
    public const string PrivacySaid =
        "Everything in Pelnevik is private until you say otherwise. Each thread, story, lesson, person and place has " +
        "its own Who can see it: Private, Family, Selected people or Public. A story follows its thread unless you " +
        "give it its own.";
    public const string EverythingPrivate = "Make everything private again";
    public const string AllPrivate = "Everything is private again.";
    // The visibility of a story that follows its thread.
    public const string WithThread = "thread";

    public const string SharingHeading = "Sharing";
    public const string SharingSaid =
        "Family sees what you mark Family. Selected people see only the things you choose for them.";
    // The two circle keys.
    public const string Family = "family";
    public const string Selected = "selected";
    /// <summary>
    /// The key and label for each circle. CircleOf folds any circle value other than selected into
    /// Family.
    /// </summary>
    public static readonly (string Key, string Words)[] Circles = [(Family, "Family"), (Selected, "Selected people")];
    public const string InviteName = "Name";
    public const string InviteEmail = "Email";
    public const string InviteCircle = "Circle";
    public const string Invite = "Invite";
    public const string InvitationSent = "Invitation sent.";
    public const string InvitationWaits = "Invitation kept. pelnevik.example emails it at the next sync.";
    public const string OwnAddress = "That is your own address.";
    public const string AlreadyInCircle = "That person is already in your circle.";
    public const string NoMember = "That person is not in your circle any more.";

    // A circle and a member, as the read page words it.
    public static string CircleOf(string circle) => circle == Selected ? Selected : Family;
    /// <summary>
    /// An accepted member shows a circle label, and any circle other than family reads Selected. A
    /// member still pending reads "invited" whatever the circle, for example "name · invited".
    /// </summary>
    public static string MemberSaid(string email, bool accepted, string circle) =>
        email + " · " + (accepted ? (circle == Family ? "Family" : "Selected") : "invited");

    public const string PublicHeading = "Public Pelnevik";
    public const string PublicSaid =
        "Optional. Your public page shows only what you have marked Public: threads, stories, lessons, places, and what has endured.";
    public const string Address = "pelnevik.example/";
    public const string OpenPublic = "Open my public Pelnevik";
    public const string ClosePublic = "Close it";

    /// <summary>
    /// HandlePattern in words: one letter or digit followed by 2 to 29 more letters, digits or
    /// dashes, so 3 to 30 in all. Keep the two in step.
    /// </summary>
    public const string HandleShape = "A handle is 3 to 30 letters, numbers or dashes, starting with a letter or number.";
    public const string HandleReserved = "That handle is part of Pelnevik itself. Choose another.";
    public const string HandleTaken = "Someone already has that handle.";
    public const string HandleFirst = "Choose a handle first: it is the address of your public Pelnevik.";
    public const string HandleChecked = "pelnevik.example checks that no one else has it at the next sync.";
    public const string PublicClosed = "Your public Pelnevik is closed.";

    public const string AccountHeading = "Account";
    public const string HowYouSignIn = "How you sign in";
    public const string TwoStepHeading = "Two-step sign-in";
    public const string TwoStepOffSaid = "After the code we email you, a code from an app on your phone as well.";
    public const string SetItUp = "Set it up";
    public const string CodeYourAppShows = "The code your app shows";
    public const string CodeFromApp = "A code from your app";
    public const string TurnItOn = "Turn it on";
    public const string TurnItOff = "Turn it off";
    public const string NewRecoveryCodes = "New recovery codes";

    public const string CodeDidNotMatch = "That code did not match.";
    public const string StartAgain = "That code did not match. Start again and use the newest code your app shows.";
    public const string TwoStepIsOff = "Two-step sign-in is off.";
    public const string KeepCodes = "Keep these somewhere safe";
    public const string KeepCodesSaid = "Each one lets you in once if your phone is not at hand. They will not be shown again.";

    public const string SigningInWith = "Signing in with";
    public const string EveryDevice = "Every device";
    public const string SignOutElsewhere = "Sign out everywhere else";
    public const string SignedOutElsewhere = "Every other device has been signed out.";

    // The words a shared bubble reads with: who added to which thread.
    public static string AddedTo(string? from, string? thread) =>
        (from ?? "Someone") + " added to " + (thread ?? "a thread");

    // The year of birth a person may hold: a real year, not in the future.
    public static int? Born(int? year, int thisYear) =>
        year is > 1900 and var y && y <= thisYear ? year : null;

    /// <summary>
    /// Each count picks singular or plural by checking for exactly 1, except People, which always
    /// reads "people". Counts (1, 0, 2, 3, 1) give "1 thread, 0 stories on their own, 2 lessons, 3
    /// people, 1 place".
    /// </summary>
    public static string SharedLine(SharedCounts c) =>
        $"Shared just now: {c.Threads} {(c.Threads == 1 ? "thread" : "threads")}, {c.Stories} {(c.Stories == 1 ? "story" : "stories")} on their own, {c.Lessons} {(c.Lessons == 1 ? "lesson" : "lessons")}, {c.People} people, {c.Places} {(c.Places == 1 ? "place" : "places")}. Your raw writing is never published by default.";

    /// <summary>
    /// Counts the rows whose visibility marks them shared. Threads leave out only the literal
    /// "private", so a thread with a null visibility is counted. Gathered stories also leave out
    /// null and "thread": a story that follows its thread is shared through it and is not counted
    /// on its own. People and places leave out null and "private".
    /// </summary>
    public static SharedCounts Shared(LifeRows rows) => new(
        rows.Threads.Count(t => t.Visibility != "private"),
        rows.Gathered.Count(g => g.Visibility is not (null or "private" or WithThread)),
        rows.LessonsOrNone.Count(l => l.Visibility != "private"),
        rows.People.Count(p => p.Visibility is not (null or "private")),
        rows.Places.Count(p => p.Visibility is not (null or "private")));
    public static string StopSharing(string name) => "Stop sharing with " + name;
    public static string Stopped(string name) => $"{name} no longer sees what you share.";

    // An email address: one line, a local part, a dot in the domain. Not a
    // verified mailbox (that is what the mail provider checks); enough to stop
    // a blank or a run-on being saved as a circle member's address.
    public static string? EmailProblem(string? email)
    {
        // Null reads as empty, and surrounding whitespace is dropped before any check, so every
        // test below sees only the trimmed text.
        var e = (email ?? "").Trim();
        // Anything shorter than 3 characters, empty included, or longer than 320 gets the "enter"
        // message rather than the "does not look like" one.
        if (e.Length is < 3 or > 320) return "Enter your email address.";
        var at = e.IndexOf('@');
        if (at < 1 || at == e.Length - 1 || e.IndexOf('.', at) < 0 || e.Any(char.IsWhiteSpace))
            return "That does not look like an email address.";
        return null;
    }

    // Public Pelnevik: the words on the page, the shape of a handle and the
    // handles held back.
    public static string OpenAt(string? handle) => "Open at pelnevik.example/" + handle + ".";
    /// <summary>
    /// A null handle concatenates as empty, leaving only the bare address prefix.
    /// </summary>
    public static string PublicOpen(string? handle) =>
        "Your public Pelnevik is at pelnevik.example/" + handle + ". Only what you have marked Public appears there.";

    /// <summary>
    /// Lowercase only, so an uppercase handle fails with HandleShape unless HandleOf has lowered it
    /// first. For example, ab is too short, a-b passes and -ab fails on its first character.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9-]{2,29}$")]
    public static partial Regex HandlePattern();
    /// <summary>
    /// Held-back handles, looked up with the default case-sensitive comparer, so every entry is
    /// lowercase to match handles after HandleOf. Some entries, such as js, are too short to pass
    /// the pattern in any case.
    /// </summary>
    public static readonly HashSet<string> Reserved = new()
    {
        // Pages of your own Pelnevik, and of all of Pelnevik.
        "knot", "horizon", "recovery", "people", "places", "timeline", "lessons", "legacy", "passed-forward",
        "worlds", "expeditions", "wind", "lanterns", "search", "settings", "shared", "charted", "explore",
        "circle", "today", "thread", "crossing", "artifact", "begin", "account", "error", "file", "healthz",
        "stripe", "api", "admin", "public", "about", "help", "privacy", "terms", "charter",
        "why-anything-costs-money", "keepers", "pelnevik", "www", "mail", "support", "login", "signin", "signup",
        "register", "css", "js", "img", "static",
    };

    /// <summary>
    /// Null becomes empty, outer whitespace goes and letters are lowered, so " My-Page " becomes
    /// "my-page", ready for HandleProblem.
    /// </summary>
    public static string HandleOf(string? handle) => (handle ?? "").Trim().ToLowerInvariant();

    // The reason a handle is not allowed, or null when it will do.
    public static string? HandleProblem(string? handle)
    {
        // The shape test runs first. A null handle fails here as an empty string, which is why the
        // reserved lookup below can assume a value.
        if (!HandlePattern().IsMatch(handle ?? ""))
            return HandleShape;
        // A well-shaped handle is refused only when it is held back. Null means it may be used.
        return Reserved.Contains(handle!) ? HandleReserved : null;
    }

    // Account. The words a person reads about how they sign in and who else is
    // signed in.
    public static string SignedInAs(string email) => "Signed in as " + email + ".";
    public static string ByCode(string email) => "With a six-digit code we email to " + email + ". There is no password.";
    /// <summary>
    /// Renders the full month name, the day without padding and the four-digit year.
    /// </summary>
    public static string TwoStepOnSince(DateTimeOffset since) => $"On since {since:MMMM d, yyyy}.";
    public static string ScanIt(string secret) => "Scan it with an authenticator app, or type this key: " + secret;
}

// The counts of what a person shares.
public sealed record SharedCounts(int Threads, int Stories, int Lessons, int People, int Places);
