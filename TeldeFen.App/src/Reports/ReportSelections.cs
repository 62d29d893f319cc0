namespace TeldeFen.App.Reports;

/// <summary>The selections a report asks the shell to gather before it is built.</summary>
/// <remarks>Reports combine these with <c>|</c> and the picker tests them with <c>HasFlag</c>,
/// so each one is its own bit.</remarks>
[Flags]
public enum ReportSelections
{
    None = 0,
    PayDates = 1,
    DateRange = 2,
    TaxYear = 4,
    Month = 8,
    Employees = 16,
}
