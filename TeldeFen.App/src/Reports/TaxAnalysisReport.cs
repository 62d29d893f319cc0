/*
 * Builds the Tax Analysis report for one tax year and an optional employee selection. MonthRows
 * reads one tax_run row per employee per pay date inside the year, taking the latest run for that
 * date, and turns each pay date into a year*100+month key. Build then groups these rows in memory
 * by employee and by month. It emits monthly rows, a total per employee, month totals across all
 * employees and a grand total. Sums are kept unrounded and are rounded only when written to a row.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using TeldeFen.Engine;
using TeldeFen.Store;

namespace TeldeFen.App.Reports;

/// <summary>
/// The Tax Analysis report (<c>rptTaxAnalysis</c>): tax by employee, month by
/// month, over the last tax run of each pay date that falls in the tax year:
/// taxable pay (taxable income plus lump sum), total tax (ordinary plus lump
/// sum), tax paid (ordinary plus lump sum) — with a total per employee, a
/// total per month and a grand total.
/// </summary>
[ShellReport("Reports > Tax > Tax Analysis", "rptTaxAnalysis")]
public sealed class TaxAnalysisReport : ReportDocument
{
    /// <summary>
    /// Five columns, matching the order of the five values in every row list that Build adds.
    /// </summary>
    internal static readonly ReportColumn[] LayoutColumns =
    [
        new("Employee", ReportColumnKind.Text, false),
        new("Month", ReportColumnKind.Text, false),
        new("Taxable", ReportColumnKind.Money, false),
        new("Tax", ReportColumnKind.Money, false),
        new("PAYE", ReportColumnKind.Money, false),
    ];

    public override string Title => "Tax Analysis";

    public override ReportSelections Needs =>
        ReportSelections.TaxYear | ReportSelections.Employees;

    public override ReportResult Build(ReportContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        // A missing tax year is an error rather than a default, since the date range and the
        // period label both depend on it.
        if (ctx.TaxYear is not int taxYear)
        {
            throw new InvalidOperationException(
                "rptTaxAnalysis needs a tax year selection (frmReports' tax year).");
        }

        var months = MonthRows(ctx.Store, taxYear, ctx.EmployeeIds);
        var rows = new List<IReadOnlyList<object?>>();
        decimal grandTaxable = 0m, grandTax = 0m, grandPaye = 0m;
        // GroupBy keeps the order in which each key first appears, so employees come out in the
        // SQL's last name, first name order. The name is taken from the group's first row.
        foreach (var employee in months.GroupBy(r => r.EmployeeId))
        {
            var name = employee.First().LastName + ", " + employee.First().FirstName;
            decimal empTaxable = 0m, empTax = 0m, empPaye = 0m;
            // Ordering by key gives calendar order because year*100+month sorts numerically. For
            // example, Mar 2025 is 202503, which comes before Feb 2026 at 202602.
            foreach (var month in
                employee.GroupBy(r => r.MonthKey).OrderBy(g => g.Key))
            {
                decimal taxable = month.Sum(r => r.Taxable);
                decimal tax = month.Sum(r => r.Tax);
                decimal paye = month.Sum(r => r.Paye);
                // Employee totals add the unrounded monthly sums. As a result, a total can differ
                // by a cent from the sum of the rounded monthly figures shown.
                empTaxable += taxable;
                empTax += tax;
                empPaye += paye;
                rows.Add([name, MonthLabel(month.Key), Money.Round2(taxable),
                    Money.Round2(tax), Money.Round2(paye)]);
            }

            // a per-employee total over the months.
            rows.Add([name, "Total", Money.Round2(empTaxable), Money.Round2(empTax),
                Money.Round2(empPaye)]);
            grandTaxable += empTaxable;
            grandTax += empTax;
            grandPaye += empPaye;
        }

        // Month totals span every employee in the result and are listed once, after all employee
        // blocks.
        foreach (var month in months.GroupBy(r => r.MonthKey).OrderBy(g => g.Key))
        {
            rows.Add([
                "Month total", MonthLabel(month.Key),
                Money.Round2(month.Sum(r => r.Taxable)),
                Money.Round2(month.Sum(r => r.Tax)),
                Money.Round2(month.Sum(r => r.Paye)),
            ]);
        }

        // The Month cell is null because the grand total covers the whole year.
        rows.Add(["Grand total", null, Money.Round2(grandTaxable),
            Money.Round2(grandTax), Money.Round2(grandPaye)]);
        return new ReportResult
        {
            Title = Title,
            CompanyName = Emp501Report.CompanyName(ctx.Store),
            Period = new TaxYear(taxYear).ToString(),
            GeneratedOn = ctx.GeneratedOn,
            Landscape = false,
            Columns = LayoutColumns,
            Rows = rows,
        };
    }

    /// <summary>
    /// One row per employee per pay date — the run with the highest run
    /// ordinal (then the latest row) whose pay date falls inside the tax year.
    /// Employees with no run in the year simply are absent.
    /// </summary>
    private static List<MonthRow> MonthRows(
        CompanyStore store, int taxYear, IReadOnlyList<long> employeeIds)
    {
        var (from, to) = Emp501Report.YearRange(taxYear);
        using var cmd = store.Connection.CreateCommand();
        // The correlated subquery keeps one row per employee and pay date: the highest
        // run_ordinal, with NULL ranked as -1 below any numbered run, and ties broken by the
        // largest rowid. For example, runs with ordinals NULL, 1 and 2 yield the ordinal 2 row.
        // COALESCE stops a NULL lump sum from turning the whole addition into NULL.
        cmd.CommandText =
            @"SELECT t.employee_id, emp.last_name, emp.first_name, t.pay_date,
       COALESCE(t.taxable_income, 0) + COALESCE(t.lump_sum_amount, 0),
       COALESCE(t.tax_liability, 0) + COALESCE(t.lump_sum_liability, 0),
       COALESCE(t.tax_paid, 0) + COALESCE(t.lump_sum_tax_paid, 0)
  FROM tax_run t
  JOIN employee emp ON emp.id = t.employee_id
 WHERE t.pay_date >= $from AND t.pay_date <= $to
   AND t.rowid = (SELECT l.rowid FROM tax_run l
                   WHERE l.employee_id = t.employee_id AND l.pay_date = t.pay_date
                   ORDER BY COALESCE(l.run_ordinal, -1) DESC, l.rowid DESC LIMIT 1)" +
            (employeeIds is { Count: > 0 }
                ? " AND t.employee_id IN (" +
                  string.Join(",", employeeIds.Select((_, i) => $"$e{i}")) + ")"
                : "") +
            " ORDER BY emp.last_name, emp.first_name, emp.employee_number, t.pay_date";
        Emp501Report.Param(cmd, "$from", from);
        Emp501Report.Param(cmd, "$to", to);
        if (employeeIds is { Count: > 0 })
        {
            // Binds exactly the placeholders generated above, in the same index order.
            for (var i = 0; i < employeeIds.Count; i++)
            {
                LongParam(cmd, $"$e{i}", employeeIds[i]);
            }
        }

        var rows = new List<MonthRow>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // The pay date is read as text and parsed with invariant culture. For example,
            // 2025-03-31 gives the key 2025*100+3 = 202503.
            var payDate = DateOnly.Parse(
                reader.GetValue(3).ToString()!, CultureInfo.InvariantCulture);
            rows.Add(new MonthRow(
                Convert.ToInt64(reader.GetValue(0), CultureInfo.InvariantCulture),
                Text(reader, 1)!, Text(reader, 2)!,
                payDate.Year * 100 + payDate.Month,
                Decimal(reader, 4), Decimal(reader, 5), Decimal(reader, 6)));
        }

        return rows;
    }

    /// <summary>
    /// Reverses the month key: 202503 splits into 2025 and 3 and formats as "Mar 2025".
    /// </summary>
    private static string MonthLabel(int monthKey) =>
        new DateOnly(monthKey / 100, monthKey % 100, 1)
            .ToString("MMM yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// A NULL column reads as zero, so an absent figure adds nothing to the sums.
    /// </summary>
    private static decimal Decimal(System.Data.Common.DbDataReader reader, int index) =>
        reader.IsDBNull(index)
            ? 0m
            : Convert.ToDecimal(reader.GetValue(index), CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns null for NULL. The name columns are read with the null-forgiving operator on the
    /// assumption that the employee row has them.
    /// </summary>
    private static string? Text(System.Data.Common.DbDataReader reader, int index) =>
        reader.IsDBNull(index) ? null : reader.GetValue(index)?.ToString();

    private static void LongParam(
        System.Data.Common.DbCommand cmd, string name, long value)
    {
        // Builds the parameter through the provider-neutral DbCommand API, so it works with any
        // DbCommand.
        var parameter = cmd.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value;
        cmd.Parameters.Add(parameter);
    }

    /// <summary>
    /// One employee's figures for a pay date (the last run's view: ordinary
    /// pay plus lump sum for income and tax).
    /// </summary>
    internal sealed record MonthRow(
        long EmployeeId,
        string LastName,
        string FirstName,
        int MonthKey,
        decimal Taxable,
        decimal Tax,
        decimal Paye);
}
