/*
 * Holds one employee's selectable payslip details, listed as number and name separated by two
 * spaces, and copies the number, name and four optional text fields, each empty by default, into a
 * PayslipEmployee.
 */
using TeldeFen.App.Payslips;

namespace TeldeFen.App.ViewModels;

public sealed record PayslipEmployeeOption(
    long EmployeeId,
    string EmployeeNumber,
    string FullName)
{
    public string IdentityNumber { get; init; } = string.Empty;
    public string Occupation { get; init; } = string.Empty;
    public string PaymentMethod { get; init; } = string.Empty;
    public string DateJoined { get; init; } = string.Empty;

    public override string ToString() => EmployeeNumber + "  " + FullName;

    public PayslipEmployee ToPayslipEmployee() =>
        new(EmployeeNumber, FullName)
        {
            IdentityNumber = IdentityNumber,
            Occupation = Occupation,
            PaymentMethod = PaymentMethod,
            DateJoined = DateJoined
        };
}
