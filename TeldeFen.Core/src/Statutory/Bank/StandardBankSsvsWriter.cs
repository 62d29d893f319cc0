using System.Globalization;
using System.Text;
using TeldeFen.Engine;

namespace TeldeFen.Core.Statutory.Bank;

/// <summary>
/// Writes a Standard Bank SSVS file: one "SB" header, one "SD" line per employee, then the
/// contra "SC" line and the "ST" trailer.
/// </summary>
public static class StandardBankSsvsWriter
{
    private const string LineEnd = "\r\n";

    /// <summary>The file's lines, joined CR/LF.</summary>
    public static string Write(IReadOnlyList<StandardBankPayment> employees, StandardBankOptions options)
    {
        ArgumentNullException.ThrowIfNull(employees);
        ArgumentNullException.ThrowIfNull(options);

        var file = new StringBuilder();
        // Record order is fixed: header, details, contra, then trailer.
        file.Append(Header(options) + LineEnd);
        decimal total = 0;
        for (var i = 0; i < employees.Count; i++)
        {
            // The sequencer is 1-based, so the first detail reads 0000000001.
            var sequencer = i + 1;
            // Each net is rounded before it is summed, the same way as its detail line. The contra
            // and trailer totals therefore equal the sum of the printed amounts.
            total += Money.Round2(employees[i].Net);
            file.Append(Detail(employees[i], sequencer, options) + LineEnd);
        }

        // With no employees the file still has a header, contra and trailer, with a zero count and
        // a zero total.
        file.Append(Contra(total, options) + LineEnd);
        file.Append(Trailer(employees.Count, total) + LineEnd);
        return file.ToString();
    }

    /// <summary>
    /// The "SB" header: the action date, the 30-character description and 103 spaces.
    /// </summary>
    private static string Header(StandardBankOptions options)
        => "SB" + options.ActionDate + StandardBankLayout.Pad30(options.Description) + Spaces(103);

    /// <summary>
    /// The "SD" detail record: the record code, the 10-digit sequencer, the "C" transaction code,
    /// the employee's branch and account, the account holder, the amount and the employee
    /// reference.
    /// </summary>
    private static string Detail(StandardBankPayment employee, int sequencer, StandardBankOptions options)
    {
        var amount = Money.Round2(employee.Net);
        return "SD001"
            + StandardBankLayout.ZeroFill(sequencer, 10)
            + "C"
            + StandardBankLayout.ZeroFillText(employee.BankBranchCode, 6)
            + StandardBankLayout.ZeroFillText(employee.BankAccountNumber, 13)
            + StandardBankLayout.Pad30(StandardBankLayout.Clip(employee.AccountHolderName, 30))
            + Spaces(16)
            + StandardBankLayout.ZeroFillAmount(amount, 15)
            + StandardBankLayout.Pad30(options.Trailer)
            + " "
            + Spaces(16);
    }

    /// <summary>
    /// The "SC" contra record, after every detail record and before the trailer: the description,
    /// the "D" transaction code, the employer's branch and account, and the company name.
    /// </summary>
    private static string Contra(decimal total, StandardBankOptions options)
        => "SC001"
            + StandardBankLayout.Pad30(options.Description)
            + "D"
            + StandardBankLayout.ZeroFillText(options.EmployerBranchCode, 6)
            + StandardBankLayout.ZeroFillText(options.EmployerAccountNumber, 13)
            + StandardBankLayout.Pad30(options.Description)
            + StandardBankLayout.RightPad30(options.CompanyName)
            + Spaces(28);

    /// <summary>
    /// The "ST" trailer: the employee counts, then the total amount in two forms.
    /// </summary>
    private static string Trailer(int employeeCount, decimal total)
    {
        var field = StandardBankLayout.ZeroFillAmount(total, 15);
        // AmountDigits drops the decimal point, so this parses to the total in cents: 1234.50
        // becomes "123450", which becomes 123450.
        var totalCredited =
            StandardBankLayout.ZeroFillAmount(decimal.Parse(StandardBankLayout.AmountDigits(total), CultureInfo.InvariantCulture), 15);
        // ZeroFill pads but never truncates. A count above 999 makes the third field, and the
        // line, longer.
        return "ST"
            + StandardBankLayout.ZeroFill(employeeCount, 7)
            + StandardBankLayout.ZeroFill(employeeCount, 7)
            + StandardBankLayout.ZeroFill(employeeCount, 3)
            + field
            + totalCredited
            + Spaces(94);
    }

    private static string Spaces(int count) => new(' ', count);
}
