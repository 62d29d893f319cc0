/*
 * Lists the tax years found in the company's pay calendar and runs
 * Certificates.UpdateInformationCodes for the chosen one. LoadYears reduces the pay dates to one
 * entry per ending year, keeping that year's latest pay date and its closed flag. Run passes the
 * closed-period confirmation only when the year's last pay date is closed and an earlier Run
 * failed with a "closed" error, so a closed period takes two presses. Changing the selection
 * clears both the pending confirmation and the result rows.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using TeldeFen.Core.Statutory;
using TeldeFen.Engine;
using TeldeFen.Store;
using Microsoft.Data.Sqlite;

namespace TeldeFen.App.ViewModels;

/// <summary>The <c>SARS > Tax Year End > Update Information Codes</c> dialog: pick the tax
/// year, then Update rewrites the IRP5 4474 company-contribution rows on its last pay date
/// from the earning templates (§1.17.1). The rewrite writes to a period that may be closed —
/// Update warns, and a second Update presses on with the confirmation.</summary>
public sealed class InformationCodesViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>The menu path the dialog answers to.</summary>
    public const string ScreenPath = "SARS > Tax Year End > Update Information Codes";

    private readonly CompanyStore _store;
    /// <summary>
    /// Pay dates are read in date order, so for two dates in the same tax year the later one
    /// overwrites the earlier, leaving the year's last pay date and its closed flag.
    /// </summary>
    private readonly Dictionary<int, (DateOnly LastPayDate, bool Closed)> _yearEnds = new();
    private InformationCodesYearOption? _selectedYear;
    private bool _closedConfirmationPending;
    private bool _disposed;

    public InformationCodesViewModel(CompanyStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        LoadYears();
        // Assigned to the field directly, because no listener can be attached yet.
        _status = Years.Count > 0
            ? "Pick the tax year; Update runs the 4474 company-contribution rewrite on its last pay date."
            : "This company has no pay dates yet.";
    }

    /// <summary>Convenience for the shell: open the current company file and build the dialog.</summary>
    public static InformationCodesViewModel ForCompanyFile(string companyDbPath, string? passphrase = null)
    {
        // A null passphrase picks the one-argument Open overload.
        var store = passphrase is null ? CompanyStore.Open(companyDbPath) : CompanyStore.Open(companyDbPath, passphrase);
        store.Actor = ShellSession.Actor;
        return new InformationCodesViewModel(store);
    }

    public ObservableCollection<InformationCodesYearOption> Years { get; } = new();
    public ObservableCollection<InformationCodesRow> Rows { get; } = new();

    public InformationCodesYearOption? SelectedYear
    {
        get => _selectedYear;
        set
        {
            if (Set(ref _selectedYear, value))
            {
                // A confirmation earned for one year must not carry over to another, so it is
                // reset here along with the old results.
                _closedConfirmationPending = false;
                Rows.Clear();
                Status = value is null ? "Pick the tax year first." : DescribeYear(value);
                Raise(nameof(CanRun));
            }
        }
    }

    /// <summary>True once Update has refused a closed last pay date; the next press confirms.</summary>
    public bool ClosedConfirmationPending
    {
        get => _closedConfirmationPending;
        private set => Set(ref _closedConfirmationPending, value);
    }

    private string _status = string.Empty;
    public string Status { get => _status; private set => Set(ref _status, value); }

    public bool CanRun => _selectedYear?.LastPayDate is not null;

    /// <summary>Run the rewrite for the selected tax year.</summary>
    public void Run()
    {
        var year = SelectedYear;
        if (year?.LastPayDate is not { } lastPayDate)
        {
            Status = "Pick the tax year first.";
            return;
        }
        try
        {
            var report = Certificates.UpdateInformationCodes(
                _store,
                year.EndingYear,
                confirmClosedPeriod: _yearEnds.TryGetValue(year.EndingYear, out var meta) && meta.Closed && ClosedConfirmationPending);
            Rows.Clear();
            foreach (var entry in report.Entries)
                Rows.Add(new InformationCodesRow(entry.EmployeeNumber, entry.TemplateId, entry.RowsDeleted, entry.InsertedTotal));
            // After a successful rewrite the next closed-period run must be confirmed again.
            ClosedConfirmationPending = false;
            Status = string.Format(CultureInfo.InvariantCulture,
                "Information codes updated: {0} earning row{1} rewritten on {2:yyyy-MM-dd} (IRP5 4474, company contributions).",
                report.Entries.Count, report.Entries.Count == 1 ? string.Empty : "s", report.LastPayDate);
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("closed", StringComparison.OrdinalIgnoreCase))
        {
            // Only an InvalidOperationException whose message mentions "closed" arms the
            // confirmation; any other exception propagates to the caller.
            ClosedConfirmationPending = true;
            Status = string.Format(CultureInfo.InvariantCulture,
                "The last pay date of this year ({0:yyyy-MM-dd}) is CLOSED. Press Update again to confirm rewriting the 4474 rows on it.",
                lastPayDate);
        }
    }

    /// <summary>Re-read the tax years from the pay calendar, keeping the selection.</summary>
    public void Refresh()
    {
        // LoadYears builds new option objects, so the selection is found again by ending year; the
        // field is set directly, so rows and the pending confirmation survive, and a year that is
        // no longer present leaves the selection null.
        var keep = _selectedYear?.EndingYear;
        LoadYears();
        if (keep is { } endingYear)
        {
            _selectedYear = Years.FirstOrDefault(y => y.EndingYear == endingYear);
            Raise(nameof(SelectedYear));
            Raise(nameof(CanRun));
        }
        Status = "Tax years re-read.";
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _store.Dispose();
    }

    private void LoadYears()
    {
        Years.Clear();
        _yearEnds.Clear();
        using (var cmd = _store.Connection.CreateCommand())
        {
            cmd.CommandText = "SELECT pay_date, period_closed FROM pay_date ORDER BY pay_date";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // The stored text is parsed with the invariant culture.
                var payDate = DateOnly.Parse(reader.GetString(0), CultureInfo.InvariantCulture);
                var endingYear = TaxYear.ForDate(payDate).EndingYear;
                _yearEnds[endingYear] = (payDate, Convert.ToInt64(reader.GetValue(1), CultureInfo.InvariantCulture) != 0);
            }
        }
        // Years are listed newest first.
        foreach (var endingYear in _yearEnds.Keys.OrderByDescending(y => y))
            Years.Add(new InformationCodesYearOption(
                endingYear,
                _yearEnds[endingYear].LastPayDate,
                _yearEnds[endingYear].Closed));
        Raise(nameof(CanRun));
    }

    /// <summary>
    /// For EndingYear 2025 the label reads "Tax year 2024/25".
    /// </summary>
    private string DescribeYear(InformationCodesYearOption year) => string.Format(
        CultureInfo.InvariantCulture,
        "Tax year {0}/{1:00}: the 4474 company-contribution rows on its last pay date{2} are rewritten from the earning templates.",
        year.EndingYear - 1, year.EndingYear % 100,
        year.Closed ? " (CLOSED - you will be asked)" : string.Empty);

    // ------------------------------------------------------------ INotifyPropertyChanged

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }
}
