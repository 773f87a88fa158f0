using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Portside.Core;

// The SQLite store and everything Portside remembers across runs. One table or
// more per concept:
//
//   devices  — the physical things. One row per device key.
//   sessions — each connection. A device with six sessions was plugged in and
//              out six times.
//   imports  — things that happened to a device, each recorded once per
//              device, kind, time and source.
//   flags    — things we decided were worth telling the user about.
//
// One instance, one lock around every statement, so callers on different
// threads do not interleave their statements.
public sealed class Db : IDisposable
{
    private readonly SqliteConnection _c;
    /// <summary>
    /// Guards the one connection. Cmd never locks, so any code that builds or runs a command must
    /// already hold this.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Column order here is the index order ReadDevice reads, 0 to 16. Devices appends its extra
    /// columns at 17 to 19, so adding a column here shifts those indices.
    /// </summary>
    private const string DeviceCols =
        "d.id, d.key, d.vid, d.pid, d.serial, d.has_serial, d.name, d.label, d.vendor, d.kind, d.functions, d.detail, d.status, d.alert_disconnect, d.first_seen, d.first_installed, d.last_seen";

    /// <summary>
    /// Must stay in step with ReadSession's indices 0 to 11.
    /// </summary>
    private const string SessionCols =
        "id, device_id, instance_id, connect_ts, disconnect_ts, connect_src, disconnect_src, port, hub, speed, locked, volumes";

    public Db()
    {
        Paths.EnsureDataDir();
        _c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Paths.DbFile }.ToString());
        _c.Open();
        // WAL lets readers proceed while a write is in progress. busy_timeout makes a statement
        // wait up to 5000 ms for another connection's lock instead of failing at once.
        Exec("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=5000;");
        // Every statement is IF NOT EXISTS, so this runs harmlessly on each start. The UNIQUE
        // constraints on imports and flags are what make the INSERT OR IGNORE calls below report
        // duplicates as false.
        Exec("""
             CREATE TABLE IF NOT EXISTS devices (id INTEGER PRIMARY KEY AUTOINCREMENT, key TEXT NOT NULL UNIQUE, vid TEXT NOT NULL, pid TEXT NOT NULL, serial TEXT NOT NULL DEFAULT '',
                 has_serial INTEGER NOT NULL DEFAULT 0, name TEXT NOT NULL DEFAULT '', label TEXT NOT NULL DEFAULT '', vendor TEXT NOT NULL DEFAULT '', kind TEXT NOT NULL DEFAULT 'other',
                 functions TEXT NOT NULL DEFAULT '', detail TEXT NOT NULL DEFAULT '', status INTEGER NOT NULL DEFAULT 0, alert_disconnect INTEGER NOT NULL DEFAULT 0,
                 first_seen INTEGER NOT NULL DEFAULT 0, first_installed INTEGER, last_seen INTEGER NOT NULL DEFAULT 0);
             CREATE TABLE IF NOT EXISTS sessions (id INTEGER PRIMARY KEY AUTOINCREMENT, device_id INTEGER NOT NULL, instance_id TEXT NOT NULL, connect_ts INTEGER NOT NULL, disconnect_ts INTEGER,
                 connect_src TEXT NOT NULL DEFAULT 'live', disconnect_src TEXT NOT NULL DEFAULT '', port TEXT NOT NULL DEFAULT '', hub TEXT NOT NULL DEFAULT '', speed TEXT NOT NULL DEFAULT '',
                 locked INTEGER NOT NULL DEFAULT 0, volumes TEXT NOT NULL DEFAULT '[]');
             CREATE INDEX IF NOT EXISTS sessions_connect ON sessions (connect_ts);
             CREATE INDEX IF NOT EXISTS sessions_device ON sessions (device_id);
             CREATE TABLE IF NOT EXISTS imports (id INTEGER PRIMARY KEY AUTOINCREMENT, device_id INTEGER NOT NULL, ts INTEGER NOT NULL, what TEXT NOT NULL, source TEXT NOT NULL,
                 detail TEXT NOT NULL DEFAULT '', UNIQUE (device_id, what, ts, source));
             CREATE TABLE IF NOT EXISTS flags (id INTEGER PRIMARY KEY AUTOINCREMENT, ts INTEGER NOT NULL, device_id INTEGER NOT NULL, session_id INTEGER NOT NULL, kind TEXT NOT NULL,
                 text TEXT NOT NULL, cleared INTEGER NOT NULL DEFAULT 0, UNIQUE (session_id, kind));
             CREATE TABLE IF NOT EXISTS state (key TEXT PRIMARY KEY, value TEXT NOT NULL);
             """);
    }

    public void Dispose() => _c.Dispose();

    /// <summary>
    /// Adds the main file and its WAL file. A file that is missing or unreadable adds nothing
    /// rather than throwing, so a database that was never opened reports 0.
    /// </summary>
    public static long FileSize()
    {
        long n = 0;
        foreach (var ext in new[] { "", "-wal" })
            try { n += new FileInfo(Paths.DbFile + ext).Length; } catch { }
        return n;
    }

    // --- plumbing ---

    private SqliteCommand Cmd(string sql, params (string, object?)[] args)
    {
        var cmd = _c.CreateCommand();
        cmd.CommandText = sql;
        // A null value is bound as DBNull, so C# nulls such as an absent FirstInstallTs are stored
        // as SQL NULL.
        foreach (var (name, v) in args) cmd.Parameters.AddWithValue(name, v ?? DBNull.Value);
        return cmd;
    }

    private void Exec(string sql, params (string, object?)[] args)
    {
        lock (_gate) using (var c = Cmd(sql, args)) c.ExecuteNonQuery();
    }

    private long Insert(string sql, params (string, object?)[] args)
    {
        // The rowid query runs in the same command under the same lock. Another thread's insert
        // therefore cannot slip in and change last_insert_rowid before it is read.
        lock (_gate) using (var c = Cmd(sql + "; SELECT last_insert_rowid();", args))
            return (long)c.ExecuteScalar()!;
    }

    public void Batch(Action work)
    {
        // One transaction around a group of writes.
        lock (_gate)
        {
            // The whole group runs under _gate, so other threads wait until COMMIT or ROLLBACK.
            // The rollback is followed by rethrowing the original exception.
            Exec("BEGIN");
            try { work(); Exec("COMMIT"); }
            catch { Exec("ROLLBACK"); throw; }
        }
    }

    /// <summary>
    /// Turns a nullable integer column into long?, with SQL NULL giving null.
    /// </summary>
    private static long? L(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetInt64(i);

    private List<T> Query<T>(string sql, Func<SqliteDataReader, T> map, params (string, object?)[] args)
    {
        var list = new List<T>();
        lock (_gate)
        {
            using var c = Cmd(sql, args);
            // The rows are read into the list before the lock is released, so the reader never
            // outlives _gate.
            using var r = c.ExecuteReader();
            while (r.Read()) list.Add(map(r));
        }
        return list;
    }

    public long Count(string table)
    {
        // A table name cannot be a parameter, so it is quoted as an identifier with embedded
        // quotes doubled.
        lock (_gate) using (var c = Cmd($"SELECT COUNT(*) FROM \"{table.Replace("\"", "\"\"")}\"")) return (long)c.ExecuteScalar()!;
    }

    // --- settings (a JSON blob in the state table) ---

    public void SetState<T>(string key, T value)
    {
        // This is an upsert, so a second save under the same key replaces the stored JSON.
        Exec("""INSERT INTO state (key, value) VALUES (@k, @v) ON CONFLICT(key) DO UPDATE SET value = excluded.value""",
             ("@k", key), ("@v", JsonSerializer.Serialize(value)));
    }

    public T? GetState<T>(string key) where T : class
    {
        lock (_gate)
        {
            using var c = Cmd("SELECT value FROM state WHERE key = @k", ("@k", key));
            // A missing key returns null, and so does JSON that fails to deserialise. LoadSettings
            // therefore falls back to defaults in either case.
            if (c.ExecuteScalar() is not string s) return null;
            try { return JsonSerializer.Deserialize<T>(s); } catch { return null; }
        }
    }

    public Settings LoadSettings() => GetState<Settings>("settings") ?? new Settings();
    public void SaveSettings(Settings s) => SetState("settings", s);

    // --- devices ---

    private static Device ReadDevice(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(0), Key = r.GetString(1), Vid = r.GetString(2), Pid = r.GetString(3),
        Serial = r.GetString(4), HasSerial = r.GetInt64(5) != 0, Name = r.GetString(6),
        Label = r.GetString(7), Vendor = r.GetString(8), Kind = r.GetString(9),
        Functions = r.GetString(10), Detail = r.GetString(11), Status = r.GetInt32(12),
        AlertDisconnect = r.GetInt64(13) != 0, FirstSeen = r.GetInt64(14), FirstInstalled = L(r, 15),
        LastSeen = r.GetInt64(16),
    };

    public Device? DeviceById(long id) => Query(
        $"SELECT {DeviceCols} FROM devices d WHERE d.id = @id", ReadDevice, ("@id", id)).FirstOrDefault();

    public Device? DeviceByKey(string key) => Query(
        $"SELECT {DeviceCols} FROM devices d WHERE d.key = @k", ReadDevice, ("@k", key)).FirstOrDefault();

    /// <summary>
    /// Open sessions count up to now in TotalMs. For example, sessions 0 to 100 plus one still open
    /// from 200, with now at 250, give 100 + 50 = 150. Connected is true when any session has no
    /// disconnect time.
    /// </summary>
    public List<Device> Devices(long now) => Query(
        $"""
        SELECT {DeviceCols}, (SELECT COUNT(*) FROM sessions s WHERE s.device_id = d.id),
            (SELECT COALESCE(SUM(COALESCE(s.disconnect_ts, @now) - s.connect_ts), 0) FROM sessions s WHERE s.device_id = d.id),
            (SELECT COUNT(*) FROM sessions s WHERE s.device_id = d.id AND s.disconnect_ts IS NULL)
        FROM devices d ORDER BY d.last_seen DESC, d.id DESC
        """,
        r => { var d = ReadDevice(r); d.Connections = r.GetInt32(17); d.TotalMs = r.GetInt64(18); d.Connected = r.GetInt64(19) > 0; return d; },
        ("@now", now));

    // Create or fold in. Returns the device row, whether it was new, and the
    // functions it did not have before.
    public (Device Device, bool New, List<string> Functions) SaveDevice(UsbInfo info, long seenAt)
    {
        lock (_gate)
        {
            // The lookup and the insert or update both happen under the held lock, so two threads
            // saving the same key cannot both insert.
            var d = DeviceByKey(info.Key);
            if (d == null)
            {
                var id = Insert("""
                    INSERT INTO devices (key, vid, pid, serial, has_serial, name, vendor, kind, functions, detail, first_seen, first_installed, last_seen)
                    VALUES (@key, @vid, @pid, @serial, @has, @name, @vendor, @kind, @fn, @detail, @seen, @inst, @seen)
                    """,
                    ("@key", info.Key), ("@vid", info.Vid), ("@pid", info.Pid), ("@serial", info.Serial),
                    ("@has", info.HasSerial ? 1 : 0), ("@name", info.Name), ("@vendor", info.Vendor),
                    ("@kind", info.Kind), ("@fn", info.Functions), ("@detail", info.Detail),
                    ("@seen", seenAt), ("@inst", info.FirstInstallTs));
                // For a new device, every function it reports counts as newly added. first_seen
                // and last_seen both start at seenAt.
                return (DeviceById(id)!, true, [.. Kind.Split(info.Functions)]);
            }

            var had = Kind.Split(d.Functions);
            var added = Kind.Split(info.Functions).Where(f => !had.Contains(f)).ToList();
            var all = had.Concat(added).ToList();
            // Other is dropped once a real function exists. For example, had "other" plus added
            // "storage" leaves only "storage". Other stays only when it is the sole entry.
            if (all.Count > 1) all.Remove(Kind.Other);
            // The stored list follows the order of Kind.All, not arrival order, so the same set
            // always serialises the same way.
            d.Functions = string.Join(",", Kind.All.Where(all.Contains));
            d.Kind = Kind.Pick(all);
            // A new name replaces the stored one only when the device is present or no name is
            // stored yet. Empty vendor and detail values never overwrite stored ones.
            if (info.Name != "" && (info.Present || d.Name == "")) d.Name = info.Name;
            if (info.Vendor != "") d.Vendor = info.Vendor;
            if (info.Detail != "") d.Detail = info.Detail;
            if (d.FirstSeen == 0 && seenAt > 0) d.FirstSeen = seenAt;
            // The first recorded install time is kept. Later values are ignored, unlike
            // SetFirstInstalled, which takes the earlier value.
            d.FirstInstalled ??= info.FirstInstallTs;
            // last_seen never moves backwards. An older seenAt, such as a past event being folded
            // in, leaves it unchanged.
            d.LastSeen = Math.Max(d.LastSeen, seenAt);
            Exec("""
                UPDATE devices SET name = @name, vendor = @vendor, kind = @kind, functions = @fn, detail = @detail,
                    first_seen = @first, first_installed = @inst, last_seen = @last WHERE id = @id
                """,
                ("@name", d.Name), ("@vendor", d.Vendor), ("@kind", d.Kind), ("@fn", d.Functions), ("@detail", d.Detail),
                ("@first", d.FirstSeen), ("@inst", d.FirstInstalled), ("@last", d.LastSeen), ("@id", d.Id));
            return (d, false, added);
        }
    }

    public void TouchDevice(long id, long ts) => Exec(
        "UPDATE devices SET last_seen = MAX(last_seen, @ts) WHERE id = @id",
        ("@ts", ts), ("@id", id));

    /// <summary>
    /// The label is trimmed before it is stored, so a label of only spaces is stored as empty.
    /// </summary>
    public void SetLabel(long id, string label) => Exec(
        "UPDATE devices SET label = @l WHERE id = @id", ("@l", label.Trim()), ("@id", id));

    public void SetStatus(long id, int status) => Exec(
        "UPDATE devices SET status = @s WHERE id = @id", ("@s", status), ("@id", id));

    public void SetAlertDisconnect(long id, bool on) => Exec(
        "UPDATE devices SET alert_disconnect = @a WHERE id = @id", ("@a", on ? 1 : 0), ("@id", id));

    /// <summary>
    /// Only rows with status 0 are changed to 1; rows with any other status keep it.
    /// </summary>
    public void MarkAllKnown() =>
        Exec("UPDATE devices SET status = 1 WHERE status = 0");

    // --- sessions ---

    private static Session ReadSession(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(0), DeviceId = r.GetInt64(1), InstanceId = r.GetString(2),
        ConnectTs = r.GetInt64(3), DisconnectTs = L(r, 4), ConnectSrc = r.GetString(5),
        DisconnectSrc = r.GetString(6), Port = r.GetString(7), Hub = r.GetString(8),
        Speed = r.GetString(9), Locked = r.GetInt64(10) != 0, Volumes = Json.Vols(r.GetString(11)),
    };

    public long OpenSession(Session s) => Insert(
        """
        INSERT INTO sessions (device_id, instance_id, connect_ts, connect_src, port, hub, speed, locked, volumes)
        VALUES (@d, @i, @ts, @src, @port, @hub, @speed, @locked, @vols)
        """,
        ("@d", s.DeviceId), ("@i", s.InstanceId), ("@ts", s.ConnectTs), ("@src", s.ConnectSrc),
        ("@port", s.Port), ("@hub", s.Hub), ("@speed", s.Speed), ("@locked", s.Locked ? 1 : 0),
        ("@vols", Json.Of(s.Volumes)));

    /// <summary>
    /// Only the port, hub, speed and volume details change here. The connect and disconnect fields
    /// are left alone.
    /// </summary>
    public void UpdateSession(Session s) => Exec(
        "UPDATE sessions SET port = @port, hub = @hub, speed = @speed, volumes = @vols WHERE id = @id",
        ("@port", s.Port), ("@hub", s.Hub), ("@speed", s.Speed), ("@vols", Json.Of(s.Volumes)), ("@id", s.Id));

    /// <summary>
    /// Only a still-open session is closed, so a second close keeps the first disconnect time. The
    /// MAX stops a session ending before it began: connect 1000 with close 900 stores 1000.
    /// </summary>
    public void CloseSession(long id, long ts, string src) => Exec(
        "UPDATE sessions SET disconnect_ts = MAX(@ts, connect_ts), disconnect_src = @src WHERE id = @id AND disconnect_ts IS NULL",
        ("@ts", ts), ("@src", src), ("@id", id));

    public List<Session> OpenSessions() => Query(
        $"SELECT {SessionCols} FROM sessions WHERE disconnect_ts IS NULL ORDER BY connect_ts", ReadSession);

    public Session? SessionById(long id) => Query(
        $"SELECT {SessionCols} FROM sessions WHERE id = @id", ReadSession, ("@id", id)).FirstOrDefault();

    public List<Session> Sessions(long from, long to, long deviceId = 0) => Query(
        $"SELECT {SessionCols} FROM sessions WHERE connect_ts <= @to AND COALESCE(disconnect_ts, @to) >= @from AND (@d = 0 OR device_id = @d) ORDER BY connect_ts DESC, id DESC",
        ReadSession, ("@from", from), ("@to", to), ("@d", deviceId));

    // --- imports ---

    public bool AddImport(long deviceId, long ts, string what, string source, string detail = "")
    {
        lock (_gate)
            using (var c = Cmd("""
                INSERT OR IGNORE INTO imports (device_id, ts, what, source, detail) VALUES (@d, @ts, @w, @s, @detail)
                """, ("@d", deviceId), ("@ts", ts), ("@w", what), ("@s", source), ("@detail", detail)))
                return c.ExecuteNonQuery() > 0;
    }

    public List<ImportRow> Imports(long deviceId = 0) => Query(
        "SELECT id, device_id, ts, what, source, detail FROM imports WHERE (@d = 0 OR device_id = @d) ORDER BY ts DESC, id DESC",
        r => new ImportRow { Id = r.GetInt64(0), DeviceId = r.GetInt64(1), Ts = r.GetInt64(2), What = r.GetString(3), Source = r.GetString(4), Detail = r.GetString(5) },
        ("@d", deviceId));

    /// <summary>
    /// Only ever moves the install time earlier. For example, a stored value of 500 with ts 300
    /// becomes 300, while ts 700 leaves it at 500.
    /// </summary>
    public void SetFirstInstalled(long deviceId, long ts) => Exec(
        "UPDATE devices SET first_installed = @ts WHERE id = @id AND (first_installed IS NULL OR first_installed > @ts)",
        ("@ts", ts), ("@id", deviceId));

    // --- flags ---

    public bool AddFlag(long ts, long deviceId, long sessionId, string kind, string text)
    {
        // Allows one flag per session and kind. A repeat returns false and keeps the original text
        // and cleared state.
        lock (_gate)
            using (var c = Cmd("INSERT OR IGNORE INTO flags (ts, device_id, session_id, kind, text) VALUES (@ts, @d, @s, @k, @t)",
                ("@ts", ts), ("@d", deviceId), ("@s", sessionId), ("@k", kind), ("@t", text)))
                return c.ExecuteNonQuery() > 0;
    }

    public List<FlagRow> Flags(bool cleared = false) => Query(
        "SELECT id, ts, device_id, session_id, kind, text, cleared FROM flags WHERE cleared = @c ORDER BY ts DESC, id DESC",
        r => new FlagRow { Id = r.GetInt64(0), Ts = r.GetInt64(1), DeviceId = r.GetInt64(2), SessionId = r.GetInt64(3), Kind = r.GetString(4), Text = r.GetString(5), Cleared = r.GetInt64(6) != 0 },
        ("@c", cleared ? 1 : 0));

    /// <summary>
    /// Passing false restores a cleared flag to the uncleared list.
    /// </summary>
    public void ClearFlag(long id, bool cleared = true) => Exec(
        "UPDATE flags SET cleared = @c WHERE id = @id", ("@c", cleared ? 1 : 0), ("@id", id));

    /// <summary>
    /// Affects only rows that are still uncleared.
    /// </summary>
    public void ClearAllFlags() => Exec("UPDATE flags SET cleared = 1 WHERE cleared = 0");
}
