using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite;
using TeldeFen.Store;

namespace TeldeFen.App.Reports;

/// <summary>
/// Detail report for <c>rptYTDTaxCertificateTotals</c>: the per-employee
/// IRP5 EARNINGS / DEDUCTIONS / TAX lines for the selected tax year.
/// Employee-selectable. Output: Employee | Code | Description | Type |
/// Amount, grouped per employee with a per-employee total and a grand
/// total.
/// <para>
/// The description is the row's own description, or the section default
/// when it is missing; each employee group starts with a header row
/// <c>"Employee {number} - {surname}, {firstname}"</c>.
/// </para>
/// </summary>
[ShellReport("Reports > SARS > YTD Totals - Detail", "rptYTDTaxCertificateTotals")]
public sealed class YtdTotalsDetailReport : ReportDocument
{
    /// <inheritdoc/>
    public override string Title => "YTD Tax Certificate Totals";

    /// <inheritdoc/>
    public override ReportSelections Needs =>
        ReportSelections.TaxYear | ReportSelections.Employees;

    /// <inheritdoc/>
    public override ReportResult Build(ReportContext ctx)
    {
        // A null context is rejected before the tax year is checked, so the message below only
        // ever concerns a missing selection.
        ArgumentNullException.ThrowIfNull(ctx);
        if (ctx.TaxYear is not { } ty)
        {
            throw new InvalidOperationException(
                "rptYTDTaxCertificateTotals needs a tax year selection (frmReports' tax year).");
        }

        // Rows arrive ordered by surname, first name and number, then section and code, so each
        // employee's rows sit together in display order.
        IReadOnlyList<YtdTotalsQuery.YtdRow> source =
            YtdTotalsQuery.Rows(ctx.Store, ty, ctx.EmployeeIds);
        var rows = new List<IReadOnlyList<object?>>();
        decimal grandTotal = 0m;
        // GroupBy keeps first-appearance order, so the employee groups follow the query's surname
        // ordering.
        foreach (System.Linq.IGrouping<long, YtdTotalsQuery.YtdRow> byEmployee
            in System.Linq.Enumerable.GroupBy(source, r => r.EmployeeId))
        {
            // Name parts are the same on every row of a group, so the first row supplies the
            // header text.
            YtdTotalsQuery.YtdRow first = System.Linq.Enumerable.First(byEmployee);
            rows.Add(new object?[] { $"Employee {first.EmployeeNumber} - {first.LastName}, {first.FirstName}", null, null, null, null });
            decimal employeeTotal = 0m;
            foreach (YtdTotalsQuery.YtdRow detail in byEmployee)
            {
                // The employee total adds the unrounded amounts and is rounded only once at the
                // end, so it can differ by a cent from the sum of the printed lines.
                employeeTotal += detail.Total;
                rows.Add(new object?[]
                {
                    string.Empty,
                    detail.Code.ToString(CultureInfo.InvariantCulture),
                    detail.Description ?? YtdTotalsReportCommons.DefaultDescription(detail.Section),
                    detail.Section,
                    TeldeFen.Engine.Money.Round2(detail.Total),
                });
            }

            // This total mixes earnings, deductions and tax lines in one figure without changing
            // any sign.
            rows.Add(new object?[] { "Total", null, null, null, TeldeFen.Engine.Money.Round2(employeeTotal) });
            grandTotal += employeeTotal;
        }

        // An empty query still yields this grand-total row of 0.00, so the report is never without
        // rows.
        rows.Add(new object?[] { "Grand total", null, null, null, TeldeFen.Engine.Money.Round2(grandTotal) });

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
                new ReportColumn("Code", ReportColumnKind.Text),
                new ReportColumn("Description", ReportColumnKind.Text),
                new ReportColumn("Type", ReportColumnKind.Text),
                new ReportColumn("Amount", ReportColumnKind.Money),
            },
            Rows = rows,
        };
    }
}
