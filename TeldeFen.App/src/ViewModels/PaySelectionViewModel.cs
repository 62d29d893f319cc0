/*
 * Drives a pay-run selection screen: the user picks a pay cycle, then one of its open pay dates,
 * then ticks employees, and Initialise passes the ticked ids to PayRun.Initialise and turns its
 * trace into report rows. Choices cascade, since setting the cycle reloads pay dates and selects
 * the earliest one, which reloads employees and clears the report. A set of employees who already
 * have payroll lines on the chosen date is refreshed with each employee load and after each run,
 * feeding ReplaceCount and the confirmation text. AllEmployees and each row's Ticked value are
 * kept in step through row change handlers.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using TeldeFen.Core;
using TeldeFen.Store;

namespace TeldeFen.App.ViewModels;

public sealed class PaySelectionViewModel : System.ComponentModel.INotifyPropertyChanged
{
    private readonly CompanyStore _store;
    private PayCycleOption? _selectedCycle;
    private PayDateOption? _selectedPayDate;
    private bool _showArchivedEmployees;
    /// <summary>
    /// Ids of employees with at least one payroll_line on the selected pay date; refilled by
    /// ReadEmployeesWithLines and read only by ReplaceCount.
    /// </summary>
    private readonly HashSet<long> _employeesWithLines = new();
    /// <summary>
    /// Starts true, so rows from the first load are all ticked.
    /// </summary>
    private bool _allEmployees = true;

    public ObservableCollection<PayCycleOption> Cycles { get; } = new();
    public ObservableCollection<PayDateOption> PayDates { get; } = new();
    public ObservableCollection<PayEmployeeRow> Employees { get; } = new();
    public ObservableCollection<PaySelectionReportRow> ReportRows { get; } = new();

    public PaySelectionViewModel(CompanyStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        _store = store;
        // When exactly one cycle exists, LoadCycles selects it, so dates and employees are already
        // loaded once construction finishes.
        LoadCycles();
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public PayCycleOption? SelectedCycle
    {
        get => _selectedCycle;
        // Only a real change reloads dates, so reassigning the same cycle keeps the current date
        // and ticks.
        set { if (Set(ref _selectedCycle, value)) LoadPayDates(); }
    }

    public PayDateOption? SelectedPayDate
    {
        get => _selectedPayDate;
        set
        {
            if (!Set(ref _selectedPayDate, value)) return;
            LoadEmployees();
            // A report from an earlier run belongs to the old date, so it is dropped and HasRun
            // turns false.
            ReportRows.Clear();
            RaiseEverything();
        }
    }

    public bool AllEmployees
    {
        get => _allEmployees;
        set
        {
            if (!Set(ref _allEmployees, value)) return;
            // Turning the flag on ticks every row, while turning it off leaves existing ticks
            // alone.
            if (value)
                foreach (PayEmployeeRow employee in Employees) employee.Ticked = true;
            RaiseEverything();
        }
    }

    public bool ShowArchivedEmployees
    {
        get => _showArchivedEmployees;
        set { if (Set(ref _showArchivedEmployees, value)) { LoadEmployees(); RaiseEverything(); } }
    }

    public int TickedCount => Employees.Count(employee => employee.Ticked);
    /// <summary>
    /// For example, 5 ticked employees of whom 2 are in the set gives 2.
    /// </summary>
    public int ReplaceCount => Employees.Count(employee => employee.Ticked && _employeesWithLines.Contains(employee.Id));
    public bool CanInitialise => SelectedPayDate is not null && TickedCount > 0;
    public bool HasRun => ReportRows.Count > 0;
    public bool DailyCycleSelected => _selectedCycle?.Daily == true;

    public string ConfirmationText
    {
        get
        {
            if (_selectedPayDate is null) return "Choose a pay date first.";
            string date = _selectedPayDate.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            string ticked = TickedCount.ToString(CultureInfo.InvariantCulture);
            // The " of N" part appears only when not every row is ticked, giving for example "3 of
            // 10 employees on …".
            string of = _allEmployees ? string.Empty : " of " + Employees.Count.ToString(CultureInfo.InvariantCulture);
            string replace = ReplaceCount.ToString(CultureInfo.InvariantCulture);
            return $"{ticked}{of} employees on {date}. {replace} already have lines on this date and will be replaced.";
        }
    }

    public string ReportText => string.Join(Environment.NewLine,
        ReportRows.Select(row => row.Employee + ": " + row.Detail));

    public void Initialise()
    {
        if (_selectedPayDate is null)
            throw new InvalidOperationException("No pay date is selected.");
        var ids = Employees.Where(e => e.Ticked).Select(e => e.Id).ToList();
        InitialiseReport report = PayRun.Initialise(_store, _selectedPayDate.Id, ids);
        // Re-read because the run has just written lines, so ReplaceCount reflects the new state.
        ReadEmployeesWithLines();
        // Uses the ids captured before the run, not the current ticks.
        BuildReport(report, ids);
        RaiseEverything();
    }

    private void LoadCycles()
    {
        Cycles.Clear();
        using var command = _store.Connection.CreateCommand();
        command.CommandText = "SELECT id, type, description FROM pay_cycle ORDER BY type, id";
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            string type = reader.GetString(1);
            string? description = reader.IsDBNull(2) ? null : reader.GetString(2);
            Cycles.Add(new PayCycleOption(reader.GetInt64(0), type,
                string.IsNullOrWhiteSpace(description) ? type : type + " (" + description + ")"));
        }
        if (Cycles.Count == 1) SelectedCycle = Cycles[0];
    }

    private void LoadPayDates()
    {
        // Runs the date setter first, so the old date and its report are cleared before its option
        // leaves the list.
        SelectedPayDate = null;
        PayDates.Clear();
        if (_selectedCycle is null) return;
        using var command = _store.Connection.CreateCommand();
        command.CommandText = """
            SELECT id, pay_date, pay_period FROM pay_date
            WHERE pay_cycle_id = $c AND period_closed = 0
            ORDER BY pay_date, id
            """;
        command.Parameters.AddWithValue("$c", _selectedCycle.Id);
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
            PayDates.Add(new PayDateOption(reader.GetInt64(0),
                DateOnly.ParseExact(reader.GetString(1), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                reader.IsDBNull(2) ? string.Empty : reader.GetString(2)));
        // The earliest open date is chosen, which loads its employees.
        if (PayDates.Count > 0)
            SelectedPayDate = PayDates[0];
    }

    private void LoadEmployees()
    {
        // Handlers are detached from discarded rows so they can no longer reset AllEmployees.
        foreach (PayEmployeeRow old in Employees) old.PropertyChanged -= Employee_TickedChanged;
        Employees.Clear();
        // Refreshed here so ReplaceCount matches the date now shown; with no date the set stays
        // empty.
        ReadEmployeesWithLines();
        if (_selectedCycle is null) return;
        foreach (var employee in ShellQueries.CycleEmployees(_store.Connection, _selectedCycle.Id))
        {
            // Archived employees are skipped unless the user asked to see them.
            if (employee.Archived && !_showArchivedEmployees) continue;
            var row = new PayEmployeeRow
            {
                Id = employee.Id,
                EmployeeNumber = employee.EmployeeNumber,
                FullName = employee.FullName,
                Archived = employee.Archived,
                Terminated = employee.Terminated,
                Ticked = _allEmployees
            };
            row.PropertyChanged += Employee_TickedChanged;
            Employees.Add(row);
        }
    }

    private void ReadEmployeesWithLines()
    {
        _employeesWithLines.Clear();
        if (_selectedPayDate is null) return;
        using var command = _store.Connection.CreateCommand();
        command.CommandText = "SELECT DISTINCT employee_id FROM payroll_line WHERE pay_date = $d";
        // The date is matched as text in the same format used when loading pay dates.
        command.Parameters.AddWithValue("$d", _selectedPayDate.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
            _employeesWithLines.Add(reader.GetInt64(0));
    }

    private void Employee_TickedChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(PayEmployeeRow.Ticked)) return;
        // True only for a non-empty list with every row ticked; the explicit name makes Set raise
        // AllEmployees instead of this handler's name.
        Set(ref _allEmployees, Employees.Count > 0 && Employees.All(x => x.Ticked), nameof(AllEmployees));
        RaiseEverything();
    }

    private void BuildReport(InitialiseReport report, IReadOnlyList<long> runIds)
    {
        ReportRows.Clear();
        // Trace details grouped by employee id; lines without an employee prefix go to the general
        // list.
        var written = new Dictionary<long, List<string>>();
        var general = new List<string>();
        foreach (string line in report.Trace)
        {
            if (TrySplitEmployee(line, out long employeeId, out string detail))
            {
                if (!written.TryGetValue(employeeId, out List<string>? entries))
                    written[employeeId] = entries = new List<string>();
                entries.Add(detail);
            }
            else
            {
                general.Add(line);
            }
        }
        // One row per run employee still in the list, in list order.
        foreach (PayEmployeeRow employee in Employees.Where(e => runIds.Contains(e.Id)))
        {
            List<string> entries = written.TryGetValue(employee.Id, out List<string>? found) ? found : new List<string>();
            // Removing the entry leaves only employees traced but not in the run list for the next
            // loop.
            written.Remove(employee.Id);
            if (entries.Count == 0)
                entries.Add("no template lines written for this pay date");
            ReportRows.Add(new PaySelectionReportRow(employee.Id, employee.Label, string.Join("; ", entries)));
        }
        foreach ((long id, List<string> entries) in written)
        {
            // An employee absent from the list is labelled by id, for example "employee 42".
            string label = Employees.FirstOrDefault(e => e.Id == id)?.Label ?? "employee " + id.ToString(CultureInfo.InvariantCulture);
            ReportRows.Add(new PaySelectionReportRow(id, label, string.Join("; ", entries)));
        }
        // Run-wide lines come last, under id 0.
        foreach (string line in general)
            ReportRows.Add(new PaySelectionReportRow(0, "Pay run", line));
    }

    /// <summary>
    /// Parses "employee &lt;id&gt;: &lt;detail&gt;"; for example "employee 42: wrote 3 lines" gives
    /// 42 and "wrote 3 lines", and on failure id is 0 and detail is the whole line.
    /// </summary>
    private static bool TrySplitEmployee(string line, out long employeeId, out string detail)
    {
        employeeId = 0;
        detail = line;
        if (!line.StartsWith("employee ", StringComparison.Ordinal)) return false;
        int colon = line.IndexOf(':', "employee ".Length);
        // A colon right after the prefix means no digits, so the line is treated as general.
        if (colon <= "employee ".Length ||
            !long.TryParse(line.AsSpan("employee ".Length, colon - "employee ".Length), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out employeeId))
        {
            employeeId = 0;
            return false;
        }
        detail = line[(colon + 1)..].Trim();
        return true;
    }

    private void RaiseEverything()
    {
        // The derived properties have no backing fields, so each is announced by name after any
        // change.
        foreach (string n in new[] { nameof(TickedCount), nameof(ReplaceCount), nameof(CanInitialise), nameof(HasRun), nameof(ConfirmationText), nameof(ReportText), nameof(DailyCycleSelected) })
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
    }

    private bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // An equal value changes nothing and raises no event, which stops setter cascades from
        // repeating.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        return true;
    }
}
