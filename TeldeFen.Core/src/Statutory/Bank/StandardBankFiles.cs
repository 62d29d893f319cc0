using TeldeFen.Store;

namespace TeldeFen.Core.Statutory.Bank;

/// <summary>
/// The optional employer details a pay file carries, from the Standard Bank export form.
/// Any that are blank or missing are read from the company file.
/// </summary>
/// <param name="EmployerAccountNumber">
/// The employer's Standard Bank account number - the EFT's funding account.
/// </param>
/// <param name="EmployerBranchCode">
/// The employer's branch code.
/// </param>
/// <param name="ActionDate">
/// The action date; when blank, the pay date as yyyyMMdd.
/// </param>
/// <param name="Description">The transaction description on the header and contra lines.</param>
/// <param name="Trailer">The employee reference printed on each deposit.</param>
public sealed record StandardBankOverrides(
    string EmployerAccountNumber = "",
    string EmployerBranchCode = "",
    string ActionDate = "",
    string Description = "",
    string Trailer = "");

/// <summary>
/// A Standard Bank EFT file for a run: the file text and the number of employees paid in it.
/// </summary>
public sealed record StandardBankFileExport(string Content, int EmployeeCount);

/// <summary>
/// Produces a run's Standard Bank EFT file.
/// </summary>
public static class StandardBankFiles
{
    /// <summary>
    /// Every employee paid in the run's pay-date month, written in the chosen layout.
    /// Anything not overridden takes its default from the company file.
    /// </summary>
    public static StandardBankFileExport Export(
        CompanyStore store,
        DateOnly payDate,
        StandardBankFileFormat format,
        StandardBankOverrides? overrides = null)
    {
        // A null store throws here, before any query runs against it.
        ArgumentNullException.ThrowIfNull(store);

        // Collected into a list so the writer and EmployeeCount see one snapshot. Detail lines
        // keep this order.
        var payments = BankFiles.PayrollEmployees(store, payDate)
            .Select(e => new StandardBankPayment(
                e.EmployeeNumber,
                e.FirstName,
                e.LastName,
                e.BankAccountNumber,
                e.BankBranchCode,
                e.AccountHolderName,
                e.EarningsTotal,
                e.DeductionsTotal))
            .ToList();
        var options = ResolveOptions(store, payDate, overrides);

        // An undefined format value throws rather than producing a file. Csv and Ssvs yield
        // identical text, because the CSV writer calls the SSVS writer.
        var content = format switch
        {
            StandardBankFileFormat.Ssvs => StandardBankSsvsWriter.Write(payments, options),
            StandardBankFileFormat.Csv => StandardBankCsvWriter.Write(payments, options),
            _ => throw new ArgumentOutOfRangeException(nameof(format)),
        };
        // This count matches the count the trailer line carries.
        return new StandardBankFileExport(content, payments.Count);
    }

    /// <summary>
    /// The overrides, with each blank one read from the company file.
    /// </summary>
    private static StandardBankOptions ResolveOptions(
        CompanyStore store,
        DateOnly payDate,
        StandardBankOverrides? overrides)
    {
        // The company name has no override. A missing row or a NULL column gives an empty name.
        var name = Scalar(store, "SELECT name FROM company WHERE id = 1") ?? string.Empty;
        // Only a non-empty override wins, so "" and a null overrides record both fall back. A
        // whitespace-only value has Length > 0 and is kept as it is.
        var account = overrides?.EmployerAccountNumber is { Length: > 0 } o
            ? o
            : Scalar(store, "SELECT company_bank_account_number FROM company WHERE id = 1") ?? string.Empty;
        var branch = overrides?.EmployerBranchCode is { Length: > 0 } b
            ? b
            : Scalar(store, "SELECT company_branch_code FROM company WHERE id = 1") ?? string.Empty;
        // Invariant culture keeps the digits and calendar the same on every machine.
        var actionDate = overrides?.ActionDate is { Length: > 0 } ad
            ? ad
            : payDate.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
        // "SALARY" is used only when the column is NULL or the row is missing. An empty string
        // stored in the column stays empty.
        var description = overrides?.Description is { Length: > 0 } d
            ? d
            : Scalar(store, "SELECT transaction_description FROM company WHERE id = 1") ?? "SALARY";
        // The trailer is never read from the company file.
        var trailer = overrides?.Trailer is { Length: > 0 } t ? t : "SALARY";

        return new StandardBankOptions(name, account, branch, actionDate, description, trailer);
    }

    /// <summary>
    /// Returns the first column of the first row. It is null when there is no row, the value is SQL
    /// NULL, or the value is not text.
    /// </summary>
    private static string? Scalar(CompanyStore store, string sql)
    {
        using var command = store.Connection.CreateCommand();
        command.CommandText = sql;
        return command.ExecuteScalar() as string;
    }
}
