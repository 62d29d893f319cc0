namespace TeldeFen.Core;

/// <summary>
/// What a pay date still owes calculation: the employees with lines on it
/// and those among them with no saved tax run.
/// </summary>
public sealed record PeriodReadiness(
    IReadOnlyList<long> EmployeesWithLines,
    IReadOnlyList<long> EmployeesWithTaxRun,
    IReadOnlyList<long> EmployeesMissingTaxRun);
