using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace FendeLix.Core;

/// <summary>
/// The library: dictations, recordings and files in one SQLite file under library.
/// Each dictation row keeps the whole record as JSON beside the columns it is found by.
/// </summary>
public sealed class Library : IDisposable
{
    /// <summary>A recording or a transcribed file; File is relative to the root.</summary>
    public sealed record Item(string Id, string Kind, DateTime Created, string Title, string File, string Text, double Seconds);

    public static Library? Current { get; private set; }

    private readonly SqliteConnection _db;
    private readonly string _root;
    public string FilePath { get; }

    /// <summary>Opens the library on the disk thread; a library that will not open is logged and stays null.</summary>
    public static void Start(string root)
    {
        try { Current = new Library(root); }
        catch (Exception ex) { Journal.Log("[ERR] the library did not open: " + ex.Message); }
    }

    public Library(string root)
    {
        _root = root;
        Directory.CreateDirectory(Path.Combine(root, "library"));
        FilePath = Path.Combine(root, "library", "library.db");
        _db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = FilePath }.ToString());
        try
        {
            _db.Open();
            // SQLite's own lower() folds ASCII only; the find box must fold Cyrillic too.
            _db.CreateFunction("fold", (string? text) => text?.ToLowerInvariant());
            Run("""
                CREATE TABLE IF NOT EXISTS dictations (id TEXT PRIMARY KEY, created TEXT NOT NULL, outcome TEXT, text TEXT,
                    audio TEXT, pinned INTEGER NOT NULL DEFAULT 0, origin TEXT, record TEXT NOT NULL);
                CREATE TABLE IF NOT EXISTS items (id TEXT PRIMARY KEY, kind TEXT NOT NULL, created TEXT NOT NULL, title TEXT,
                    file TEXT, text TEXT, seconds REAL);
                CREATE TABLE IF NOT EXISTS meta (key TEXT PRIMARY KEY, value TEXT)
                """);
        }
        catch { _db.Dispose(); throw; }
    }

    public void Dispose() => _db.Dispose();

    private SqliteCommand Command(string sql, params (string Name, object? Value)[] values)
    {
        var command = _db.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in values) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    private int Run(string sql, params (string, object?)[] values)
    {
        using var command = Command(sql, values);
        return command.ExecuteNonQuery();
    }

    private static string Stamp(DateTime when) => when.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);

    /// <summary>
    /// Days a dictation's audio is kept. 0: a pasted phrase keeps none, and the sweep drops
    /// the rest at once.
    /// </summary>
    public int AudioDays
    {
        get
        {
            using var command = Command("SELECT value FROM meta WHERE key = 'audio_days'");
            return command.ExecuteScalar() is string value && int.TryParse(value, out var days) ? days : 30;
        }
        set => Run("INSERT OR REPLACE INTO meta (key, value) VALUES ('audio_days', $v)", ("$v", value.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>Writes a dictation; without replace an existing row of the same id stays.</summary>
    public bool Put(DictationRecord record, string origin, bool replace)
    {
        record.Origin = origin;
        return Run($"INSERT OR {(replace ? "REPLACE" : "IGNORE")} INTO dictations (id, created, outcome, text, audio, pinned, origin, record) " +
            "VALUES ($id, $created, $outcome, $text, $audio, $pinned, $origin, $record)",
            ("$id", record.Id), ("$created", Stamp(record.Created)), ("$outcome", record.Outcome),
            ("$text", record.Pasted), ("$audio", record.Audio), ("$pinned", record.Pinned ? 1 : 0),
            ("$origin", origin), ("$record", JsonSerializer.Serialize(record))) > 0;
    }

    public void Put(Item item) =>
        Run("INSERT OR REPLACE INTO items (id, kind, created, title, file, text, seconds) VALUES ($id, $kind, $created, $title, $file, $text, $seconds)",
            ("$id", item.Id), ("$kind", item.Kind), ("$created", Stamp(item.Created)), ("$title", item.Title),
            ("$file", item.File), ("$text", item.Text), ("$seconds", item.Seconds));

    /// <summary>Newest first; find narrows by the text, regardless of case.</summary>
    public List<DictationRecord> Dictations(string find, int limit)
    {
        using var command = Command("SELECT record, pinned, audio FROM dictations WHERE $find = '' OR instr(fold(text), fold($find)) > 0 " +
                                    "ORDER BY created DESC LIMIT $limit", ("$find", find), ("$limit", limit));
        using var reader = command.ExecuteReader();
        var list = new List<DictationRecord>();
        while (reader.Read())
        {
            var record = JsonSerializer.Deserialize<DictationRecord>(reader.GetString(0))!;
            record.Pinned = reader.GetInt64(1) != 0;
            record.Audio = reader.GetString(2);
            list.Add(record);
        }
        return list;
    }

    public List<Item> Items(string kind, int limit)
    {
        using var command = Command("SELECT id, kind, created, title, file, text, seconds FROM items WHERE kind = $kind " +
                                    "ORDER BY created DESC LIMIT $limit", ("$kind", kind), ("$limit", limit));
        using var reader = command.ExecuteReader();
        var list = new List<Item>();
        while (reader.Read())
            list.Add(new Item(reader.GetString(0), reader.GetString(1),
                DateTime.Parse(reader.GetString(2), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToLocalTime(),
                reader.GetString(3), reader.GetString(4), reader.GetString(5), reader.GetDouble(6)));
        return list;
    }

    /// <summary>Drops the audio of dictations older than AudioDays; a pinned row keeps its own.</summary>
    public int Sweep()
    {
        var cutoff = Stamp(DateTime.Now.AddDays(-AudioDays));
        var expired = new List<(string Id, string Audio)>();
        using (var command = Command("SELECT id, audio FROM dictations WHERE pinned = 0 AND audio <> '' AND created < $cutoff", ("$cutoff", cutoff)))
        using (var reader = command.ExecuteReader())
            while (reader.Read()) expired.Add((reader.GetString(0), reader.GetString(1)));
        foreach (var (id, audio) in expired)
        {
            try { File.Delete(Path.Combine(_root, audio)); } catch (IOException) { continue; }
            Run("UPDATE dictations SET audio = '' WHERE id = $id", ("$id", id));
        }
        return expired.Count;
    }

    /// <summary>
    /// Carries library\dictations.jsonl, where Journal writes when the library cannot take a
    /// record, into the table. The file is renamed after, so it is carried once.
    /// </summary>
    public string Migrate()
    {
        var jsonl = Path.Combine(_root, "library", "dictations.jsonl");
        if (!File.Exists(jsonl)) return "";
        int carried = 0;
        foreach (var line in File.ReadLines(jsonl))
        {
            if (line.Trim().Length == 0) continue;
            var record = JsonSerializer.Deserialize<DictationRecord>(line);
            // A record already in the table stays as it is.
            if (record is { Id.Length: > 0 } && Put(record, record.Origin, false)) carried++;
        }
        File.Move(jsonl, jsonl + ".carried", true);
        return $"carried {carried} dictations from library{Path.DirectorySeparatorChar}dictations.jsonl";
    }
}
