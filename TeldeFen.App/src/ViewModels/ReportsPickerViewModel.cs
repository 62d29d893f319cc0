using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using TeldeFen.App.Reports;
using TeldeFen.Engine;
using TeldeFen.Store;

namespace TeldeFen.App.ViewModels;

/// <summary>
/// View model for the report picker; it owns the company store it is given and disposes it, so one
/// instance serves one open company file.
/// </summary>
public sealed class ReportsPickerViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>Reports &gt; Reports — the menu entry for the picker.</summary>
    public const string MenuPath = "Reports > Reports";

    private readonly CompanyStore _store;
    /// <summary>
    /// Case-insensitive, so Select("x") and Select("X") find the same entry; duplicate report ids
    /// across the registry would make ToDictionary throw at construction.
    /// </summary>
    private readonly Dictionary<string, ReportPickerItem> _byId;
    private readonly List<DateOnly> _payDates;
    private bool _disposed;

    private ReportPickerItem? _selected;
    private DateOnly? _selectedPayDate;
    private DateOnly? _fromDate;
    private DateOnly? _toDate;
    private TaxYearEndYearOption? _selectedTaxYear;
    private ReportPickerMonth? _selectedMonth;

    // The most recent render, kept so "Save PDF" saves exactly the document that was
    // previewed rather than re-rendering a second copy.
    private ReportsPickerPreview? _lastPreview;

    /// <summary>
    /// One token per picker, so repeated previews of the same report overwrite one temp file
    /// instead of piling up, while two pickers never share a path.
    /// </summary>
    private readonly string _previewToken = Guid.NewGuid().ToString("N");

    public event PropertyChangedEventHandler? PropertyChanged;

    public ReportsPickerViewModel(CompanyStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));

        Groups = BuildGroups();
        _byId = Groups.SelectMany(g => g.Items).ToDictionary(i => i.Id, StringComparer.OrdinalIgnoreCase);

        _payDates = LoadPayDates();
        PayDates = _payDates.ToArray();

        TaxYears = LoadTaxYears();

        var months = new List<ReportPickerMonth>();
        for (var m = 1; m <= 12; m++)
        {
            // Year 2001 only supplies a valid date to format; the invariant culture keeps month
            // names in English whatever the user's locale.
            months.Add(new ReportPickerMonth(m, new DateTime(2001, m, 1).ToString("MMMM", CultureInfo.InvariantCulture)));
        }
        Months = months;

        Employees = LoadEmployees();
        foreach (var employee in Employees)
        {
            // A single employee tick changes both the whole-set tick and the id filter, so both
            // are re-announced to the view.
            employee.PropertyChanged += (_, _) => Raise(nameof(EmployeeIdsSet), nameof(AllEmployees));
        }

        // Defaults so the controls are constructed validly and "Preview report" works with
        // no further steps: the newest pay date (or today) and the matching tax / month.
        _selectedPayDate = _payDates.Count > 0 ? _payDates[0] : null;
        // Pay dates are sorted newest first, so index 0 is the latest and Min() the earliest; the
        // default range spans every pay date.
        _fromDate = _payDates.Count > 0 ? _payDates.Min() : null;
        _toDate = _selectedPayDate;
        _selectedTaxYear = TaxYears.FirstOrDefault();
        // With no pay dates the month falls back to today's month.
        _selectedMonth = Months.FirstOrDefault(m => m.Number == (_selectedPayDate ?? DateOnly.FromDateTime(DateTime.Today)).Month);
    }

    public static ReportsPickerViewModel ForCompanyFile(string companyDbPath, string? passphrase = null)
    {
        var store = passphrase is null ? CompanyStore.Open(companyDbPath) : CompanyStore.Open(companyDbPath, passphrase);
        store.Actor = ShellSession.Actor;

        return new ReportsPickerViewModel(store);
    }

    /// <summary>The menu groups, one per report menu path.</summary>
    public IReadOnlyList<ReportPickerGroup> Groups { get; }

    /// <summary>The catalogue entry whose criteria are shown; null until one is picked.</summary>
    public ReportPickerItem? Selected
    {
        get => _selected;
        set
        {
            // Only a real change re-announces the Show* flags, which all depend on the selected
            // report's needs.
            if (Set(ref _selected, value))
            {
                Raise(
                    nameof(ShowPayDates),
                    nameof(ShowDateRange),
                    nameof(ShowTaxYear),
                    nameof(ShowMonth),
                    nameof(ShowEmployees));
            }
        }
    }

    /// <summary>Every distinct pay date on the company (checkbox source for "Pay dates").</summary>
    public IReadOnlyList<DateOnly> PayDates { get; }

    /// <summary>Pay date for the single-run reports; newest by default.</summary>
    public DateOnly? SelectedPayDate
    {
        get => _selectedPayDate;
        set
        {
            if (Set(ref _selectedPayDate, value))
            {
                Raise(nameof(EmployeeIdsSet));
            }
        }
    }

    /// <summary>Earliest date of the range.</summary>
    public DateOnly? FromDate
    {
        get => _fromDate;
        set => Set(ref _fromDate, value);
    }

    /// <summary>Latest date of the range.</summary>
    public DateOnly? ToDate
    {
        get => _toDate;
        set => Set(ref _toDate, value);
    }

    /// <summary>Distinct SA tax years of the pay dates (checkbox source for "Tax year").</summary>
    public IReadOnlyList<TaxYearEndYearOption> TaxYears { get; }

    public TaxYearEndYearOption? SelectedTaxYear
    {
        get => _selectedTaxYear;
        set => Set(ref _selectedTaxYear, value);
    }

    /// <summary>12 months (checkbox source for "Month").</summary>
    public IReadOnlyList<ReportPickerMonth> Months { get; }

    public ReportPickerMonth? SelectedMonth
    {
        get => _selectedMonth;
        set => Set(ref _selectedMonth, value);
    }

    /// <summary>Employees with a "Select" tick; all ticked by default (= everyone).</summary>
    public ObservableCollection<EmployeeFilterEntry> Employees { get; }

    /// <summary>Whole-set tick for Employees. Setting it ticks or clears every employee.</summary>
    public bool AllEmployees
    {
        // An empty list counts as all ticked, matching EmployeeIdsSet returning null for it.
        get => Employees.Count == 0 || Employees.All(e => e.Selected);
        set
        {
            foreach (var employee in Employees)
            {
                employee.Selected = value;
            }

            Raise(nameof(AllEmployees), nameof(EmployeeIdsSet));
        }
    }

    /// <summary>
    /// The ticked employee ids, or null when every employee or none is ticked — both mean "all",
    /// and null also covers the (unusual) company with no employees yet.
    /// </summary>
    public IReadOnlyList<long>? EmployeeIdsSet
    {
        get
        {
            // No ticks is treated as "all" rather than as an empty filter, so a report can never
            // be run for zero employees.
            if (Employees.Count == 0 || Employees.All(e => e.Selected) || !Employees.Any(e => e.Selected))
            {
                return null;
            }

            return Employees.Where(e => e.Selected).Select(e => e.Id).ToList();
        }
    }

    /// <summary>True for the selected report's Parameters — drives the shell's checkbox panel.</summary>
    public bool ShowPayDates => Has(ReportSelections.PayDates);

    public bool ShowDateRange => Has(ReportSelections.DateRange);

    public bool ShowTaxYear => Has(ReportSelections.TaxYear);

    public bool ShowMonth => Has(ReportSelections.Month);

    public bool ShowEmployees => Has(ReportSelections.Employees);

    public string Status
    {
        get => _status;
        private set => Set(ref _status, value);
    }

    private string _status = string.Empty;

    /// <summary>Pick a catalogue entry by id.</summary>
    public bool Select(string id)
    {
        if (!_byId.TryGetValue(id, out var item))
        {
            return false;
        }

        Selected = item;
        return true;
    }

    /// <summary>
    /// Preview the selected report with the chosen parameters — build the document, render
    /// it to PDF and write it to a file in the temp folder.
    /// </summary>
    public ReportsPickerPreview Preview()
    {
        var item = Selected;
        if (item is null)
        {
            return Refuse("Pick a report first; nothing previewed.");
        }

        try
        {
            var result = BuildFor(item);
            // Rendering happens before anything touches disk, so a failed render leaves no temp
            // file.
            var pdf = result.ToPdf();

            // A private temp path, never a hard-coded one.
            var pdfPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"report-{item.Id}-{_previewToken}.pdf");
            System.IO.File.WriteAllBytes(pdfPath, pdf);

            var shown = string.Format(
                CultureInfo.InvariantCulture,
                "Preview: {0} rendered ({1} page(s)) — {2}",
                item.Title,
                result.PageCount,
                pdfPath);
            Status = shown;

            // Only a successful preview is remembered; SavePdf then writes these exact bytes even
            // if criteria changed since.
            return (_lastPreview = new ReportsPickerPreview(true, pdf, pdfPath, shown));
        }
        catch (Exception ex)
        {
            // Cleared on failure so SavePdf cannot save an older report after a newer one failed
            // to render.
            _lastPreview = null;

            return Refuse($"Preview of {item.Title} failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Save the last previewed report as PDF (a fresh preview when there is none yet),
    /// the same bytes "Preview report" produced, written aside.
    /// </summary>
    public ReportsPickerSave SavePdf(string targetPath)
    {
        ArgumentNullException.ThrowIfNull(targetPath);

        // Criteria changed after a preview are not picked up here; the saved PDF matches what was
        // last shown.
        var preview = _lastPreview ?? Preview();
        if (!preview.Ok || preview.Pdf is not { } pdf)
        {
            return RefuseSave($"Save PDF: {preview.Message}");
        }

        return WriteSaved(pdf, targetPath, "PDF");
    }

    /// <summary>Save the selected report's data as UTF-8 CSV.</summary>
    public ReportsPickerSave SaveCsv(string targetPath)
    {
        ArgumentNullException.ThrowIfNull(targetPath);

        if (Selected is not { } item)
        {
            return RefuseSave("Save CSV: pick a report first; nothing saved.");
        }

        string csv;
        try
        {
            // CSV is always rebuilt from current criteria, unlike SavePdf, which reuses the last
            // preview.
            csv = BuildFor(item).ToCsv();
        }
        catch (Exception ex)
        {
            return RefuseSave($"Save CSV of {item.Title} failed: {ex.Message}");
        }

        // Encoding.UTF8.GetBytes writes no byte-order mark.
        return WriteSaved(Encoding.UTF8.GetBytes(csv), targetPath, "CSV");
    }

    /// <summary>Tick every employee's Select box.</summary>
    public void TickAllEmployees() => AllEmployees = true;

    /// <summary>Clear every employee's Select box.</summary>
    public void ClearEmployeeTicks()
    {
        foreach (var employee in Employees)
        {
            employee.Selected = false;
        }

        Raise(nameof(AllEmployees), nameof(EmployeeIdsSet));
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // The store is disposed once only; later calls are no-ops.
        _store.Dispose();
    }

    private static IReadOnlyList<ReportPickerGroup> BuildGroups()
    {
        // One group per menu path, compared case-insensitively, in the registry's first-seen
        // order.
        return ReportRegistry.All
            .GroupBy(d => d.MenuPath, StringComparer.OrdinalIgnoreCase)
            .Select(g => new ReportPickerGroup(g.Key, g.Select(d => new ReportPickerItem { Descriptor = d }).ToList()))
            .ToList();
    }

    private ReportResult BuildFor(ReportPickerItem item)
    {
        var needs = item.Needs;
        var report = item.Descriptor.Create();

        // Criteria the report does not declare are passed as null, so hidden controls never leak
        // stale values into a build.
        var context = new ReportContext
        {
            Store = _store,
            PayDate = Has(needs, ReportSelections.PayDates) ? SelectedPayDate : null,
            SelectedPayDates = Has(needs, ReportSelections.PayDates) && SelectedPayDate is { } pd ? new[] { pd } : null,
            FromDate = Has(needs, ReportSelections.DateRange) ? FromDate : null,
            ToDate = Has(needs, ReportSelections.DateRange) ? ToDate : null,
            TaxYear = Has(needs, ReportSelections.TaxYear) ? SelectedTaxYear?.EndingYear : null,
            Month = Has(needs, ReportSelections.Month) ? SelectedMonth?.Number : null,
            EmployeeIds = Has(needs, ReportSelections.Employees) ? EmployeeIdsSet : null,
            GeneratedOn = DateTimeOffset.UtcNow,
        };

        return report.Build(context);
    }

    private ReportsPickerSave WriteSaved(byte[] bytes, string targetPath, string label)
    {
        try
        {
            File.WriteAllBytes(targetPath, bytes);
            // The hash is of the bytes written, letting a saved file be checked against the status
            // message; lower-case hex, 64 characters.
            var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            var saved = string.Format(
                CultureInfo.InvariantCulture,
                "Saved {0}: {1} ({2} bytes) — SHA-256 {3}",
                label,
                targetPath,
                bytes.Length,
                hash);
            Status = saved;

            return new ReportsPickerSave(true, targetPath, hash, saved);
        }
        catch (Exception ex)
        {
            return RefuseSave($"Could not save {label} to {targetPath}: {ex.Message}");
        }
    }

    private ReportsPickerSave RefuseSave(string message)
    {
        Status = message;

        return new ReportsPickerSave(false, null, null, message);
    }

    private ReportsPickerPreview Refuse(string message)
    {
        Status = message;

        return new ReportsPickerPreview(false, null, null, message);
    }

    private bool Has(ReportSelections flag) => Selected is { } item && Has(item.Needs, flag);

    private static bool Has(ReportSelections needs, ReportSelections flag) => needs.HasFlag(flag);

    private List<DateOnly> LoadPayDates()
    {
        // Descending comparer: the set both removes duplicates between the two tables and keeps
        // newest first.
        var dates = new SortedSet<DateOnly>(Comparer<DateOnly>.Create((a, b) => b.CompareTo(a)));

        const string sql = "SELECT DISTINCT pay_date FROM pay_date UNION SELECT DISTINCT pay_date FROM payroll_line";
        using var cmd = _store.Connection.CreateCommand();
        cmd.CommandText = sql;
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var raw = reader.IsDBNull(0) ? null : reader.GetString(0);
            // Values shorter than yyyy-MM-dd or not in that exact form are skipped rather than
            // failing the load; null rows are ignored.
            if (raw is { Length: >= 10 } && DateOnly.TryParseExact(raw, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            {
                dates.Add(date);
            }
        }

        return [.. dates];
    }

    /// <summary>
    /// SA tax years the pay dates fall in, newest first. Falls back to the current
    /// tax year when there are no pay dates yet, so the list is never empty.
    /// </summary>
    private List<TaxYearEndYearOption> LoadTaxYears()
    {
        var years = _payDates
            .Select(d => TaxYear.ForDate(d).EndingYear)
            .Distinct()
            .OrderByDescending(y => y)
            .ToList();

        if (years.Count == 0)
        {
            // Keeps the tax year list non-empty so a default selection always exists.
            years.Add(TaxYear.ForDate(DateOnly.FromDateTime(DateTime.Today)).EndingYear);
        }

        return years.Select(y => new TaxYearEndYearOption(y, new TaxYear(y).Start, new TaxYear(y).End)).ToList();
    }

    /// <summary>
    /// Every employee, ticked — the "All" default is ticking all of them.
    /// </summary>
    private ObservableCollection<EmployeeFilterEntry> LoadEmployees()
    {
        var employees = new ObservableCollection<EmployeeFilterEntry>();
        // COALESCE keeps GetString from meeting NULL; a missing name trims to an empty string, and
        // id breaks ties between equal or missing numbers.
        const string sql = "SELECT id, COALESCE(employee_number, ''),\n"
                         + "       TRIM(COALESCE(first_name, '') || ' ' || COALESCE(last_name, ''))\n"
                         + "  FROM employee\n"
                         + " ORDER BY COALESCE(employee_number, ''), id";
        using var cmd = _store.Connection.CreateCommand();
        cmd.CommandText = sql;
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Every entry starts ticked, which EmployeeIdsSet reads as "all".
            employees.Add(new EmployeeFilterEntry(reader.GetInt64(0), reader.GetString(1), reader.GetString(2)) { Selected = true });
        }

        return employees;
    }

    private void Raise(params string[] names)
    {
        foreach (var name in names)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Equal values raise nothing and return false, letting callers skip dependent
        // notifications.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        Raise(name!);

        return true;
    }
}
