using System.Globalization;
using Microsoft.Data.Sqlite;
using TeldeFen.Core;
using TeldeFen.Core.Statutory;
using TeldeFen.Engine;
using TeldeFen.Store;

namespace TeldeFen.App.Reports;

/// <summary>
/// The EMP201 monthly-declaration summary for one month, an explicit from/to range or the
/// selected pay dates: taxable remuneration, PAYE, UIF employee, UIF employer, UIF total,
/// SDL, ETI and the total payable, followed by one row per pay date
/// (Emp201.ForMonth / ForRange).
/// </summary>
[ShellReport("Reports > SARS > EMP201", "rptEmp2012010")]
public sealed class Emp201Report : ReportDocument
{
    // figure captions -- stable row labels
    public const string TaxableCaption = "Taxable remuneration";
    public const string PayeCaption = "PAYE payable";
    public const string UifEmployeeCaption = "UIF employee";
    public const string UifEmployerCaption = "UIF employer";
    public const string UifTotalCaption = "UIF total";
    public const string SdlCaption = "SDL";
    public const string EtiCaption = "ETI";
    public const string TotalCaption = "Total payable";

    /// <summary>Notice text when no pay run falls inside the chosen month or range.</summary>
    public const string NoPayRunsText = "no pay runs in this month";

    /// <inheritdoc />
    public override string Title => "EMP201 Monthly Declaration";

    /// <inheritdoc />
    public override ReportSelections Needs => ReportSelections.PayDates
        | ReportSelections.DateRange | ReportSelections.Month;

    /// <inheritdoc />
    public override ReportResult Build(ReportContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        var (figures, period) = Resolve(ctx);
        var company = ReadCompanyHeader(ctx.Store);

        var rows = new List<IReadOnlyList<object>>();
        if (figures.PayDates.Count == 0)
        {
            // Seven cells per row keeps the notice row aligned with the seven report columns.
            rows.Add([NoPayRunsText, null, null, null, null, null, null]);
        }
        else
        {
            // the summary figures, then the total payable -- PAYE net of ETI floored at zero
            rows.Add(Figure(TaxableCaption, Taxable: figures.TaxableIncome));
            rows.Add(Figure(PayeCaption, Paye: figures.Paye));
            rows.Add(Figure(UifEmployeeCaption, Uif: figures.UifEmployee));
            rows.Add(Figure(UifEmployerCaption, Uif: figures.UifEmployer));
            rows.Add(Figure(UifTotalCaption, Uif: figures.UifTotal));
            rows.Add(Figure(SdlCaption, Sdl: figures.Sdl));
            rows.Add(Figure(EtiCaption, Eti: figures.Eti));
            rows.Add(Figure(TotalCaption, Total: TotalPayable(figures)));
            rows.Add(["Pay dates", null, null, null, null, null, null]);
            foreach (var date in figures.PayDates)
            {
                // Each pay-date row shows UIF as twice the employee element, which counts the
                // employer's matching share as equal to the employee's; 120.37 gives 240.74.
                var uifResponsibility = Money.Round2(date.UifEmployee * 2m);
                rows.Add(
                [
                    date.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    date.TaxableIncome,
                    date.Paye,
                    uifResponsibility,
                    date.Levy,
                    0.00m,
                    Money.Round2(date.Paye + uifResponsibility + date.Levy),
                ]);
            }
        }

        var notes = Emp201.SdlExemptionWarning(ctx.Store, figures);
        return new ReportResult
        {
            Title = Title,
            CompanyName = company.Name,
            Period = period,
            GeneratedOn = ctx.GeneratedOn,
            Landscape = true,
            HeaderLines = HeaderLines(company, figures, notes),
            Columns =
            [
                new ReportColumn("Item / pay date", ReportColumnKind.Text),
                new ReportColumn("Taxable", ReportColumnKind.Money),
                new ReportColumn("PAYE", ReportColumnKind.Money),
                new ReportColumn("UIF", ReportColumnKind.Money),
                new ReportColumn(SdlCaption, ReportColumnKind.Money),
                new ReportColumn(EtiCaption, ReportColumnKind.Money),
                new ReportColumn("Total", ReportColumnKind.Money),
            ],
            Rows = rows,
        };
    }

    /// <summary>
    /// The declaration total for a month's figures -- PAYE net of ETI (floored at zero)
    /// + total UIF + SDL, rounded once.
    /// </summary>
    public static decimal TotalPayable(Emp201Figures figures) =>
        Money.Round2(Math.Max(figures.Paye - figures.Eti, 0m) + figures.UifTotal + figures.Sdl);

    /// <summary>
    /// The parameter names set the column for each figure; any column not named stays null and
    /// prints blank, so every figure row has exactly one value.
    /// </summary>
    private static IReadOnlyList<object> Figure(
        string caption, decimal? Taxable = null, decimal? Paye = null, decimal? Uif = null,
        decimal? Sdl = null, decimal? Eti = null, decimal? Total = null)
        => [caption, Taxable, Paye, Uif, Sdl, Eti, Total];

    private static IReadOnlyList<string> HeaderLines(CompanyHeader company, Emp201Figures figures, string? sdlExemptionWarning)
    {
        var lines = new List<string>
        {
            "PAYE reference number  " + Show(company.TaxReferenceNumber),
            "UIF reference number  " + Show(company.UifRegistrationNo),
            "SDL reference number  " + Show(company.SkillDevelopmentLevyReference),
            "Count of UIF/SDL employees  " + figures.EmployeesWithUif
                .ToString(CultureInfo.InvariantCulture),
        };
        if (sdlExemptionWarning is not null) lines.Add(sdlExemptionWarning);
        return lines;
    }

    /// <summary>A blank value reads as "not set".</summary>
    private static string Show(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "not set" : value.Trim();

    private static (Emp201Figures Figures, string Period) Resolve(ReportContext ctx)
    {
        // An explicit from/to range wins over month, pay date and selected pay dates; both ends
        // must be set, or else the other selections are tried.
        if (ctx.FromDate is { } from && ctx.ToDate is { } to)
            return (Emp201.ForRange(ctx.Store, from, to), Range(from) + " to " + Range(to));

        // the bounding pay date: the explicit pay date, else the last selected pay date,
        // else the chosen range's end or start
        DateOnly? selected = ctx.SelectedPayDates is { Count: > 0 } dates ? dates[^1] : null;
        // Without any date the month's year falls back to the generation year, so choosing only a
        // month reports that month of the current calendar year.
        var payDateBound = ctx.PayDate ?? selected
            ?? ctx.ToDate ?? ctx.FromDate;
        if (ctx.Month is { } month)
        {
            var year = payDateBound?.Year ?? ctx.GeneratedOn.Year;
            // The bounding date limits the month only when it lies in that same month and year;
            // otherwise the whole month is used with no ending pay date.
            var endingPayDate = payDateBound is { Year: var y, Month: var m } &&
                                y == year && m == month
                ? payDateBound
                : null;
            return (Emp201.ForMonth(ctx.Store, year, month, endingPayDate),
                MonthLabel(month, year));
        }

        if (ctx.PayDate is { } payDate)
            return (Emp201.ForMonth(ctx.Store, payDate.Year, payDate.Month, payDate),
                MonthLabel(payDate.Month, payDate.Year));

        // Min and Max are used because the selection order is not assumed; a single selected date
        // gives a one-day range.
        if (ctx.SelectedPayDates is { Count: > 0 } selectedDates)
        {
            // the earliest through the latest selected pay date
            var first = selectedDates.Min();
            var last = selectedDates.Max();
            return (Emp201.ForRange(ctx.Store, first, last), Range(first) + " to " + Range(last));
        }

        // without a month, a range or pay dates there is nothing to report on
        throw new InvalidOperationException(
            "rptEmp2012010 needs a month or a from/to date range (frmReports' month or cmbFromDate/cmbToDate).");
    }

    private static string MonthLabel(int month, int year)
        => new DateTime(year, month, 1).ToString("MMMM yyyy", CultureInfo.InvariantCulture);

    private static string Range(DateOnly date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// The company name and its PAYE, UIF and SDL references; a missing company row
    /// raises InvalidOperationException.
    /// </summary>
    private static CompanyHeader ReadCompanyHeader(CompanyStore store)
    {
        using var cmd = store.Connection.CreateCommand();
        cmd.CommandText = "SELECT name, tax_reference_number, uif_registration_no, " +
            "skill_development_reference_no FROM company WHERE id = 1";
        using var reader = cmd.ExecuteReader();
        if (!reader.Read())
            throw new InvalidOperationException("the company file has no company row (id = 1).");
        // Non-text values come back through ToString, and a null name becomes an empty string, so
        // the header always has a name.
        static string? Text(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetValue(i)?.ToString();
        return new CompanyHeader(Text(reader, 0) ?? string.Empty, Text(reader, 1),
            Text(reader, 2), Text(reader, 3));
    }

    /// <summary>
    /// The references stay nullable so Show can print "not set" for missing or blank values.
    /// </summary>
    private sealed record CompanyHeader(
        string Name, string? TaxReferenceNumber, string? UifRegistrationNo,
        string? SkillDevelopmentLevyReference);
}
