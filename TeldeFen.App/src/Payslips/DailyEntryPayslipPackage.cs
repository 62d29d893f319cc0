/*
 * Records holding the data for a daily-entry payslip page: hours per day, pay per hour category,
 * deductions, and a page record that joins these to a payslip and an employee.
 */
using System.Globalization;
using TeldeFen.App.ViewModels;

namespace TeldeFen.App.Payslips;

public sealed record DailyEntryDay(DateOnly Date, decimal Hours, string Contract = "")
{
    /// <summary>
    /// Invariant culture keeps the yyyy-MM-dd text the same under any locale.
    /// </summary>
    public string DateText => Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}

public sealed record DailyEntryInfo(
    decimal NormalHours = 0,
    decimal NormalRate = 0,
    decimal NormalAmount = 0,
    decimal OvertimeHours = 0,
    decimal OvertimeRate = 0,
    decimal OvertimeAmount = 0,
    decimal SundayHours = 0,
    decimal SundayRate = 0,
    decimal SundayAmount = 0,
    decimal PublicHolidayHours = 0,
    decimal PublicHolidayRate = 0,
    decimal PublicHolidayAmount = 0,
    decimal TaxableEarnings = 0,
    decimal TaxPaid = 0,
    decimal Uif = 0,
    IReadOnlyList<DailyEntryDay>? Days = null,
    string PayPoint = "",
    string IdentityNumber = "")
{
    /// <summary>
    /// A null Days gives an empty array. An init setter can replace Entries without changing Days.
    /// </summary>
    public IReadOnlyList<DailyEntryDay> Entries { get; init; } = Days ?? Array.Empty<DailyEntryDay>();
    /// <summary>
    /// Adds only the four category amounts. TaxableEarnings, TaxPaid and Uif are not included. For
    /// example, 100 normal plus 50 overtime gives 150.
    /// </summary>
    public decimal AmountTotal => NormalAmount + OvertimeAmount + SundayAmount + PublicHolidayAmount;
}
public sealed record DailyEntryPayslipPage(PayslipViewModel Payslip, PayslipEmployee Employee, DailyEntryInfo Daily);
