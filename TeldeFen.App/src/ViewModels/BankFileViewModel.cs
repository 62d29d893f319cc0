using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using TeldeFen.Core;
using TeldeFen.Core.Statutory;
using TeldeFen.Core.Statutory.Bank;
using TeldeFen.Store;

namespace TeldeFen.App.ViewModels;

/// <summary>A pay date the bank file can be written for; the chooser shows it as its ISO date.</summary>
public sealed record BankPayDate(long Id, DateOnly Date)
{
    public override string ToString() => Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}

/// <summary>
/// One bank-transfer employee paid on the pay date. The tick matters only when "All employees" is
/// off: then the file holds just the ticked ones.
/// </summary>
public sealed class BankFileEmployeeRow : INotifyPropertyChanged
{
    private bool _selected = true;

    public BankFileEmployeeRow(long id, string label)
    {
        Id = id;
        Label = label;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public long Id { get; }

    public string Label { get; }

    public bool Selected
    {
        get => _selected;
        set
        {
            if (_selected != value)
            {
                _selected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
            }
        }
    }
}

/// <summary>
/// Imports and exports &gt; Export &gt; Bank File: the net pay of one pay date as a bank's payment
/// file. The rows are Core's <see cref="BankFile.Rows"/> (bank-transfer employees, negative nets
/// only when asked); the file is the chosen writer's, and each export is kept in the statutory-run
/// register so the screen can list the last ones.
/// </summary>
public sealed class BankFileViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly CompanyStore _store;
    private BankPayDate? _selectedPayDate;
    private BankFileWriter? _selectedWriter;
    private string _companyAccountNumber = string.Empty;
    private string _branchCode = string.Empty;
    private string _debitReference = string.Empty;
    private string _transactionDescription = string.Empty;
    private bool _allEmployeesSelected = true;
    private bool _includeNegativeNetPay;
    private string _taxRunBanner = string.Empty;
    private string _totalsLine = string.Empty;
    private string _statusLine = string.Empty;
    private bool _disposed;

    public BankFileViewModel(CompanyStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        // The company's own account, branch and description fill the boxes; a file without a
        // company row leaves them empty for the operator to type.
        string companyName = string.Empty;
        if (Scalar("SELECT COUNT(*) FROM company") is > 0L)
        {
            var company = BankFile.Company(store);
            (_companyAccountNumber, _branchCode, _transactionDescription) =
                (company.BankAccountNumber, company.BranchCode, company.TransactionDescription);
            companyName = Scalar("SELECT IFNULL(name, '') FROM company ORDER BY id LIMIT 1") as string ?? string.Empty;
        }

        Writers = [.. BankFileWriters.All, StandardBank(companyName)];
        _selectedWriter = Writers[0];
        using (var cmd = store.Connection.CreateCommand())
        {
            // One entry per date: the rows are read by date, whatever cycle the date belongs to.
            cmd.CommandText = "SELECT MIN(id), pay_date FROM pay_date GROUP BY pay_date ORDER BY pay_date DESC";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                PayDates.Add(new BankPayDate(reader.GetInt64(0),
                    DateOnly.ParseExact(reader.GetString(1), "yyyy-MM-dd", CultureInfo.InvariantCulture)));
            }
        }

        LoadRuns();
        SelectedPayDate = PayDates.FirstOrDefault();
    }

    /// <summary>Opens the company file for this screen; the store is the view model's to dispose.</summary>
    public static BankFileViewModel ForCompanyFile(string companyDbPath, string? passphrase = null)
    {
        var store = passphrase is null ? CompanyStore.Open(companyDbPath) : CompanyStore.Open(companyDbPath, passphrase);
        store.Actor = ShellSession.Actor;
        return new BankFileViewModel(store);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The pay dates, newest first.</summary>
    public ObservableCollection<BankPayDate> PayDates { get; } = new();

    /// <summary>Core's writer registry, then Standard Bank.</summary>
    public IReadOnlyList<BankFileWriter> Writers { get; }

    /// <summary>The employees paid by bank transfer on the pay date, negative nets included.</summary>
    public ObservableCollection<BankFileEmployeeRow> Employees { get; } = new();

    /// <summary>The last five bank files written for this company, newest first.</summary>
    public ObservableCollection<string> RecentRuns { get; } = new();

    public BankPayDate? SelectedPayDate
    {
        get => _selectedPayDate;
        set
        {
            if (Set(ref _selectedPayDate, value))
            {
                LoadEmployees();
            }
        }
    }

    public BankFileWriter? SelectedWriter
    {
        get => _selectedWriter;
        set
        {
            if (Set(ref _selectedWriter, value))
            {
                Raise(nameof(WriterExtension));
                Raise(nameof(SuggestedFileName));
            }
        }
    }

    /// <summary>The chosen writer's file extension, with its dot.</summary>
    public string WriterExtension => _selectedWriter?.Extension ?? ".csv";

    /// <summary>Bank and pay date, so files of different banks and dates do not overwrite each other.</summary>
    public string SuggestedFileName =>
        "bankfile-" + (_selectedWriter?.Bank.Replace(' ', '-') ?? "bank") + "-" +
        (_selectedPayDate?.ToString() ?? "nodate") + WriterExtension;

    public string CompanyAccountNumber { get => _companyAccountNumber; set => Set(ref _companyAccountNumber, value); }

    public string BranchCode { get => _branchCode; set => Set(ref _branchCode, value); }

    /// <summary>The reference each payment carries (the writers' trailer); empty gives "SALARY".</summary>
    public string DebitReference { get => _debitReference; set => Set(ref _debitReference, value); }

    public string TransactionDescription { get => _transactionDescription; set => Set(ref _transactionDescription, value); }

    public bool AllEmployeesSelected
    {
        get => _allEmployeesSelected;
        set
        {
            if (Set(ref _allEmployeesSelected, value))
            {
                Raise(nameof(CanPickEmployees));
                UpdateTotals();
            }
        }
    }

    public bool IncludeNegativeNetPay
    {
        get => _includeNegativeNetPay;
        set
        {
            if (Set(ref _includeNegativeNetPay, value))
            {
                UpdateTotals();
            }
        }
    }

    /// <summary>The employee list is for picking only while "All employees" is off.</summary>
    public bool CanPickEmployees => !_allEmployeesSelected;

    /// <summary>Set while employees on the pay date have no tax run: their net pay has no PAYE yet.</summary>
    public string TaxRunBanner { get => _taxRunBanner; private set => Set(ref _taxRunBanner, value); }

    public string TotalsLine { get => _totalsLine; private set => Set(ref _totalsLine, value); }

    public string StatusLine { get => _statusLine; private set => Set(ref _statusLine, value); }

    /// <summary>
    /// Writes the file for the pay date with the chosen writer to <paramref name="path"/> and
    /// records the run. A writer's refusal (a branch code too long) is shown, and nothing is written.
    /// </summary>
    public void Export(string path)
    {
        if (_selectedPayDate is not { } payDate || _selectedWriter is not { } writer)
        {
            StatusLine = "Pick a pay date and a bank first.";
            return;
        }

        var holders = new Dictionary<long, string>();
        using (var cmd = _store.Connection.CreateCommand())
        {
            cmd.CommandText = "SELECT id, IFNULL(bank_account_holder_name, '') FROM employee";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                holders[reader.GetInt64(0)] = reader.GetString(1);
            }
        }

        var payees = CurrentRows()
            .Select(r => new BankFilePayee(r.EmployeeNumber, r.FirstName + " " + r.LastName, r.AccountNumber,
                r.BranchCode, r.Amount, r.FirstName, r.LastName, holders.GetValueOrDefault(r.EmployeeId, string.Empty),
                r.AccountType))
            .ToList();
        var header = new BankFileHeader(payDate.Date, CompanyAccountNumber, BranchCode, DebitReference, TransactionDescription);
        string content;
        try
        {
            content = writer.Render(header, payees);
        }
        catch (InvalidOperationException refused)
        {
            StatusLine = refused.Message;
            return;
        }

        File.WriteAllText(path, content);
        var total = payees.Sum(p => p.Amount);
        StatutoryRuns.Record(_store, new StatutoryRun(StatutoryRuns.KindBankFile, true, Path.GetFileName(path),
            Period: payDate.ToString(), FilePath: path, RecordCount: payees.Count, TotalAmount: total));
        LoadRuns();
        StatusLine = string.Format(CultureInfo.InvariantCulture, "Wrote {0} ({1}): {2} employee(s), {3:0.00}.",
            path, writer.Label, payees.Count, total);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _store.Dispose();
    }

    /// <summary>
    /// Standard Bank stands outside Core's registry because its contra record carries the company
    /// name, which the registry's header does not hold. The defaults are StandardBankFiles' own.
    /// </summary>
    private static BankFileWriter StandardBank(string companyName) =>
        new("Standard Bank", "SSVS", ".txt", (h, p) => StandardBankSsvsWriter.Write(
            [.. p.Select(x => new StandardBankPayment(x.EmployeeNumber, x.FirstName, x.LastName, x.AccountNumber,
                x.BranchCode, x.AccountHolderName, x.Amount, 0m))],
            new StandardBankOptions(companyName, h.CompanyAccountNumber, h.CompanyBranchCode,
                h.PayDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
                h.Description is { Length: > 0 } d ? d : "SALARY", h.Trailer is { Length: > 0 } t ? t : "SALARY")));

    /// <summary>The rows the file gets now: the negative and employee choices applied.</summary>
    private IReadOnlyList<BankRow> CurrentRows() => _selectedPayDate is not { } payDate
        ? []
        : BankFile.Rows(_store, payDate.Id, new BankFileOptions(IncludeNegative: _includeNegativeNetPay,
            EmployeeIds: _allEmployeesSelected ? null : [.. Employees.Where(e => e.Selected).Select(e => e.Id)]));

    private void LoadEmployees()
    {
        foreach (var row in Employees) row.PropertyChanged -= RowChanged;
        Employees.Clear();
        TaxRunBanner = string.Empty;
        if (_selectedPayDate is { } payDate)
        {
            foreach (var r in BankFile.Rows(_store, payDate.Id, new BankFileOptions(IncludeNegative: true)))
            {
                var row = new BankFileEmployeeRow(r.EmployeeId, string.Format(CultureInfo.InvariantCulture,
                    "{0}  {1} {2}  {3:0.00}", r.EmployeeNumber, r.FirstName, r.LastName, r.Amount));
                row.PropertyChanged += RowChanged;
                Employees.Add(row);
            }

            var missing = PayRun.PeriodReadiness(_store, payDate.Id).EmployeesMissingTaxRun.Count;
            if (missing > 0)
            {
                TaxRunBanner = string.Format(CultureInfo.InvariantCulture,
                    "{0} employee(s) on {1} have no tax run yet: their net pay carries no PAYE.", missing, payDate);
            }
        }

        Raise(nameof(SuggestedFileName));
        UpdateTotals();
    }

    private void RowChanged(object? sender, PropertyChangedEventArgs e) => UpdateTotals();

    private void UpdateTotals()
    {
        var rows = CurrentRows();
        TotalsLine = string.Format(CultureInfo.InvariantCulture, "{0} employee(s) in the file, total {1:0.00}",
            rows.Count, rows.Sum(r => r.Amount));
    }

    private void LoadRuns()
    {
        RecentRuns.Clear();
        foreach (var run in StatutoryRuns.Recent(_store, StatutoryRuns.KindBankFile))
        {
            RecentRuns.Add(string.Format(CultureInfo.InvariantCulture, "{0}  {1}  {2} employee(s)  {3:0.00}  {4} by {5}",
                run.Period, run.FileName, run.RecordCount, run.TotalAmount, run.AtUtc, run.Actor));
        }
    }

    private object? Scalar(string sql)
    {
        using var cmd = _store.Connection.CreateCommand();
        cmd.CommandText = sql;
        return cmd.ExecuteScalar();
    }

    private void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }
}
