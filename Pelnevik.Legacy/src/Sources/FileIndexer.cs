using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Pelnevik.Legacy.Sources;

/// <summary>
/// A file found in the folders the person chose to keep — their Documents,
/// Pictures, Desktop and the like.
///
/// The content index reads what is INSIDE a file; this reads what it IS and
/// where it is kept, so the file itself can be asked for later.
/// </summary>
public sealed record IndexedFile(
    string   Path,       // where it is — the full path
    string   SourceId,
    string   Kind,       // as FileFacts.KindOf named it
    string   Name,
    string   Folder,     // the folder it was filed under
    long     Size,
    DateTime Modified,
    DateTime? Taken,
    double?  Latitude,
    double?  Longitude,
    IReadOnlyList<string> Authors,
    string?  Title,
    string?  Caption = null,
    IReadOnlyList<string>? People = null);

/// <param name="Files">Found so far.</param>
/// <param name="Read">Opened and measured (and read, for a document).</param>
/// <param name="Current">The file being read, or null when it is done.</param>
public sealed record IndexProgress(int Files, int Read, string? Current);

public static class FileIndexer
{
    public const int MaxFiles = 20000;

    /// <summary>
    /// Walks one folder for files worth keeping.
    ///
    /// `IgnoreInaccessible` matters: a Documents folder is full of them
    /// (OneDrive placeholders, locked files), and a thrown exception must not
    /// end the walk.
    /// </summary>
    public static IReadOnlyList<IndexedFile> Index(
        string sourceId, string root, IProgress<IndexProgress>? progress, CancellationToken ct)
    {
        var files = new List<IndexedFile>();
        // A missing root gives an empty list rather than an exception from the enumerator.
        if (!Directory.Exists(root)) return files;

        int seen = 0;
        foreach (var path in Directory.EnumerateFiles(root, "*", Walk))
        {
            ct.ThrowIfCancellationRequested();

            var kind = FileFacts.KindOf(path);
            if (kind == null) continue;
            // The cap is checked only after KindOf accepts the path, so unwanted files never end
            // the walk; once MaxFiles entries are kept, no further file is opened.
            if (files.Count >= MaxFiles) break;

            seen++;
            // Reports every 25th accepted file to keep progress traffic low. Read lags seen by the
            // current file and by any file Read returned null for.
            if (seen % 25 == 0) progress?.Report(new IndexProgress(seen, files.Count, path));

            var file = Read(sourceId, path, kind);
            if (file != null) files.Add(file);
        }

        // Always sent, even on an empty or missing-file walk, with Current null to say the walk is
        // done.
        progress?.Report(new IndexProgress(seen, files.Count, null));
        return files;
    }

    /// <summary>
    /// One file's facts. Best effort: a file that goes missing or is locked
    /// mid-run gives null rather than ending the walk.
    /// </summary>
    public static IndexedFile? Read(string sourceId, string path, string kind)
    {
        try
        {
            var info = new FileInfo(path);
            var folder = info.Directory?.Name ?? "";

            PhotoFacts?    photo = null;
            DocumentFacts? text = null;

            // Lower-cased so ".JPG" and ".jpg" match the same extension set.
            var extension = info.Extension.ToLowerInvariant();
            if (FileFacts.PhotoExtensions.Contains(extension))
                using (var s = info.OpenRead()) photo = FileFacts.ReadPhoto(s);
            else if (FileFacts.OfficeExtensions.Contains(extension))
                using (var s = info.OpenRead()) text = FileFacts.ReadOffice(s);

            // Photo artist first, then document creator, then last editor; blanks are dropped and
            // names that differ only by case or surrounding space count once.
            var authors = new[] { photo?.Artist, text?.Creator, text?.LastModifiedBy }
                .Where(a => !string.IsNullOrWhiteSpace(a))
                .Select(a => a!.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Taken prefers the photo's capture time over a document's creation time; a file that
            // is neither photo nor office document leaves Taken, Title and the rest null.
            return new IndexedFile(
                Path:      info.FullName,
                SourceId:  sourceId,
                Kind:      kind,
                Name:      info.Name,
                Folder:    folder,
                Size:      info.Length,
                Modified:  info.LastWriteTime,
                Taken:     photo?.Taken ?? text?.Created,
                Latitude:  photo?.Latitude,
                Longitude: photo?.Longitude,
                Authors:   authors,
                Title:     photo?.Title ?? text?.Title,
                Caption:   photo?.Caption,
                People:    photo?.People);
        }
        catch (IOException)           { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    // A Documents folder grows symlinks and junction points back into
    // itself; following them loops, and hidden/system files are the
    // OS's, not the person's.
    private static readonly EnumerationOptions Walk = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible    = true,
        AttributesToSkip      = FileAttributes.Hidden
                              | FileAttributes.System
                              | FileAttributes.ReparsePoint,
        MatchType             = MatchType.Simple
    };
}
