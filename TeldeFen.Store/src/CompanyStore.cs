using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Data.Sqlite;

namespace TeldeFen.Store;

/// <summary>
/// The per-company SQLite store. One company per file; open one connection per company.
/// <para>
/// Two faces: raw SQL through <see cref="Connection"/>, and typed helpers for tests and the
/// loaders. Encrypted company files are keyed with a SQLCipher passphrase.
/// </para>
/// </summary>
public sealed class CompanyStore : IDisposable
{
    /// <summary>The schema version this build expects.</summary>
    public const int CurrentSchemaVersion = 41;

    private readonly SqliteConnection _connection;

    // the SQLCipher passphrase the connection was keyed with, or null for a plain store; a
    // backup opens its own handle on the destination, which must be keyed too
    private readonly string? _passphrase;

    // the first sixteen bytes of every plain SQLite3 file: the format magic.
    // A SQLCipher file starts with a random salt, so the magic identifies a plain store.
    private const string PlainHeader = "SQLite format 3\0";

    // SQLITE_NOTADB (26): raised when the database file is not a valid SQLite file - which is
    // what a wrong passphrase looks like once the page reads decrypt to garbage
    private const int NotADatabase = 26;

    // SQLITE_AUTH (23): also treated as a failed key
    private const int AuthFailure = 23;

    private CompanyStore(SqliteConnection connection, string? passphrase = null)
    {
        _connection = connection;
        _passphrase = passphrase;
    }

    /// <summary>
    /// SQLite keeps process-wide allocator statistics by default, and every write updates those
    /// shared counters under a lock. This static type turns them off once, before the first
    /// connection opens; <see cref="SqliteMemoryStatisticsOff"/> records whether it took effect.
    /// </summary>
    static CompanyStore()
    {
        // Runs once per process, before any member of CompanyStore is used, so ahead of the first
        // connection opened through this class.
        SqliteMemoryStatisticsOff = DisableSqliteMemoryStatistics();
    }

    /// <summary>
    /// True when the one-time allocator-statistics disable took effect, and false if the engine
    /// was running already.
    /// </summary>
    public static bool SqliteMemoryStatisticsOff { get; }

    private static bool DisableSqliteMemoryStatistics()
    {
        // The native provider must be initialised before sqlite3_config can be called.
        SQLitePCL.Batteries_V2.Init();
        const int ConfigMemstatus = 9;   // enum sqlite3_config_op
        // sqlite3_config returns 0 only before the library is initialised; once any connection has
        // started the engine it fails and this yields false.
        return SQLitePCL.raw.sqlite3_config(ConfigMemstatus, 0) == 0;
    }

    /// <summary>
    /// Open (or create) a company file, or an in-memory store - a plain store. A file that is
    /// actually an encrypted company file is refused rather than silently treated as empty; open
    /// those with <see cref="Open(string, string)"/> and the company's passphrase.
    /// </summary>
    public static CompanyStore Open(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Without this check a plain open of an encrypted file would fail later or read as
        // garbage; a distinct exception names the real cause.
        if (IsEncryptedFile(path))
        {
            throw new WrongPassphraseException(
                "The company file is encrypted; open it with its passphrase.");
        }

        return OpenWithKey(path, passphrase: null);
    }

    /// <summary>
    /// Open (or create) an encrypted company file, keyed with the supplied SQLCipher passphrase.
    /// </summary>
    public static CompanyStore Open(string path, string passphrase)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentException.ThrowIfNullOrWhiteSpace(passphrase);
        return OpenWithKey(path, passphrase);
    }

    /// <summary>Open an in-memory store (tests, harness).</summary>
    public static CompanyStore OpenInMemory() => Open(":memory:");

    /// <summary>
    /// Open an existing company file read-only, without running any migration, for inputs that
    /// must not be mutated. The file must already be at <see cref="CurrentSchemaVersion"/>;
    /// the read-only open mode refuses every write.
    /// </summary>
    public static CompanyStore OpenReadOnly(string path, string? passphrase = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // With a passphrase the header check is skipped; a wrong key then surfaces as NotADatabase
        // or AuthFailure below.
        if (passphrase is null && IsEncryptedFile(path))
        {
            throw new WrongPassphraseException(
                "The company file is encrypted; open it with its passphrase.");
        }

        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
        };
        // Pooling is off for keyed opens, matching OpenWithKey, so a keyed session never comes
        // from or returns to the pool.
        if (passphrase is not null)
        {
            builder.Pooling = false;
        }

        var connection = new SqliteConnection(builder.ConnectionString);
        try
        {
            connection.Open();
            if (passphrase is not null)
            {
                // The key must be applied right after Open and before any other statement reads a
                // page.
                ApplyKey(connection, passphrase);
            }

            using var cmd = connection.CreateCommand();
            cmd.CommandText = "PRAGMA foreign_keys = ON";
            cmd.ExecuteNonQuery();
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode is NotADatabase or AuthFailure)
        {
            connection.Dispose();
            throw new WrongPassphraseException(
                "The company file could not be opened with the passphrase supplied.", ex);
        }

        // The passphrase is kept: this store is read-only, but its BackupTo keys the copy with it,
        // writing it encrypted.
        var store = new CompanyStore(connection, passphrase);
        int version;
        try
        {
            // A file without schema_version throws here; that is reported as not a company file
            // rather than as a SQLite error.
            version = store.SchemaVersion;
        }
        catch (SqliteException)
        {
            store.Dispose();
            throw new InvalidOperationException(
                "The file is not a TeldeFen company file (no schema_version table).");
        }

        // No migration runs in read-only mode, so any version other than the current one, older or
        // newer, is refused.
        if (version != CurrentSchemaVersion)
        {
            store.Dispose();
            throw new InvalidOperationException(
                $"The company file is at schema version {version}; this build reads version {CurrentSchemaVersion}. Run 'pa import' to build or migrate it first.");
        }

        return store;
    }

    private static CompanyStore OpenWithKey(string path, string? passphrase)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
        };
        if (passphrase is not null)
        {
            // a keyed open must not reuse a pooled session whose database might still be unkeyed
            builder.Pooling = false;
        }

        var connection = new SqliteConnection(builder.ConnectionString);
        try
        {
            connection.Open();
            if (passphrase is not null)
            {
                ApplyKey(connection, passphrase);
            }

            // Enforce referential integrity: SQLite ignores foreign keys and their cascades
            // until enforcement is on.
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "PRAGMA foreign_keys = ON";
            cmd.ExecuteNonQuery();
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode is NotADatabase or AuthFailure)
        {
            connection.Dispose();
            throw new WrongPassphraseException(
                "The company file could not be opened with the passphrase supplied.", ex);
        }

        var store = new CompanyStore(connection, passphrase);
        // Migration runs on every read-write open, bringing any older file up to the newest
        // version in Migrations.All.
        store.Migrate();
        // Set after Migrate, because the audit_context table it writes to exists only once the
        // schema is built.
        store.Actor = DefaultActor();
        return store;
    }

    /// <summary>
    /// The audit actor stamped on the connection at open: the operator's login name, or
    /// <c>pa-loop</c> when none is available.
    /// </summary>
    private static string DefaultActor()
    {
        try
        {
            var user = Environment.UserName;
            // An empty or whitespace login falls back to the fixed actor, since the Actor setter
            // refuses blank values.
            return string.IsNullOrWhiteSpace(user) ? "pa-loop" : user;
        }
        catch (InvalidOperationException)
        {
            return "pa-loop"; // no user name available
        }
    }

    private static void ApplyKey(SqliteConnection connection, string passphrase)
    {
        using (var key = connection.CreateCommand())
        {
            key.CommandText = "PRAGMA key = '" + passphrase.Replace("'", "''", StringComparison.Ordinal) + "'";
            key.ExecuteNonQuery();
        }

        // Verify the key against the database NOW: a wrong passphrase shows only at first page
        // read, and everything downstream would otherwise misattribute it as a malformed-file error
        using var probe = connection.CreateCommand();
        probe.CommandText = "SELECT COUNT(*) FROM sqlite_master";
        // The count itself is unused; the read forces a page decrypt so a wrong key throws here.
        probe.ExecuteScalar();
    }

    /// <summary>
    /// True when <paramref name="path"/> names an existing file that is not a plain (unencrypted)
    /// SQLite3 database - that is, an encrypted company file. A new or missing path,
    /// and an in-memory or URI connection string, are not files and read as plain.
    /// </summary>
    public static bool IsEncryptedFile(string path)
    {
        // ":memory:" and "file:" URIs name no file to inspect, so they are treated as plain.
        if (path.Equals(":memory:", StringComparison.Ordinal) ||
            path.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // A missing file or one shorter than the 16-byte header (an empty new file included) reads
        // as plain and is opened normally.
        if (!File.Exists(path) || new FileInfo(path).Length < PlainHeader.Length)
        {
            return false;
        }

        Span<byte> head = stackalloc byte[PlainHeader.Length];
        // The shared modes let the check read a file another connection holds open without
        // blocking or being blocked.
        using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete,
            bufferSize: head.Length);
        // A short read is treated as plain rather than encrypted.
        if (stream.Read(head) != head.Length)
        {
            return false;
        }

        // Any file whose first 16 bytes differ from the magic counts as encrypted, including a
        // non-SQLite file.
        return Encoding.ASCII.GetString(head) != PlainHeader;
    }

    /// <summary>The raw connection, for raw SQL and bulk loads.</summary>
    public SqliteConnection Connection => _connection;

    /// <summary>
    /// The absolute path of the company file this store is bound to, or the data source as it
    /// stands when it is empty or an in-memory marker. A relative path is resolved against the
    /// process's current directory.
    /// </summary>
    public string FilePath
    {
        get
        {
            var source = new SqliteConnectionStringBuilder(_connection.ConnectionString).DataSource;
            // Data sources starting with ':' such as ":memory:" are returned unchanged, since
            // GetFullPath would turn them into a bogus path.
            if (string.IsNullOrEmpty(source) || source.StartsWith(':'))
            {
                return source;
            }

            return System.IO.Path.GetFullPath(source);
        }
    }

    /// <summary>
    /// Record one import invocation as exactly one <c>insert</c> entry on the <c>import</c>
    /// journal table: the audit triggers are dropped while <paramref name="load"/> runs and
    /// re-created afterwards, and <paramref name="summaryJson"/> is evaluated after the load, so
    /// the entry records what the load actually entered. All of it runs in one transaction.
    /// See also <see cref="BeginBulkLoad"/>.
    /// </summary>
    public void ImportAsOneAuditEvent(string source, Action load, Func<string> summaryJson)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(source);
        ArgumentNullException.ThrowIfNull(load);
        ArgumentNullException.ThrowIfNull(summaryJson);
        // The trigger drop and re-create run as DDL inside this transaction, so a failing load
        // also rolls back the drop and the triggers come back.
        using (var tx = _connection.BeginTransaction())
        {
            // drop the audit triggers before the load so its rows are not journaled one by one
            Exec(
                Migrations.AuditTriggerDropSql + "\n" + Migrations.MasterAuditTriggerDropSql +
                "\n" + Migrations.LoanAuditTriggerDropSql +
                "\n" + Migrations.CertificateAuditTriggerDropSql +
                "\n" + Migrations.BargainingCouncilAuditTriggerDropSql +
                "\n" + Migrations.BargainingFeeBandAuditTriggerDropSql +
                "\n" + Migrations.TaxDirectiveAuditTriggerDropSql);
            // load must use this same connection; writes made while triggers are dropped are not
            // journaled one by one.
            load();
            // re-arm the audit triggers for later writes
            Exec(
                Migrations.DetailEarningCocAuditTriggerCreateSql + "\n" +
                Migrations.AuditTriggerCreateSql + "\n" + Migrations.MasterAuditTriggerCreateSql + "\n" +
                Migrations.LoanAuditTriggerCreateSql + "\n" +
                Migrations.CertificateAuditTriggerCreateSql + "\n" +
                Migrations.BargainingCouncilAuditTriggerCreateSql + "\n" +
                Migrations.BargainingFeeBandAuditTriggerCreateSql + "\n" +
                Migrations.TaxDirectiveAuditTriggerCreateSql);
            // the one import event, in this same transaction that rolls back with the load
            Audit.Record(_connection, Actor, "import", source, Audit.ActionInsert, null, summaryJson());
            // summaryJson is evaluated just above, after the load, so it sees the loaded rows; an
            // exception there also rolls everything back.
            tx.Commit();
        }
    }

    private void Exec(string sql)
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Start a bulk-load scope: faster journaling and caching settings until the returned handle
    /// is disposed, when the previous settings are restored.
    /// </summary>
    public IDisposable BeginBulkLoad() => new BulkLoadScope(_connection);

    /// <summary>
    /// Write a consistent snapshot of the open company database to
    /// <paramref name="destinationPath"/> through SQLite's online backup API, which copies the
    /// database page by page even while other connections hold transactions. The destination
    /// handle is keyed with this store's own passphrase, so the copy stays encrypted with the
    /// same key.
    /// <para>
    /// An existing file at the target is refused (<see cref="IOException"/>): a silent overwrite
    /// would destroy the previous snapshot. Callers pick a fresh target.
    /// </para>
    /// </summary>
    public void BackupTo(string destinationPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        // A check then create, not atomic: a file appearing between the two is still opened and
        // written by the backup.
        if (File.Exists(destinationPath))
        {
            throw new IOException("backup target already exists: " + destinationPath);
        }

        var destinationConnectionString = new SqliteConnectionStringBuilder
        {
            DataSource = destinationPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
        }.ConnectionString;
        using var destination = new SqliteConnection(destinationConnectionString);
        destination.Open();
        // The destination is keyed before BackupDatabase, so pages are written encrypted with the
        // same passphrase.
        if (_passphrase is not null)
        {
            ApplyKey(destination, _passphrase);
        }

        _connection.BackupDatabase(destination);
    }

    /// <summary>
    /// The audit actor stamped on every journal write from this connection: read from the single
    /// <c>audit_context</c> row, or empty when it holds none. Setting the value it already has
    /// writes nothing.
    /// </summary>
    public string Actor
    {
        get
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "SELECT actor FROM audit_context WHERE id = 1";
            return (string?)cmd.ExecuteScalar() ?? string.Empty;
        }
        set
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(value);
            // The value is compared before writing, so re-setting the same actor issues no UPDATE.
            if (string.Equals(Actor, value, StringComparison.Ordinal))
            {
                return;
            }

            using var cmd = _connection.CreateCommand();
            // Updates only the row with id 1; if that row is missing, no row changes and no error
            // is raised.
            cmd.CommandText = "UPDATE audit_context SET actor = $a WHERE id = 1";
            cmd.Parameters.AddWithValue("$a", value);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>The current schema version, from the version table.</summary>
    public int SchemaVersion
    {
        get
        {
            using var cmd = _connection.CreateCommand();
            // An empty version table yields 0, so every migration with version 1 or more runs on a
            // new file.
            cmd.CommandText = "SELECT COALESCE(MAX(version), 0) FROM schema_version";
            return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
    }

    private void Migrate()
    {
        using (var cmd = _connection.CreateCommand())
        {
            cmd.CommandText = "CREATE TABLE IF NOT EXISTS schema_version (version INTEGER PRIMARY KEY, applied_utc TEXT NOT NULL)";
            cmd.ExecuteNonQuery();
        }

        var current = SchemaVersion;
        foreach (var (version, sql) in Migrations.All)
        {
            // Versions at or below the current one are skipped, so each migration runs once; order
            // follows Migrations.All.
            if (version <= current)
            {
                continue;
            }

            // Each migration and its version row commit together; a failure leaves the file at the
            // last completed version.
            using var tx = _connection.BeginTransaction();
            using (var cmd = _connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }

            using (var cmd = _connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "INSERT INTO schema_version (version, applied_utc) VALUES ($v, $t)";
                cmd.Parameters.AddWithValue("$v", version);
                cmd.Parameters.AddWithValue("$t", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                cmd.ExecuteNonQuery();
            }

            tx.Commit();
        }
    }

    /// <summary>Close the connection.</summary>
    public void Dispose() => _connection.Dispose();

    /// <summary>
    /// Scoped bulk-load switch: WAL, synchronous=NORMAL, a 64MB page cache and in-memory temp
    /// storage for the scope's lifetime; at the end the journal mode goes back to DELETE and the
    /// other settings to the values captured at the start. An in-memory database keeps its
    /// journal mode.
    /// </summary>
    private sealed class BulkLoadScope : IDisposable
    {
        private readonly SqliteConnection _connection;
        private readonly string _journalMode;
        private readonly int _synchronous;
        private readonly int _cacheSize;
        private readonly int _tempStore;
        private bool _restored;

        internal BulkLoadScope(SqliteConnection connection)
        {
            _connection = connection;
            // Originals are captured before anything is changed so Dispose can restore them.
            _journalMode = Convert.ToString(Pragma(connection, "journal_mode"), CultureInfo.InvariantCulture) ?? string.Empty;
            _synchronous = Convert.ToInt32(Pragma(connection, "synchronous"), CultureInfo.InvariantCulture);
            _cacheSize = Convert.ToInt32(Pragma(connection, "cache_size"), CultureInfo.InvariantCulture);
            _tempStore = Convert.ToInt32(Pragma(connection, "temp_store"), CultureInfo.InvariantCulture);

            // An in-memory database cannot use WAL; leave its journal mode alone there.
            if (!string.Equals(_journalMode, "memory", StringComparison.OrdinalIgnoreCase))
            {
                Exec(connection, "PRAGMA journal_mode = WAL");
            }
            Exec(connection, "PRAGMA synchronous = NORMAL");

            // 64MB (-64000) page cache, larger than the conventional 2MB default
            Exec(connection, "PRAGMA cache_size = -64000");
            Exec(connection, "PRAGMA temp_store = MEMORY");
        }

        public void Dispose()
        {
            // Guards against a second Dispose re-applying the settings.
            if (_restored)
            {
                return;
            }

            _restored = true;
            if (!string.Equals(_journalMode, "memory", StringComparison.OrdinalIgnoreCase))
            {
                // Journal mode is set to DELETE, not the captured mode; a store that started in
                // WAL ends in DELETE.
                Exec(_connection, "PRAGMA journal_mode = DELETE");
            }
            // restore the captured originals
            Exec(_connection, "PRAGMA synchronous = " + _synchronous.ToString(CultureInfo.InvariantCulture));
            // A negative captured cache size is in KiB and a positive one in pages; either
            // round-trips as the same number.
            Exec(_connection, "PRAGMA cache_size = " + _cacheSize.ToString(CultureInfo.InvariantCulture));
            Exec(_connection, "PRAGMA temp_store = " + _tempStore.ToString(CultureInfo.InvariantCulture));
        }

        private static void Exec(SqliteConnection connection, string sql)
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }

        private static object? Pragma(SqliteConnection connection, string name)
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "PRAGMA " + name;
            return cmd.ExecuteScalar();
        }
    }
}
