using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using TeldeFen.Store;

namespace TeldeFen.App.ViewModels;

/// <summary>
/// The New Employee bar of the employee editor: number, names, identity number and pay cycle of
/// one new employee row. The editor opens it on its own store (see
/// <see cref="EmployeeEditorViewModel.OpenNewEmployee"/>) and disposes it when the bar closes; the
/// rest of the record is filled in the editor once the row exists.
/// </summary>
public sealed class NewEmployeeViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly CompanyStore _store;
    private readonly Action _added;
    private string _status = string.Empty;
    private bool _disposed;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <param name="store">The store the row is written to; this form owns and disposes it.</param>
    /// <param name="added">Called after the row is written, so every list of employees reloads.</param>
    public NewEmployeeViewModel(CompanyStore store, Action added)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _added = added;
        using var command = _store.Connection.CreateCommand();
        // The same labels as the editor's Payroll dropdown, so a cycle reads alike in both.
        command.CommandText = "SELECT id, type, COALESCE(description, '') FROM pay_cycle ORDER BY type, description";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var type = reader.GetString(1);
            var description = reader.GetString(2);
            PayCycles.Add(new(reader.GetInt64(0), description.Length > 0 ? type + " (" + description + ")" : type));
        }

        // The first cycle is picked up front, since a new employee cannot be stored without one.
        PayCycle = PayCycles.FirstOrDefault();
    }

    public string EmployeeNumber { get; set; } = string.Empty;
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? IdentityNumber { get; set; }
    public ObservableCollection<EmployeeEditorCycleOption> PayCycles { get; } = new();
    public EmployeeEditorCycleOption? PayCycle { get; set; }

    /// <summary>Why the last Save refused, or what it added.</summary>
    public string Status
    {
        get => _status;
        private set
        {
            _status = value;
            PropertyChanged?.Invoke(this, new(nameof(Status)));
        }
    }

    /// <summary>
    /// Writes the employee row; <c>false</c> with <see cref="Status"/> saying why when the number,
    /// the pay cycle or a given identity number does not pass <see cref="EmployeeWrites"/>.
    /// </summary>
    public bool Save()
    {
        var number = EmployeeNumber.Trim();
        var others = new List<string?>();
        using (var read = _store.Connection.CreateCommand())
        {
            read.CommandText = "SELECT employee_number FROM employee";
            using var reader = read.ExecuteReader();
            while (reader.Read())
            {
                others.Add(reader.IsDBNull(0) ? null : reader.GetString(0));
            }
        }

        // Only the rules over the fields this bar holds apply: a blank identity number is checked as
        // no natural person, and the date joined and passport rules wait for the editor.
        var identity = string.IsNullOrWhiteSpace(IdentityNumber) ? null : IdentityNumber.Trim();
        var problems = EmployeeWrites.Validate(
                new EmployeeWrites.Check(number, PayCycle?.Id, null, null, identity, null,
                    identity is null ? null : "A", false, null, null, null), others)
            .Where(p => p.Field is "Employee number" or "Pay cycle" or "Identity number")
            .ToList();
        if (problems.Count > 0)
        {
            Status = string.Join(Environment.NewLine, problems.Select(p => p.Message));
            return false;
        }

        using var command = _store.Connection.CreateCommand();
        // The employee table is audited by its triggers, so the insert is journaled with the store's actor.
        command.CommandText = """
            INSERT INTO employee (employee_number, first_name, last_name, identity_number, pay_cycle_id)
            VALUES ($number, $first, $last, $identity, $cycle)
            """;
        command.Parameters.AddWithValue("$number", number);
        command.Parameters.AddWithValue("$first", (object?)FirstName?.Trim() ?? DBNull.Value);
        command.Parameters.AddWithValue("$last", (object?)LastName?.Trim() ?? DBNull.Value);
        command.Parameters.AddWithValue("$identity", (object?)identity ?? DBNull.Value);
        command.Parameters.AddWithValue("$cycle", PayCycle!.Id);
        command.ExecuteNonQuery();
        Status = "Added employee " + number + ".";
        _added();
        return true;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _store.Dispose();
    }
}
