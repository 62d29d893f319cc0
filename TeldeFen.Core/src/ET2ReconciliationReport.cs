using TeldeFen.Store;

namespace TeldeFen.Core;

/// <summary>One (employee, pay date) intersection cell: the baseline YTD-PAYE against the same
/// cell after new pay files or edits land.</summary>
/// <param name="EmployeeId">The Engine employee identity.</param>
/// <param name="EmployeeNumber">The employee number as the operator knows it.</param>
/// <param name="PayDate">The weekly pay day.</param>
/// <param name="PayeOff">The baseline YTD-PAYE.</param>
/// <param name="PayeOn">The current YTD-PAYE.</param>
public sealed record CorrectionCell(
    long EmployeeId,
    string EmployeeNumber,
    DateOnly PayDate,
    decimal PayeOff,
    decimal PayeOn)
{
    /// <summary>The PAYE movement this cell alone caused: current minus baseline.</summary>
    public decimal Delta => PayeOn - PayeOff;
}

/// <summary>One employee's net PAYE movement between the two sides, summed across the pay-date
/// cells.</summary>
/// <param name="EmployeeId">The Engine employee identity.</param>
/// <param name="EmployeeNumber">The employee number as the operator knows it.</param>
/// <param name="PayeOff">The baseline YTD-PAYE summed across the cells.</param>
/// <param name="PayeOn">The current YTD-PAYE summed across the cells.</param>
public sealed record CorrectionEmployeeTotal(long EmployeeId, string EmployeeNumber, decimal PayeOff,
    decimal PayeOn)
{
    /// <summary>The employee's net PAYE movement: current minus baseline.</summary>
    public decimal Delta => PayeOn - PayeOff;
}

/// <summary>The company's PAYE movement between the two sides.</summary>
/// <param name="PayeOff">The total baseline YTD-PAYE over the frame's cells.</param>
/// <param name="PayeOn">The total current YTD-PAYE over the frame's cells.</param>
public sealed record CorrectionCompanyTotal(decimal PayeOff, decimal PayeOn)
{
    /// <summary>The company's net PAYE movement &#x2014; the headline number: current minus
    /// baseline.</summary>
    public decimal Delta => PayeOn - PayeOff;
}
