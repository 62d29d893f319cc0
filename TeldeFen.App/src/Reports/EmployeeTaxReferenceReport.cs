/*
 * Builds a five-column list of employee tax references. Build loads the employees through one
 * parameterised SQL query, covering either every employee or only the selected ids. It trims each
 * identity and tax number and flags the rows that HasTaxNumber rejects. It ends with a Total row
 * that counts the employees and the flagged rows. The column layout is one shared static array,
 * and the company name comes from Emp501Report.CompanyName.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using TeldeFen.Store;

namespace TeldeFen.App.Reports;

/// <summary>A list of every employee's tax reference — number, identity number and income tax number — flagging
/// any employee without a tax (income-tax) number.</summary>
[ShellReport("Reports > Tax > Employee Tax References", "rptEmpTaxRef")]
public sealed class EmployeeTaxReferenceReport : ReportDocument
{
    /// <summary>The text shown in the Flag column against an employee with no income-tax number.</summary>
    public const string MissingTaxNumberFlag = "NO TAX NUMBER";

    /// <summary>
    /// Each row built in Build must give its cells in this order. The Total row puts its two counts
    /// under Name and Flag.
    /// </summary>
    internal static readonly ReportColumn[] LayoutColumns =
    {
        new("Employee number", ReportColumnKind.Text, false),
        new("Name", ReportColumnKind.Text, false),
        new("ID number", ReportColumnKind.Text, false),
        new("Income tax number", ReportColumnKind.Text, false),
        new("Flag", ReportColumnKind.Text, false),
    };

    public override string Title => "Employee Tax References";
    public override ReportSelections Needs => ReportSelections.Employees;

    /// <inheritdoc/>
    public override ReportResult Build(ReportContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);

        var employees = Employees(ctx.Store, ctx.EmployeeIds);

        var rows = new List<IReadOnlyList<object?>>();
        int missingCount = 0;
        foreach (var emp in employees)
        {
            // The trimmed value is both shown and tested, so a tax number of only spaces becomes
            // empty and gets flagged.
            var taxNumber = Trim(emp.IncomeTaxNumber);
            // HasTaxNumber treats "0000" as missing and "0012" as present.
            bool missing = !HasTaxNumber(taxNumber);
            if (missing)
            {
                missingCount++;
            }

            rows.Add(new object?[]
            {
                emp.EmployeeNumber,
                emp.LastName + ", " + emp.FirstName,
                Trim(emp.IdentityNumber),
                taxNumber,
                missing ? MissingTaxNumberFlag : null,
            });
        }

        // employees.Count counts every listed row. For example, 12 employees with 3 flagged give
        // "12 employees" and "3 without an income tax number".
        rows.Add(new object?[]
        {
            "Total",
            employees.Count.ToString(CultureInfo.InvariantCulture) + " employees",
            null,
            null,
            missingCount.ToString(CultureInfo.InvariantCulture) + " without an income tax number",
        });

        return new ReportResult
        {
            Title = Title,
            CompanyName = Emp501Report.CompanyName(ctx.Store),
            GeneratedOn = ctx.GeneratedOn,
            Landscape = false,
            Columns = LayoutColumns,
            Rows = rows,
        };
    }

    /// <summary>"No income-tax number" means absent or consisting of nothing but zeros. Anything else — a real
    /// number, or one with leading zeros around real digits — counts as present.</summary>
    internal static bool HasTaxNumber(string? taxNumber) =>
        !string.IsNullOrEmpty(taxNumber) && taxNumber!.Any(c => c != '0');

    private sealed record EmployeeRow(
        string? EmployeeNumber,
        string? LastName,
        string? FirstName,
        string? IdentityNumber,
        string? IncomeTaxNumber);

    private static List<EmployeeRow> Employees(CompanyStore store, IReadOnlyList<long>? employeeIds)
    {
        using var cmd = store.Connection.CreateCommand();
        // With a non-empty id list, the query gets one placeholder per id: three ids give "id IN
        // ($e0,$e1,$e2)". A null or empty list drops the WHERE clause and selects every employee.
        cmd.CommandText =
            "SELECT employee_number, last_name, first_name, identity_number, income_tax_number FROM employee" +
            (employeeIds is { Count: > 0 } ? " WHERE id IN (" + string.Join(",", employeeIds.Select((_, i) => $"$e{i}")) + ")" : "") +
            " ORDER BY last_name, first_name, employee_number";
        if (employeeIds is { Count: > 0 })
        {
            // Each parameter name must match the placeholder built above at the same index.
            for (int i = 0; i < employeeIds.Count; i++) { var p = cmd.CreateParameter(); p.ParameterName = $"$e{i}"; p.Value = employeeIds[i]; cmd.Parameters.Add(p); }
        }
        var result = new List<EmployeeRow>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // The reader indices 0 to 4 follow the SELECT column order, which is also the record's
            // parameter order.
            result.Add(new EmployeeRow(Text(r, 0), Text(r, 1), Text(r, 2), Text(r, 3), Text(r, 4)));
        }
        return result;
    }

    private static string? Trim(string? value) => value?.Trim();

    /// <summary>
    /// A database null becomes null. Any other value is turned into its string form, so numeric
    /// columns come back as text.
    /// </summary>
    private static string? Text(System.Data.Common.DbDataReader reader, int index)
        => reader.IsDBNull(index) ? null : reader.GetValue(index)?.ToString();
}
