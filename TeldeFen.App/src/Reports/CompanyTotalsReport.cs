/*
 * Builds a company-level year-to-date totals report from the rows YtdTotalsQuery returns for the
 * selected tax year and employees. Rows are grouped by code in ascending order, and each group is
 * summed into one line. The per-code totals then build up a grand total row at the end. The result
 * has four columns in portrait layout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeldeFen.Engine;

namespace TeldeFen.App.Reports;

/// <summary>
/// rptCompanyTotals (YTD company totals: code, description, type, total),
/// one line per code in ascending code order, each total rounded to cents at
/// code level, followed by a grand total.
/// </summary>
[ShellReport("Reports > SARS > Company Totals", "rptCompanyTotals")]
public sealed class CompanyTotalsReport : ReportDocument
{
    public override string Title => "YTD Company Tax Certificate Totals";

    public override ReportSelections Needs =>
        ReportSelections.TaxYear | ReportSelections.Employees;

    public override ReportResult Build(ReportContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        // Throws when no tax year is selected, because both the query and the period label need
        // one.
        int taxYear = ctx.TaxYear
            ?? throw new InvalidOperationException(
                "rptCompanyTotals needs a tax year selection (frmReports' tax year).");
        IReadOnlyList<YtdTotalsQuery.YtdRow> engine =
            YtdTotalsQuery.Rows(ctx.Store, taxYear, ctx.EmployeeIds);

        var rows = new List<IReadOnlyList<object?>>();
        decimal grandTotal = 0m;
        // Description and type come from the first row of each group; the group's other rows only
        // add to its total.
        foreach (IGrouping<int, YtdTotalsQuery.YtdRow> group in engine.GroupBy(r => r.Code).OrderBy(g => g.Key))
        {
            YtdTotalsQuery.YtdRow first = group.First();
            // The grand total adds these already-rounded code totals, so it matches the sum of the
            // printed lines.
            decimal total = Money.Round2(group.Sum(r => r.Total));
            grandTotal += total;
            rows.Add(new object?[]
            {
                group.Key.ToString(CultureInfo.InvariantCulture),
                first.Description ?? YtdTotalsReportCommons.DefaultDescription(first.Section),
                first.Section, total,
            });
        }
        // Description and type stay null on the grand total row.
        rows.Add(new object?[] { "Grand total", null, null, Money.Round2(grandTotal) });

        return new ReportResult
        {
            Title = Title,
            CompanyName = Emp501Report.CompanyName(ctx.Store),
            Period = new TaxYear(taxYear).ToString(),
            GeneratedOn = ctx.GeneratedOn,
            Landscape = false,
            Columns = new ReportColumn[]
            {
                new("Code", ReportColumnKind.Text), new("Description", ReportColumnKind.Text),
                new("Type", ReportColumnKind.Text), new("Total", ReportColumnKind.Money),
            },
            Rows = rows,
        };
    }
}
