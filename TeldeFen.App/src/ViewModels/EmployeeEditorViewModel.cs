using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia.Threading;
using Microsoft.Data.Sqlite;
using TeldeFen.Store;

namespace TeldeFen.App.ViewModels;

/// One pay cycle, for the Payroll dropdown. The label doubles as the text "Select Cycle" opens
/// with, so matching it back to a row is by label.
public sealed record EmployeeEditorCycleOption(long Id, string Label)
{
    /// <summary>
    /// The label is also what a combo shows for the item.
    /// </summary>
    public override string ToString() => Label;
}

/// One field of the employee Code grid. The configured codes are kept in display order;
/// <see cref="Selected"/> is what the field holds, which may be a value that settings no
/// longer define. The View binds <see cref="Options"/> as the dropdown's <c>ItemsSource</c>, so
/// they must be strings.
public sealed class EmployeeLookupField : INotifyPropertyChanged
{
    /// Prepended to a value with no configured code behind it, so the field keeps showing what it
    /// holds - clearing an employee field also clears the value behind it.
    public const string NotInListPrefix = "(not in list) ";

    private readonly Func<string> _get;
    private readonly Action<string> _set;
    private List<string> _codes = new();
    private bool _rebuilding;

    /// The strings a dropdown shows: every configured code, then the held value if settings no
    /// longer define it. Membership decides whether a value earns the "not in list" prefix.
    public ObservableCollection<string> Options { get; } = new();

    public EmployeeLookupField(string kind, Func<string> get, Action<string> set)
    {
        Kind = kind;
        _get = get;
        _set = set;
    }

    public string Kind { get; }

    /// Two-way binding to the combo - selecting a code stores it.
    public string? Selected
    {
        get
        {
            var held = _get();
            // Compared ordinally, so a stored "hr" is "not in list" beside a configured "HR".
            return held is not null && !_codes.Contains(held, StringComparer.Ordinal)
                ? NotInListPrefix + held
                : held;
        }
        set => Choose(value);
    }

    /// Stores <paramref name="option"/> unless it is the prefixed held value or already held.
    public void Choose(string? option)
    {
        // A null pick is what a combo sends while its list is being cleared, so it never
        // overwrites the held value. A prefixed pick is the held value itself and is not written
        // back. Re-picking the held code skips the write, so no change notification is raised for
        // it.
        if (option is not null
            && !option.StartsWith(NotInListPrefix, StringComparison.Ordinal)
            && !string.Equals(option, _get(), StringComparison.Ordinal))
        {
            // Storing the pick rebuilds Options (the editor refreshes the field on the change), and
            // a rebuild while the combo is still committing this pick throws from its
            // SelectionModel; posted, the write and the rebuild run once the pick has finished.
            Dispatcher.UIThread.Post(() => { _set(option); Rebuild(); });
            return;
        }

        // The list only ever carries real codes; a held value that settings no longer define
        // comes back as a prefixed extra. Writing the raw pick into the model would store that
        // marker as a real code value, so rebuild the list from the model instead - a value with
        // no configured code behind it keeps its prefix, a code the user picks plainly is what is
        // stored.
        Rebuild();
    }

    internal void SetCodes(List<string> codes)
    {
        // The list is kept as given, not copied. Its order is the display order from the lookup
        // query.
        _codes = codes;
        Rebuild();
    }

    /// Re-resolves the selection when the employee being edited changes underneath a dropdown that
    /// has already been built.
    internal void Refresh()
    {
        Rebuild();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Rebuild()
    {
        // Clearing and refilling Options can make a bound combo write its selection back, which
        // calls Choose and lands here again. The flag stops that nested rebuild, so the outer one
        // runs against a steady list.
        if (_rebuilding)
        {
            return;
        }

        _rebuilding = true;

        try
        {
            // Order matters: what the dropdown shows resolves from its selected item, so the
            // held value has to be in the list before it is read back.
            var held = _get();
            // Clearing the list drops the combo's selection, and its binding does not set again a
            // value it already holds, so codes that still stand are kept and only the extra changes.
            if (!Options.Take(_codes.Count).SequenceEqual(_codes, StringComparer.Ordinal))
            {
                Options.Clear();
                foreach (var code in _codes)
                {
                    Options.Add(code);
                }
            }

            // A null held value adds no extra, so an empty field shows only the configured codes.
            var extra = held is not null && !_codes.Contains(held, StringComparer.Ordinal) ? NotInListPrefix + held : null;
            if (Options.Count > _codes.Count && Options[^1] != extra)
            {
                Options.RemoveAt(_codes.Count);
            }
            if (extra is not null && Options.Count == _codes.Count)
            {
                Options.Add(extra);
            }
        }
        finally
        {
            _rebuilding = false;
        }

        // Raised outside the guard so listeners read Selected only after Options holds the
        // prefixed extra.
        PropertyChanged?.Invoke(this, new(nameof(Selected)));
    }
}

/// Edits one employee's master record. The View owns navigation - setting
/// <see cref="SelectedEmployee"/> or calling <see cref="Load"/> puts one employee into the
/// edit fields, and <see cref="Cancel"/> discards unsaved changes rather than leaving the window.
public sealed class EmployeeEditorViewModel : INotifyPropertyChanged, IDisposable
{
    /// The status an archived employee carries.
    public const string ArchivedStatus = "Archived";

    /// <value>0, on the <see cref="TaxDirectivePct"/> convention - see that property.</value>
    public const string DefaultDirectivePct = "0.00";

    private readonly CompanyStore? _store;
    private readonly bool _ownsStore;

    public ObservableCollection<EmployeeEditorCycleOption> Cycles { get; } = new();
    public ObservableCollection<EmployeeRow> Employees { get; } = new();
    private readonly Dictionary<string, EmployeeLookupField> _fields = new(StringComparer.Ordinal);
    private readonly Dictionary<string, EmployeeLookupField> _fieldsByProperty = new(StringComparer.Ordinal);

    private EmployeeRow? _selectedEmployee;
    private string _saveMessage = string.Empty;
    private string? _jobTitle;
    private string? _department;
    private string? _costCentre;
    private string? _status;
    private string? _paymentMethod;
    private string? _payPoint;
    private NewEmployeeViewModel? _newEmployee;

    public event PropertyChangedEventHandler? PropertyChanged;

    public EmployeeEditorViewModel(CompanyStore? store = null, bool ownsStore = true)
    {
        _store = store;
        _ownsStore = ownsStore;

        BuildLookups();

        // An empty property name means every property changed, which is what Load raises, so every
        // dropdown re-resolves. A single property refreshes only the field mapped to it in
        // _fieldsByProperty.
        PropertyChanged += (_, args) =>
        {
            if (string.IsNullOrEmpty(args.PropertyName))
            {
                foreach (var field in _fields.Values)
                {
                    field.Refresh();
                }
            }
            else if (_fieldsByProperty.TryGetValue(args.PropertyName, out var field))
            {
                field.Refresh();
            }
        };

        foreach (var cycle in LoadCycles())
        {
            Cycles.Add(cycle);
        }

        foreach (var employee in LoadEmployees())
        {
            Employees.Add(employee);
        }

        MarkClean();
    }

    /// Picks its source by what the session has open. There is no fall-back open of a convention
    /// path: once a company is open, that is the book.
    public EmployeeEditorViewModel() : this(ShellSession.IsWritable ? ShellSession.OpenStore() : null, true) { }

    /// Department list.
    public EmployeeLookupField DepartmentField { get; private set; } = null!;

    /// PayPoint list.
    public EmployeeLookupField PayPointField { get; private set; } = null!;

    /// Cost Centre list.
    public EmployeeLookupField CostCentreField { get; private set; } = null!;

    /// Area list.
    public EmployeeLookupField AreaField { get; private set; } = null!;

    /// Category list.
    public EmployeeLookupField CategoryField { get; private set; } = null!;

    /// Grade list.
    public EmployeeLookupField GradeField { get; private set; } = null!;

    /// Job Grade list.
    public EmployeeLookupField JobGradeField { get; private set; } = null!;

    /// Job Title list.
    public EmployeeLookupField JobTitleField { get; private set; } = null!;

    /// Status list.
    public EmployeeLookupField StatusField { get; private set; } = null!;

    /// Payment Type list, held in <see cref="PaymentMethod"/>.
    public EmployeeLookupField PaymentTypeField { get; private set; } = null!;

    /// A field by its lookup kind, loaded from its settings list - never a fixed enum, so a
    /// value no list defines stays displayable (see <see cref="EmployeeLookupField.NotInListPrefix"/>).
    public EmployeeLookupField Field(string kind) => _fields[kind];

    /// Selecting a row loads that employee into the edit fields - the View binds this to the list.
    public EmployeeRow? SelectedEmployee
    {
        get => _selectedEmployee;
        set
        {
            // Re-selecting the same row does not reload, so unsaved edits survive it. Selecting
            // null leaves the fields as they are.
            if (Set(ref _selectedEmployee, value) && value is not null)
            {
                Load(value.Id);
            }
        }
    }

    /// The SQLite `employee.id` under edit; `null` before a record has been loaded.
    public long? EmployeeId { get; private set; }

    /// The open company, for the pickers that load their lists from it. `null` when no company
    /// is open.
    public CompanyStore? SharedStore => _store;

    /// The outcome of the last save, for the View to show beside Save/Cancel.
    public string SaveMessage
    {
        get => _saveMessage;
        set => Set(ref _saveMessage, value);
    }

    /// What the last save found wrong; empty after a load or a successful save.
    public IReadOnlyList<EmployeeWrites.Problem> Problems { get; private set; } = Array.Empty<EmployeeWrites.Problem>();

    // ----- Employee tab -------------------------------------------------------------------------

    /// Held as text, as read from the book.
    public string? IdentityNumber { get; set; }
    public string? PassportNumber { get; set; }
    public string? IncomeTaxNumber { get; set; }

    /// Blank or Resident / Non-Resident.
    public string? NatureOfPerson { get; set; }
    public string? DateOfBirth { get; set; }
    public string? MaritalStatus { get; set; }
    public string? EmployeeNumber { get; set; }

    // ----- Job Title group ----------------------------------------------------------------------

    /// The employee's job title.
    public string? JobTitle { get => _jobTitle; set => Set(ref _jobTitle, value); }

    /// The employee's department.
    public string? Department { get => _department; set => Set(ref _department, value); }

    /// The employee's cost centre.
    public string? CostCentre { get => _costCentre; set => Set(ref _costCentre, value); }

    /// Sub Department.
    public string? SubDepartment { get; set; }

    // ----- Basic Detail group -------------------------------------------------------------------

    public string? FirstName { get; set; }
    public string? LastName { get; set; }

    /// The Employee Code fields, as codes resolved from settings.
    public string? Area { get; set; }
    public string? Category { get; set; }
    public string? Grade { get; set; }
    public string? JobGrade { get; set; }

    /// Archived rather than deleted, so pay history stays readable.
    public bool IsArchived { get; private set; }
    public string ArchivedBanner => IsArchived
        ? "Archived (deleted in the legacy file; pay history kept)"
        : string.Empty;

    /// Turns fields read-only without a XAML style; the View binds `IsEnabled` to its inverse.
    public bool IsReadOnly => IsArchived;

    // ----- Payroll tab (door 1, Save) -----------------------------------------------------------

    /// "Process Pay?" in the Status bar.
    public string? Status
    {
        get => _status;
        set => Set(ref _status, value);
    }

    public EmployeeEditorCycleOption? SelectedCycle { get; set; }
    public string? DateJoined { get; set; }
    public string? DateTerminated { get; set; }
    public bool TaxDirective { get; set; }

    /// Text, not a number: stored as written; a blank saves as <see cref="DefaultDirectivePct"/>.
    public string? TaxDirectivePct { get; set; }

    public string? RevenueOffice { get; set; }

    /// The payment type, picked through <see cref="PaymentTypeField"/>.
    public string? PaymentMethod
    {
        get => _paymentMethod;
        set => Set(ref _paymentMethod, value);
    }

    /// The pay point, picked through <see cref="PayPointField"/>.
    public string? PayPoint
    {
        get => _payPoint;
        set => Set(ref _payPoint, value);
    }

    // ----- Table Maintenance's Banking tab ------------------------------------------------------

    public string? BankName { get; set; }
    public string? BankAccountNumber { get; set; }
    public string? BankBranchCode { get; set; }
    public string? BankAccountHolderName { get; set; }

    // ----- Load ---------------------------------------------------------------------------------

    /// Loads one employee into the edit fields; <c>false</c> when the id is not in the book.
    public bool Load(long employeeId)
    {
        if (_store is null)
        {
            return false;
        }

        using var command = _store.Connection.CreateCommand();
        command.CommandText = """
            SELECT employee_number, first_name, last_name, date_of_birth, date_joined, date_terminated,
                   pay_cycle_id, status, identity_number, passport_number, income_tax_number, nature_of_person,
                   marital_status, job_title, department, cost_centre, tax_directive, tax_directive_pct,
                   revenue_office, payment_method, pay_point, bank_name, bank_account_number, bank_branch_code,
                   bank_account_holder_name, area, category, grade, job_grade
            FROM employee WHERE id = $e
            """;
        command.Parameters.AddWithValue("$e", employeeId);

        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return false;
        }

        EmployeeId = employeeId;
        EmployeeNumber = Text(reader, 0);
        FirstName = Text(reader, 1);
        LastName = Text(reader, 2);
        DateOfBirth = Text(reader, 3);
        DateJoined = Text(reader, 4);
        DateTerminated = Text(reader, 5);
        // A NULL pay_cycle_id becomes -1, so the cycle stays unselected unless a cycle row has
        // that id. A cycle id missing from Cycles also leaves it unselected.
        SelectedCycle = Cycles.FirstOrDefault(c => c.Id == (reader.IsDBNull(6) ? -1 : reader.GetInt64(6)));
        Status = Text(reader, 7);
        IdentityNumber = Text(reader, 8);
        PassportNumber = Text(reader, 9);
        IncomeTaxNumber = Text(reader, 10);
        NatureOfPerson = Text(reader, 11);
        MaritalStatus = Text(reader, 12);
        JobTitle = Text(reader, 13);
        Department = Text(reader, 14);
        CostCentre = Text(reader, 15);
        // A NULL flag reads as off. Any non-zero integer reads as on.
        TaxDirective = !reader.IsDBNull(16) && reader.GetInt64(16) != 0;
        TaxDirectivePct = Text(reader, 17);
        RevenueOffice = Text(reader, 18);
        PaymentMethod = Text(reader, 19);
        PayPoint = Text(reader, 20);
        BankName = Text(reader, 21);
        BankAccountNumber = Text(reader, 22);
        BankBranchCode = Text(reader, 23);
        BankAccountHolderName = Text(reader, 24);
        Area = Text(reader, 25);
        Category = Text(reader, 26);
        Grade = Text(reader, 27);
        JobGrade = Text(reader, 28);

        // Only an exact, case-sensitive "Archived" status makes the record read-only.
        IsArchived = string.Equals(Status, ArchivedStatus, StringComparison.Ordinal);

        Problems = [];
        SaveMessage = string.Empty;
        // One empty-name notification refreshes every binding and every lookup field at once,
        // including the auto-properties that raise nothing when set.
        PropertyChanged?.Invoke(this, new(string.Empty));
        // Loading sets the snapshot last, so a freshly loaded record is never dirty.
        MarkClean();
        return true;
    }

    // ----- Dirty check --------------------------------------------------------------------------

    /// `true` while the fields differ from the last load/save.
    public bool IsDirty => Snapshot() != _clean;

    public void MarkClean() => _clean = Snapshot();

    /// <summary>
    /// The ASCII unit separator keeps neighbouring fields from running together. Without it, "AB" +
    /// "C" and "A" + "BC" would give the same snapshot.
    /// </summary>
    private const string Separator = "\u001F";

    private string _clean = string.Empty;

    /// <summary>
    /// string.Join writes null as empty, so a field changed from null to "" does not count as
    /// dirty. SubDepartment is not in the snapshot, so editing only that leaves IsDirty false.
    /// </summary>
    private string Snapshot() => string.Join(
        Separator,
        IdentityNumber, PassportNumber, IncomeTaxNumber, NatureOfPerson, DateOfBirth, MaritalStatus,
        EmployeeNumber, FirstName, LastName, JobTitle, Department, CostCentre, Area, Category, Grade, JobGrade,
        Status, SelectedCycle?.Id.ToString(), DateJoined, DateTerminated, TaxDirective ? "1" : "0",
        TaxDirectivePct, RevenueOffice, PaymentMethod, PayPoint, BankName, BankAccountNumber,
        BankBranchCode, BankAccountHolderName);

    // ----- Save ---------------------------------------------------------------------------------

    /// Checks the fields and writes the employee row; `false` with <see cref="Problems"/> filled
    /// when the fields do not pass - never a throw.
    public bool Save()
    {
        // Nothing is loaded yet, or no company is open. SaveMessage is left as it was.
        if (_store is null || EmployeeId is not { } employeeId)
        {
            return false;
        }

        // Checked before validation, so an archived record never reports field problems.
        if (IsArchived)
        {
            SaveMessage = "Archived employee - the record is read-only. It exists to hold the pay history of an employee deleted in the legacy file.";
            return false;
        }

        // Validation runs before the transaction opens. A failing record never starts a write, and
        // the book is left untouched.
        Problems = EmployeeWrites.Validate(Check(), OtherEmployeeNumbers(_store, employeeId));
        if (Problems.Count > 0)
        {
            SaveMessage = string.Join(Environment.NewLine, Problems.Select(p => p.Message));
            return false;
        }

        // The single UPDATE runs inside a transaction. If it throws, the transaction is disposed
        // without Commit, and the clean snapshot and messages stay as they were.
        using var transaction = _store.Connection.BeginTransaction();
        UpdateRow(_store, transaction, employeeId);
        transaction.Commit();

        Problems = [];
        SaveMessage = string.Empty;
        MarkClean();
        return true;
    }

    private EmployeeWrites.Check Check() => new(
        EmployeeNumber, SelectedCycle?.Id, DateJoined, DateTerminated, IdentityNumber, PassportNumber,
        NatureOfPerson, TaxDirective, TaxDirectivePct, PaymentMethod, BankAccountNumber);

    private static IReadOnlyList<string> OtherEmployeeNumbers(CompanyStore store, long employeeId)
    {
        var numbers = new List<string>();
        using var command = store.Connection.CreateCommand();
        // Every row except this one, so keeping the employee's own number never counts as a
        // duplicate.
        command.CommandText = "SELECT employee_number FROM employee WHERE id <> $e";
        command.Parameters.AddWithValue("$e", employeeId);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // A NULL employee number is passed on as a null entry rather than skipped, so the list
            // keeps one entry per other row.
            numbers.Add(reader.IsDBNull(0) ? null! : reader.GetString(0));
        }

        return numbers;
    }

    private void UpdateRow(CompanyStore store, SqliteTransaction transaction, long employeeId)
    {
        using var command = store.Connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            UPDATE employee SET employee_number = $number, first_name = $first, last_name = $last,
                   date_of_birth = $dob, date_joined = $joined, date_terminated = $terminated,
                   pay_cycle_id = $cycle, identity_number = $identity, passport_number = $passport,
                   income_tax_number = $tax_number, nature_of_person = $nature, marital_status = $marital,
                   job_title = $job, department = $department, cost_centre = $cost,
                   tax_directive = $directive, tax_directive_pct = $directive_pct, revenue_office = $office,
                   payment_method = $payment, pay_point = $pay_point, bank_name = $bank,
                   bank_account_number = $account, bank_branch_code = $branch, bank_account_holder_name = $holder,
                   area = $area, category = $category, grade = $grade, job_grade = $job_grade, status = $status
            WHERE id = $e
            """;
        command.Parameters.AddWithValue("$e", employeeId);
        command.Parameters.AddWithValue("$number", Box(EmployeeNumber));
        command.Parameters.AddWithValue("$first", Box(FirstName));
        command.Parameters.AddWithValue("$last", Box(LastName));
        command.Parameters.AddWithValue("$dob", Box(DateOfBirth));
        command.Parameters.AddWithValue("$joined", Box(DateJoined));
        command.Parameters.AddWithValue("$terminated", Box(DateTerminated));
        // A missing cycle is stored as NULL, not as -1.
        command.Parameters.AddWithValue("$cycle", (object?)SelectedCycle?.Id ?? DBNull.Value);
        command.Parameters.AddWithValue("$identity", Box(IdentityNumber));
        command.Parameters.AddWithValue("$passport", Box(PassportNumber));
        command.Parameters.AddWithValue("$tax_number", Box(IncomeTaxNumber));
        command.Parameters.AddWithValue("$nature", Box(NatureOfPerson));
        command.Parameters.AddWithValue("$marital", Box(MaritalStatus));
        command.Parameters.AddWithValue("$job", Box(JobTitle));
        command.Parameters.AddWithValue("$department", Box(Department));
        command.Parameters.AddWithValue("$cost", Box(CostCentre));
        command.Parameters.AddWithValue("$directive", TaxDirective ? 1L : 0L);
        // The only column that gets a default instead of NULL. A blank or whitespace value saves
        // as "0.00", and any other value saves trimmed, for example " 12.5 " becomes "12.5".
        command.Parameters.AddWithValue("$directive_pct", string.IsNullOrWhiteSpace(TaxDirectivePct) ? DefaultDirectivePct : TaxDirectivePct.Trim());
        command.Parameters.AddWithValue("$office", Box(RevenueOffice));
        command.Parameters.AddWithValue("$payment", Box(PaymentMethod));
        command.Parameters.AddWithValue("$pay_point", Box(PayPoint));
        command.Parameters.AddWithValue("$bank", Box(BankName));
        command.Parameters.AddWithValue("$account", Box(BankAccountNumber));
        command.Parameters.AddWithValue("$branch", Box(BankBranchCode));
        command.Parameters.AddWithValue("$holder", Box(BankAccountHolderName));
        command.Parameters.AddWithValue("$area", Box(Area));
        command.Parameters.AddWithValue("$category", Box(Category));
        command.Parameters.AddWithValue("$grade", Box(Grade));
        command.Parameters.AddWithValue("$job_grade", Box(JobGrade));
        command.Parameters.AddWithValue("$status", Box(Status));
        command.ExecuteNonQuery();
    }

    /// "Cancel - discard changes" - reload the saved row.
    public void Cancel()
    {
        // With nothing loaded there is nothing to reload, and only the message is cleared.
        if (EmployeeId is { } employeeId)
        {
            Load(employeeId);
        }

        SaveMessage = string.Empty;
    }

    /// Loads the Employee Code fields' settings lists, in display order.
    private void BuildLookups()
    {
        // The fields are created even with no store, so the View's bindings always find them, and
        // each holds an empty code list.
        DepartmentField = NewField("department", nameof(Department), () => Department, v => Department = v);
        PayPointField = NewField("pay_point", nameof(PayPoint), () => PayPoint, v => PayPoint = v);
        CostCentreField = NewField("cost_centre", nameof(CostCentre), () => CostCentre, v => CostCentre = v);
        AreaField = NewField("area", nameof(Area), () => Area, v => Area = v);
        CategoryField = NewField("category", nameof(Category), () => Category, v => Category = v);
        GradeField = NewField("grade", nameof(Grade), () => Grade, v => Grade = v);
        JobGradeField = NewField("job_grade", nameof(JobGrade), () => JobGrade, v => JobGrade = v);
        JobTitleField = NewField("job_title", nameof(JobTitle), () => JobTitle, v => JobTitle = v);
        StatusField = NewField("status", nameof(Status), () => Status, v => Status = v);
        PaymentTypeField = NewField("payment_type", nameof(PaymentMethod), () => PaymentMethod, v => PaymentMethod = v);

        if (_store is null)
        {
            return;
        }

        var codes = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        using var command = _store.Connection.CreateCommand();
        // sort_order sets the display order. Rows without one fall back to their id, and id breaks
        // ties. For example, sort_orders 2, NULL (id 1) and 2 (id 5) give the order id 1, then the
        // first 2, then id 5.
        command.CommandText = """
            SELECT kind, code FROM lookup_code
            ORDER BY kind, COALESCE(sort_order, id), id
            """;

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var kind = reader.GetString(0);
            // Kinds with no matching editor field are ignored.
            if (!_fields.ContainsKey(kind))
            {
                continue;
            }

            if (!codes.TryGetValue(kind, out var list))
            {
                list = [];
                codes[kind] = list;
            }

            list.Add(reader.GetString(1));
        }

        // Kinds that have no rows never get SetCodes, so their dropdown shows only the held value,
        // prefixed.
        foreach (var (kind, list) in codes)
        {
            _fields[kind].SetCodes(list);
        }
    }

    private EmployeeLookupField NewField(string kind, string propertyName, Func<string?> get, Action<string?> set)
    {
        // The getter's nullability is waived here. A null held value is handled where the field
        // reads it.
        var field = new EmployeeLookupField(kind, get!, set);
        _fields[kind] = field;
        _fieldsByProperty[propertyName] = field;
        return field;
    }

    private List<EmployeeRow> LoadEmployees()
    {
        return _store is null ? [] : [.. ShellQueries.Employees(_store.Connection)];
    }

    private List<EmployeeEditorCycleOption> LoadCycles()
    {
        var cycles = new List<EmployeeEditorCycleOption>();

        if (_store is null)
        {
            return cycles;
        }

        using var command = _store.Connection.CreateCommand();
        // A blank description gives just the type. For example, type "Monthly" with description
        // "Staff" becomes "Monthly (Staff)", and with no description it becomes "Monthly".
        command.CommandText = "SELECT id, type, COALESCE(description, '') FROM pay_cycle ORDER BY type, description";

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var type = reader.GetString(1);
            var description = reader.GetString(2);

            cycles.Add(new(
                reader.GetInt64(0),
                description.Length > 0 ? type + " (" + description + ")" : type));
        }

        return cycles;
    }

    /// <summary>
    /// Non-text columns are turned into text through ToString, so numbers stored in text fields
    /// still load.
    /// </summary>
    private static string? Text(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetValue(ordinal)?.ToString();

    /// <summary>
    /// Whitespace-only text saves as NULL. Other text is trimmed, so after the next load a field
    /// can differ from what was typed, for example " A1 " reloads as "A1".
    /// </summary>
    private static object Box(string? text) => string.IsNullOrWhiteSpace(text) ? DBNull.Value : text.Trim();

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Returns false when the value is unchanged, so callers such as SelectedEmployee act only
        // on a real change.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        PropertyChanged?.Invoke(this, new(name));
        return true;
    }

    // ----- New Employee form --------------------------------------------------------------------

    /// The editor needs an open book to create a row; in the designer - and when no book is open -
    /// the button is inert rather than opening a fresh, ownerless connection.
    public bool CanNewEmployee => _store is not null;

    /// The open New Employee dialog, or <c>null</c> when closed. The View watches this and raises
    /// the window.
    public NewEmployeeViewModel? NewEmployeeForm
    {
        get => _newEmployee;
        private set
        {
            if (Set(ref _newEmployee, value))
            {
                PropertyChanged?.Invoke(this, new(nameof(IsNewEmployeeOpen)));
            }
        }
    }

    /// Binding target for the New Employee dialog's <c>IsOpen</c>.
    public bool IsNewEmployeeOpen => _newEmployee is not null;

    /// Opens the dialog, or hands back the one already open.
    public NewEmployeeViewModel? OpenNewEmployee()
    {
        if (_store is null)
        {
            return null;
        }

        // Only one dialog exists at a time. A second open returns the existing form with its
        // unsaved input.
        NewEmployeeForm ??= new NewEmployeeViewModel(NewEmployeeStore(), EmployeesAdded);

        return NewEmployeeForm;
    }

    /// Saves the New Employee row, leaves the dialog, and selects the new employee so the editor
    /// shows the record just created - `false` when the dialog would not save, staying open.
    public bool SaveNewEmployee()
    {
        if (NewEmployeeForm is not { } form || !form.Save())
        {
            return false;
        }

        SaveMessage = form.Status;
        // Read before CloseNewEmployee, which disposes the form.
        var number = form.EmployeeNumber.Trim();
        CloseNewEmployee();

        // The list has already been reloaded through EmployeesAdded. If the number is not found,
        // the current selection is kept.
        SelectedEmployee = Employees.FirstOrDefault(e => e.EmployeeNumber == number) ?? SelectedEmployee;
        return true;
    }

    /// Closes the New Employee dialog without saving.
    public void CloseNewEmployee()
    {
        if (NewEmployeeForm is { } form)
        {
            // Cleared before Dispose, so the View sees the dialog close before its model is torn
            // down.
            NewEmployeeForm = null;
            form.Dispose();
        }
    }

    /// The dialog's own refresh targets, plus the shell's, so every place reading the Employee
    /// table reaches the new row.
    private void EmployeesAdded()
    {
        ReloadEmployeeList();
        ShellSession.ReloadEmployees?.Invoke();
    }

    private void ReloadEmployeeList()
    {
        var selectedNumber = SelectedEmployee?.EmployeeNumber;

        Employees.Clear();
        foreach (var employee in LoadEmployees())
        {
            Employees.Add(employee);
        }

        // The previous selection is matched by employee number, since the rows are new objects. If
        // that number is gone, or nothing was selected, the selection becomes null.
        SelectedEmployee = Employees.FirstOrDefault(e => e.EmployeeNumber == selectedNumber);
    }

    /// The dialog's own store: the shell's when this is the shell's file and it can hand one out,
    /// otherwise a fresh open of the same path.
    private CompanyStore NewEmployeeStore()
    {
        var path = _store!.FilePath;
        var shell = ShellSession.CompanyDbPath;

        // The paths are compared without regard to case. An empty shell path always leads to a
        // fresh open.
        if (!string.IsNullOrEmpty(shell) && string.Equals(shell, path, StringComparison.OrdinalIgnoreCase))
        {
            // If the shell hands back no store, the same file is opened directly.
            return ShellSession.OpenStore() ?? CompanyStore.Open(path);
        }

        return CompanyStore.Open(path);
    }

    public void Dispose()
    {
        // The dialog goes first, so its store is released before this editor's own store is
        // disposed.
        CloseNewEmployee();

        // A store passed in with ownsStore false is left open for its owner.
        if (_ownsStore)
        {
            _store?.Dispose();
        }
    }
}
