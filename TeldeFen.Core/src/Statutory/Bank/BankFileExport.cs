/*
 * Records for per-employee bank payment details with earnings and deduction totals, and for
 * finished export text with its employee count.
 */
namespace TeldeFen.Core.Statutory.Bank;

public sealed record BankFileEmployee(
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
    /// Derived on each read, so it goes negative when deductions exceed earnings.
    /// </summary>
    public decimal Net => EarningsTotal - DeductionsTotal;
}

public sealed record BankFileExport(string Content, int EmployeeCount);
