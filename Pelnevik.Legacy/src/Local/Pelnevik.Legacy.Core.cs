/*
 * Keeps one client's working state in a SQLite file: the latest journey, care and life snapshots,
 * JSON blobs held as settings, each added source's indexed files with their photo readings,
 * choices, captions and recordings, Outlook correspondents and calendar entries, suggestions, and
 * an outbox of changes waiting to go. The constructor must run first: it creates the folder, opens
 * the one connection, drops an unversioned look table, creates any missing tables and adds columns
 * older files lack. Every public method then works through Command or Exec on that connection,
 * with most times written as round-trip ISO text. A rescan replaces a source's rows, and
 * ForgetUnread then prunes looks, choices and captions whose path no longer has an item. Queued
 * changes leave through Waiting and are then marked Sent or Refused.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Pelnevik.Legacy.Contracts;
using Pelnevik.Legacy.Sorting;
using Pelnevik.Legacy.Sources;
using Microsoft.Data.Sqlite;
using ContractsCare = Pelnevik.Legacy.Contracts.LegacyCare;
using ContractsCharts = Pelnevik.Legacy.Contracts.LegacyCharts;
using DomainLifeRows = Pelnevik.Domain.LifeRows;
using ContractsLanternLog = Pelnevik.Legacy.Contracts.LegacyLanternLog;
using ContractsSettings = Pelnevik.Legacy.Contracts.LegacySettings;
using ContractsShared = Pelnevik.Legacy.Contracts.LegacyShared;
using LegacyNewRecord = Pelnevik.Legacy.Contracts.LegacyNewRecord;

namespace Pelnevik.Legacy.Local;

/// <summary>The place's own store — SQLite at a path, owned by the client.</summary>
public sealed class LocalStore : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, and every JSON blob
    /// stored here is written and read with these same options.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The one connection every command is created on; it stays open from the constructor until
    /// Dispose.
    /// </summary>
    readonly SqliteConnection _db;

    /// <summary>
    /// path names the database file; its folder also anchors the three sibling folder paths exposed
    /// below.
    /// </summary>
    public LocalStore(string path)
    {
        // The folder is created first because SQLite creates a missing database file but not
        // missing directories.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Recordings, Books and Linked are only computed here as paths beside the database file;
        // nothing in this class creates those folders.
        RecordingsFolder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, "Recordings");
        BooksFolder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, "Books");
        LinkedFolder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, "Linked");
        // With pooling off, disposing the connection really closes the file instead of parking it
        // in a pool, so the file is released when Dispose runs.
        _db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        _db.Open();
        // A look cached before looks carried a version is dropped whole —
        // everything it holds is recomputable from the photo, so nothing is lost but the time.
        using (var version = Command("SELECT COUNT(*) FROM pragma_table_info('look') WHERE name = 'version'"))
        using (var table = Command("SELECT COUNT(*) FROM pragma_table_info('look')"))
            if (Convert.ToInt64(table.ExecuteScalar()) > 0 && Convert.ToInt64(version.ExecuteScalar()) == 0)
                Exec("DROP TABLE look");
        // This runs after the drop check, so a dropped look table is recreated here with its
        // version column. WAL journaling lets reads go on while a write is in progress. Every
        // CREATE uses IF NOT EXISTS, so running the script on each open leaves existing tables and
        // rows untouched, and each CHECK (id = 1) table holds at most one row, the latest
        // snapshot.
        Exec(@"
PRAGMA journal_mode = WAL;
CREATE TABLE IF NOT EXISTS setting (key TEXT PRIMARY KEY, value TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS journey (id INTEGER PRIMARY KEY CHECK (id = 1), json TEXT NOT NULL, fetched_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS care (id INTEGER PRIMARY KEY CHECK (id = 1), json TEXT NOT NULL, fetched_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS life (id INTEGER PRIMARY KEY CHECK (id = 1), json TEXT NOT NULL, lanterns TEXT NOT NULL, fetched_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS source (id TEXT PRIMARY KEY, kind TEXT NOT NULL, name TEXT NOT NULL, path TEXT NOT NULL,
    added_at TEXT NOT NULL, scanned_at TEXT NULL, files INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS item (path TEXT PRIMARY KEY, source_id TEXT NOT NULL, kind TEXT NOT NULL, name TEXT NOT NULL,
    folder TEXT NOT NULL, size INTEGER NOT NULL, modified TEXT NOT NULL, taken TEXT NULL, lat REAL NULL, lon REAL NULL,
    authors TEXT NOT NULL, title TEXT NULL, caption TEXT NULL, people TEXT NULL);
CREATE INDEX IF NOT EXISTS ix_item_source ON item (source_id);
CREATE TABLE IF NOT EXISTS suggestion (id TEXT PRIMARY KEY, key TEXT NOT NULL UNIQUE, kind TEXT NOT NULL, title TEXT NOT NULL,
    evidence TEXT NOT NULL, payload TEXT NOT NULL, status TEXT NOT NULL, created_at TEXT NOT NULL, decided_at TEXT NULL);
CREATE TABLE IF NOT EXISTS outbox (id INTEGER PRIMARY KEY AUTOINCREMENT, expedition_id TEXT NOT NULL, body TEXT NOT NULL,
    created_at TEXT NOT NULL, sent_at TEXT NULL, problem TEXT NULL);
CREATE TABLE IF NOT EXISTS look (path TEXT PRIMARY KEY, size INTEGER NOT NULL, modified TEXT NOT NULL, quick TEXT NOT NULL,
    shape INTEGER NOT NULL, sharp REAL NOT NULL, bright REAL NOT NULL, colour REAL NOT NULL, contrast REAL NOT NULL, width INTEGER NOT NULL,
    height INTEGER NOT NULL, version INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS choice (path TEXT PRIMARY KEY, state TEXT NOT NULL, at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS caption (path TEXT PRIMARY KEY, text TEXT NOT NULL, origin TEXT NOT NULL, at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS recording (id TEXT PRIMARY KEY, path TEXT NOT NULL, file TEXT NOT NULL, seconds REAL NOT NULL,
    words TEXT NULL, at TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS ix_recording_path ON recording (path);
CREATE TABLE IF NOT EXISTS thread_file (thread TEXT NOT NULL, path TEXT NOT NULL, at TEXT NOT NULL, PRIMARY KEY (thread, path));
CREATE TABLE IF NOT EXISTS correspondent (source_id TEXT NOT NULL, address TEXT NOT NULL, name TEXT NOT NULL, wrote_to_you INTEGER NOT NULL,
    you_wrote INTEGER NOT NULL, first TEXT NOT NULL, last TEXT NOT NULL, PRIMARY KEY (source_id, address));
CREATE TABLE IF NOT EXISTS calendar_days (source_id TEXT NOT NULL, id TEXT NOT NULL, subject TEXT NOT NULL, start TEXT NOT NULL,
    end_at TEXT NOT NULL, all_day INTEGER NOT NULL, location TEXT NULL, PRIMARY KEY (source_id, id));");
        // An item table made without these columns is not changed by CREATE TABLE IF NOT EXISTS,
        // so each column is looked up in the table's column list and added when absent; being
        // nullable, existing rows read back as NULL.
        foreach (var column in new[] { "caption", "people" })
        {
            // Column names cannot be bound as parameters in ALTER TABLE, so the name is
            // concatenated; it only ever comes from the two-entry array above.
            using var check = Command("SELECT COUNT(*) FROM pragma_table_info('item') WHERE name = $c", ("$c", column));
            if (Convert.ToInt64(check.ExecuteScalar()) == 0) Exec("ALTER TABLE item ADD COLUMN " + column + " TEXT NULL");
        }
        // The same check for the outbox: change_id and change are both nullable, so rows made
        // without them read NULL; Waiting fills a missing change_id and treats a NULL change as a
        // plain record.
        using (var check = Command("SELECT COUNT(*) FROM pragma_table_info('outbox') WHERE name = 'change_id'"))
            if (Convert.ToInt64(check.ExecuteScalar()) == 0) Exec("ALTER TABLE outbox ADD COLUMN change_id TEXT NULL");
        using (var check = Command("SELECT COUNT(*) FROM pragma_table_info('outbox') WHERE name = 'change'"))
            if (Convert.ToInt64(check.ExecuteScalar()) == 0) Exec("ALTER TABLE outbox ADD COLUMN change TEXT NULL");
    }

    /// <summary>
    /// A store at &lt;folder&gt;/place.db yields &lt;folder&gt;/Recordings, &lt;folder&gt;/Books
    /// and &lt;folder&gt;/Linked, because the constructor resolves the full path before taking its
    /// directory.
    /// </summary>
    public string RecordingsFolder { get; }
    public string BooksFolder { get; }
    public string LinkedFolder { get; }

    public void Dispose() => _db.Dispose();

    /// <summary>
    /// Runs a statement whose result is not needed; the command is disposed as soon as it has run.
    /// </summary>
    void Exec(string sql, params (string, object?)[] args)
    {
        using var cmd = Command(sql, args);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Builds a command on the shared connection and binds each (name, value) pair, turning null
    /// into DBNull so it is stored as SQL NULL. The caller owns the returned command and must
    /// dispose it.
    /// </summary>
    SqliteCommand Command(string sql, params (string, object?)[] args)
    {
        var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    /// <summary>
    /// The "O" round-trip format keeps the offset and seven fractional digits, so Parse restores
    /// the exact value; for UtcNow values every string shares the +00:00 offset, so ORDER BY on the
    /// text follows time order.
    /// </summary>
    static string Iso(DateTimeOffset at) => at.ToString("O");
    /// <summary>
    /// For a DateTime, "O" writes Z, an offset or nothing according to its Kind, and the
    /// DateTime.Parse calls in Looks and Items read that text back.
    /// </summary>
    static string Iso(DateTime at) => at.ToString("O");

    // ── Settings ──

    public string? Setting(string key)
    {
        // ExecuteScalar yields null when no row matches, so a missing key reads as null.
        using var cmd = Command("SELECT value FROM setting WHERE key = $k", ("$k", key));
        return cmd.ExecuteScalar() as string;
    }

    public void SetSetting(string key, string? value)
    {
        // A null value removes the key instead of storing an empty string, so Setting returns null
        // for it afterwards; otherwise the upsert overwrites the value under the same key.
        if (value is null) Exec("DELETE FROM setting WHERE key = $k", ("$k", key));
        else Exec("INSERT INTO setting (key, value) VALUES ($k, $v) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
            ("$k", key), ("$v", value));
    }

    // ── What the Place has shown ──

    public void SaveJourney(LegacyJourney journey) => Exec(
        "INSERT INTO journey (id, json, fetched_at) VALUES (1, $j, $at) ON CONFLICT(id) DO UPDATE SET json = excluded.json, fetched_at = excluded.fetched_at",
        ("$j", JsonSerializer.Serialize(journey, Json)), ("$at", Iso(DateTimeOffset.UtcNow)));

    /// <summary>A change the book made for itself — saved without moving the date the journey was fetched.</summary>
    public void SaveChangedJourney(LegacyJourney journey) => Exec(
        "UPDATE journey SET json = $j WHERE id = 1",
        ("$j", JsonSerializer.Serialize(journey, Json)));

    /// <summary>
    /// Returns null both when no journey has been saved and when the stored JSON deserializes to
    /// null; SyncedAt is the fetched_at of the last SaveJourney, which SaveChangedJourney leaves
    /// alone.
    /// </summary>
    public (LegacyJourney Journey, DateTimeOffset SyncedAt)? LoadJourney()
    {
        using var cmd = Command("SELECT json, fetched_at FROM journey WHERE id = 1");
        using var reader = cmd.ExecuteReader();
        if (!reader.Read()) return null;
        var journey = JsonSerializer.Deserialize<LegacyJourney>(reader.GetString(0), Json);
        return journey is null ? null : (journey, DateTimeOffset.Parse(reader.GetString(1)));
    }

    /// <summary>
    /// The same single-row upsert as the journey: id is always 1, so a save replaces the previous
    /// care snapshot and stamps fetched_at with now.
    /// </summary>
    public void SaveCare(ContractsCare care) => Exec(
        "INSERT INTO care (id, json, fetched_at) VALUES (1, $j, $at) ON CONFLICT(id) DO UPDATE SET json = excluded.json, fetched_at = excluded.fetched_at",
        ("$j", JsonSerializer.Serialize(care, Json)), ("$at", Iso(DateTimeOffset.UtcNow)));

    /// <summary>
    /// Mirrors LoadJourney: null when no row exists or the JSON is null, otherwise the snapshot
    /// with its fetch time.
    /// </summary>
    public (ContractsCare Care, DateTimeOffset FetchedAt)? LoadCare()
    {
        using var cmd = Command("SELECT json, fetched_at FROM care WHERE id = 1");
        using var reader = cmd.ExecuteReader();
        if (!reader.Read()) return null;
        var care = JsonSerializer.Deserialize<ContractsCare>(reader.GetString(0), Json);
        return care is null ? null : (care, DateTimeOffset.Parse(reader.GetString(1)));
    }

    /// <summary>
    /// Life rows and lanterns are serialized into separate columns of the one row and replaced
    /// together, along with the fetch time.
    /// </summary>
    public void SaveLife(DomainLifeRows rows, IReadOnlyList<Pelnevik.Legacy.Contracts.LegacyLanterns> lanterns) => Exec(
        "INSERT INTO life (id, json, lanterns, fetched_at) VALUES (1, $j, $l, $at) ON CONFLICT(id) DO UPDATE SET json = excluded.json, lanterns = excluded.lanterns, fetched_at = excluded.fetched_at",
        ("$j", JsonSerializer.Serialize(rows, Json)), ("$l", JsonSerializer.Serialize(lanterns, Json)), ("$at", Iso(DateTimeOffset.UtcNow)));

    /// <summary>
    /// The lanterns list falls back to empty when its JSON is null; only a null rows value makes
    /// the whole result null. fetched_at is stored but not read here.
    /// </summary>
    public (DomainLifeRows Life, IReadOnlyList<Pelnevik.Legacy.Contracts.LegacyLanterns> Lanterns)? LoadLife()
    {
        using var cmd = Command("SELECT json, lanterns FROM life WHERE id = 1");
        using var reader = cmd.ExecuteReader();
        if (!reader.Read()) return null;
        var rows = JsonSerializer.Deserialize<DomainLifeRows>(reader.GetString(0), Json);
        return rows is null ? null
            : (rows, JsonSerializer.Deserialize<List<Pelnevik.Legacy.Contracts.LegacyLanterns>>(reader.GetString(1), Json) ?? []);
    }

    /// <summary>The lanterns the Place has been told, kept as a setting.</summary>
    public void SaveLanternLog(ContractsLanternLog? log) =>
        SetSetting("lantern-log", log is null ? null : JsonSerializer.Serialize(log, Json));

    /// <summary>
    /// Reads the setting SaveLanternLog wrote; a missing key yields null without the serializer
    /// being called.
    /// </summary>
    public ContractsLanternLog? LoadLanternLog()
    {
        var json = Setting("lantern-log");
        return json is null ? null : JsonSerializer.Deserialize<ContractsLanternLog>(json, Json);
    }

    /// <summary>The charts, kept as a setting.</summary>
    public void SaveCharts(ContractsCharts? charts) =>
        SetSetting("charts", charts is null ? null : JsonSerializer.Serialize(charts, Json));

    /// <summary>
    /// The same pattern as the lantern log: the setting key is the blob's only storage, and null
    /// means absent.
    /// </summary>
    public ContractsCharts? LoadCharts()
    {
        var json = Setting("charts");
        return json is null ? null : JsonSerializer.Deserialize<ContractsCharts>(json, Json);
    }

    /// <summary>
    /// Saving null deletes the shared setting outright rather than storing the JSON text null.
    /// </summary>
    public void SaveShared(ContractsShared? shared) =>
        SetSetting("shared", shared is null ? null : JsonSerializer.Serialize(shared, Json));

    public ContractsShared? LoadShared()
    {
        var json = Setting("shared");
        return json is null ? null : JsonSerializer.Deserialize<ContractsShared>(json, Json);
    }

    public void SaveSettings(ContractsSettings? settings) =>
        SetSetting("settings", settings is null ? null : JsonSerializer.Serialize(settings, Json));

    public ContractsSettings? LoadSettings()
    {
        var json = Setting("settings");
        return json is null ? null : JsonSerializer.Deserialize<ContractsSettings>(json, Json);
    }

    /// <summary>Quit this Place on this computer — what it showed and what it was waiting to say
    /// are taken off it.</summary>
    public void ForgetJourney()
    {
        // Clears the Place's state: the three snapshot rows, the four settings blobs (saving null
        // deletes a key), and unsent outbox rows. Sources, items, readings, choices, captions,
        // recordings and suggestions stay.
        Exec("DELETE FROM journey");
        Exec("DELETE FROM care");
        Exec("DELETE FROM life");
        SaveLanternLog(null);
        SaveCharts(null);
        SaveShared(null);
        SaveSettings(null);
        // Only unsent rows go; rows with sent_at set remain.
        Exec("DELETE FROM outbox WHERE sent_at IS NULL");
    }

    // ── What the book has been shown ──

    public LocalSource AddSource(string kind, string name, string path)
    {
        // Re-adding a known folder, compared by path ignoring case, returns the existing source
        // unchanged even if kind or name differ; adding C:\Photos when c:\photos is stored yields
        // the older entry.
        var existing = Sources().FirstOrDefault(s => string.Equals(s.Path, path, StringComparison.OrdinalIgnoreCase));
        if (existing is not null) return existing;
        // A new source gets a 32-hex-digit id ("N" format), no scan time and zero files until
        // ReplaceItems or ReplaceOutlook stamps it.
        var source = new LocalSource(Guid.NewGuid().ToString("N"), kind, name, path, DateTimeOffset.UtcNow, null, 0);
        Exec("INSERT INTO source (id, kind, name, path, added_at) VALUES ($id, $kind, $name, $path, $at)",
            ("$id", source.Id), ("$kind", kind), ("$name", name), ("$path", path), ("$at", Iso(source.AddedAt)));
        return source;
    }

    public IReadOnlyList<LocalSource> Sources()
    {
        // Ordered by the added_at text; because AddSource writes UtcNow in "O" format, that text
        // order is the order in which sources were added.
        using var cmd = Command("SELECT id, kind, name, path, added_at, scanned_at, files FROM source ORDER BY added_at");
        using var reader = cmd.ExecuteReader();
        var list = new List<LocalSource>();
        while (reader.Read())
            list.Add(new LocalSource(
                reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                DateTimeOffset.Parse(reader.GetString(4)),
                reader.IsDBNull(5) ? null : DateTimeOffset.Parse(reader.GetString(5)),
                reader.GetInt32(6)));
        return list;
    }

    public void RemoveSource(string id)
    {
        // Removes the source's rows from every per-source table before the source itself;
        // ForgetUnread then drops the looks, choices and captions of paths that no item now holds.
        Exec("DELETE FROM item WHERE source_id = $id", ("$id", id));
        Exec("DELETE FROM correspondent WHERE source_id = $id", ("$id", id));
        Exec("DELETE FROM calendar_days WHERE source_id = $id", ("$id", id));
        Exec("DELETE FROM source WHERE id = $id", ("$id", id));
        ForgetUnread();
    }

    /// <summary>Looks, choices and captions are kept by the file's path, which the whole store agrees is the
    /// file's identity — a folder that goes away takes its readings with it, so that a file of
    /// the same name picked up later is judged as the stranger it is.</summary>
    void ForgetUnread()
    {
        // NOT IN is matched against item.path, a non-null primary key, so a reading is kept as
        // long as any item row, from any source, has its path.
        Exec("DELETE FROM look WHERE path NOT IN (SELECT path FROM item)");
        Exec("DELETE FROM choice WHERE path NOT IN (SELECT path FROM item)");
        Exec("DELETE FROM caption WHERE path NOT IN (SELECT path FROM item)");
    }

    /// <summary>Every reading the book has already made, by the file it read — so the picking need
    /// not read a thousand files again to recount them. Only the readings this build understands.</summary>
    public IReadOnlyDictionary<string, PhotoLook> Looks()
    {
        // Filters on version 1, the value SaveLooks writes, so a row with any other version is
        // skipped instead of being misread; keys compare ignoring case.
        using var cmd = Command("SELECT path, size, modified, quick, shape, sharp, bright, colour, contrast, width, height FROM look WHERE version = $v");
        cmd.Parameters.AddWithValue("$v", 1);
        using var reader = cmd.ExecuteReader();
        var looks = new Dictionary<string, PhotoLook>(StringComparer.OrdinalIgnoreCase);
        // Shape is stored as a signed 64-bit integer and cast back to ulong, which restores the
        // same bits: a shape of ulong.MaxValue is written as -1 and reads back as ulong.MaxValue.
        while (reader.Read())
            looks[reader.GetString(0)] = new PhotoLook(reader.GetString(0), reader.GetInt64(1), DateTime.Parse(reader.GetString(2)), reader.GetString(3),
                new PictureStats((ulong)reader.GetInt64(4), reader.GetDouble(5), reader.GetDouble(6), reader.GetDouble(7), reader.GetDouble(8),
                    reader.GetInt32(9), reader.GetInt32(10)));
        return looks;
    }

    /// <summary>
    /// Writes readings in one transaction with one command whose parameters are rebound per look,
    /// so a thousand looks cost a single commit; INSERT OR REPLACE makes the latest reading of a
    /// path win.
    /// </summary>
    public void SaveLooks(IEnumerable<PhotoLook> looks)
    {
        using var tx = _db.BeginTransaction();
        using var cmd = Command(
            """
            INSERT OR REPLACE INTO look (path, size, modified, quick, shape, sharp, bright, colour, contrast, width, height, version)
            VALUES ($path, $size, $modified, $quick, $shape, $sharp, $bright, $colour, $contrast, $width, $height, $version)
            """);
        // Microsoft.Data.Sqlite requires a command's Transaction to match the connection's pending
        // transaction, so it is set before the first execute.
        cmd.Transaction = tx;
        foreach (var name in new[] { "$path", "$size", "$modified", "$quick", "$shape", "$sharp", "$bright", "$colour", "$contrast", "$width", "$height", "$version" })
            cmd.Parameters.Add(new SqliteParameter(name, null));
        foreach (var look in looks)
        {
            cmd.Parameters["$path"].Value = look.Path;
            cmd.Parameters["$size"].Value = look.Size;
            cmd.Parameters["$modified"].Value = Iso(look.Modified);
            cmd.Parameters["$quick"].Value = look.Quick;
            // In the default unchecked context the cast reinterprets the ulong's bits as a long
            // instead of range-checking them; Looks reverses it.
            cmd.Parameters["$shape"].Value = (long)look.Stats.Shape;
            cmd.Parameters["$sharp"].Value = look.Stats.Sharpness;
            cmd.Parameters["$bright"].Value = look.Stats.Brightness;
            cmd.Parameters["$colour"].Value = look.Stats.Colour;
            cmd.Parameters["$contrast"].Value = look.Stats.Contrast;
            // Version 1 must stay equal to the value Looks filters on, or saved readings would
            // never be read back.
            cmd.Parameters["$version"].Value = 1;
            cmd.Parameters["$width"].Value = look.Stats.Width;
            cmd.Parameters["$height"].Value = look.Stats.Height;
            cmd.ExecuteNonQuery();
        }
        // Without this Commit, disposing the transaction rolls every inserted row back.
        tx.Commit();
    }

    /// <summary>The state of each called file — absence is passed over.</summary>
    public IReadOnlyDictionary<string, string> Choices()
    {
        // Keys compare ignoring case, so a lookup by a path that differs only in letter case still
        // finds its state.
        using var cmd = Command("SELECT path, state FROM choice");
        using var reader = cmd.ExecuteReader();
        var choices = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read()) choices[reader.GetString(0)] = reader.GetString(1);
        return choices;
    }

    /// <summary>Every recording, as the reader kept it.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<Recording>> Recordings()
    {
        // Rows are ordered by the at text before grouping, so each path's list keeps that order;
        // the result maps each path to its recordings, and a path with none is absent.
        using var cmd = Command("SELECT id, path, file, seconds, words, at FROM recording ORDER BY at");
        using var reader = cmd.ExecuteReader();
        var all = new Dictionary<string, List<Recording>>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read())
        {
            var recording = new Recording(
                reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetDouble(3),
                reader.IsDBNull(4) ? null : reader.GetString(4), DateTimeOffset.Parse(reader.GetString(5), CultureInfo.InvariantCulture));
            // The first recording for a path creates its list; later ones are appended to it.
            if (!all.TryGetValue(recording.Path, out var list)) all[recording.Path] = list = [];
            list.Add(recording);
        }
        // Copies into a new dictionary whose values are typed as read-only lists, keeping the
        // case-insensitive comparer.
        return all.ToDictionary(x => x.Key, x => (IReadOnlyList<Recording>)x.Value, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The places a passage was seen to belong to, oldest first.</summary>
    public IReadOnlyList<ThreadFile> ThreadFiles(Guid thread)
    {
        // The Guid is matched as its default hyphenated text, the same form AddThreadFile stores.
        using var cmd = Command("SELECT path, at FROM thread_file WHERE thread = $t ORDER BY at", ("$t", thread.ToString()));
        using var reader = cmd.ExecuteReader();
        var found = new List<ThreadFile>();
        while (reader.Read()) found.Add(new(thread, reader.GetString(0), DateTimeOffset.Parse(reader.GetString(1), CultureInfo.InvariantCulture)));
        return found;
    }

    /// <summary>How many places each passage has been seen to belong to.</summary>
    public IReadOnlyDictionary<Guid, int> ThreadFileCounts()
    {
        // One row per thread with its count; thread text that does not parse as a Guid is skipped
        // instead of throwing.
        using var cmd = Command("SELECT thread, COUNT(*) FROM thread_file GROUP BY thread");
        using var reader = cmd.ExecuteReader();
        var counts = new Dictionary<Guid, int>();
        while (reader.Read()) if (Guid.TryParse(reader.GetString(0), out var thread)) counts[thread] = reader.GetInt32(1);
        return counts;
    }

    /// <summary>Keeps a place a passage belongs to. Returns whether it was new.</summary>
    public bool AddThreadFile(Guid thread, string path, DateTimeOffset at)
    {
        // The (thread, path) primary key makes a repeat insert do nothing and keeps the first at;
        // ExecuteNonQuery then reports 0 rows, so the method returns false.
        using var cmd = Command("INSERT OR IGNORE INTO thread_file (thread, path, at) VALUES ($t, $p, $at)",
            ("$t", thread.ToString()), ("$p", path), ("$at", Iso(at)));
        return cmd.ExecuteNonQuery() == 1;
    }

    /// <summary>
    /// Removing a pair that is not stored changes nothing.
    /// </summary>
    public void RemoveThreadFile(Guid thread, string path) => Exec(
        "DELETE FROM thread_file WHERE thread = $t AND path = $p", ("$t", thread.ToString()), ("$p", path));

    /// <summary>
    /// A plain INSERT: a recording whose id is already stored breaks the primary key and the call
    /// throws. Words may be null.
    /// </summary>
    public void AddRecording(Recording r) => Exec(
        "INSERT INTO recording (id, path, file, seconds, words, at) VALUES ($id, $p, $f, $s, $w, $at)",
        ("$id", r.Id), ("$p", r.Path), ("$f", r.File), ("$s", r.Seconds), ("$w", r.Words), ("$at", Iso(r.At)));

    /// <summary>
    /// Passing null clears the words to SQL NULL; an unknown id updates nothing.
    /// </summary>
    public void SetRecordingWords(string id, string? words) => Exec(
        "UPDATE recording SET words = $w WHERE id = $id", ("$w", words), ("$id", id));

    /// <summary>
    /// Only the row is deleted; the recording file named in its file column is not touched here.
    /// </summary>
    public void RemoveRecording(string id) => Exec("DELETE FROM recording WHERE id = $id", ("$id", id));

    /// <summary>The captions the reader has kept, by the file they belong to.</summary>
    public IReadOnlyDictionary<string, CaptionKept> Captions()
    {
        // Maps each path to its kept text and origin; the at column is not read.
        using var cmd = Command("SELECT path, text, origin FROM caption");
        using var reader = cmd.ExecuteReader();
        var captions = new Dictionary<string, CaptionKept>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read()) captions[reader.GetString(0)] = new CaptionKept(reader.GetString(1), reader.GetString(2));
        return captions;
    }

    /// <summary>Keeps captions — or forgets them, where a caption has been taken away.</summary>
    public void Caption(IReadOnlyDictionary<string, CaptionKept?> captions)
    {
        // All edits share one transaction, so if any entry throws, the transaction is disposed
        // without Commit and none of the edits apply.
        using var tx = _db.BeginTransaction();
        foreach (var (path, kept) in captions)
        {
            // A null value deletes the path's caption; otherwise an upsert replaces text and
            // origin and stamps at with now. Given {a: null, b: ("x", "reader")}, a's caption is
            // removed and b's is set.
            using var cmd = kept is null
                ? Command("DELETE FROM caption WHERE path = $p", ("$p", path))
                : Command("INSERT INTO caption (path, text, origin, at) VALUES ($p, $t, $o, $at) ON CONFLICT(path) DO UPDATE SET text = excluded.text, origin = excluded.origin, at = excluded.at",
                    ("$p", path), ("$t", kept.Text), ("$o", kept.Origin), ("$at", Iso(DateTimeOffset.UtcNow)));
            cmd.Transaction = tx;
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>Keeps choices — or forgets them, where a choice has been taken back.</summary>
    public void Choose(IReadOnlyDictionary<string, string?> choices)
    {
        // The same pattern as Caption: a null state deletes the choice and anything else upserts
        // it with the current time, all in one transaction.
        using var tx = _db.BeginTransaction();
        foreach (var (path, state) in choices)
        {
            using var cmd = state is null
                ? Command("DELETE FROM choice WHERE path = $p", ("$p", path))
                : Command("INSERT INTO choice (path, state, at) VALUES ($p, $s, $at) ON CONFLICT(path) DO UPDATE SET state = excluded.state, at = excluded.at",
                    ("$p", path), ("$s", state), ("$at", Iso(DateTimeOffset.UtcNow)));
            cmd.Transaction = tx;
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Replaces a source's items wholesale in one transaction: delete its rows, insert the new
    /// list, stamp scanned_at and the file count, commit, then prune readings for paths that
    /// vanished.
    /// </summary>
    public void ReplaceItems(string sourceId, IReadOnlyList<IndexedFile> files)
    {
        using var tx = _db.BeginTransaction();
        // Deleting first means files gone from the folder disappear from item; a rescan with an
        // empty list leaves the source with no items.
        using (var del = Command("DELETE FROM item WHERE source_id = $id", ("$id", sourceId)))
        { del.Transaction = tx; del.ExecuteNonQuery(); }

        // INSERT OR REPLACE on the path key: a path already held by another source's row is taken
        // over by this source, and a path repeated in files keeps its last entry.
        using (var cmd = Command(
            """
            INSERT OR REPLACE INTO item (path, source_id, kind, name, folder, size, modified, taken, lat, lon, authors, title, caption, people)
            VALUES ($path, $src, $kind, $name, $folder, $size, $modified, $taken, $lat, $lon, $authors, $title, $caption, $people)
            """))
        {
            cmd.Transaction = tx;
            foreach (var name in new[] { "$path", "$src", "$kind", "$name", "$folder", "$size", "$modified", "$taken", "$lat", "$lon", "$authors", "$title", "$caption", "$people" })
                cmd.Parameters.Add(new SqliteParameter(name, null));

            foreach (var file in files)
            {
                cmd.Parameters["$path"].Value = file.Path;
                cmd.Parameters["$src"].Value = sourceId;
                cmd.Parameters["$kind"].Value = file.Kind;
                cmd.Parameters["$name"].Value = file.Name;
                cmd.Parameters["$folder"].Value = file.Folder;
                cmd.Parameters["$size"].Value = file.Size;
                cmd.Parameters["$modified"].Value = Iso(file.Modified);
                cmd.Parameters["$taken"].Value = file.Taken is { } t ? Iso(t) : (object)DBNull.Value;
                cmd.Parameters["$lat"].Value = (object?)file.Latitude ?? DBNull.Value;
                cmd.Parameters["$lon"].Value = (object?)file.Longitude ?? DBNull.Value;
                // Authors are joined with the unit separator character (0x1F); Items splits on it
                // and drops empty entries, so an empty author list comes back as an empty array.
                cmd.Parameters["$authors"].Value = string.Join('\x1F', file.Authors);
                cmd.Parameters["$title"].Value = (object?)file.Title ?? DBNull.Value;
                cmd.Parameters["$caption"].Value = (object?)file.Caption ?? DBNull.Value;
                // People is stored as NULL when it is null or empty, so Items returns null for
                // both rather than an empty array.
                cmd.Parameters["$people"].Value = file.People is { Count: > 0 } people ? string.Join('\x1F', people) : DBNull.Value;
                cmd.ExecuteNonQuery();
            }
        }

        // files is the count of the list passed in, stamped with the scan time inside the same
        // transaction.
        using (var stamp = Command("UPDATE source SET scanned_at = $at, files = $n WHERE id = $id",
            ("$at", Iso(DateTimeOffset.UtcNow)), ("$n", files.Count), ("$id", sourceId)))
        { stamp.Transaction = tx; stamp.ExecuteNonQuery(); }

        tx.Commit();
        // Runs after Commit, outside the transaction, so readings are pruned against the item
        // table as it now stands.
        ForgetUnread();
    }

    // ── The mail room ──

    /// <summary>What Outlook has been shown — the people written to and the days booked. A source
    /// rescanned replaces what was said, as the folder indexing above does; the book is what has
    /// been read, and a scan is only the asking of it again.</summary>
    public void ReplaceOutlook(string sourceId, OutlookFacts facts)
    {
        // The same wholesale replacement as ReplaceItems, for a mail source: both of its tables
        // are cleared and refilled in one transaction.
        using var tx = _db.BeginTransaction();
        // A local helper that binds each statement to the open transaction, which every command
        // run here needs.
        void That(string sql, params (string, object?)[] ps)
        {
            using var cmd = Command(sql, ps); cmd.Transaction = tx; cmd.ExecuteNonQuery();
        }
        That("DELETE FROM correspondent WHERE source_id = $id", ("$id", sourceId));
        That("DELETE FROM calendar_days WHERE source_id = $id", ("$id", sourceId));
        // (source, address) is the key, so an address repeated in People keeps its last entry.
        foreach (var p in facts.People)
            That("INSERT OR REPLACE INTO correspondent (source_id, address, name, wrote_to_you, you_wrote, first, last) VALUES ($s, $a, $n, $i, $o, $f, $l)",
                ("$s", sourceId), ("$a", p.Address), ("$n", p.Name), ("$i", p.WroteToYou), ("$o", p.YouWrote), ("$f", Iso(p.First)), ("$l", Iso(p.Last)));
        // Start and end are written in the "s" sortable format, which carries no offset, and
        // Outlook parses them back as unspecified-kind times; AllDay is stored as 1 or 0.
        foreach (var d in facts.Days)
            That("INSERT OR REPLACE INTO calendar_days (source_id, id, subject, start, end_at, all_day, location) VALUES ($s, $i, $t, $b, $e, $a, $l)",
                ("$s", sourceId), ("$i", d.Id), ("$t", d.Subject), ("$b", d.Start.ToString("s", CultureInfo.InvariantCulture)),
                ("$e", d.End.ToString("s", CultureInfo.InvariantCulture)), ("$a", d.AllDay ? 1 : 0), ("$l", d.Location));
        // For a mail source the files column holds facts.Letters, the letter count, which Outlook
        // sums back.
        That("UPDATE source SET scanned_at = $at, files = $n WHERE id = $id",
            ("$at", Iso(DateTimeOffset.UtcNow)), ("$n", facts.Letters), ("$id", sourceId));
        tx.Commit();
    }

    /// <summary>All that the Outlook sources have been asked, as the readers read it.</summary>
    public OutlookFacts Outlook()
    {
        // Every source's correspondents and days are read together without filtering by source, so
        // an address found by two sources appears twice.
        var people = new List<Correspondent>();
        using (var cmd = Command("SELECT address, name, wrote_to_you, you_wrote, first, last FROM correspondent"))
        using (var reader = cmd.ExecuteReader())
            while (reader.Read())
                people.Add(new(reader.GetString(0), reader.GetString(1), reader.GetInt32(2), reader.GetInt32(3),
                    DateTimeOffset.Parse(reader.GetString(4), CultureInfo.InvariantCulture), DateTimeOffset.Parse(reader.GetString(5), CultureInfo.InvariantCulture)));
        var days = new List<CalendarDays>();
        using (var cmd = Command("SELECT id, subject, start, end_at, all_day, location FROM calendar_days"))
        using (var reader = cmd.ExecuteReader())
            while (reader.Read())
                days.Add(new(reader.GetString(0), reader.GetString(1), DateTime.Parse(reader.GetString(2), CultureInfo.InvariantCulture),
                    DateTime.Parse(reader.GetString(3), CultureInfo.InvariantCulture), reader.GetInt32(4) == 1, reader.IsDBNull(5) ? null : reader.GetString(5)));
        // The letter total sums files over sources of the Microsoft365 kind only, and COALESCE
        // makes it 0 when there are none; sources with 120 and 30 letters give 150.
        using (var cmd = Command("SELECT COALESCE(SUM(files), 0) FROM source WHERE kind = $k", ("$k", LocalSourceKinds.Microsoft365)))
            return new(people, days, Convert.ToInt32(cmd.ExecuteScalar()));
    }

    /// <summary>Everything the book knows of the folders — the files and what they hold.</summary>
    public IReadOnlyList<IndexedFile> Items()
    {
        // The reverse of ReplaceItems: NULL columns become null, and the 0x1F-joined authors and
        // people text splits back into arrays.
        using var cmd = Command("SELECT path, source_id, kind, name, folder, size, modified, taken, lat, lon, authors, title, caption, people FROM item");
        using var reader = cmd.ExecuteReader();
        var list = new List<IndexedFile>();
        while (reader.Read())
            list.Add(new IndexedFile(
                reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetString(4),
                reader.GetInt64(5), DateTime.Parse(reader.GetString(6)),
                reader.IsDBNull(7) ? null : DateTime.Parse(reader.GetString(7)),
                reader.IsDBNull(8) ? null : reader.GetDouble(8),
                reader.IsDBNull(9) ? null : reader.GetDouble(9),
                reader.GetString(10).Split('\x1F', StringSplitOptions.RemoveEmptyEntries),
                reader.IsDBNull(11) ? null : reader.GetString(11),
                reader.IsDBNull(12) ? null : reader.GetString(12),
                reader.IsDBNull(13) ? null : reader.GetString(13).Split('\x1F', StringSplitOptions.RemoveEmptyEntries)));
        return list;
    }

    // ── The book's own suggestions ──

    /// <summary>Keeps a suggestion, once. One already made — even one already decided — is left
    /// as it was: a refusal is not offered again. Returns whether it was new.</summary>
    public bool Offer(Pelnevik.Legacy.Discovery.Suggestion s)
    {
        // The key, not the id, decides whether a suggestion is new; ExecuteScalar returns null
        // only when no row has this key.
        using var cmd = Command("SELECT status FROM suggestion WHERE key = $k", ("$k", s.Key));
        var status = cmd.ExecuteScalar() as string;
        if (status is null)
        {
            // A new suggestion starts open and is stamped with now; that created_at then orders
            // Suggestions.
            Exec("INSERT INTO suggestion (id, key, kind, title, evidence, payload, status, created_at) VALUES ($id, $k, $kind, $t, $e, $p, 'open', $at)",
                ("$id", s.Id.ToString("N")), ("$k", s.Key), ("$kind", s.Kind), ("$t", s.Title), ("$e", s.Evidence), ("$p", s.Payload), ("$at", Iso(DateTimeOffset.UtcNow)));
            return true;
        }
        if (status == "open")  // one still waiting is replaced by what is now said — its wording only; where it came from stays
            Exec("UPDATE suggestion SET title = $t, evidence = $e, payload = $p WHERE key = $k", ("$t", s.Title), ("$e", s.Evidence), ("$p", s.Payload), ("$k", s.Key));
        // A decided suggestion, with any status but open, falls through untouched, and every
        // existing key returns false.
        return false;
    }

    /// <summary>
    /// Lists the suggestions with one status, open by default, ordered by creation time and then by
    /// title for ties; any status Decide has written can be passed.
    /// </summary>
    public IReadOnlyList<Pelnevik.Legacy.Discovery.Suggestion> Suggestions(string status = "open")
    {
        using var cmd = Command("SELECT id, key, kind, title, evidence, payload, status FROM suggestion WHERE status = $s ORDER BY created_at, title", ("$s", status));
        using var reader = cmd.ExecuteReader();
        var list = new List<Pelnevik.Legacy.Discovery.Suggestion>();
        while (reader.Read())
            list.Add(new Pelnevik.Legacy.Discovery.Suggestion(Guid.Parse(reader.GetString(0)), reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetString(4), reader.GetString(5), reader.GetString(6)));
        return list;
    }

    /// <summary>
    /// Sets any status string and the decision time; Offer treats every status other than open as
    /// final. An unknown id changes nothing.
    /// </summary>
    public void Decide(Guid id, string status) =>
        Exec("UPDATE suggestion SET status = $s, decided_at = $at WHERE id = $id", ("$s", status), ("$at", Iso(DateTimeOffset.UtcNow)), ("$id", id.ToString("N")));

    // ── The Place's outbox ──

    public Guid Queue(Guid expeditionId, LegacyNewRecord record)
    {
        // Each queued record gets its own change id, which is returned to the caller; the change
        // column stays NULL, and Waiting rebuilds a record change from body.
        var changeId = Guid.NewGuid();
        Exec("INSERT INTO outbox (expedition_id, body, created_at, change_id) VALUES ($e, $b, $at, $c)",
            ("$e", expeditionId.ToString()), ("$b", JsonSerializer.Serialize(record, Json)), ("$at", Iso(DateTimeOffset.UtcNow)), ("$c", changeId.ToString()));
        return changeId;
    }

    /// <summary>
    /// A full change is kept as JSON in change; expedition_id '' and body '{}' only fill NOT NULL
    /// columns, and created_at takes the change's own At rather than now.
    /// </summary>
    public void Queue(LegacyChange change) => Exec(
        "INSERT INTO outbox (expedition_id, body, created_at, change_id, change) VALUES ('', '{}', $at, $c, $w)",
        ("$at", Iso(change.At)), ("$c", change.Id.ToString()), ("$w", JsonSerializer.Serialize(change, Json)));

    public IReadOnlyList<OutboxItem> Waiting()
    {
        // Rows with no change_id get a random value in GUID form, 8-4-4-4-12 hex with a 4 and an a
        // at the version and variant positions, written back, so Guid.Parse below succeeds and
        // every later call reads the same id for that row.
        Exec("UPDATE outbox SET change_id = lower(hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-4' || substr(hex(randomblob(2)), 2) || '-a' || substr(hex(randomblob(2)), 2) || '-' || hex(randomblob(6))) WHERE change_id IS NULL");
        // Unsent rows in insertion order, refused ones included with their problem text.
        using var cmd = Command("SELECT id, expedition_id, body, created_at, problem, change_id, change FROM outbox WHERE sent_at IS NULL ORDER BY id");
        using var reader = cmd.ExecuteReader();
        var list = new List<OutboxItem>();
        while (reader.Read())
        {
            var at = DateTimeOffset.Parse(reader.GetString(3));
            // A NULL change marks a row from Queue(expeditionId, record): a "record" change is
            // rebuilt from change_id, created_at, expedition_id and the body JSON; otherwise the
            // stored change is used as it is.
            var change = reader.IsDBNull(6)
                ? new LegacyChange(Guid.Parse(reader.GetString(5)), "record", at, Guid.Parse(reader.GetString(1)), JsonSerializer.Deserialize<LegacyNewRecord>(reader.GetString(2), Json)!, null, null, null)
                : JsonSerializer.Deserialize<LegacyChange>(reader.GetString(6), Json)!;
            list.Add(new OutboxItem(reader.GetInt64(0), change, at, reader.IsDBNull(4) ? null : reader.GetString(4)));
        }
        return list;
    }

    /// <summary>
    /// Replaces the from Guid's hyphenated text with to's wherever it appears in an unsent row's
    /// change JSON or expedition_id; sent rows are left alone, and a NULL change stays NULL.
    /// </summary>
    public void Remap(Guid from, Guid to) => Exec(
        "UPDATE outbox SET change = replace(change, $f, $t), expedition_id = replace(expedition_id, $f, $t) WHERE sent_at IS NULL", ("$f", from.ToString()), ("$t", to.ToString()));

    /// <summary>
    /// Deletes waiting changes of the given kinds that have not been refused, while refused ones
    /// stay; reading through Waiting also fills any missing change ids. With three waiting rows of
    /// one kind, one of them refused, two are deleted.
    /// </summary>
    public void Supersede(params string[] kinds)
    {
        foreach (var w in Waiting().Where(w => w.Problem is null && kinds.Contains(w.Change.Kind)))
            Exec("DELETE FROM outbox WHERE id = $id AND sent_at IS NULL", ("$id", w.Id));
    }

    /// <summary>
    /// Marks a row sent and clears any earlier refusal, so Waiting no longer returns it and
    /// ForgetJourney keeps it.
    /// </summary>
    public void Sent(long id) => Exec("UPDATE outbox SET sent_at = $at, problem = NULL WHERE id = $id", ("$at", Iso(DateTimeOffset.UtcNow)), ("$id", id));

    /// <summary>
    /// The row stays waiting with its problem text: Waiting still returns it, and Supersede passes
    /// it over until Sent clears the problem.
    /// </summary>
    public void Refused(long id, string problem) => Exec("UPDATE outbox SET problem = $p WHERE id = $id", ("$p", problem), ("$id", id));
}
