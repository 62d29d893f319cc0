using System;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using TeldeFen.Engine;
using TeldeFen.Store;

namespace TeldeFen.Core.Statutory.BargainingCouncils;

/// <summary>
/// The Textile Bargaining Council return figures: the council levy, agency fees, the HIV/Aids
/// contribution, the weekly hours and the head-count for a pay period.
/// </summary>
public sealed record TbcFigures
{
    /// <summary>Weekly hours of work — the <c>THOURS</c> setup value.</summary>
    public decimal WeeklyHours { get; init; }

    /// <summary>Sum of the deductions classified under the <c>TCL</c> (council levy) setup rows.</summary>
    public decimal CouncilLevy { get; init; }

    /// <summary>Sum of the deductions classified under the <c>TAF</c> (agency fee, employee) setup rows.</summary>
    public decimal AgencyFee { get; init; }

    /// <summary>Sum of the earnings classified under the <c>TCAF</c> (agency fee, employer) setup rows.</summary>
    public decimal AgencyFeeEmployer { get; init; }

    /// <summary>Sum of the earnings classified under the <c>THIV</c> (HIV/Aids) setup rows.</summary>
    public decimal HivAids { get; init; }

    /// <summary>Employees whose employment overlaps the pay period.</summary>
    public int EmployeeCount { get; init; }

    /// <summary>
    /// The grand total: the council levy counted twice, plus the agency fees and the HIV/Aids figure.
    /// </summary>
    public decimal GrandTotal { get; init; }
}

/// <summary>The Textile Bargaining Council (TBC) reporting helpers.</summary>
public static class TbcReturn
{
    internal const string HoursKey = "THOURS";
    internal const string CouncilLevyKey = "TCL";
    internal const string AgencyFeeKey = "TAF";
    internal const string AgencyFeeEmployerKey = "TCAF";
    internal const string HivAidsKey = "THIV";

    /// <summary>Produces the Textile Bargaining Council figures for a pay-date range.</summary>
    /// <param name="store">The company store.</param>
    /// <param name="from">Inclusive start date.</param>
    /// <param name="to">Inclusive end date.</param>
    public static TbcFigures For(CompanyStore store, DateOnly from, DateOnly to)
    {
        ArgumentNullException.ThrowIfNull(store);
        // ISO text form so the pay_date and employment-date comparisons in SQLite order correctly.
        string lo = from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        string hi = to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        decimal levy = SumDeductions(store, CouncilLevyKey, lo, hi);
        decimal fee = SumDeductions(store, AgencyFeeKey, lo, hi);
        decimal employerFee = SumEarnings(store, AgencyFeeEmployerKey, lo, hi);
        decimal hivAids = SumEarnings(store, HivAidsKey, lo, hi);

        // The council levy counts twice in the grand total; fees and the HIV/Aids figure once.
        decimal grand = Money.Round2(levy * 2m + fee + employerFee + hivAids);

        return new TbcFigures
        {
            WeeklyHours = WeeklyHours(store),
            CouncilLevy = Money.Round2(levy),
            AgencyFee = Money.Round2(fee),
            AgencyFeeEmployer = Money.Round2(employerFee),
            HivAids = Money.Round2(hivAids),
            EmployeeCount = HeadCount(store, lo, hi),
            GrandTotal = grand,
        };
    }

    /// <summary>
    /// Sum of the deduction lines in the period whose description matches a type configured under the
    /// setup row <paramref name="name"/>, compared trimmed and case-insensitively.
    /// </summary>
    private static decimal SumDeductions(CompanyStore store, string name, string from, string to)
    {
        using var cmd = store.Connection.CreateCommand();
        // A deduction counts once even if several setup rows under the key match its description,
        // because EXISTS does not multiply rows as a join would. COALESCE makes an empty period 0
        // rather than null.
        cmd.CommandText =
            "SELECT COALESCE(SUM(d.total), 0)\n" +
            "FROM payroll_detail_deduction AS d\n" +
            "WHERE d.pay_date >= $from AND d.pay_date <= $to\n" +
            "  AND EXISTS (SELECT 1 FROM bargaining_council_setup AS s\n" +
            "              WHERE upper(trim(s.name)) = $name\n" +
            "                AND upper(trim(s.type)) = upper(trim(d.description)))";
        // The setup name is compared upper-cased and trimmed, so the key is upper-cased to match.
        cmd.Parameters.AddWithValue("$name", name.ToUpperInvariant());
        cmd.Parameters.AddWithValue("$from", from);
        cmd.Parameters.AddWithValue("$to", to);
        return Convert.ToDecimal(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Same matching rules as SumDeductions, over earning lines instead of deduction lines.
    /// </summary>
    private static decimal SumEarnings(CompanyStore store, string name, string from, string to)
    {
        using var cmd = store.Connection.CreateCommand();
        cmd.CommandText =
            "SELECT COALESCE(SUM(e.total), 0)\n" +
            "FROM payroll_detail_earning AS e\n" +
            "WHERE e.pay_date >= $from AND e.pay_date <= $to\n" +
            "  AND EXISTS (SELECT 1 FROM bargaining_council_setup AS s\n" +
            "              WHERE upper(trim(s.name)) = $name\n" +
            "                AND upper(trim(s.type)) = upper(trim(e.description)))";
        cmd.Parameters.AddWithValue("$name", name.ToUpperInvariant());
        cmd.Parameters.AddWithValue("$from", from);
        cmd.Parameters.AddWithValue("$to", to);
        return Convert.ToDecimal(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>The employee head-count the report narrates — any overlap with the pay period, as everywhere.</summary>
    private static int HeadCount(CompanyStore store, string from, string to)
    {
        using var cmd = store.Connection.CreateCommand();
        // Counts every employee overlapping the period, whether or not they had council
        // deductions.
        cmd.CommandText =
            "SELECT COUNT(*)\n" +
            "FROM employee AS e\n" +
            "WHERE e.date_joined <= $to\n" +
            "  AND (e.date_terminated IS NULL OR e.date_terminated >= $from)";
        cmd.Parameters.AddWithValue("$to", to);
        cmd.Parameters.AddWithValue("$from", from);
        return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The weekly hours stored in the type column of the first <c>THOURS</c> setup row; zero when there is
    /// no such row or its value is not a number.
    /// </summary>
    private static decimal WeeklyHours(CompanyStore store)
    {
        using var cmd = store.Connection.CreateCommand();
        cmd.CommandText =
            "SELECT type FROM bargaining_council_setup " +
            "WHERE upper(trim(name)) = 'THOURS' ORDER BY legacy_order LIMIT 1";
        // Invariant parsing, so "40.5" reads the same under every culture; a null, non-text or
        // non-numeric value gives zero.
        return cmd.ExecuteScalar() is string raw && decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var hours)
            ? Money.Round2(hours)
            : 0m;
    }
}
