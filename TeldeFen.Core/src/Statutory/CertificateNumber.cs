using System.Globalization;
using Microsoft.Data.Sqlite;
using TeldeFen.Store;

namespace TeldeFen.Core.Statutory;

/// <summary>
/// Builds the 30-digit tax certificate number.
/// </summary>
/// <remarks>
/// Layout, in order:
/// <list type="bullet">
/// <item><description>the employer's 10-digit PAYE reference;</description></item>
/// <item><description>the tax year the return is for, four digits;</description></item>
/// <item><description>the submission month, two digits (02 annual, 08 August
/// interim);</description></item>
/// <item><description>the pay cycle, one digit: 0 weekly, 1 monthly, 2 other;</description></item>
/// <item><description>a thirteen digit sequence, zero padded.</description></item>
/// </list>
/// </remarks>
public static class CertificateNumber
{
    /// <summary>
    /// 10 + 4 + 2 + 1 + 13 = 30, matching the parts Compose joins.
    /// </summary>
    public const int Length = 30;
    public const int PayeReferenceLength = 10;
    public const char CycleWeekly = '0';
    public const char CycleMonthly = '1';
    public const char CycleOther = '2';

    /// <summary>
    /// Whether the reference carries the ten digits a certificate number needs.
    /// </summary>
    public static bool IsPayeReference(string? reference)
        => reference is not null && reference.Length == PayeReferenceLength
           && reference.All(char.IsAsciiDigit);

    /// <summary>
    /// The cycle digit a pay cycle's name resolves to.
    /// </summary>
    public static char CycleDigit(string? payCycleType)
    {
        // Null, blank or any name other than weekly or monthly falls to the "other" digit.
        string cycle = payCycleType?.Trim() ?? string.Empty;
        if (cycle.Equals("Weekly", StringComparison.OrdinalIgnoreCase))
        {
            return CycleWeekly;
        }
        if (cycle.Equals("Monthly", StringComparison.OrdinalIgnoreCase))
        {
            return CycleMonthly;
        }
        return CycleOther;
    }

    /// <summary>
    /// Composes the certificate number.
    /// </summary>
    /// <param name="payeReference">The employer's ten-digit PAYE reference.</param>
    /// <param name="taxYear">Four digit tax year.</param>
    /// <param name="submissionMonth">Two digit submission month, 1..12.</param>
    /// <param name="cycleDigit"><see cref="CycleWeekly"/>, <see cref="CycleMonthly"/>
    /// or <see cref="CycleOther"/>.</param>
    /// <param name="sequence">The sequence, 0..<c>int.MaxValue</c>, so
    /// the thirteen digit field never overflows</param>
    public static string Compose(string payeReference, int taxYear, int submissionMonth,
        char cycleDigit, int sequence)
    {
        if (!IsPayeReference(payeReference))
        {
            throw new ArgumentException(
                $"employer PAYE reference must be {PayeReferenceLength} digits, got \"{payeReference}\"",
                nameof(payeReference));
        }
        if (taxYear is < 1000 or > 9999)
        {
            throw new ArgumentException(
                $"tax year must be a four-digit year, got {taxYear.ToString(CultureInfo.InvariantCulture)}",
                nameof(taxYear));
        }
        // Any month from 1 to 12 is accepted, not only the annual and interim months.
        if (submissionMonth is < 1 or > 12)
        {
            throw new ArgumentException(
                $"submission month must be 1..12 (02 annual, 08 August interim), got {submissionMonth.ToString(CultureInfo.InvariantCulture)}",
                nameof(submissionMonth));
        }
        if (cycleDigit is not (CycleWeekly or CycleMonthly or CycleOther))
        {
            throw new ArgumentException(
                $"cycle digit must be '{CycleWeekly}' (weekly), '{CycleMonthly}' (monthly) or '{CycleOther}' (other), got '{cycleDigit}'",
                nameof(cycleDigit));
        }
        if (sequence < 0)
        {
            throw new ArgumentException(
                $"sequence must be 0..{int.MaxValue.ToString(CultureInfo.InvariantCulture)}, got {sequence.ToString(CultureInfo.InvariantCulture)}",
                nameof(sequence));
        }

        // A full-size int has at most ten digits, so D13 always pads it to exactly thirteen. Each
        // earlier part is checked to its fixed width, so the result is always 30 characters.
        return payeReference
            + taxYear.ToString("D4", CultureInfo.InvariantCulture)
            + submissionMonth.ToString("D2", CultureInfo.InvariantCulture)
            + cycleDigit
            + sequence.ToString("D13", CultureInfo.InvariantCulture);
    }
}
