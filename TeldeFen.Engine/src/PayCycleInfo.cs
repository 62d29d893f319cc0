namespace TeldeFen.Engine;

/// <summary>The facts about a pay calendar.</summary>
public static class PayCycleInfo
{
    /// <summary>
    /// Periods in a year, used to scale an annual salary to one period.
    /// </summary>
    public static int PeriodsPerYear(PayCycle cycle) => cycle switch
    {
        PayCycle.Monthly => 12,
        PayCycle.Weekly => 52,
        // 26 periods, every 14 days.
        PayCycle.BiWeekly => 26,
        PayCycle.Daily => 365,
        _ => throw new ArgumentOutOfRangeException(nameof(cycle), cycle, "unknown pay cycle"),
    };

    /// <summary>
    /// Reads a legacy pay type, ignoring case, hyphens and spaces.
    /// </summary>
    public static PayCycle Parse(string legacyType)
    {
        ArgumentNullException.ThrowIfNull(legacyType);
        // Only hyphens and spaces are stripped, so "Bi_Weekly" does not match.
        var key = legacyType
            .Replace("-", string.Empty, StringComparison.Ordinal)
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .ToUpperInvariant();

        // "Bi-Weekly", "bi weekly" and "Fortnightly" all read as BiWeekly. Unknown text throws
        // FormatException quoting the input as given.
        return key switch
        {
            "MONTHLY" => PayCycle.Monthly,
            "WEEKLY" => PayCycle.Weekly,
            "BIWEEKLY" or "FORTNIGHTLY" => PayCycle.BiWeekly,
            "DAILY" => PayCycle.Daily,
            _ => throw new FormatException("unknown pay cycle '" + legacyType + "'"),
        };
    }
}
