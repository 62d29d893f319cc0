/*
 * Backs a payslip-printing tab over one company database. The constructor reads the company header
 * and the distinct pay dates that have lines flagged for the payslip. Choosing a date reloads the
 * employees paid on it. The build, preview and save methods then turn that date, with either every
 * listed employee or the selected one, into payslip pages. The layout is derived from Header on
 * every read, and it routes work either to the daily-entries renderer, fed by extra hour and rate
 * queries, or to the standard payslip renderer with year totals. The store is held for the
 * object's whole life and released by Dispose.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using TeldeFen.App.Payslips;
using TeldeFen.Store;

namespace TeldeFen.App.ViewModels;

/// <summary>The Payslip history tab's form state: pick a pay date, see who on it, produce payslips.</summary>
public sealed class PayslipHistoryViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Every query runs on this store's connection, and Dispose releases it, including a store
    /// handed to the public constructor.
    /// </summary>
    private readonly CompanyStore _store;
    private bool _disposed;
    public event PropertyChangedEventHandler? PropertyChanged;

    private DateOnly? _selectedPayDate;
    /// <summary>
    /// Starts true, so before any choice is made the whole pay date is targeted.
    /// </summary>
    private bool _allEmployees = true;
    private PayslipEmployeeOption? _selectedEmployee;
    private string _status = "";

    public PayslipHistoryViewModel(CompanyStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        // Read once: Header has no setter, so later edits to the company row are not seen until a
        // new view model is made.
        Header = ReadHeader();
        // No date is selected yet, so Employees stays empty until SelectedPayDate is set.
        foreach (var date in LoadPayDates()) PayDates.Add(date);
    }

    /// <summary>Opens the history over the given company file, with its passphrase when one is given.</summary>
    public static PayslipHistoryViewModel ForCompanyFile(string companyDbPath, string? passphrase = null)
    {
        // A null passphrase takes the one-argument Open; any other value, even an empty string,
        // goes to the passphrase overload.
        var store = passphrase == null
            ? CompanyStore.Open(companyDbPath)
            : CompanyStore.Open(companyDbPath, passphrase);
        // The actor is set on the store before the view model runs any query through it.
        store.Actor = ShellSession.Actor;
        return new PayslipHistoryViewModel(store);
    }

    /// <summary>The pay dates that already have generated payroll lines, newest first.</summary>
    public ObservableCollection<DateOnly> PayDates { get; } = [];

    /// <summary>The employees sharing the selected pay date.</summary>
    public ObservableCollection<PayslipEmployeeOption> Employees { get; } = [];

    /// <summary>The company header the payslip prints.</summary>
    public CompanyHeader Header { get; }

    public DateOnly? SelectedPayDate
    {
        get => _selectedPayDate;
        set
        {
            // Set has already raised SelectedPayDate; the employee list is reloaded and the same
            // notification raised again, so a listener reading Employees or SelectedEmployee then
            // sees the new date's list.
            if (Set(ref _selectedPayDate, value))
            {
                LoadEmployees();
                OnPropertyChanged();
            }
        }
    }

    public bool AllEmployees
    {
        get => _allEmployees;
        // SingleEmployee is computed from this flag, so its change is announced here too; nothing
        // fires when the value is unchanged.
        set { if (Set(ref _allEmployees, value)) OnPropertyChanged(nameof(SingleEmployee)); }
    }

    public PayslipEmployeeOption? SelectedEmployee
    {
        get => _selectedEmployee;
        set => Set(ref _selectedEmployee, value);
    }

    public bool SingleEmployee => !AllEmployees;

    public string Status
    {
        get => _status;
        set => Set(ref _status, value);
    }

    /// <summary>
    /// Recomputed from Header on every read, and every build, preview and save method branches on
    /// it.
    /// </summary>
    public PayslipLayoutKind Layout => PayslipLayout.For(Header);
    public string LayoutName => PayslipLayout.NameOf(Layout);
    public string LayoutText => $"Payslip layout: {LayoutName}";

    /// <summary>The selected pay date's payslip line pages — one, or one per employee.</summary>
    public IReadOnlyList<PayslipPage> BuildPages()
    {
        // Without a pay date there is nothing to query, so building fails early with a message
        // meant for the user.
        if (SelectedPayDate is not { } payDate)
        {
            throw new InvalidOperationException("Select a pay date first.");
        }

        var targets = new List<PayslipEmployeeOption>();
        // A null SelectedEmployee falls back to the whole list even when AllEmployees is false,
        // the same rule Targets applies.
        if (AllEmployees || SelectedEmployee is null)
        {
            targets.AddRange(Employees);
        }
        else
        {
            targets.Add(SelectedEmployee);
        }

        var pages = new List<PayslipPage>();
        foreach (var option in targets)
        {
            // Each employee costs one lines query and one year-totals query on the store's
            // connection.
            var lines = ShellQueries.PayslipLines(_store.Connection, option.EmployeeId, payDate);
            pages.Add(new PayslipPage(new PayslipViewModel(payDate, lines, ShellQueries.NetPay(lines))
            {
                YearTotals = ShellQueries.PayslipYearTotals(_store.Connection, option.EmployeeId, payDate),
            }, option.ToPayslipEmployee()));
        }

        return pages;
    }

    public IReadOnlyList<DailyEntryPayslipPage> BuildDailyPages()
    {
        if (SelectedPayDate is not { } payDate) throw new InvalidOperationException("Select a pay date first.");
        var pages = new List<DailyEntryPayslipPage>();
        foreach (var option in Targets()) pages.Add(DailyPage(option, payDate));
        return pages;
    }

    public IReadOnlyList<string> LayoutLines()
    {
        var lines = new List<string>();
        if (Layout == PayslipLayoutKind.DailyEntries)
        {
            foreach (var page in BuildDailyPages()) lines.AddRange(DailyEntryPayslipPdf.LayoutLines(page, Header));
        }
        else
        {
            foreach (var page in BuildPages()) lines.AddRange(PayslipPdf.LayoutLines(page.Payslip, Header, page.Employee));
        }
        return lines;
    }

    /// <summary>
    /// Single-employee mode with nothing selected still targets everyone listed.
    /// </summary>
    private IReadOnlyList<PayslipEmployeeOption> Targets() => AllEmployees || SelectedEmployee is null ? Employees : [SelectedEmployee];

    private DailyEntryPayslipPage DailyPage(PayslipEmployeeOption employee, DateOnly payDate)
    {
        var lines = ShellQueries.PayslipLines(_store.Connection, employee.EmployeeId, payDate);
        return new DailyEntryPayslipPage(new PayslipViewModel(payDate, lines, ShellQueries.NetPay(lines)),
            employee.ToPayslipEmployee(), ReadDaily(employee.EmployeeId, payDate));
    }

    /// <summary>
    /// Gathers the daily-entries figures for one employee: hours and rates from employee_earning,
    /// the summed tax detail for the date, identity number and pay point, and PAYE and UIF
    /// year-to-date amounts.
    /// </summary>
    private DailyEntryInfo ReadDaily(long employeeId, DateOnly payDate)
    {
        decimal normalHours = 0, normalRate = 0, overtimeHours = 0, overtimeRate = 0,
            sundayHours = 0, sundayRate = 0, pphHours = 0, pphRate = 0;
        using (var command = _store.Connection.CreateCommand())
        {
            // Hours are summed and the highest rate taken over every employee_earning row of the
            // employee; COALESCE turns an empty match into zeros rather than NULLs.
            command.CommandText = """
                SELECT COALESCE(SUM(normal_hours), 0), COALESCE(MAX(normal_rate), 0),
                       COALESCE(SUM(overtime_hours), 0), COALESCE(MAX(overtime_rate), 0),
                       COALESCE(SUM(sunday_hours), 0), COALESCE(MAX(sunday_rate), 0),
                       COALESCE(SUM(pph_hours), 0), COALESCE(MAX(pph_rate), 0)
                FROM employee_earning WHERE employee_id = $e
                """;
            command.Parameters.AddWithValue("$e", employeeId);
            using var reader = command.ExecuteReader();
            // An aggregate query without GROUP BY returns one row even with no matches, so the
            // zero defaults above only stand if Read finds nothing.
            if (reader.Read())
            {
                normalHours = Decimal(reader, 0); normalRate = Decimal(reader, 1);
                overtimeHours = Decimal(reader, 2); overtimeRate = Decimal(reader, 3);
                sundayHours = Decimal(reader, 4); sundayRate = Decimal(reader, 5);
                pphHours = Decimal(reader, 6); pphRate = Decimal(reader, 7);
            }
        }
        decimal uifNoEmployerComponent = 0;
        using (var command = _store.Connection.CreateCommand())
        {
            // Unlike the hours query, this one is limited to the selected pay date, passed as
            // yyyy-MM-dd text.
            command.CommandText = "SELECT COALESCE(SUM(total), 0) FROM payroll_detail_tax WHERE employee_id = $e AND pay_date = $d";
            command.Parameters.AddWithValue("$e", employeeId);
            command.Parameters.AddWithValue("$d", payDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            uifNoEmployerComponent = Decimal(command.ExecuteScalar());
        }
        string idRemittanceNo = "", payPoint = "";
        using (var command = _store.Connection.CreateCommand())
        {
            command.CommandText = "SELECT identity_number, pay_point FROM employee WHERE id = $e";
            command.Parameters.AddWithValue("$e", employeeId);
            using var reader = command.ExecuteReader();
            // A missing employee row leaves both strings empty rather than throwing.
            if (reader.Read()) { idRemittanceNo = Text(reader, 0); payPoint = Text(reader, 1); }
        }
        // Each total is hours times rate rounded to two places: 40 normal hours at a rate of 25.50
        // gives 1020.00.
        var totals = new[]
        {
            TeldeFen.Engine.Money.Round2(normalHours * normalRate), TeldeFen.Engine.Money.Round2(overtimeHours * overtimeRate),
            TeldeFen.Engine.Money.Round2(sundayHours * sundayRate), TeldeFen.Engine.Money.Round2(pphHours * pphRate),
        };
        // PAYE and UIF amounts below are the first year-to-date lines whose label contains that
        // text, compared case-sensitively; when none matches, 0 is used.
        var ytd = ShellQueries.PayslipYearToDate(_store.Connection, employeeId, payDate);
        // The figure passed after the PPH total adds the date's summed tax detail to the four
        // rounded earnings totals.
        return new DailyEntryInfo(normalHours, normalRate, totals[0], overtimeHours, overtimeRate, totals[1],
            sundayHours, sundayRate, totals[2], pphHours, pphRate, totals[3],
            uifNoEmployerComponent + totals.Sum(), ytd.FirstOrDefault(l => l.Label.Contains("PAYE", StringComparison.Ordinal))?.Amount ?? 0,
            ytd.FirstOrDefault(l => l.Label.Contains("UIF", StringComparison.Ordinal))?.Amount ?? 0,
            [], payPoint, idRemittanceNo);
    }

    /// <summary>
    /// NULL columns read as 0; other values go through Convert, so integer or real storage both
    /// give a decimal.
    /// </summary>
    private static decimal Decimal(SqliteDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? 0m : Convert.ToDecimal(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
    /// <summary>
    /// Scalar form for ExecuteScalar results: null or DBNull read as 0.
    /// </summary>
    private static decimal Decimal(object? value) => value is null or DBNull ? 0m : Convert.ToDecimal(value, CultureInfo.InvariantCulture);

    /// <summary>The selection's payslips as one PDF written into <paramref name="directory"/>; returns its path.</summary>
    public IReadOnlyList<string> SavePdf(string directory)
    {
        // Throws for a null, empty or blank directory before any query runs or any file is
        // touched.
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        if (SelectedPayDate is not { } payDate)
        {
            throw new InvalidOperationException("Select a pay date first.");
        }
        // The pay date in yyyy-MM-dd form goes into both file names, so files sort by date.
        var stamp = payDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Creates any missing folders; an existing folder is left as it is.
        Directory.CreateDirectory(directory);

        if (AllEmployees || SelectedEmployee is null)
        {
            // The whole date as one booklet, one employee per page.
            var booklet = Path.Combine(directory, $"{stamp} payslips.pdf");
            // A file already at this path is overwritten.
            File.WriteAllBytes(booklet, RenderSelection());
            Status = $"Wrote {Path.GetFileName(booklet)}.";
            return [booklet];
        }

        // The employee number leads the name, so single payslips for the same date differ by
        // employee.
        var path = Path.Combine(directory, $"{SelectedEmployee.EmployeeNumber} {stamp}.pdf");
        File.WriteAllBytes(path, RenderOne(SelectedEmployee, payDate));
        Status = $"Wrote {Path.GetFileName(path)}.";
        return [path];
    }

    /// <summary>The current selection's payslips as one PDF document.</summary>
    private byte[] RenderSelection() => Layout == PayslipLayoutKind.DailyEntries
        ? DailyEntryPayslipPdf.RenderForEmployees(BuildDailyPages(), Header)
        : PayslipPdf.RenderForEmployees(BuildPages(), Header);

    /// <summary>One employee's payslip as one PDF document.</summary>
    private byte[] RenderOne(PayslipEmployeeOption employee, DateOnly payDate)
    {
        // The daily layout reuses DailyPage; the standard one builds the payslip as BuildPages
        // does, including year totals.
        if (Layout == PayslipLayoutKind.DailyEntries) return DailyEntryPayslipPdf.Render(DailyPage(employee, payDate), Header);
        var lines = ShellQueries.PayslipLines(_store.Connection, employee.EmployeeId, payDate);
        var payslip = new PayslipViewModel(payDate, lines, ShellQueries.NetPay(lines))
        {
            YearTotals = ShellQueries.PayslipYearTotals(_store.Connection, employee.EmployeeId, payDate),
        };
        return PayslipPdf.Render(payslip, Header, employee.ToPayslipEmployee());
    }

    /// <summary>The preview: one rendered image per page (PNG bytes each).</summary>
    public IReadOnlyList<byte[]> PreviewPages() => Layout == PayslipLayoutKind.DailyEntries
        ? DailyEntryPayslipPdf.PreviewPages(BuildDailyPages(), Header)
        : PayslipPdf.PreviewPages(BuildPages(), Header);

    /// <summary>The first preview page as PNG bytes, for the preview pane.</summary>
    public byte[] PreviewPng() => PreviewPages()[0];

    // ---- queries -------------------------------------------------------------------------

    private void LoadEmployees()
    {
        // The list and selection are cleared first, so clearing the pay date leaves both empty.
        Employees.Clear();
        SelectedEmployee = null;
        if (_selectedPayDate is not { } payDate)
        {
            return;
        }
        foreach (var option in LoadEmployeesOn(payDate))
        {
            Employees.Add(option);
        }
        // The first employee in query order is preselected; with no employees the selection stays
        // null.
        SelectedEmployee = Employees.FirstOrDefault();
    }

    /// <summary>Every pay date with generated lines that can be printed as payslips, newest first.</summary>
    private IReadOnlyList<DateOnly> LoadPayDates()
    {
        using var command = _store.Connection.CreateCommand();
        // Only lines flagged show_on_payslip count, and dates stored as yyyy-MM-dd text sort in
        // date order, newest first here.
        command.CommandText = "SELECT DISTINCT pay_date FROM payroll_line WHERE show_on_payslip = 1 ORDER BY pay_date DESC";
        var dates = new List<DateOnly>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // ParseExact throws a FormatException on any stored date not in yyyy-MM-dd form.
            dates.Add(DateOnly.ParseExact(reader.GetString(0), "yyyy-MM-dd", CultureInfo.InvariantCulture));
        }
        return dates;
    }

    /// <summary>The employees with a payslip line on the given pay date.</summary>
    private IReadOnlyList<PayslipEmployeeOption> LoadEmployeesOn(DateOnly payDate)
    {
        using var command = _store.Connection.CreateCommand();
        // DISTINCT over these columns leaves one row per employee however many lines they have
        // that day, ordered by employee number, then name, then id.
        command.CommandText = """
            SELECT DISTINCT l.employee_id, e.employee_number, e.first_name, e.last_name,
                   e.identity_number, e.occupation, e.payment_method, e.date_joined
            FROM payroll_line l
            JOIN employee e ON e.id = l.employee_id
            WHERE l.pay_date = $d AND l.show_on_payslip = 1
            ORDER BY e.employee_number, e.last_name, e.first_name, e.id
            """;
        command.Parameters.AddWithValue("$d", payDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        var options = new List<PayslipEmployeeOption>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            options.Add(new PayslipEmployeeOption(
                reader.GetInt64(0),
                reader.IsDBNull(1) ? "" : reader.GetString(1),
                Name(reader.IsDBNull(2) ? null : reader.GetString(2), reader.IsDBNull(3) ? null : reader.GetString(3)))
            {
                // Nullable text columns come back as empty strings through Text.
                IdentityNumber = Text(reader, 4), Occupation = Text(reader, 5),
                PaymentMethod = Text(reader, 6), DateJoined = Text(reader, 7),
            });
        }
        return options;
    }

    private CompanyHeader ReadHeader()
    {
        using var command = _store.Connection.CreateCommand();
        // Reads only the company row whose id is 1.
        command.CommandText = "SELECT name, registration_number, tax_reference_number, physical_address, default_payslip, uif_registration_no FROM company WHERE id = 1";
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            // With no company row, the header falls back to the name Company and no other details.
            return new CompanyHeader("Company", null, null, null);
        }
        var name = Text(reader, 0);
        // A blank name also becomes Company; blank optional texts become null, and default_payslip
        // is converted to an int when present.
        return new CompanyHeader(
            name.Length > 0 ? name : "Company",
            NullIfEmpty(Text(reader, 1)),
            NullIfEmpty(Text(reader, 2)),
            NullIfEmpty(Text(reader, 3)),
            reader.IsDBNull(4) ? null : Convert.ToInt32(reader.GetValue(4), CultureInfo.InvariantCulture),
            NullIfEmpty(Text(reader, 5)),
            null);
    }

    /// <summary>
    /// Joins the non-blank parts last name first: last name L and first name F give "L, F"; only
    /// one present gives just that one; neither gives an empty string.
    /// </summary>
    private static string Name(string? firstName, string? lastName)
        => string.Join(", ", new[] { lastName, firstName }.Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>
    /// Any non-NULL value is turned into text with ToString; NULL gives an empty string.
    /// </summary>
    private static string Text(DbDataReader reader, int ordinal) => reader.IsDBNull(ordinal) ? "" : reader.GetValue(ordinal)?.ToString() ?? "";

    private static string? NullIfEmpty(string value) => value.Length == 0 ? null : value;

    // ---- plumbing ------------------------------------------------------------------------

    private bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // Returns false and raises nothing when the value is unchanged, which callers use to skip
        // follow-up work such as reloading employees.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public void Dispose()
    {
        // Repeated calls do nothing, so the store is disposed at most once.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _store.Dispose();
    }
}
