/*
 * Reads a SARS e@syFile, keeps only the employee records (code 3010), and matches each one to a
 * single row of the employee table, first by the trimmed 3160 employee number and then by the 3060
 * identity number. For a matched employee, the record's surname, names, identity number, passport,
 * country, birth date and tax number are compared with the stored values. Only employees with at
 * least one difference enter Rows, while unreadable or unmatched input goes to Problems as text.
 * Apply later writes the ticked rows back through Audited.Execute. Each load clears the previous
 * rows and problems, and the view model owns and disposes the store it was given.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;
using TeldeFen.Core.Statutory;
using TeldeFen.Store;

namespace TeldeFen.App.ViewModels;

/// <summary>
/// Imports a SARS employee-tax-validation e@syFile. Each employee record is matched against the employee
/// master, and the fields that differ are offered for update. Records that match no employee, or more than
/// one, are reported as problems rather than created.
/// </summary>
public sealed class SarsImportViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// The first pair of a record carries its record code, and only records whose first code is
    /// this one are compared.
    /// </summary>
    private const string EmployeeRecordCode = "3010";
    /// <summary>
    /// A stored passport equal to this marker is not compared, so no SARS passport value is offered
    /// over it.
    /// </summary>
    private const string Dash = "-";

    public event PropertyChangedEventHandler? PropertyChanged;
    private readonly CompanyStore _store;
    private string _status = "Open a SARS e@syFile to see the differences.";
    // Observable, so the window's lists show each file as it is read.
    private readonly ObservableCollection<SarsEmployeeRow> _rows = new();
    /// <summary>
    /// Filled from the reader's own problems and then from matching and date checks, in file order.
    /// </summary>
    private readonly ObservableCollection<string> _problems = new();
    private bool _disposed;

    /// <summary>
    /// The store is owned from here on, because Dispose disposes it.
    /// </summary>
    public SarsImportViewModel(CompanyStore store) => _store = store ?? throw new ArgumentNullException(nameof(store));

    /// <summary>The active session's store.</summary>
    public static SarsImportViewModel ForCompanyFile(string companyDbPath, string? passphrase = null)
    {
        var store = passphrase is null ? CompanyStore.Open(companyDbPath) : CompanyStore.Open(companyDbPath, passphrase);
        // The actor set here is what ApplyRow passes to Audited.Execute.
        store.Actor = ShellSession.Actor;
        return new SarsImportViewModel(store);
    }

    public IReadOnlyList<SarsEmployeeRow> Rows => _rows;
    public IReadOnlyList<string> Problems => _problems;
    public int AppliedCount { get; private set; }

    public bool LoadFile(string path)
    {
        using var stream = File.OpenRead(path);
        return LoadStream(stream);
    }

    /// <summary>Read the e@syFile from a string, encoded as Latin-1.</summary>
    public bool LoadText(string text)
    {
        // Latin-1 encodes each character up to U+00FF as one byte, so text taken from a Latin-1
        // file turns back into the same bytes.
        using var stream = new MemoryStream(Encoding.Latin1.GetBytes(text));
        return LoadStream(stream);
    }

    private bool LoadStream(Stream stream)
    {
        // Clears rows, problems and AppliedCount first, so loading a second file replaces the
        // first rather than adding to it.
        Reset();
        EasyFileReadResult result = EasyFileReader.Read(stream);
        foreach (var problem in result.Problems) _problems.Add(problem);

        // Records with no pairs, or whose first code is not 3010, are skipped without a problem
        // being reported.
        foreach (var record in result.Records.Where(r => r.Count > 0
                                                      && r[0].Item1 == EmployeeRecordCode))
        {
            MatchAndCompare(record);
        }

        return true;
    }

    private void MatchAndCompare(List<(string Code, string Value)> record)
    {
        // An absent code becomes empty, which FindEmployee treats as no match without querying.
        string employeeNumber = Value(record, "3160") ?? string.Empty;
        string identityNumber = Value(record, "3060") ?? string.Empty;

        // employee_number first.
        (long? id, bool ambiguous) = FindEmployee("employee_number", employeeNumber);
        // An ambiguous employee number stops here, and the identity number is not tried as a
        // tiebreaker.
        if (ambiguous)
        {
            _problems.Add("3160 employee number '" + employeeNumber + "' matches more than one employee; row not offered for update");
            return;
        }

        // identity_number is the fallback when employee_number finds no one.
        if (id is null)
        {
            (id, ambiguous) = FindEmployee("identity_number", identityNumber);
            if (ambiguous)
            {
                _problems.Add("3060 identity number '" + identityNumber + "' matches more than one employee; row not offered for update");
                return;
            }

            if (id is null)
            {
                _problems.Add($"3160 '{employeeNumber}' / 3060 '{identityNumber}' matches no employee; row not offered for update");
                return;
            }
        }

        // ReadMaster trims every text column and turns NULLs into empty strings, so a blank master
        // field differs from any SARS value that is present.
        MasterRow master = ReadMaster(id.Value);
        var row = new SarsEmployeeRow(id.Value, employeeNumber);
        Compare(row, "surname", record, "3030", master.LastName);
        Compare(row, "first name", record, "3040", master.FirstName);
        Compare(row, "initials", record, "3050", master.Initials);
        Compare(row, "id number", record, "3060", master.IdentityNumber);
        if (master.PassportNumber != Dash) Compare(row, "passport", record, "3070", master.PassportNumber);
        Compare(row, "country", record, "3075", master.CountryCode);
        // Birth date is compared as a date rather than as raw text; see CompareDateOfBirth.
        CompareDateOfBirth(row, record, master.DateOfBirth);
        Compare(row, "tax number", record, "3100", master.IncomeTaxNumber);

        // Employees whose record agrees with the master on every present field produce no row.
        if (row.Diffs.Count > 0) _rows.Add(row);
    }

    /// <summary>
    /// Returns the id when exactly one employee's trimmed column equals the value, (null, false)
    /// for none and (null, true) for two or more. The column name is put into the SQL text, so it
    /// must be one of the fixed names passed by MatchAndCompare.
    /// </summary>
    private (long? Id, bool Ambiguous) FindEmployee(string column, string value)
    {
        if (value.Length == 0) return (null, false);
        var ids = new List<long>();
        using (SqliteCommand cmd = _store.Connection.CreateCommand())
        {
            cmd.CommandText = "SELECT id FROM employee WHERE TRIM(" + column + ") = $v";
            cmd.Parameters.AddWithValue("$v", value);
            using SqliteDataReader reader = cmd.ExecuteReader();
            while (reader.Read()) ids.Add(reader.GetInt64(0));
        }
        return ids.Count switch
        {
            0 => (null, false),
            1 => (ids[0], false),
            _ => (null, true),
        };
    }

    private MasterRow ReadMaster(long employeeId)
    {
        using SqliteCommand cmd = _store.Connection.CreateCommand();
        cmd.CommandText = """
            SELECT COALESCE(last_name, ''), COALESCE(first_name, ''), COALESCE(initials, ''),
                   COALESCE(identity_number, ''), COALESCE(passport_number, ''), COALESCE(country_code, ''),
                   date_of_birth, COALESCE(income_tax_number, '')
            FROM employee WHERE id = $e
            """;
        cmd.Parameters.AddWithValue("$e", employeeId);
        using SqliteDataReader reader = cmd.ExecuteReader();
        // An id found moments earlier but missing now ends the import with an exception rather
        // than a row.
        if (!reader.Read()) throw new InvalidOperationException($"employee {employeeId} vanished mid-import");
        // A stored date that does not parse becomes null, so any SARS date is then offered against
        // an empty old value.
        DateOnly? dob = reader.IsDBNull(6) ? null : DateOnly.TryParse(reader.GetString(6), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly d) ? d : null;
        return new MasterRow(reader.GetString(0).Trim(), reader.GetString(1).Trim(), reader.GetString(2).Trim(),
            reader.GetString(3).Trim(), reader.GetString(4).Trim(), reader.GetString(5).Trim(), dob, reader.GetString(7).Trim());
    }

    /// <summary>Only a SARS value present in the record that disagrees with the master is a diff.</summary>
    private static void Compare(SarsEmployeeRow row,
                                string field,
                                List<(string Code, string Value)> record,
                                string code,
                                string masterValue)
    {
        string? sarsValue = Value(record, code);
        if (sarsValue is null) return;
        // The comparison is ordinal, so 'van Wyk' against 'Van Wyk' counts as a difference.
        if (!string.Equals(sarsValue, masterValue, StringComparison.Ordinal)) row.Diffs.Add(new SarsFieldDiff(field, masterValue, sarsValue));
    }

    private void CompareDateOfBirth(SarsEmployeeRow row, List<(string Code, string Value)> record, DateOnly? masterDob)
    {
        string? raw = Value(record, "3080");
        if (raw is null) return;
        // SARS dates are eight digits, e.g. 19850312. Anything else, such as 1985-03-12, is
        // reported and only the date is skipped, while the other fields are still compared.
        if (!DateOnly.TryParseExact(raw, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly dob))
        {
            _problems.Add($"3080 date of birth '{raw}' for employee {row.EmployeeNumber} is not yyyymmdd; date not offered for update");
            return;
        }
        // Both sides become yyyy-MM-dd text, so 19850312 gives 1985-03-12, and ApplyRow parses
        // that text back into a date. A master with no date shows an empty old value.
        string sarsIso = dob.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        string? masterIso = masterDob is { } m ? m.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
        if (masterIso != sarsIso) row.Diffs.Add(new SarsFieldDiff("date of birth", masterIso ?? string.Empty, sarsIso));
    }

    /// <summary>Write the ticked rows, each with its audit row.</summary>
    public void Apply()
    {
        // Reset on each call, so the count reports only this Apply.
        AppliedCount = 0;
        // Unticked rows are left unwritten and stay in Rows after Apply.
        foreach (var row in _rows.Where(r => r.Included && r.Diffs.Count > 0))
        {
            ApplyRow(row);
            AppliedCount++;
        }
        Status = AppliedCount == 0 ? "Nothing ticked to apply." : $"Applied {AppliedCount} employee update(s), each with its audit row.";
    }

    private void ApplyRow(SarsEmployeeRow row)
    {
        var sets = new List<string>();
        using SqliteCommand cmd = _store.Connection.CreateCommand();

        // The fields are taken in a fixed order. Date of birth is handled apart because its new
        // value is text that must become a DateOnly.
        foreach (string field in new[] { "surname", "first name", "initials", "id number", "passport", "country", "tax number" })
        {
            SarsFieldDiff? diff = row.Diffs.FirstOrDefault(d => d.Field == field);
            if (diff is null) continue;
            string column = ColumnOf(field);
            // Each column gets a parameter of its own name, e.g. surname gives last_name =
            // $last_name.
            sets.Add(column + " = " + Dollar(column));
            cmd.Parameters.AddWithValue(Dollar(column), diff.New);
        }

        SarsFieldDiff? dobDiff = row.Diffs.FirstOrDefault(d => d.Field == "date of birth");
        if (dobDiff is not null)
        {
            sets.Add("date_of_birth = $dob");
            cmd.Parameters.AddWithValue("$dob", DateOnly.Parse(dobDiff.New, CultureInfo.InvariantCulture));
        }

        // Rows reach here only with at least one diff, and every diff field is handled above, so
        // the SET list is never empty.
        cmd.CommandText = "UPDATE employee SET " + string.Join(", ", sets) + " WHERE id = $e";
        cmd.Parameters.AddWithValue("$e", row.EmployeeId);
        // The UPDATE is not run here but is handed, with table, key and action, to
        // Audited.Execute.
        Audited.Execute(_store.Connection, _store.Actor, "employee", row.EmployeeId.ToString(CultureInfo.InvariantCulture), "update", cmd, null, null);
    }

    private static string Dollar(string column) => "$" + column;

    /// <summary>The employee columns the field diffs map to.</summary>
    private static string ColumnOf(string field) => field switch
    {
        "surname" => "last_name",
        "first name" => "first_name",
        "initials" => "initials",
        "id number" => "identity_number",
        "passport" => "passport_number",
        "country" => "country_code",
        "tax number" => "income_tax_number",
        _ => throw new ArgumentException("unknown field '" + field + "'", nameof(field)),
    };

    /// <summary>
    /// Gives the trimmed value for the code, or null when EasyFileReader.Value returns null.
    /// </summary>
    private static string? Value(List<(string Code, string Value)> record, string code)
        => EasyFileReader.Value(record, code)?.Trim();

    public string Status
    {
        get => _status;
        private set
        {
            // PropertyChanged is raised only when the text actually changes.
            if (_status == value) return;
            _status = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
        }
    }

    private void Reset()
    {
        _rows.Clear();
        _problems.Clear();
        AppliedCount = 0;
    }

    public void Dispose()
    {
        // A second Dispose does nothing, so the store is disposed once.
        if (_disposed) return;
        _disposed = true;
        _store.Dispose();
    }

    private sealed record MasterRow(
        string LastName,
        string FirstName,
        string Initials,
        string IdentityNumber,
        string PassportNumber,
        string CountryCode,
        DateOnly? DateOfBirth,
        string IncomeTaxNumber);
}
