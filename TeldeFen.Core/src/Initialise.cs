namespace TeldeFen.Core;

/// <summary>The trace of one conversion run and the per-employee reports it produced.</summary>
public sealed record InitialiseReport(IReadOnlyList<string> Trace)
{
    /// <summary>
    /// Defaults to an empty list, so a report built without per-employee entries still never has a
    /// null Employees.
    /// </summary>
    public IReadOnlyList<InitialiseEmployeeReport> Employees { get; init; } = Array.Empty<InitialiseEmployeeReport>();
}

/// <summary>What the conversion wrote for one employee, and what it skipped and why.</summary>
public sealed record InitialiseEmployeeReport(
    long EmployeeId,
    int LinesWritten,
    IReadOnlyList<string> SkippedReasons,
    IReadOnlyList<string> FormulaRows);
