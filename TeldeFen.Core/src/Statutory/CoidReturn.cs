using System.Globalization;

using Microsoft.Data.Sqlite;
using TeldeFen.Engine;
using TeldeFen.Store;

namespace TeldeFen.Core.Statutory;

/// <summary>
/// The COID return figures for a SARS tax year, laid out per employee across the tax year's months (March to February).
/// Each employee carries the earnings actually paid in each month and the earnings declared. Where the year's total
/// exceeds the annual ceiling, the declared figure is the monthly ceiling in every month. Employees are grouped by
/// nature of person, and each group shows its declared total and its count of paid members for each month.
/// </summary>
public static class CoidReturn
{
    /// <summary>The nature-of-person code for a director.</summary>
    public const string DirectorNature = "C";

    /// <summary>The annual earnings ceiling for COID contributions.</summary>
    public const decimal AnnualEarningsCeiling = 633168m;

    /// <summary>The declared monthly figure for an employee over the ceiling: <see cref="AnnualEarningsCeiling"/>/12.</summary>
    public const decimal MonthlyCeilingSpread = 52764m;

    /// <summary>The month columns, index 0 is March through index 11 is February.</summary>
    public static IReadOnlyList<string> MonthNames { get; } = ["Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec", "Jan", "Feb"];

    /// <summary>
    /// Assembles the return for one SARS tax year from the earnings paid in the year outside periods compiled for
    /// closure (COC = 0), totalled per employee per month. Employees are ordered by employee number and grouped by
    /// nature of person, with directors after the other groups and the rest in code order.
    /// </summary>
    public static CoidFigures ForTaxYear(CompanyStore store, int taxYear)
    {
        // The declared totals depend on every month of the year being read, so the store is
        // checked before any date arithmetic.
        ArgumentNullException.ThrowIfNull(store);

        var year = new TaxYear(taxYear);
        var from = year.Start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var to = year.End.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        var rows = new List<(long EmployeeId, string EmployeeNumber, string NatureOfPerson, int Month, decimal Amount)>();
        using (var command = store.Connection.CreateCommand())
        {
            // Dates are compared as yyyy-MM-dd text, so the range test and substr(6, 2) month
            // extraction depend on pay_date being stored in that form. Grouping by year-month
            // gives one row per employee per calendar month.
            command.CommandText = """
                SELECT p.employee_id, e.employee_number, COALESCE(e.nature_of_person, ''),
                       CAST(substr(p.pay_date, 6, 2) AS INTEGER),
                       COALESCE(SUM(p.total), 0)
                FROM payroll_detail_earning AS p
                JOIN employee AS e ON e.id = p.employee_id
                WHERE p.pay_date >= $from AND p.pay_date <= $to AND p.coc = 0
                GROUP BY p.employee_id, substr(p.pay_date, 1, 7)
                """;
            command.Parameters.AddWithValue("$from", from);
            command.Parameters.AddWithValue("$to", to);
            using var reader = command.ExecuteReader();
            while (reader.Read())
                rows.Add((reader.GetInt64(0), reader.GetString(1), reader.GetString(2), MonthIndex(reader.GetInt32(3)), reader.GetDecimal(4)));
        }

        // Employees are ordered before grouping because GroupBy keeps source order inside each
        // group, which keeps members in employee-number order.
        var groups = rows
            .GroupBy(r => r.EmployeeId)
            .Select(EmployeeFigure)
            .OrderBy(e => e.EmployeeNumber, StringComparer.Ordinal)
            .GroupBy(e => e.NatureOfPerson, StringComparer.Ordinal)
            .OrderBy(g => string.Equals(g.Key, DirectorNature, StringComparison.Ordinal) ? 1 : 0)
            .ThenBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => new CoidNatureGroup(
                g.Key,
                [.. g],
                [.. Enumerable.Range(0, 12).Select(i => g.Sum(e => e.DeclaredMonths[i]))],
                [.. Enumerable.Range(0, 12).Select(i => g.Count(e => e.ActualMonths[i] != 0m))]))
            .ToList();

        return new CoidFigures { TaxYear = taxYear, Groups = groups };
    }

    /// <summary>
    /// One employee's month columns. Up to the annual ceiling the earnings are declared as paid; above it each month
    /// is declared at the monthly ceiling and the year total at the annual ceiling.
    /// </summary>
    private static CoidEmployeeFigures EmployeeFigure(IEnumerable<(long EmployeeId, string EmployeeNumber, string NatureOfPerson, int Month, decimal Amount)> rows)
    {
        // First is safe because each group from GroupBy holds at least one row.
        var first = rows.First();
        var earnings = new decimal[12];
        // The += is needed because rows from different years that share a calendar month would
        // land in the same column.
        foreach (var row in rows) earnings[row.Month] += row.Amount;

        var actual = earnings.Select(Money.Round2).ToList();
        // The total sums unrounded amounts, so it can differ by cents from the sum of the rounded
        // month columns.
        var total = rows.Sum(r => r.Amount);
        // A total exactly at the ceiling is still declared as paid.
        if (total <= AnnualEarningsCeiling)
        {
            return new(first.EmployeeNumber, first.NatureOfPerson, actual, actual, Money.Round2(total));
        }
        else
        {
            // 52764 × 12 = 633168, so the declared months add up to the annual ceiling.
            var declared = Enumerable.Repeat(MonthlyCeilingSpread, 12).ToList();
            return new(first.EmployeeNumber, first.NatureOfPerson, actual, declared, AnnualEarningsCeiling) { AtAnnualCeiling = true };
        }
    }

    /// <summary>The zero-based column of a calendar month: March to February across the column order.</summary>
    private static int MonthIndex(int calendarMonth) => calendarMonth >= 3 ? calendarMonth - 3 : calendarMonth == 1 ? 10 : 11;
}
