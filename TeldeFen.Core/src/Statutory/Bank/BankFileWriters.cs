using System.Globalization;
using TeldeFen.Engine;

namespace TeldeFen.Core.Statutory.Bank;

/// <summary>
/// Registry of the built-in bank file writers (spec §24.9) — the rows for the
/// operator dropdown, in the order listed by Setup.xml.
/// </summary>
public static class BankFileWriters
{
    /// <summary>
    /// Every payee is mapped with a deductions total of zero, so the Net the fixed-width and CSV
    /// writers read equals the payee's Amount.
    /// </summary>
    private static List<BankFileEmployee> Adapt(IReadOnlyList<BankFilePayee> payees) =>
        [.. payees.Select(p => new BankFileEmployee(p.EmployeeNumber, p.FirstName, p.LastName,
            p.AccountNumber, p.BranchCode, p.AccountHolderName, p.Amount, 0m))];

    /// <summary>
    /// The action date is the pay date as yyMMdd (a pay date of 2 March 2025 gives "250302"), and
    /// an empty or null description or trailer falls back to "SALARY".
    /// </summary>
    private static BankFileOptions Options(BankFileHeader h) =>
        new(h.CompanyAccountNumber, h.PayDate.ToString("yyMMdd", CultureInfo.InvariantCulture),
            h.Description is { Length: > 0 } d ? d : "SALARY",
            h.Trailer is { Length: > 0 } t ? t : "SALARY");

    /// <summary>
    /// Nedbank goes through its own company and row shapes rather than the shared Adapt and Options
    /// pair, so the registry can hold writers with different input types.
    /// </summary>
    private static string RenderNedbankCsv(BankFileHeader header,
        IReadOnlyList<BankFilePayee> payees)
    {
        var company = new BankCompany(header.CompanyAccountNumber, header.CompanyBranchCode,
            header.Description, "0");
        // The account type is left empty because the Nedbank layout has no account-type column.
        var rows = payees.Select(p => new BankRow(0L, p.EmployeeNumber, p.FirstName,
            p.LastName, p.AccountNumber, p.BranchCode, string.Empty, p.Amount)).ToList();
        // The own account and action date are passed empty because NedbankCsvWriter takes the
        // account from the company; only the description and trailer come from the options.
        return NedbankCsvWriter.Write(company, rows,
            new BankFileOptions("", "", header.Description, header.Trailer));
    }

    /// <summary>Nedbank ExportNedbank2 — the CSV writer.</summary>
    public static BankFileWriter NedbankCsv { get; } =
        new("Nedbank", "CSV (ExportNedbank2)", ".csv", RenderNedbankCsv);

    /// <summary>All named export writers, in Setup.xml dropdown order (spec §24.9).</summary>
    public static IReadOnlyList<BankFileWriter> All { get; } =
    [
        NedbankCsv,
        new("ABSA", "Fixed width (ExportAbsa)", ".txt",
            (h, p) => AbsaFixedWriter.Write(Adapt(p), Options(h))),
        new("ABSA", "CSV (ExportAbsaCSV)", ".csv",
            (h, p) => AbsaCsvWriter.Write(Adapt(p), Options(h))),
        new("Capitec", "ACB fixed width (ExportCAPITEC)", ".txt",
            (h, p) => CapitecAcbWriter.Write(Adapt(p), Options(h))),
        new("Capitec", "ACB CSV (ExportCAPITECCSV)", ".csv",
            (h, p) => CapitecCsvWriter.Write(Adapt(p), Options(h))),
        // FNB takes Nedbank's company and row shapes; the payee's account type gives FNB's type column.
        new("FNB", "CSV (usp_generateBankFile_English)", ".csv",
            (h, p) => FnbCsvWriter.Write(new BankCompany(h.CompanyAccountNumber, h.CompanyBranchCode, h.Description, "0"),
                [.. p.Select(x => new BankRow(0L, x.EmployeeNumber, x.FirstName, x.LastName, x.AccountNumber, x.BranchCode, x.AccountType, x.Amount))],
                new BankFileOptions(Description: h.Description), h.PayDate)),
    ];
}
