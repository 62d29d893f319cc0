namespace TeldeFen.Core;

/// <summary>
/// One employee and pay date a correction report could not recompute, kept with the reason so the
/// report shows what it left out instead of silently dropping the pair.
/// </summary>
/// <param name="EmployeeNumber">Null for a company-level figure that has no employee.</param>
public sealed record CorrectionSkip(long EmployeeId, string? EmployeeNumber, DateOnly PayDate, string Reason);
