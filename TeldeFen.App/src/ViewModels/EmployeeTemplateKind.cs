namespace TeldeFen.App.ViewModels;

/// <summary>
/// Which standing lines an <see cref="EmployeeTemplateViewModel"/> edits: earnings and company
/// contributions share employee_earning (told apart by its company_contribution flag), deductions
/// live in employee_deduction.
/// </summary>
public enum EmployeeTemplateKind
{
    Earnings,
    Deductions,
    CompanyContributions,
}
