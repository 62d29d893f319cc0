namespace TeldeFen.Core;

/// <summary>
/// One reporting line for the net-pay figure: an earning or deduction
/// identified by its <c>Kind</c>, its optional code, its total, and the
/// per-code <c>show_on_payslip</c> flag.
/// </summary>
public sealed record PayLine(string Kind, int? Code, decimal Total, bool ShowOnPayslip = true);

/// <summary>
/// The net-pay figure: earnings minus deductions, skipping lines not
/// shown on the payslip and the payslip-only codes 9997..9999.
/// </summary>
public static class PayNet
{
    /// <summary>Inclusive lower bound of the payslip-only code range.</summary>
    public const int PayslipOnlyCodeLow = 9997;

    /// <summary>Inclusive upper bound of the payslip-only code range.</summary>
    public const int PayslipOnlyCodeHigh = 9999;

    /// <summary>
    /// Earnings minus deductions over lines shown on the payslip that are
    /// not payslip-only.
    /// </summary>
    public static decimal NetPay(IEnumerable<PayLine> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);

        var earnings = 0m;
        var deductions = 0m;
        foreach (var line in lines)
        {
            // Hidden lines are skipped whatever their code; codes 9997 to 9999 are skipped even
            // when shown.
            if (!line.ShowOnPayslip
                || (line.Code is { } code && code is >= PayslipOnlyCodeLow and <= PayslipOnlyCodeHigh))
            {
                continue;
            }
            // Kind must be exactly "earning", case-sensitive; every other kind, misspelled ones
            // included, is subtracted as a deduction.
            if (string.Equals(line.Kind, "earning", StringComparison.Ordinal))
            {
                earnings += line.Total;
            }
            else
            {
                deductions += line.Total;
            }
        }
        // No rounding or clamping: deductions above earnings give a negative result, and no lines
        // give zero.
        return earnings - deductions;
    }
}
