/*
 * Holds Standard Bank writer inputs: option text fields that default to empty, and a per-payee
 * record that derives net pay.
 */
namespace TeldeFen.Core.Statutory.Bank;

/// <summary>Standard Bank option slice.</summary>
public sealed record StandardBankOptions(
    string CompanyName = "",
    string EmployerAccountNumber = "",
    string EmployerBranchCode = "",
    string ActionDate = "",
    string Description = "",
    string Trailer = "");

/// <summary>Writer input for StandardBank payment lines.</summary>
public sealed record StandardBankPayment(
    string EmployeeNumber,
    string FirstName,
    string LastName,
    string BankAccountNumber,
    string BankBranchCode,
    string AccountHolderName,
    decimal EarningsTotal,
    decimal DeductionsTotal)
{
    /// <summary>
    /// Recomputed on each read and not rounded; it goes negative when deductions exceed earnings,
    /// e.g. 1000 − 1200 = −200.
    /// </summary>
    public decimal Net => EarningsTotal - DeductionsTotal;
}
