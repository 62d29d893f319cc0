/*
 * Holds the data for a new-style payslip page and the fixed column layout of its earnings and
 * deductions tables. A page pairs a payslip view model with an optional employee and optional
 * extra detail.
 */
using TeldeFen.App.ViewModels;

namespace TeldeFen.App.Payslips;

/// <summary>
/// Rates and hours are nullable, so a missing value stays distinct from zero. Loan, savings and
/// medical amounts default to 0 and sit beside their Show flags.
/// </summary>
public sealed record NewPayslipDetail(
    decimal? HourlyRate = null,
    decimal? OvertimeRate = null,
    decimal? SundayRate = null,
    decimal? NormalHours = null,
    decimal? OvertimeHours = null,
    decimal? SundayHours = null,
    string PaymentPeriod = "",
    string ShiftsThis = "",
    string ShiftsMtd = "",
    string ShiftsYtd = "",
    bool ShowLoans = false,
    bool ShowSavings = false,
    bool ShowMedical = false,
    decimal LoanAmount = 0m,
    decimal LoanPaid = 0m,
    decimal LoanBalance = 0m,
    decimal SavingsAmount = 0m,
    decimal SavingsWithdrawn = 0m,
    decimal SavingsBalance = 0m,
    decimal CompanyMedical = 0m,
    decimal MedicalTaxableAmount = 0m,
    decimal MedicalPaid = 0m);

public sealed record PayslipPage(
    PayslipViewModel Payslip,
    PayslipEmployee? Employee = null,
    NewPayslipDetail? Detail = null);
internal static class NewPayslipColumns
{
    internal static readonly (int X, int Width)[] Earnings =
    {
        (0, 525),
        (540, 1875),
        (2445, 915),
        (3405, 615),
        (4050, 1110),
    };

    /// <summary>
    /// These use the same widths as Earnings, with each X shifted by 5310 (for example, 540 becomes
    /// 5850).
    /// </summary>
    internal static readonly (int X, int Width)[] Deductions =
    {
        (5310, 525),
        (5850, 1875),
        (7755, 915),
        (8715, 615),
        (9360, 1110),
    };

    /// <summary>
    /// Each of the five captions matches, by index, the entry at the same position in Earnings and
    /// Deductions.
    /// </summary>
    internal static readonly string[] Captions = { "Code", "Description", "Rate", "Qty", "Total" };
}
