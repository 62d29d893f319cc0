/*
 * Builds one printable certificate page per employee for a single tax year from the company file.
 * Build first reads the employer row (id 1), then the certificates for that year, optionally
 * narrowed to the selected employee ids. It loads each certificate's amount lines with a separate
 * query per certificate. PageRows flattens each certificate into five-cell rows, and those same
 * rows feed both that certificate's page and the combined row list. Every number is formatted with
 * the invariant culture, so the output does not depend on the machine's locale.
 */
using System.Data.Common;
using System.Globalization;
using TeldeFen.Engine;
using TeldeFen.Store;

namespace TeldeFen.App.Reports;

/// <summary>
/// rptPostIRP5 — the IRP5 / IT3(a) certificates, one page per employee: the employer block,
/// the employee particulars, and the income, deduction and tax sections exactly as stored,
/// followed by the certificate number and type. One <see cref="ReportPage"/> per certificate.
/// </summary>
[ShellReport("Reports > SARS > IRP5 / IT3(a) Certificates", "rptPostIRP5")]
public sealed class CertificateReport : ReportDocument
{
    /// <summary>
    /// Every row built below fills these columns in this order: block, code, item, value, amount.
    /// Amounts arrive as preformatted strings, so all cells hold text, an int code or null.
    /// </summary>
    internal static readonly ReportColumn[] LayoutColumns =
    {
        new("Block", ReportColumnKind.Text, false),
        new("Code", ReportColumnKind.Text, false),
        new("Item", ReportColumnKind.Text, false),
        new("Value", ReportColumnKind.Text, false),
        new("Amount", ReportColumnKind.Text, true),
    };

    /// <summary>
    /// Any kind other than this exact lowercase value, including an unexpected one, is labelled
    /// IT3(a) and gets a reason-code row.
    /// </summary>
    internal const string KindIrp5 = "irp5";

    public override string Title => "IRP5 / IT3(a) Certificate";

    /// <remarks>
    /// A tax year, and optionally the employees whose certificates are printed.
    /// </remarks>
    public override ReportSelections Needs => ReportSelections.TaxYear | ReportSelections.Employees;

    public override ReportResult Build(ReportContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);

        // A missing tax year throws before any query runs.
        if (ctx.TaxYear is not { } year)
        {
            throw new InvalidOperationException(
                "rptPostIRP5 needs a tax year selection (frmReports' tax year).");
        }

        // The employer is read first; a company file without row id 1 throws here, so no
        // certificates are read.
        var employer = ReadEmployer(ctx.Store);
        var certificates = ReadCertificates(ctx.Store, year, ctx.EmployeeIds);

        var pages = new List<ReportPage>();
        var rows = new List<IReadOnlyList<object?>>();
        // Pages follow the query order, by certificate number and then id. A selection that
        // matches nothing still returns a result, with the company name but with no pages and no
        // rows.
        foreach (var certificate in certificates)
        {
            var pageRows = PageRows(certificate, employer);
            pages.Add(new ReportPage(Caption(certificate), pageRows));
            // Rows is therefore every page's rows concatenated in page order.
            rows.AddRange(pageRows);
        }

        return new ReportResult
        {
            Title = Title,
            CompanyName = employer.Name,
            Period = new TaxYear(year).ToString(),
            GeneratedOn = ctx.GeneratedOn,
            Landscape = false,
            Columns = LayoutColumns,
            Rows = rows,
            Pages = pages,
        };
    }

    private static List<IReadOnlyList<object?>> PageRows(
        Certificate certificate, Employer employer)
    {
        var rows = new List<IReadOnlyList<object?>>();

        // Captures rows; each call appends one five-cell row.
        void Row(string block, object? code, string item, object? value, object? amount) =>
            rows.Add(new object?[] { block, code, item, value, amount });

        // The employer block.
        Row("EMPLOYER", null, "Employer name", employer.Name, null);
        // When the company's own tax reference is blank, the reference stored on the certificate
        // is printed instead.
        Row("EMPLOYER", null, "PAYE reference", FirstText(employer.TaxReferenceNumber, certificate.TaxReferenceNumber), null);
        Row("EMPLOYER", null, "UIF reference", employer.UifReferenceNumber, null);
        Row("EMPLOYER", null, "SDL reference", employer.SdlReferenceNumber, null);
        Row("EMPLOYER", null, "Employer address", employer.Address, null);

        // The employee particulars strip.
        Row("EMPLOYEE", null, "Employee name", Join(certificate.FirstName, certificate.LastName), null);
        Row("EMPLOYEE", null, "ID number", certificate.IdNumber, null);
        // Only the passport and termination rows are left out when blank; every other particulars
        // row is printed even when its value is null.
        if (!string.IsNullOrWhiteSpace(certificate.PassportNumber))
        {
            Row("EMPLOYEE", null, "Passport number", certificate.PassportNumber, null);
        }

        Row("EMPLOYEE", null, "Income tax number", certificate.IncomeTaxNumber, null);
        Row("EMPLOYEE", null, "Employee number", certificate.EmployeeNumber, null);
        Row("EMPLOYEE", null, "Date joined", certificate.DateJoined, null);
        if (!string.IsNullOrWhiteSpace(certificate.DateTerminated))
        {
            Row("EMPLOYEE", null, "Date terminated", certificate.DateTerminated, null);
        }

        Row("EMPLOYEE", null, "Periods in tax year", Number(certificate.PeriodsInTaxYear), null);
        Row("EMPLOYEE", null, "Periods worked", Number(certificate.PeriodsWorked), null);

        // The amounts, one section at a time, in the certificate's own order.
        AddSection(rows, "INCOME", certificate.Lines.Where(l => l.Section == "income"));
        AddSection(rows, "DEDUCTIONS", certificate.Lines.Where(l => l.Section == "deduction"));
        AddSection(rows, "TAX", certificate.Lines.Where(l => l.Section == "tax"));

        // Certificate footer.
        Row("CERTIFICATE", null, "Certificate number", certificate.Number.ToString(CultureInfo.InvariantCulture), null);
        Row("CERTIFICATE", null, "Type of certificate", KindLabel(certificate.Kind), null);
        // The reason-code row appears for every non-irp5 kind, even when the stored code is null.
        if (certificate.Kind != KindIrp5)
        {
            Row("CERTIFICATE", null, "IT3(a) reason code", certificate.It3ReasonCode, null);
        }

        return rows;
    }

    private static void AddSection(
        List<IReadOnlyList<object?>> rows, string block, IEnumerable<Line> lines)
    {
        // An empty section adds no rows at all, not even a heading.
        foreach (var line in lines)
        {
            // A null description becomes an empty item. For example, a total of 1234.5 prints as
            // "1234.50", but under code 4149 it prints as "1234.5000".
            rows.Add(new object?[]
            {
                block,
                line.Code,
                line.Description ?? string.Empty,
                null, // the value column stays empty for amount lines
                // Code 4149 is the one four-decimal amount on the certificate.
                line.Code == 4149
                    ? line.Total.ToString("0.0000", CultureInfo.InvariantCulture)
                    : MoneyText(line.Total),
            });
        }
    }

    /// <summary>
    /// For kind "irp5", number 17 and names "A" and "B", this gives "IRP5 17  A B", with two spaces
    /// before the name.
    /// </summary>
    private static string Caption(Certificate certificate) =>
        $"{KindLabel(certificate.Kind)} {certificate.Number.ToString(CultureInfo.InvariantCulture)}  {Join(certificate.FirstName, certificate.LastName)}";

    private static string KindLabel(string kind) =>
        kind == KindIrp5 ? "IRP5" : "IT3(a)";

    /// <summary>
    /// The invariant culture always gives a "." decimal point and no group separators; for example,
    /// 1500 prints as "1500.00".
    /// </summary>
    private static string MoneyText(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);

    private static string? Number(int? value) =>
        value?.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Null or blank parts are skipped; if both are blank the result is an empty string, not null.
    /// </summary>
    private static string Join(string? first, string? last) =>
        string.Join(' ', new[] { first, last }.Where(t => !string.IsNullOrWhiteSpace(t)));

    /// <summary>The primary text unless it is blank, else the fallback.</summary>
    private static string? FirstText(string? primary, string? fallback) =>
        string.IsNullOrWhiteSpace(primary) ? fallback : primary;

    // ----- The two reads, from the company file -----

    /// <summary>
    /// The employer block, from the company row.
    /// </summary>
    private static Employer ReadEmployer(CompanyStore store)
    {
        // Runs on the store's shared connection and leaves the connection itself open.
        using var command = store.Connection.CreateCommand();
        command.CommandText =
            "SELECT name, tax_reference_number, uif_registration_no, skill_development_reference_no, physical_address FROM company WHERE id = 1";
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            throw new InvalidOperationException("the company file has no company row (id = 1).");
        }

        // A null name becomes an empty string, so Employer.Name is never null; the other fields
        // may be null.
        return new Employer(
            reader.IsDBNull(0) ? string.Empty : reader.GetValue(0)?.ToString() ?? string.Empty,
            Text(reader, 1),
            Text(reader, 2),
            Text(reader, 3),
            Text(reader, 4));
    }

    /// <summary>
    /// Works in two phases: it reads all certificate headers first, then fetches each certificate's
    /// lines.
    /// </summary>
    private static List<Certificate> ReadCertificates(
        CompanyStore store, int taxYear, IReadOnlyList<long>? employeeIds)
    {
        var certificates = new List<Certificate>();

        using (var command = store.Connection.CreateCommand())
        {
            // With a non-empty id list, one placeholder per id is appended; two ids give " AND
            // employee_id IN ($e0,$e1)". A null or empty list adds no filter, so every certificate
            // for the year is returned.
            command.CommandText =
                "SELECT id, certificate_number, kind, it3_reason_code, tax_reference_number, " +
                "first_name, last_name, id_number, passport_number, income_tax_number, " +
                "employee_number, date_joined, date_terminated, periods_in_tax_year, periods_worked " +
                "FROM irp5_certificate WHERE tax_year = $y" +
                (employeeIds is { Count: > 0 }
                    ? " AND employee_id IN (" +
                      string.Join(",", employeeIds.Select((_, i) => $"$e{i}")) + ")"
                    : string.Empty) +
                " ORDER BY certificate_number, id";
            command.Parameters.AddWithValue("$y", taxYear);
            // Uses the same condition as the query text, so every placeholder gets exactly one
            // bound value.
            if (employeeIds is { Count: > 0 })
            {
                for (var i = 0; i < employeeIds.Count; i++)
                {
                    command.Parameters.AddWithValue($"$e{i}", employeeIds[i]);
                }
            }

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // The number and period counts go through Convert, so any numeric type the column
                // stores is accepted. Lines starts empty and is filled in the second phase.
                certificates.Add(new Certificate(
                    Id: reader.GetInt64(0),
                    Number: Convert.ToInt64(reader.GetValue(1), CultureInfo.InvariantCulture),
                    Kind: reader.GetString(2),
                    It3ReasonCode: Text(reader, 3),
                    TaxReferenceNumber: Text(reader, 4),
                    FirstName: Text(reader, 5),
                    LastName: Text(reader, 6),
                    IdNumber: Text(reader, 7),
                    PassportNumber: Text(reader, 8),
                    IncomeTaxNumber: Text(reader, 9),
                    EmployeeNumber: Text(reader, 10),
                    DateJoined: Text(reader, 11),
                    DateTerminated: Text(reader, 12),
                    PeriodsInTaxYear: reader.IsDBNull(13) ? null : Convert.ToInt32(reader.GetValue(13), CultureInfo.InvariantCulture),
                    PeriodsWorked: reader.IsDBNull(14) ? null : Convert.ToInt32(reader.GetValue(14), CultureInfo.InvariantCulture),
                    Lines: Array.Empty<Line>()));
            }
        }

        // This phase runs only after the header reader and command have been disposed at the end
        // of the using block above. It issues one line query per certificate.
        var withLines = new List<Certificate>(certificates.Count);
        foreach (var certificate in certificates)
        {
            var lines = new List<Line>();
            using var command = store.Connection.CreateCommand();
            // Orders income first, then deduction, then every other section, and within each
            // section by code and then row id.
            command.CommandText =
                "SELECT section, irp5_code, description, total FROM irp5_certificate_line\n" +
                "WHERE certificate_id = $c\n" +
                "ORDER BY CASE section WHEN 'income' THEN 0 WHEN 'deduction' THEN 1 ELSE 2 END, irp5_code, id";
            command.Parameters.AddWithValue("$c", certificate.Id);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                lines.Add(new Line(
                    Section: reader.GetString(0),
                    Code: Convert.ToInt32(reader.GetValue(1), CultureInfo.InvariantCulture),
                    Description: Text(reader, 2),
                    Total: Convert.ToDecimal(reader.GetValue(3), CultureInfo.InvariantCulture)));
            }

            // The with expression yields a new record that carries the loaded lines; the header
            // record itself is left unchanged.
            withLines.Add(certificate with { Lines = lines });
        }

        return withLines;
    }

    /// <summary>
    /// A database null gives null; any other stored value is returned as its ToString text,
    /// whatever its column type.
    /// </summary>
    private static string? Text(DbDataReader reader, int index) =>
        reader.IsDBNull(index) ? null : reader.GetValue(index)?.ToString();

    private sealed record Employer(
        string Name,
        string? TaxReferenceNumber,
        string? UifReferenceNumber,
        string? SdlReferenceNumber,
        string? Address);

    /// <summary>
    /// Id is the row key used to fetch the lines; Number is the value printed on the page and in
    /// the caption.
    /// </summary>
    private sealed record Certificate(
        long Id,
        long Number,
        string Kind,
        string? It3ReasonCode,
        string? TaxReferenceNumber,
        string? FirstName,
        string? LastName,
        string? IdNumber,
        string? PassportNumber,
        string? IncomeTaxNumber,
        string? EmployeeNumber,
        string? DateJoined,
        string? DateTerminated,
        int? PeriodsInTaxYear,
        int? PeriodsWorked,
        IReadOnlyList<Line> Lines);

    /// <summary>
    /// Section holds the raw stored value that PageRows matches against "income", "deduction" and
    /// "tax".
    /// </summary>
    private sealed record Line(string Section, int Code, string? Description, decimal Total);
}
