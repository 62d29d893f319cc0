using System.Data.Common;
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;
using TeldeFen.Engine;
using TeldeFen.Store;

namespace TeldeFen.Core.Statutory;

/// <summary>One employer month of the EMP501 supporting schedule.</summary>
/// <param name="Month">Calendar month 1-12.</param>
/// <param name="Name">Month name as it must appear on the schedule.</param>
/// <param name="PayeLiability">PAYE liability for the month: tax run liability + lump-sum liability.</param>
/// <param name="Sdl">SDL for the month: 1% of taxable income + lump-sum amount.</param>
/// <param name="Uif">UIF for the month: employee UIF deductions × 2 (employees' + employer's share).</param>
public sealed record Emp501MonthRow(int Month, string Name, decimal PayeLiability, decimal Sdl, decimal Uif)
{
    /// <summary>Employer total for the month: liability + SDL + UIF.</summary>
    public decimal Total => Money.Round2(PayeLiability + Sdl + Uif);
}

/// <summary>One employee month (IRP501 supporting schedule): PAYE deducted that month.</summary>
public sealed record Irp501MonthRow(int Month, string Name, decimal PayeDeducted);

/// <summary>IT3(a) vs. employer schedule for one employee.</summary>
/// <param name="EmployeeNumber">Employee number.</param>
/// <param name="Liability">Sum of the employer's monthly PAYE liability for the year.</param>
/// <param name="Certificates">Sum of PAYE from code 4102 lines on the employee's certificates.</param>
public sealed record ReconciliationEmployeeDiff(string EmployeeNumber, decimal Liability, decimal Certificates)
{
    /// <summary>Difference certificates − liability.</summary>
    public decimal Difference => Certificates - Liability;
}

/// <summary>
/// Procedural Emp501 schedule + IT3(a) reconciliation.
/// Maps the stored rows onto the supporting figures of SARS form Emp501:
/// employer PAYE = tax_liability + lump_sum_liability, employer SDL = 1% of
/// taxable_income + lump_sum_amount, employer UIF = twice the employees' UIF
/// deductions, the IRP501 supporting schedule = employee deductions with code 4102.
/// Read-only: it only queries the store.
/// </summary>
public static class Emp501
{
    /// <summary>SA tax-year months, March of the start year through February, with month names.</summary>
    public static IReadOnlyList<(int Month, string Name)> TaxYearMonths { get; } = BuildMonths();

    /// <summary>
    /// Build the monthly breakdown, the reconciliation and the ETI
    /// periodic-remainder cascade for SA tax year <paramref name="taxYear"/>.
    /// </summary>
    public static Emp501Figures ForTaxYear(CompanyStore store, int taxYear)
    {
        ArgumentNullException.ThrowIfNull(store);
        var year = new TaxYear(taxYear);
        // Dates are ISO text, so the string comparisons in the queries order correctly. Both
        // bounds are inclusive, so payments on the start and end dates count.
        var from = year.Start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var to = year.End.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        // PAYE per pay month: monthly call + lump sum. tax_run.pay_date is an ISO date,
        // so months group on its first 7 characters.
        var payeByMonth = new Dictionary<string, decimal>(StringComparer.Ordinal);
        using (var cmd = store.Connection.CreateCommand())
        {
            cmd.CommandText = """
                SELECT substr(pay_date, 1, 7),
                       COALESCE(SUM(tax_liability), 0) + COALESCE(SUM(lump_sum_liability), 0)
                FROM tax_run
                WHERE pay_date >= $from AND pay_date <= $to
                GROUP BY substr(pay_date, 1, 7)
                """;
            cmd.Parameters.AddWithValue("$from", from);
            cmd.Parameters.AddWithValue("$to", to);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                payeByMonth[reader.GetString(0)] = Money.Round2(reader.GetDecimal(1));
            }
        }

        // SDL per pay month: 1% of taxable income + lump-sum amount (SDL rate 1.00%).
        var sdlByMonth = new Dictionary<string, decimal>(StringComparer.Ordinal);
        using (var cmd = store.Connection.CreateCommand())
        {
            cmd.CommandText = """
                SELECT substr(pay_date, 1, 7),
                       COALESCE(SUM(taxable_income), 0) + COALESCE(SUM(lump_sum_amount), 0)
                FROM tax_run
                WHERE pay_date >= $from AND pay_date <= $to
                GROUP BY substr(pay_date, 1, 7)
                """;
            cmd.Parameters.AddWithValue("$from", from);
            cmd.Parameters.AddWithValue("$to", to);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // The 1% is applied to the month's combined total before rounding. For example,
                // 12345.67 gives 123.4567, which rounds to 123.46.
                sdlByMonth[reader.GetString(0)]
                    = Money.Round2(reader.GetDecimal(1) * 0.01m);
            }
        }

        // UIF per pay month: UIF deduction lines × 2 gives the employees' +
        // employer's share.
        var uifByMonth = new Dictionary<string, decimal>(StringComparer.Ordinal);
        using (var cmd = store.Connection.CreateCommand())
        {
            cmd.CommandText = """
                SELECT substr(pay_date, 1, 7), COALESCE(SUM(total), 0) * 2
                FROM payroll_detail_deduction
                WHERE pay_date >= $from AND pay_date <= $to AND upper(trim(description)) = 'UIF'
                GROUP BY substr(pay_date, 1, 7)
                """;
            cmd.Parameters.AddWithValue("$from", from);
            cmd.Parameters.AddWithValue("$to", to);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                uifByMonth[reader.GetString(0)] = Money.Round2(reader.GetDecimal(1));
            }
        }

        // 4102 employees' PAYE per pay month, as imported.
        var payeCodeByMonth = new Dictionary<string, decimal>(StringComparer.Ordinal);
        using (var cmd = store.Connection.CreateCommand())
        {
            cmd.CommandText = """
                SELECT substr(pay_date, 1, 7), COALESCE(SUM(total), 0)
                FROM payroll_detail_deduction
                WHERE pay_date >= $from AND pay_date <= $to AND COALESCE(irp5_code, 0) = 4102
                GROUP BY substr(pay_date, 1, 7)
                """;
            cmd.Parameters.AddWithValue("$from", from);
            cmd.Parameters.AddWithValue("$to", to);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                payeCodeByMonth[reader.GetString(0)] = Money.Round2(reader.GetDecimal(1));
            }
        }

        var months = new List<Emp501MonthRow>(12);
        foreach (var (month, name) in TaxYearMonths)
        {
            // The key must be built exactly like the SQL substr(pay_date, 1, 7) groups, or the
            // lookup misses and the month silently shows zero.
            var key = MonthKey(year.EndingYear, month);
            months.Add(new Emp501MonthRow(
                month,
                name,
                payeByMonth.TryGetValue(key, out var paye) ? paye : 0m,
                sdlByMonth.TryGetValue(key, out var sdl) ? sdl : 0m,
                uifByMonth.TryGetValue(key, out var uif) ? uif : 0m));
        }

        var irp501Rows = new List<Irp501MonthRow>(12);
        foreach (var (month, name) in TaxYearMonths)
        {
            var key = MonthKey(year.EndingYear, month);
            irp501Rows.Add(new Irp501MonthRow(
                month,
                name,
                payeCodeByMonth.TryGetValue(key, out var amount) ? amount : 0m));
        }

        // ETI periodic remainder, supporting figure only: ETI cannot create a
        // refund, so what exceeds the month's liability carries forward.
        var etiByMonth = new Dictionary<string, decimal>(StringComparer.Ordinal);
        using (var cmd = store.Connection.CreateCommand())
        {
            // UNION ALL keeps duplicate amounts from the two tables. Incentive recorded in both
            // eti_setup and eti_payroll for a month is added twice.
            cmd.CommandText =
                "SELECT substr(pay_date, 1, 7), COALESCE(SUM(x.amount), 0) FROM ( " +
                "SELECT pay_date, incentive_amount AS amount FROM eti_setup   WHERE pay_date >= $from AND pay_date <= $to " +
                "UNION ALL " +
                "SELECT pay_date, tax_incentive          FROM eti_payroll WHERE pay_date >= $from AND pay_date <= $to) x " +
                "GROUP BY substr(pay_date, 1, 7)";
            cmd.Parameters.AddWithValue("$from", from);
            cmd.Parameters.AddWithValue("$to", to);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                etiByMonth[reader.GetString(0)] = Money.Round2(reader.GetDecimal(1));
            }
        }

        var remainder = 0m;
        var claimed = 0m;
        // The carry-forward depends on months being in tax-year order, March first, which
        // TaxYearMonths guarantees. Incentive is used only up to the month's liability and the
        // rest carries forward. For example, a liability of 1000 with incentive 1500 uses 1000 and
        // carries 500; a following month with liability 300 and no incentive uses 300 and leaves
        // 200.
        foreach (var row in months)
        {
            var incentive = etiByMonth.TryGetValue(MonthKey(year.EndingYear, row.Month), out var v) ? v : 0m;
            // The sum of carried remainder and new incentive is capped by the liability, so used
            // is never more than either. The remainder therefore never goes negative while the
            // incentive and liability are non-negative.
            var used = Math.Min(remainder + incentive, row.PayeLiability);
            remainder += incentive - used;
            claimed += used;
        }

        return new Emp501Figures
        {
            Months = months,
            Irp501Rows = irp501Rows,
            Reconciliation = Reconcile(
                store, year.EndingYear, from, to, months.Sum(m => m.PayeLiability)),
            EtiClaimed = Money.Round2(claimed),
            EtiRemainder = Money.Round2(remainder)
        };
    }

    private static Reconciliation Reconcile(
        CompanyStore store, int endingYear, string from, string to, decimal monthlyPayeLiability)
    {
        // Employer liability per employee over the same pay-date range as ForTaxYear.
        var liabilityByEmployee = new Dictionary<long, (string Number, decimal Liability)>();
        using (var cmd = store.Connection.CreateCommand())
        {
            cmd.CommandText = """
                SELECT t.employee_id, e.employee_number,
                       COALESCE(SUM(t.tax_liability), 0) + COALESCE(SUM(t.lump_sum_liability), 0)
                FROM tax_run AS t
                JOIN employee AS e ON e.id = t.employee_id
                WHERE t.pay_date >= $from AND t.pay_date <= $to
                GROUP BY t.employee_id
                """;
            cmd.Parameters.AddWithValue("$from", from);
            cmd.Parameters.AddWithValue("$to", to);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                liabilityByEmployee[reader.GetInt64(0)]
                    = (reader.GetString(1), Money.Round2(reader.GetDecimal(2)));
            }
        }

        // Without certificates for the year, every employee would show a full-liability
        // difference. The result instead carries false, a certificate total of 0 and no diffs.
        if (!CertificatesCompiledForYear(store, endingYear))
        {
            return new Reconciliation(
                false, 0m, monthlyPayeLiability, Array.Empty<ReconciliationEmployeeDiff>());
        }

        // Certificates per employee: direct sum of code 4102 lines.
        var certificatesByEmployee = new Dictionary<long, (string Number, decimal Amount)>();
        using (var cmd = store.Connection.CreateCommand())
        {
            cmd.CommandText = """
                SELECT c.employee_id, e.employee_number, COALESCE(SUM(l.total), 0)
                FROM irp5_certificate AS c
                JOIN irp5_certificate_line AS l ON l.certificate_id = c.id
                JOIN employee AS e ON e.id = c.employee_id
                WHERE c.tax_year = $year AND l.irp5_code = 4102 AND l.section = 'tax'
                GROUP BY c.employee_id
                """;
            cmd.Parameters.AddWithValue("$year", endingYear);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                certificatesByEmployee[reader.GetInt64(0)]
                    = (reader.GetString(1), Money.Round2(reader.GetDecimal(2)));
            }
        }

        var diffs = new List<ReconciliationEmployeeDiff>();
        // Distinct covers employees present on one side only. The order by id keeps the diff list
        // stable between runs.
        foreach (var id in liabilityByEmployee.Keys.Concat(certificatesByEmployee.Keys).Distinct().OrderBy(id => id))
        {
            // A side with no row counts as a zero amount, so an employee with only certificates or
            // only liability still produces a diff.
            var liability = liabilityByEmployee.TryGetValue(id, out var l) ? l : (Number: string.Empty, Liability: 0m);
            var certificate = certificatesByEmployee.TryGetValue(id, out var c) ? c : (Number: string.Empty, Amount: 0m);
            // Either side may lack the employee, and a missing side has an empty number, so the
            // number comes from whichever side has one.
            var number = liability.Number.Length > 0 ? liability.Number : certificate.Number;
            // Both numbers are empty only when both joined rows returned an empty employee_number.
            // Such rows cannot be reported by number, so they are dropped.
            if (number.Length == 0)
            {
                continue;
            }
            // An amount on a certificate with no liability behind it is a genuine
            // mismatch and is reported.
            if (Money.Round2(certificate.Amount - liability.Liability) == 0m)
            {
                continue;
            }
            diffs.Add(new ReconciliationEmployeeDiff(number, liability.Liability, certificate.Amount));
        }

        return new Reconciliation(
            true,
            certificatesByEmployee.Values.Sum(v => v.Amount),
            monthlyPayeLiability,
            diffs);
    }

    private static bool CertificatesCompiledForYear(CompanyStore store, int endingYear)
    {
        using var cmd = store.Connection.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM irp5_certificate WHERE tax_year = $year";
        cmd.Parameters.AddWithValue("$year", endingYear);
        // COUNT(*) comes back from SQLite as a 64-bit integer, and Convert turns it into a long
        // regardless of the boxed type.
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
    }

    /// <summary>SA pay month key <c>yyyy-MM</c>; months March-December run in the starting calendar year.</summary>
    private static string MonthKey(int endingYear, int month)
        => string.Create(CultureInfo.InvariantCulture, $"{(month >= 3 ? endingYear - 1 : endingYear):0000}-{month:00}");

    private static IReadOnlyList<(int Month, string Name)> BuildMonths()
    {
        var names = new[] { "March", "April", "May", "June", "July", "August",
            "September", "October", "November", "December", "January", "February" };
        var months = new List<(int, string)>(12);
        // The names array is indexed from March, so month 3 maps to index 0. The order built here
        // is the order of every schedule and of the ETI carry-forward.
        for (var month = 3; month <= 12; month++)
        {
            months.Add((month, names[month - 3]));
        }
        months.Add((1, "January"));
        months.Add((2, "February"));
        return months;
    }
}
