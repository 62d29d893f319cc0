using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using TeldeFen.Store;

namespace TeldeFen.App.Reports;

/// <summary>
/// The row query shared by the two <c>rptYTDTaxCertificateTotals</c>
/// variants (detail + summary): the EARNINGS / DEDUCTIONS / TAX union
/// across <c>payroll_detail_earning</c> / <c>_deduction</c> /
/// <c>_tax</c>, totalled per employee, section and IRP5 code.
/// </summary>
public static class YtdTotalsQuery
{
    /// <summary>The EARNINGS section name.</summary>
    public const string Earnings = "EARNINGS";

    /// <summary>The DEDUCTIONS section name.</summary>
    public const string Deductions = "DEDUCTIONS";

    /// <summary>The TAX section name.</summary>
    public const string Tax = "TAX";

    /// <summary>
    /// Reads the YTD totals rows for <paramref name="taxYear"/> -
    /// <paramref name="employeeIds"/> <c>null</c>/empty = every
    /// employee with payroll detail rows that year. One
    /// <see cref="YtdRow"/> per (EMPLOYEE + SECTION + CODE) -
    /// Description is the smallest non-null description for that combo.
    /// </summary>
    public static IReadOnlyList<YtdRow> Rows(
        CompanyStore store, int taxYear, IReadOnlyList<long>? employeeIds)
    {
        // The employee filter is optional; a null or empty list means no IN clause, so every
        // employee with rows in the year is read.
        ArgumentNullException.ThrowIfNull(store);
        (string From, string To) = Emp501Report.YearRange(taxYear);
        using SqliteCommand command = store.Connection.CreateCommand();
        // Rows without an IRP5 code are dropped, and MIN picks one description per group when
        // several differ, ignoring nulls.
        command.CommandText =
            "SELECT emp.employee_number, emp.last_name, emp.first_name, "
          + "d.employee_id, d.EDT, d.irp5_code, MIN(d.description), SUM(d.total) "
          + "FROM ("
          + "SELECT employee_id, pay_date, description, total, irp5_code, 'EARNINGS' AS EDT FROM payroll_detail_earning "
          + "UNION ALL SELECT employee_id, pay_date, description, total, irp5_code, 'DEDUCTIONS' FROM payroll_detail_deduction "
          + "UNION ALL SELECT employee_id, pay_date, description, total, irp5_code, 'TAX' FROM payroll_detail_tax"
          + ") AS d JOIN employee emp ON emp.id = d.employee_id "
          + "WHERE d.pay_date >= $from AND d.pay_date <= $to AND d.irp5_code IS NOT NULL"
          + (employeeIds is { Count: > 0 }
            ? " AND d.employee_id IN (" + string.Join(",", employeeIds.Select((_, i) => $"$e{i}")) + ")"
            : string.Empty)
          + " GROUP BY d.employee_id, d.EDT, d.irp5_code ORDER BY emp.last_name, emp.first_name, emp.employee_number, "
          + "CASE d.EDT WHEN 'EARNINGS' THEN 0 WHEN 'DEDUCTIONS' THEN 1 ELSE 2 END, d.irp5_code";
        // Both bounds are inclusive, so a payment dated on the last day of the range is counted.
        Emp501Report.Param(command, "$from", From);
        Emp501Report.Param(command, "$to", To);
        // Each id gets its own numbered parameter matching the $e placeholders built into the IN
        // clause above; the two must use the same index.
        if (employeeIds is { Count: > 0 })
        {
            for (int i = 0; i < employeeIds.Count; i++)
            {
                command.Parameters.Add(EmpParam(command, $"$e{i}", employeeIds[i]));
            }
        }

        var rows = new List<YtdRow>();
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Columns are read by position, so this order has to match the SELECT list exactly.
            rows.Add(new YtdRow(
                Convert.ToInt64(reader.GetValue(3), CultureInfo.InvariantCulture),
                Text(reader.GetValue(0)), Text(reader.GetValue(1)), Text(reader.GetValue(2)),
                reader.GetString(4), // EDT (non-null literal)
                Convert.ToInt32(reader.GetValue(5), CultureInfo.InvariantCulture),
                Text(reader.GetValue(6)),
                Convert.ToDecimal(reader.GetValue(7), CultureInfo.InvariantCulture)));
        }

        return rows;
    }

    /// <summary>
    /// DBNull from a null column becomes null, so names and descriptions can be missing here.
    /// </summary>
    private static string? Text(object value) =>
        value is null or DBNull ? null : Convert.ToString(value, CultureInfo.InvariantCulture);

    private static DbParameter EmpParam(DbCommand cmd, string name, long value)
    {
        DbParameter p = cmd.CreateParameter();
        p.ParameterName = name;
        p.Value = value;
        return p;
    }

    /// <summary>
    /// One <c>EMPLOYEE + SECTION + CODE</c> group's totals - the same
    /// shape the detail/summary reports both consume.
    /// </summary>
    public sealed record YtdRow(
        long EmployeeId,
        string? EmployeeNumber,
        string? LastName,
        string? FirstName,
        string Section,
        int Code,
        string? Description,
        decimal Total);
}
