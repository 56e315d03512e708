/*
 * Reads pasted share links and holds the user-facing text for linking files that stay in the
 * user's own cloud storage. Read checks that a link is https, matches its host to a provider in
 * All, and returns either a direct fetch address or the link paired with a problem sentence such
 * as Folder or NotYet. LinkProblem runs Read again. It accepts the link only when the caller's
 * provider key, SHA-256 fingerprint and byte length agree with it. The other helpers turn counts,
 * dates and content types into display sentences, and decide whether two records are the same
 * file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Pelnevik.Domain;

// Files that stay where they are.
//
// A file is linked by its share link. The link is read the way anyone who has it
// would read it, so only files shared with anyone who has the link can be linked.

public static class FileSources
{
    /// <summary>
    /// Provider keys. Of and LinkProblem compare them ordinally, so a stored key must match these
    /// strings exactly, case included.
    /// </summary>
    public const string Microsoft365 = "microsoft365";
    public const string GoogleDrive = "google-drive";
    public const string Dropbox = "dropbox";
    public const string Box = "box";
    public const string SharePoint = "sharepoint";

    /// <summary>
    /// Line treats any non-null status other than Available as a source that no longer answers, not
    /// only Unavailable.
    /// </summary>
    public const string Available = "available";
    public const string Unavailable = "unavailable";

    // The providers, in the order they are shown. Each provider that can be linked
    // carries the steps that give a file public read access.
    public static readonly IReadOnlyList<FileProvider> All = new[]
    {
        new FileProvider(FileSources.Microsoft365, "Microsoft 365", true,
            new[]
            {
                "Open the file in OneDrive.",
                "Select Share.",
                "Generate a link: in the link's settings, choose Anyone with the link.",
                "Enable public read access: Can view, not Can edit.",
                "Select Copy link.",
                "Return to Legacy and paste the link here.",
            }),
        new FileProvider(FileSources.GoogleDrive, "Google Drive", true,
            new[]
            {
                "Open the file in Google Drive and select Share.",
                "Under General access, change Restricted to Anyone with the link.",
                "Set the role to Viewer.",
                "Select Copy link, then Done to save.",
                "Return to Legacy and paste the link here.",
            }),
        new FileProvider(FileSources.Dropbox, "Dropbox", true,
            new[]
            {
                "In Dropbox, select Share on the file, then Create link (or Copy link).",
                "Allow viewing: the link's settings should say anyone with this link can view.",
                "Verify public access: the link should open the file without signing in.",
                "Return to Legacy and paste the link here.",
            }),
        // Box and SharePoint are recognized, but their files cannot be linked yet.
        new FileProvider(FileSources.Box, "Box", false, Array.Empty<string>()),
        new FileProvider(FileSources.SharePoint, "SharePoint", false, Array.Empty<string>()),
    };

    public static readonly IReadOnlyList<string> Education = new[]
    {
        "This file is not publicly accessible.",
        "Pelnevik requires public read access to create preservation copies, discover relationships, and make artifacts available to Pelnevik services.",
        "The file remains under your control.",
        "Please update sharing permissions and try again.",
    };

    public const string PanelName = "Your Files";
    public const string Heading = "File Sources";
    public const string Lead = "Link photos, letters and documents you keep in your own Microsoft 365, Google Drive or Dropbox. The file stays yours, where it is; Pelnevik links to it and keeps a preservation copy. Nothing is uploaded from this PC to pelnevik.example.";
    public const string Requirement = "Public read access is required before a file can be linked.";

    // Why the sentence above is true, under it.
    public const string RequirementWhy = "Pelnevik's services read an artifact without your account, so the file must open for anyone who has its link. Legacy checks this before the artifact is made, every time.";

    public const string AddSource = "Add Source";
    public const string Coming = "Coming";
    public const string LinkAFile = "Link a file";
    public const string PasteHere = "Paste the file's share link";
    public const string ForThread = "Which thread is it part of?";
    public const string Check = "Check the link";
    public const string Checking = "Checking the link, as a stranger would, without your account...";
    public const string Verified = "Public Read Access Verified";
    public const string CanLink = "Artifact can be linked.";

    public const string AddArtifact = "Add Artifact";
    public const string NotAvailable = "Public Read Access Not Available";
    public const string CannotLink = "Artifact cannot be linked until sharing permissions are updated.";

    public const string NotRecognized = "That link is not to a file in Microsoft 365, Google Drive or Dropbox.";
    public const string NotALink = "Paste the link that starts with https://.";
    public const string Folder = "That link is to a folder. Link one file at a time.";
    public const string AsksSignIn = "The link asks for a sign-in, so it is shared only with people who have an account.";
    public const string NoFileThere = "No file answers at that link. It may have been moved, deleted or shared only with named people.";
    public const string APage = "The link opens a page, not the file: usually a sign-in or a request for access.";
    public const string NotSecure = "The link leads somewhere that is not secure (https).";
    public const string RoundAndRound = "The link sends a reader round and round instead of to the file.";
    public const string Empty = "The file at that link is empty.";
    public const string TooLarge = "That file is larger than 2 GB, the most Pelnevik keeps one preservation copy of.";

    public const string Unreachable = "The link could not be reached just now. Check that this PC is online, and try again in a moment.";
    public const string NoThread = "Choose the thread it is part of first.";
    public const string Linked = "Linked. The file stays where it is, and Pelnevik keeps a preservation copy.";

    public const string LinkedWaiting = "Linked. The file stays where it is. Pelnevik's archive is not set up yet, so its preservation copy waits.";
    public const string AlreadyLinked = "That file is already linked in your Journey. It is in this thread now too.";
    public const string CheckAgain = "Check them again";
    public const string CheckingAgain = "Looking at each link again, as a stranger would...";

    public const string MakeCopies = "Make preservation copies";
    public const string SiteNoUploads = "pelnevik.example does not take uploads. Photos, letters, documents, recordings and videos are linked in Pelnevik Legacy, from your own Microsoft 365, Google Drive or Dropbox, and the file stays yours, where it is.";

    public const string OpenSource = "Open it";
    public const string SourceGone = "Its source no longer answers. The file may have been moved, deleted or made private.";
    public const string Kept = "Pelnevik keeps its preservation copy.";
    public const string NotKept = "Pelnevik has no preservation copy of it yet.";

    /// <summary>
    /// This is 2^31 bytes. LinkProblem accepts a length equal to it and rejects one byte more. It
    /// also rejects zero or negative lengths.
    /// </summary>
    public const long MostBytes = 2147483648; // 2 GB, the most one preservation copy may be.

    public const string NotChecked = "Check the link first: its public read access has to be verified before the artifact is made.";
    public const string NotLinkedHere = "That is not a linked artifact in your Journey any more.";
    public const string LookedAgain = "Looked at again.";
    public const string CopyKept = "Its preservation copy is kept.";
    public const string AskedForCopy = "Pelnevik was asked again where to keep its preservation copy.";

    /// <summary>
    /// Gives null for an unknown key or a differently cased one, so callers either handle null or
    /// pass a key known to be in All.
    /// </summary>
    public static FileProvider? Of(string key) => All.FirstOrDefault(p => p.Key == key);

    public static string NameOf(string key) => Of(key)?.Name ?? "Your files";

    public static string HowTo(FileProvider p) => "How to give it public read access in " + p.Name;

    public static string NotYet(FileProvider p) => $"Files in {p.Name} cannot be linked yet. {p.Name} is coming.";

    public static string LinkedCount(int n) => n switch
    {
        0 => "No linked artifacts yet",
        1 => "1 linked artifact",
        _ => $"{n} linked artifacts",
    };

    /// <summary>
    /// Arms are tried top to bottom, so with nothing linked the result is "Ready to link" whatever
    /// unavailable is. For example, (1,0) gives "Its link answers", (3,0) "Every link answers",
    /// (3,1) "1 link no longer answers" and (3,2) "2 links no longer answer".
    /// </summary>
    public static string Status(int linked, int unavailable) => (linked, unavailable) switch
    {
        (0, _) => "Ready to link",
        (_, 0) => linked == 1 ? "Its link answers" : "Every link answers",
        (_, 1) => "1 link no longer answers",
        _      => $"{unavailable} links no longer answer",
    };

    /// <summary>
    /// The time is converted to local time before formatting, so the day shown can differ from the
    /// stored UTC day.
    /// </summary>
    public static string LastVerified(DateTimeOffset? at) =>
        at is { } a ? $"Last verified {a.ToLocalTime():MMMM d, yyyy}" : "Not verified yet";

    public static string CheckedAgain(int answered, int unanswered)
    {
        // Any unanswered link switches to the mixed sentence. For example, (2,1) gives "2 links
        // answer; 1 no longer answers." followed by the copies note.
        if (unanswered != 0)
            return $"{answered} {(answered == 1 ? "link answers" : "links answer")}; {unanswered} no longer {(unanswered == 1 ? "answers" : "answer")}. Pelnevik keeps the preservation copies.";
        return answered == 1 ? "Its link answers." : $"All {answered} links answer.";
    }

    public static string Waiting(int n) => n == 1
        ? "1 linked artifact waits for its preservation copy."
        : $"{n} linked artifacts wait for their preservation copies.";

    // One line under a linked artifact: where it is linked from, whether it still
    // answers, and whether its preservation copy is kept.
    public static string Line(string provider, string? status, DateTimeOffset? verified, bool preserved)
    {
        var parts = new List<string> { "Linked from " + NameOf(provider) };
        // A gone status wins over the verified date. The date is added only when the status is
        // null or Available and a date exists, giving for example "Linked from Dropbox · verified
        // … · preservation copy kept".
        if (status is not null && status != Available) parts.Add("its source no longer answers");
        else if (verified is { } v) parts.Add($"verified {v.ToLocalTime():MMMM d, yyyy}");
        parts.Add(preserved ? "preservation copy kept" : "preservation copy waiting");
        return string.Join(" · ", parts);
    }

    // Reads a pasted share link: which provider it is from, and the address that
    // fetches the file itself. A link that names a folder, or a provider that
    // cannot be linked yet, comes back with its problem. Anything else is null.
    public static FileLink? Read(string link)
    {
        // Blank, relative, malformed and plain http links all give null, which LinkProblem reports
        // as NotRecognized. Spaces around a pasted link are trimmed before parsing.
        if (string.IsNullOrWhiteSpace(link) || !Uri.TryCreate(link.Trim(), UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps)
            return null;

        // The host checks below are ordinal, so the host is lowercased first. The normalized
        // AbsoluteUri, not the raw paste, is what each FileLink keeps as its original link.
        var host = u.Host.ToLowerInvariant();
        var url = u.AbsoluteUri;

        if (host is "drive.google.com" or "docs.google.com" or "drive.usercontent.google.com")
        {
            var drive = Of(GoogleDrive)!;
            // The folder test runs before the export case, so a folder link never receives a
            // download address.
            if (u.AbsolutePath.Contains("/folders/", StringComparison.Ordinal))
                return new FileLink(drive, url, url, Folder);

            if (host == "docs.google.com" && Segment(u, "d") is { } doc && u.Segments.Length > 1)
            {
                var kind = u.Segments[1].Trim('/');
                if (kind is "document" or "spreadsheets" or "presentation")
                    return new FileLink(drive, url, $"https://docs.google.com/{kind}/d/{doc}/export?format=pdf", null);
            }

            // This covers /file/d/XYZ/view paths and ?id=XYZ queries. With neither, the link
            // cannot be read and null comes back. The id is escaped because it goes into a query
            // string.
            var id = Segment(u, "d") ?? Query(u, "id");
            if (id is null) return null;
            return new FileLink(drive, url, "https://drive.usercontent.google.com/download?id=" + Uri.EscapeDataString(id) + "&export=download&confirm=t", null);
        }

        if (host is "dropbox.com" or "www.dropbox.com" or "dl.dropboxusercontent.com" or "db.tt")
        {
            var dropbox = Of(Dropbox)!;
            // These path prefixes mark folder shares. Any other path is taken as a file and gets
            // dl=1, so ?rlkey=k&dl=0 becomes ?rlkey=k&dl=1.
            if (u.AbsolutePath.StartsWith("/scl/fo/", StringComparison.Ordinal) || u.AbsolutePath.StartsWith("/sh/", StringComparison.Ordinal))
                return new FileLink(dropbox, url, url, Folder);
            return new FileLink(dropbox, url, WithQuery(u, "dl", "1"), null);
        }

        if (host is "1drv.ms" or "onedrive.live.com")
        {
            // The share token is built from the whole normalized link. Its UTF-8 bytes are
            // Base64-encoded, the padding is stripped, '/' and '+' become '_' and '-', and "u!" is
            // prefixed. These hosts get no folder check.
            var share = "u!" + Convert.ToBase64String(Encoding.UTF8.GetBytes(url)).TrimEnd('=').Replace('/', '_').Replace('+', '-');
            return new FileLink(Of(Microsoft365)!, url, "https://api.onedrive.com/v1.0/shares/" + share + "/root/content", null);
        }

        if (host.EndsWith(".sharepoint.com", StringComparison.Ordinal))
        {
            // Only personal -my.sharepoint.com sites count as Microsoft 365. Any other SharePoint
            // site comes back with the SharePoint NotYet sentence.
            if (!host.EndsWith("-my.sharepoint.com", StringComparison.Ordinal))
            {
                var sharePoint = Of(SharePoint)!;
                return new FileLink(sharePoint, url, url, NotYet(sharePoint));
            }
            // On personal sites, "/:f:/" in the path marks a folder link.
            if (u.AbsolutePath.Contains("/:f:/", StringComparison.Ordinal))
                return new FileLink(Of(Microsoft365)!, url, url, Folder);
            return new FileLink(Of(Microsoft365)!, url, WithQuery(u, "download", "1"), null);
        }

        // Every Box host returns the link unchanged with NotYet, so it can never pass LinkProblem.
        if (host is "box.com" or "app.box.com" || host.EndsWith(".box.com", StringComparison.Ordinal))
        {
            var box = Of(Box)!;
            return new FileLink(box, url, url, NotYet(box));
        }

        return null;
    }

    /// <summary>
    /// The prefix checks are ordinal and case-sensitive, so "Image/png", null, and anything not
    /// image, audio or video all map to document.
    /// </summary>
    public static string KindOf(string? contentType) => contentType switch
    {
        null => "document",
        _ when contentType.StartsWith("image/", StringComparison.Ordinal) => "photo",
        _ when contentType.StartsWith("audio/", StringComparison.Ordinal) => "recording",
        _ when contentType.StartsWith("video/", StringComparison.Ordinal) => "video",
        _ => "document",
    };

    // A SHA-256 fingerprint: 64 hexadecimal digits.
    public static bool IsFingerprint(string? sha) => sha is { Length: 64 } && sha.All(Uri.IsHexDigit);

    // Null when the link may be made into an artifact; otherwise the sentence that says why not.
    public static string? LinkProblem(string url, string provider, string sha256, long length)
    {
        // Checks run in order and the first failure is returned. For example, a folder link
        // reports Folder before its fingerprint or length is looked at.
        if (string.IsNullOrWhiteSpace(url)) return NotALink;
        var read = Read(url);
        if (read is null) return NotRecognized;
        if (read.Problem is { } problem) return problem;
        // Read already attaches NotYet to Box and SharePoint links. This covers a provider that
        // All marks not ready without Read giving a problem.
        if (!read.Provider.Ready) return NotYet(read.Provider);
        // Three things must hold: the caller's provider key must equal the key the link maps to,
        // the hash must be 64 hex digits, and the length must be within 1..MostBytes. If any
        // fails, the supplied check results do not fit this link, and the answer is NotChecked.
        if (provider != read.Provider.Key || !IsFingerprint(sha256) || length <= 0 || length > MostBytes) return NotChecked;
        return null;
    }

    /// <summary>
    /// A valid fingerprint on A that B matches, ignoring case, is enough. Otherwise both links must
    /// be non-null and equal after trimming, compared case-sensitively. Records with no
    /// fingerprints and different links never match.
    /// </summary>
    public static bool SameFile(string? shaA, string? urlA, string? shaB, string? urlB) =>
        (IsFingerprint(shaA) && string.Equals(shaA, shaB, StringComparison.OrdinalIgnoreCase))
        || (urlA is not null && urlB is not null && string.Equals(urlA.Trim(), urlB.Trim(), StringComparison.Ordinal));

    private static string? Segment(Uri u, string before)
    {
        // Empty entries are dropped, so "/file/d/XYZ/view" splits to file, d, XYZ, view, and the
        // first exact "d" yields XYZ. A "d" at the end yields null.
        var parts = u.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var at = Array.IndexOf(parts, before);
        if (at < 0 || at + 1 >= parts.Length || parts[at + 1].Length == 0) return null;
        return parts[at + 1];
    }

    private static string? Query(Uri u, string name)
    {
        // The first pair whose raw name equals name wins, and only its value is unescaped. Pairs
        // with no '=' or an empty name are skipped.
        foreach (var pair in u.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            if (eq > 0 && pair.Substring(0, eq) == name)
                return Uri.UnescapeDataString(pair.Substring(eq + 1));
        }
        return null;
    }

    private static string WithQuery(Uri u, string name, string value)
    {
        // Every existing pair for name is removed, whether or not it has a value, and name=value
        // is appended last. The result holds exactly one such pair, and the other pairs keep their
        // order.
        var pairs = u.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Where(p => p != name && !p.StartsWith(name + "=", StringComparison.Ordinal))
            .Append(name + "=" + value);
        return new UriBuilder(u) { Query = string.Join('&', pairs) }.Uri.AbsoluteUri;
    }
}
