using TeldeFen.Store;

namespace TeldeFen.Core;

/// <summary>
/// A run's effective UIF switches for the employer's own contribution (COC) lines, consulted by
/// <see cref="UifInputBuilder"/> only when a caller passes them.
/// </summary>
/// <param name="ExcludeCompanyContributionLines">Takes the detail earnings flagged <c>coc</c> (the
/// employer's own contribution, Migrations v36) back out of the UIF base.</param>
/// <param name="ForceContribution">Makes every employee contribute, whatever the exemption
/// reason on the employee record says.</param>
public sealed record UifRunEffectiveFlags(bool ExcludeCompanyContributionLines, bool ForceContribution)
{
    /// <summary>The amount added to the UIF base: minus the employee's COC earning lines on the
    /// pay date when those are excluded, otherwise zero.</summary>
    internal decimal Adjustment(SqlStatementCache cache, long employeeId, string dateText) =>
        !ExcludeCompanyContributionLines
            ? 0m
            : -cache.Scalar("""
                SELECT COALESCE(SUM(total), 0) FROM payroll_detail_earning
                WHERE employee_id = $emp AND pay_date = $date AND coc = 1
                """, ("$emp", employeeId), ("$date", dateText));

    /// <summary>Whether the run makes this employee contribute on the pay date.</summary>
    internal bool ForcesContribution(long employeeId, string dateText) => ForceContribution;
}
