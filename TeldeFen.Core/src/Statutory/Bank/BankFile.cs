/*
 * Builds the rows of a bulk-payment file, one per bank-transfer employee paid on a given pay date,
 * with that employee's net pay. Rows resolves the pay-date id to a date, then QueryEmployees reads
 * the company sort setting, selects the matching employees in that order and loads all their
 * payroll lines for the date in one batch. Rows then turns each employee's lines into a net amount
 * with PayNet.NetPay and Money.Round2, and drops negative amounts unless the options ask for them.
 */
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;
using TeldeFen.Engine;
using TeldeFen.Store;

namespace TeldeFen.Core.Statutory.Bank;

/// <summary>
/// One row of the PayFile.
/// </summary>
public sealed record BankRow(
    long EmployeeId,
    string EmployeeNumber,
    string FirstName,
    string LastName,
    string AccountNumber,
    string BranchCode,
    string AccountType,
    decimal Amount);

/// <summary>
/// Inputs to the bulk-payment interchange format.
/// </summary>
public sealed record BankFileOptions(
    string EmployerAccountNumber = "",
    string ActionDate = "",
    string Description = "",
    string Trailer = "",
    DateTime? FileTimestamp = null,
    bool IncludeNegative = false,
    IReadOnlyList<long>? EmployeeIds = null,
    bool IncludeHeaders = true);

/// <summary>
/// The company settings the file uses: the transaction description and
/// the sort order.
/// </summary>
public sealed record BankCompany(
    string BankAccountNumber,
    string BranchCode,
    string TransactionDescription,
    string EmployeeSortOrder);

/// <summary>
/// The PayFile bulk-payment interchange.
/// 
/// <para>
/// <list type="bullet">
/// <item>Every bank-transfer employee with an earning on the run, ordered
///       per the company setting (1 by first name, 2 by number, otherwise
///       by last name), to net pay, rounded per entry.</item>
/// <item>A negative net is included only when asked.</item>
/// <item>A zero-amount entry is <i>not</i> excluded.</item>
/// </list>
/// </para>
/// </summary>
public static class BankFile
{
    /// <summary>The pay date a pay-date id names.</summary>
    public static DateOnly PayDateOf(CompanyStore store, long payDateId)
    {
        // Throws InvalidOperationException when no row has the id, and also when pay_date is NULL,
        // since DBNull cast with "as string" gives null; the stored text is parsed with the
        // invariant culture.
        ArgumentNullException.ThrowIfNull(store);
        using var cmd = store.Connection.CreateCommand();
        cmd.CommandText = "SELECT pay_date FROM pay_date WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", payDateId);
        return DateOnly.Parse(
            cmd.ExecuteScalar() as string
            ?? throw new InvalidOperationException(
                $"pay date id {payDateId} is not in the company file"),
            CultureInfo.InvariantCulture);
    }

    /// <summary>The company settings the file uses.</summary>
    public static BankCompany Company(CompanyStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        using var cmd = store.Connection.CreateCommand();
        // IFNULL turns every NULL into text so GetString never meets a NULL; a missing sort order
        // becomes '0', which falls to last-name ordering.
        cmd.CommandText =
            "SELECT IFNULL(company_bank_account_number, ''), IFNULL(company_branch_code, ''),\n" +
            "       IFNULL(transaction_description, ''), IFNULL(employee_sort_order, '0')\n" +
            "FROM company LIMIT 1";
        using var reader = cmd.ExecuteReader();
        // An empty company table throws rather than yielding blank settings.
        if (!reader.Read())
        {
            throw new InvalidOperationException(
                "the company file has no company row");
        }
        return new BankCompany(
            reader.GetString(0),
            reader.GetString(1),
            reader.GetString(2),
            reader.GetString(3));
    }

    /// <summary>
    /// The PayFile rows, in employee-sort order, one per bank-transfer
    /// employee with an earning on the run.
    /// </summary>
    public static IReadOnlyList<BankRow> Rows(
        CompanyStore store, long payDateId, BankFileOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        // With no options, negative amounts are dropped and no employee filter applies.
        options ??= new BankFileOptions();
        // An unknown pay-date id throws here, before any employee query runs.
        var payDate = PayDateOf(store, payDateId);
        var (rows, lines) = QueryEmployees(store, payDate, options.EmployeeIds);

        var selected = new List<BankRow>();
        foreach (var row in rows)
        {
            // The lookup cannot miss, because QueryEmployees creates a line list for every row it
            // returns, even if that list is empty.
            var net = Money.Round2(PayNet.NetPay(lines[row.EmployeeId]));
            // Only a net below zero is skipped, so an employee whose net is exactly 0 still gets a
            // row.
            if (!options.IncludeNegative && net < 0) continue;
            // The `with` copy replaces the placeholder amount of 0 set in QueryEmployees.
            selected.Add(row with { Amount = net });
        }
        return selected;
    }

    private static (List<BankRow> Rows,
        Dictionary<long, List<PayLine>> Lines) QueryEmployees(
        CompanyStore store,
        DateOnly payDate,
        IReadOnlyList<long>? employeeIds)
    {
        var sortOrder = Company(store).EmployeeSortOrder;
        // For example, "2" sorts by employee number alone, while "0", an empty value or any
        // unknown value sorts by last name, then first name, then number.
        var order = sortOrder switch
        {
            "1" => "e.first_name, e.last_name, e.employee_number",
            "2" => "e.employee_number",
            _ => "e.last_name, e.first_name, e.employee_number",
        };

        var rows = new List<BankRow>();
        using (var cmd = store.Connection.CreateCommand())
        {
            var sql = new StringBuilder(
                "SELECT e.id, IFNULL(e.employee_number, ''), IFNULL(e.first_name, ''), IFNULL(e.last_name, ''),\n" +
                "       IFNULL(e.bank_account_number, ''), IFNULL(e.bank_branch_code, ''), IFNULL(e.bank_contact_fax, '')\n" +
                "FROM employee e\n" +
                "WHERE UPPER(TRIM(IFNULL(e.payment_method, ''))) = 'BANK TRANSFER'\n" +
                "  AND EXISTS (SELECT 1 FROM payroll_line l\n" +
                "              WHERE l.employee_id = e.id AND l.pay_date = $d AND l.kind = 'earning')");
            // The date is written as yyyy-MM-dd text so that it compares equal to
            // payroll_line.pay_date values stored in that form.
            cmd.Parameters.AddWithValue(
                "$d", payDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            // A null list means no filter; an empty list produces "IN ()", which SQLite accepts
            // and which matches no employee.
            if (employeeIds is not null)
            {
                // For three ids this yields "$f0, $f1, $f2", each bound to the id at the same
                // index.
                var placeholders = employeeIds
                    .Select((_, i) => "$f" + i.ToString(CultureInfo.InvariantCulture))
                    .ToList();
                sql.Append(" AND e.id IN (").Append(string.Join(", ", placeholders)).Append(')');
                for (var i = 0; i < employeeIds.Count; i++)
                {
                    cmd.Parameters.AddWithValue(placeholders[i], employeeIds[i]);
                }
            }
            // ORDER BY goes after the optional IN clause so the statement stays valid with or
            // without the filter.
            sql.Append(" ORDER BY ").Append(order);
            cmd.CommandText = sql.ToString();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // Amount stays 0 here; Rows fills it from the net pay.
                rows.Add(new BankRow(
                    EmployeeId: reader.GetInt64(0),
                    EmployeeNumber: reader.GetString(1),
                    FirstName: reader.GetString(2),
                    LastName: reader.GetString(3),
                    AccountNumber: reader.GetString(4),
                    BranchCode: reader.GetString(5),
                    AccountType: reader.GetString(6),
                    Amount: 0m));
            }
        }

        // One set-based read for every employee's lines, grouped in-memory.
        var lines = rows.ToDictionary(row => row.EmployeeId, _ => new List<PayLine>());
        // With no employees there is nothing to load, so the second query, with its empty IN list,
        // is skipped.
        if (lines.Count > 0)
        {
            using var lineCmd = store.Connection.CreateCommand();
            // The ids are long values from the first query, written inline as invariant integers;
            // every kind of line is read, not only earnings, because the net depends on all of
            // them.
            lineCmd.CommandText =
                "SELECT employee_id, kind, code, total, show_on_payslip FROM payroll_line WHERE pay_date = $d AND employee_id IN (" +
                string.Join(", ", lines.Keys.Select(k =>
                    k.ToString(CultureInfo.InvariantCulture))) + ")";
            lineCmd.Parameters.AddWithValue(
                "$d", payDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            using var lineReader = lineCmd.ExecuteReader();
            while (lineReader.Read())
            {
                // Lines whose employee is not among the selected rows are ignored.
                if (!lines.TryGetValue(lineReader.GetInt64(0), out var bucket))
                {
                    continue;
                }
                // Code and total go through Convert so that both integer and real storage are
                // read; a NULL code becomes null, and any nonzero show_on_payslip becomes true.
                bucket.Add(new PayLine(
                    lineReader.GetString(1),
                    lineReader.IsDBNull(2) ? null : Convert.ToInt32(
                        lineReader.GetValue(2), CultureInfo.InvariantCulture),
                    Convert.ToDecimal(
                        lineReader.GetValue(3), CultureInfo.InvariantCulture),
                    lineReader.GetInt32(4) != 0));
            }
        }
        return (rows, lines);
    }
}
