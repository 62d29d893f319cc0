using System.Globalization;
using TeldeFen.Core.Statutory;
using TeldeFen.Engine;
using TeldeFen.Store;
using SqliteCommand = Microsoft.Data.Sqlite.SqliteCommand;
using SqliteDataReader = Microsoft.Data.Sqlite.SqliteDataReader;

namespace TeldeFen.App.Reports;

/// <summary>
/// The rptSDL report: the 1 % SDL of a period per employee, with totals. Needs the pay
/// dates plus a range or a month.
/// </summary>
[ShellReport("Reports > SDL > SDL", "rptSDL")]
public sealed class SdlReport : ReportDocument
{
    /// <summary>The 1 % SDL rate.</summary>
    internal const decimal SdlRate = 0.01m;

    /// <summary>The totals row's first cell.</summary>
    public const string TotalCaption = "Total";

    /// <summary>The stand-in row when the range has no pay runs.</summary>
    public const string NoPayRunsText = "no pay runs in this period";

    /// <inheritdoc />
    public override string Title => "SDL Report";

    /// <summary>The pay dates plus a range or a month (the period derivation in <see cref="Resolve"/>).</summary>
    public override ReportSelections Needs =>
        ReportSelections.PayDates | ReportSelections.DateRange | ReportSelections.Month;

    /// <inheritdoc />
    public override ReportResult Build(ReportContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        (Emp201Figures figures, string periodText) = Resolve(ctx);
        List<IReadOnlyList<object?>> rows = new();
        if (figures.PayDates.Count == 0)
        {
            rows.Add(new object?[] { NoPayRunsText, null, null, null });
        }
        else
        {
            foreach (EmployeeRow row in EmployeesInWindow(ctx.Store, figures.From, figures.To))
            {
                // Each employee's SDL is rounded on its own, so the employee rows can add up to a
                // few cents more or less than the total row, which uses figures.Sdl.
                decimal sdl = Money.Round2(row.Taxable * SdlRate);
                rows.Add(new object?[] { row.Number, row.Name, row.Taxable, sdl });
            }

            // rows.Count is read before this row is added, so it counts only the employee lines.
            rows.Add(new object?[]
            {
                $"{TotalCaption} ({rows.Count} employees)", null, figures.TaxableIncome, figures.Sdl,
            });
        }

        return new ReportResult
        {
            Title = Title,
            CompanyName = Emp501Report.CompanyName(ctx.Store),
            Period = periodText,
            GeneratedOn = ctx.GeneratedOn,
            Landscape = true,
            Columns =
            [
                new ReportColumn("Employee number", ReportColumnKind.Text),
                new ReportColumn("Employee", ReportColumnKind.Text),
                new ReportColumn("Taxable", ReportColumnKind.Money),
                new ReportColumn("SDL", ReportColumnKind.Money),
            ],
            Rows = rows,
        };
    }

    /// <summary>
    /// The window's employees in name order (last name, first name, employee number)
    /// with their summed taxable inside it — every employee whose summed taxable is
    /// above zero.
    /// </summary>
    private static IEnumerable<EmployeeRow> EmployeesInWindow(CompanyStore store, DateOnly from, DateOnly to)
    {
        // The command is disposed in finally rather than by using, so it is released even when the
        // caller stops enumerating early.
        SqliteCommand cmd = store.Connection.CreateCommand();
        try
        {
            // HAVING drops employees whose summed taxable is zero or negative, so the list may be
            // shorter than the set of employees paid in the window.
            cmd.CommandText =
                "SELECT e.employee_number, e.last_name, e.initials, e.first_name, COALESCE(SUM(t.total), 0)\n" +
                "FROM employee e\n" +
                "JOIN payroll_detail_tax t ON t.employee_id = e.id\n" +
                "WHERE t.pay_date >= $from AND t.pay_date <= $to\n" +
                "GROUP BY e.id\n" +
                "HAVING COALESCE(SUM(t.total), 0) > 0\n" +
                "ORDER BY e.last_name, e.first_name, e.employee_number";
            // Dates are bound as yyyy-MM-dd text; the comparisons against pay_date assume the
            // stored dates use that same text form, and both bounds are inclusive.
            Param(cmd, "$from", Text(from));
            Param(cmd, "$to", Text(to));
            using SqliteDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                string number = Text(reader, 0) ?? string.Empty;
                string lastName = Text(reader, 1) ?? string.Empty;
                string? initials = Text(reader, 2);
                // Initials are used when present, so "Smith, J" is shown; an empty or null
                // initials value falls back to the first name.
                string first = string.IsNullOrEmpty(initials) ? Text(reader, 3) ?? string.Empty : initials;
                yield return new EmployeeRow(
                    number,
                    $"{lastName}, {first}".TrimEnd(' '),
                    Convert.ToDecimal(reader.GetValue(4), CultureInfo.InvariantCulture));
            }
        }
        finally
        {
            cmd.Dispose();
        }
    }

    /// <summary>
    /// The selection's period and its figures: the range when the from/to bounds are set;
    /// else with a month selection that month, its year taken from the pay date, the last
    /// selected pay date or the range bounds (else the generation year); else the single
    /// pay date's month; else the span of the selected pay dates.
    /// </summary>
    internal static (Emp201Figures Figures, string Period) Resolve(ReportContext ctx)
    {
        // A full from/to range wins over every other selection, including a month; a single bound
        // on its own does not count as a range.
        if (ctx.FromDate is { } from && ctx.ToDate is { } to)
        {
            return (Emp201.ForRange(ctx.Store, from, to), $"{Text(from)} to {Text(to)}");
        }

        // The year hint prefers the single pay date, then the last of the selected pay dates, then
        // the range's to bound, then its from bound.
        DateOnly? datePeriod = ctx.PayDate
            ?? (ctx.SelectedPayDates is { Count: > 0 } dateList ? dateList[^1] : (DateOnly?)null)
            ?? ctx.ToDate ?? ctx.FromDate;
        if (ctx.Month is { } month)
        {
            // Without any date the month's year falls back to the generation year, e.g. month 3
            // generated in 2025 gives March 2025.
            int year = datePeriod is { } named ? named.Year : ctx.GeneratedOn.Year;
            // The pay date narrows the month only when it falls in that same year and month;
            // otherwise the whole month is used.
            DateOnly? payDate = datePeriod is { } single && single.Year == year && single.Month == month ? single : null;
            return (Emp201.ForMonth(ctx.Store, year, month, payDate), MonthLabel(month, year));
        }

        if (ctx.PayDate is { } pay)
        {
            return (Emp201.ForMonth(ctx.Store, pay.Year, pay.Month, pay), MonthLabel(pay.Month, pay.Year));
        }

        if (ctx.SelectedPayDates is { Count: > 0 } dates)
        {
            // Min and Max make the span independent of the order the dates were selected in.
            DateOnly first = dates.Min();
            DateOnly last = dates.Max();
            return (Emp201.ForRange(ctx.Store, first, last), $"{Text(first)} to {Text(last)}");
        }

        // Thrown only when there is no range, month, pay date or selected pay dates.
        throw new InvalidOperationException(
            "rptSDL needs a month or a from/to date range (frmReports' month or cmbFromDate/cmbToDate).");
    }

    /// <summary>The period caption &quot;January 2025&quot;.</summary>
    private static string MonthLabel(int month, int year) =>
        new DateTime(year, month, 1).ToString("MMMM yyyy", CultureInfo.InvariantCulture);

    /// <summary>Add one named, value-bound query parameter.</summary>
    internal static void Param(System.Data.Common.DbCommand cmd, string name, string value)
    {
        System.Data.Common.DbParameter p = cmd.CreateParameter();
        p.ParameterName = name;
        p.Value = value;
        cmd.Parameters.Add(p);
    }

    /// <summary>A date as <c>yyyy-MM-dd</c>.</summary>
    internal static string Text(DateOnly date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>A nullable ADO.NET string column's value (null for SQL NULL).</summary>
    private static string? Text(System.Data.Common.DbDataReader reader, int index) =>
        reader.IsDBNull(index) ? null : reader.GetValue(index)?.ToString();

    /// <summary>One employee line of the report: number, display name and summed taxable.</summary>
    private sealed record EmployeeRow(string Number, string Name, decimal Taxable);
}
