using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using TeldeFen.Core;
using TeldeFen.Store;

namespace TeldeFen.App.ViewModels;

/// <summary>
/// One pay date (pay_date row) in the company file.
/// Closed rows carry the state of their period snapshot: its path and its manifest verification.
/// Open rows are dates whose period is not closed yet.
/// </summary>
public sealed class PeriodPayDateRow
{
    public required long Id { get; init; }

    public required DateOnly Date { get; init; }

    public bool Closed { get; internal set; }

    public int EmployeesWithLines { get; internal set; }

    public int EmployeesWithTaxRun { get; internal set; }

    /// <summary>
    /// Number of employees with lines for this date but no tax run; Accept is enabled only while
    /// this is zero.
    /// </summary>
    public int MissingTaxRun { get; internal set; }

    /// <summary>Path of the period snapshot, or null if this pay date is not closed.</summary>
    public string? SnapshotPath { get; internal set; }

    /// <summary>Closed rows only: does the snapshot verify against its manifest?</summary>
    public bool? ManifestVerifies { get; internal set; }

    public string? SnapshotProblem { get; internal set; }

    public string SnapshotText => SnapshotPath ?? "(no snapshot)";

    /// <summary>
    /// Null for open rows, so the text stays empty; a failing closed row shows the problem reported
    /// by the verification, else a generic phrase.
    /// </summary>
    public string ManifestText
        => ManifestVerifies is null
            ? string.Empty
            : ManifestVerifies.Value ? "verifies" : SnapshotProblem ?? "does not verify";

    public string DateText => Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}

/// <summary>
/// Back end of the Accept Period screen (spec §4.4 step 7, Manual §11.4).
/// It owns no Avalonia type: it is a view over the company file the caller hands it, so the
/// window can pass the open store and a plain test can pass a :memory: one.
///
/// Accept stays disabled while any employee with lines for the selected pay date has no tax run.
/// </summary>
public sealed class AcceptPeriodViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly CompanyStore? _owned;
    private CompanyStore? _store;
    private string? _companyDbPath;
    private PeriodPayDateRow? _selectedPayDate;
    private string _lastMessage = string.Empty;
    private string? _lastSnapshotFile;
    private string _error = string.Empty;

    /// <summary>Pay dates whose period is still open.</summary>
    public ObservableCollection<PeriodPayDateRow> PayDates { get; } = new();

    public AcceptPeriodViewModel(CompanyStore store, string? companyDbPath = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        // A store whose path starts with ':' (such as :memory:) gets no company path, so
        // SnapshotDir is null and Accept refuses it.
        _companyDbPath = companyDbPath ?? CompanyPathOf(store);
        Refresh();
    }

    /// <summary>Opens the active company through the session, as Company Setup does.</summary>
    public AcceptPeriodViewModel()
    {
        var dbPath = ShellSession.CompanyDbPath;
        // A read-only or absent company leaves _store null: the screen lists nothing and Accept
        // throws.
        if (dbPath is { Length: > 0 } && ShellSession.IsWritable)
        {
            var store = ShellSession.OpenStore();
            if (store is not null)
            {
                // Only a store opened here is recorded in _owned, so Dispose closes it but never
                // one the caller passed in.
                _owned = store;
                _store = store;
                _companyDbPath = dbPath;
            }
        }

        Refresh();
    }

    /// <summary>Pay dates already accepted.</summary>
    public IReadOnlyList<PeriodPayDateRow> ClosedDates => LoadRows(closed: true);

    public PeriodPayDateRow? SelectedPayDate
    {
        get => _selectedPayDate;
        set
        {
            // Reference comparison: Refresh builds new row objects, so a reloaded row with the
            // same Id still counts as a change.
            if (!ReferenceEquals(_selectedPayDate, value))
            {
                _selectedPayDate = value;
                Raise();
                // The dependent texts derive from the selection and have no setters, so they are
                // raised here by name.
                Raise(nameof(AcceptEnabled));
                Raise(nameof(MissingText));
                Raise(nameof(ConfirmationText));
            }
        }
    }

    /// <summary>Accept needs a writable company and no open blockers.</summary>
    public bool AcceptEnabled => _store is not null && SelectedPayDate is { MissingTaxRun: 0 };

    public string MissingText
        => SelectedPayDate is { } selected
            ? selected.MissingTaxRun != 0
                ? string.Format(
                    CultureInfo.InvariantCulture,
                    "{0} employee(s) still missing a tax run - Accept is disabled until the tax run has run for all of them",
                    selected.MissingTaxRun)
                : "every employee with lines has a tax run"
            : string.Empty;

    /// <summary>
    /// The PeriodBackups folder next to the company file, where the period snapshot is written.
    /// Null for a company that was never given a file.
    /// </summary>
    public string? SnapshotDir
    {
        get
        {
            var dbPath = _companyDbPath;
            return dbPath is { Length: > 0 }
                ? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dbPath))!, "PeriodBackups")
                : null;
        }
    }

    /// <summary>What the Accept button says it will do (Manual §11.4).</summary>
    public string ConfirmationText
        => SelectedPayDate is { } selected
            ? string.Format(
                CultureInfo.InvariantCulture,
                "Accept closes {0}. The period snapshot will be written to {1}/",
                selected.DateText,
                SnapshotDir ?? "(in memory - this company is not file-backed)")
            : "Choose a pay date first.";

    public string LastMessage
    {
        get => _lastMessage;
        private set { _lastMessage = value; Raise(); }
    }

    public string? LastSnapshotFile
    {
        get => _lastSnapshotFile;
        private set { _lastSnapshotFile = value; Raise(); }
    }

    public string Error
    {
        get => _error;
        private set { _error = value; Raise(); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void Refresh()
    {
        if (_store is null)
        {
            PayDates.Clear();
            return;
        }

        // Load before clearing, so a failing query leaves the previous list in place.
        var rows = LoadRows(closed: false);
        PayDates.Clear();
        foreach (var row in rows)
        {
            PayDates.Add(row);
        }

        // Rows are new objects after a reload, so Contains fails for the old selection and it
        // falls back to the first open date, or null if none remain.
        if (_selectedPayDate is null || !PayDates.Contains(_selectedPayDate))
        {
            _selectedPayDate = PayDates.FirstOrDefault();
            Raise(nameof(SelectedPayDate));
        }

        Raise(nameof(AcceptEnabled));
        Raise(nameof(MissingText));
        Raise(nameof(ConfirmationText));
        Raise(nameof(ClosedDates));
    }

    /// <summary>
    /// Accepts the period through PayRun.Accept, which writes the period snapshot into SnapshotDir,
    /// and reports the snapshot file with its SHA-256.
    ///
    /// Returns the message the window shows. Throws InvalidOperationException when no writable
    /// company is open, no pay date is chosen, the pay date is unknown or the company is not file-backed.
    /// </summary>
    public string Accept(long? payDateId = null)
    {
        if (_store is null)
        {
            throw new InvalidOperationException("no writable company is open");
        }

        // An explicit id wins over the selection, letting callers accept a date without touching
        // the UI.
        var id = payDateId ?? SelectedPayDate?.Id
                 ?? throw new InvalidOperationException("no pay date is selected");
        var selected = PayDates.FirstOrDefault(p => p.Id == id)
                       ?? ClosedDates.FirstOrDefault(p => p.Id == id)
                       ?? throw new InvalidOperationException($"pay date {id} is not in this company file");
        var snapshotDir = SnapshotDir
            ?? throw new InvalidOperationException(
                "accepting a period writes its snapshot next to the company file; this company is not file-backed");

        // Any exception from PayRun.Accept propagates before LastSnapshotFile, Error or
        // LastMessage change.
        TeldeFen.Core.PayRun.Accept(_store, id, snapshotDir);

        var path = TeldeFen.Core.PayRun.PeriodSnapshotFile(_store, id);
        LastSnapshotFile = path;
        Error = string.Empty;

        // The digest is left empty when no snapshot file exists rather than throwing after a
        // successful accept.
        var digest = !string.IsNullOrEmpty(path) && File.Exists(path)
            ? Backup.Sha256Of(path)
            : string.Empty;
        LastMessage = string.Format(
            CultureInfo.InvariantCulture,
            "Pay period {0} accepted. Snapshot {1} sha256 {2}",
            selected.DateText,
            path ?? "(no file)",
            digest);

        // The accepted date leaves the open list, so the selection moves on and ClosedDates is
        // raised.
        Refresh();
        return LastMessage;
    }

    /// <summary>Shows a message in the error banner.</summary>
    /// <param name="message">The text to show, such as a caught exception message.</param>
    public void ReportError(string message) => Error = message;

    public void Dispose()
    {
        _owned?.Dispose();
        // Nulling _store makes AcceptEnabled false and Refresh, LoadRows and Accept behave as with
        // no company.
        _store = null;
    }

    private List<PeriodPayDateRow> LoadRows(bool closed)
    {
        var rows = new List<PeriodPayDateRow>();
        if (_store is null)
        {
            return rows;
        }

        using var command = _store.Connection.CreateCommand();
        command.CommandText =
            "SELECT id, pay_date, period_closed FROM pay_date ORDER BY pay_date, id";
        var dates = new List<(long Id, DateOnly Date, bool Period)>();
        // The reader is drained and closed before PeriodReadiness runs further commands on the
        // same connection.
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                dates.Add((
                    reader.GetInt64(0),
                    DateOnly.ParseExact(reader.GetString(1), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                    reader.GetInt64(2) != 0));
            }
        }

        foreach (var (id, date, period) in dates)
        {
            if (period != closed)
            {
                continue;
            }

            var readiness = TeldeFen.Core.PayRun.PeriodReadiness(_store, id);
            var row = new PeriodPayDateRow
            {
                Id = id,
                Date = date,
                Closed = period,
                EmployeesWithLines = readiness.EmployeesWithLines.Count,
                EmployeesWithTaxRun = readiness.EmployeesWithTaxRun.Count,
                MissingTaxRun = readiness.EmployeesMissingTaxRun.Count,
            };
            if (period)
            {
                row.SnapshotPath = TeldeFen.Core.PayRun.PeriodSnapshotFile(_store, id);
                var problem = TeldeFen.Core.PayRun.VerifyPeriodSnapshot(_store, id);
                row.ManifestVerifies = problem is null;
                row.SnapshotProblem = problem;
            }

            rows.Add(row);
        }

        return rows;
    }

    private static string? CompanyPathOf(CompanyStore store)
    {
        try
        {
            var path = store.FilePath;
            // SQLite in-memory names such as :memory: start with ':'; those are treated as not
            // file-backed.
            return path.StartsWith(':') ? null : path;
        }
        catch (ObjectDisposedException)
        {
            return null;
        }
    }

    private void Raise([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
