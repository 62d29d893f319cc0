/*
 * Lists every employee and keeps three template view models (earnings, deductions, company
 * contributions) scoped to the selected one. The employees are read once, in the constructor. The
 * children are recreated whenever the selection changes. All three children share this view
 * model's CompanyStore and are built with ownsStore false. Dispose releases the children first and
 * closes the store last. ForCompanyFile opens the store, with a passphrase if one is given, and
 * sets the store's actor before constructing.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using TeldeFen.Engine;
using TeldeFen.Store;

namespace TeldeFen.App.ViewModels;

public sealed record EmployeeTemplateEmployee(long Id, string EmployeeNumber, string FullName)
{
    /// <summary>
    /// Shows the employee number, two spaces, then the full name.
    /// </summary>
    public override string ToString()
        => $"{EmployeeNumber}  {FullName}";
}

/// <summary>
/// Selects one employee and exposes the earnings, deductions and
/// contributions template view models scoped to that employee.
/// </summary>
public sealed class EmployeeTemplatesViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly CompanyStore _store;
    private readonly TaxYear _taxYear;
    private EmployeeTemplateEmployee? _selectedEmployee;
    private bool _disposed;

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<EmployeeTemplateEmployee> Employees { get; }
        = new();

    public EmployeeTemplatesViewModel(CompanyStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        // The tax year is taken once from today's date and reused for every rebuild, so it does
        // not move while the view model stays open.
        _taxYear = TaxYear.ForDate(DateOnly.FromDateTime(DateTime.Today));

        foreach (var employee in LoadEmployees())
            Employees.Add(employee);

        // Building the children here means Earnings, Deductions and Contributions are never null
        // once construction finishes, even before an employee is selected.
        RebuildChildren();
    }

    /// <summary>
    /// Opens the company file and attributes changes to the current shell
    /// session's actor.
    /// </summary>
    public static EmployeeTemplatesViewModel ForCompanyFile(
        string companyDbPath, string? passphrase = null)
    {
        var store = passphrase is null
            ? CompanyStore.Open(companyDbPath)
            : CompanyStore.Open(companyDbPath, passphrase);
        // Changes made through this store are attributed to the current ShellSession actor.
        store.Actor = ShellSession.Actor;
        return new(store);
    }

    public EmployeeTemplateEmployee? SelectedEmployee
    {
        get => _selectedEmployee;
        set
        {
            // Rebuilds only on a real change. Because the employee type is a record, a different
            // instance with the same Id, number and name counts as equal and keeps the current
            // children.
            if (Set(ref _selectedEmployee, value))
                RebuildChildren();
        }
    }

    public EmployeeTemplateViewModel Earnings { get; private set; } = null!;
    public EmployeeTemplateViewModel Deductions { get; private set; } = null!;
    public EmployeeTemplateViewModel Contributions { get; private set; } = null!;

    public void Dispose()
    {
        // A second Dispose call does nothing, so the children and the store are released only
        // once.
        if (_disposed)
            return;

        _disposed = true;
        Earnings?.Dispose();
        Deductions?.Dispose();
        Contributions?.Dispose();
        _store.Dispose();
    }

    private void RebuildChildren()
    {
        // With no selection the children are built for employee id 0.
        var employeeId = _selectedEmployee?.Id ?? 0;

        // Old children are disposed before being replaced so each rebuild releases what the
        // previous set held; the null checks cover the first build from the constructor. The
        // children do not own the store: this view model disposes it last.
        Earnings?.Dispose();
        Deductions?.Dispose();
        Contributions?.Dispose();

        Earnings = new(
            _store,
            employeeId,
            EmployeeTemplateKind.Earnings,
            _taxYear,
            ownsStore: false);
        Deductions = new(
            _store,
            employeeId,
            EmployeeTemplateKind.Deductions,
            _taxYear,
            ownsStore: false);
        Contributions = new(
            _store,
            employeeId,
            EmployeeTemplateKind.CompanyContributions,
            _taxYear,
            ownsStore: false);

        // Notifications are raised only after all three children are assigned, so handlers never
        // see a mix of old and new children.
        foreach (var name in new[] { nameof(Earnings), nameof(Deductions),
            nameof(Contributions) })
            PropertyChanged?.Invoke(this, new(name));
    }

    private List<EmployeeTemplateEmployee> LoadEmployees()
    {
        var rows = new List<EmployeeTemplateEmployee>();
        using var command = _store.Connection.CreateCommand();
        // COALESCE keeps both string columns from ever being NULL. TRIM drops the joining space
        // when a name part is missing, so a last name alone comes back without a leading space.
        // Rows with a NULL employee_number sort first in SQLite.
        command.CommandText =
            "SELECT id, COALESCE(employee_number, ''), " +
            "TRIM(COALESCE(first_name, '') || ' ' || " +
            "COALESCE(last_name, '')) FROM employee ORDER BY employee_number";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(new(
                reader.GetInt64(0),
                reader.GetString(1),
                reader.GetString(2)));
        }
        return rows;
    }

    private bool Set<T>(
        ref T field,
        T value,
        [CallerMemberName] string? name = null)
    {
        // Returns whether the value changed, which lets the SelectedEmployee setter decide whether
        // to rebuild.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        PropertyChanged?.Invoke(this, new(name));
        return true;
    }
}
