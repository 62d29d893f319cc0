using Microsoft.Data.Sqlite;
using TeldeFen.Store;

namespace TeldeFen.Core.Statutory.Bank;

/// <summary>Reads payroll data for a bank file and drives an export.</summary>
public static class BankFiles
{
    /// <summary>
    /// The shared branch-code guard: a branch code longer than six characters stops the export with a
    /// message naming the employee.
    /// </summary>
    internal static void CheckBranchCode(BankFileEmployee employee)
    {
        // Length is measured before trimming, so surrounding spaces count towards the
        // six-character limit.
        if (employee.BankBranchCode.Length > 6)
        {
            throw new InvalidOperationException(
                "File cannot be exported, Please check branch code for " + employee.FirstName + " " + employee.LastName);
        }
    }

    /// <summary>
    /// The Absa name fragment: <c>Name + " " + Surname</c> (comma-suffixed for CSV). When that string is longer
    /// than 28 characters, it is split on single spaces and, when there are at least three parts and the third
    /// is non-empty, replaced with <c>parts[0] + " " + parts[2]</c>. The fixed-width form is then space-padded
    /// to 29 columns.
    /// </summary>
    internal static string AbsaPaddedFullName(BankFileEmployee employee, bool csv)
    {
        // For CSV the comma is included before measuring, so it counts towards the 28-character
        // limit.
        string full = employee.FirstName + " " + employee.LastName + (csv ? "," : string.Empty);
        int len = full.Length;
        if (len > 28)
        {
            var parts = full.Split(' ');
            // Only the first and third space-separated parts are kept, e.g. "Mary Anne Smith"
            // becomes "Mary Smith". With fewer than three parts, or an empty third part from a
            // double space, the long name is kept as is.
            if (parts.Length > 2 && parts[2].Length != 0)
            {
                full = parts[0] + " " + parts[2];
                len = full.Length;
            }
        }

        if (csv)
            return full;

        // Pads to 29 columns when the name is 28 or shorter; a longer name gets no padding and
        // pushes later columns right.
        int filler = 28 - len + 1;
        return full + (filler > 0 ? new string(' ', filler) : string.Empty);
    }

    /// <summary>
    /// The Absa trailer block: the trimmed trailer, right-aligned to six columns.
    /// </summary>
    internal static string AbsaTrailer(string? trailer)
    {
        string trimmed = BankLayout.Trim(trailer);
        int padding = 6 - trimmed.Length;
        // Trailers longer than six characters are not cut.
        return (padding > 0 ? new string(' ', padding) : string.Empty) + trimmed;
    }

    /// <summary>
    /// Builds the bank-file contents for one pay date and format. Gathers the payroll rows, resolves the
    /// options (supplied values first, then the company's stored values, then defaults) and delegates to the
    /// matching writer.
    /// </summary>
    public static BankFileExport Export(CompanyStore store, DateOnly payDate, BankFileFormat format, BankFileOptions? overrides = null)
    {
        ArgumentNullException.ThrowIfNull(store);

        var employees = PayrollEmployees(store, payDate);
        var options = ResolveOptions(store, payDate, overrides);
        string content = format switch
        {
            BankFileFormat.Absa => AbsaFixedWriter.Write(employees, options),
            BankFileFormat.AbsaCsv => AbsaCsvWriter.Write(employees, options),
            BankFileFormat.Capitec => CapitecAcbWriter.Write(employees, options),
            BankFileFormat.CapitecCsv => CapitecCsvWriter.Write(employees, options),
            _ => throw new ArgumentOutOfRangeException(nameof(format))
        };
        // Reports the employees gathered, which is also the number of records, since each writer
        // emits one line per employee.
        return new BankFileExport(content, employees.Count);
    }

    /// <summary>
    /// Returns one <see cref="BankFileEmployee"/> per bank-transfer employee with earnings greater than zero on
    /// <paramref name="payDate"/>, with the day's non-fringe-benefit deductions, ordered by surname then first
    /// name then employee number.
    /// </summary>
    public static IReadOnlyList<BankFileEmployee> PayrollEmployees(CompanyStore store, DateOnly payDate)
    {
        ArgumentNullException.ThrowIfNull(store);

        string iso = payDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var result = new List<BankFileEmployee>();
        using var command = store.Connection.CreateCommand();
        // Deductions come from a correlated subquery so they are summed once per employee; joining
        // them would multiply them by the number of earning lines. Fringe-benefit deductions are
        // left out, with a null flag counting as not a fringe benefit.
        command.CommandText = "SELECT e.employee_number, e.first_name, e.last_name,\n" +
            "       e.bank_account_number, e.bank_branch_code, e.bank_account_holder_name,\n" +
            "       SUM(pe.total) AS earnings,\n" +
            "       (SELECT COALESCE(SUM(pd.total), 0)\n" +
            "          FROM payroll_detail_deduction pd\n" +
            "         WHERE pd.employee_id = pe.employee_id\n" +
            "           AND pd.pay_date = $date\n" +
            "           AND COALESCE(pd.fringe_benefit, 0) = 0) AS deductions\n" +
            "  FROM payroll_detail_earning pe\n" +
            "  JOIN employee e ON e.id = pe.employee_id\n" +
            " WHERE pe.pay_date = $date\n" +
            "   AND UPPER(TRIM(COALESCE(e.payment_method, ''))) = $banktransfer\n" +
            "GROUP BY pe.employee_id, e.employee_number, e.first_name, e.last_name,\n" +
            "       e.bank_account_number, e.bank_branch_code, e.bank_account_holder_name\n" +
            "HAVING SUM(pe.total) > 0\n" +
            "ORDER BY e.last_name, e.first_name, e.employee_number";
        command.Parameters.AddWithValue("$date", iso);
        command.Parameters.AddWithValue("$banktransfer", "BANK TRANSFER");
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            result.Add(new BankFileEmployee(
                EmployeeNumber: Text(reader, 0),
                FirstName: Text(reader, 1),
                LastName: Text(reader, 2),
                BankAccountNumber: Text(reader, 3),
                BankBranchCode: Text(reader, 4),
                AccountHolderName: Text(reader, 5),
                EarningsTotal: Decimal(reader, 6),
                DeductionsTotal: Decimal(reader, 7)));
        }

        return result;
    }

    private static BankFileOptions ResolveOptions(CompanyStore store, DateOnly payDate, BankFileOptions? overrides)
    {
        string? account = overrides?.EmployerAccountNumber;
        // A blank override for the employer account falls back to the company record and then to
        // empty text. The other options fall back only when null or empty.
        if (string.IsNullOrWhiteSpace(account))
            account = Scalar(store, "SELECT company_bank_account_number FROM company WHERE id = 1") ?? string.Empty;
        string actionDate = overrides?.ActionDate is { Length: > 0 } actionDateOverride
            ? actionDateOverride
            : payDate.ToString("yyMMdd", System.Globalization.CultureInfo.InvariantCulture);
        string description = overrides?.Description is { Length: > 0 } descriptionOverride
            ? descriptionOverride
            : Scalar(store, "SELECT transaction_description FROM company WHERE id = 1") ?? "SALARY";
        string trailer = overrides?.Trailer is { Length: > 0 } trailerOverride ? trailerOverride : "SALARY";
        return new BankFileOptions(
            EmployerAccountNumber: account,
            ActionDate: actionDate,
            Description: description,
            Trailer: trailer,
            FileTimestamp: overrides?.FileTimestamp);
    }

    private static string? Scalar(CompanyStore store, string sql)
    {
        using var command = store.Connection.CreateCommand();
        command.CommandText = sql;
        // A non-text value or a missing company row gives null, so the caller's default applies.
        return command.ExecuteScalar() as string;
    }

    private static string Text(System.Data.IDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? string.Empty : reader.GetString(ordinal);

    private static decimal Decimal(System.Data.IDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? 0m : reader.GetDecimal(ordinal);
}
