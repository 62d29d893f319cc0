using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using TeldeFen.Engine;
using TeldeFen.Store;
using Core = TeldeFen.Core;

namespace TeldeFen.App.ViewModels;

/// <summary>
/// An employee opened for editing: the id, the employee number and the full name.
/// </summary>
public sealed record EditEmployee(long Id, string EmployeeNumber, string FullName);

/// <summary>
/// One choice in the setup lists — racial, gender, marital, tax-year, banking,
/// allowance and deduction types — shown as its description and filed by its
/// kind and, where the table has one, code.
/// </summary>
public sealed record SetupTypeChoice(string Kind, string Description, int? Code)
{
    /// <summary>"kind · description" — how a choice reads in the picker.</summary>
    public string Label => Kind + " · " + Description;
}

/// <summary>
/// The pay dates of one cycle: the cycle picker, the pay-date list, date and
/// period fields, add and delete (only a deletable pay date may go), and the
/// suggested next pay date, which fills the date and period fields on each reload.
/// </summary>
public sealed class PayDateSelectionViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly CompanyStore _store;
    private PayCycleOption? _selectedCycle;
    private Core.PayDateRow? _selectedDate;
    private bool _disposed;
    private string _dateText = string.Empty;
    private string _periodText = string.Empty;
    private string _nextDateText = string.Empty;
    private string _status = string.Empty;

    public event PropertyChangedEventHandler? PropertyChanged;

    public PayDateSelectionViewModel(CompanyStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        LoadCycles();
    }

    public ObservableCollection<PayCycleOption> Cycles { get; } = new();

    public ObservableCollection<Core.PayDateRow> Dates { get; } = new();

    public string Status
    {
        get => _status;
        private set => Set(ref _status, value);
    }

    /// <summary>
    /// Open a pay-date window straight from a company file (and passphrase)
    /// via <see cref="CompanyStore.Open(string)"/>.
    /// </summary>
    public static PayDateSelectionViewModel ForCompanyFile(string companyDbPath, string? passphrase = null)
    {
        // With no passphrase the one-argument open is used, so a null passphrase is never passed
        // to the store.
        var store = passphrase is null
            ? CompanyStore.Open(companyDbPath)
            : CompanyStore.Open(companyDbPath, passphrase);
        // The session actor is set before the view model loads anything, so the first reads
        // already run under it.
        store.Actor = ShellSession.Actor;
        return new PayDateSelectionViewModel(store);
    }

    /// <summary>The cycle whose dates show below; switching it reloads.</summary>
    public PayCycleOption? SelectedCycle
    {
        get => _selectedCycle;
        set
        {
            if (Set(ref _selectedCycle, value))
            {
                // Clearing the date before Reload keeps a row from the previous cycle from staying
                // selected while the new list loads.
                _selectedDate = null;
                Raise(nameof(SelectedDate));
                Reload();
            }
        }
    }

    public Core.PayDateRow? SelectedDate
    {
        get => _selectedDate;
        set
        {
            if (Set(ref _selectedDate, value))
                Raise(nameof(CanDelete));
        }
    }

    public string DateText
    {
        get => _dateText;
        set => Set(ref _dateText, value);
    }

    public string PeriodText
    {
        get => _periodText;
        set => Set(ref _periodText, value);
    }

    public string NextDateText
    {
        get => _nextDateText;
        private set => Set(ref _nextDateText, value);
    }

    /// <summary>Only a pay date the store marks deletable may go.</summary>
    public bool CanDelete => SelectedDate is { CanDelete: true };

    public void AddNext()
    {
        Try(() =>
        {
            if (SelectedCycle is null)
                throw new InvalidOperationException("choose a pay cycle first.");
            // Only the exact yyyy-MM-dd form is accepted after trimming. Something like
            // "2024-7-31" is rejected.
            if (!DateOnly.TryParseExact(DateText.Trim(), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                throw new InvalidOperationException($"'{DateText}' is not a date; type it as yyyy-MM-dd.");
            // A blank period defaults to the year and month of the date, so 2024-07-31 is filed
            // under "2024-07".
            var period = string.IsNullOrWhiteSpace(PeriodText)
                ? date.ToString("yyyy-MM", CultureInfo.InvariantCulture)
                : PeriodText.Trim();
            Core.PayDates.Add(_store, SelectedCycle.Id, date, period);
            Reload();
            // Reload runs before this message, so any status it set along the way is replaced by
            // the add confirmation.
            Status = $"{date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)} added to the {SelectedCycle.Type} cycle.";
        });
    }

    public void DeleteSelected()
    {
        Try(() =>
        {
            if (SelectedDate is null)
                throw new InvalidOperationException("choose a pay date to delete.");
            Core.PayDates.Delete(_store, SelectedDate.Id);
            Reload();
            Status = "Pay date deleted.";
        });
    }

    private void LoadCycles()
    {
        Try(() =>
        {
            Cycles.Clear();
            using (var command = _store.Connection.CreateCommand())
            {
                command.CommandText = "SELECT id, type, description FROM pay_cycle ORDER BY id";
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    var type = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                    var description = reader.IsDBNull(2) ? string.Empty : reader.GetString(2);
                    Cycles.Add(new PayCycleOption(reader.GetInt64(0), type,
                        description.Length == 0 ? type : type + " - " + description));
                }
            }
            // The backing field is set directly so the SelectedCycle setter does not reload a
            // second time. Reload is then called once, explicitly.
            _selectedCycle = Cycles.FirstOrDefault();
            Raise(nameof(SelectedCycle));
            Reload();
        });
    }

    private void Reload()
    {
        Try(() =>
        {
            if (SelectedCycle is null)
            {
                Dates.Clear();
                NextDateText = string.Empty;
                return;
            }
            var rows = Core.PayDates.List(_store, SelectedCycle.Id);
            Dates.Clear();
            foreach (var row in rows)
                Dates.Add(row);
            // After every reload the first date is selected, or null when the list is empty. So
            // CanDelete is raised as well, because it depends on the selection.
            _selectedDate = Dates.FirstOrDefault();
            Raise(nameof(SelectedDate));
            Raise(nameof(CanDelete));

            // The suggestion overwrites whatever the user typed in the date and period fields on
            // every reload, including the reload after an add or delete.
            NextDateText = SuggestNext();
            if (NextDateText.Length > 0)
            {
                DateText = NextDateText;
                // The period is the year and month of the suggested date, e.g. 2024-03-25 gives
                // "2024-03".
                PeriodText = DateOnly.ParseExact(NextDateText, "yyyy-MM-dd",
                    CultureInfo.InvariantCulture).ToString("yyyy-MM", CultureInfo.InvariantCulture);
            }
        });
    }

    /// <summary>
    /// The suggested next pay date for the selected cycle. Empty when the cycle
    /// has no pay dates or none can be suggested.
    /// </summary>
    private string SuggestNext()
    {
        // A cycle with no pay dates gets no suggestion, so the store is not asked for a next date.
        if (SelectedCycle is null || Dates.Count == 0)
            return string.Empty;
        try
        {
            var next = Core.PayDates.Next(_store, SelectedCycle.Id);
            return next.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        catch (InvalidOperationException ex)
        {
            Status = ex.Message;
            return string.Empty;
        }
    }

    private void Try(Action action)
    {
        try
        {
            action();
        }
        catch (Exception exception) when (exception is InvalidOperationException
            or SqliteException or FormatException)
        {
            Status = exception.Message;
        }
    }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // No event fires when the value is unchanged. Callers rely on the false return to skip
        // reloads and recalculations.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public void Dispose()
    {
        // Dispose may be called more than once. The store is disposed only on the first call,
        // since this view model owns it.
        if (_disposed)
            return;
        _disposed = true;
        _store.Dispose();
    }
}

/// <summary>
/// One date in the pay-date picker — the id under the date, whether its period
/// is closed, and the company rounding.
/// </summary>
public sealed record PayDateChoice(long Id, DateOnly Date, bool PeriodClosed, RoundingMode Mode)
{
    /// <summary>The date as yyyy-MM-dd, for a picker.</summary>
    public string Label => Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
};

/// <summary>
/// One line of a calculated pay run's transaction grid. Unit, times and the
/// payslip tick are the editable cells; PAYE, UIF and lump-sum tax lines are
/// locked against edits. Total follows unit × times and the rounding mode.
/// </summary>
public sealed class PayRollLineRow : INotifyPropertyChanged
{
    private decimal _unit;
    private decimal _times;
    private decimal _total;
    private bool _showOnPayslip = true;

    public PayRollLineRow(string kind, int? code, string description, decimal unit,
        decimal times, decimal total, bool showOnPayslip, RoundingMode mode)
    {
        Kind = kind;
        Code = code;
        Description = description;
        Mode = mode;
        _unit = unit;
        _times = times;
        _total = total;
        _showOnPayslip = showOnPayslip;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Kind { get; }

    public bool IsNew { get; init; }

    public long? Id { get; init; }

    public int? Code { get; }

    public string Description { get; }

    public RoundingMode Mode { get; }

    public decimal Unit
    {
        get => _unit;
        set
        {
            // A locked line ignores writes to Unit and Times without raising any change, and its
            // total is never recalculated from the grid.
            if (!IsLocked && Set(ref _unit, value))
                Recalculate();
        }
    }

    public decimal Times
    {
        get => _times;
        set
        {
            if (!IsLocked && Set(ref _times, value))
                Recalculate();
        }
    }

    public decimal Total
    {
        get => _total;
        private set
        {
            // TotalText is raised next to Total so a cell bound to the formatted text refreshes.
            // It has no field of its own to notify from.
            if (Set(ref _total, value))
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TotalText)));
        }
    }

    public bool ShowOnPayslip
    {
        get => _showOnPayslip;
        set => Set(ref _showOnPayslip, value);
    }

    /// <summary>
    /// The total is always shown with two decimals and a dot separator whatever the culture, e.g.
    /// 1234.5 shows as "1234.50".
    /// </summary>
    public string TotalText => Total.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// A line is locked when its code matches PAYE or UIF, or when its trimmed description matches
    /// one of the locked names in any letter case. So "  paye " is locked even with no code.
    /// </summary>
    public bool IsLocked =>
        Code is PayeCode or UifCode
        || Array.Exists(LockedDescriptions, n =>
            string.Equals(n, Description.Trim(), StringComparison.OrdinalIgnoreCase));

    public bool IsEditable => !IsLocked;

    /// <summary>
    /// Total is derived only here, so a line built with a total that differs from unit × times
    /// keeps that total until unit or times changes.
    /// </summary>
    private void Recalculate() =>
        Total = Money.Round2(_unit * _times, Mode);

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }

    private const int PayeCode = 4102;
    private const int UifCode = 1000;
    private static readonly string[] LockedDescriptions = { "PAYE", "UIF", "LUMPSUM TAX" };
}
