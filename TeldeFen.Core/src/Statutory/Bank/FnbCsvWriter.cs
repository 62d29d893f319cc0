using System.Globalization;
using System.Text;

namespace TeldeFen.Core.Statutory.Bank;

/// <summary>
/// FNB CSV — <c>usp_generateBankFile_English</c>.
/// The stored procedure always emits the English (<c>@nType = 1</c>) layout: a 3-line
/// FNB header followed by one comma-separated line per payee, with the matching
/// 36-column <c>RECIPIENT … SMS 2 NUMBER</c> header row.
/// </summary>
public static class FnbCsvWriter
{
    /// <summary>The 36-column FNB header row (VB <c>sName</c>, usp_generateBankFile_English).</summary>
    private static readonly string[] Headers =
    [
        "RECIPIENT NAME", "RECIPIENT ACCOUNT", "RECIPIENT ACCOUNT TYPE", "BRANCHCODE",
        "AMOUNT", "OWN REFERENCE", "RECIPIENT REFERENCE", "EMAIL 1 NOTIFY", "EMAIL 1 ADDRESS",
        "EMAIL 1 SUBJECT", "EMAIL 2 NOTIFY", "EMAIL 2 ADDRESS", "EMAIL 2 SUBJECT",
        "EMAIL 3 NOTIFY", "EMAIL 3 ADDRESS", "EMAIL 3 SUBJECT", "EMAIL 4 NOTIFY",
        "EMAIL 4 ADDRESS", "EMAIL 4 SUBJECT", "EMAIL 5 NOTIFY", "EMAIL 5 ADDRESS",
        "EMAIL 5 SUBJECT", "FAX 1 NOTIFY", "FAX 1 CODE", "FAX 1 NUMBER", "FAX 1 SUBJECT",
        "FAX 2 NOTIFY", "FAX 2 CODE", "FAX 2 NUMBER", "FAX 2 SUBJECT", "SMS 1 NOTIFY",
        "SMS 1 CODE", "SMS 1 NUMBER", "SMS 2 NOTIFY", "SMS 2 CODE", "SMS 2 NUMBER",
    ];

    /// <summary>
    /// Generate the bank file text. <paramref name="rows"/> are the payees, already
    /// filtered to the generation branch; <paramref name="payDate"/> is formatted
    /// <c>yyyy-MM-dd</c>.
    /// </summary>
    public static string Write(
        BankCompany company,
        IReadOnlyList<BankRow> rows,
        BankFileOptions options,
        DateOnly payDate)
    {
        ArgumentNullException.ThrowIfNull(company);
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(options);

        var text = new StringBuilder();
        Line(text, $"BInSol - U ver 1.00");
        Line(text, payDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        // This third header line is the company account followed by a fixed literal field.
        Line(text, $"{company.BankAccountNumber},123000000000");

        // The 36-column title row is written only when IncludeHeaders is set; the three header
        // lines above are always written.
        if (options.IncludeHeaders)
        {
            Line(text, string.Join(',', Headers));
        }

        foreach (var w in rows)
        {
            // Every data row has the same 36 columns as the title row, and columns 7 onward stay
            // null, which string.Join writes as empty.
            var record = new string[Headers.Length];
            // The recipient name is the surname followed by the first initial; an empty first name
            // leaves a trailing space.
            record[0] = $"{w.LastName} {Initial(w.FirstName)}";
            record[1] = w.AccountNumber;
            // Matching is exact and case-sensitive, so any other account-type text, or null, gives
            // type "3".
            record[2] = AccountType(w.AccountType);
            record[3] = w.BranchCode;
            record[4] = TeldeFen.Engine.Money.Round2(w.Amount)
                .ToString("0.00", CultureInfo.InvariantCulture);
            record[5] = $"{w.LastName} {w.FirstName}";
            // An empty per-run description falls back to the company's transaction description.
            record[6] = options.Description is { Length: > 0 } d
                ? d
                : company.TransactionDescription;
            // remaining (EMAIL/FAX/SMS) columns default to empty.
            Line(text, string.Join(',', record));
        }

        return text.ToString();
    }

    /// <summary>bank account type: cheque=1, savings=2, otherwise 3.</summary>
    private static string AccountType(string? contactFax) => contactFax switch
    {
        "Cheque/Current Account" => "1",
        "Savings Account" => "2",
        _ => "3",
    };

    /// <summary>First initial of the first name (VB <c>Left(sName, 1)</c>), empty if absent.</summary>
    private static string Initial(string firstName) =>
        firstName.Length == 0 ? string.Empty : firstName[..1];

    /// <summary>VB <c>vbCrLf</c>-terminated line (SPEC.md §24.8).</summary>
    private static void Line(StringBuilder text, string line) => text.Append(line).Append("\r\n");
}
