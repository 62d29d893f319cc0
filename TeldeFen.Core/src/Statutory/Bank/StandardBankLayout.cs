using System.Globalization;
using TeldeFen.Engine;

namespace TeldeFen.Core.Statutory.Bank;

/// <summary>
/// The field formatting both Standard Bank files share: fields are trimmed and padded to a
/// fixed width; amounts go out zero-filled.
/// </summary>
internal static class StandardBankLayout
{
    /// <summary>
    /// Every padded or zero-filled text field is trimmed through this first.
    /// </summary>
    public static string Trim(string value) => BankLayout.Trim(value);

    /// <summary>
    /// Keeps the first length characters. Shorter values come back unchanged. Pad30, ZeroFill and
    /// ZeroFillText pad but never clip, so an oversized value widens its field.
    /// </summary>
    public static string Clip(string value, int length) =>
        value.Length <= length ? value : value[..length];

    /// <summary>A field right-padded with spaces to its full 30-character width.</summary>
    public static string Pad30(string value) => Trim(value).PadRight(30, ' ');

    /// <summary>A field right-aligned in 30 characters: spaces padding on the left.</summary>
    public static string RightPad30(string value)
        => value.Length > 30 ? Clip(value, 30) : value.PadLeft(30, ' ');

    /// <summary>
    /// An amount in rand and cents, as digits only: no decimal point.
    /// </summary>
    public static string AmountDigits(decimal amount)
        => Money.Round2(amount).ToString("0.00", CultureInfo.InvariantCulture).Replace(".", string.Empty, StringComparison.Ordinal);

    /// <summary>An amount as <c>width</c> zero-filled digits.</summary>
    public static string ZeroFillAmount(decimal amount, int width) =>
        BankLayout.ZeroFilledAmount(amount, width);

    /// <summary>A whole number as <c>width</c> zero-filled digits - counts and the sequencer.</summary>
    public static string ZeroFill(long count, int width) =>
        count.ToString(CultureInfo.InvariantCulture).PadLeft(width, '0');

    /// <summary>Text zero-filled on the left to a fixed width - the branch and account numbers.</summary>
    public static string ZeroFillText(string value, int width) =>
        Trim(value).PadLeft(width, '0');
}
