using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using TeldeFen.Core;
using TeldeFen.Store;

namespace TeldeFen.App.ViewModels;

/// <summary>
/// Backup and restore. Feedback is text beside the button that produced it: the message
/// line for confirmations and successes, the error line for failures. A restore takes two
/// Restore clicks, and the line between them says what the second click will do.
///
/// Three rules:
/// 1. <b>Stage, then move</b>: the backup is written to an isolated temp folder, and only
///    then moved into the chosen folder together with its manifest.
/// 2. <b>A file is never overwritten</b>: a name that already exists is refused, not
///    renamed.
/// 3. <b>Restore moves its target aside first</b>: the live file is closed and renamed
///    <c>&lt;company&gt;</c>+<c>.pa_</c>, the backup restored into place, and the session
///    handed a re-open request (<see cref="ShellSession.RequestCompanyReopen"/>).
///    A failure puts the original back.
/// </summary>
public sealed class BackupViewModel : INotifyPropertyChanged, IDisposable
{
    private CompanyStore? _owned;
    private CompanyStore? _store;         // nulled once a restore has closed it
    private readonly string? _companyDbPath;
    private readonly RecentFilesStore _recent;
    private readonly string? _emergencyDir;
    private readonly string? _passphrase;
    private string? _backupFolder;        // the common file dialog's pick, for this run
    private string? _chosenFile;          // a restore file the common file dialog picked
    private BackupRow? _selectedBackup;
    private int _confirmations;           // 0 = next Restore asks, 1 = next one acts
    private bool _restored;

    /// <summary>The most backups the table lists (the newest first).</summary>
    public const int MaxListed = 20;

    public event PropertyChangedEventHandler? PropertyChanged;

    private string _message = string.Empty;
    private string _lastMessage = string.Empty;
    private string _error = string.Empty;

    /// <summary>The backups in the chosen folder — verified, newest first, max
    /// <see cref="MaxListed"/>.</summary>
    public ObservableCollection<BackupRow> Backups { get; } = new();

    /// <summary>The open company's name (the first <c>company</c> row), empty when
    /// nothing is open.</summary>
    public string CompanyName { get; private set; } = string.Empty;

    /// <summary>Replacing this company with a backup that holds a different one: a warning
    /// line, empty otherwise.</summary>
    public string CompanyWarning { get; private set; } = string.Empty;

    /// <summary>The shell constructs the screen with the open connection; the
    /// parameterless constructor exists so XAML instantiation has something to call.</summary>
    public BackupViewModel(CompanyStore store, string? companyDbPath = null,
        RecentFilesStore? recent = null, string? emergencyDir = null, string? passphrase = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _companyDbPath = companyDbPath ?? CompanyPathOf(store);
        _recent = recent ?? new RecentFilesStore();
        _emergencyDir = emergencyDir;
        _passphrase = passphrase;
        Refresh();
    }

    /// <summary>Parameterless instantiation: the session's open company, its own
    /// connection, owned and disposed by this instance.</summary>
    public BackupViewModel()
    {
        _recent = new RecentFilesStore();
        var path = ShellSession.CompanyDbPath;
        // The parameterless path opens its own store only when the session has a company file.
        // Otherwise the screen stays with no store and both actions disabled.
        if (!string.IsNullOrEmpty(path) && ShellSession.OpenStore() is { } owned)
        {
            _owned = owned;
            _store = owned;
            _companyDbPath = path;
            _passphrase = ShellSession.Passphrase;
        }
        Refresh();
    }

    /// <summary>The emergency folder for this machine:
    /// <c>%AppData%\TeldeFen\EmergencyBackups</c>.</summary>
    public static string DefaultEmergencyDir() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TeldeFen", "EmergencyBackups");

    /// <summary>The folder a backup is taken to and restored from: the screen's own
    /// choice when there is one, else the folder remembered for the open company, else
    /// none. Setting it picks and remembers.</summary>
    public string? BackupFolder
    {
        // With no pick this run, the getter falls back to the folder remembered for this company
        // path. It is null when neither exists.
        get => _backupFolder ?? (_companyDbPath is { Length: > 0 } path ? _recent.BackupFolderFor(path) : null);
        set
        {
            // The value is trimmed and made a full path, so the same folder typed differently
            // compares equal and is remembered once.
            var picked = string.IsNullOrWhiteSpace(value) ? null : Path.GetFullPath(value.Trim());
            if (picked == _backupFolder) return;
            _backupFolder = picked;
            // Clearing the pick does not erase the remembered folder, so the getter goes back to
            // it.
            if (picked is not null && _companyDbPath is { Length: > 0 } path) _recent.SetBackupFolder(path, picked);
            Raise(nameof(BackupFolder));
            Raise(nameof(BackupEnabled));
            Refresh();
        }
    }

    /// <summary>Every finished backup is also copied here: the folder the constructor
    /// was given, or <see cref="DefaultEmergencyDir"/>.</summary>
    public string EmergencyFolder() => _emergencyDir ?? DefaultEmergencyDir();

    /// <summary>The fixed note next to the backup buttons.</summary>
    public string EmergencyNote =>
        $"Every backup is copied a second time to {EmergencyFolder()} (the legacy's EmergencyBackups folder).";

    /// <summary>The row a restore refers to. Choosing another one starts the two-click
    /// confirmation afresh.</summary>
    public BackupRow? SelectedBackup
    {
        get => _selectedBackup;
        set
        {
            if (!ReferenceEquals(_selectedBackup, value))
            {
                _selectedBackup = value;
                _confirmations = 0;
                Raise(nameof(SelectedBackup));
                Raise(nameof(RestoreEnabled));
                Raise(nameof(ConfirmationText));
            }
        }
    }

    /// <summary>The open company's file, when there is one (null for in-memory and
    /// tests): a backup and a restore need it.</summary>
    public string? CompanyDbPath => _companyDbPath;

    /// <summary>Back Up Now: a company to back up, and a folder to take it to.</summary>
    public bool BackupEnabled => _store is not null && !string.IsNullOrEmpty(_companyDbPath) && !string.IsNullOrWhiteSpace(BackupFolder);

    /// <summary>Restore: a verified backup row is selected.</summary>
    public bool RestoreEnabled => _store is not null && SelectedBackup is { ManifestVerifies: true };

    /// <summary>The confirmation line stating what the second Restore click does.</summary>
    public string ConfirmationText => SelectedBackup is { } row
        ? string.Format(CultureInfo.InvariantCulture,
            "Restore {0}? It replaces the company file {1}; everything done since the backup is lost. Click Restore again to confirm.",
            row.Name, _companyDbPath ?? "(this company file)")
        : "Choose a backup to restore first.";

    /// <summary>True once a restore has put the company back and the session was asked
    /// to re-open the company.</summary>
    public bool Restored { get => _restored; private set => Set(ref _restored, value); }

    /// <summary>The screen's message line: confirmations, never errors.</summary>
    public string Message { get => _message; private set => Set(ref _message, value); }

    /// <summary>The last successful backup: the file taken and its checks.</summary>
    public string LastMessage { get => _lastMessage; private set => Set(ref _lastMessage, value); }

    /// <summary>The backup file the last successful backup produced; null before any
    /// successful backup.</summary>
    public string? LastBackupFile { get; private set; }

    /// <summary>The emergency-folder copy the last successful backup left; null before
    /// the first backup.</summary>
    public string? LastEmergencyCopy { get; private set; }

    /// <summary>A plain-English failure line, shown beside the action that failed.</summary>
    public string Error { get => _error; private set => Set(ref _error, value); }

    /// <summary>(Re)loads the open company's name and the chosen folder's backups —
    /// newest first, each verified — keeping the selected row selected if it is still
    /// there, else selecting the first.</summary>
    public void Refresh()
    {
        CompanyName = ReadCompanyName();
        var rows = Rows();
        var selectedPath = _selectedBackup?.Path;
        Backups.Clear();
        foreach (var row in rows) Backups.Add(row);
        // The selection is matched by path, because Refresh builds new row objects. The old
        // reference never survives a reload.
        var keep = Backups.FirstOrDefault(b => b.Path == selectedPath) ?? Backups.FirstOrDefault();
        // The confirmation count resets only when the selection actually changes. A refresh that
        // keeps the same backup leaves a pending first click intact.
        if (!ReferenceEquals(keep, _selectedBackup)) { _selectedBackup = keep; _confirmations = 0; Raise(nameof(SelectedBackup)); }
        Raise(nameof(BackupEnabled));
        Raise(nameof(RestoreEnabled));
        Raise(nameof(ConfirmationText));
        Raise(nameof(CompanyName));
    }

    /// <summary>Back Up Now: back the open company up into the chosen folder: the
    /// backup staged in a temp folder, moved with its manifest into the folder under a
    /// name built from the company name and date, and copied to the emergency folder too.
    /// Sets <see cref="LastMessage"/> or <see cref="Error"/>; never overwrites. Returns
    /// the message.</summary>
    public string BackupNow()
    {
        if (_store is null) throw new InvalidOperationException("no company is open");
        if (_companyDbPath is not { Length: > 0 } db)
        {
            throw new InvalidOperationException("this company is not file-backed; there is nothing to back up");
        }
        var folder = BackupFolder ?? throw new InvalidOperationException("choose a backup folder first");
        var target = Path.Combine(folder, BackupFileName());
        // The backup file and its manifest are checked separately. A stray manifest with no backup
        // also blocks the name, because the move below would otherwise fail halfway.
        if (File.Exists(target) || File.Exists(Backup.ManifestPath(target)))
        {
            Error = target + " (or its manifest) already exists; a backup never overwrites one";
            return Error;
        }
        // A fresh GUID folder per run keeps concurrent or leftover stages apart. The finally block
        // removes it whether the backup succeeds or fails.
        var stage = Path.Combine(Path.GetTempPath(), $"pa-backup-{Guid.NewGuid():N}");
        try
        {
            var stderr = new StringWriter();
            if (Backup.Run(db, stage, TextWriter.Null, stderr, _passphrase) != 0)
            {
                Error = stderr.ToString().Trim();
                return Error;
            }
            // Backup.Run writes its copy into the stage under the live file's own name, with the
            // manifest beside it.
            var copy = Path.Combine(stage, Path.GetFileName(db));
            Directory.CreateDirectory(folder);
            // The backup file moves before its manifest. If the manifest move fails, a backup
            // without a manifest is left at target, and that name is refused next time.
            File.Move(copy, target);
            File.Move(Backup.ManifestPath(copy), Backup.ManifestPath(target));
            var emergency = EmergencyFolder();
            Directory.CreateDirectory(emergency);
            var emergencyPath = Path.Combine(emergency, $"{CompanyFolderName()}-{Path.GetFileName(target)}");
            // Unlike the chosen folder, emergency copies overwrite. The company folder prefix
            // keeps companies whose files share a name from colliding.
            File.Copy(target, emergencyPath, overwrite: true);
            File.Copy(Backup.ManifestPath(target), Backup.ManifestPath(emergencyPath), overwrite: true);
            LastBackupFile = target;
            LastEmergencyCopy = emergencyPath;
            Error = string.Empty;
            var manifest = Backup.ReadManifest(target);
            LastMessage = string.Format(CultureInfo.InvariantCulture,
                "Backup {0} ({1:0} bytes) sha256 {2}; manifest schema {3}, app {4}. Emergency copy {5}.",
                target, new FileInfo(target).Length, manifest?.Sha256 ?? Backup.Sha256Of(target),
                manifest?.SchemaVersion, manifest?.AppVersion, emergencyPath);
            Refresh();
            return LastMessage;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Error = e.Message;
            return Error;
        }
        finally
        {
            // Only IOException is swallowed here, so any other failure during cleanup still
            // surfaces to the caller.
            try { Directory.Delete(stage, recursive: true); } catch (IOException) { }
        }
    }

    /// <summary>The backup file's name: the company name with its invalid file-name
    /// characters changed to '-' and leading/trailing '-' and spaces stripped; then a
    /// space; then the date (<c>yyyy-MM-dd HH-mm</c>); <c>.db</c>. When the company name
    /// is empty, the company file's own name.</summary>
    public string BackupFileName()
    {
        var level = string.IsNullOrWhiteSpace(CompanyName)
            ? (_companyDbPath is { Length: > 0 } p ? Path.GetFileNameWithoutExtension(p) : "backup")
            : CompanyName;
        // For example, "/Acme/" becomes "-Acme-" and then "Acme" after the trim below. The set of
        // invalid characters comes from the running OS.
        var cleaned = new string(level.Trim().Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c).ToArray());
        cleaned = cleaned.Trim('-', ' ');
        // Names have minute resolution. A second backup within the same minute gets the same name
        // and is refused by the existence check above.
        return string.Format(CultureInfo.InvariantCulture, "{0} {1:yyyy-MM-dd HH-mm}.db",
            cleaned.Length == 0 ? "backup" : cleaned, DateTime.Now);
    }

    /// <summary>The Restore button: restoring replaces data, so two clicks. The first
    /// says what the second will do (and warns when the backup holds another company);
    /// the second closes the company, replaces its file, and asks the shell to open it
    /// again — on a failure the original is put back.</summary>
    public void ConfirmRestore()
    {
        if (_store is null) throw new InvalidOperationException("no company is open");
        if (SelectedBackup is not { } backup) throw new InvalidOperationException("no backup is selected");
        if (_confirmations == 0)
        {
            _confirmations = 1;
            CompanyWarning = DifferentCompanyWarning(backup.Path);
            Raise(nameof(CompanyWarning));
            Message = CompanyWarning.Length > 0 ? ConfirmationText + " " + CompanyWarning : ConfirmationText;
            return;
        }
        // The count resets before any check can return. Any refusal below therefore needs two
        // fresh clicks before a restore is tried again.
        _confirmations = 0;
        if (_companyDbPath is not { Length: > 0 } db)
        {
            throw new InvalidOperationException("this company is not file-backed; there is nothing to restore over");
        }
        // The file is verified again here, not trusted from the row, because it can change between
        // listing and the second click.
        var problem = Backup.TryVerify(backup.Path);
        if (problem is { Length: > 0 })
        {
            Error = "restore refused: " + problem;
            return;
        }
        // The connection and every pooled handle must be released before the move, because an open
        // SQLite connection keeps the file and its -wal/-shm busy. After this point _store is
        // null, so RestoreEnabled and BackupEnabled read false until the shell re-opens the
        // company.
        CloseCompany();                                       // the file must be on disk, not in the pool
        var aside = db + ".pa_";
        try
        {
            MoveAside(db, aside);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Error = "restore refused: the live company file could not be moved aside (" + e.Message + "); nothing was restored";
            // MoveAside can fail after the main file has already moved but a -wal or -shm has not.
            // MoveBack then returns whatever did move, so the company is re-opened from its
            // original path.
            MoveBack(aside, db);
            // The company was closed above, so the session is asked to re-open it on every exit
            // path, failures included.
            ShellSession.RequestCompanyReopen(db);
            return;
        }
        var writer = new StringWriter();
        if (Backup.Restore(backup.Path, db, TextWriter.Null, writer) != 0)
        {
            Error = writer.ToString().Trim();
            // Backup.Restore's error text goes to Error before the original is moved back, so the
            // message reflects the restore failure, not the rollback.
            MoveBack(aside, db);               // put the original back — restore never leaves a hole if it can help it
            ShellSession.RequestCompanyReopen(db);
            return;
        }
        Restored = true;
        Error = string.Empty;
        Message = string.Format(CultureInfo.InvariantCulture,
            "Restored {0} (sha256 {1}) over {2}; the file it replaced is kept as {3}. The company is closed and re-opened.",
            backup.Path, Backup.Sha256Of(backup.Path), db, aside);
        ShellSession.RequestCompanyReopen(db);
    }

    /// <summary>A warning when the backup holds a company other than the open one; empty
    /// when the names agree or either is unknown.</summary>
    private string DifferentCompanyWarning(string backupFile)
    {
        string? name;
        try
        {
            // The backup is opened read-only with the session passphrase. If it cannot be opened,
            // that is reported in place of the name check.
            using var opened = CompanyStore.OpenReadOnly(backupFile, _passphrase);
            using var command = opened.Connection.CreateCommand();
            command.CommandText = "SELECT name FROM company ORDER BY id LIMIT 1";
            name = command.ExecuteScalar() as string;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SqliteException
                                   or WrongPassphraseException or InvalidOperationException)
        {
            // This text is still a non-empty warning, so it is appended to the confirmation line
            // like a real mismatch.
            return "the backup could not be opened to compare its company name";
        }
        // Names are compared ordinally, so a difference in case alone counts as another company.
        // An unknown name on either side gives no warning.
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(CompanyName)
            || string.Equals(name, CompanyName, StringComparison.Ordinal))
        {
            return string.Empty;
        }
        return string.Format(CultureInfo.InvariantCulture,
            "warning: this backup holds {0}, not {1}; restoring it replaces this company with that one",
            name, CompanyName);
    }

    /// <summary>Moves the live database and its <c>-wal</c> and <c>-shm</c> files aside
    /// to the <c>.pa_</c> side path, replacing any side file left from an earlier
    /// restore.</summary>
    private static void MoveAside(string db, string aside)
    {
        if (!File.Exists(db)) return;
        // An earlier restore's side file is deleted first, so only the most recent original is
        // kept as .pa_.
        if (File.Exists(aside)) File.Delete(aside);
        File.Move(db, aside);
        foreach (var suffix in new[] { "-wal", "-shm" })
            if (File.Exists(db + suffix)) File.Move(db + suffix, aside + suffix, overwrite: true);
    }

    /// <summary>Puts a moved-aside database and its <c>-wal</c> and <c>-shm</c> files back
    /// in place — the abort half of a restore.</summary>
    private static void MoveBack(string aside, string db)
    {
        try
        {
            // The original is moved back only when nothing occupies the live path and the side
            // file exists. A file already written to the live path is left as it is.
            if (!File.Exists(db) && File.Exists(aside)) File.Move(aside, db);
            foreach (var suffix in new[] { "-wal", "-shm" })
                if (File.Exists(aside + suffix)) File.Move(aside + suffix, db + suffix, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Nothing more to be done beyond what the failed restore already wrote.
        }
    }

    /// <summary>Disposes the connection this instance opened itself, never one it was
    /// given.</summary>
    public void Dispose()
    {
        // Only a store this instance opened is disposed. One passed to the constructor belongs to
        // the caller and is just let go.
        _owned?.Dispose();
        _store = null;
    }

    /// <summary>The shell reports a failed step through the error line.</summary>
    public void ReportError(string message) => Error = message;

    /// <summary>Closes the open company's connection and clears the connection pools —
    /// the restore's first step: an open connection would hold the file being moved.</summary>
    internal void CloseCompany()
    {
        _store?.Dispose();
        _store = null;
        // Disposing one connection returns its handle to the pool. Clearing every pool closes the
        // handles that would still lock the file.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
    }

    /// <summary>The open company's name, or the company file's own name after the
    /// connection is gone.</summary>
    private string ReadCompanyName()
    {
        // Once the connection is gone, the file name stands in for the company name, so backup
        // names and the title keep working.
        if (_store is null) return _companyDbPath is { Length: > 0 } p ? Path.GetFileNameWithoutExtension(p) : string.Empty;
        try
        {
            using var command = _store.Connection.CreateCommand();
            command.CommandText = "SELECT name FROM company ORDER BY id LIMIT 1";
            return command.ExecuteScalar() as string ?? string.Empty;
        }
        catch (Exception e) when (e is ObjectDisposedException or SqliteException)
        {
            return string.Empty;
        }
    }

    /// <summary>The company folder's own name, the prefix of the emergency copy.</summary>
    private string CompanyFolderName()
    {
        if (_companyDbPath is not { Length: > 0 } db) return "company";
        // For example, a company file in a folder named Acme gives the prefix "Acme".
        return Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(db)) ?? "")!;
    }

    /// <summary>Up to <see cref="MaxListed"/> backups: the chosen file first, then the
    /// chosen folder's files, newest first. Every file is verified; one that will not
    /// verify lists with its problem.</summary>
    private List<BackupRow> Rows()
    {
        var rows = new List<BackupRow>();
        if (_chosenFile is { Length: > 0 } chosen) rows.Add(RowFor(chosen));
        if (BackupFolder is not { Length: > 0 } folder) return rows;
        try
        {
            // Newest first, with ties broken by ordinal path so the order is stable. The chosen
            // file is skipped if it sits in the folder, and it counts toward MaxListed.
            foreach (var file in Directory.GetFiles(folder, "*.db")
                                          .OrderByDescending(StampUtc).ThenBy(f => f, StringComparer.Ordinal)
                                          .Where(f => !rows.Any(r => string.Equals(r.Path, f, StringComparison.Ordinal)))
                                          .Take(MaxListed - rows.Count))
            {
                rows.Add(RowFor(file));
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The folder itself cannot be read: the chosen-file row (when any) stands alone.
        }
        return rows;
    }

    /// <summary>Points the table at a backup file named by the common file dialog,
    /// whatever folder it lives in: the row is listed first, selected, and the next
    /// Restore is the first of two clicks.</summary>
    /// <exception cref="ArgumentException"><paramref name="backupFile"/> is empty.</exception>
    public void ChooseBackupFile(string backupFile)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(backupFile);
        _chosenFile = Path.GetFullPath(backupFile);
        _confirmations = 0;
        Refresh();
        // Refresh keeps any previous selection that is still listed, so the chosen row is selected
        // explicitly. Going through the setter raises the change events.
        if (Backups.FirstOrDefault(b => b.Path == _chosenFile) is { } row && !ReferenceEquals(row, _selectedBackup))
            SelectedBackup = row;
    }

    /// <summary>One backup-file row: verified and stamped.</summary>
    private static BackupRow RowFor(string file)
    {
        var problem = Backup.TryVerify(file);
        return new BackupRow
        {
            Path = file,
            CreatedUtc = StampUtc(file),
            Bytes = new FileInfo(file).Length,
            ManifestVerifies = problem is null,
            Problem = problem,
        };
    }

    /// <summary>The time a backup carries: the manifest's created_utc when it reads,
    /// else the backup file's own last-modified time.</summary>
    private static DateTime StampUtc(string file)
    {
        var created = Backup.ReadManifest(file)?.CreatedUtc;
        // RoundtripKind keeps a trailing Z as UTC rather than converting the stamp to local time.
        if (created is { Length: > 0 } && DateTime.TryParse(created, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed))
            return parsed;
        try { return File.GetLastWriteTimeUtc(file); }
        catch (IOException) { return DateTime.UnixEpoch; }
    }

    /// <summary>The file a store serves, null for an in-memory one.</summary>
    private static string? CompanyPathOf(CompanyStore store)
    {
        try
        {
            var path = store.FilePath;
            // SQLite names in-memory databases with a leading colon (":memory:"), so such a store
            // has no file to back up.
            return path.StartsWith(':') ? null : path;
        }
        catch (ObjectDisposedException) { return null; }
    }

    private T Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        field = value;
        Raise(name);
        return value;
    }

    private void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
}
