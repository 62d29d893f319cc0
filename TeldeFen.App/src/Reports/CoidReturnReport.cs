/*
 * Builds the COID return for a chosen tax year from the per-group monthly figures that CoidReturn
 * computes. Groups with nature of person "C" go into the director/member columns and all other
 * groups into the employee columns. The output is twelve month rows followed by four total rows in
 * a five-column grid.
 */
using TeldeFen.Core.Statutory;

namespace TeldeFen.App.Reports;

/// <summary>frmOIDReturn / rptOIDReturn — the compensation-for-occupational-injuries
/// and diseases (COID) schedule: by calendar month, the count of insured employees
/// and their total earnings, split employees vs directors/members
/// (<see cref="CoidReturn"/> does the maths).</summary>
[ShellReport("Reports > SARS > COID Return", "rptOIDReturn")]
public sealed class CoidReturnReport : ReportDocument
{
    public override string Title => "COID Return";
    public override ReportSelections Needs => ReportSelections.TaxYear;

    public override ReportResult Build(ReportContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        // A missing tax year is an error here rather than falling back to a default year.
        if (ctx.TaxYear is not { } ty)
            throw new InvalidOperationException("rptOIDReturn needs a tax year selection (frmReports' tax year).");

        var figures = CoidReturn.ForTaxYear(ctx.Store, ty);
        // Any value other than "C", including null, counts as an employee group, so each group
        // lands in exactly one of the two lists.
        var employees = figures.Groups.Where(g => g.NatureOfPerson != "C").ToList();
        var directors = figures.Groups.Where(g => g.NatureOfPerson == "C").ToList();

        var rows = new List<IReadOnlyList<object?>>();
        // The index i selects the same month in MonthNames, MonthCounts and MonthTotals, so each
        // must hold at least twelve entries.
        for (var i = 0; i < 12; i++)
            rows.Add(new object?[]
            {
                CoidReturn.MonthNames[i],
                employees.Sum(g => g.MonthCounts[i]),
                Engine.Money.Round2(employees.Sum(g => g.MonthTotals[i])),
                directors.Sum(g => g.MonthCounts[i]),
                Engine.Money.Round2(directors.Sum(g => g.MonthTotals[i])),
            });
        // Totals come straight from figures, not from the rounded month cells, so they can differ
        // from the column sums by rounding. Count cells stay null on total rows.
        rows.Add(new object?[] { "Total", null, figures.EmployeesTotal, null, figures.DirectorsTotal });
        rows.Add(new object?[] { "Total employees earnings", null, figures.EmployeesTotal, null, null });
        rows.Add(new object?[] { "Total directors/members earnings", null, null, null, figures.DirectorsTotal });
        rows.Add(new object?[] { "Grand total", null, null, null, figures.GrandTotal });

        // Head counts use Text columns that are right-aligned, so they are not formatted as money.
        return new ReportResult
        {
            Title = Title,
            CompanyName = Emp501Report.CompanyName(ctx.Store),
            Period = new Engine.TaxYear(ty).ToString(),
            GeneratedOn = ctx.GeneratedOn,
            Landscape = false,
            Columns = new[]
            {
                new ReportColumn("Month", ReportColumnKind.Text),
                new ReportColumn("Employees", ReportColumnKind.Text, RightAlign: true),
                new ReportColumn("Employee earnings", ReportColumnKind.Money),
                new ReportColumn("Directors", ReportColumnKind.Text, RightAlign: true),
                new ReportColumn("Director earnings", ReportColumnKind.Money),
            },
            Rows = rows,
        };
    }
}
