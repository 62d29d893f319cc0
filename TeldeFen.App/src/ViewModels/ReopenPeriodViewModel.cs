using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using Microsoft.Data.Sqlite;
using TeldeFen.Core;
using TeldeFen.Store;

namespace TeldeFen.App.ViewModels;

/// <summary>The Re-open period tab's form state: pick a closed pay date, review its verified
/// snapshot, and re-open the period — the month-end is undone.</summary>
public sealed class ReopenPeriodViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Set only when this instance opened the store itself; a store passed to the constructor is
    /// never disposed here.
    /// </summary>
    private readonly CompanyStore? _owned;
    private CompanyStore? _store;
    private readonly string? _companyDbPath;
    private PeriodPayDateRow? _selectedDate;
    private int _confirmations;
    public event PropertyChangedEventHandler? PropertyChanged;

    private string _message = "";
    private bool _restored;

    /// <param name="store">The open company file; must be writable.</param>
    /// <param name="companyDbPath">The file's own path, which the Companies switch re-binds after a restore; defaults to <paramref name="store"/>'s file path.</param>
    public ReopenPeriodViewModel(CompanyStore store, string? companyDbPath = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        // An in-memory store has a path starting with ':', so it yields null and no reopen request
        // is sent.
        _companyDbPath = companyDbPath ?? CompanyPathOf(store);
        Refresh();
    }

    /// <summary>The parameterless constructor: opens the session's company file when it is
    /// writable; otherwise the view stays empty.</summary>
    public ReopenPeriodViewModel()
    {
        var path = ShellSession.CompanyDbPath;
        if (path is { Length: > 0 } && ShellSession.IsWritable && ShellSession.OpenStore() is { } owned)
        {
            _owned = owned;
            _store = owned;
            _companyDbPath = path;
        }
        Refresh();
    }

    /// <summary>The closed pay dates of this company with their snapshot verdicts, in pay-period
    /// order (pay_date, id). Rows whose snapshot does not verify keep the reason.</summary>
    public ObservableCollection<PeriodPayDateRow> ClosedDates { get; } = [];

    public PeriodPayDateRow? SelectedDate
    {
        get => _selectedDate;
        set
        {
            // Compared by reference, so reselecting the same row object keeps an armed
            // confirmation.
            if (!ReferenceEquals(_selectedDate, value))
            {
                _selectedDate = value;
                _confirmations = 0; // a new selection re-starts the two-step confirm
                Raise();
                Raise(nameof(ReopenEnabled));
            }
        }
    }

    /// <summary>True only while the selected row is a closed pay date whose snapshot verified
    /// against its manifest; the button is greyed out otherwise.</summary>
    public bool ReopenEnabled => _store != null
        && SelectedDate is { Closed: true, ManifestVerifies: true };

    /// <summary>The open company file's own path, which the Companies switch re-binds after a
    /// restore; null when this view wasn't opened from a company file on disk.</summary>
    public string? CompanyReopenPath => _companyDbPath;

    /// <summary>True once a restore wrote the snapshot back over the live company file
    /// (requested for the host to switch the store).</summary>
    public bool Restored
    {
        get => _restored;
        private set
        {
            _restored = value;
            Raise();
        }
    }

    /// <summary>The feedback line under the grid: the confirmation question, the restored
    /// summary, or an error.</summary>
    public string Message
    {
        get => _message;
        private set
        {
            _message = value;
            Raise();
        }
    }

    // ---- Queries -----------------------------------------------------------------------

    /// <summary>Re-reads the closed pay dates and their verification verdicts — call after the
    /// file is opened, and after a re-open posts. With no company open, clears.</summary>
    public void Refresh()
    {
        if (_store == null)
        {
            ClosedDates.Clear();
            return;
        }
        var rows = Rows();
        ClosedDates.Clear();
        foreach (var row in rows)
        {
            ClosedDates.Add(row);
        }
        // When the old row is gone, the first row is picked and any armed confirmation is dropped.
        if (_selectedDate is null || !ClosedDates.Contains(_selectedDate))
        {
            _selectedDate = ClosedDates.FirstOrDefault();
            _confirmations = 0;
            Raise(nameof(SelectedDate));
        }
        Raise(nameof(ReopenEnabled));
    }

    /// <summary>The verified-snapshot verdict for a closed pay date — null when the snapshot
    /// verifies, otherwise why not.</summary>
    public string? VerifySnapshot(long payDateId)
        => _store == null ? "no company is open" : PayRun.VerifyPeriodSnapshot(_store, payDateId);

    /// <summary>Re-opens the selected closed pay date in two steps: the first call arms the
    /// confirmation and returns (a destructive action is never one call); the second re-opens
    /// the period from its snapshot and asks the host to switch to the company file.</summary>
    public void ConfirmReopen()
    {
        if (_store == null)
        {
            throw new InvalidOperationException("no writable company is open");
        }
        var photo = SelectedDate;
        // The first call only arms the confirmation and shows the question. It also arms when
        // nothing is selected, so the next call throws.
        if (_confirmations == 0)
        {
            _confirmations = 1;
            Message = photo == null
                ? "Nothing is selected: choose a closed pay date to re-open."
                : $"Re-open {photo.DateText}? This restores {photo.SnapshotText} over the company file {(_companyDbPath ?? "(this company file)")}; everything done since the close is lost. Click Re-open again to confirm.";
        }
        else
        {
            // Disarmed before the reopen, so a failing Reopen still needs two clicks to retry.
            _confirmations = 0;
            if (photo == null)
            {
                throw new InvalidOperationException("no closed pay date is selected");
            }
            // Runs before Refresh so the list reflects the restored file.
            PayRun.Reopen(_store, photo.Id);
            Restored = true;
            Message = $"Pay period {photo.DateText} re-opened from {photo.SnapshotPath ?? "(the snapshot)"}. The company is closed and re-opened.";
            Refresh();
            // The file under the live connection was replaced: ask the shell to switch the
            // store to this file.
            if (_companyDbPath is { Length: > 0 } path)
            {
                ShellSession.RequestCompanyReopen(path);
            }
        }
    }

    public void Dispose()
    {
        _owned?.Dispose();
        // Clearing _store makes ReopenEnabled false and Refresh empty after dispose, even when the
        // store was not owned.
        _store = null;
    }

    private List<PeriodPayDateRow> Rows()
    {
        var rows = new List<PeriodPayDateRow>();
        if (_store == null)
        {
            return rows;
        }
        using (var command = _store.Connection.CreateCommand())
        {
            // pay_date is read as yyyy-MM-dd text; ParseExact throws on any other form.
            command.CommandText = "SELECT id, pay_date FROM pay_date WHERE period_closed = 1 "
                + "ORDER BY pay_date, id";
            var dates = new List<(long Id, DateOnly Date)>();
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    dates.Add((reader.GetInt64(0),
                        DateOnly.ParseExact(reader.GetString(1), "yyyy-MM-dd",
                            CultureInfo.InvariantCulture)));
                }
            }
            // Ids are gathered first so the reader is closed before the snapshot checks run their
            // own queries on the same connection.
            foreach (var (id, date) in dates)
            {
                var problem = PayRun.VerifyPeriodSnapshot(_store, id);
                rows.Add(new PeriodPayDateRow
                {
                    Id = id,
                    Date = date,
                    Closed = true,
                    SnapshotPath = PayRun.PeriodSnapshotFile(_store, id),
                    ManifestVerifies = problem == null,
                    SnapshotProblem = problem,
                });
            }
        }
        return rows;
    }

    /// <summary>The open file's own path; null when the path starts with ':' (not a file on
    /// disk) or the store is already disposed.</summary>
    private static string? CompanyPathOf(CompanyStore store)
    {
        try
        {
            var path = store.FilePath;
            return path.StartsWith(':') ? null : path;
        }
        catch (ObjectDisposedException)
        {
            return null;
        }
    }

    private void Raise([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
