/*
 * Turns one tax year of payroll detail into a breakdown per employee, by section and IRP5 code.
 * CodeRows runs one SQL query over the unioned earnings, deductions and tax detail tables. It sums
 * totals per employee, section, code and description, and returns the rows ordered by employee
 * name, then section. Build regroups those rows in memory by employee and by (section, code), and
 * joins the distinct descriptions into one line. It adds a total row after each employee and a
 * grand total at the end, and any line whose code is null carries NoCodeFlag.
 */
using System.Collections.Generic;
using System.Globalization;
using TeldeFen.Engine;
using TeldeFen.Store;

namespace TeldeFen.App.Reports;

/// <summary>
/// <c>rptTaxCertificateAnalysis</c> (frmReports, frmUtilities): a block per employee,
/// one line per section and IRP5 code in the tax year, with per-employee and grand totals.
/// Lines on the pay detail with no IRP5 code are flagged.
/// </summary>
[ShellReport("Reports > SARS > Tax Certificate Analysis", "rptTaxCertificateAnalysis")]
public sealed class TaxCertificateAnalysisReport : ReportDocument
{
    public override string Title => "Tax Certificate Analysis";

    public override ReportSelections Needs => ReportSelections.TaxYear | ReportSelections.Employees;

    /// <summary>
    /// Six columns; every row written in Build supplies exactly six cells in this order.
    /// </summary>
    internal static readonly ReportColumn[] LayoutColumns =
    [
        new("Employee", ReportColumnKind.Text),
        new("Type", ReportColumnKind.Text),
        new("Code", ReportColumnKind.Text),
        new("Setup types", ReportColumnKind.Text),
        new("Amount", ReportColumnKind.Money),
        new("Flag", ReportColumnKind.Text),
    ];

    /// <summary>An IRP5 type on the pay detail with no code behind it.</summary>
    public const string NoCodeFlag = "NO IRP5 CODE";

    public override ReportResult Build(ReportContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        // A missing tax year throws instead of producing a report.
        var taxYear = ctx.TaxYear ?? throw new InvalidOperationException(
            "rptTaxCertificateAnalysis needs a tax year selection (frmReports' tax year).");
        var rows = CodeRows(ctx.Store, taxYear, ctx.EmployeeIds);

        var data = new List<IReadOnlyList<object?>>();
        decimal grandTotal = 0m;
        // GroupBy keeps groups in the order each key first appears, so employees come out in the
        // query's last name, first name, employee number order.
        foreach (var person in rows.GroupBy(r => r.EmployeeId))
        {
            // The name fields are read from the first row, since all rows of one employee come
            // from the same employee join.
            var who = EmployeeLabel(person.First());
            decimal personTotal = 0m;
            // The query also groups by description, so several rows can share a (section, code)
            // key and they merge here. Example: EARNINGS code 3601 with Basic 1000 and Bonus 500
            // becomes one line of 1500, with setup types "Basic, Bonus".
            foreach (var line in person.GroupBy(r => (r.Section, r.Code)))
            {
                var total = line.Sum(r => r.Total);
                personTotal += total;
                // Null or empty descriptions are dropped from the setup types, and repeated ones
                // are shown once.
                data.Add([
                    who,
                    line.Key.Section,
                    line.Key.Code?.ToString(CultureInfo.InvariantCulture),
                    string.Join(", ", line.Select(r => r.Description).Where(d => !string.IsNullOrEmpty(d)).Distinct()),
                    Money.Round2(total),
                    line.Key.Code is null ? NoCodeFlag : null,
                ]);
            }
            // The employee total row puts "Total" in the Type column and leaves code and setup
            // types empty.
            data.Add([who, "Total", null, null, Money.Round2(personTotal), null]);
            grandTotal += personTotal;
        }
        // Totals are added up unrounded and rounded only when written, so each total row shows the
        // rounding of the exact sum, not the sum of the rounded lines.
        data.Add(["Grand total", null, null, null, Money.Round2(grandTotal), null]);

        return new ReportResult
        {
            Title = Title,
            CompanyName = Emp501Report.CompanyName(ctx.Store),
            Period = new TaxYear(taxYear).ToString(),
            GeneratedOn = ctx.GeneratedOn,
            Landscape = true,
            Columns = LayoutColumns,
            Rows = data,
        };
    }

    private static string EmployeeLabel(CodeRow row) => row.LastName + ", " + row.FirstName;

    /// <summary>
    /// Every (employee, section, code, description) total in the tax year across the
    /// earnings, deductions and tax pay detail.
    /// </summary>
    private static List<CodeRow> CodeRows(
        CompanyStore store, int taxYear, IReadOnlyList<long>? employeeIds)
    {
        // Both bounds are inclusive in the WHERE clause below.
        var (start, end) = Emp501Report.YearRange(taxYear);
        // A null or empty list means no employee filter, so every employee with detail in the year
        // is included.
        var filterEmployees = employeeIds is { Count: > 0 };
        using var cmd = store.Connection.CreateCommand();
        // Each id gets its own numbered placeholder ($e0, $e1 and so on), which the loop below
        // binds, so ids never go into the SQL text. In ORDER BY, (irp5_code IS NULL) sorts false
        // first, so uncoded lines come after coded ones within each section.
        cmd.CommandText =
            """
            SELECT emp.employee_number, emp.last_name, emp.first_name, d.employee_id, d.EDT, d.irp5_code, d.description, SUM(d.total)
            FROM (SELECT employee_id, pay_date, description, total, irp5_code, 'EARNINGS' AS EDT FROM payroll_detail_earning
                  UNION ALL SELECT employee_id, pay_date, description, total, irp5_code, 'DEDUCTIONS' FROM payroll_detail_deduction
                  UNION ALL SELECT employee_id, pay_date, description, total, irp5_code, 'TAX' FROM payroll_detail_tax) AS d
            JOIN employee emp ON emp.id = d.employee_id
            WHERE d.pay_date >= $from AND d.pay_date <= $to
            """ + (filterEmployees
                ? " AND d.employee_id IN (" + string.Join(",", employeeIds!.Select((_, i) => $"$e{i}")) + ")"
                : "") +
            """
             GROUP BY d.employee_id, d.EDT, d.irp5_code, d.description
             ORDER BY emp.last_name, emp.first_name, emp.employee_number,
                      CASE d.EDT WHEN 'EARNINGS' THEN 0 WHEN 'DEDUCTIONS' THEN 1 ELSE 2 END,
                      (d.irp5_code IS NULL), d.irp5_code, d.description
            """;
        Emp501Report.Param(cmd, "$from", start);
        Emp501Report.Param(cmd, "$to", end);
        if (filterEmployees)
        {
            for (var i = 0; i < employeeIds!.Count; i++)
            {
                // Parameter names match the placeholders made in the IN list for the same index.
                cmd.Parameters.AddWithValue($"$e{i}", employeeIds[i]);
            }
        }
        var result = new List<CodeRow>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Column indexes follow the SELECT list: 3 is employee_id, 0 to 2 are the number and
            // names, 4 is the section literal, 5 the code, 6 the description and 7 the summed
            // total.
            result.Add(new CodeRow(
                Convert.ToInt64(reader.GetValue(3), CultureInfo.InvariantCulture),
                Text(reader, 0),
                Text(reader, 1),
                Text(reader, 2),
                reader.GetString(4),
                reader.IsDBNull(5) ? null : Convert.ToInt32(reader.GetValue(5), CultureInfo.InvariantCulture),
                Text(reader, 6),
                Convert.ToDecimal(reader.GetValue(7), CultureInfo.InvariantCulture)));
        }

        return result;
    }

    /// <summary>
    /// Database nulls become null, and any other value is turned into text.
    /// </summary>
    private static string? Text(System.Data.Common.DbDataReader reader, int index) =>
        reader.IsDBNull(index) ? null : reader.GetValue(index)?.ToString();

    /// <summary>
    /// Section holds EARNINGS, DEDUCTIONS or TAX from the query's literal column, and a null Code
    /// marks detail lines with no IRP5 code.
    /// </summary>
    internal sealed record CodeRow(
        long EmployeeId, string? EmployeeNumber, string? LastName, string? FirstName,
        string Section, int? Code, string? Description, decimal Total);
}
