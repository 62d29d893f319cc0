using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using TeldeFen.Engine;
using TeldeFen.Store;

namespace TeldeFen.App.ViewModels;

/// <summary>
/// One row of the tax-directive register, for the tax directives grid.
/// <see cref="Value"/> is the directive's own amount: with <see cref="Kind"/>
/// "amount" it is money, and with "percentage" it is the whole percent the directive
/// names (24.68 for 24.68 %, never a fraction). <see cref="Irp5Code"/> is optional.
/// <see cref="EndedOn"/> is null while the directive is current.
/// </summary>
public sealed record TaxDirectiveRow(
    long Id,
    int TaxYear,
    string DirectiveNumber,
    string? Form,
    string Kind,
    decimal Value,
    int? Irp5Code,
    DateOnly? IssuedOn,
    DateOnly? EndedOn,
    string? Note)
{
    /// <summary>True when the directive has been ended.</summary>
    public bool IsEnded => EndedOn is not null;

    /// <summary>The stored value rendered as the grid shows it (N2, invariant culture).</summary>
    public string ValueText => Value.ToString("N2", CultureInfo.InvariantCulture);

    /// <summary>
    /// A percentage shows as "24.68 %" and an amount as "24.68"; a blank form and a current
    /// directive add nothing to the text.
    /// </summary>
    public override string ToString() =>
        $"{DirectiveNumber}  {(Form is null ? string.Empty : Form + "  ")}" +
        $"{(Kind == "percentage" ? ValueText + " %" : ValueText)}  tax year {TaxYear}" +
        (IsEnded ? $"  ended {EndedOn:yyyy-MM-dd}" : string.Empty);
}

/// <summary>
/// Presentation logic for the tax-directive register: one register per
/// (employee, tax year), keyed on the directive number. It reads and writes
/// through <see cref="CompanyStore.Connection"/> with parameterised SQL. The register
/// is never edited in place: ending a directive writes its <c>ended_on</c>, and the
/// row stays listed.
/// </summary>
public sealed class TaxDirectivesViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>The role-gate screen path for this surface.</summary>
    public const string ScreenPath = "Employees > Tax directives";

    /// <summary>The form strings this surface knows; any other form is refused.</summary>
    public static readonly string[] Forms = ["IRP3a", "IRP3b", "IRP3c", "IRP3s"];

    /// <summary>The two kinds a directive can carry: a flat amount, or a percentage.</summary>
    public static readonly string[] Kinds = ["amount", "percentage"];

    private readonly CompanyStore _store;
    private readonly bool _ownsStore;
    private readonly UserRole? _explicitRole;                     // null = read from the session
    private TaxDirectiveEmployee? _selectedEmployee;
    private TaxDirectiveRow? _selectedDirective;
    private int _taxYearEndingYear;
    private bool _disposed;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The employees the picker offers.</summary>
    public ObservableCollection<TaxDirectiveEmployee> Employees { get; } = new();

    /// <summary>The directives on the selected employee's register for the tax year.</summary>
    public ObservableCollection<TaxDirectiveRow> Directives { get; } = new();

    /// <summary>Create the register view-model over an open file. The role defaults to
    /// the signed-in user's registered role in the file; callers that already know it
    /// pass <paramref name="role"/> explicitly. The panes load in the constructor and
    /// stay in sync through the properties and <see cref="Reload"/>.</summary>
    public TaxDirectivesViewModel(
        CompanyStore store,
        long? employeeId = null,
        int? taxYearEndingYear = null,
        UserRole? role = null,
        bool ownsStore = true)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _ownsStore = ownsStore;
        _explicitRole = role;
        // With no year given, the register opens on the tax year that contains today, shown by its
        // ending year.
        _taxYearEndingYear = taxYearEndingYear
            ?? TaxYear.ForDate(DateOnly.FromDateTime(DateTime.Today)).EndingYear;

        // The gate runs before any query, so a role barred from this screen never loads employees
        // or directives.
        RoleGate.Enforce(Role, ScreenPath);

        EmployeeId = employeeId;
        // Every employee may carry a register, so the picker offers them all.
        foreach (TaxDirectiveEmployee employee in LoadEmployees())
        {
            Employees.Add(employee);
        }
        // An employeeId with no matching employee leaves the picker empty while EmployeeId stays
        // set, so Reload still lists that id's directives.
        _selectedEmployee = Employees.FirstOrDefault(e => e.Id == employeeId);
        Reload();
    }

    /// <summary>
    /// The production opener: open a <see cref="CompanyStore"/> on the path for the
    /// signed-in user, and build the view-model over it.
    /// </summary>
    public static TaxDirectivesViewModel ForCompanyFile(string companyDbPath, string? passphrase = null)
    {
        CompanyStore store = passphrase is null
            ? CompanyStore.Open(companyDbPath)
            : CompanyStore.Open(companyDbPath, passphrase);
        // The actor is set before the view-model is built, because the constructor's role check
        // reads the store's actor.
        store.Actor = ShellSession.Actor;
        return new TaxDirectivesViewModel(store);
    }

    /// <summary>The selectable directive forms — the picker's choices.</summary>
    public IReadOnlyList<string> FormChoices => Forms;

    /// <summary>The selectable directive kinds — the picker's choices.</summary>
    public IReadOnlyList<string> KindChoices => Kinds;

    /// <summary>Selecting another employee reloads the register.</summary>
    public TaxDirectiveEmployee? SelectedEmployee
    {
        get => _selectedEmployee;
        set
        {
            if (Set(ref _selectedEmployee, value))
            {
                // EmployeeId follows the selection so Reload and the write paths use the picked
                // employee; choosing nobody clears the grid.
                EmployeeId = value?.Id;
                Reload();
            }
        }
    }

    /// <summary>
    /// The highlighted directive; <see cref="Reload"/> owns the collections.
    /// </summary>
    public TaxDirectiveRow? SelectedDirective
    {
        get => _selectedDirective;
        set => Set(ref _selectedDirective, value);
    }

    /// <summary>The employee whose register this view shows; <c>null</c> before one is
    /// chosen.</summary>
    public long? EmployeeId { get; private set; }

    /// <summary>The tax year as its ending year — one register per (employee, tax year),
    /// so changing it reloads the register.</summary>
    public int TaxYearEndingYear
    {
        get => _taxYearEndingYear;
        set { if (Set(ref _taxYearEndingYear, value)) Reload(); }
    }

    /// <summary>The role in effect: the explicit one, or the signed-in user's role in
    /// the file.</summary>
    public UserRole Role => _explicitRole ?? ResolveRole(_store);

    /// <summary>True for Owner/Clerk; read-only roles still see the register.</summary>
    public bool CanWrite => (Role is UserRole.Owner or UserRole.Clerk);

    /// <summary>The outcome of the last action, shown by the view.</summary>
    public string Status
    {
        get => _status;
        set => Set(ref _status, value);
    }
    private string _status = string.Empty;

    /// <summary>Rebind the register grid to the current employee and tax year (called
    /// on construction and by every action below).</summary>
    public void Reload()
    {
        // The grid is cleared first, so with no employee chosen it shows empty rather than keeping
        // the previous employee's rows.
        Directives.Clear();
        if (EmployeeId is not { } employeeId)
        {
            return;
        }
        using SqliteCommand command = _store.Connection.CreateCommand();
        command.CommandText =
            @"SELECT id, tax_year, directive_number, form, kind, value, irp5_code, issued_on, ended_on, note
FROM tax_directive WHERE employee_id = $e AND tax_year = $y ORDER BY directive_number";
        command.Parameters.AddWithValue("$e", employeeId);
        command.Parameters.AddWithValue("$y", _taxYearEndingYear);
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            Directives.Add(new TaxDirectiveRow(
                reader.GetInt64(0),
                Convert.ToInt32(reader.GetValue(1), CultureInfo.InvariantCulture),
                reader.GetString(2),
                reader.IsDBNull(3) ? null : reader.GetString(3),
                reader.GetString(4),
                Convert.ToDecimal(reader.GetValue(5), CultureInfo.InvariantCulture),
                reader.IsDBNull(6) ? null : Convert.ToInt32(reader.GetValue(6), CultureInfo.InvariantCulture),
                ParseIso(reader.IsDBNull(7) ? null : reader.GetString(7)),
                ParseIso(reader.IsDBNull(8) ? null : reader.GetString(8)),
                reader.IsDBNull(9) ? null : reader.GetString(9)));
        }
    }

    /// <summary>
    /// Record one directive on the employee's register for the shown tax year. Each
    /// rule that fails sets a status line and writes nothing: needs Owner/Clerk, the
    /// employee, a directive number, a known form (or none) and kind, value &gt; 0, a
    /// percentage at most 100, and a directive number not already on the register for
    /// the tax year.
    /// </summary>
    public void Add(
        string directiveNumber,
        string form,
        string kind,
        decimal value,
        int? irp5Code,
        DateOnly? issuedOn,
        string? note = null)
    {
        if (!MayWrite("record a directive"))
        {
            return;
        }
        if (EmployeeId is not { } employeeId)
        {
            Status = "Not added: pick the employee the directive was issued to first.";
            return;
        }
        string number = (directiveNumber ?? string.Empty).Trim();
        if (number.Length == 0)
        {
            Status = "Not added: a directive needs its SARS directive number.";
            return;
        }
        // Lower-casing with the invariant culture means "Percentage" or " AMOUNT " is accepted and
        // stored as "percentage" or "amount", so the row's ToString and the status line, which
        // compare against the lower-case text, format it correctly.
        string directiveKind = (kind ?? string.Empty).Trim().ToLower(CultureInfo.InvariantCulture);
        if (directiveKind is not ("amount" or "percentage"))
        {
            Status = "Not added: the kind is amount or percentage.";
            return;
        }
        string directiveForm = (form ?? string.Empty).Trim();
        // Form matching is ordinal, so "irp3a" is refused while "IRP3a" passes; a blank form is
        // allowed and reaches the insert as NULL through NullIfBlank.
        if (directiveForm.Length > 0 && !Forms.Contains(directiveForm, StringComparer.Ordinal))
        {
            Status = "Not added: the form is one of IRP3a, IRP3b, IRP3c or IRP3s (blank when none was issued).";
            return;
        }
        if (value <= 0m)
        {
            Status = "Not added: the directive's value must be greater than zero.";
            return;
        }
        // The 100 cap applies only to percentage directives; an amount directive of 150.00 is
        // money and passes, while a percentage of 100.01 is refused.
        if (directiveKind == "percentage" && value > 100m)
        {
            Status = "Not added: a percentage directive cannot exceed 100 (an amount directive holds money, not a percent).";
            return;
        }
        // The duplicate check runs last, after every local rule, so a refused entry never costs a
        // query, and it compares the trimmed number exactly as it will be stored.
        if (IsKnownDirective(employeeId, _taxYearEndingYear, number))
        {
            Status = $"Not added: directive {number} is already on the register for tax year {_taxYearEndingYear}.";
            return;
        }
        using (SqliteCommand command = _store.Connection.CreateCommand())
        {
            command.CommandText =
                @"INSERT INTO tax_directive (employee_id, tax_year, directive_number, form, kind, value, irp5_code, issued_on, note)
VALUES ($e, $y, $number, $form, $kind, $value, $code, $issued, $note)";
            command.Parameters.AddWithValue("$e", employeeId);
            command.Parameters.AddWithValue("$y", _taxYearEndingYear);
            command.Parameters.AddWithValue("$number", number);
            command.Parameters.AddWithValue("$form", directiveForm.NullIfBlank() ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$kind", directiveKind);
            command.Parameters.AddWithValue("$value", value);
            command.Parameters.AddWithValue("$code", (object?)irp5Code ?? DBNull.Value);
            command.Parameters.AddWithValue("$issued", IsoIf(issuedOn) ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$note", NoteText(note) ?? (object)DBNull.Value);
            command.ExecuteNonQuery();
        }
        // Reload runs before the status is set so the grid already shows the new row when the
        // recorded message appears.
        Reload();
        Status = $"Recorded directive {number} for tax year {_taxYearEndingYear}: " +
            (directiveKind == "percentage"
                ? $"{value:N2} % of the sums the directive names."
                : $"{value:N2} withheld from the sums the directive names.");
    }

    /// <summary>
    /// End a directive: its <c>ended_on</c> is written and the row stays listed. A
    /// directive that already carries an end date is refused, not overwritten.
    /// </summary>
    public void End(TaxDirectiveRow directive, DateOnly endedOn)
    {
        ArgumentNullException.ThrowIfNull(directive);
        if (!MayWrite("end a directive"))
        {
            return;
        }
        // The check uses the row as the caller holds it; a row ended elsewhere since the last
        // Reload still shows EndedOn null here and reaches the UPDATE.
        if (directive.IsEnded)
        {
            Status = $"Directive {directive.DirectiveNumber} is already ended ({directive.EndedOn:yyyy-MM-dd}); nothing written.";
            return;
        }
        using (SqliteCommand command = _store.Connection.CreateCommand())
        {
            // Only ended_on is written, keyed on the row id, so the directive keeps its number,
            // kind and value and stays in the list with its end date.
            command.CommandText = "UPDATE tax_directive SET ended_on = $end WHERE id = $id";
            command.Parameters.AddWithValue("$end", Iso(endedOn));
            command.Parameters.AddWithValue("$id", directive.Id);
            command.ExecuteNonQuery();
        }
        Reload();
        Status = $"Directive {directive.DirectiveNumber} ended from {endedOn:yyyy-MM-dd}; it stays listed for tax year {directive.TaxYear}.";
    }

    // The shared write gate: re-check the role, then refuse a read-only role with a
    // status line and no write.
    private bool MayWrite(string what)
    {
        // The role is checked again on every write because Role is read from app_user each time
        // when no explicit role was given, and a change there applies to the next action.
        RoleGate.Enforce(Role, ScreenPath);
        if (CanWrite)
        {
            return true;
        }
        Status = $"Not {what}: a {Users.RoleText(Role)} session is read-only on the tax-directive register (docs/security/roles.md).";
        return false;
    }

    // Is this directive number already on the employee's register for the tax year?
    private bool IsKnownDirective(long employeeId, int taxYear, string number)
    {
        using SqliteCommand command = _store.Connection.CreateCommand();
        command.CommandText =
            "SELECT COUNT(*) FROM tax_directive WHERE employee_id = $e AND tax_year = $y AND directive_number = $n";
        command.Parameters.AddWithValue("$e", employeeId);
        command.Parameters.AddWithValue("$y", taxYear);
        command.Parameters.AddWithValue("$n", number);
        return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) > 0L;
    }

    private List<TaxDirectiveEmployee> LoadEmployees()
    {
        var employees = new List<TaxDirectiveEmployee>();
        using SqliteCommand command = _store.Connection.CreateCommand();
        command.CommandText =
            @"SELECT id, COALESCE(employee_number, ''), TRIM(COALESCE(first_name, '') || ' ' || COALESCE(last_name, ''))
FROM employee ORDER BY employee_number";
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            employees.Add(new TaxDirectiveEmployee(
                reader.GetInt64(0), reader.GetString(1), reader.GetString(2)));
        }
        return employees;
    }

    // The signed-in user's registered role in this file; an unknown user fails closed
    // to Support — the register is read but not acted on.
    private static UserRole ResolveRole(CompanyStore store)
    {
        using SqliteCommand command = store.Connection.CreateCommand();
        // COLLATE NOCASE matches the actor's user name regardless of case; disabled users are left
        // out and so resolve to Support.
        command.CommandText = "SELECT role FROM app_user WHERE user_name = $u COLLATE NOCASE AND disabled = 0";
        command.Parameters.AddWithValue("$u", store.Actor);
        // Any user with no enabled row, or whose role value is not text, becomes Support, so
        // CanWrite is false and every write is refused with a status line.
        return command.ExecuteScalar() is string role ? Users.ParseRole(role) : UserRole.Support;
    }

    private static string Iso(DateOnly date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static string? IsoIf(DateOnly? date) => date is { } d ? Iso(d) : null;

    private static DateOnly? ParseIso(string? text) =>
        DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly value)
            ? value : null;

    /// <summary>
    /// A blank note is stored as NULL, and any other note is stored trimmed.
    /// </summary>
    private static string? NoteText(string? note) => string.IsNullOrWhiteSpace(note) ? null : note.Trim();

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Assigning the current value raises no event and returns false, so the callers skip a
        // redundant Reload.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // The store is disposed only when this view-model owns it; ownsStore false leaves it open
        // for the caller.
        if (_ownsStore)
        {
            _store.Dispose();
        }
    }
}

/// <summary>The tax-directive string helper.</summary>
internal static class TaxDirectiveStringExtensions
{
    /// <summary>Trimmed text, or <c>null</c> when the text is blank — the insert
    /// paths' NULL column convention.</summary>
    internal static string? NullIfBlank(this string text) =>
        text.Trim().Length == 0 ? null : text.Trim();
}
