using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using TeldeFen.Engine;
using TeldeFen.Store;
using TeldeFen.TaxRules;

namespace TeldeFen.Core.Statutory;

/// <summary>
/// The EMP 201 monthly-declaration figures for one period. A pure projection of
/// posted runs; never invents a figure.
/// </summary>
/// <remarks>
/// <para>
/// <b>SDL.</b> Leviable payroll at <see cref="SdlRate"/> (1%), or a fixed
/// <c>0.00</c> while the employer is exempt: the E-08 correction is on and the
/// declared exemption month has begun.
/// </para>
/// <para>
/// <b>UIF.</b> The employee deduction, matched by the employer's contribution,
/// so the UIF total is twice the employee figure.
/// </para>
/// </remarks>
public static class Emp201
{
    /// <summary>IRP5 code 4102: PAYE withheld.</summary>
    internal const long PayeIrp5Code = 4102;

    /// <summary>IRP5 code of the UIF deduction recorded against the employee.</summary>
    internal const long UifIrp5Code = 1000;

    /// <summary>SDL, one per cent of leviable payroll.</summary>
    internal const decimal SdlRate = 0.01m;

    /// <summary>Trailing 12-month leviable payroll above which a declared SDL
    /// exemption is warned about.</summary>
    internal const decimal SdlExemptionThreshold = 500_000m;

    /// <summary>The month from which the employer is declared exempt from SDL
    /// (<c>company.sdl_exempt_from</c>, a <c>YYYY-MM</c> text month), or
    /// <c>null</c> while it is liable.</summary>
    public static DateOnly? SdlExemptFrom(CompanyStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        using var command = store.Connection.CreateCommand();
        command.CommandText = "SELECT sdl_exempt_from FROM company WHERE id = 1";
        var value = command.ExecuteScalar() as string;
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }

        // The stored month must be exactly yyyy-MM; any other text throws here rather than being
        // read as liable.
        var month = DateOnly.ParseExact(value, "yyyy-MM", CultureInfo.InvariantCulture);
        return new DateOnly(month.Year, month.Month, 1);
    }

    /// <summary>Declares the SDL exemption from <paramref name="year"/>-<paramref name="month"/>.
    /// Owner-only; audited with the acting user.</summary>
    public static DateOnly SetSdlExemptFrom(CompanyStore store, int year, int month, string actor)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentException.ThrowIfNullOrWhiteSpace(actor);
        var month1 = new DateOnly(year, month, 1);
        WriteExemptFrom(store, actor, month1.ToString("yyyy-MM", CultureInfo.InvariantCulture));
        return month1;
    }

    /// <summary>Withdraws the SDL exemption declaration (back to SDL-liable).
    /// Owner-only; audited.</summary>
    public static void SetSdlLiable(CompanyStore store, string actor)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentException.ThrowIfNullOrWhiteSpace(actor);
        WriteExemptFrom(store, actor, null);
    }

    private static void WriteExemptFrom(CompanyStore store, string actor, string? value)
    {
        // The owner check runs before the actor is swapped and before the transaction opens, so a
        // refused caller leaves the store's actor and the company row untouched.
        RequireOwner(store, actor);
        var previousActor = store.Actor;
        // The actor is set on the store for the span of the write and always restored in the
        // finally block, even when the update or the audit throws.
        store.Actor = actor;
        try
        {
            using var transaction = store.Connection.BeginTransaction();
            // Reading the previous value inside the same transaction keeps the audit's
            // before-image consistent with the update it records.
            var (exists, previousText) = ReadExemptFromText(store, transaction);
            if (!exists)
            {
                throw new InvalidOperationException(
                    "the company file has no company row (id = 1) to declare the SDL exemption on.");
            }

            using (var update = store.Connection.CreateCommand())
            {
                update.Transaction = transaction;
                update.CommandText = "UPDATE company SET sdl_exempt_from = $v WHERE id = 1";
                // A null value is bound as DBNull so the column becomes NULL, which SdlExemptFrom
                // reads as SDL-liable.
                update.Parameters.AddWithValue("$v", (object?)value ?? DBNull.Value);
                update.ExecuteNonQuery();
            }

            // The audit row is written before the commit, so an audit failure disposes the
            // transaction uncommitted and the exemption change is rolled back with it.
            Audit.Record(store.Connection, store.Actor, "company", "1", "update",
                JsonSerializer.Serialize(new { sdl_exempt_from = previousText }),
                JsonSerializer.Serialize(new { sdl_exempt_from = value, actor = store.Actor }));
            transaction.Commit();
        }
        finally
        {
            store.Actor = previousActor;
        }
    }

    private static (bool Exists, string? Text) ReadExemptFromText(
        CompanyStore store,
        SqliteTransaction tx)
    {
        using var command = store.Connection.CreateCommand();
        command.Transaction = tx;
        command.CommandText = "SELECT sdl_exempt_from FROM company WHERE id = 1";
        var raw = command.ExecuteScalar();
        // ExecuteScalar gives null only when there is no row; a row whose column is NULL comes
        // back as DBNull, which "as string" turns into a null text while still counting as
        // existing.
        return raw is null ? (false, null) : (true, raw as string);
    }

    private static void RequireOwner(CompanyStore store, string actor)
    {
        using var command = store.Connection.CreateCommand();
        command.CommandText =
            "SELECT role, disabled FROM app_user WHERE user_name = $u COLLATE NOCASE";
        command.Parameters.AddWithValue("$u", actor);
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            throw new UnauthorizedAccessException(
                $"{actor} is not a user of this company file and may not declare the SDL exemption; nothing written.");
        }

        var role = reader.GetString(0);
        // Any nonzero disabled flag refuses the write, whatever the role.
        if (reader.GetInt64(1) != 0)
        {
            throw new UnauthorizedAccessException(
                $"{actor} is a disabled account and may not declare the SDL exemption; nothing written.");
        }

        if (Users.ParseRole(role) != UserRole.Owner)
        {
            throw new UnauthorizedAccessException(
                $"only an owner may declare the SDL exemption ({actor} is {role}); nothing written.");
        }
    }

    /// <summary>
    /// The declared month's figures over the pay dates from its first through
    /// <paramref name="payDate"/>, by default the month's last day.
    /// </summary>
    public static Emp201Figures ForMonth(
        CompanyStore store,
        int year,
        int month,
        DateOnly? payDate = null,
        CompanyCorrections? corrections = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        var firstOfMonth = new DateOnly(year, month, 1);
        // The default pay date is the month's last day. Example: 2024-02 gives 2024-02-29.
        var employmentTaxPayDate = payDate ?? firstOfMonth.AddMonths(1).AddDays(-1);
        if (employmentTaxPayDate < firstOfMonth)
        {
            // Otherwise the window below is inverted and every figure comes back as a quiet zero.
            throw new ArgumentOutOfRangeException(
                nameof(payDate),
                payDate,
                "The pay date falls before the first of the declared month.");
        }

        return Window(store, firstOfMonth, employmentTaxPayDate,
            corrections ?? CorrectionsStore.ForCompany(store, TaxYear.ForDate(firstOfMonth)));
    }

    /// <summary>The figures for an explicit range of pay dates; corrections
    /// default to those of the tax year the range starts in.</summary>
    public static Emp201Figures ForRange(
        CompanyStore store,
        DateOnly from,
        DateOnly to,
        CompanyCorrections? corrections = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        if (to < from)
        {
            throw new ArgumentOutOfRangeException(
                nameof(to), to, "The range ends before it starts.");
        }

        return Window(store, from, to,
            corrections ?? CorrectionsStore.ForCompany(store, TaxYear.ForDate(from)));
    }

    private static Emp201Figures Window(
        CompanyStore store,
        DateOnly from,
        DateOnly to,
        CompanyCorrections corrections)
    {
        var lo = Text(from);
        var hi = Text(to);

        // Grouped by pay date: EMP 201 reports by pay date.
        var paye = SumByPayDate(
            store, "payroll_detail_tax", "total", null, lo, hi);
        var paye4102 = SumByPayDate(
            store, "payroll_detail_deduction", "total", PayeIrp5Code, lo, hi);
        var uifDeductions = SumByPayDate(
            store, "payroll_detail_deduction", "total", UifIrp5Code, lo, hi);
        // Employees UIF is withheld from in the window.
        var uifEmployeesInWindow = CountDistinctEmployeesWithUif(store, lo, hi);
        // Exemption is judged once, from the window's start month, and that one answer is applied
        // to every pay-date row and to the total.
        var exempt = SdlExemptionActive(store, from, corrections);

        var rows = new List<Emp201PayDateRow>();
        var payeTotal = 0m;
        var paye4102Total = 0m;
        var uifTotal = 0m;
        // The row set is the union of pay dates found in any of the three sums, in date order; a
        // date missing from one sum reads as zero for it.
        foreach (var payDate in paye.Keys
            .Union(paye4102.Keys)
            .Union(uifDeductions.Keys)
            .OrderBy(d => d))
        {
            var payeRow = Get(paye, payDate);
            var chargingTot = Get(paye4102, payDate);
            var uifRow = Get(uifDeductions, payDate);
            rows.Add(new Emp201PayDateRow(payDate, payeRow, chargingTot, uifRow,
                SdlFigure(payeRow, corrections, exempt)));
            payeTotal += payeRow;
            paye4102Total += chargingTot;
            uifTotal += uifRow;
        }

        var (etiAllowance, etiAllowed, etiExcess) = EtiClaim(
            store, from, to, paye4102);

        return new Emp201Figures(from, to, payeTotal, paye4102Total, uifTotal, uifTotal,
            Money.Round2(uifTotal * 2m), SdlFigure(payeTotal, corrections, exempt), exempt,
            uifEmployeesInWindow, etiAllowance, rows, etiAllowed, etiExcess);
    }

    /// <summary>The declaration's ETI claim: the computed allowance, the part of
    /// it covered by the PAYE deducted in the window, and the remainder.</summary>
    /// <remarks>
    /// Months of the tax year before the pay date's month carry their recorded
    /// incentives, each limited by that month's PAYE deducted; the count resets
    /// at a new tax year. The segment from the later of the window's start and
    /// the pay date's month adds its incentives, and the whole is capped at the
    /// PAYE deducted in that segment.
    /// </remarks>
    private static (decimal Computed, decimal Allowed, decimal Excess) EtiClaim(
        CompanyStore store,
        DateOnly from,
        DateOnly to,
        SortedDictionary<DateOnly, decimal> windowPaye)
    {
        var yearStart = TaxYear.ForDate(from).Start;
        var firstOfPayDateMonth = new DateOnly(to.Year, to.Month, 1);
        // The segment starts at the later of the window's start and the first of the pay date's
        // month. Example: from 2024-05-10, to 2024-06-25 gives a segment from 2024-06-01; earlier
        // months are handled month by month above.
        var segmentFrom = from > firstOfPayDateMonth ? from : firstOfPayDateMonth;
        var verbatimLo = Text(yearStart);
        // The month-by-month part ends on the day before the pay date's month. When the pay date
        // falls in the tax year's first month this is earlier than the year's start, the loop does
        // not run and the carried amount stays zero.
        var verbatimHi = Text(firstOfPayDateMonth.AddDays(-1));
        var verbatimIncentive = SumByMonth(store, verbatimLo, verbatimHi,
            "SELECT substr(pay_date, 1, 7), COALESCE(SUM(x.amount), 0) FROM "
            + "( SELECT pay_date, incentive_amount AS amount FROM eti_setup "
            + "  WHERE pay_date >= $lo AND pay_date <= $hi "
            + "UNION ALL SELECT pay_date, tax_incentive FROM eti_payroll "
            + "  WHERE pay_date >= $lo AND pay_date <= $hi) x GROUP BY substr(pay_date, 1, 7)");
        var verbatimPaye4102 = SumByMonth(store, verbatimLo, verbatimHi,
            $"SELECT substr(pay_date, 1, 7), COALESCE(SUM(total), 0) "
            + $"FROM payroll_detail_deduction WHERE pay_date >= $lo AND pay_date <= $hi "
            + $"AND irp5_code = {PayeIrp5Code} GROUP BY substr(pay_date, 1, 7)");
        var allowance = 0m;
        for (var month = yearStart; month < firstOfPayDateMonth; month = month.AddMonths(1))
        {
            // The loop starts at the tax year's first month, so any later March is a new tax year
            // and the carried amount restarts at zero. The first month is skipped here because the
            // amount is already zero.
            if (month.Month == 3 && month != yearStart)
            {
                allowance = 0m; // a new tax year resets the count
            }

            var monthKey = month.ToString("yyyy-MM", CultureInfo.InvariantCulture);
            var employeesInMonth = verbatimIncentive.TryGetValue(monthKey, out var e)
                ? Money.Round2(e) : 0m;
            var recordedPaye4102 = verbatimPaye4102.TryGetValue(monthKey, out var p) ? p : 0m;
            // Each pre-segment month adds its recorded incentive less what that month's PAYE
            // absorbs, with the PAYE measured against the carried amount plus the month's
            // incentive. Example: carried 100, incentive 300, PAYE 250 gives 100 + 300 - min(400,
            // 250) = 150 carried.
            allowance += employeesInMonth - Math.Min(allowance + employeesInMonth, recordedPaye4102);
        }

        var segmentIncentive = SumIncentive(store, Text(segmentFrom), Text(to));
        // Only PAYE on pay dates inside the segment caps the claim, so PAYE from earlier window
        // months never absorbs the segment's incentive.
        var windowPaye4102Total = windowPaye.Where(kv => kv.Key >= segmentFrom).Sum(kv => kv.Value);
        var computedAllowance = Money.Round2(allowance + segmentIncentive);
        var allowed = Math.Min(computedAllowance, windowPaye4102Total);
        // Excess is never negative because allowed is at most the computed allowance.
        return (computedAllowance, allowed, computedAllowance - allowed);
    }

    /// <summary>Runs <paramref name="sql"/> with <paramref name="lo"/> and
    /// <paramref name="hi"/> bound, summing by the month key in its first column.</summary>
    private static Dictionary<string, decimal> SumByMonth(
        CompanyStore store,
        string lo,
        string hi,
        string sql)
    {
        var byPeriod = new Dictionary<string, decimal>(StringComparer.Ordinal);
        using var command = store.Connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("$lo", lo);
        command.Parameters.AddWithValue("$hi", hi);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // A later row with the same month key replaces an earlier one. Each query here groups
            // by month, so every key comes once.
            byPeriod[reader.GetString(0)] = ToDecimal(reader.GetValue(1));
        }

        return byPeriod;
    }

    private static decimal SumIncentive(CompanyStore store, string lo, string hi)
    {
        using var command = store.Connection.CreateCommand();
        command.CommandText = "SELECT COALESCE(SUM(x.amount), 0) FROM "
            + "( SELECT incentive_amount AS amount FROM eti_setup "
            + "  WHERE pay_date >= $lo AND pay_date <= $hi "
            + "UNION ALL SELECT tax_incentive FROM eti_payroll "
            + "  WHERE pay_date >= $lo AND pay_date <= $hi) x";
        command.Parameters.AddWithValue("$lo", lo);
        command.Parameters.AddWithValue("$hi", hi);
        return ToDecimal(command.ExecuteScalar() ?? 0m);
    }

    /// <summary>The SDL line: one per cent of <paramref name="taxableIncome"/>
    /// rounded to cents, or a fixed <c>0.00</c> when <paramref name="exempt"/>.</summary>
    internal static decimal SdlFigure(
        decimal taxableIncome,
        CompanyCorrections corrections,
        bool exempt)
    {
        // The corrections are not used in the figure itself, but a null is still refused.
        ArgumentNullException.ThrowIfNull(corrections);
        return exempt
            ? 0.00m
            : Money.Round2(taxableIncome * SdlRate);
    }

    /// <summary>
    /// Whether the SDL exemption applies to <paramref name="from"/>'s month: the
    /// E-08 correction is on and the declared exemption month is on or before it.
    /// </summary>
    private static bool SdlExemptionActive(
        CompanyStore store,
        DateOnly from,
        CompanyCorrections corrections)
    {
        ArgumentNullException.ThrowIfNull(corrections);
        if (!corrections.IsOn("E-08"))
        {
            return false;
        }

        var exemptFrom = SdlExemptFrom(store);
        return exemptFrom is not null
            && new DateOnly(from.Year, from.Month, 1) >= exemptFrom.Value;
    }

    /// <summary>The trailing-12-month leviable payroll for the SDL threshold
    /// check: the payroll tax totals over the 12 months ending with
    /// <paramref name="month"/>'s.</summary>
    public static decimal TrailingLeviable(CompanyStore store, DateOnly month)
    {
        ArgumentNullException.ThrowIfNull(store);
        // Twelve months ending with the given month. Example: 2024-06-15 gives 2023-07-01 through
        // 2024-06-30.
        var firstMonth = new DateOnly(month.Year, month.Month, 1).AddMonths(-11);
        var lastMonth = new DateOnly(
            month.Year, month.Month, DateTime.DaysInMonth(month.Year, month.Month));

        return SumByPayDate(
            store,
            "payroll_detail_tax",
            "total",
            null,
            Text(firstMonth),
            Text(lastMonth))
            .Values.Sum();
    }

    /// <summary>A warning when the SDL-exempt figures' trailing payroll exceeds
    /// the exemption threshold; otherwise <c>null</c>. Advisory only.</summary>
    public static string? SdlExemptionWarning(CompanyStore store, Emp201Figures figures)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(figures);
        if (!figures.SdlExempt)
        {
            return null;
        }

        var trailing = TrailingLeviable(store, figures.To);
        // Payroll exactly at the threshold gives no warning; only an amount above it does.
        return trailing <= SdlExemptionThreshold
            ? null
            : "SDL exemption: trailing 12 months R"
                + trailing.ToString("#,##0.00", CultureInfo.InvariantCulture)
                + " exceeds R500 000";
    }

    private static SortedDictionary<DateOnly, decimal> SumByPayDate(
        CompanyStore store,
        string table,
        string column,
        long? irp5Code,
        string lo,
        string hi)
    {
        var byPayDate = new SortedDictionary<DateOnly, decimal>();
        using var command = store.Connection.CreateCommand();
        // Only the table and column names are put into the SQL text, and every call passes fixed
        // names; the dates and the IRP5 code are bound as parameters.
        command.CommandText = irp5Code is null
            ? $"SELECT pay_date, COALESCE(SUM({column}), 0) "
                + $"FROM {table} WHERE pay_date >= $lo AND pay_date <= $hi GROUP BY pay_date"
            : $"SELECT pay_date, COALESCE(SUM({column}), 0) FROM {table} "
                + "WHERE pay_date >= $lo AND pay_date <= $hi AND irp5_code = $code GROUP BY pay_date";
        command.Parameters.AddWithValue("$lo", lo);
        command.Parameters.AddWithValue("$hi", hi);
        if (irp5Code is { } code)
        {
            command.Parameters.AddWithValue("$code", code);
        }

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            byPayDate[Parse(reader.GetString(0))] = ToDecimal(reader.GetValue(1));
        }

        return byPayDate;
    }

    private static int CountDistinctEmployeesWithUif(CompanyStore store, string lo, string hi)
    {
        using var command = store.Connection.CreateCommand();
        command.CommandText = "SELECT COUNT(DISTINCT employee_id) FROM payroll_detail_deduction "
            + "WHERE pay_date >= $lo AND pay_date <= $hi AND irp5_code = $code";
        command.Parameters.AddWithValue("$lo", lo);
        command.Parameters.AddWithValue("$hi", hi);
        command.Parameters.AddWithValue("$code", UifIrp5Code);
        var raw = command.ExecuteScalar();
        return raw is null or DBNull ? 0 : Convert.ToInt32(raw, CultureInfo.InvariantCulture);
    }

    private static decimal Get(SortedDictionary<DateOnly, decimal> byDate, DateOnly date) =>
        byDate.TryGetValue(date, out var value) ? value : 0m;

    private static string Text(DateOnly date) =>
        date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static DateOnly Parse(string text) =>
        DateOnly.ParseExact(text.AsSpan(0, 10), "yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static decimal ToDecimal(object value) =>
        value is null or DBNull ? 0m : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
}
