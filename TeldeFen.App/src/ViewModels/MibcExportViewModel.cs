using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using TeldeFen.Core.Statutory;
using TeldeFen.Store;

namespace TeldeFen.App.ViewModels;

/// <summary>A payroll month with closed pay dates; the export covers its calendar days.</summary>
public sealed record MibcMonth(DateOnly From, DateOnly To)
{
    /// <summary>
    /// Display text for the month picker; the invariant culture keeps the month name in English,
    /// e.g. "February 2026".
    /// </summary>
    public override string ToString() => From.ToString("MMMM yyyy", CultureInfo.InvariantCulture);
}

/// <summary>One worker line of the grid: the shifts and sick-pay weeks go into record 02 as typed.</summary>
public sealed class MibcEmployeeRow : INotifyPropertyChanged
{
    /// <summary>
    /// Both start blank and reach record 02 trimmed but otherwise as typed; nothing here checks
    /// that they are numbers.
    /// </summary>
    private string _shiftsWorked = string.Empty;
    private string _sickPayWeeks = string.Empty;

    public MibcEmployeeRow(string empNo, string name)
    {
        EmpNo = empNo;
        Name = name;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string EmpNo { get; }

    public string Name { get; }

    public string ShiftsWorked
    {
        get => _shiftsWorked;
        set
        {
            // Raises only on a real change, so re-applying the same text to every row sends no
            // events.
            if (_shiftsWorked != value)
            {
                _shiftsWorked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShiftsWorked)));
            }
        }
    }

    public string SickPayWeeks
    {
        get => _sickPayWeeks;
        set
        {
            if (_sickPayWeeks != value)
            {
                _sickPayWeeks = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SickPayWeeks)));
            }
        }
    }
}

/// <summary>
/// Utilities &gt; Bargaining Councils &gt; Metal Industries &gt; Report Export: the MIBC monthly
/// file through Core's <see cref="MibcExportWriter"/>. The extra figures of records 05/06 are
/// kept in the company file (<see cref="StatutoryExtras"/>) when exported, so the next month starts
/// from them.
/// </summary>
public sealed class MibcExportViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly CompanyStore _store;
    private readonly string? _companyDbPath;
    private MibcMonth? _selectedMonth;
    /// <summary>
    /// Record 01's weeks per period starts at 4 until the user types another whole number.
    /// </summary>
    private string _weeksText = "4";
    private string _techFundLevy = string.Empty;
    private string _apprentices = string.Empty;
    private string _temporaryStaff = string.Empty;
    private string _nonScheduled = string.Empty;
    private string _techFundEmployees = string.Empty;
    private string _additionalAdminLevy = string.Empty;
    private string _outputPath = string.Empty;
    private string _totalsText = string.Empty;
    private string _statusText = string.Empty;
    private bool _disposed;

    /// <summary><paramref name="companyDbPath"/> is where the file goes unless another place is picked.</summary>
    public MibcExportViewModel(CompanyStore store, string? companyDbPath)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _companyDbPath = companyDbPath;
        Refresh();
    }

    /// <summary>Opens the company file for this screen; the store is the view model's to dispose.</summary>
    public static MibcExportViewModel ForCompanyFile(string companyDbPath, string? passphrase = null)
    {
        // A null passphrase picks the overload without one, so an unencrypted file opens without a
        // passphrase argument.
        var store = passphrase is null ? CompanyStore.Open(companyDbPath) : CompanyStore.Open(companyDbPath, passphrase);
        // Writes through this store carry the signed-in session's actor.
        store.Actor = ShellSession.Actor;
        return new MibcExportViewModel(store, companyDbPath);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The months with closed pay dates, newest first.</summary>
    public ObservableCollection<MibcMonth> Months { get; } = new();

    /// <summary>The employees still employed at the month's start, as the writer reads them.</summary>
    public ObservableCollection<MibcEmployeeRow> Employees { get; } = new();

    public MibcMonth? SelectedMonth
    {
        get => _selectedMonth;
        set
        {
            // Set is false when the same month is picked again, so the grid is not reloaded and
            // typed shifts survive.
            if (Set(ref _selectedMonth, value))
            {
                LoadEmployees();
                // Without a company path, OutputPath is left as it was; with one, any path chosen
                // earlier is replaced by the suggested name beside the company file.
                if (_companyDbPath is { Length: > 0 } db)
                {
                    OutputPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(db)) ?? string.Empty, SuggestedFileName);
                }

                // These three are computed from _selectedMonth and have no setter of their own, so
                // they are raised here.
                Raise(nameof(RangeText));
                Raise(nameof(CanExport));
                Raise(nameof(SuggestedFileName));
            }
        }
    }

    /// <summary>Weeks per remuneration period (record 01).</summary>
    public string WeeksText { get => _weeksText; set => Set(ref _weeksText, value); }

    /// <summary>
    /// February 2026 reads "2026-02-01 to 2026-02-28".
    /// </summary>
    public string RangeText => _selectedMonth is { } m
        ? m.From.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " to " + m.To.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
        : string.Empty;

    public string TechFundLevy { get => _techFundLevy; set => Set(ref _techFundLevy, value); }

    public string Apprentices { get => _apprentices; set => Set(ref _apprentices, value); }

    public string TemporaryStaff { get => _temporaryStaff; set => Set(ref _temporaryStaff, value); }

    public string NonScheduled { get => _nonScheduled; set => Set(ref _nonScheduled, value); }

    public string TechFundEmployees { get => _techFundEmployees; set => Set(ref _techFundEmployees, value); }

    public string AdditionalAdminLevy { get => _additionalAdminLevy; set => Set(ref _additionalAdminLevy, value); }

    public bool CanExport => _selectedMonth is not null;

    /// <summary>
    /// February 2026 gives "MIBC202602.txt"; with no month the name is "MIBC.txt".
    /// </summary>
    public string SuggestedFileName => "MIBC" + (_selectedMonth?.From.ToString("yyyyMM", CultureInfo.InvariantCulture) ?? string.Empty) + ".txt";

    public string OutputPath { get => _outputPath; set => Set(ref _outputPath, value); }

    public string TotalsText { get => _totalsText; private set => Set(ref _totalsText, value); }

    public string StatusText { get => _statusText; private set => Set(ref _statusText, value); }

    /// <summary>
    /// Writes the month's file to <see cref="OutputPath"/>. The extra figures typed are saved to
    /// the company file first; the writer prefers saved figures to the request's.
    /// </summary>
    public void Export()
    {
        if (_selectedMonth is not { } month || OutputPath.Length == 0)
        {
            StatusText = "Pick a payroll month and where to save the file.";
            return;
        }

        // NumberStyles.Integer accepts surrounding spaces and a leading sign but no decimal point.
        if (!int.TryParse(WeeksText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var weeks))
        {
            StatusText = "Weeks covered must be a whole number.";
            return;
        }

        var extras = new (string Key, string Label, string Text)[]
        {
            (StatutoryExtras.KeyTechFundLevy, "Tech fund levy", TechFundLevy),
            (StatutoryExtras.KeyApprentices, "Apprentices", Apprentices),
            (StatutoryExtras.KeyTemporaryStaff, "Temporary staff", TemporaryStaff),
            (StatutoryExtras.KeyNonScheduled, "Non-scheduled", NonScheduled),
            (StatutoryExtras.KeyTechFundEmps, "Tech fund employees", TechFundEmployees),
            (StatutoryExtras.KeyAdditionalAdminLevy, "Additional employer admin levy", AdditionalAdminLevy),
        };
        // Every non-blank figure is parsed before any is saved, so one bad entry leaves the
        // company file untouched.
        var values = new Dictionary<string, decimal>();
        foreach (var (key, label, text) in extras.Where(e => e.Text.Trim().Length > 0))
        {
            // NumberStyles.Number with the invariant culture accepts "1,000.50" as 1000.50.
            if (!decimal.TryParse(text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var value))
            {
                StatusText = label + " must be a number.";
                return;
            }

            values[key] = value;
        }

        // A field left blank is not written, so a figure saved in an earlier month stays in the
        // company file.
        foreach (var (key, _, text) in extras.Where(e => values.ContainsKey(e.Key)))
        {
            // Saved before the file is written, because the writer reads saved figures ahead of
            // the request's; a failed write still leaves them saved.
            StatutoryExtras.Set(_store, StatutoryExtras.KindMibc, key, text.Trim());
        }

        // A blank figure has no key in values and so reaches the request as 0.
        var request = new MibcExportRequest
        {
            From = month.From,
            To = month.To,
            PayWeeks = weeks,
            TechFundLevy = values.GetValueOrDefault(StatutoryExtras.KeyTechFundLevy),
            Apprentices = values.GetValueOrDefault(StatutoryExtras.KeyApprentices),
            TemporaryStaff = values.GetValueOrDefault(StatutoryExtras.KeyTemporaryStaff),
            NonScheduled = values.GetValueOrDefault(StatutoryExtras.KeyNonScheduled),
            TechFundEmps = values.GetValueOrDefault(StatutoryExtras.KeyTechFundEmps),
            AdditionalAdminEmployer = values.GetValueOrDefault(StatutoryExtras.KeyAdditionalAdminLevy),
            GridRows = [.. Employees.Select(e => new MibcGridRow(e.EmpNo, e.ShiftsWorked.Trim(), e.SickPayWeeks.Trim()))],
        };
        // File.Create overwrites an existing file. A failure here or in the writer propagates out
        // of Export, leaving StatusText as it was.
        using (var output = File.Create(OutputPath))
        {
            MibcExportWriter.Write(_store, request, output);
        }

        TotalsText = string.Format(CultureInfo.InvariantCulture, "{0} employee(s), {1} to {2}", Employees.Count,
            month.From.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), month.To.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        StatusText = "Wrote " + OutputPath + ".";
    }

    public void ExportCancelled() => StatusText = "Export cancelled: no file was written.";

    /// <summary>Re-reads the months, the saved extra figures and the employees; typed grid values go.</summary>
    public void Refresh()
    {
        // MibcMonth is a record, so the previous month is found again by its dates in the newly
        // read list.
        var previous = _selectedMonth;
        Months.Clear();
        using (var cmd = _store.Connection.CreateCommand())
        {
            // Assumes pay_date is ISO text: the first 7 characters give "2026-02", DISTINCT folds
            // a month's several pay dates into one, and DESC puts the newest first.
            cmd.CommandText = "SELECT DISTINCT substr(pay_date, 1, 7) FROM pay_date WHERE period_closed = 1 ORDER BY 1 DESC";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // "2026-02" becomes 2026-02-01, and To is 2026-03-01 less a day, 2026-02-28;
                // 2024-02 would end on the 29th.
                var from = DateOnly.ParseExact(reader.GetString(0) + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture);
                Months.Add(new MibcMonth(from, from.AddMonths(1).AddDays(-1)));
            }
        }

        // The saved figures replace whatever was typed into the six boxes.
        var saved = StatutoryExtras.ReadMibc(_store);
        TechFundLevy = Text(saved.TechFundLevy);
        Apprentices = Text(saved.Apprentices);
        TemporaryStaff = Text(saved.TemporaryStaff);
        NonScheduled = Text(saved.NonScheduled);
        TechFundEmployees = Text(saved.TechFundEmps);
        AdditionalAdminLevy = Text(saved.AdditionalAdminLevy);

        // Clearing the field first makes the setter see a change even when the same month comes
        // back, so the employees reload and typed grid values go.
        _selectedMonth = null;
        SelectedMonth = Months.FirstOrDefault(m => m == previous) ?? Months.FirstOrDefault();
        // With no closed month, SelectedMonth stays null and Export refuses to run.
        StatusText = Months.Count == 0 ? "No payroll month has a closed pay date yet." : string.Empty;
    }

    public void ApplyShiftsToAll(string shifts)
    {
        foreach (var row in Employees) row.ShiftsWorked = shifts.Trim();
    }

    public void ApplySickWeeksToAll(string weeks)
    {
        foreach (var row in Employees) row.SickPayWeeks = weeks.Trim();
    }

    public void Dispose()
    {
        // Repeated calls do nothing. The store is disposed even when the constructor was given it,
        // so the caller must not use it afterwards.
        if (_disposed) return;
        _disposed = true;
        _store.Dispose();
    }

    private void LoadEmployees()
    {
        Employees.Clear();
        if (_selectedMonth is not { } month) return;
        using var cmd = _store.Connection.CreateCommand();
        // The writer's own population: not terminated before the month starts, in its order.
        cmd.CommandText = """
            SELECT IFNULL(employee_number, ''), TRIM(IFNULL(first_name, '') || ' ' || IFNULL(last_name, ''))
            FROM employee WHERE (date_terminated IS NULL OR date_terminated > $from)
            ORDER BY last_name, first_name, employee_number, id
            """;
        // Dates compare as ISO text: someone terminated on 2026-02-01 is left out of February,
        // someone terminated on 2026-02-02 is kept.
        cmd.Parameters.AddWithValue("$from", month.From.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // IFNULL keeps GetString from meeting NULL; TRIM drops the space left when only one
            // name is set.
            Employees.Add(new MibcEmployeeRow(reader.GetString(0), reader.GetString(1)));
        }
    }

    /// <summary>
    /// Invariant text, so a saved 114 shows as "114" and parses back the same way in Export.
    /// </summary>
    private static string Text(decimal? value) => value?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;

    private void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Returns false on no change so callers can skip dependent work; CallerMemberName makes
        // the raised name the calling property's.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }
}
