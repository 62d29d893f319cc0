using System;
using System.Collections.Generic;
using System.Globalization;
using TeldeFen.Engine;

namespace TeldeFen.App.Reports;

/// <summary>
/// <c>rptUIFAnalysis</c> — a tax year's UIF, month by month. Each month lists its
/// contributors and a total row; a grand-total row for the tax year closes the report.
/// </summary>
[ShellReport("Reports > UIF > UIF Analysis", "rptUIFAnalysis")]
public sealed class UifAnalysisReport : ReportDocument
{
    /// <summary>
    /// Caption carried in the employee column of every per-month total row and of the
    /// tax-year total row.
    /// </summary>
    public const string AllEmployees = "all employees";

    public override string Title => "UIF Analysis";

    public override ReportSelections Needs =>
        ReportSelections.PayDates | ReportSelections.DateRange | ReportSelections.TaxYear;

    public override ReportResult Build(ReportContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        int taxYear = ResolveTaxYear(ctx);
        UifReportData.UifCompanyHeader header = UifReportData.UifCompanyHeader.Read(ctx.Store);

        // The ceiling is looked up once for the whole tax year rather than per month; when no tax
        // rules exist for that year it is null and the header says so in words.
        decimal? ceiling = UifReportData.CeilingForTaxYear(ctx.Store, taxYear);

        List<IReadOnlyList<object?>> rows = [];
        decimal groupIncome = 0m, groupEmployee = 0m, groupEmployer = 0m;

        // Twelve months, starting with March of the year before the tax year ends.
        DateOnly start = new DateOnly(taxYear - 1, 3, 1);
        // For tax year 2025 this covers March 2024 through February 2025, and the grand total runs
        // over exactly these twelve windows.
        for (int m = 0; m < 12; m++)
        {
            DateOnly month = start.AddMonths(m);
            // The window closes on the month's last day, so February ends on the 29th in a leap
            // year and the 28th otherwise.
            DateOnly end = new DateOnly(month.Year, month.Month, DateTime.DaysInMonth(month.Year, month.Month));
            // Each month is read as its own window, so a contributor paid in several months
            // appears once under each of them.
            UifReportData.Window window = UifReportData.ForWindow(ctx.Store, month, end, null, true);

            // Invariant culture keeps month names the same whatever culture the machine runs
            // under.
            string caption = new DateTime(month.Year, month.Month, 1).ToString("MMMM yyyy", CultureInfo.InvariantCulture);
            foreach (UifReportData.Figure f in window.Figures)
            {
                rows.Add([caption, f.Number, f.IncomeCapped, f.UifEmployee, f.UifEmployer]);
            }
            // A total row is added for every month, even one with no contributors, so all twelve
            // months always show.
            rows.Add([caption, AllEmployees, window.Income, window.UifEmployee, window.UifEmployer]);
            // The running totals add the monthly figures as they come, and rounding to two places
            // happens only once, on the tax-year row, so rounding per month cannot build up.
            groupIncome += window.Income;
            groupEmployee += window.UifEmployee;
            groupEmployer += window.UifEmployer;
        }
        var taxYearLabel = new TaxYear(taxYear).ToString();
        rows.Add(
        [
            $"{taxYearLabel} total",
            AllEmployees,
            Money.Round2(groupIncome),
            Money.Round2(groupEmployee),
            Money.Round2(groupEmployer),
        ]);

        return new ReportResult
        {
            Title = Title,
            CompanyName = header.Name,
            Period = $"Tax year {taxYearLabel}",
            GeneratedOn = ctx.GeneratedOn,
            Landscape = true,
            HeaderLines =
            [
                $"UIF reference number  {Show(header.UifRegistrationNo)}",
                "UIF income ceiling  " + (ceiling is decimal limit
                    ? limit.ToString("0.00", CultureInfo.InvariantCulture) + " per month"
                    : "not set (no tax rules for this tax year)"),
            ],
            Columns =
            [
                new ReportColumn("Month", ReportColumnKind.Text),
                new ReportColumn("Employee", ReportColumnKind.Text),
                new ReportColumn("UIF income", ReportColumnKind.Money),
                new ReportColumn("UIF employee", ReportColumnKind.Money),
                new ReportColumn("UIF employer", ReportColumnKind.Money),
            ],
            Rows = rows,
        };
    }

    /// <summary>
    /// The tax year to report on: the one selected, otherwise the tax year that the pay
    /// date, the last selected pay date or the date range falls in, and failing all of
    /// those the year the report is generated in.
    /// </summary>
    private static int ResolveTaxYear(ReportContext ctx)
    {
        // An explicit tax-year selection overrides every date selection.
        if (ctx.TaxYear is int year)
        {
            return year;
        }
        // Precedence goes from a single pay date, to the last of the selected pay dates, to the
        // end of the range, to its start.
        DateOnly? anchor = ctx.PayDate
                           ?? (ctx.SelectedPayDates is { Count: > 0 } dates ? dates[^1]
                           : ctx.ToDate ?? ctx.FromDate);
        // With no date at all this falls back to the calendar year of generation, which is used
        // directly as the tax year's ending year.
        return anchor is { } date ? TaxYear.ForDate(date).EndingYear : ctx.GeneratedOn.Year;
    }

    /// <summary>
    /// Prints the party's number as given when it has one, and otherwise says so in
    /// words rather than leaving a label over nothing.
    /// </summary>
    private static string Show(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "not set" : value.Trim();
}

/// <summary>
/// <c>rptUIF</c> — the UIF listing: one row per contributor in the window, a total row,
/// and the company's reference number and income ceiling in the header.
/// </summary>
[ShellReport("Reports > UIF > UIF Listing", "rptUIF")]
public sealed class UifListingReport : ReportDocument
{
    /// <summary>Caption of the grand-total row.</summary>
    public const string TotalsCaption = "TOTAL";

    public override string Title => "UIF Listing";

    public override ReportSelections Needs =>
        ReportSelections.PayDates | ReportSelections.DateRange | ReportSelections.Month;

    public override ReportResult Build(ReportContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        // Resolved once, here, so the window and what the report says it is for cannot
        // disagree.
        (DateOnly from, DateOnly to, string period) = UifReportData.ResolveWindow(ctx, Id);
        // Here the ceiling comes from the window itself, unlike the analysis, which looks it up by
        // tax year.
        UifReportData.Window window = UifReportData.ForWindow(ctx.Store, from, to, null, true);
        UifReportData.UifCompanyHeader header = UifReportData.UifCompanyHeader.Read(ctx.Store);

        // The TOTAL row carries the employee count in its employee column and the three
        // money figures.
        List<IReadOnlyList<object?>> rows = [];
        foreach (UifReportData.Figure f in window.Figures)
        {
            rows.Add([f.Number, f.Name, f.IncomeCapped, f.UifEmployee, f.UifEmployer]);
        }
        rows.Add(
        [
            TotalsCaption,
            window.Figures.Count.ToString(CultureInfo.InvariantCulture) + " employees",
            window.Income,
            window.UifEmployee,
            window.UifEmployer,
        ]);

        return new ReportResult
        {
            Title = Title,
            CompanyName = header.Name,
            Period = period,
            GeneratedOn = ctx.GeneratedOn,
            Landscape = true,
            HeaderLines =
            [
                $"UIF reference number  {Show(header.UifRegistrationNo)}",
                "UIF income ceiling  " + CeilingText(window.Ceiling),
            ],
            Columns =
            [
                new ReportColumn("Employee no", ReportColumnKind.Text),
                new ReportColumn("Employee", ReportColumnKind.Text),
                new ReportColumn("UIF income", ReportColumnKind.Money),
                new ReportColumn("UIF employee", ReportColumnKind.Money),
                new ReportColumn("UIF employer", ReportColumnKind.Money),
            ],
            Rows = rows,
        };
    }

    /// <summary>
    /// This wording matches the analysis header, so the two reports read alike; change both
    /// together.
    /// </summary>
    private static string CeilingText(decimal? ceiling) =>
        ceiling is decimal limit
            ? limit.ToString("0.00", CultureInfo.InvariantCulture) + " per month"
            : "not set (no tax rules for this tax year)";

    /// <summary>
    /// When the number is missing the header shows "not set" rather than an empty label, and a
    /// number that is present is trimmed.
    /// </summary>
    private static string Show(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "not set" : value.Trim();
}
