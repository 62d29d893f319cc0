/*
 * Builds a two-column text report from the single company row. ReadCompany runs one SELECT over
 * SelectColumns and maps each column by position into a CompanyRow; Build then turns each field
 * into a labelled row and wraps the rows in a ReportResult. SelectColumns, the Get indexes in
 * ReadCompany and the CompanyRow parameter order are linked only by position, so adding or moving
 * a column means changing all three together.
 */
using Microsoft.Data.Sqlite;
using TeldeFen.Store;
using System;
using System.Collections.Generic;

namespace TeldeFen.App.Reports;

/// <summary>
/// Reports > Company > Company Data. Dumps every field of the open company file's company row
/// as an item/value pairing. Pulled from the database at render time, never persisted.
/// </summary>
[ShellReport("Reports > Company > Company Data", "rptCompanyData")]
public sealed class CompanyDataReport : ReportDocument
{
    public override string Title => "Company Data";

    /// <summary>
    /// Positions matter: entry i is read back as Get(r, i). Indexes 0 to 25 fill the scalar fields,
    /// and the five display columns (26 to 30) become Display.
    /// </summary>
    private static readonly string[] SelectColumns = new[]
    {
        "name", "registration_number", "tax_reference_number", "vat_403",
        "uif_registration_no", "skill_development_reference_no", "skill_development_levy_pct",
        "name_of_seta", "seta_code", "sic_code", "employer_organisation",
        "physical_address", "physical_postal_code", "postal_address", "postal_address_code",
        "telephone_number", "fax_number", "email", "website", "contact1", "contact2",
        "tax_year_start", "tax_year_end", "company_bank_account_number", "company_branch_code",
        "transaction_description", "display1", "display2", "display3", "display4", "display5",
    };

    public override ReportResult Build(ReportContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        // ReadCompany throws InvalidOperationException when there is no row, so Build fails rather
        // than returning an empty report.
        var c = ReadCompany(ctx.Store);

        var rows = new List<IReadOnlyList<object?>>();

        // Each row is a two-cell array matching the Item and Value columns. A null value becomes
        // an empty string, so every row has a value cell.
        static void Add(string item, string? value, List<IReadOnlyList<object?>> rows)
            => rows.Add(new object?[] { item, value ?? string.Empty });

        Add("Company name", c.Name, rows);
        Add("Registration number", c.RegistrationNumber, rows);
        Add("Income tax reference", c.TaxReferenceNumber, rows);
        Add("VAT 403", c.Vat403, rows);
        Add("UIF registration number", c.UifRegistrationNo, rows);
        Add("SDL reference number", c.SkillDevelopmentReferenceNo, rows);
        // The percentage comes back as the stored value's ToString text and is shown without any
        // number formatting.
        Add("SDL levy %", c.SkillDevelopmentLevyPct, rows);
        Add("SETA", c.NameOfSeta, rows);
        Add("SETA code", c.SetaCode, rows);
        Add("SIC code", c.SicCode, rows);
        Add("Employer organisation", c.EmployerOrganisation, rows);
        Add("Physical address", c.PhysicalAddress, rows);
        Add("Physical postal code", c.PhysicalPostalCode, rows);
        Add("Postal address", c.PostalAddress, rows);
        Add("Postal address code", c.PostalAddressCode, rows);
        Add("Telephone", c.TelephoneNumber, rows);
        Add("Fax", c.FaxNumber, rows);
        Add("Email", c.Email, rows);
        Add("Website", c.Website, rows);
        Add("Contact 1", c.Contact1, rows);
        Add("Contact 2", c.Contact2, rows);
        Add("Tax year start", c.TaxYearStart, rows);
        Add("Tax year end", c.TaxYearEnd, rows);
        Add("Company bank account number", c.CompanyBankAccountNumber, rows);
        Add("Company branch code", c.CompanyBranchCode, rows);
        Add("Transaction description", c.TransactionDescription, rows);
        for (var i = 0; i < c.Display.Count; i++)
            Add($"Display line {i + 1}", c.Display[i], rows);

        return new ReportResult
        {
            Title = Title,
            CompanyName = c.Name ?? string.Empty,
            Period = c.TaxYearStart is not null && c.TaxYearEnd is not null
                ? $"{c.TaxYearStart} to {c.TaxYearEnd}"
                : null,
            GeneratedOn = ctx.GeneratedOn,
            Landscape = false,
            Columns = new[]
            {
                new ReportColumn("Item", ReportColumnKind.Text),
                new ReportColumn("Value", ReportColumnKind.Text),
            },
            Rows = rows,
        };
    }

    private static CompanyRow ReadCompany(CompanyStore store)
    {
        // Only the command is disposed here. The connection belongs to the store and stays open.
        using var cmd = store.Connection.CreateCommand();
        // The open company file stores exactly one company (id = 1); this report always
        // reads that row.
        cmd.CommandText = $"SELECT {string.Join(", ", SelectColumns)} FROM company WHERE id = 1";
        using var r = cmd.ExecuteReader();
        if (!r.Read())
            throw new InvalidOperationException("the company file has no company row (id = 1).");

        // SQL NULL maps to null. Any other value becomes its ToString text, so numeric columns
        // arrive as strings.
        static string? Get(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetValue(i)?.ToString();

        // Arguments are positional. The 26 scalar reads must follow the order of the record's
        // parameters, and the last five are grouped into the Display array.
        return new CompanyRow(
            Get(r, 0), Get(r, 1), Get(r, 2), Get(r, 3), Get(r, 4), Get(r, 5), Get(r, 6), Get(r, 7),
            Get(r, 8), Get(r, 9), Get(r, 10), Get(r, 11), Get(r, 12), Get(r, 13), Get(r, 14), Get(r, 15),
            Get(r, 16), Get(r, 17), Get(r, 18), Get(r, 19), Get(r, 20), Get(r, 21), Get(r, 22), Get(r, 23),
            Get(r, 24), Get(r, 25),
            new[] { Get(r, 26), Get(r, 27), Get(r, 28), Get(r, 29), Get(r, 30) });
    }

    /// <summary>
    /// Every property is a nullable string because every value passes through Get.
    /// </summary>
    private sealed record CompanyRow(
        string? Name, string? RegistrationNumber, string? TaxReferenceNumber, string? Vat403,
        string? UifRegistrationNo, string? SkillDevelopmentReferenceNo, string? SkillDevelopmentLevyPct,
        string? NameOfSeta, string? SetaCode, string? SicCode, string? EmployerOrganisation,
        string? PhysicalAddress, string? PhysicalPostalCode, string? PostalAddress, string? PostalAddressCode,
        string? TelephoneNumber, string? FaxNumber, string? Email, string? Website, string? Contact1, string? Contact2,
        string? TaxYearStart, string? TaxYearEnd, string? CompanyBankAccountNumber, string? CompanyBranchCode,
        string? TransactionDescription, IReadOnlyList<string?> Display);
}
