using TeldeFen.Core.Statutory;
using TeldeFen.Engine;

namespace TeldeFen.App.Reports;

/// <summary>
/// The rptSDLAnalysis report: the twelve months of the tax year — per month the
/// taxable and the 1 % SDL, and the year total. Needs the tax year.
/// </summary>
[ShellReport("Reports > SDL > SDL Analysis", "rptSDLAnalysis")]
public sealed class SdlAnalysisReport : ReportDocument
{
    /// <summary>The totals row's first cell.</summary>
    public const string TotalCaption = "Total";

    /// <inheritdoc />
    public override string Title => "SDL Analysis";

    /// <summary>The tax year the monthly liabilities come from.</summary>
    public override ReportSelections Needs => ReportSelections.TaxYear;

    /// <inheritdoc />
    public override ReportResult Build(ReportContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        if (ctx.TaxYear is not { } taxYear)
        {
            // Thrown before any store access when the tax year was not selected.
            throw new InvalidOperationException(
                "rptSDLAnalysis needs a tax year selection (frmReports' tax year).");
        }

        List<IReadOnlyList<object?>> rows = new();
        decimal taxableTotal = 0m;
        decimal sdlTotal = 0m;
        // The months run in tax-year order, March first, so the rows read Mar..Feb and each
        // month's calendar year comes from CalendarYearFor.
        foreach (int month in Emp501Report.TaxYearMonthOrder)
        {
            Emp201Figures figures = Emp201.ForMonth(
                ctx.Store, CalendarYearFor(taxYear, month), month);
            rows.Add(new object?[]
            {
                MonthLabel(taxYear, month), figures.TaxableIncome, figures.Sdl,
            });

            // Totals are added from the unrounded monthly figures; only the SDL total is rounded
            // afterwards, and the taxable total is left as summed.
            taxableTotal += figures.TaxableIncome;
            sdlTotal += figures.Sdl;
        }

        // The totals row goes last, after all twelve month rows, and has no separate styling, so
        // it is told apart only by its caption.
        rows.Add(new object?[] { TotalCaption, taxableTotal, Money.Round2(sdlTotal) });

        return new ReportResult
        {
            Title = Title,
            CompanyName = Emp501Report.CompanyName(ctx.Store),
            Period = new TaxYear(taxYear).ToString(),
            GeneratedOn = ctx.GeneratedOn,
            Landscape = true,
            Columns =
            [
                new ReportColumn("Month", ReportColumnKind.Text),
                new ReportColumn("Taxable", ReportColumnKind.Money),
                new ReportColumn("SDL", ReportColumnKind.Money),
            ],
            Rows = rows,
        };
    }

    /// <summary>The calendar year of a tax-year month: January and February are the tax year itself, March to December the year before.</summary>
    internal static int CalendarYearFor(int taxYear, int month) =>
        month < 3 ? taxYear : taxYear - 1;

    /// <summary>The report's Month caption: &quot;Mar 2025&quot;.</summary>
    internal static string MonthLabel(int taxYear, int month) =>
        $"{Emp501Report.MonthName(month, "MMM")} {CalendarYearFor(taxYear, month)}";
}
