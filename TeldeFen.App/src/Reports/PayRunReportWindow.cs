using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using TeldeFen.App.ViewModels;
using TeldeFen.Engine;
using TeldeFen.Store;

namespace TeldeFen.App.Reports;

/// <summary>The pay-run reports' shared scope: the selected pay dates (or a from/to range over the pay-roll
/// lines on the reports that still offer one) and the employees paid on them.</summary>
internal static class PayRunReportWindow
{
    internal static string EarningsCaption => "Total earnings";
    internal static string DeductionsCaption => "Total deductions";
    internal static string NetPayCaption => "Net pay";
    internal static string TotalsCaption => "Company totals";
    internal static string NoPayRunsText => "no pay runs in this period";

    /// <summary>The report's dates and the period caption in one pass: the selected pay dates when any were
    /// given, else (when allowDateRange is set) the pay dates with pay-roll lines in the from/to range.</summary>
    internal static Window Resolve(ReportContext ctx, bool allowDateRange)
    {
        var dates = new List<DateOnly>();
        if (ctx.PayDate is { } one) dates.Add(one);
        if (ctx.SelectedPayDates is { Count: > 0 } many) dates.AddRange(many);
        if (dates.Count > 0)
        {
            // The single pay date and the selected list may overlap; duplicates are dropped and
            // dates sorted, so each date is reported once, in order.
            List<DateOnly> selected = dates.Distinct().OrderBy(d => d).ToList();
            return new Window(selected, Period(selected.Min(), selected.Max()));
        }
        // Only used when no pay date was selected; the selected dates win over any from/to range.
        if (allowDateRange && ctx.FromDate is { } from && ctx.ToDate is { } to)
        {
            return new Window(PayDatesInRange(ctx.Store, from, to), Period(from, to));
        }
        // Neither source gave dates, for example allowDateRange was false and nothing was
        // selected.
        throw new InvalidOperationException(
            "this pay run report needs a pay date (frmReports' lstSelectedDates) or a from/to date range.");
    }

    /// <summary>The period caption — a single DD-MMM-YYYY date, or a from-to range.</summary>
    private static string Period(DateOnly from, DateOnly to) =>
        from == to
            ? from.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture)
            : from.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture) + " to " + to.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture);

    /// <summary>The distinct pay dates from-to that have pay-roll lines, ascending.</summary>
    internal static IReadOnlyList<DateOnly> PayDatesInRange(CompanyStore store, DateOnly from, DateOnly to)
    {
        using SqliteCommand cmd = store.Connection.CreateCommand();
        // Dates are stored as yyyy-MM-dd text, so string comparison orders them correctly and the
        // range bounds are inclusive.
        cmd.CommandText =
            "SELECT DISTINCT pay_date FROM payroll_line\n" +
            "WHERE pay_date >= $from AND pay_date <= $to\n" +
            "ORDER BY pay_date";
        Text(cmd, "$from", Iso(from));
        Text(cmd, "$to", Iso(to));
        using SqliteDataReader reader = cmd.ExecuteReader();
        var dates = new List<DateOnly>();
        while (reader.Read())
        {
            // Values that do not parse as yyyy-MM-dd are skipped rather than failing the report.
            if (DateOnly.TryParseExact(reader.GetValue(0)?.ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly d))
            {
                dates.Add(d);
            }
        }
        return dates;
    }

    /// <summary>Every employee paid on a pay date (at least one of their pay-roll lines falls on the date),
    /// narrowed by an optional employee filter, ordered by name.</summary>
    internal static IReadOnlyList<Employee> EmployeesOn(CompanyStore store, DateOnly payDate, IReadOnlyList<long>? employeeIds)
    {
        using SqliteCommand cmd = store.Connection.CreateCommand();
        cmd.CommandText =
            "SELECT e.id, e.employee_number, e.last_name, e.first_name\n" +
            "FROM employee e\n" +
            "WHERE EXISTS (SELECT 1 FROM payroll_line l WHERE l.employee_id = e.id AND l.pay_date = $d)\n" +
            Filter(employeeIds) + "\n" +
            "ORDER BY e.last_name, e.first_name, e.employee_number, e.id";
        Text(cmd, "$d", Iso(payDate));
        // Parameter names must line up with the $e0, $e1… placeholders built by Filter.
        AddIds(cmd, employeeIds);
        using SqliteDataReader reader = cmd.ExecuteReader();
        var employees = new List<Employee>();
        while (reader.Read())
        {
            employees.Add(new Employee(reader.GetInt64(0), Text(reader, 1), Name(Text(reader, 2), Text(reader, 3))));
        }
        return employees;
    }

    /// <summary>One employee's pay-roll lines on a pay date, at the pay date's rounding mode.</summary>
    internal static IReadOnlyList<PayRollLineRow> Lines(CompanyStore store, long employeeId, DateOnly payDate)
    {
        // Lines and NetPay both go through here, so the printed lines and net pay use the same
        // rounding mode.
        return ShellQueries.PayrollLines(store.Connection, employeeId, payDate, RoundingModeOf(store, payDate));
    }

    /// <summary>The net pay over the same lines the report body prints.</summary>
    internal static decimal NetPay(CompanyStore store, long employeeId, DateOnly payDate) =>
        ShellQueries.NetPay(Lines(store, employeeId, payDate));

    /// <summary>The pay date's recorded rounding mode; anything other than "legacy" reads as exact.</summary>
    internal static RoundingMode RoundingModeOf(CompanyStore store, DateOnly payDate)
    {
        using SqliteCommand cmd = store.Connection.CreateCommand();
        // A pay date with no pay_date row, or a null mode, reads as exact.
        cmd.CommandText = "SELECT rounding_mode FROM pay_date WHERE pay_date = $d LIMIT 1";
        Text(cmd, "$d", Iso(payDate));
        // Matching is exact and case-sensitive; "Legacy" reads as exact.
        return cmd.ExecuteScalar() as string == "legacy" ? RoundingMode.Legacy : RoundingMode.Exact;
    }

    /// <summary>The employee filter clause — nothing when the run named no employees; one parameter per
    /// employee id.</summary>
    private static string Filter(IReadOnlyList<long>? employeeIds)
    {
        if (employeeIds is not { Count: > 0 })
        {
            return string.Empty;
        }
        // One placeholder per id, for example three ids give "$e0,$e1,$e2"; the ids are never
        // spliced into the SQL text.
        return " AND e.id IN (" + string.Join(',', employeeIds.Select((_, i) => $"$e{i}")) + ")";
    }

    /// <summary>Binds the filter's parameters, order-aligned with Filter.</summary>
    private static void AddIds(DbCommand cmd, IReadOnlyList<long>? employeeIds)
    {
        for (int i = 0; i < (employeeIds?.Count ?? 0); i++)
        {
            DbParameter parameter = cmd.CreateParameter();
            parameter.ParameterName = $"$e{i}";
            parameter.Value = employeeIds![i];
            cmd.Parameters.Add(parameter);
        }
    }

    /// <summary>"Last, First", skipping blank parts.</summary>
    private static string Name(string lastName, string firstName) =>
        string.Join(", ", new[] { lastName, firstName }.Where(s => !string.IsNullOrWhiteSpace(s)));

    private static void Text(DbCommand cmd, string name, string value)
    {
        DbParameter parameter = cmd.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value;
        cmd.Parameters.Add(parameter);
    }

    internal static string Iso(DateOnly date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Null columns become empty strings, so Employee fields are never null.
    /// </summary>
    private static string Text(DbDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? string.Empty : reader.GetValue(ordinal)?.ToString() ?? string.Empty;

    /// <summary>The scope the pay-run reports resolve to: the pay dates (ascending, duplicates dropped) and the
    /// period caption.</summary>
    internal sealed record Window(IReadOnlyList<DateOnly> Dates, string Period);

    /// <summary>One employee on a pay-run report: the table key, the employee number and the display name.</summary>
    internal sealed record Employee(long Id, string Number, string Name);
}
