namespace TeldeFen.Engine;

/// <summary>
/// The pure UIF computation of frmPayRoll.frm:4147-4305. Employee and employer each pay 1% of the
/// base, but each is capped by the pay-cycle-scaled monthly ceiling.
/// </summary>
public static class UifCalculator
{
    /// <summary>
    /// Approximate periods per month; the monthly ceiling is divided by these to fit a shorter pay
    /// period.
    /// </summary>
    private static readonly decimal WeeklyDivisor = 4.33m;
    private static readonly decimal BiWeeklyDivisor = 2.1667m;
    private static readonly decimal DailyDivisor = 30.43m;

    public sealed record UifResult(
        decimal Base,
        decimal Ceiling,
        decimal Employee,
        decimal Employer);

    /// <summary>
    /// The monthly ceiling scaled to the pay cycle, rounded to 2dp first (frmPayRoll.frm:1693-1705).
    /// </summary>
    public static decimal ScaledCeiling(decimal monthlyCeiling, PayCycle cycle) => cycle switch
    {
        PayCycle.Monthly => Money.Round2(monthlyCeiling),
        PayCycle.Weekly => Money.Round2(monthlyCeiling / WeeklyDivisor),
        PayCycle.BiWeekly => Money.Round2(monthlyCeiling / BiWeeklyDivisor),
        PayCycle.Daily => Money.Round2(monthlyCeiling / DailyDivisor),
        _ => throw new ArgumentOutOfRangeException(nameof(cycle), cycle, "unknown pay cycle")
    };

    /// <summary>
    /// The employee UIF amount (frmPayRoll.frm:4215-4289), shared by <see cref="Compute"/>.
    /// </summary>
    /// <remarks>
    /// The 1% of base is rounded to 2dp, then capped down at the scaled ceiling. A negative
    /// ceiling is clamped to exactly 0 before the cap is applied.
    /// </remarks>
    public static decimal Employee(decimal uifBase, decimal scaledCeiling, bool contributes,
        RoundingMode mode = RoundingMode.Exact)
    {
        if (!contributes)
        {
            return 0m;
        }

        // The base is snapped, 1% is rounded to 2dp, then snapped again, e.g. base 1234.56 gives
        // 12.35.
        decimal amount = Money.Snap(Money.Round2(Money.Snap(uifBase, mode) * 0.01m), mode);
        // A zero or negative base pays nothing, and this return comes before the ceiling is ever
        // read.
        if (amount <= 0m)
        {
            return 0m;
        }

        // A negative ceiling becomes 0, so any positive amount is then capped to 0.
        decimal ceiling = scaledCeiling < 0m ? 0m : Money.Snap(scaledCeiling, mode);
        // Picks the smaller of amount and ceiling; with a monthly ceiling of 177.12 and a weekly
        // cycle, the cap is 40.91.
        return Money.Printed(amount > ceiling ? ceiling : amount, mode);
    }

    public static UifResult Compute(decimal uifBase, decimal monthlyCeiling, PayCycle cycle, bool contributes)
    {
        decimal ceiling = ScaledCeiling(monthlyCeiling, cycle);
        decimal employee = Employee(uifBase, ceiling, contributes);

        // The employer pays the same figure as the employee, so one computation fills both fields.
        return new UifResult(uifBase, ceiling, employee, employee);
    }

    /// <summary>
    /// The computation narrated as the same branch the VB takes, including both 1%-of-base roundings
    /// (the employee's at frmPayRoll.frm:4247-4261 and, independently, the employer's at 4275-4289).
    /// </summary>
    public static IReadOnlyList<string> Trace(decimal uifBase, decimal monthlyCeiling, PayCycle cycle,
        bool contributes, RoundingMode mode = RoundingMode.Exact)
    {
        // Mirrors Employee step by step; the two must be changed together or the narration will
        // disagree with the result.
        decimal ceiling = Money.Snap(ScaledCeiling(monthlyCeiling, cycle), mode);
        var lines = new List<string>
        {
            "uif base " + Fmt(uifBase) + " (Σ IsUIF earnings + company contributions − deductions, frmPayRoll.frm:4148-4197)",
            $"uif ceiling {Fmt(monthlyCeiling)} monthly scaled for {cycle} (÷{Divisor(cycle)}) to {Fmt(ceiling)} (frmPayRoll.frm:1693-1705)",
        };

        if (!contributes)
        {
            lines.Add("uif employee " + Fmt(0m) + ", employee not contributing (frmPayRoll.frm:4198-4230)");
            return lines;
        }

        decimal amount = Money.Snap(Money.Round2(Money.Snap(uifBase, mode) * 0.01m), mode);
        // Unlike Employee, the ceiling is not snapped again after clamping, since it was already
        // snapped at the top.
        decimal guard = ceiling < 0m ? 0m : ceiling;
        lines.Add(amount <= 0m
            ? $"uif 1% of base {Fmt(amount)} floored at {Fmt(0m)} (frmPayRoll.frm:4247-4261)"
            : amount > guard
                ? $"uif 1% of base {Fmt(amount)} capped at ceiling {Fmt(guard)} -> employee {Fmt(guard)}, employer {Fmt(guard)} (frmPayRoll.frm:4247-4290)"
                : $"uif 1% of base {Fmt(amount)} under ceiling {Fmt(guard)} -> employee {Fmt(amount)}, employer {Fmt(amount)} (frmPayRoll.frm:4247-4290)");
        return lines;
    }

    /// <summary>
    /// These strings appear only in the trace and must match the divisors used by ScaledCeiling.
    /// </summary>
    private static string Divisor(PayCycle cycle) => cycle switch
    {
        PayCycle.Monthly => "1",
        PayCycle.Weekly => "4.33",
        PayCycle.BiWeekly => "2.1667",
        PayCycle.Daily => "30.43",
        _ => throw new ArgumentOutOfRangeException(nameof(cycle), cycle, "unknown pay cycle"),
    };

    /// <summary>
    /// Uses the invariant culture so decimals always print with a dot, whatever the machine's
    /// locale.
    /// </summary>
    private static string Fmt(decimal value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
