using System.Globalization;
using System.Linq;
using TeldeFen.Core.Statutory.BargainingCouncils;

namespace TeldeFen.App.Reports;

/// <summary>'Furniture Bargaining Council Deductions Report' — per-employee FBC deduction column breakdown
/// over the selected pay-date range.</summary>
/// <remarks>
/// Employee identity columns (last name, first name, employee number, ID number), then one money column per
/// deduction type, then a 'Total' column. A closing 'Total' row carries the grand total. Throws
/// <see cref="InvalidOperationException"/> if either end of the date range is missing.
/// </remarks>
[ShellReport("Reports > Bargaining Councils > FBC Deductions", "rptFBCDeductionsReport")]
public sealed class FbcDeductionsReport : ReportDocument
{
    /// <summary>The Total column's header caption.</summary>
    public const string TotalCaption = "Total";

    /// <inheritdoc/>
    public override string Title => "FBC Deductions Report";

    /// <inheritdoc/>
    public override ReportSelections Needs => ReportSelections.DateRange;

    /// <inheritdoc/>
    public override ReportResult Build(ReportContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);

        // Both ends must be present; the range is passed on as given, with no check that from is
        // on or before to.
        if (ctx.FromDate is not { } from || ctx.ToDate is not { } to)
        {
            throw new InvalidOperationException(
                "rptFBCDeductionsReport needs a from/to date range (frmReports' cmbFromDate/cmbToDate).");
        }

        var figs = FbcDeductions.For(ctx.Store, from, to);

        var columns = new List<ReportColumn>
        {
            new("Last name", ReportColumnKind.Text, false),
            new("First name", ReportColumnKind.Text, false),
            new("Employee number", ReportColumnKind.Text, false),
            new("ID number", ReportColumnKind.Text, false),
        };
        // One money column per deduction type, in the order figs supplies, so cell positions 4
        // onward follow DeductionTypes exactly.
        foreach (var type in figs.DeductionTypes)
        {
            columns.Add(new ReportColumn(type, ReportColumnKind.Money, false));
        }
        columns.Add(new ReportColumn(TotalCaption, ReportColumnKind.Money, false));

        var rows = new List<IReadOnlyList<object?>>();
        foreach (var row in figs.Employees)
        {
            var cells = new object?[columns.Count];
            cells[0] = row.LastName;
            cells[1] = row.FirstName;
            cells[2] = row.EmployeeNumber;
            cells[3] = row.IdentityNumber;
            for (int i = 0; i < figs.DeductionTypes.Count; i++)
            {
                // Each employee's PerType is indexed by every deduction type, so it must hold a
                // key for each one or the lookup throws.
                cells[4 + i] = row.PerType[figs.DeductionTypes[i]];
            }
            // The Total column is always the final cell, whatever the number of deduction types.
            cells[^1] = row.Total;
            rows.Add(cells);
        }

        // The footer leaves the identity and per-type cells null, carrying only the caption and
        // the grand total.
        var footer = new object?[columns.Count];
        footer[0] = TotalCaption;
        footer[^1] = figs.GrandTotal;
        rows.Add(footer);

        return new ReportResult
        {
            Title = Title,
            CompanyName = Emp501Report.CompanyName(ctx.Store),
            Period = from.ToString("d MMM yyyy", CultureInfo.InvariantCulture)
                + " to " + to.ToString("d MMM yyyy", CultureInfo.InvariantCulture),
            GeneratedOn = ctx.GeneratedOn,
            Landscape = true,
            HeaderLines = figs.DeductionTypes.Count > 0
                ? new[] { "Deductions: " + string.Join(", ", figs.DeductionTypes) }
                : null,
            Columns = columns,
            Rows = rows,
        };
    }
}
