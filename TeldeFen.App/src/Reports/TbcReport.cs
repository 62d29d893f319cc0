/*
 * Lays out the Textile Bargaining Council figures for a date range as a six-row report.
 * TbcReturn.For computes every figure; Build only checks that both dates are set. It puts the
 * amounts in the Amount column and the employee count, as text, in the Employees column.
 */
using System.Collections.Generic;
using System.Globalization;
using TeldeFen.Core.Statutory.BargainingCouncils;

namespace TeldeFen.App.Reports;

/// <summary>
/// <c>rptTBC</c> (frmReports, frmUtilities): the Textile Bargaining Council totals for the
/// selected date range - council levy, agency fee, agency fee for employers, HIV/AIDS
/// programme, employee count. The figures come from <see cref="TbcReturn" />.
/// </summary>
[ShellReport("Reports > Bargaining Councils > Textile Bargaining Council", "rptTBC")]
public sealed class TbcReport : ReportDocument
{
    public override string Title => "Textile Bargaining Council";

    public override ReportSelections Needs => ReportSelections.DateRange;

    public override ReportResult Build(ReportContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        // Both ends of the range are required, and a missing one throws before any figures are
        // read.
        var from = ctx.FromDate ?? throw new InvalidOperationException(
            "rptTBC needs a from/to date range (frmReports' cmbFromDate/cmbToDate).");
        var to = ctx.ToDate ?? throw new InvalidOperationException(
            "rptTBC needs a from/to date range (frmReports' cmbFromDate/cmbToDate).");
        var figures = TbcReturn.For(ctx.Store, from, to);

        // Each row has three cells matching the three columns: label, employee count and amount. A
        // row leaves null whichever of the last two it does not use.
        var rows = new List<IReadOnlyList<object?>>
        {
            new object?[] { "Council Levy", null, figures.CouncilLevy },
            new object?[] { "Agency Fee", null, figures.AgencyFee },
            new object?[] { "Agency Fee Employer", null, figures.AgencyFeeEmployer },
            new object?[] { "HIV/AIDS Programme", null, figures.HivAids },
            new object?[] { "Employees", figures.EmployeeCount.ToString(CultureInfo.InvariantCulture), null },
            new object?[] { "Grand Total", null, figures.GrandTotal },
        };
        // Period shows the range as two yyyy-MM-dd dates, formatted with the invariant culture and
        // joined by "to".
        return new ReportResult
        {
            Title = Title,
            CompanyName = Emp501Report.CompanyName(ctx.Store),
            Period = $"{from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)} to "
                + $"{to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}",
            GeneratedOn = ctx.GeneratedOn,
            Landscape = false,
            Columns =
            [
                new ReportColumn("Figure", ReportColumnKind.Text),
                new ReportColumn("Employees", ReportColumnKind.Text, RightAlign: true),
                new ReportColumn("Amount", ReportColumnKind.Money),
            ],
            Rows = rows,
        };
    }
}
