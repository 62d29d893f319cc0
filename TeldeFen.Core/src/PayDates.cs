using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using TeldeFen.Engine;
using TeldeFen.Store;

namespace TeldeFen.Core;

/// <summary>
/// The "next pay date": the next date of a cycle along the cycle's
/// cadence, plus adding, deleting and listing a cycle's pay dates.
/// </summary>
public static class PayDates
{
    /// <summary>
    /// The cycle's next date: the last pay date plus one cadence step --
    /// which for a monthly cycle is the month end of the month
    /// <i>after</i> the last date's month. Throws when the cycle has no
    /// dates yet.
    /// </summary>
    public static DateOnly Next(CompanyStore store, long payCycleId)
    {
        ArgumentNullException.ThrowIfNull(store);

        var lastDate = LastDate(store, payCycleId);
        var cycle = CycleOf(store, payCycleId);
        return NextAfter(cycle, lastDate);
    }

    /// <summary>
    /// The arithmetic alone -- no store. Monthly lands on the last day of
    /// the following month.
    /// </summary>
    public static DateOnly NextAfter(PayCycle cycle, DateOnly last) => cycle switch
    {
        PayCycle.Monthly => new DateOnly(last.AddMonths(1).Year, last.AddMonths(1).Month,
            DateTime.DaysInMonth(last.AddMonths(1).Year, last.AddMonths(1).Month)),
        PayCycle.Weekly => last.AddDays(7),
        PayCycle.BiWeekly => last.AddDays(14),
        _ => throw new InvalidOperationException(
            "this pay cycle is daily, which the legacy engine never paid on (E-09); add the date by hand."),
    };

    /// <summary>
    /// Inserts a pay date by hand. The date must not already exist on
    /// this cycle and must not precede a period that is already closed;
    /// returns the new row's id.
    /// </summary>
    public static long Add(CompanyStore store, long payCycleId, DateOnly date, string payPeriod)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentException.ThrowIfNullOrWhiteSpace(payPeriod);
        // Called only for its throw: a missing cycle or unparseable type fails before any row is
        // checked or written.
        CycleOf(store, payCycleId);

        // Dates are stored as yyyy-MM-dd text, so the string comparisons in the queries below also
        // order by date.
        var dateText = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var exists = ScalarLong(store,
            "SELECT COUNT(*) FROM pay_date WHERE pay_cycle_id = $c AND pay_date = $d",
            ("$c", payCycleId), ("$d", dateText));
        if (exists > 0)
        {
            throw new InvalidOperationException(
                $"the cycle already has a pay date on {dateText}; dates are not added twice.");
        }
        // Any closed period later than the new date blocks the insert, so dates can only be added
        // after the newest closed one.
        var closedAfter = ScalarLong(store,
            "SELECT COUNT(*) FROM pay_date WHERE pay_cycle_id = $c AND period_closed = 1 AND pay_date > $d",
            ("$c", payCycleId), ("$d", dateText));
        if (closedAfter > 0)
        {
            throw new InvalidOperationException(
                $"{dateText} is before a pay date whose period is already closed; re-open that period first.");
        }

        // The id is MAX(id)+1 over the whole table, not per cycle; an empty table gives 1.
        var id = ScalarLong(store, "SELECT COALESCE(MAX(id), 0) + 1 FROM pay_date");
        using var cmd = store.Connection.CreateCommand();
        cmd.CommandText =
            """
            INSERT INTO pay_date (id, pay_cycle_id, pay_period, pay_date, period_closed, rounding_mode)
            VALUES ($id, $c, $p, $d, 0, 'exact')
            """;
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$c", payCycleId);
        cmd.Parameters.AddWithValue("$p", payPeriod);
        cmd.Parameters.AddWithValue("$d", dateText);
        // Audited.Execute runs the insert and writes the audit entry together; the after-image
        // matches the values inserted.
        Audited.Execute(store.Connection, store.Actor, "pay_date",
            id.ToString(CultureInfo.InvariantCulture), "insert", cmd,
            beforeJson: null, afterJson: AfterJson(dateText, payPeriod));

        return id;
    }

    /// <summary>
    /// Deletes a pay date -- never a closed period, and never one that
    /// already has payroll lines written against it.
    /// </summary>
    public static void Delete(CompanyStore store, long payDateId)
    {
        ArgumentNullException.ThrowIfNull(store);

        using (var check = store.Connection.CreateCommand())
        {
            check.CommandText = "SELECT pay_date, period_closed FROM pay_date WHERE id = $id";
            check.Parameters.AddWithValue("$id", payDateId);
            using var reader = check.ExecuteReader();
            if (!reader.Read())
            {
                throw new InvalidOperationException(
                    $"pay_date row {payDateId.ToString(CultureInfo.InvariantCulture)} does not exist in this company file.");
            }
            // A closed period is refused here before the payroll-line count is even looked at.
            if (reader.GetInt64(1) != 0)
            {
                throw new InvalidOperationException(
                    $"{reader.GetString(0)} is a closed period; close periods are not deleted, re-open the period instead.");
            }
        }

        // Payroll lines are matched by date text, not by pay-date id, so lines on the same date
        // from any cycle block the delete.
        var hasLines = ScalarLong(store,
            "SELECT COUNT(*) FROM payroll_line WHERE pay_date = (SELECT pay_date FROM pay_date WHERE id = $id)",
            ("$id", payDateId));
        if (hasLines > 0)
        {
            throw new InvalidOperationException(
                $"this pay date already has {hasLines.ToString(CultureInfo.InvariantCulture)} payroll line(s); delete the run first.");
        }

        using var cmd = store.Connection.CreateCommand();
        cmd.CommandText = "DELETE FROM pay_date WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", payDateId);
        Audited.Execute(store.Connection, store.Actor, "pay_date",
            payDateId.ToString(CultureInfo.InvariantCulture), "delete", cmd,
            beforeJson: null, afterJson: null);
    }

    /// <summary>
    /// Every pay date on <paramref name="payCycleId"/>, newest first,
    /// each with the payroll-line count that decides whether Delete is
    /// still allowed on it.
    /// </summary>
    public static IReadOnlyList<PayDateRow> List(CompanyStore store, long payCycleId)
    {
        ArgumentNullException.ThrowIfNull(store);

        using var cmd = store.Connection.CreateCommand();
        cmd.CommandText =
            """
            SELECT d.id, d.pay_period, d.pay_date, d.period_closed,
                   (SELECT COUNT(*) FROM payroll_line l WHERE l.pay_date = d.pay_date)
            FROM pay_date d WHERE d.pay_cycle_id = $c ORDER BY d.pay_date DESC, d.id DESC
            """;
        cmd.Parameters.AddWithValue("$c", payCycleId);

        var dates = new List<PayDateRow>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            dates.Add(new PayDateRow(
                Id: reader.GetInt64(0),
                PayPeriod: reader.GetString(1),
                Date: DateOnly.ParseExact(reader.GetString(2), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                Closed: reader.GetInt64(3) != 0,
                LineCount: checked((int)reader.GetInt64(4))));
        }
        return dates;
    }

    private static PayCycle CycleOf(CompanyStore store, long payCycleId)
    {
        var type = ScalarText(store,
            "SELECT type FROM pay_cycle WHERE id = $c", ("$c", payCycleId))
            ?? throw new InvalidOperationException(
                $"pay cycle {payCycleId.ToString(CultureInfo.InvariantCulture)} does not exist in this company file.");
        try
        {
            // A FormatException from parsing is rethrown below as InvalidOperationException,
            // naming the cycle and its stored type.
            return PayCycleInfo.Parse(type);
        }
        catch (FormatException ex)
        {
            throw new InvalidOperationException(
                $"pay cycle {payCycleId.ToString(CultureInfo.InvariantCulture)} has type '{type}', which is not a pay cycle.", ex);
        }
    }

    private static DateOnly LastDate(CompanyStore store, long payCycleId)
    {
        // MAX over yyyy-MM-dd text yields the latest date; with no rows it returns NULL, which
        // reaches the throw.
        var text = ScalarText(store,
            "SELECT MAX(pay_date) FROM pay_date WHERE pay_cycle_id = $c", ("$c", payCycleId))
            ?? throw new InvalidOperationException(
                "this cycle has no pay dates yet; add the first date by hand.");
        return DateOnly.ParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    private static string AfterJson(string dateText, string payPeriod) =>
        $"{{\"pay_date\":\"{dateText}\",\"pay_period\":\"{payPeriod}\",\"period_closed\":0,\"rounding_mode\":\"exact\"}}";

    private static long ScalarLong(CompanyStore store, string sql, params (string Param, object? Value)[] args) =>
        Convert.ToInt64(Scalar(store, sql, args), CultureInfo.InvariantCulture);

    private static string? ScalarText(CompanyStore store, string sql, params (string Param, object? Value)[] args) =>
        Scalar(store, sql, args) as string;

    private static object? Scalar(CompanyStore store, string sql, (string Param, object? Value)[] args)
    {
        using var cmd = store.Connection.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (param, value) in args)
        {
            cmd.Parameters.AddWithValue(param, value);
        }
        return cmd.ExecuteScalar();
    }
}

/// <summary>
/// One row of the pay-date list: the stored fields, the parsed date,
/// and the derived status and delete-allowed flag.
/// </summary>
public sealed record PayDateRow(long Id, string PayPeriod, DateOnly Date, bool Closed, int LineCount)
{
    /// <summary>open | closed.</summary>
    public string StatusText => Closed ? "closed" : "open";

    /// <summary>Open and with no payroll-line rows written against it.</summary>
    public bool CanDelete => !Closed && LineCount == 0;

    /// <summary>The SARS tax year the date falls in (its ending year), for the pay-date list.</summary>
    public string TaxYearText => TaxYear.ForDate(Date).EndingYear.ToString(CultureInfo.InvariantCulture);
}
