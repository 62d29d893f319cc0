/*
 * Builds the Tax Calculation report for one pay date. Build resolves the date, loads that tax
 * year's tables and gets one TaxRow per employee from TaxRows. For each row it adds a money line,
 * then one line per trace entry, and ends with a grand total. TaxRows reads the latest stored tax
 * run per employee for that date, merged with any recomputed run, through the small reader helpers
 * below.
 */
using System.Globalization;
using TeldeFen.Engine;
using TeldeFen.Store;
using TeldeFen.TaxRules;

namespace TeldeFen.App.Reports;

/// <summary>
/// Tax calculation detail report for one pay date (<c>rptTaxCalc</c>): per employee taxable income,
/// annual equivalent, tax, age-band rebates, medical credit and PAYE, followed by the stored
/// calculation trace lines and a grand total.
/// </summary>
[ShellReport("Reports > Tax > Tax Calculation", "rptTaxCalc")]
public sealed class TaxCalculationReport : ReportDocument
{
    /// <summary>Display title.</summary>
    public override string Title => "Tax Calculation";

    /// <summary>Selections used: pay date and employees.</summary>
    public override ReportSelections Needs => ReportSelections.PayDates | ReportSelections.Employees;

    /// <summary>
    /// The column order must match the eight-cell arrays built in Build, including the trailing
    /// Trace column.
    /// </summary>
    internal static readonly ReportColumn[] LayoutColumns =
    {
        new("Employee", ReportColumnKind.Text),
        new("Taxable", ReportColumnKind.Money),
        new("Annual equivalent", ReportColumnKind.Money),
        new("Tax", ReportColumnKind.Money),
        new("Rebates", ReportColumnKind.Money),
        new("Medical credit", ReportColumnKind.Money),
        new("PAYE", ReportColumnKind.Money),
        new("Trace", ReportColumnKind.Text),
    };

    /// <inheritdoc />
    public override ReportResult Build(ReportContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        // Fallback order is the explicit pay date, then the last selected pay date, then the
        // to-date, then the from-date; with none of these the report cannot run.
        var payDate = ctx.PayDate
            ?? (ctx.SelectedPayDates is { Count: > 0 } p ? p[^1] : (DateOnly?)null)
            ?? ctx.ToDate ?? ctx.FromDate
            ?? throw new InvalidOperationException("rptTaxCalc needs a pay date (frmReports' lstSelectedDates / cmbFromDate).");

        // Rebate amounts depend on the tax year, so the tables come from the year that contains
        // the pay date.
        var year = TaxYear.ForDate(payDate);
        var tables = TaxTablesStore.Load(ctx.Store, year);
        var rows = TaxRows(ctx.Store, payDate, ctx.EmployeeIds);
        var output = new List<IReadOnlyList<object?>>();
        // Totals add the unrounded row values and are rounded only once at the end. For example,
        // two taxable amounts of 10.004 each show as 10.00 per row, but the total is 20.008, shown
        // as 20.01.
        decimal gTaxable = 0m, gAnnual = 0m, gTax = 0m, gRebates = 0m, gCredit = 0m, gPaye = 0m;
        foreach (var row in rows)
        {
            // Rebates are not stored; they are derived from the employee's age and the year's
            // tables. They are rounded before being added to the total, unlike the other amounts.
            var rebates = Money.Round2(PayeCalculator.RebatesForAge(row.Age, tables));
            gTaxable += row.Taxable;
            gAnnual += row.AnnualEquivalent;
            gTax += row.Tax;
            gRebates += rebates;
            gCredit += row.MedicalCredit;
            gPaye += row.Paye;
            output.Add(new object?[]
            {
                $"{row.LastName}, {row.FirstName}",
                Money.Round2(row.Taxable),
                Money.Round2(row.AnnualEquivalent),
                Money.Round2(row.Tax),
                rebates,
                Money.Round2(row.MedicalCredit),
                Money.Round2(row.Paye),
                null,
            });

            // Each trace line gets its own row with only the Trace cell filled, so it sits under
            // its employee's money line.
            foreach (var line in row.Trace)
            {
                output.Add(new object?[] { null, null, null, null, null, null, null, line });
            }
        }

        output.Add(new object?[] { "Grand total", Money.Round2(gTaxable), Money.Round2(gAnnual), Money.Round2(gTax), Money.Round2(gRebates), Money.Round2(gCredit), Money.Round2(gPaye), null });

        return new ReportResult
        {
            Title = Title,
            CompanyName = Emp501Report.CompanyName(ctx.Store),
            Period = payDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            GeneratedOn = ctx.GeneratedOn,
            Landscape = true,
            Columns = LayoutColumns,
            Rows = output,
        };
    }

    /// <summary>
    /// Returns rows ordered by last name, first name and employee number. A null or empty employee
    /// list means every employee with a run on that date.
    /// </summary>
    private static List<TaxRow> TaxRows(CompanyStore store, DateOnly payDate, IReadOnlyList<long>? employeeIds)
    {
        using var cmd = store.Connection.CreateCommand();
        // The subquery keeps one tax_run row per employee and date: the highest run_ordinal (null
        // counts as -1), with ties broken by the highest rowid. Amounts add their lump-sum parts,
        // and the medical credit prefers the payroll credit table over the recomputed run.
        cmd.CommandText = @"SELECT emp.employee_number, emp.last_name, emp.first_name,
       COALESCE(t.taxable_income, 0) + COALESCE(t.lump_sum_amount, 0),
       COALESCE(r.annual_equivalent, t.annual_equivalent, 0),
       COALESCE(t.tax_liability, 0) + COALESCE(t.lump_sum_liability, 0),
       COALESCE(t.tax_paid, 0) + COALESCE(t.lump_sum_tax_paid, 0),
       COALESCE((SELECT m.tax_credit_used FROM payroll_medical_tax_credit m
                  WHERE m.employee_id = t.employee_id AND m.pay_date = t.pay_date LIMIT 1),
                r.medical_credit_used, 0),
       t.employee_age, r.employee_age, r.trace
  FROM tax_run t
  JOIN employee emp ON emp.id = t.employee_id
  LEFT JOIN recomputed_tax_run r ON r.employee_id = t.employee_id AND r.pay_date = t.pay_date
 WHERE t.pay_date = $date
   AND t.rowid = (SELECT l.rowid FROM tax_run l
                   WHERE l.employee_id = t.employee_id AND l.pay_date = t.pay_date
                   ORDER BY COALESCE(l.run_ordinal, -1) DESC, l.rowid DESC LIMIT 1)"
            + (employeeIds is { Count: > 0 }
                ? " AND t.employee_id IN (" + string.Join(",", employeeIds.Select((_, i) => $"$e{i}")) + ")"
                : string.Empty) + " ORDER BY emp.last_name, emp.first_name, emp.employee_number";
        // One numbered parameter per employee id ($e0, $e1, …) is bound to match the names placed
        // in the IN list above.
        Emp501Report.Param(cmd, "$date", payDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        if (employeeIds is { Count: > 0 })
        {
            for (var i = 0; i < employeeIds.Count; i++)
            {
                LongParam(cmd, $"$e{i}", employeeIds[i]);
            }
        }

        var rows = new List<TaxRow>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // A stored trace is split on newlines into one entry per line; a null trace gives no
            // trace rows.
            var trace = reader.IsDBNull(10)
                ? Array.Empty<string>()
                : (reader.GetValue(10) as string ?? string.Empty).Split('\n');
            // Column 6 (tax paid) feeds Paye and column 7 feeds MedicalCredit, so the indexes are
            // deliberately not in column order. Age prefers the tax_run value, then the recomputed
            // one, and is 0 if neither is present.
            rows.Add(new TaxRow(
                Text(reader, 0)!, Text(reader, 1)!, Text(reader, 2)!,
                Dec(reader, 3), Dec(reader, 4), Dec(reader, 5), Dec(reader, 7), Dec(reader, 6),
                Age(reader, 8) ?? Age(reader, 9) ?? 0, trace));
        }

        return rows;
    }

    /// <summary>
    /// Reads the value as invariant text and parses it as an integer; null or unparseable values
    /// give null, so the caller can fall back.
    /// </summary>
    private static int? Age(System.Data.Common.DbDataReader reader, int index)
        => reader.IsDBNull(index)
        ? null
        : int.TryParse(Convert.ToString(reader.GetValue(index), CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out var age)
            ? age
            : null;

    /// <summary>
    /// A null database value reads as zero, so missing amounts add nothing to the totals.
    /// </summary>
    private static decimal Dec(System.Data.Common.DbDataReader reader, int index)
        => reader.IsDBNull(index) ? 0 : Convert.ToDecimal(reader.GetValue(index), CultureInfo.InvariantCulture);

    private static string? Text(System.Data.Common.DbDataReader reader, int index) => reader.IsDBNull(index) ? null : reader.GetValue(index)?.ToString();

    private static void LongParam(System.Data.Common.DbCommand cmd, string name, long value)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = name;
        p.Value = value;
        cmd.Parameters.Add(p);
    }

    /// <summary>
    /// Paye holds the tax actually paid for the run, while Tax holds the calculated liability.
    /// </summary>
    internal sealed record TaxRow(
        string EmployeeNumber, string LastName, string FirstName, decimal Taxable, decimal AnnualEquivalent,
        decimal Tax, decimal MedicalCredit, decimal Paye, int Age, IReadOnlyList<string> Trace);
}
