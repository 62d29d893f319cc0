using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using TeldeFen.Core;
using TeldeFen.Store;

namespace TeldeFen.App.ViewModels;

/// <summary>One row of the loans grid: a loan with the balance still owing and its derived
/// status.</summary>
public sealed record EmployeeLoanRow
{
    public required long Id { get; init; }

    public required string LoanType { get; init; }

    public required decimal CapitalAmount { get; init; }

    public required decimal Instalment { get; init; }

    public required decimal Balance { get; init; }

    public DateOnly? StartDate { get; init; }

    public DateOnly? EndDate { get; init; }

    public string? Note { get; init; }

    /// <summary>The payroll period the row was read at.</summary>
    public required DateOnly AsOf { get; init; }

    /// <summary>The instalment the pay run deducts this month, from the instalment and the
    /// owing balance.</summary>
    public decimal InstalmentDue => Loans.InstalmentDue(Instalment, Balance);

    /// <summary>Derived from balance and end date at the payroll period.</summary>
    public LoanStatus Status => Loans.StatusOf(Balance, EndDate, AsOf);
}

/// <summary>A deduction the pay run made from a loan, for the read-only history grid.</summary>
public sealed record EmployeeLoanHistoryRow(DateOnly PayDate, string Description, decimal Amount)
{
    /// <summary>The amount in thousands-separated, two-decimal form.</summary>
    public string AmountText => Amount.ToString("N2", CultureInfo.InvariantCulture);
}

/// <summary>An employee to pick on this screen, labelled as number and name.</summary>
public sealed record EmployeeLoanEmployee(long Id, string EmployeeNumber, string FullName)
{
    /// <summary>
    /// Two spaces separate the number from the name. When the number is empty, only the name is
    /// shown.
    /// </summary>
    public override string ToString() =>
        string.IsNullOrEmpty(EmployeeNumber) ? FullName : $"{EmployeeNumber}  {FullName}";
}

/// <summary>Screen logic for the Employee Loans screen: an employee's loans with the balance
/// still owing. A loan with a zero balance closes on the first click; a balance still owing
/// asks first, because the capital is then written off rather than repaid.</summary>
public sealed class EmployeeLoanViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly CompanyStore _store;
    private readonly bool _ownsStore;
    private readonly DateOnly _asOf;
    private EmployeeLoanEmployee? _selectedEmployee;
    private EmployeeLoanRow? _selectedLoan;
    private bool _needsCloseConfirmation;
    private EmployeeLoanRow? _pendingCloseLoan;
    private bool _disposed;

    /// <summary>Raised when a bound property changes.</summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <param name="store">The company database this screen reads; disposed with the view model
    /// only when <paramref name="ownsStore"/>.</param>
    /// <param name="employeeId">The employee to show first, or <see langword="null"/> for
    /// none.</param>
    /// <param name="asOf">The payroll period the balances are read at (defaults to today).</param>
    /// <param name="ownsStore">When <see langword="true"/> (the default),
    /// <see cref="Dispose"/> closes the store.</param>
    public EmployeeLoanViewModel(
        CompanyStore store, long? employeeId = null, DateOnly? asOf = null, bool ownsStore = true)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _ownsStore = ownsStore;
        // DateTime.Today is the local calendar date.
        _asOf = asOf ?? DateOnly.FromDateTime(DateTime.Today);
        EmployeeId = employeeId;
        foreach (var employee in LoadEmployees())
            Employees.Add(employee);
        // With no id, or an id not in the list, nothing is selected. The field is assigned
        // directly, so the setter's Reload does not run twice; the Reload below covers it.
        _selectedEmployee = Employees.FirstOrDefault(e => e.Id == employeeId);
        // This runs even when no employee is chosen and then leaves every list empty.
        Reload();
    }

    /// <summary>Opens the company file <c>path</c> and shows its loans. The store lifetime is
    /// owned by this view model.</summary>
    public static EmployeeLoanViewModel ForCompanyFile(
        string companyDbPath, string? passphrase = null, long? employeeId = null)
    {
        var store = passphrase is null
            ? CompanyStore.Open(companyDbPath)
            : CompanyStore.Open(companyDbPath, passphrase);
        // The actor is set before the view model is built, because construction already queries
        // the store.
        store.Actor = ShellSession.Actor;
        return new EmployeeLoanViewModel(store, employeeId);
    }

    /// <summary>The employee the loans grid shows, chosen from the company's employees; picking
    /// another one reloads the loans.</summary>
    public EmployeeLoanEmployee? SelectedEmployee
    {
        get => _selectedEmployee;
        set
        {
            // Picking the same employee again does nothing. Picking null keeps the previous
            // EmployeeId and its loans on screen.
            if (!Set(ref _selectedEmployee, value)) return;
            if (value is not null)
            {
                EmployeeId = value.Id;
                Reload();
            }
        }
    }

    /// <summary>The loan highlighted in the grid, to close or edit; <see langword="null"/> while
    /// nothing is highlighted.</summary>
    public EmployeeLoanRow? SelectedLoan
    {
        get => _selectedLoan;
        set
        {
            // ConfirmationText reads SelectedLoan, so it must be re-raised whenever the selection
            // changes.
            if (Set(ref _selectedLoan, value))
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ConfirmationText)));
        }
    }

    /// <summary>The employee whose loans are listed; <see langword="null"/> when none was
    /// given or picked.</summary>
    public long? EmployeeId { get; private set; }

    /// <summary>Whether a balance-owing Close is waiting for the confirming click; cleared by
    /// <see cref="ConfirmClose"/> / <see cref="CancelClose"/>.</summary>
    public bool NeedsCloseConfirmation
    {
        get => _needsCloseConfirmation;
        private set
        {
            if (!Set(ref _needsCloseConfirmation, value)) return;
            // ConfirmationText is computed, so its change is raised here.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ConfirmationText)));
        }
    }

    /// <summary>The confirmation prompt, computed from the selected loan when it's read.</summary>
    public string ConfirmationText
    {
        get
        {
            var selected = SelectedLoan;
            return selected is null
                ? "Close this loan?"
                : $"Close the {selected.LoanType} loan while R {selected.Balance:N2} of"
                  + " capital is still owing? The instalments stop from the next pay run.";
        }
    }

    /// <summary>What the last action said (and whether it asks for a second click).</summary>
    public string Status
    {
        get => _status;
        set => Set(ref _status, value);
    }

    /// <summary>The company's employees to pick from.</summary>
    public ObservableCollection<EmployeeLoanEmployee> Employees { get; } = [];

    /// <summary>The selected employee's loans, read at the payroll period.</summary>
    public ObservableCollection<EmployeeLoanRow> Loans { get; } = [];

    /// <summary>The loan types on record, for the Add/Edit dialog's type box.</summary>
    public ObservableCollection<string> LoanTypes { get; } = [];

    /// <summary>Read-only history of what the pay runs deducted from the selected employee's
    /// loans, for the screen's history grid.</summary>
    public ObservableCollection<EmployeeLoanHistoryRow> History { get; } = [];

    /// <summary>
    /// This is initialised before the constructor body runs, so Status is never null.
    /// </summary>
    private string _status = string.Empty;

    /// <summary>Reloads the employee's loans (at the payroll period), the loan-type list and the
    /// deduction history.</summary>
    public void Reload()
    {
        // All three lists are cleared before the employee check, so switching to no employee
        // leaves nothing stale behind.
        Loans.Clear();
        History.Clear();
        LoanTypes.Clear();
        // no employee: everything stays cleared
        if (EmployeeId is not { } employeeId) return;
        foreach (var row in ShellQueries.EmployeeLoans(_store.Connection, employeeId, _asOf))
            Loans.Add(row);
        foreach (var type in ShellQueries.LoanTypes(_store.Connection))
            LoanTypes.Add(type);
        foreach (var row in ShellQueries.LoanDeductionHistory(_store.Connection, employeeId))
            History.Add(row);
    }

    /// <summary>Closes <paramref name="loan"/>: stamps the payroll period's date as its end
    /// date. A loan still owing is not closed yet; it waits for <see cref="ConfirmClose"/> /
    /// <see cref="CancelClose"/> and says so via <see cref="Status"/>.</summary>
    public bool Close(EmployeeLoanRow loan)
    {
        ArgumentNullException.ThrowIfNull(loan);
        // Only a positive balance needs the second click. A zero balance, and equally a negative
        // one, closes at once.
        if (loan.Balance > 0m)
        {
            // The loan is made the selection before the flag is raised, so ConfirmationText names
            // this loan's type and balance. ConfirmClose later closes this same loan, whatever
            // SelectedLoan holds at that moment.
            SelectedLoan = loan;
            _pendingCloseLoan = loan;
            NeedsCloseConfirmation = true;
            Status = $"{loan.LoanType} still owes capital"
                     + " - confirm the close or cancel it.";
            return false;
        }

        // CloseLoan reloads the grid, so the loan row used in the message below is the one
        // captured beforehand.
        CloseLoan(loan);
        Status = $"Closed {loan.LoanType}: nothing was still owing.";
        return true;
    }

    /// <summary>The operator confirmed closing a loan that still owes capital: close it and
    /// report the written-off amount. A confirmation with nothing waiting does nothing.</summary>
    public void ConfirmClose()
    {
        // A confirm with no Close waiting returns here without touching the store or Status.
        if (!NeedsCloseConfirmation) return;
        // The flag drops before the database write, so a repeated ConfirmClose finds nothing
        // waiting. It stays dropped even if CloseLoan throws.
        NeedsCloseConfirmation = false;
        if (_pendingCloseLoan is { } loan)
        {
            CloseLoan(loan);
            // The amount comes from the row captured before CloseLoan's Reload replaced the grid
            // rows. It is the balance as read, for example 4 500.00 written off.
            Status = $"Closed {loan.LoanType}; R {loan.Balance:N2} of capital was still"
                     + " owing and is written off.";
        }
    }

    /// <summary>The operator cancelled the close asked for above: nothing is changed and the
    /// flag is dropped. A cancel with nothing waiting does nothing.</summary>
    public void CancelClose()
    {
        // A cancel with no Close waiting returns without changing Status.
        if (!NeedsCloseConfirmation) return;
        NeedsCloseConfirmation = false;
        Status = "Close cancelled; the loan and its instalment are untouched.";
    }

    /// <summary>Adds a loan to the selected employee with the balance set to the full capital.
    /// A blank <paramref name="note"/> is stored as null.</summary>
    public void Add(
        string loanType, decimal capitalAmount, decimal instalment,
        DateOnly? startDate, DateOnly? endDate, string? note = null)
    {
        if (string.IsNullOrWhiteSpace(loanType))
        {
            Status = "Not added: a loan needs a loan type from the list.";
            return;
        }
        if (!DatesInOrder(startDate, endDate, "Not added"))
            return;
        if (EmployeeId is not { } employeeId)
        {
            Status = "Not added: no employee is selected.";
            return;
        }

        using var command = _store.Connection.CreateCommand();
        command.CommandText =
            "INSERT INTO employee_loan (employee_id, loan_type, capital_amount, installment, balance, start_date, end_date, note)\n" +
            "VALUES ($e, $type, $capital, $instalment, $capital, $start, $end, $note)";
        // EmployeeId was checked above, so the loan always belongs to a picked employee.
        command.Parameters.AddWithValue("$e", employeeId);
        command.Parameters.AddWithValue("$type", loanType.Trim());
        command.Parameters.AddWithValue("$capital", capitalAmount);
        command.Parameters.AddWithValue("$instalment", instalment);
        command.Parameters.AddWithValue("$start", (object?)Iso(startDate) ?? DBNull.Value);
        command.Parameters.AddWithValue("$end", (object?)Iso(endDate) ?? DBNull.Value);
        command.Parameters.AddWithValue("$note", (object?)NoteText(note) ?? DBNull.Value);
        command.ExecuteNonQuery();
        Reload();
        Status = $"Added {loanType.Trim()} with a balance of {capitalAmount:N2}.";
    }

    /// <summary>Saves the dialog's fields onto <paramref name="loan"/>'s row. The balance is not
    /// one of them: the pay run maintains it.</summary>
    public void Update(
        EmployeeLoanRow loan, string loanType, decimal capitalAmount, decimal instalment,
        DateOnly? startDate, DateOnly? endDate, string? note = null)
    {
        ArgumentNullException.ThrowIfNull(loan);
        if (string.IsNullOrWhiteSpace(loanType))
        {
            Status = "Not changed: a loan needs a loan type from the list.";
            return;
        }
        if (!DatesInOrder(startDate, endDate, "Not changed"))
            return;

        using var command = _store.Connection.CreateCommand();
        command.CommandText =
            "UPDATE employee_loan SET loan_type = $type, capital_amount = $capital, installment = $instalment,\n" +
            "       start_date = $start, end_date = $end, note = $note\n" +
            "WHERE id = $id";
        // Balance is deliberately left out of the SET list, so editing capital does not change
        // what is still owing.
        command.Parameters.AddWithValue("$type", loanType.Trim());
        command.Parameters.AddWithValue("$capital", capitalAmount);
        command.Parameters.AddWithValue("$instalment", instalment);
        command.Parameters.AddWithValue("$start", (object?)Iso(startDate) ?? DBNull.Value);
        command.Parameters.AddWithValue("$end", (object?)Iso(endDate) ?? DBNull.Value);
        command.Parameters.AddWithValue("$note", (object?)NoteText(note) ?? DBNull.Value);
        command.Parameters.AddWithValue("$id", loan.Id);
        command.ExecuteNonQuery();
        Reload();
        // loan.Balance is the balance as read before the save. The update never touches it.
        Status = $"Saved {loanType.Trim()} (balance {loan.Balance:N2} left as the"
                 + " pay runs left it).";
    }

    private void CloseLoan(EmployeeLoanRow loan)
    {
        using var command = _store.Connection.CreateCommand();
        command.CommandText = "UPDATE employee_loan SET end_date = $end WHERE id = $id";
        // The end date is the payroll period being viewed, not necessarily today. The row's status
        // is derived from EndDate against that same AsOf.
        command.Parameters.AddWithValue("$end", Iso(_asOf));
        command.Parameters.AddWithValue("$id", loan.Id);
        command.ExecuteNonQuery();
        Reload();
    }

    // a period that ends before it starts is refused rather than stored.
    private bool DatesInOrder(DateOnly? startDate, DateOnly? endDate, string what)
    {
        // When either date is missing the check passes. Equal start and end dates are accepted.
        if (startDate is { } start && endDate is { } end && start > end)
        {
            Status = $"{what}: start date {start:yyyy-MM-dd} is after end date {end:yyyy-MM-dd}.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Dates are stored as invariant yyyy-MM-dd text, so they compare and sort correctly as plain
    /// strings in SQLite whatever the machine's culture. Null stays null.
    /// </summary>
    private static string? Iso(DateOnly? date) =>
        date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Whitespace-only notes become null, so a blank note and no note are stored the same way.
    /// </summary>
    private static string? NoteText(string? note) =>
        string.IsNullOrWhiteSpace(note) ? null : note.Trim();

    private List<EmployeeLoanEmployee> LoadEmployees()
    {
        var refs = new List<EmployeeLoanEmployee>();
        using var command = _store.Connection.CreateCommand();
        command.CommandText =
            "SELECT id, COALESCE(employee_number, ''), TRIM(COALESCE(first_name, '') || ' ' || COALESCE(last_name, ''))\n" +
            "FROM employee ORDER BY employee_number";
        using var reader = command.ExecuteReader();
        while (reader.Read())
            refs.Add(new EmployeeLoanEmployee(reader.GetInt64(0), reader.GetString(1), reader.GetString(2)));
        return refs;
    }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // An equal value raises no event and returns false; callers use that to skip reloads and
        // dependent notifications.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>Releases the store, when owned.</summary>
    public void Dispose()
    {
        // A second Dispose does nothing. A store passed in with ownsStore false is left open for
        // its owner.
        if (_disposed) return;
        _disposed = true;
        if (_ownsStore) _store.Dispose();
    }
}
