namespace TeldeFen.Core.Statutory;

/// <summary>One worker line for the MIBC "Monthly Labour Statistics": Payroll Number,
/// Shifts Worked and Sick-pay Weeks.</summary>
public sealed record MibcGridRow(string EmployeeNumber, string ShiftsWorked, string SickPayWeeks);

/// <summary>The MIBC export request: the period, the fund's fixed amounts and the worker grid.</summary>
public sealed class MibcExportRequest
{
    /// <summary>
    /// The period bounds are required, so a request cannot be built without them.
    /// </summary>
    public required DateOnly From { get; init; }
    public required DateOnly To { get; init; }
    public decimal AdditionalAdminEmployer { get; init; }
    public decimal TechFundLevy { get; init; }
    public decimal Apprentices { get; init; }
    public decimal TemporaryStaff { get; init; }
    public decimal NonScheduled { get; init; }
    public decimal TechFundEmps { get; init; }
    /// <summary>Weeks per remuneration period, default 4.</summary>
    public int PayWeeks { get; init; } = 4;
    /// <summary>
    /// Shift and sick-week counts are kept as strings, exactly as entered in the grid.
    /// </summary>
    public IReadOnlyList<MibcGridRow> GridRows { get; init; } = Array.Empty<MibcGridRow>();
}
