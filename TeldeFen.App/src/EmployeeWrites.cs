using System.Globalization;

namespace TeldeFen.App;

/// <summary>
/// Validation of an employee's master record before it is saved: a required and unique employee
/// number, a required pay cycle, the date joined, the identity number or passport rule, the
/// tax-directive percentage range and bank-account digits, with the Luhn check on a 13-digit
/// identity number of a natural person.
///
/// <para>Every failed rule is returned as a <see cref="Problem"/> naming its field; the record is
/// not saved while any problem remains.</para>
/// </summary>
public static class EmployeeWrites
{
    /// <summary>The inputs the validation needs, named rather than positional.</summary>
    public readonly record struct Check(
        string? EmployeeNumber,
        long? PayCycleId,
        string? DateJoined,
        string? DateTerminated,
        string? IdentityNumber,
        string? PassportNumber,
        string? NatureOfPerson,
        bool TaxDirectiveSet,
        string? TaxDirectivePct,
        string? PaymentMethod,
        string? BankAccountNumber);

    /// <summary>
    /// True for a natural person &mdash; "A", "C" or "M" in any case; the identity number is
    /// required for these.
    /// </summary>
    public static bool IsNaturalPerson(string? natureOfPerson) =>
        natureOfPerson?.Trim().ToUpperInvariant() is "A" or "C" or "M";

    /// <summary>
    /// True for a bank payment - anything other than "Cash" or "Cheque", in any case.
    /// </summary>
    public static bool IsBankPayment(string? paymentMethod) =>
        !string.Equals(paymentMethod?.Trim(), "Cash", StringComparison.OrdinalIgnoreCase)
        && !string.Equals(paymentMethod?.Trim(), "Cheque", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The Luhn check over a 13-digit identity number: the last digit must match the Luhn value of
    /// the other twelve. False for anything that is not exactly thirteen digits.
    /// </summary>
    public static bool PassesLuhnCheck(string? identityNumber)
    {
        // A doubled digit above 9 is reduced by 9, which is the same as adding its two digits: 7
        // doubles to 14, which becomes 5.
        int DoubledDigit(int digit) => digit * 2 < 10 ? digit * 2 : digit * 2 - 9;

        string identity = identityNumber?.Trim() ?? string.Empty;
        if (!IsThirteenDigits(identity))
        {
            return false;
        }

        int sum = 0;
        for (int index = 0; index < 12; index++)
        {
            int digit = identity[index] - '0';
            // Digits at even positions (first, third, and so on) are added as they are, and digits
            // at odd positions are doubled.
            sum += (index & 1) == 0 ? digit : DoubledDigit(digit);
        }

        // The outer modulo maps a sum that is already a multiple of ten to 0 rather than 10. A sum
        // of 37 needs a check digit of 3, and a sum of 40 needs 0.
        int luhn = (10 - (sum % 10)) % 10;
        return luhn == identity[12] - '0';
    }

    /// <summary>True for exactly thirteen ASCII digits.</summary>
    public static bool IsThirteenDigits(string? text) =>
        text is { Length: 13 } && text.All(c => char.IsAsciiDigit(c));

    /// <summary>
    /// Every field-level rule, in order, so the first reported problem is the one the operator
    /// meets first. An empty list means the record may be saved.
    /// </summary>
    public static IReadOnlyList<Problem> Validate(Check check, IEnumerable<string?> otherEmployeeNumbers)
    {
        // Every rule is checked and all failures are collected, so one save attempt can report
        // several problems.
        var problems = new List<Problem>();

        // A number is refused when one of the other employees already carries it, compared after
        // trimming.
        string number = check.EmployeeNumber?.Trim() ?? string.Empty;
        if (number.Length == 0)
        {
            problems.Add(new Problem(
                "Employee number",
                "Employee number is required. This employee record can not be saved without a "
                + "unique employee number."));
        }
        else if (otherEmployeeNumbers.Any(other =>
            string.Equals(other?.Trim(), number, StringComparison.Ordinal)))
        {
            problems.Add(new Problem(
                "Employee number",
                "Employee number " + number + " already exists in this company. Employee numbers"
                + " can not be duplicated."));
        }

        if (check.PayCycleId is null)
        {
            problems.Add(new Problem(
                "Pay cycle",
                "Pay cycle is required. Select the pay cycle this employee is paid on."));
        }

        DateOnly? joined = ParseDate(check.DateJoined);
        // A termination date that is empty or unreadable is treated as absent, so the order check
        // below is skipped.
        DateOnly? terminated = ParseDate(check.DateTerminated);

        if (joined is null)
        {
            problems.Add(new Problem(
                "Date joined",
                "Date joined is required. Date joined cannot be changed after the first pay run."));
        }
        else if (terminated is not null && joined > terminated)
        {
            problems.Add(new Problem(
                "Date joined",
                $"Date joined {check.DateJoined} is after date terminated {check.DateTerminated}. The"
                + " employee cannot have joined after leaving."));
        }

        // A natural person needs a 13-digit identity number that passes the Luhn check; anyone
        // else needs a passport number.
        if (IsNaturalPerson(check.NatureOfPerson))
        {
            string identity = check.IdentityNumber?.Trim() ?? string.Empty;
            // The length and digit test comes first, so a malformed number gets the format message
            // rather than the Luhn message.
            if (!IsThirteenDigits(identity))
            {
                problems.Add(new Problem(
                    "Identity number",
                    "Identity number for this employee is not valid. A 13 digit numeric value is"
                    + " required, if the identity number is not available enter the employees date"
                    + " of birth."));
            }
            else if (!PassesLuhnCheck(identity))
            {
                problems.Add(new Problem(
                    "Identity number",
                    "Identity number is invalid according to the National Population Register. "
                    + "Please ensure you entered the number correctly."));
            }
        }
        else if (string.IsNullOrWhiteSpace(check.PassportNumber))
        {
            problems.Add(new Problem(
                "Passport number",
                "Passport number is required when the nature of person is not a natural person."));
        }

        // A tax directive needs a percentage from 0 to 100; an empty or unreadable one is refused.
        if (check.TaxDirectiveSet)
        {
            decimal? percentage = ParsePct(check.TaxDirectivePct);
            // Both bounds are inclusive: 0 and 100 pass, while 100.5 or an unreadable value fails.
            if (percentage is null or < 0 or > 100)
            {
                problems.Add(new Problem(
                    "Tax directive",
                    "Tax directive percentage must be a value between 0 and 100 when the employee"
                    + " has a tax directive."));
            }
        }

        // A bank payment allows digits only in a non-empty account number.
        if (IsBankPayment(check.PaymentMethod) && !string.IsNullOrWhiteSpace(check.BankAccountNumber)
            && !check.BankAccountNumber.Trim().All(c => char.IsAsciiDigit(c)))
        {
            problems.Add(new Problem(
                "Bank account number",
                "Bank account number must contain digits only when the payment method is a bank"
                + " payment."));
        }

        return problems;
    }

    /// <summary>
    /// Parses <paramref name="text"/> as a date in the invariant culture; null when it is empty or
    /// unreadable.
    /// </summary>
    public static DateOnly? ParseDate(string? text) =>
        DateOnly.TryParse(text?.Trim(), CultureInfo.InvariantCulture,
            DateTimeStyles.None, out DateOnly value) ? value : null;

    /// <summary>
    /// Parses <paramref name="text"/> as a percentage in the invariant culture; null when it is
    /// empty or unreadable.
    /// </summary>
    public static decimal? ParsePct(string? text) =>
        decimal.TryParse(text?.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal value)
            ? value : null;

    /// <summary>
    /// One refused rule, carrying which field was refused.
    /// </summary>
    public readonly record struct Problem(string Field, string Message);
}
