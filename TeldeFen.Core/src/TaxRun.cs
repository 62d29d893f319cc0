namespace TeldeFen.Core;

/// <summary>One employee's outcome in a Tax Run (§10), showing what was withheld or why not.</summary>
/// <param name="EmployeeId">The employee.</param>
/// <param name="Computed">True when the Tax Run computed and wrote this employee's PAYE; false when it was skipped.</param>
/// <param name="SkipReason">The structured reason the Tax Run named when it did not run; null when it computed.</param>
/// <param name="Detail">The human-readable explanation behind <paramref name="SkipReason"/>; null when it computed.</param>
/// <param name="Paye">The PAYE written for the pay-date row, before any bonus tax; null when skipped.</param>
/// <param name="BonusTax">The bonus tax recorded alongside the pay slip; null when skipped.</param>
public sealed record TaxRunEmployeeResult(
    long EmployeeId,
    bool Computed,
    TaxRunSkipReason? SkipReason,
    string? Detail,
    decimal? Paye,
    decimal? BonusTax);

/// <summary>The readable results of one Tax Run: which employees got withholding computed and which were skipped, and why.</summary>
/// <param name="PayDateId">The pay-date period the Tax Run was made for.</param>
/// <param name="PayDate">The pay date of that period.</param>
/// <param name="Employees">One result per active employee the run considered.</param>
public sealed record TaxRunReport(
    long PayDateId,
    DateOnly PayDate,
    IReadOnlyList<TaxRunEmployeeResult> Employees)
{
    /// <summary>How many employees had PAYE computed and written.</summary>
    public int Written => Employees.Count(e => e.Computed);

    /// <summary>How many employees were skipped, each with an explained reason.</summary>
    public int Skipped => Employees.Count(e => !e.Computed);
}

/// <summary>The contribution the UIF refresh writes onto each processed pay-date row.</summary>
/// <param name="Base">The contribution base — at the Fund ceiling where gross is capped, else gross.</param>
/// <param name="Contributes">Whether the employee contributes at all; false when the flag is off or banded on an overtime or variable rate.</param>
/// <param name="Cycle">The employee's pay cycle, required when <paramref name="Contributes"/> and <paramref name="Base"/> are positive.</param>
public sealed record UifInput(decimal Base, bool Contributes, TeldeFen.Engine.PayCycle Cycle);
