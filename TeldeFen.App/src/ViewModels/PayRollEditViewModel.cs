/*
 * Edits one employee's payroll lines on one pay date and writes them back. Pay dates and setup
 * types load first, and the first pay date is selected. Choosing a pay date reloads its employees
 * and clears the employee; choosing an employee loads that employee's lines. Adding, removing and
 * changing lines stays in memory, and net pay is recomputed as lines change. Save runs pending
 * deletes and writes every unlocked line with its detail rows in one transaction, then saves UIF
 * and reloads the lines.
 */
namespace TeldeFen.App.ViewModels;

using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using TeldeFen.Engine;
using TeldeFen.Store;

/// <summary>
/// Edits the payroll a pay date <b>has</b>: add or remove an employee's lines and
/// the net pay follows.
///
/// <para>A pay date whose period is closed is <b>not</b> editable.</para>
///
/// <para>Writes go to <c>payroll_line</c> and the <c>payroll_detail_*</c> tables
/// it doubles onto.</para>
/// </summary>
public sealed class PayRollEditViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// When null, every list stays empty and IsReadOnly is always true.
    /// </summary>
    private readonly CompanyStore? _store;
    /// <summary>
    /// Decides whether Dispose disposes the store; the path constructor always passes true.
    /// </summary>
    private readonly bool _ownsStore;

    private List<PayDateChoice> _payDates = new();
    private List<EditEmployee> _employees = new();
    private PayDateChoice? _selectedPayDate;
    private EditEmployee? _selectedEmployee;
    /// <summary>
    /// Rows removed since the last load that already had an id. Save deletes them, and any reload
    /// or commit clears the list.
    /// </summary>
    private readonly List<PayRollLineRow> _removedLines = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<PayRollLineRow> Lines { get; } = new();

    public PayRollEditViewModel(CompanyStore? store = null, bool ownsStore = true)
    {
        _store = store;
        _ownsStore = ownsStore;
        // Runs at construction, so the first pay date and its employees are loaded before any
        // binding reads them.
        ReloadPayDates();
    }

    public PayRollEditViewModel(string companyDbPath, string? passphrase = null)
        : this(OpenWritable(companyDbPath, passphrase), ownsStore: true) { }

    private static CompanyStore OpenWritable(string companyDbPath, string? passphrase)
    {
        var store = passphrase is null ? CompanyStore.Open(companyDbPath) : CompanyStore.Open(companyDbPath, passphrase);
        store.Actor = ShellSession.Actor;
        return store;
    }

    public IReadOnlyList<PayDateChoice> PayDates => _payDates;

    public PayDateChoice? SelectedPayDate
    {
        get => _selectedPayDate;
        set
        {
            // Reference equality: setting the same instance again reloads nothing, but an equal
            // record from a new query does reload.
            if (ReferenceEquals(_selectedPayDate, value)) return;
            _selectedPayDate = value;
            ReloadEmployees();
            // Clearing the employee runs ReloadLines, so switching pay date drops any unsaved
            // edits and pending removals.
            SelectedEmployee = null;
            Raise(nameof(SelectedPayDate), nameof(IsReadOnly), nameof(ReadOnlyBanner));
        }
    }

    public IReadOnlyList<EditEmployee> Employees => _employees;

    public EditEmployee? SelectedEmployee
    {
        get => _selectedEmployee;
        set
        {
            if (ReferenceEquals(_selectedEmployee, value)) return;
            _selectedEmployee = value;
            // Reloading clears Lines and _removedLines, so unsaved edits to the previous employee
            // are discarded.
            ReloadLines();
            Raise(nameof(SelectedEmployee));
        }
    }

    /// <summary>True when there is no store or pay date, or the selected pay date's
    /// period is closed -- nothing on it is editable.</summary>
    public bool IsReadOnly => _store is null || _selectedPayDate?.PeriodClosed != false;

    /// <summary>
    /// Empty when editable; otherwise the closed-period message when a pay date is selected, or the
    /// no-pay-date message.
    /// </summary>
    public string ReadOnlyBanner => !IsReadOnly ? string.Empty
        : _selectedPayDate is not null ? $"Pay date {_selectedPayDate.Label} is closed. Re-open the period before editing."
        : "Nothing to edit - no pay date.";

    public IReadOnlyList<SetupTypeChoice> SetupTypes => _setupTypes;
    /// <summary>
    /// Filled only by ReloadPayDates, alongside the pay dates.
    /// </summary>
    private List<SetupTypeChoice> _setupTypes = new();

    /// <summary>
    /// Has no change notification; AddLine only reads it at call time.
    /// </summary>
    public SetupTypeChoice? SelectedSetupType { get; set; }

    public void AddLine()
    {
        var type = SelectedSetupType;
        if (type is null || IsReadOnly || SelectedEmployee is null) return;
        // A new row starts at unit 0, times 1, total 0, shown on the payslip. It takes the pay
        // date's rounding mode and has no id, so Save inserts it.
        AddRow(new PayRollLineRow(type.Kind, type.Code, type.Description,
                                  0m, 1m, 0m, true, RoundingMode) { IsNew = true });
    }

    public void RemoveLine(PayRollLineRow row)
    {
        // Locked rows can be neither removed nor written by Save.
        if (IsReadOnly || row.IsLocked) return;
        row.PropertyChanged -= OnLineChanged;
        Lines.Remove(row);
        // A row added and removed before saving has no id, so it is simply dropped with nothing to
        // delete.
        if (row.Id is not null) _removedLines.Add(row);
        RaiseNetPay();
    }

    /// <summary>
    /// Exact (the Engine default) is used when no pay date is selected.
    /// </summary>
    private RoundingMode RoundingMode => _selectedPayDate?.Mode ?? RoundingMode.Exact;

    public bool CanSave => !IsReadOnly;

    public void Save()
    {
        // Save needs a store, a selected pay date and employee, and an editable period; otherwise
        // it does nothing.
        if (IsReadOnly || _store is not { } store || _selectedPayDate is not { } pd || _selectedEmployee is not { } emp) return;

        // Invariant yyyy-MM-dd text, the same form the pay_date columns are matched against.
        var dateText = pd.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        // Deletes and writes commit together; an exception before Commit disposes the transaction
        // uncommitted and keeps _removedLines for a retry.
        using var tx = store.Connection.BeginTransaction();
        // Deletes run first. A remaining line that shares a removed line's description loses its
        // detail row here and gets it re-inserted by WriteDetailRows.
        foreach (var row in _removedLines) DeleteLine(store, tx, emp.Id, dateText, row);
        foreach (var row in Lines.Where(l => !l.IsLocked))
        {
            WriteLine(store, tx, emp.Id, dateText, row);
            WriteDetailRows(store, tx, emp.Id, dateText, row);
        }
        tx.Commit();
        _removedLines.Clear();

        // Runs after the commit, outside the transaction.
        TeldeFen.Core.PayRun.SaveUif(store, pd.Id, emp.Id);

        // The lines are read back from the file, so an added line carries its new id (the next
        // Save updates it rather than adding it again) and UIF and net pay are the saved ones.
        ReloadLines();
    }

    // Updates the line a pay date already has, or inserts a new one.
    private static void WriteLine(CompanyStore store, SqliteTransaction tx, long employeeId, string dateText, PayRollLineRow row)
    {
        // An existing line updates only unit, times, total and the payslip flag; its kind, code
        // and description are left as stored.
        if (row.Id is { } lineId)
        {
            Exec(store, tx, @"UPDATE payroll_line SET unit = $u, times = $t, total = $tt, show_on_payslip = $s WHERE id = $id",
                ("$u", row.Unit), ("$t", row.Times), ("$tt", row.Total),
                ("$s", row.ShowOnPayslip ? 1L : 0L), ("$id", lineId));
            return;
        }
        const string sql = @"INSERT INTO payroll_line (employee_id, pay_date, kind, code, description, unit, times, total, show_on_payslip)
VALUES ($e, $d, $k, $c, $desc, $u, $t, $tt, $s)";
        Exec(store, tx, sql,
            ("$e", employeeId), ("$d", dateText), ("$k", row.Kind), ("$c", (object?)row.Code ?? DBNull.Value),
            ("$desc", row.Description), ("$u", row.Unit), ("$t", row.Times), ("$tt", row.Total),
            ("$s", row.ShowOnPayslip ? 1L : 0L));
    }

    private static void WriteDetailRows(CompanyStore store, SqliteTransaction tx, long employeeId, string dateText, PayRollLineRow row)
    {
        // Ordinal, case-sensitive match: any kind other than exactly "earning" goes to the
        // deduction table.
        var isEarning = string.Equals(row.Kind, "earning", StringComparison.Ordinal);
        var detail = isEarning ? "payroll_detail_earning" : "payroll_detail_deduction";

        // Only the stored description is trimmed before both sides are upper-cased. A stored "
        // Bonus " matches "bonus", but a stored "Bonus" does not match " bonus".
        var touched = Exec(store, tx, $@"UPDATE {detail} SET rate = $u, quantity = $t, total = $tt WHERE employee_id = $e AND pay_date = $d AND upper(trim(description)) = upper($desc)",
            ("$u", row.Unit), ("$t", row.Times), ("$tt", row.Total),
            ("$e", employeeId), ("$d", dateText), ("$desc", row.Description));

        // The earning insert sets taxable to 1 and takes pnt_taxable from earning_type, null when
        // no type matches. The deduction insert takes before_tax from deduction_type, defaulting
        // to 0.
        if (touched == 0)
        {
            // No detail row matched the description; add one, taxed as its setup type says.
            Exec(store, tx, isEarning
                ? @"INSERT INTO payroll_detail_earning (employee_id, pay_date, description, rate, quantity, total, taxable, pnt_taxable, irp5_code)
VALUES ($e, $d, $desc, $u, $t, $tt, 1, (SELECT pnt_taxable FROM earning_type WHERE upper(trim(description)) = upper($desc)), $c)"
                : @"INSERT INTO payroll_detail_deduction (employee_id, pay_date, description, rate, quantity, total, before_tax, irp5_code, fringe_benefit)
VALUES ($e, $d, $desc, $u, $t, $tt, COALESCE((SELECT pre_tax FROM deduction_type WHERE upper(trim(description)) = upper($desc)), 0), $c, 0)",
                ("$e", employeeId), ("$d", dateText), ("$desc", row.Description),
                ("$u", row.Unit), ("$t", row.Times), ("$tt", row.Total), ("$c", (object?)row.Code ?? DBNull.Value));
        }

        // The tax detail row is written as Initialise writes it for a line of this kind: updated
        // when the description has one, added when not, none for an after-tax deduction.
        TeldeFen.Core.PayRun.SaveTaxableRow(store, employeeId, dateText, row.Kind, row.Description, row.Code, row.Total, row.Mode);
    }

    private static void DeleteLine(CompanyStore store, SqliteTransaction tx, long employeeId, string dateText, PayRollLineRow row)
    {
        // New rows have no id, so only their detail rows are deleted.
        if (row.Id is { } lineId)
            Exec(store, tx, "DELETE FROM payroll_line WHERE id = $id", ("$id", lineId));

        // Matches by description alone, so detail rows of either kind with that description are
        // all removed for this employee and date.
        foreach (var detail in new[] { "payroll_detail_earning", "payroll_detail_deduction", "payroll_detail_tax" })
            Exec(store, tx, $"DELETE FROM {detail} WHERE employee_id = $e AND pay_date = $d AND upper(trim(description)) = upper($desc)",
                ("$e", employeeId), ("$d", dateText), ("$desc", row.Description));
    }

    /// <summary>
    /// Returns the affected row count, which WriteDetailRows uses to choose between update and
    /// insert.
    /// </summary>
    private static int Exec(CompanyStore store, SqliteTransaction tx, string sql, params (string Name, object? Value)[] bindings)
    {
        using var cmd = store.Connection.CreateCommand();
        // Microsoft.Data.Sqlite refuses to run a command on a connection with a pending
        // transaction unless the command is enlisted in it.
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        // Null values are bound as DBNull.
        foreach (var (name, value) in bindings) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd.ExecuteNonQuery();
    }

    // ---- load ---------------------------------------------------------------

    private void ReloadPayDates()
    {
        _payDates = _store is null ? new() : ShellQueries.PayDates(_store.Connection).ToList();
        _setupTypes = _store is null ? new() : ShellQueries.SetupTypes(_store.Connection).ToList();
        // Set through the field, bypassing the setter, so the employee reload and notifications
        // are done by hand here.
        _selectedPayDate = _payDates.Count > 0 ? _payDates[0] : null;
        ReloadEmployees();
        // If the employee is already null the setter returns early, and Lines, already empty, is
        // not reloaded.
        SelectedEmployee = null;
        Raise(nameof(PayDates), nameof(SelectedPayDate), nameof(IsReadOnly), nameof(ReadOnlyBanner));
    }

    private void ReloadEmployees()
    {
        _employees = (_store is null || _selectedPayDate is null)
            ? new()
            : ShellQueries.PayDateEmployees(_store.Connection, _selectedPayDate.Id).ToList();
        Raise(nameof(Employees));
    }

    // ---- net pay, live ------------------------------------------------------

    public decimal NetPay => ShellQueries.NetPay(Lines);
    /// <summary>
    /// Two decimals, invariant culture: 1234.5 becomes "1234.50".
    /// </summary>
    public string NetPayText => NetPay.ToString("0.00", CultureInfo.InvariantCulture);

    private void AddRow(PayRollLineRow row)
    {
        // Subscribing lets edits to this row refresh net pay.
        row.PropertyChanged += OnLineChanged;
        Lines.Add(row);
        RaiseNetPay();
    }

    private void ReloadLines()
    {
        // Unsubscribing before Clear keeps discarded rows from raising net pay changes.
        foreach (var row in Lines) row.PropertyChanged -= OnLineChanged;
        Lines.Clear();
        _removedLines.Clear();

        // Without a store, employee or pay date, Lines stays empty; net pay is still raised so the
        // display updates.
        if (_store is null || _selectedEmployee is null || _selectedPayDate is null)
        {
            RaiseNetPay();
            return;
        }

        // Rows are read using the pay date's rounding mode.
        foreach (var row in ShellQueries.PayrollLines(_store.Connection, _selectedEmployee.Id,
                                                      _selectedPayDate.Date, _selectedPayDate.Mode))
        {
            row.PropertyChanged += OnLineChanged;
            Lines.Add(row);
        }

        RaiseNetPay();
    }

    private void OnLineChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only Total and ShowOnPayslip changes recompute net pay.
        if (e.PropertyName is nameof(PayRollLineRow.Total) or nameof(PayRollLineRow.ShowOnPayslip))
            RaiseNetPay();
    }

    private void RaiseNetPay() => Raise(nameof(NetPay), nameof(NetPayText));

    private void Raise(params string[] names)
    {
        foreach (var n in names) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    public void Dispose()
    {
        // A store passed in with ownsStore false is left for its owner to dispose.
        if (_ownsStore) _store?.Dispose();
    }
}
