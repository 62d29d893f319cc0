using System.Globalization;
using System.Text;

namespace TeldeFen.Core.Statutory.Bank;

/// <summary>
/// Capitec ACB fixed-width <c>.txt</c> export — the Capitec analogue of
/// <c>ExportCapitecACBOutput</c> / <c>ExportCapitecACBOutputCSV</c> (WorkedDll.vb:95–180).
///
/// One HEADER line, one PAYMENT line per employee, and one FOOTER line. The
/// <c>…CSV</c> variants are selected by the <c>csv</c> flag of the shared per-line helpers.
/// </summary>
public static class CapitecAcbWriter
{
    // ACB leader: 'ACB' + 3 spaces (fixed-width) / 'ACB,' (CSV) — see CapitecLines.
    internal const string AcbLeaderFixed = "ACB   ";
    /// <summary>
    /// The header carries the six-character user code while payment and footer lines carry the
    /// four-character one; the two are not interchangeable.
    /// </summary>
    internal const string HeaderUserCode = "019610";
    internal const string RecordUserCode = "9610";
    internal const string CapitecUserBranch = "470010";

    /// <summary>
    /// Writes a header line, one payment line per employee with sequence numbers starting at 1, and
    /// a footer whose sequence is one past the last payment line, with every line ended by CRLF.
    /// </summary>
    public static string Write(IReadOnlyList<BankFileEmployee> employees, BankFileOptions options)
    {
        ArgumentNullException.ThrowIfNull(employees);
        ArgumentNullException.ThrowIfNull(options);

        var sb = new StringBuilder();

        CapitecLines.Header(sb, options, csv: false);
        sb.Append("\r\n");

        // With no employees the file still holds a header and a footer, and the footer has
        // sequence 000001 and a zero total.
        var sequence = 0;
        decimal footerTotal = 0m;
        foreach (var e in employees)
        {
            sequence++;
            // Each amount is rounded before it is added, so the footer total always equals the sum
            // of the printed payment amounts.
            var net = MoneyExtensions.RoundForFile(e.Net);
            footerTotal += net;
            sb.Append(CapitecLines.Record(e, options, sequence, net, csv: false)).Append("\r\n");
        }

        // The footer continues the sequence after the last payment: with three employees the
        // payments are numbered 1 to 3 and the footer is 4.
        sb.Append(CapitecLines.Footer(options, sequence + 1, footerTotal, csv: false)).Append("\r\n");
        return sb.ToString();
    }
}

/// <summary>
/// All bank files use one rounding point, so payment amounts and their totals cannot drift apart.
/// </summary>
internal static class MoneyExtensions
{
    public static decimal RoundForFile(decimal amount) => TeldeFen.Engine.Money.Round2(amount);
}

/// <summary>
/// Capitec/ACB field-by-field composition shared by the fixed-width and CSV exports —
/// the Header/Record/Footer logic behind WorkedDll.vb:95–180, parameterised by the
/// <c>csv</c> flag.
/// </summary>
internal static class CapitecLines
{
    public static void Header(StringBuilder sb, BankFileOptions options, bool csv)
    {
        // Without a fixed FileTimestamp the header carries the current local time, and repeated
        // runs then give different output; set it when identical output is needed.
        var ts = options.FileTimestamp ?? DateTime.Now;
        // ACB + spacer + user code + sequence(000001) + date + time + 196 spaces + flag(0).
        sb.Append(csv ? "ACB," : CapitecAcbWriter.AcbLeaderFixed)
            .Append(CapitecAcbWriter.HeaderUserCode)
            .Append("000001")                                   // zeros + '1'
            .Append(BankLayout.SendDate(ts))
            .Append(BankLayout.CreationTime(ts))
            .Append(new string(' ', 196))
            .Append(csv ? ",0" : "0");
    }

    /// <summary>
    /// Field widths are fixed, so changing any literal or pad length shifts every later column in
    /// the line.
    /// </summary>
    public static string Record(BankFileEmployee employee, BankFileOptions options,
        int sequence, decimal net, bool csv)
    {
        var sb = new StringBuilder();
        sb.Append(csv ? "ACB," : CapitecAcbWriter.AcbLeaderFixed);
        sb.Append("10");                                        // Output Action Code
        sb.Append(CapitecAcbWriter.CapitecUserBranch);          // Issuing Bank
        // Employer account, 11 → AllignRight(AccountNumber, 11, '0').
        sb.Append(BankLayout.Trim(options.EmployerAccountNumber).PadLeft(11, '0'));
        sb.Append(CapitecAcbWriter.RecordUserCode);             // User Code
        // Sequence, 6 → AllignRight(sequenceNumber, 6, '0').
        sb.Append(sequence.ToString(CultureInfo.InvariantCulture).PadLeft(6, '0'));
        // Recipient branch, 6 → AllignRight(BankBranchCode, 6, '0').
        sb.Append(BankLayout.Trim(employee.BankBranchCode).PadLeft(6, '0'));
        // Recipient account, 13 → AllignRight(AccNo, 13, '0').
        sb.Append(BankLayout.Trim(employee.BankAccountNumber).PadLeft(13, '0'));
        // Credit is the only direction ever written.
        sb.Append('1');                                         // Credit or Debit Indicator (Credit)
        // The amount is scaled to cents and zero-filled to 11 digits, so 1234.50 is written as
        // 00000123450.
        sb.Append(BankLayout.ZeroFilledAmount(net, 11));        // 100-scaled, 11, zero-filled
        sb.Append(options.ActionDate);                          // Action Date (6)
        sb.Append("61");                                        // A/C Type (61)
        sb.Append('0');                                         // No profile
        sb.Append("000");                                       // Accept Immediate Payment = 000
        // The description and holder are padded to 20 and 30 characters; the fixed layout cuts
        // longer values, while the CSV layout keeps them whole.
        var description = BankLayout.Trim(options.Description);
        if (csv)
        {
            sb.Append("CAPITEC,");                              // BankCardIndicator
            sb.Append(description).Append(new string(' ', Math.Max(20 - description.Length, 0)));
            sb.Append(',');
            var holder = BankLayout.Trim(employee.AccountHolderName); // Recipient Reference
            sb.Append(holder).Append(new string(' ', Math.Max(30 - holder.Length, 0)));
            sb.Append(',');
            sb.Append("21");                                    // Card Expiry Date
            sb.Append(new string('0', 42)).Append(',');         // Recipient A/C 2
            sb.Append("0,");                                    // Notification Q-Tag
        }
        else
        {
            // In the fixed layout, "CAPITEC" and its three spaces fill the 10-character
            // card-indicator slot.
            sb.Append("CAPITEC").Append(new string(' ', 3));
            sb.Append(description.Substring(0, Math.Min(20, description.Length))).Append(new string(' ', Math.Max(20 - description.Length, 0)));
            var holder = BankLayout.Trim(employee.AccountHolderName); // Recipient Reference
            sb.Append(holder.Substring(0, Math.Min(30, holder.Length))).Append(new string(' ', Math.Max(30 - holder.Length, 0)));
            sb.Append(new string(' ', 36));                     // RECIPIENT REF 2
            sb.Append("21");                                    // Card Expiry Date
            sb.Append(new string('0', 42));                     // Recipient A/C 2
            sb.Append(new string(' ', 8));                      // Recipient Cell
            sb.Append("    0");                                 // Notification Q-Tag
        }
        return sb.ToString();
    }

    /// <summary>
    /// The footer is a contra record against the employer's own account: the Capitec branch code
    /// takes the recipient-branch slot and the run total takes the amount slot.
    /// </summary>
    public static string Footer(BankFileOptions options, int sequence, decimal total, bool csv)
    {
        var employerAccount = BankLayout.Trim(options.EmployerAccountNumber);
        var sb = new StringBuilder();
        sb.Append(csv ? "ACB," : CapitecAcbWriter.AcbLeaderFixed);
        sb.Append("50");                                        // Output Action Code (50)
        sb.Append(CapitecAcbWriter.CapitecUserBranch);          // Issuing Bank
        sb.Append(employerAccount.PadLeft(11, '0'));            // Employer acc, 11 zero-filled
        sb.Append(CapitecAcbWriter.RecordUserCode);             // User Code
        sb.Append(sequence.ToString(CultureInfo.InvariantCulture).PadLeft(6, '0'));
        sb.Append(CapitecAcbWriter.CapitecUserBranch);          // Recipient bank branch
        sb.Append(employerAccount.PadLeft(13, '0'));            // Recipient account, 13 zero-filled
        sb.Append('1');                                         // Credit or Debit Indicator (Credit)
        // The total is already rounded per line, so this only formats it, in the same 11-digit
        // cents layout as each payment.
        sb.Append(BankLayout.ZeroFilledAmount(total, 11));      // Action Amount, 100-scaled
        sb.Append(options.ActionDate);                          // Action Date (6)
        sb.Append("10");                                        // A/C Type (10)
        sb.Append('0');                                         // No profile
        sb.Append("000");                                       // Accept Immediate Payment = 000
        sb.Append(new string(' ', 30));                         // Recipient Reference
        sb.Append(new string(' ', 118));                        // 5*18 + 28
        sb.Append(csv ? ",0" : "    0");                        // Notification Q-Tag
        return sb.ToString();
    }
}
