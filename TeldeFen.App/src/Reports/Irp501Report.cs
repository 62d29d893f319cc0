using System.Globalization;
using System.Linq;
using TeldeFen.Engine;

namespace TeldeFen.App.Reports;

/// <summary>'IRP501 Month Totals' — the tax-year sum of posted PAYE deduction (IRP5 code 4102) by pay-date
/// calendar month, 12 rows in tax-year order plus a closing 'Total' row.</summary>
/// <remarks>
/// Throws <see cref="InvalidOperationException"/> if no tax year is selected.
/// </remarks>
[ShellReport("Reports > SARS > IRP501", "rptIRP501")]
public sealed class Irp501Report : ReportDocument
{
    /// <inheritdoc/>
    public override string Title => "IRP501 Month Totals";

    /// <inheritdoc/>
    public override ReportSelections Needs => ReportSelections.TaxYear;

    /// <inheritdoc/>
    public override ReportResult Build(ReportContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        if (ctx.TaxYear is null)
        {
            throw new InvalidOperationException(
                "rptIRP501 needs a tax year selection (frmReports' tax year).");
        }

        var year = ctx.TaxYear.Value;
        var (from, to) = Emp501Report.YearRange(year);

        // PAYE (IRP5 code 4102) totals per calendar month of the pay date, rounded to cents.
        var posted = new decimal[13]; // 1-indexed by calendar month
        using (var cmd = ctx.Store.Connection.CreateCommand())
        {
            // The month is taken from pay_date via strftime, which needs dates stored in a form
            // SQLite can parse; a NULL total counts as zero inside the sum.
            cmd.CommandText =
                "SELECT CAST(strftime('%m', pay_date) AS INTEGER), SUM(COALESCE(total, 0))\n" +
                "FROM payroll_detail_deduction\n" +
                "WHERE irp5_code = 4102 AND pay_date >= $from AND pay_date <= $to\n" +
                "GROUP BY 1;";
            Emp501Report.Param(cmd, "$from", from);
            Emp501Report.Param(cmd, "$to", to);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                int m = Convert.ToInt32(r.GetValue(0), CultureInfo.InvariantCulture);
                // Each month is rounded to cents before summing, so the Total equals the sum of
                // the displayed month figures. For example, 100.005 and 200.004 show as 100.01 and
                // 200.00, giving a Total of 300.01.
                posted[m] = Money.Round2(Convert.ToDecimal(r.GetValue(1), CultureInfo.InvariantCulture));
            }
        }

        // The 12 months in tax-year order, then the closing Total row that sums them.
        var rows = new List<IReadOnlyList<object?>>();
        decimal total = 0m;
        // TaxYearMonthOrder sets the row order, with months taken in tax-year order rather than
        // January first.
        foreach (var month in Emp501Report.TaxYearMonthOrder)
        {
            rows.Add(new object?[] { Emp501Report.MonthName(month, "MMMM"), posted[month] });
            total += posted[month];
        }
        rows.Add(new object?[] { "Total", total });

        return new ReportResult
        {
            Title = Title,
            CompanyName = Emp501Report.CompanyName(ctx.Store),
            Period = new TaxYear(year).ToString(),
            GeneratedOn = ctx.GeneratedOn,
            Landscape = false,
            Columns = new[]
            {
                new ReportColumn("Month", ReportColumnKind.Text, false),
                new ReportColumn("Total", ReportColumnKind.Money, false),
            },
            Rows = rows,
        };
    }
}
