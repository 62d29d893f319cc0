/*
 * Backs a tax-run screen over a company store that the view model owns and disposes. Cycles load
 * once in the constructor; choosing a cycle reloads its pay dates, and choosing a pay date clears
 * old results and decides whether a run is allowed. Run calls PayRun.TaxRun, then builds Rows by
 * joining the report's employees to names from employee and to stored figures from
 * recomputed_tax_run for the report's pay date. That pay date is kept in _runDate, and selecting a
 * row uses it to read the row's stored trace. Clearing results resets _runDate, so traces are
 * shown only after a run.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.Common;
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using TeldeFen.Core;
using TeldeFen.Store;

namespace TeldeFen.App.ViewModels;

/// <summary>Row over pay_cycle for the cycle list.</summary>
public sealed record TaxCycleOption(long Id, string Description)
{
    public override string ToString() => Description;
}

/// <summary>Row over pay_date for the cycle page.</summary>
public sealed record TaxPayDateOption(long Id, DateOnly PayDate, bool Closed)
{
    /// <summary>
    /// Built once when the record is made. An open date gives just the date text, and a closed one
    /// adds two spaces and "(closed)".
    /// </summary>
    private readonly string _label = PayDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
        + (Closed ? "  (closed)" : string.Empty);

    public string Label => _label;

    public override string ToString() => _label;
}

/// <summary>
/// One row of the Run Tax screen, joined back to the employee, with each
/// amount also offered as fixed two-decimal text.
/// </summary>
public sealed record TaxRunRow(
    long EmployeeId,
    string EmployeeNumber,
    string FullName,
    decimal TaxableThisPeriod,
    decimal AnnualEquivalent,
    decimal Paye,
    decimal LumpSumTax,
    decimal MedicalCreditUsed,
    string? SkipReason)
{
    /// <summary>
    /// Fixed invariant format with no group separator. For example, 1234.5 becomes "1234.50".
    /// </summary>
    public string PayeText => Paye.ToString("0.00", CultureInfo.InvariantCulture);
    public string LumpSumTaxText => LumpSumTax.ToString("0.00", CultureInfo.InvariantCulture);
    public string TaxableText => TaxableThisPeriod.ToString("0.00", CultureInfo.InvariantCulture);
    public string AnnualEquivalentText => AnnualEquivalent.ToString("0.00", CultureInfo.InvariantCulture);
    public string MedicalCreditUsedText => MedicalCreditUsed.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>True for a skipped employee (SkipReason non-null).</summary>
    public bool Skipped => SkipReason is not null;
}

/// <summary>
/// Backs the Run Tax screen: pick a cycle and an open pay date, run
/// <c>PayRun.TaxRun</c>, then show each employee's figures or the reason
/// they were skipped, with the stored trace for the selected row.
/// </summary>
public sealed class TaxRunViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly CompanyStore _store;

    private TaxCycleOption? _selectedCycle;
    private TaxPayDateOption? _selectedPayDate;
    private TaxRunRow? _selectedRow;
    private DateOnly? _runDate;          // the pay date a run actually wrote under
    private bool _canRun;
    private bool _disposed;
    /// <summary>
    /// The initial text matches the null case in UpdateRunState, so the message is right before any
    /// pay date is chosen.
    /// </summary>
    private string _runBlockedReason = "Select an open pay date first.";

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<TaxCycleOption> Cycles { get; } = new();
    public ObservableCollection<TaxPayDateOption> PayDates { get; } = new();
    public ObservableCollection<TaxRunRow> Rows { get; } = new();

    /// <summary>The trace for the selected row — plain per-step detail lines.</summary>
    public IReadOnlyList<string> TraceLines { get; private set; } = Array.Empty<string>();

    public TaxRunViewModel(CompanyStore store)
    {
        // The store is kept for the view model's lifetime and closed in Dispose.
        _store = store ?? throw new ArgumentNullException(nameof(store));
        foreach (var cycle in LoadCycles())
        {
            Cycles.Add(cycle);
        }
    }

    /// <summary>Open a company file, with an optional passphrase.</summary>
    public static TaxRunViewModel ForCompanyFile(string companyDbPath, string? passphrase = null)
    {
        // Passing no passphrase uses the one-argument Open overload.
        var store = passphrase is null
            ? CompanyStore.Open(companyDbPath)
            : CompanyStore.Open(companyDbPath, passphrase);
        // The store's Actor is set from ShellSession before the constructor's first query.
        store.Actor = ShellSession.Actor;
        return new TaxRunViewModel(store);
    }

    public TaxCycleOption? SelectedCycle
    {
        get => _selectedCycle;
        set
        {
            // Set returns false for the same value, so reselecting the current cycle does not
            // reload. LoadPayDates empties the list first. The explicit ClearResults still clears
            // when SelectedPayDate was already null, because that setter then does nothing.
            if (Set(ref _selectedCycle, value))
            {
                LoadPayDates();
                SelectedPayDate = null;
                ClearResults();
            }
        }
    }

    public TaxPayDateOption? SelectedPayDate
    {
        get => _selectedPayDate;
        set
        {
            // Options are records and compare by value, so an option with the same Id, date and
            // Closed counts as unchanged.
            if (Set(ref _selectedPayDate, value))
            {
                ClearResults();
                UpdateRunState();
            }
        }
    }

    public TaxRunRow? SelectedRow
    {
        get => _selectedRow;
        set { if (Set(ref _selectedRow, value)) LoadTrace(); }
    }

    public bool CanRun { get => _canRun; private set => Set(ref _canRun, value); }
    public string RunBlockedReason { get => _runBlockedReason; private set => Set(ref _runBlockedReason, value); }

    private string _status = string.Empty;
    public string Status { get => _status; private set => Set(ref _status, value); }

    /// <summary>
    /// These are set without Set. RaiseTotals sends their change notifications together after all
    /// four have been updated.
    /// </summary>
    public decimal TotalPaye { get; private set; }
    public decimal TotalLumpSumTax { get; private set; }
    public int CountRun { get; private set; }
    public int CountSkipped { get; private set; }

    public string TotalsText =>
        string.Format(CultureInfo.InvariantCulture,
            "PAYE {0:0.00}   lump-sum tax {1:0.00}   run {2}   skipped {3}",
            TotalPaye, TotalLumpSumTax, CountRun, CountSkipped);

    // ---------------------------------------------------------- Commands

    /// <summary>Run Tax: TaxRun over the selected open pay date.</summary>
    public void Run()
    {
        var payDate = _selectedPayDate;
        // This mirrors CanRun, so a call made while blocked only shows the reason in Status.
        if (payDate is null || payDate.Closed)
        {
            Status = RunBlockedReason;
            return;
        }

        TaxRunReport report;
        try
        {
            // Only PayDateClosedException is handled. Any other exception propagates to the caller
            // and leaves the previous rows and totals in place.
            report = PayRun.TaxRun(_store, payDate.Id, null);
        }
        catch (PayDateClosedException ex) { Status = ex.Message; UpdateRunState(); return; }

        // LoadRows then overwrites this with the report's own pay date, which is the date that
        // traces are read under.
        _runDate = payDate.PayDate;
        LoadRows(report);
        Status = string.Format(CultureInfo.InvariantCulture,
            "Tax run of {0:yyyy-MM-dd}: {1} run, {2} skipped.", payDate.PayDate, report.Written, report.Skipped);
    }

    public void Dispose()
    {
        // Safe to call twice, because the store is disposed only on the first call.
        if (_disposed) return;
        _disposed = true;
        _store.Dispose();
    }

    // ------------------------------------------------------------- Load

    private List<TaxCycleOption> LoadCycles()
    {
        var cycles = new List<TaxCycleOption>();
        using var cmd = _store.Connection.CreateCommand();
        // COALESCE turns a null description into an empty string, which leaves only the type. For
        // example, type "T" with description "D" shows "T (D)", and with none it shows "T".
        cmd.CommandText = "SELECT id, type, COALESCE(description, '') FROM pay_cycle ORDER BY type, description";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var type = reader.GetString(1);
            var description = reader.GetString(2);
            cycles.Add(new TaxCycleOption(reader.GetInt64(0), description.Length > 0 ? type + " (" + description + ")" : type));
        }
        return cycles;
    }

    private void LoadPayDates()
    {
        PayDates.Clear();
        if (_selectedCycle is null) return;

        using var cmd = _store.Connection.CreateCommand();
        // Newest dates come first. The date text must be exactly yyyy-MM-dd or ParseExact throws,
        // and any nonzero period_closed counts as closed.
        cmd.CommandText = "SELECT id, pay_date, period_closed FROM pay_date WHERE pay_cycle_id = $cycle ORDER BY pay_date DESC";
        cmd.Parameters.AddWithValue("$cycle", _selectedCycle.Id);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            PayDates.Add(new TaxPayDateOption(
                reader.GetInt64(0),
                DateOnly.ParseExact(reader.GetString(1), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                reader.GetInt64(2) != 0));
        }
    }

    private void ClearResults()
    {
        Rows.Clear();
        _selectedRow = null;
        // With no run date, LoadTrace returns an empty trace until the next run.
        _runDate = null;
        Set(ref _selectedRow, null);
        TotalPaye = 0m;
        TotalLumpSumTax = 0m;
        CountRun = 0;
        CountSkipped = 0;
        RaiseTotals();
        SetTrace(Array.Empty<string>());
    }

    /// <summary>
    /// No date blocks with a prompt, an open date allows the run, and any other (closed) date
    /// blocks with the re-open message.
    /// </summary>
    private void UpdateRunState()
    {
        (bool ok, string reason) = _selectedPayDate switch
        {
            null                              => (false, "Select an open pay date first."),
            { Closed: false }                 => (true, string.Empty),
            _                                 => (false, "Pay period is closed - re-open the period before running the tax run."),
        };
        CanRun = ok;
        RunBlockedReason = reason;
    }

    private void LoadRows(TaxRunReport report)
    {
        Rows.Clear();
        _selectedRow = null;
        _runDate = report.PayDate;

        // Names and figures are each loaded with one query, rather than one query per employee.
        var names = LoadNames(report.Employees.Select(e => e.EmployeeId));
        var figures = LoadFigures(report.PayDate);

        foreach (var emp in report.Employees)
        {
            // An employee with no employee row still gets a row, with an empty number and name.
            if (!names.TryGetValue(emp.EmployeeId, out var name))
            {
                name = (string.Empty, string.Empty);
            }
            (string number, string fullName) = name;

            // A computed employee with no recomputed_tax_run row for this date falls to the else
            // branch. It shows zeros and its Detail, its SkipReason text, or "skipped".
            if (emp.Computed && figures.TryGetValue(emp.EmployeeId, out var f))
            {
                Rows.Add(new TaxRunRow(emp.EmployeeId, number, fullName, f.PaidThisPeriod, f.AnnualEquivalent,
                    f.Paye, f.LumpSumTax, f.MedicalCreditUsed, SkipReason: null));
            }
            else
            {
                // A skipped employee, with the reason the run skipped them.
                Rows.Add(new TaxRunRow(emp.EmployeeId, number, fullName, 0, 0, 0, 0, 0,
                    emp.Detail ?? emp.SkipReason?.ToString() ?? "skipped"));
            }
        }

        // Totals come from the report's Paye and BonusTax, not from the figures in Rows, and a
        // null counts as zero. For example, computed employees with Paye 100 and null give 100.
        TotalPaye = report.Employees.Where(e => e.Computed).Sum(e => e.Paye ?? 0m);
        TotalLumpSumTax = report.Employees.Where(e => e.Computed).Sum(e => e.BonusTax ?? 0m);
        CountRun = report.Written;
        CountSkipped = report.Skipped;
        RaiseTotals();
        SetTrace(Array.Empty<string>());
    }

    private Dictionary<long, (string, string)> LoadNames(IEnumerable<long> employeeIds)
    {
        // The ids are materialised because the list is enumerated twice, once for the placeholders
        // and once for the values.
        var ids = employeeIds.ToList();
        var names = new Dictionary<long, (string, string)>();
        if (ids.Count == 0) return names;

        using var cmd = _store.Connection.CreateCommand();
        // One placeholder per id: three ids give IN ($e0,$e1,$e2). TRIM drops the joining space
        // when a name part is missing, so first name "A" with no last name gives "A".
        cmd.CommandText = "SELECT id, COALESCE(employee_number, ''), TRIM(COALESCE(first_name, '') || ' ' || COALESCE(last_name, '')) FROM employee WHERE id IN (" +
                          string.Join(",", ids.Select((_, i) => $"$e{i}")) + ")";
        for (int i = 0; i < ids.Count; i++) cmd.Parameters.AddWithValue($"$e{i}", ids[i]);
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) names[reader.GetInt64(0)] = (reader.GetString(1), reader.GetString(2));
        return names;
    }

    /// <summary>
    /// Keyed by employee id. If several rows share an id, the last one read wins.
    /// </summary>
    private Dictionary<long, (decimal PaidThisPeriod, decimal AnnualEquivalent, decimal Paye, decimal LumpSumTax, decimal MedicalCreditUsed)> LoadFigures(DateOnly payDate)
    {
        var figures = new Dictionary<long, (decimal, decimal, decimal, decimal, decimal)>();
        using var cmd = _store.Connection.CreateCommand();
        // Taxable income comes from the tax_run row with the highest run_ordinal for the same
        // employee and date. It is null when there is none, and Decimal then reads it as 0.
        cmd.CommandText =
            "SELECT r.employee_id, r.paye, r.bonus_tax, r.medical_credit_used, r.annual_equivalent,\n" +
            "       (SELECT t.taxable_income FROM tax_run t\n" +
            "         WHERE t.employee_id = r.employee_id AND t.pay_date = r.pay_date\n" +
            "         ORDER BY t.run_ordinal DESC LIMIT 1)\n" +
            "  FROM recomputed_tax_run r\n" +
            " WHERE r.pay_date = $date";
        cmd.Parameters.AddWithValue("$date", payDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Column order differs from tuple order: taxable income is column 5, annual equivalent
            // is 4, paye is 1, bonus_tax becomes LumpSumTax, and medical credit is 3.
            figures[reader.GetInt64(0)] = (Decimal(reader, 5), Decimal(reader, 4), Decimal(reader, 1), Decimal(reader, 2), Decimal(reader, 3));
        }
        return figures;
    }

    private void LoadTrace()
    {
        // A trace needs both a row and a run date. Without either, the trace is cleared instead.
        if (_selectedRow is null || _runDate is null) { SetTrace(Array.Empty<string>()); return; }

        using var cmd = _store.Connection.CreateCommand();
        cmd.CommandText = "SELECT trace FROM recomputed_tax_run WHERE employee_id = $emp AND pay_date = $date";
        cmd.Parameters.AddWithValue("$emp", _selectedRow.EmployeeId);
        cmd.Parameters.AddWithValue("$date", _runDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        // No matching row gives null and a NULL trace gives DBNull, so "as string" turns both into
        // an empty trace.
        var trace = cmd.ExecuteScalar() as string;
        // Each '\n' starts a new line, so "a\nb" gives two lines.
        SetTrace(trace is null ? Array.Empty<string>() : trace.Split('\n'));
    }

    private void SetTrace(IReadOnlyList<string> lines)
    {
        // TraceLines has no Set-based setter, so the change is raised here every time, even for an
        // equal list.
        TraceLines = lines;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TraceLines)));
    }

    private void RaiseTotals()
    {
        foreach (var name in new[] { nameof(TotalPaye), nameof(TotalLumpSumTax),
            nameof(CountRun), nameof(CountSkipped), nameof(TotalsText) })
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// A NULL value gives 0. Otherwise Convert accepts the integer, real or text values SQLite may
    /// return, and parses text with invariant culture.
    /// </summary>
    private static decimal Decimal(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? 0m : Convert.ToDecimal(reader.GetValue(ordinal), CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns true only when the value changed, after raising PropertyChanged under the caller's
    /// member name, so callers can react only to real changes.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }
}
