/*
 * Lays out the bargaining-council return as a wide landscape grid. Build requires a date range,
 * fetches FbcReturn figures and passes them to Compose. FbcProvidentReport also calls Compose,
 * with provident-fund figures and its own title. Compose fixes 26 leading columns and appends one
 * money column per extra deduction name. It then writes three rows per employee, followed by a
 * totals row and a grand-total row. Each row is a null-filled list with the full column count, so
 * cells are written by fixed index.
 */
using System.Globalization;
using System.Linq;
using TeldeFen.Core.Statutory;

namespace TeldeFen.App.Reports;

/// <summary>'Furniture Bargaining Council Report'.</summary>
/// <remarks>
/// <para>
/// Employee detail columns, five weekly hour columns, Sunday hours, hourly rate and the council levy and fund
/// columns, followed by any extra deduction columns. Each employee gets three rows (O/T, Ord, Max), followed
/// by a totals row and a grand-total row.
/// </para>
/// <para>
/// Throws <see cref="InvalidOperationException"/> if either end of the date range is missing.
/// </para>
/// </remarks>
[ShellReport("Reports > Bargaining Councils > Furniture Bargaining Council", "rptBC")]
public sealed class FbcReport : ReportDocument
{
    /// <summary>Caption of the totals row.</summary>
    public const string TotalsCaption = "Totals";

    /// <summary>Caption of the grand-total row.</summary>
    public const string TotalAmountCaption = "Total Amount";

    /// <inheritdoc/>
    public override string Title => "Furniture Bargaining Council Report";

    /// <inheritdoc/>
    public override ReportSelections Needs => ReportSelections.DateRange;

    /// <inheritdoc/>
    public override ReportResult Build(ReportContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);

        // The pattern pulls both dates out of their nullable form. If either is missing, the
        // method throws before the store is queried.
        if (ctx.FromDate is not { } from || ctx.ToDate is not { } to)
        {
            throw new InvalidOperationException(
                "rptBC needs a from/to date range (frmReports' cmbFromDate/cmbToDate).");
        }

        var figs = FbcReturn.For(ctx.Store, from, to);
        return Compose(ctx, figs, from, to, Title);
    }

    /// <summary>The shared composition — the provident-fund variant reuses it with its own figures and
    /// title.</summary>
    internal static ReportResult Compose(
        ReportContext ctx,
        FbcFigures figs,
        DateOnly from,
        DateOnly to,
        string title)
    {
        // Columns 0 to 25 are fixed, and every cell assignment below depends on this exact order.
        // Inserting or removing a column shifts all the hard-coded indices that follow.
        var columns = new List<ReportColumn>
        {
            new("Last name", ReportColumnKind.Text, RightAlign: false),
            new("Initials", ReportColumnKind.Text, RightAlign: false),
            new("Gender", ReportColumnKind.Text, RightAlign: false),
            new("Skill Code Level", ReportColumnKind.Text, RightAlign: false),
            new("ID Number", ReportColumnKind.Text, RightAlign: false),
            new("Union Affiliation", ReportColumnKind.Text, RightAlign: false),
            new("Dependants", ReportColumnKind.Text, RightAlign: true),
            new("Starting Date", ReportColumnKind.Text, RightAlign: false),
            new("Leaving Date", ReportColumnKind.Text, RightAlign: false),
            new("Week", ReportColumnKind.Text, RightAlign: false),
            new("Week 1", ReportColumnKind.Money, RightAlign: false),
            new("Week 2", ReportColumnKind.Money, RightAlign: false),
            new("Week 3", ReportColumnKind.Money, RightAlign: false),
            new("Week 4", ReportColumnKind.Money, RightAlign: false),
            new("Week 5", ReportColumnKind.Money, RightAlign: false),
            new("Sunday", ReportColumnKind.Money, RightAlign: false),
            new("Hourly Rate Of Pay", ReportColumnKind.Money, RightAlign: false),
            new("Council Levies", ReportColumnKind.Money, RightAlign: false),
            new("Agency Fees", ReportColumnKind.Money, RightAlign: false),
            new("Leave Pay Fund", ReportColumnKind.Money, RightAlign: false),
            new("Holiday Bonus Fund", ReportColumnKind.Money, RightAlign: false),
            new("Death & Disability", ReportColumnKind.Money, RightAlign: false),
            new("Furnmed Sick Benefit Society", ReportColumnKind.Money, RightAlign: false),
            new("Dispute Levy", ReportColumnKind.Money, RightAlign: false),
            new("Provident Fund", ReportColumnKind.Money, RightAlign: false),
            new("Additional Provident Fund", ReportColumnKind.Money, RightAlign: false),
        };

        // Extra deduction columns at the tail.
        foreach (var caption in figs.ExtraColumnNames)
        {
            // Extra columns start at index 26, in ExtraColumnNames order. The employee and totals
            // loops look each name up in emp.Extra and figs.ExtraTotals, so every name must be a
            // key in both.
            columns.Add(new ReportColumn(caption, ReportColumnKind.Money, RightAlign: false));
        }

        var rows = new List<IReadOnlyList<object?>>();

        foreach (var emp in figs.Employees)
        {
            // The first row of each employee block carries the identity cells, the overtime hours
            // and all the money cells. Its Week cell reads "O/T".
            var ordRow = CellList(columns.Count);
            ordRow[0] = emp.LastName;
            ordRow[1] = emp.FirstName;
            ordRow[2] = emp.Gender;
            ordRow[3] = emp.Grade;
            ordRow[4] = emp.IdentityNumber;
            // Union Affiliation is always written as the text "0".
            ordRow[5] = "0";                   // Union Affiliation placeholder
            ordRow[6] = emp.Dependants.ToString(CultureInfo.InvariantCulture);
            // Dates use the yyyy-MM-dd format. A null start or leaving date leaves its cell null.
            ordRow[7] = emp.DateJoined?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            ordRow[8] = emp.DateTerminated?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            ordRow[9] = "O/T";
            for (int i = 0; i < 5; i++)
            {
                // Week columns past the number of pay weeks in the range stay null. With four
                // WeekDates, Week 5 is blank and OvertimeHours is read only at indices 0 to 3.
                ordRow[10 + i] = i < figs.WeekDates.Count ? emp.OvertimeHours[i] : null;
            }
            ordRow[15] = emp.SundayHours;
            ordRow[16] = emp.HourlyRate;
            ordRow[17] = emp.CouncilLevies;
            ordRow[18] = emp.AgencyFees;
            ordRow[19] = emp.LeavePayFund;
            ordRow[20] = emp.HolidayBonusFund;
            ordRow[21] = emp.DeathAndDisability;
            ordRow[22] = emp.FurnmedSick;
            ordRow[23] = emp.DisputeLevy;
            ordRow[24] = emp.ProvidentFund;
            ordRow[25] = emp.AdditionalProvident;
            for (int d = 0; d < figs.ExtraColumnNames.Count; d++)
            {
                ordRow[26 + d] = emp.Extra[figs.ExtraColumnNames[d]];
            }
            rows.Add(ordRow);

            // The Ord and Max rows fill only the Week label and the hour cells. Their identity and
            // money columns stay blank, so the three rows read as one employee block.
            var normRow = CellList(columns.Count);
            normRow[9] = "Ord";
            for (int i = 0; i < 5; i++)
            {
                normRow[10 + i] = i < figs.WeekDates.Count ? emp.NormalHours[i] : null;
            }
            rows.Add(normRow);

            var maxRow = CellList(columns.Count);
            maxRow[9] = "Max";
            for (int i = 0; i < 5; i++)
            {
                // The single MaxHours value is repeated in every active week column.
                maxRow[10 + i] = i < figs.WeekDates.Count ? emp.MaxHours : null;
            }
            rows.Add(maxRow);
        }

        // Totals row after the employee detail blocks.
        var totalsRow = CellList(columns.Count);
        totalsRow[0] = TotalsCaption;
        // The totals row fills only columns 17 to 23 and the extra columns. The hours, rate and
        // two provident columns stay null.
        totalsRow[17] = figs.CouncilLeviesTotal;
        totalsRow[18] = figs.AgencyFeesTotal;
        totalsRow[19] = figs.LeavePayFundTotal;
        totalsRow[20] = figs.HolidayBonusFundTotal;
        totalsRow[21] = figs.DeathAndDisabilityTotal;
        totalsRow[22] = figs.FurnmedSickTotal;
        totalsRow[23] = figs.DisputeLevyTotal;
        for (int d = 0; d < figs.ExtraColumnNames.Count; d++)
        {
            totalsRow[26 + d] = figs.ExtraTotals[figs.ExtraColumnNames[d]];
        }
        rows.Add(totalsRow);

        // Grand-total row.
        var footer = CellList(columns.Count);
        footer[0] = TotalAmountCaption;
        // The grand total sits under the Council Levies column, index 17.
        footer[17] = figs.GrandTotal;
        rows.Add(footer);

        return new ReportResult
        {
            Title = title,
            CompanyName = Emp501Report.CompanyName(ctx.Store),
            Period = from.ToString("d MMM yyyy", CultureInfo.InvariantCulture)
                + " to " + to.ToString("d MMM yyyy", CultureInfo.InvariantCulture),
            GeneratedOn = ctx.GeneratedOn,
            Landscape = true,
            HeaderLines = figs.WeeklyHours.Length > 0
                ? new[] { "Weekly Hours: " + figs.WeeklyHours }
                : null,
            Columns = columns,
            Rows = rows,
        };
    }

    /// <summary>
    /// Returns a list already filled with count nulls, because indexed assignment on a list that
    /// only has capacity reserved would throw.
    /// </summary>
    private static List<object?> CellList(int count)
    {
        var list = new List<object?>(capacity: count);
        for (int i = 0; i < count; i++)
        {
            list.Add(null);
        }
        return list;
    }
}
