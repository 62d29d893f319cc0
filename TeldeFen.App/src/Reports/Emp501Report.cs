/*
 * Builds the EMP501 reconciliation for one tax year. It turns the year's start and end into
 * inclusive yyyy-MM-dd bounds, then sums PAYE and the taxable base per calendar month from each
 * employee's latest tax run of a pay date, and sums UIF per month from captured deduction lines.
 * It lays the twelve months out March to February, adds a total row, and then adds the comparison
 * of certificate PAYE against the declared PAYE. The monthly arrays are filled by the two queries
 * before the row loop reads them.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using TeldeFen.Engine;
using TeldeFen.Store;

namespace TeldeFen.App.Reports;

/// <summary>
/// The EMP501 annual-reconciliation workbook: monthly PAYE / SDL / UIF totals for the
/// year's pay runs in the March-to-February order, then the declaration-vs-certificates
/// check.
/// </summary>
[ShellReport("Reports > SARS > EMP501 Reconciliation", "rptERD")]
public sealed class Emp501Report : ReportDocument
{
    /// <summary>
    /// Calendar month numbers index the 13-slot monthly arrays, so slot 0 is never used. The list
    /// starts at March so the months of the tax year read in sequence.
    /// </summary>
    internal static readonly int[] TaxYearMonthOrder = [3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 1, 2];

    /// <inheritdoc />
    public override string Title => "EMP501 Reconciliation";

    /// <inheritdoc />
    public override ReportSelections Needs => ReportSelections.TaxYear;

    /// <inheritdoc />
    public override ReportResult Build(ReportContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        // Without a tax year the report throws before any query runs.
        var taxYear = ctx.TaxYear
            ?? throw new InvalidOperationException("rptERD needs a tax year selection " +
                "(frmReports' tax year).");
        // The bounds are yyyy-MM-dd text, compared inclusively against pay_date with >= and <=.
        var (from, to) = YearRange(taxYear);

        // the monthly sums: PAYE and SDL (1% of taxable income) from the tax runs, UIF from
        // the captured deduction amounts (employee element x2 = total UIF)
        var paye = new decimal[13];
        var sdl = new decimal[13];
        using (var cmd = ctx.Store.Connection.CreateCommand())
        {
            // strftime('%m') gives the month number 1 to 12 that indexes the arrays. Lump-sum
            // liability is added to PAYE, and lump-sum amounts are added to the taxable base. The
            // subquery keeps one run per employee and pay date: the highest run_ordinal, with NULL
            // counted as -1, and the highest rowid on a tie. For example, with runs of ordinal
            // NULL and 2, the ordinal-2 run is kept.
            cmd.CommandText = "SELECT CAST(strftime('%m', pay_date) AS INTEGER), " +
                "SUM(COALESCE(tax_liability, 0)) + SUM(COALESCE(lump_sum_liability, 0)), " +
                "SUM(COALESCE(taxable_income, 0)) + SUM(COALESCE(lump_sum_amount, 0)) " +
                "FROM tax_run t WHERE pay_date >= $from AND pay_date <= $to " +
                // each employee's latest run of a pay date, as TaxAnalysisReport reads it
                "AND t.rowid = (SELECT l.rowid FROM tax_run l " +
                "WHERE l.employee_id = t.employee_id AND l.pay_date = t.pay_date " +
                "ORDER BY COALESCE(l.run_ordinal, -1) DESC, l.rowid DESC LIMIT 1) GROUP BY 1;";
            Param(cmd, "$from", from);
            Param(cmd, "$to", to);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var month = Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture);
                // A month with no runs keeps its default of 0.
                paye[month] = Money.Round2(Convert.ToDecimal(reader.GetValue(1), CultureInfo.InvariantCulture));
                // SDL is 1% of the month's taxable base. For example, 150000.00 gives 1500.00.
                sdl[month] = Money.Round2(Convert.ToDecimal(reader.GetValue(2), CultureInfo.InvariantCulture) * 0.01m);
            }
        }

        var uif = new decimal[13];
        using (var cmd = ctx.Store.Connection.CreateCommand())
        {
            // A line counts only when its description, trimmed and upper-cased, is exactly UIF, so
            // " uif " matches but "UIF employer" does not. Unlike the tax query, this query
            // applies no latest-run filter.
            cmd.CommandText = "SELECT CAST(strftime('%m', pay_date) AS INTEGER), SUM(COALESCE(total, 0)) " +
                "FROM payroll_detail_deduction " +
                "WHERE upper(trim(description)) = 'UIF' AND pay_date >= $from AND pay_date <= $to GROUP BY 1;";
            Param(cmd, "$from", from);
            Param(cmd, "$to", to);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var month = Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture);
                // The employee amount is doubled to give the total of employee and employer UIF.
                // For example, 177.12 becomes 354.24.
                uif[month] = Money.Round2(Convert.ToDecimal(reader.GetValue(1), CultureInfo.InvariantCulture) * 2m);
            }
        }

        // the March-to-February order of the tax year
        var rows = new List<IReadOnlyList<object>>();
        // The totals add up the already rounded monthly figures, so the Total row equals the sum
        // of the months shown.
        decimal payeTotal = 0m, sdlTotal = 0m, uifTotal = 0m;
        foreach (var month in TaxYearMonthOrder)
        {
            var rowTotal = paye[month] + sdl[month] + uif[month];
            rows.Add(
            [
                MonthName(month, "MMM"), paye[month], sdl[month], uif[month], rowTotal,
            ]);
            payeTotal += paye[month];
            sdlTotal += sdl[month];
            uifTotal += uif[month];
        }

        rows.Add(["Total", payeTotal, sdlTotal, uifTotal, payeTotal + sdlTotal + uifTotal]);

        // the declaration-vs-certificates check: the certificates' PAYE deductions compared
        // against the year's declared PAYE ("certificates not compiled" when the year has none)
        rows.AddRange(ReconciliationRows(ctx.Store, taxYear, payeTotal));

        return new ReportResult
        {
            Title = Title,
            CompanyName = CompanyName(ctx.Store),
            Period = new TaxYear(taxYear).ToString(),
            GeneratedOn = ctx.GeneratedOn,
            Landscape = false,
            Columns =
            [
                new ReportColumn("Month", ReportColumnKind.Text),
                new ReportColumn("PAYE", ReportColumnKind.Money),
                new ReportColumn("SDL", ReportColumnKind.Money),
                new ReportColumn("UIF", ReportColumnKind.Money),
                new ReportColumn("Total", ReportColumnKind.Money),
            ],
            Rows = rows,
        };
    }

    private static IEnumerable<IReadOnlyList<object>> ReconciliationRows(
        CompanyStore store, int taxYear, decimal payeLiability)
    {
        // When the year has no certificates, a single notice row replaces the comparison.
        if (!HasCertificates(store, taxYear))
        {
            yield return ["certificates not compiled for this tax year", null, null, null, null];
            yield break;
        }

        decimal certificates;
        using (var cmd = store.Connection.CreateCommand())
        {
            // the PAYE (code 4102) deduction lines of the year's certificates
            cmd.CommandText = "SELECT COALESCE(SUM(l.total), 0) " +
                "FROM irp5_certificate c JOIN irp5_certificate_line l ON l.certificate_id = c.id " +
                "WHERE c.tax_year = $y AND l.irp5_code = 4102 AND l.section = 'tax';";
            IntParam(cmd, "$y", taxYear);
            // COALESCE turns an empty match into 0, so Convert.ToDecimal never receives DBNull.
            certificates = Money.Round2(Convert.ToDecimal(cmd.ExecuteScalar(), CultureInfo.InvariantCulture));
        }

        yield return ["Certificates issued (IRP5 4102)", null, null, null, certificates];
        yield return ["PAYE liability declared", null, null, null, payeLiability];
        // The difference is positive when the certificates exceed the declared PAYE. For example,
        // 10000.00 against 9800.00 gives 200.00.
        yield return ["Difference", null, null, null, Money.Round2(certificates - payeLiability)];
    }

    private static bool HasCertificates(CompanyStore store, int taxYear)
    {
        using var cmd = store.Connection.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM irp5_certificate WHERE tax_year = $y";
        IntParam(cmd, "$y", taxYear);
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
    }

    /// <summary>
    /// Formats the Start and End of TaxYear for the given year as the query bounds.
    /// </summary>
    internal static (string From, string To) YearRange(int endingYear)
    {
        var year = new TaxYear(endingYear);
        return (year.Start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            year.End.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The fixed year 2000 only makes a valid date; only the month part is formatted.
    /// </summary>
    internal static string MonthName(int month, string format)
        => new DateTime(2000, month, 1).ToString(format, CultureInfo.InvariantCulture);

    internal static void Param(System.Data.Common.DbCommand cmd, string name, string value)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = name;
        p.Value = value;
        cmd.Parameters.Add(p);
    }

    internal static void IntParam(System.Data.Common.DbCommand cmd, string name, int value)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = name;
        p.Value = value;
        cmd.Parameters.Add(p);
    }

    /// <summary>The company's name, or empty when not set.</summary>
    internal static string CompanyName(CompanyStore store)
    {
        using var cmd = store.Connection.CreateCommand();
        cmd.CommandText = "SELECT name FROM company WHERE id = 1";
        var value = cmd.ExecuteScalar();
        // A missing company row gives null, and a NULL name gives DBNull; both return an empty
        // string.
        return value is null or DBNull
            ? string.Empty
            : Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
    }
}
