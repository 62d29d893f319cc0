using System.Globalization;

namespace TeldeFen.App;

/// <summary>The Employee header's South African identity-number derivation.</summary>
/// <remarks>
/// <para>"Identity Number auto-derives Date of Birth and Sex (13-char parse, validate YYYYMMDD
/// and overflow)" — repdocs/app/05-screens.md, Payroll Setup > Employee details, the Include
/// tab.</para>
/// <para>A South African identity number is thirteen digits: "YYMMDD GGGG C A B", and the
/// digit block "GGGG" is the sex marker — 0000…4999 means female, 5000…9999 male. The
/// number gives only "YYMMDD", so the century is guessed: a two-digit year at or above 30
/// is a 19xx year, below 30 a 20xx year — repdocs/decisions/06 §2 assumption A4. The date
/// is then validated for real (the month and the month's length); an impossible date gives
/// no result.</para>
/// <para>The fields are read in the order they are parsed, YYMMDD before the sex marker.</para>
/// </remarks>
public static class IdentityNumber
{
    public readonly record struct Derived(DateOnly DateOfBirth, string Sex);

    /// <summary>
    /// The date and sex an identity number carries, or null when the number is not thirteen
    /// digits or carries an impossible date.
    /// </summary>
    public static Derived? DerivedFrom(string identityNumber)
    {
        // A null number reads as empty and fails the length test below, so it gives null instead
        // of throwing.
        string s = identityNumber?.Trim() ?? string.Empty;
        // Requiring ASCII digits keeps other Unicode digits from passing here and failing
        // int.Parse later.
        if (s.Length != 13 || !s.All(char.IsAsciiDigit))
            return null;

        int yy = int.Parse(s.AsSpan(0, 2), CultureInfo.InvariantCulture);
        // The century pivot: "29" gives 2029 and "30" gives 1930.
        int year = yy < 30 ? 2000 + yy : 1900 + yy;
        int month = int.Parse(s.AsSpan(2, 2), CultureInfo.InvariantCulture);
        int day = int.Parse(s.AsSpan(4, 2), CultureInfo.InvariantCulture);
        // The month is checked before DaysInMonth, which throws outside 1..12; the year carries
        // leap days, so "000229" is valid (2000) and "010229" is not.
        if (month is < 1 or > 12 || day < 1 || day > DateTime.DaysInMonth(year, month))
            return null;

        var dateOfBirth = new DateOnly(year, month, day);
        int sexMarker = int.Parse(s.AsSpan(6, 4), CultureInfo.InvariantCulture);
        // Only the four digits after the date decide sex: "5000" and above is Male, "0000"-"4999"
        // Female.
        return new Derived(dateOfBirth, sexMarker >= 5000 ? "Male" : "Female");
    }
}
