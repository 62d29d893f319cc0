using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using TeldeFen.Core.Statutory;
using TeldeFen.Engine;
using TeldeFen.Store;

namespace TeldeFen.App.ViewModels;

/// <summary>
/// The <c>SARS > Tax Year End > Compile IRP5 / IT3(a) Data</c> screen: pick the tax year and
/// compile its certificates from the pay runs (<see cref="Certificates.Compile"/>), then mark the
/// year final or re-open it. A final year is read only: it is not compiled again. Under the
/// company's bi-annual lock the interim period is compiled.
/// </summary>
public sealed class CompileCertificatesViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>The menu path the screen answers to.</summary>
    public const string ScreenPath = "SARS > Tax Year End > Compile IRP5 / IT3(a) Data";

    private readonly CompanyStore _store;
    private readonly UserRole _role;
    private readonly Dictionary<long, IReadOnlyList<string>> _warningsByEmployee = new();
    private int _selectedTaxYear;
    private bool _allEmployees = true;
    private bool _isReadOnly;
    private CertificateRow? _selectedRow;
    private string _status = string.Empty;
    // The first click of Mark final / Re-open only arms; the second, for the same year, acts.
    private string? _armed;
    private bool _disposed;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <param name="role">The operator's role; null resolves it from the store's actor (an actor
    /// with no enabled user row is the owner).</param>
    public CompileCertificatesViewModel(CompanyStore store, UserRole? role = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _role = role ?? ResolveRole(store);
        using (var command = store.Connection.CreateCommand())
        {
            command.CommandText = "SELECT DISTINCT pay_date FROM pay_date";
            using var reader = command.ExecuteReader();
            var years = new SortedSet<int>();
            while (reader.Read())
            {
                years.Add(TaxYear.ForDate(DateOnly.ParseExact(reader.GetString(0), "yyyy-MM-dd", CultureInfo.InvariantCulture)).EndingYear);
            }

            foreach (var year in years.Reverse())
            {
                TaxYears.Add(year);
            }
        }

        _status = TaxYears.Count == 0 ? "This company has no pay dates yet." : string.Empty;
        SelectedTaxYear = TaxYears.FirstOrDefault();
    }

    /// <summary>Open the company file and build the screen on it, stamped with the shell's actor.</summary>
    public static CompileCertificatesViewModel ForCompanyFile(string companyDbPath, string? passphrase = null)
    {
        var store = passphrase is null ? CompanyStore.Open(companyDbPath) : CompanyStore.Open(companyDbPath, passphrase);
        store.Actor = ShellSession.Actor;
        return new CompileCertificatesViewModel(store);
    }

    /// <summary>The tax years (ending years) the company has pay dates in, newest first.</summary>
    public ObservableCollection<int> TaxYears { get; } = new();

    /// <summary>The employees paid in the selected year; with <see cref="AllEmployees"/> off the
    /// selected ones are compiled.</summary>
    public ObservableCollection<EmployeeFilterEntry> Employees { get; } = new();

    /// <summary>The last compile's warnings, one line per employee and warning.</summary>
    public ObservableCollection<string> Warnings { get; } = new();

    /// <summary>The selected year's certificates as stored.</summary>
    public ObservableCollection<CertificateRow> Rows { get; } = new();

    public int SelectedTaxYear
    {
        get => _selectedTaxYear;
        set
        {
            if (Set(ref _selectedTaxYear, value))
            {
                _armed = null;
                _warningsByEmployee.Clear();
                Warnings.Clear();
                Reload();
            }
        }
    }

    public bool AllEmployees
    {
        get => _allEmployees;
        set => Set(ref _allEmployees, value);
    }

    public CertificateRow? SelectedRow
    {
        get => _selectedRow;
        set => Set(ref _selectedRow, value);
    }

    /// <summary>True when the selected year is final: its certificates are signed off and are not compiled again.</summary>
    public bool IsReadOnly
    {
        get => _isReadOnly;
        private set
        {
            if (Set(ref _isReadOnly, value))
            {
                Raise(nameof(ReadOnlyReason));
            }
        }
    }

    public string ReadOnlyReason => IsReadOnly
        ? string.Format(CultureInfo.InvariantCulture,
            "Tax year {0} is FINAL: its certificates are signed off and are not compiled again. An owner may re-open the year.", SelectedTaxYear)
        : string.Empty;

    public bool IsOwner => _role == UserRole.Owner;

    public bool CanCompile => SelectedTaxYear != 0 && !IsReadOnly;

    /// <summary>Why Compile is refused, or what it does.</summary>
    public string CompileHint => SelectedTaxYear == 0
        ? "Pick a tax year first."
        : IsReadOnly
            ? ReadOnlyReason
            : string.Format(CultureInfo.InvariantCulture, "Compile the tax year {0} certificates from its pay runs.", SelectedTaxYear);

    public bool CanMarkFinal => IsOwner && !IsReadOnly && Rows.Count > 0;

    public bool CanReopen => IsOwner && IsReadOnly;

    /// <summary>The selected year's certificate count and gross and PAYE totals.</summary>
    public string Totals => string.Format(CultureInfo.InvariantCulture,
        "{0} certificate(s)   gross {1:0.00}   PAYE {2:0.00}", Rows.Count, Rows.Sum(r => r.Gross), Rows.Sum(r => r.Paye));

    public string Status
    {
        get => _status;
        private set => Set(ref _status, value);
    }

    /// <summary>Compile the selected year's certificates (all employees, or the selected ones).</summary>
    public void Compile()
    {
        if (!CanCompile)
        {
            Status = CompileHint;
            return;
        }

        var period = Certificates.BiAnnualLocked(_store) ? CertificatePeriod.Interim : CertificatePeriod.Annual;
        var report = Certificates.Compile(_store, SelectedTaxYear, period,
            AllEmployees ? null : Employees.Where(e => e.Selected).Select(e => e.Id).ToList());
        _warningsByEmployee.Clear();
        Warnings.Clear();
        foreach (var entry in report.Entries)
        {
            _warningsByEmployee[entry.EmployeeId] = entry.Warnings;
            var number = Employees.FirstOrDefault(e => e.Id == entry.EmployeeId)?.EmployeeNumber ?? entry.EmployeeId.ToString(CultureInfo.InvariantCulture);
            foreach (var warning in entry.Warnings)
            {
                Warnings.Add(number + ": " + warning);
            }
        }

        Reload();
        Status = string.Format(CultureInfo.InvariantCulture, "Tax year {0} ({1}): {2} certificate(s) compiled, {3} left final, {4} warning(s).",
            SelectedTaxYear, period == CertificatePeriod.Interim ? "interim" : "annual",
            report.Entries.Count(e => !e.LeftFinal), report.Entries.Count(e => e.LeftFinal), Warnings.Count);
    }

    /// <summary>Mark the year final: owner only, with a sign-off note, on a second click.</summary>
    public void RequestMarkFinal(string note) =>
        Confirmed("final", CanMarkFinal, note, () => Certificates.MarkFinal(_store, SelectedTaxYear, note), "marked final");

    /// <summary>Re-open a final year: owner only, with a note, on a second click.</summary>
    public void RequestReopenYear(string note) =>
        Confirmed("reopen", CanReopen, note, () => Certificates.ReopenYear(_store, SelectedTaxYear, note), "re-opened");

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _store.Dispose();
    }

    private void Confirmed(string action, bool allowed, string note, Func<int> act, string done)
    {
        if (!allowed)
        {
            _armed = null;
            Status = IsOwner ? "Nothing to do for this tax year." : "Only an owner may do this (docs/security/roles.md).";
            return;
        }

        if (string.IsNullOrWhiteSpace(note))
        {
            Status = "Write a sign-off note first.";
            return;
        }

        var key = action + SelectedTaxYear.ToString(CultureInfo.InvariantCulture);
        if (_armed != key)
        {
            _armed = key;
            Status = string.Format(CultureInfo.InvariantCulture, "Tax year {0} will be {1}. Click again to confirm.", SelectedTaxYear, done);
            return;
        }

        _armed = null;
        var count = act();
        Reload();
        Status = string.Format(CultureInfo.InvariantCulture, "Tax year {0}: {1} certificate(s) {2}.", SelectedTaxYear, count, done);
    }

    /// <summary>Re-read the employees, the certificates and the year's finality.</summary>
    private void Reload()
    {
        Employees.Clear();
        Rows.Clear();
        // Without a year (no pay dates) there is nobody to list.
        if (SelectedTaxYear != 0)
        {
            var year = new TaxYear(SelectedTaxYear);
            using var command = _store.Connection.CreateCommand();
            command.CommandText = """
                SELECT e.id, COALESCE(e.employee_number, ''), TRIM(COALESCE(e.first_name, '') || ' ' || COALESCE(e.last_name, ''))
                FROM employee e
                WHERE EXISTS (SELECT 1 FROM payroll_detail_earning p WHERE p.employee_id = e.id AND p.pay_date BETWEEN $f AND $t)
                ORDER BY e.employee_number, e.id
                """;
            command.Parameters.AddWithValue("$f", year.Start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("$t", year.End.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                Employees.Add(new EmployeeFilterEntry(reader.GetInt64(0), reader.GetString(1), reader.GetString(2)));
            }
        }

        var final = false;
        using (var command = _store.Connection.CreateCommand())
        {
            command.CommandText = """
                SELECT c.employee_id, COALESCE(c.employee_number, ''), TRIM(COALESCE(c.first_name, '') || ' ' || COALESCE(c.last_name, '')),
                       c.kind, c.certificate_number,
                       COALESCE((SELECT SUM(l.total) FROM irp5_certificate_line l WHERE l.certificate_id = c.id AND l.section = 'gross' AND l.irp5_code = 3699), 0),
                       COALESCE((SELECT SUM(l.total) FROM irp5_certificate_line l WHERE l.certificate_id = c.id AND l.section = 'tax' AND l.irp5_code = 4102), 0),
                       (SELECT COUNT(*) FROM irp5_certificate_line l WHERE l.certificate_id = c.id), c.is_final
                FROM irp5_certificate c WHERE c.tax_year = $y
                ORDER BY c.certificate_number, c.id
                """;
            command.Parameters.AddWithValue("$y", SelectedTaxYear);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var employeeId = reader.GetInt64(0);
                var isFinal = reader.GetInt64(8) != 0;
                final |= isFinal;
                Rows.Add(new CertificateRow(employeeId, reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetInt64(4),
                    Convert.ToDecimal(reader.GetValue(5), CultureInfo.InvariantCulture), Convert.ToDecimal(reader.GetValue(6), CultureInfo.InvariantCulture),
                    (int)reader.GetInt64(7), isFinal, _warningsByEmployee.GetValueOrDefault(employeeId) ?? Array.Empty<string>()));
            }
        }

        IsReadOnly = final;
        foreach (var name in new[] { nameof(CanCompile), nameof(CompileHint), nameof(CanMarkFinal), nameof(CanReopen), nameof(Totals) })
        {
            Raise(name);
        }
    }

    private static UserRole ResolveRole(CompanyStore store)
    {
        using var command = store.Connection.CreateCommand();
        command.CommandText = "SELECT role FROM app_user WHERE user_name = $u COLLATE NOCASE AND disabled = 0";
        command.Parameters.AddWithValue("$u", store.Actor);
        return command.ExecuteScalar() is string raw ? Users.ParseRole(raw)
            : Users.IsDisabled(store, store.Actor) ? UserRole.Clerk : UserRole.Owner;
    }

    private void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        Raise(name);
        return true;
    }
}
