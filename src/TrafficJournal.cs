/*
 * Buffers per-connection traffic counts in memory and flushes them into a SQLite table, where rows
 * with the same identity are summed on conflict. Each row is keyed by minute bucket, application,
 * connection, decision and rule. Every read flushes first and then queries under the database
 * lock, so results include traffic recorded up to the call. The first successful open creates the
 * schema and imports the folder's .jsonl files once each, tracked by file name. TrafficNode holds
 * one entry of an application/process/connection tree: it builds per-level ids, tests whether a
 * rule targets or covers it, and drafts a new rule from its own fields.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Timers;
using Microsoft.Win32;
using MaxMind.GeoIP2;
using MaxMind.GeoIP2.Exceptions;
using MaxMind.GeoIP2.Model;
using MaxMind.GeoIP2.Responses;
using Microsoft.Data.Sqlite;

namespace ArusLimit;

/// <summary>
/// Count, Download and Upload total every matching row, while Rows holds at most the requested
/// limit.
/// </summary>
internal sealed record TrafficQuery(TrafficRecord[] Rows, long Count, long Download, long Upload);

internal sealed class TrafficJournal {
    /// <summary>
    /// gate guards only the pending buffer; databaseGate serialises flushes and queries, and Flush
    /// always takes databaseGate before gate, so the two locks are never taken in the opposite
    /// order.
    /// </summary>
    private readonly object gate = new(), databaseGate = new();
    private readonly string folder, connectionString;
    /// <summary>
    /// Set only after schema creation and import both succeed; it is only read and written inside
    /// databaseGate.
    /// </summary>
    private bool initialized;
    /// <summary>
    /// One entry per distinct (minute, app, connection, decision, rule), so repeated packets only
    /// add to counters.
    /// </summary>
    private Dictionary<(DateTime, string, ConnectionKey, string, string), TrafficRecord> pending = new();

    public TrafficJournal(string? folder = null) {
        this.folder = folder ?? Path.Combine(AppData.Root, "history");
        // Pooling is off, and DefaultTimeout gives each command a 10-second limit.
        connectionString = new SqliteConnectionStringBuilder {
            DataSource = Path.Combine(this.folder, "traffic.sqlite"),
            Pooling = false,
            DefaultTimeout = 10
        }.ToString();
    }

    public void Record(string? path, ConnectionKey key, bool outbound, int length, string decision, string rule, bool forwarded) {
        // Truncates local time to the minute, e.g. 14:37:52.3 becomes 14:37:00.
        var now = DateTime.Now; var bucket = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);
        var app = path ?? "(unknown)";
        lock (gate) {
            var id = (bucket, app, key, decision, rule);
            if (!pending.TryGetValue(id, out var row)) {
                // The cap applies only to new keys; packets for keys already buffered still
                // accumulate when the buffer is full.
                if (pending.Count >= 100_000) throw new InvalidOperationException("Traffic history buffer full; new connection rows dropped.");
                // Protocol number 6 is TCP; every other value is labelled UDP. IPEndPoint text
                // gives "addr:port", with IPv6 addresses bracketed.
                row = new(bucket, app, key.Protocol == 6 ? "TCP" : "UDP", new IPEndPoint(key.Local.Address, key.Local.Port).ToString(), new IPEndPoint(key.Remote.Address, key.Remote.Port).ToString(), decision, rule, 0, 0, 0, 0);
            }
            // Bytes count only when forwarded, and direction picks the column; packets always
            // count. E.g. an inbound forwarded 1500-byte packet adds 1500 to Download and 1 to
            // Packets, while a dropped one adds only Packets 1 and Dropped 1.
            pending[id] = row with {
                Download = row.Download + (forwarded && !outbound ? length : 0), Upload = row.Upload + (forwarded && outbound ? length : 0),
                Packets = row.Packets + 1, Dropped = row.Dropped + (forwarded ? 0 : 1)
            };
        }
    }

    private SqliteConnection Open() {
        // SQLite will not create missing directories, so the folder must exist before opening.
        Directory.CreateDirectory(folder);
        var db = new SqliteConnection(connectionString);
        db.Open();
        try {
            // After the first success the schema and import steps are skipped; the caller owns and
            // disposes the returned connection.
            if (initialized) return db;
            using var create = db.CreateCommand();
            // The primary key covers the row's whole identity so the upsert can merge counters,
            // and WITHOUT ROWID stores rows in that key order.
            create.CommandText = """
            PRAGMA journal_mode=WAL;
            CREATE TABLE IF NOT EXISTS traffic(
              time INTEGER NOT NULL, app TEXT NOT NULL, protocol TEXT NOT NULL, local TEXT NOT NULL,
              remote TEXT NOT NULL, decision TEXT NOT NULL, rule TEXT NOT NULL,
              dl INTEGER NOT NULL, ul INTEGER NOT NULL, packets INTEGER NOT NULL, dropped INTEGER NOT NULL,
              PRIMARY KEY(time,app,protocol,local,remote,decision,rule)
            ) WITHOUT ROWID;
            CREATE INDEX IF NOT EXISTS ix_traffic_app_time ON traffic(app,time);
            CREATE TABLE IF NOT EXISTS migrated_files(name TEXT PRIMARY KEY);
            """;
            create.ExecuteNonQuery();
            ImportLegacy(db);
            initialized = true;
            return db;
        } catch { db.Dispose(); throw; }
    }

    private void ImportLegacy(SqliteConnection db) {
        foreach (var legacy in Directory.EnumerateFiles(folder, "*.jsonl")) {
            using var tx = db.BeginTransaction();
            using (var mark = db.CreateCommand()) {
                mark.Transaction = tx;
                mark.CommandText = "INSERT OR IGNORE INTO migrated_files(name) VALUES($name)";
                mark.Parameters.AddWithValue("$name", Path.GetFileName(legacy));
                // Zero affected rows means the name was already recorded, so the file is skipped.
                // The mark and its rows commit together, so a failure partway through a file rolls
                // both back and the file is imported again later.
                if (mark.ExecuteNonQuery() == 0) { tx.Commit(); continue; }
            }
            using var cmd = InsertCommand(db, tx);
            foreach (var line in File.ReadLines(legacy)) {
                // Lines that fail to parse or deserialize to null are skipped without stopping the
                // file.
                try { if (JsonSerializer.Deserialize<TrafficRecord>(line) is { } row) Insert(cmd, row); }
                catch (JsonException) { continue; }
            }
            tx.Commit();
        }
    }

    private static SqliteCommand InsertCommand(SqliteConnection db, SqliteTransaction tx) {
        var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
        INSERT INTO traffic VALUES($time,$app,$protocol,$local,$remote,$decision,$rule,$dl,$ul,$packets,$dropped)
        ON CONFLICT(time,app,protocol,local,remote,decision,rule) DO UPDATE SET
            dl=dl+excluded.dl,ul=ul+excluded.ul,packets=packets+excluded.packets,dropped=dropped+excluded.dropped
        """;
        // Parameters are added in column order because Insert sets them by position; the 0 values
        // are placeholders overwritten per row, and Prepare lets the statement be reused.
        foreach (var name in new[] { "$time", "$app", "$protocol", "$local", "$remote", "$decision", "$rule", "$dl", "$ul", "$packets", "$dropped" })
            cmd.Parameters.AddWithValue(name, 0);
        cmd.Prepare();
        return cmd;
    }

    private static void Insert(SqliteCommand cmd, TrafficRecord row) {
        // Time is stored as local-time ticks, and this order must match the parameter list above.
        var values = new object[] { row.Time.Ticks, row.Application, row.Protocol, row.Local, row.Remote, row.Decision, row.Rule, row.Download, row.Upload, row.Packets, row.Dropped };
        for (int i = 0; i < values.Length; i++) cmd.Parameters[i].Value = values[i];
        cmd.ExecuteNonQuery();
    }

    public void Flush() {
        lock (databaseGate) {
            Dictionary<(DateTime, string, ConnectionKey, string, string), TrafficRecord> flight;
            // Swaps in an empty buffer so Record can keep adding while the batch is written.
            lock (gate) { flight = pending; pending = new(); }
            try {
                // Opens even when the batch is empty so the schema and import run on the first
                // query.
                using var db = Open();
                if (flight.Count == 0) return;
                using var tx = db.BeginTransaction();
                using var cmd = InsertCommand(db, tx);
                foreach (var row in flight.Values) Insert(cmd, row);
                tx.Commit();
            } catch {
                // Puts the failed batch back, summing with any rows Record added for the same key
                // meanwhile, then rethrows so the caller sees the error.
                lock (gate) foreach (var (id, row) in flight) {
                    if (pending.TryGetValue(id, out var join)) pending[id] = row with {
                        Download = row.Download + join.Download, Upload = row.Upload + join.Upload,
                        Packets = row.Packets + join.Packets, Dropped = row.Dropped + join.Dropped
                    };
                    else pending.Add(id, row);
                }
                throw;
            }
        }
    }

    private static void Period(SqliteCommand cmd, DateTime since, DateTime until) {
        cmd.Parameters.AddWithValue("$since", since.Ticks);
        cmd.Parameters.AddWithValue("$until", until.Ticks);
    }

    /// <summary>
    /// Column order follows the table definition; ticks come back as a DateTime with unspecified
    /// kind.
    /// </summary>
    private static TrafficRecord Row(SqliteDataReader r) => new(
        new(r.GetInt64(0)),r.GetString(1),r.GetString(2),r.GetString(3),r.GetString(4),
        r.GetString(5),r.GetString(6),r.GetInt64(7),r.GetInt64(8),r.GetInt64(9),r.GetInt64(10));

    /// <summary>
    /// Returns every row in the period: no search text, all decisions, no row cap.
    /// </summary>
    public TrafficRecord[] Read(DateTime since, DateTime until) => Query(since, until, "", "All", int.MaxValue).Rows;

    public TrafficQuery Query(DateTime since, DateTime until, string search, string decision, int limit = 5000) {
        // If this flush throws, the query is not run.
        Flush();
        lock (databaseGate) {
            using var db = Open();
            using var summary = db.CreateCommand();
            Period(summary, since, until);
            summary.Parameters.AddWithValue("$search", search);
            summary.Parameters.AddWithValue("$decision", decision);
            // BETWEEN includes both ends. The search is a case-folded substring match on app,
            // remote or rule, and an empty search matches everything.
            summary.CommandText = "SELECT count(*),coalesce(sum(dl),0),coalesce(sum(ul),0) FROM traffic " +
                "WHERE time BETWEEN $since AND $until AND ($decision='All' OR decision=$decision) " +
                "AND ($search='' OR instr(lower(app),lower($search))>0 OR instr(lower(remote),lower($search))>0 OR instr(lower(rule),lower($search))>0)";
            long count; long download; long upload;
            using (var r = summary.ExecuteReader()) { r.Read(); count = r.GetInt64(0); download = r.GetInt64(1); upload = r.GetInt64(2); }
            // Reuses the same command and parameters with new text, adding only the limit; rows
            // come back newest first.
            summary.Parameters.AddWithValue("$limit", limit);
            summary.CommandText = "SELECT * FROM traffic WHERE time BETWEEN $since AND $until AND ($decision='All' OR decision=$decision) " +
                "AND ($search='' OR instr(lower(app),lower($search))>0 OR instr(lower(remote),lower($search))>0 OR instr(lower(rule),lower($search))>0) ORDER BY time DESC LIMIT $limit";
            using var rows = summary.ExecuteReader(); var list = new List<TrafficRecord>();
            while (rows.Read()) list.Add(Row(rows));
            return new(list.ToArray(), count, download, upload);
        }
    }

    public TrafficTotal[] Statistics(DateTime since, DateTime until) {
        Flush();
        lock (databaseGate) {
            using var db = Open();
            using var cmd = db.CreateCommand();
            Period(cmd, since, until);
            // 864000000000 ticks equals 24 × 60 × 60 × 10,000,000, one day. Subtracting time % day
            // floors each bucket to its local midnight, e.g. 14:37 on a given day groups under
            // 00:00 of that day.
            cmd.Parameters.AddWithValue("$day", 864000000000L);
            cmd.CommandText = "SELECT time-time%$day,app,sum(dl),sum(ul),sum(packets),sum(dropped) FROM traffic WHERE time BETWEEN $since AND $until GROUP BY 1,app ORDER BY 1 DESC,app";
            using var r = cmd.ExecuteReader(); var list = new List<TrafficTotal>();
            while (r.Read()) list.Add(new(new(r.GetInt64(0)),r.GetString(1),r.GetInt64(2),r.GetInt64(3),r.GetInt64(4),r.GetInt64(5)));
            return list.ToArray();
        }
    }
}

/// <summary>
/// Level 0 is an application, level 1 a process, and level 2 or more a connection.
/// </summary>
internal sealed class TrafficNode {
    public string Id = "";
    public TrafficProcessKey Owner;
    public TrafficConnectionKey? Connection;
    public bool? Outbound;
    public string Path = "", Name = "", State = "", Host = "", Access = "Allow", AccessSource = "";
    public bool Active, Running, HasRule;
    public int Level, Count;
    public long Download, Upload, Dropped;
    public double DownRate, UpRate;
    public double DownLimit, UpLimit;
    public List<TrafficNode> Children = [];
    /// <summary>
    /// Rules need a known path; process and connection nodes also need a positive pid and start
    /// time, and connection nodes need both ports set.
    /// </summary>
    public bool CanRule => Path != "(unknown)" && (Level == 0 || Owner.Pid > 0 && Owner.StartTicks > 0) && Level switch {
        >= 2 => Connection is { LocalPort: > 0, RemotePort: > 0 }, _ => true
    };
    public string SearchText => $"{Name} {Path} {Owner.Pid} {Connection?.LocalAddress} {Connection?.LocalPort} {Connection?.RemoteAddress} {Connection?.RemotePort} {Host} {State} {Access}";
    /// <summary>
    /// Upper-casing the path makes the same executable in different letter case share one id.
    /// </summary>
    public static string AppId(string path) => "a|" + path.ToUpperInvariant();
    public static string ProcessId(TrafficProcessKey owner) => $"p|{owner.Path}|{owner.Pid}|{owner.StartTicks}";
    public static string ConnectionId(TrafficConnectionKey c) => $"c|{ProcessId(c.Owner)}|{c.Protocol}|{c.LocalAddress}|{c.LocalPort}|{c.RemoteAddress}|{c.RemotePort}";
    /// <summary>
    /// Level 0 maps to enum value 1, level 1 to value 2, and so on.
    /// </summary>
    public TrafficScope Scope => (TrafficScope)(Level + 1);
    /// <summary>
    /// Matches requires the rule's scope to equal this node's scope, while Applies also accepts
    /// rules of a broader scope.
    /// </summary>
    public bool Matches(NetworkRule r) => r.Scope == Scope && Applies(r);
    public bool Applies(NetworkRule r) {
        if (!string.Equals(r.Application, Path, StringComparison.OrdinalIgnoreCase)) return false;
        if (r.Scope == TrafficScope.Application) return true;
        // Process-scoped rules and narrower ones need a node at level 1 or above with the same pid
        // and start ticks, so a later process that reuses the pid does not match.
        if (r.Scope < TrafficScope.Process || Level < 1 || r.ProcessId != Owner.Pid || r.ProcessStartTicks != Owner.StartTicks) return false;
        if (r.Scope == TrafficScope.Process) return true;
        // A connection rule must equal every endpoint field; addresses are compared as exact
        // strings.
        return Connection is { } c && r.Protocol == (c.Protocol == 6 ? RuleProtocol.TCP : RuleProtocol.UDP) && r.LocalAddress == c.LocalAddress
            && r.LocalPort == c.LocalPort && r.RemoteAddress == c.RemoteAddress && r.RemotePort == c.RemotePort;
    }
    public NetworkRule Draft(RuleAction action) {
        var rule = new NetworkRule { Scope = Scope, Name = $"{Scope}: {Name}", Application = Path, Action = action, Priority = 10 };
        // Application-level drafts leave pid and start ticks at 0. Without a connection, protocol
        // is Any, addresses are "*" and ports 0.
        rule.ProcessId = Level > 0 ? Owner.Pid : 0;
        rule.ProcessStartTicks = Level > 0 ? Owner.StartTicks : 0;
        rule.Protocol = Connection is { } c ? (c.Protocol == 6 ? RuleProtocol.TCP : RuleProtocol.UDP) : RuleProtocol.Any;
        rule.LocalAddress = Connection?.LocalAddress ?? "*"; rule.LocalPort = Connection?.LocalPort ?? 0;
        rule.RemoteAddress = Connection?.RemoteAddress ?? "*"; rule.RemotePort = Connection?.RemotePort ?? 0;
        return rule;
    }
}
