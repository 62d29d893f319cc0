/*
 * Builds the Payroll Register as one flat list of ten-cell rows, one row per pay-roll line,
 * walking the selected pay dates in ascending order and, within each date, the employees paid on
 * it in name order. PayRunReportWindow supplies the scope, the employees, their lines and each net
 * pay, and it also supplies the shared captions. Running totals and a set of employee ids build up
 * during the walk. The company-total rows are added only after the walk, and only when it produced
 * at least one row.
 */
using System.Globalization;
using TeldeFen.App.ViewModels;
using TeldeFen.Store;

namespace TeldeFen.App.Reports;

/// <summary>Payroll Register — every employee's pay-roll lines for each pay date in scope: earnings, then
/// deductions and taxes, followed by the employee's net pay. The report closes with company totals for
/// earnings, deductions and net pay; a period with no pay run prints a single notice row.</summary>
[ShellReport("Reports > Pay run > Payroll Register", "rptPayrollRegister")]
public sealed class PayrollRegisterReport : ReportDocument
{
    public override string Title => "Payroll Register";

    public override ReportSelections Needs => ReportSelections.PayDates | ReportSelections.Employees;

    public override ReportResult Build(ReportContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        // With allowDateRange false, only PayDate or SelectedPayDates define the scope; with
        // neither, Resolve throws even when a from/to range is set.
        PayRunReportWindow.Window window = PayRunReportWindow.Resolve(ctx, allowDateRange: false);
        IReadOnlyList<DateOnly> dates = window.Dates;

        var rows = new List<IReadOnlyList<object?>>();
        // A set, so an employee paid on several dates counts once in the "N employees" caption.
        // For example, one employee paid on two dates shows 1, while that employee's net pay is
        // added to net twice.
        var employees = new HashSet<long>();
        decimal earnings = 0m, deductions = 0m, net = 0m;
        foreach (DateOnly payDate in dates)
        foreach (PayRunReportWindow.Employee employee in PayRunReportWindow.EmployeesOn(ctx.Store, payDate, ctx.EmployeeIds))
        {
            IReadOnlyList<PayRollLineRow> lines = PayRunReportWindow.Lines(ctx.Store, employee.Id, payDate);
            // Keeps the date and name cells filled on the employee's first line only, so later
            // lines for the same pay date read as a group.
            bool first = true;
            foreach (PayRollLineRow line in lines)
            {
                // Only a Kind of exactly "earning" (ordinal, case-sensitive) adds to earnings;
                // every other kind, taxes included, adds to deductions.
                if (string.Equals(line.Kind, "earning", StringComparison.Ordinal)) earnings += line.Total;
                else deductions += line.Total;
                rows.Add(
                [
                    LineDate(payDate, first), employee.Number, first ? employee.Name : null,
                    line.Kind, Code(line.Code), line.Description, line.Unit, line.Times, line.Total, null,
                ]);
                first = false;
            }
            // An employee whose line list is empty gets no net-pay row, is not counted and adds
            // nothing to net.
            if (lines.Count == 0) continue;
            employees.Add(employee.Id);
            // Net pay reloads the lines at the pay date's rounding mode and sums them in
            // ShellQueries; it is not taken from the earnings and deductions totalled here.
            decimal netPay = PayRunReportWindow.NetPay(ctx.Store, employee.Id, payDate);
            net += netPay;
            rows.Add(
            [
                payDate.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture), employee.Number, employee.Name,
                null, null, PayRunReportWindow.NetPayCaption, null, null, null, netPay,
            ]);
        }
        // The list is empty only when no employee on any date yielded a line, so the notice
        // replaces the totals.
        if (rows.Count == 0)
        {
            rows.Add([PayRunReportWindow.NoPayRunsText, null, null, null, null, null, null, null, null, null]);
        }
        else
        {
            rows.Add([null, PayRunReportWindow.TotalsCaption, $"{employees.Count} employees", null, null, PayRunReportWindow.EarningsCaption, null, null, earnings, null]);
            rows.Add([null, PayRunReportWindow.TotalsCaption, null, null, null, PayRunReportWindow.DeductionsCaption, null, null, deductions, null]);
            rows.Add([null, PayRunReportWindow.TotalsCaption, null, null, null, PayRunReportWindow.NetPayCaption, null, null, net, null]);
        }

        // Every row has ten cells, matching the ten columns by position.
        return new ReportResult
        {
            Title = Title,
            CompanyName = Emp501Report.CompanyName(ctx.Store),
            Period = window.Period,
            GeneratedOn = ctx.GeneratedOn,
            Landscape = true, // ten columns
            Columns =
            [
                new ReportColumn("Pay date", ReportColumnKind.Text, false),
                new ReportColumn("Employee number", ReportColumnKind.Text, false),
                new ReportColumn("Employee", ReportColumnKind.Text, false),
                new ReportColumn("Kind", ReportColumnKind.Text, false),
                new ReportColumn("Code", ReportColumnKind.Text, false),
                new ReportColumn("Description", ReportColumnKind.Text, false),
                new ReportColumn("Unit", ReportColumnKind.Money, false),
                new ReportColumn("Times", ReportColumnKind.Text, false),
                new ReportColumn("Total", ReportColumnKind.Money, false),
                new ReportColumn("Net pay", ReportColumnKind.Money, false),
            ],
            Rows = rows,
        };
    }

    /// <summary>The pay-date column shows the date only on an employee's first line for the pay date; the
    /// remaining lines leave the cell blank.</summary>
    private static string? LineDate(DateOnly payDate, bool first) =>
        first ? payDate.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture) : null;

    /// <summary>The Code cell — blank when the line carries no code.</summary>
    private static string? Code(int? code) => code?.ToString(CultureInfo.InvariantCulture);
}
