using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using TeldeFen.Store;

namespace TeldeFen.App.Reports;

/// <summary>
/// Summary report for <c>rptYTDTaxCertificateTotals_SUMMARY</c>: one
/// row per employee, one column per fixed IRP5 code - gross (3699),
/// PAYE (4102), UIF (4141), SDL (4142), Medical (4005), RA (4004) -
/// summed across all three <c>payroll_detail_*</c> tables regardless of
/// section, scoped to the tax year and the employee selection. Output:
/// Employee + [each code]; a grand-total line at the bottom.
/// </summary>
[ShellReport("Reports > SARS > YTD Totals - Summary", "rptYTDTaxCertificateTotals_SUMMARY")]
public sealed class YtdTotalsSummaryReport : ReportDocument
{
    /// <summary>
    /// The fixed summary columns, left-to-right - the gross
    /// 3699 first, then PAYE 4102, UIF 4141, SDL 4142, Medical 4005,
    /// RA 4004.
    /// </summary>
    public static readonly int[] SummaryCodes = { 3699, 4102, 4141, 4142, 4005, 4004 };

    /// <inheritdoc/>
    public override string Title => "YTD Tax Certificate Totals Summary";

    /// <inheritdoc/>
    public override ReportSelections Needs =>
        ReportSelections.TaxYear | ReportSelections.Employees;

    /// <inheritdoc/>
    public override ReportResult Build(ReportContext ctx)
    {
        // The tax year is required; without it no row query can be built.
        ArgumentNullException.ThrowIfNull(ctx);
        if (ctx.TaxYear is not { } ty)
        {
            throw new InvalidOperationException(
                "rptYTDTaxCertificateTotals_SUMMARY needs a tax year selection (frmReports' tax year).");
        }

        IReadOnlyList<YtdTotalsQuery.YtdRow> source =
            YtdTotalsQuery.Rows(ctx.Store, ty, ctx.EmployeeIds);
        var rows = new List<IReadOnlyList<object?>>();
        // Column totals add the already-rounded per-employee values, so the grand total always
        // matches the printed column.
        decimal[] colTotals = new decimal[SummaryCodes.Length];
        foreach (System.Linq.IGrouping<long, YtdTotalsQuery.YtdRow> byEmployee
            in System.Linq.Enumerable.GroupBy(source, r => r.EmployeeId))
        {
            YtdTotalsQuery.YtdRow first = System.Linq.Enumerable.First(byEmployee);
            var colValues = new decimal[SummaryCodes.Length];
            // The sum matches on code alone, so the same code appearing in more than one section
            // is added together.
            for (int i = 0; i < SummaryCodes.Length; i++)
            {
                // An employee with no row for a code gets 0 in that column.
                decimal sum = System.Linq.Enumerable.Where(byEmployee, r => r.Code == SummaryCodes[i])
                    .Sum(r => r.Total);
                colValues[i] = TeldeFen.Engine.Money.Round2(sum);
                colTotals[i] += colValues[i];
            }

            // The hard-coded indexes assume six summary codes; changing SummaryCodes also needs
            // this row, the total row and the columns changed.
            rows.Add(new object?[]
            {
                $"{first.LastName}, {first.FirstName}", colValues[0], colValues[1], colValues[2],
                colValues[3], colValues[4], colValues[5],
            });
        }

        // With no source rows this is the only row, with every column 0.
        rows.Add(new object?[]
        {
            "Grand total", colTotals[0], colTotals[1], colTotals[2], colTotals[3], colTotals[4], colTotals[5],
        });

        return new ReportResult
        {
            Title = Title,
            CompanyName = TeldeFen.App.Reports.Emp501Report.CompanyName(ctx.Store),
            Period = new TeldeFen.Engine.TaxYear(ty).ToString(),
            GeneratedOn = ctx.GeneratedOn,
            Landscape = true,
            Columns = new[]
            {
                new ReportColumn("Employee", ReportColumnKind.Text),
                new ReportColumn("Gross (3699)", ReportColumnKind.Money),
                new ReportColumn("PAYE (4102)", ReportColumnKind.Money),
                new ReportColumn("UIF (4141)", ReportColumnKind.Money),
                new ReportColumn("SDL (4142)", ReportColumnKind.Money),
                new ReportColumn("Medical (4005)", ReportColumnKind.Money),
                new ReportColumn("RA (4004)", ReportColumnKind.Money),
            },
            Rows = rows,
        };
    }
}
