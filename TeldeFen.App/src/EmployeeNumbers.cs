using System.Globalization;

namespace TeldeFen.App;

/// <summary>
/// The proposal for the next employee number: the current numbers are examined to derive a
/// prefix and a next increment, and an empty set falls back to <see cref="DefaultProposal"/>.
/// </summary>
public static class EmployeeNumbers
{
    /// <summary>
    /// Returned when there are no employee numbers yet.
    /// </summary>
    public const string DefaultProposal = "001";

    /// <returns>The next number; <see cref="DefaultProposal"/> when there are no numbers yet; an
    /// empty string when the numbers do not share one letters-then-digits pattern.</returns>
    public static string Next(IEnumerable<string> currentNumbers)
    {
        string? prefix = null;
        // The maximum starts at -1, so an employee number of "0" still counts as an existing
        // number.
        long maximum = -1;
        int digitsWidth = 0;
        bool leadingZeros = false;

        // Numeric maximum, not text order: "EMP9" is below "EMP10".
        foreach (string current in currentNumbers)
        {
            // Blank entries are skipped. If every entry is blank, the maximum stays below zero and
            // the default proposal is returned.
            if (string.IsNullOrWhiteSpace(current))
            {
                continue;
            }

            // Letters first, then digits to the end.
            int index = 0;
            while (index < current.Length && char.IsLetter(current[index]))
            {
                index++;
            }

            string digits = current[index..];
            if (digits.Length == 0 || !digits.All(char.IsAsciiDigit))
            {
                // A single number that does not match the pattern, such as "EMP-1" or "12A",
                // abandons the whole proposal.
                return string.Empty;
            }

            string numberPrefix = current[..index];
            // Prefixes must match exactly, including case: "emp1" and "EMP2" together give no
            // proposal.
            if (prefix is not null && !prefix.Equals(numberPrefix, StringComparison.Ordinal))
            {
                return string.Empty;
            }

            prefix = numberPrefix;

            // Too large for a long: no proposal.
            if (!long.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out long value))
            {
                return string.Empty;
            }

            maximum = Math.Max(maximum, value);
            digitsWidth = Math.Max(digitsWidth, digits.Length);

            // A leading zero keeps the widest digit run: "001" proposes "002", "EMP099" proposes "EMP100".
            if (digits.Length > 1 && digits[0] == '0')
            {
                leadingZeros = true;
            }
        }

        if (maximum < 0)
        {
            return DefaultProposal;
        }

        // The result is padded to the widest digit run seen. For "EMP9" and "EMP10" the width is 2
        // and the maximum is 10, which gives "EMP11". For "007" the result is "008".
        string proposal = (maximum + 1).ToString(CultureInfo.InvariantCulture);
        // Only unprefixed numbers without leading zeros come back as the bare number, so "7" and
        // "12" give "13".
        return !leadingZeros && prefix!.Length == 0 ? proposal : prefix + proposal.PadLeft(digitsWidth, '0');
    }
}
