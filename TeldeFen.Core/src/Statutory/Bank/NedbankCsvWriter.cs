using System.Globalization;
using System.Text;

namespace TeldeFen.Core.Statutory.Bank;

/// <summary>
/// Nedbank CSV — <c>usp_exportNedbank2</c>.
/// One header-less, comma-separated, CRLF-terminated line per payee, columns in DB order:
/// own account, sequence, employee number, recipient account, company branch, recipient branch,
/// recipient name, description, amount.
/// </summary>
public static class NedbankCsvWriter
{
    /// <summary>
    /// Generate the bank file text. <paramref name="rows"/> are the payees, already filtered
    /// to the generation branch and ordered by AccountName. <paramref name="options"/> carries
    /// the per-run values; missing text falls back to the company's.
    /// </summary>
    public static string Write(
        BankCompany company,
        IReadOnlyList<BankRow> rows,
        BankFileOptions options)
    {
        ArgumentNullException.ThrowIfNull(company);
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(options);

        var text = new StringBuilder();
        foreach (var w in rows)
        {
            // usp_exportNedbank2: BankAccountNumber , Sequence # , EmployeeNumber , AccountNumber ,
            //                     BankBranchCode , BankBranchNumber , Recipient Name , Description , Amount
            text.Append(company.BankAccountNumber);
            // The second column is the per-run trailer, or "SALARY" when the trailer is empty or
            // null; it does not count payees.
            text.Append(',').Append(Trailer(options));
            text.Append(',').Append(w.EmployeeNumber);
            text.Append(',').Append(w.AccountNumber);
            // Only the company branch code is trimmed; the recipient's branch and account are
            // written as given.
            text.Append(',').Append(company.BranchCode.Trim());
            text.Append(',').Append(w.BranchCode);
            // Fields are not quoted, so a comma inside a name or description would add a column.
            text.Append(',').Append(LegacyName(w));
            text.Append(',').Append(Description(company, options));
            text.Append(',').Append(Amount(w));
            text.Append("\r\n");
        }
        return text.ToString();
    }

    private static string Trailer(BankFileOptions options) =>
        (options.Trailer is { Length: > 0 } t ? t : "SALARY").Trim();

    /// <summary>
    /// The description falls back to the company's only when the per-run value is null or empty; a
    /// value of only whitespace trims to empty and is still used.
    /// </summary>
    private static string Description(BankCompany company, BankFileOptions options) =>
        (options.Description is { Length: > 0 } d ? d : company.TransactionDescription).Trim();

    /// <summary>
    /// DB/reference recipient name: "first last" when the whole string is ≤28 chars or there
    /// is no third (middle) term; otherwise "first" + " " + third term.
    /// Why: the historical file was built from the SQL <c>AccountName</c>, not the roster
    /// split names — keep reproducing that so a regenerated file matches the VB one.
    /// </summary>
    private static string LegacyName(BankRow row)
    {
        var whole = (row.FirstName + " " + row.LastName).Trim();
        // A name of up to 28 characters is written in full; above that, it is shortened only when
        // a third word exists.
        if (whole.Length <= 28)
        {
            return whole;
        }
        // Repeated spaces create empty parts, which is why the length of the third part is checked
        // before it is used.
        var parts = whole.Split(' ');
        return parts.Length > 2 && parts[2].Length > 0 ? parts[0] + " " + parts[2] : whole;
    }

    /// <summary>amount: cents-rounded, plain decimal, no currency symbol.</summary>
    private static string Amount(BankRow row) =>
        TeldeFen.Engine.Money.Round2(row.Amount).ToString("0.00", CultureInfo.InvariantCulture);
}
