using System.Linq;

namespace TeldeFen.Core.Statutory;

/// <summary>One employee's IRP5 lines for IT77CO, kept per pay period so a mid-year change of
/// circumstances lands in the month it happened.</summary>
public sealed record CoidEmployeeFigures(string EmployeeNumber, string? NatureOfPerson,
    IReadOnlyList<decimal> ActualMonths, IReadOnlyList<decimal> DeclaredMonths, decimal YearTotal)
{
    /// <summary>The annual ceiling is in force — nothing above it is declarable this year.</summary>
    public bool AtAnnualCeiling { get; init; }
}

/// <summary>One nature-of-person block on IT77CO. The strata are published without a row
/// total, so one is computed.</summary>
public sealed record CoidNatureGroup(string? NatureOfPerson, IReadOnlyList<CoidEmployeeFigures> Employees,
    IReadOnlyList<decimal> MonthTotals, IReadOnlyList<int> MonthCounts)
{
    /// <summary>
    /// Sum of the month totals only; an empty group totals zero.
    /// </summary>
    public decimal Total => MonthTotals.Sum();
}

public sealed record CoidFigures
{
    public int TaxYear { get; init; }
    /// <summary>
    /// Defaults to an empty list so the totals below give zero rather than failing on null.
    /// </summary>
    public IReadOnlyList<CoidNatureGroup> Groups { get; init; } = [];

    /// <summary>Everyone with a nature of person — the employees block.</summary>
    public decimal EmployeesTotal => Groups.Where(g => g.NatureOfPerson != "C").Sum(g => g.Total);

    /// <summary>The directors/public-officers block — nature of person C. Absent when the payroll
    /// has no directors, which the form allows.</summary>
    public decimal DirectorsTotal => Groups.Where(g => g.NatureOfPerson == "C").Sum(g => g.Total);

    /// <summary>
    /// Sums every group, so it equals EmployeesTotal plus DirectorsTotal; a null nature of person
    /// is counted with the employees, since null is not "C".
    /// </summary>
    public decimal GrandTotal => Groups.Sum(g => g.Total);
}
