/*
 * Two immutable records carry payslip data: a company's header details, with all but the name
 * optional, and an employee's identifying fields.
 */
namespace TeldeFen.App.Payslips;

public sealed record CompanyHeader(
    string Name,
    string? RegistrationNumber = null,
    string? TaxReferenceNumber = null,
    string? PhysicalAddress = null,
    int? DefaultPayslip = null,
    string? UifRegistrationNumber = null,
    string? PayCycle = null);

public sealed record PayslipEmployee(
    string EmployeeNumber,
    string FullName)
{
	/// <summary>
	/// Unset employee fields read as empty strings, not null like CompanyHeader's optional values.
	/// </summary>
	public string IdentityNumber { get; init; } = string.Empty;
	public string Occupation { get; init; } = string.Empty;
	public string PaymentMethod { get; init; } = string.Empty;
	public string DateJoined { get; init; } = string.Empty;
}
