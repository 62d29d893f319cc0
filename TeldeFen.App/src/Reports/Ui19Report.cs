/*
 * Builds one UI-19 form per contributor for a pay window, and also puts all forms together in a
 * single row list. UifReportData.ResolveWindow turns whichever selection was made into a start, an
 * end and a period label. ForWindow then loads the figures for that window with includeTerminated
 * set to false. The company header is read once and shared by every page. FormRows writes four
 * blocks per contributor (employer, employee, remuneration and hours), and the small helpers below
 * blank out empty or dash-only values so that missing data prints as nothing.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TeldeFen.App.Reports;

/// <summary>
/// <c>rptUI19</c> (frmReports, frmUtilities) - the UI-19 UIF Benefit Claim, the Department
/// of Employment and Labour's own "Details of employees/contributors in the period" form,
/// one page per contributor, built from <see cref="UifReportData.ForWindow" />.
///
/// The pay periods come from <see cref="ReportSelections.PayDates" /> (or the date
/// range/month alternatives), optionally narrowed by <see cref="ReportSelections.Employees" />.
/// </summary>
[ShellReport("Reports > UIF > UI-19", "rptUI19")]
public sealed class Ui19Report : ReportDocument
{
    public override string Title => "UI-19 (Unemployment Insurance Fund Benefit Claim)";

    public override ReportSelections Needs => ReportSelections.PayDates
        | ReportSelections.DateRange
        | ReportSelections.Month
        | ReportSelections.Employees;

    /// <summary>
    /// Label of the last row on each page, after the hour rows for each classification.
    /// </summary>
    public const string TotalHoursField = "Total hours worked";

    /// <summary>
    /// Four cells per row: block heading, field label, text value and money amount. Each row
    /// FormRows writes fills either the text value or the amount and leaves the other null.
    /// </summary>
    internal static readonly ReportColumn[] LayoutColumns =
    [
        new("Block", ReportColumnKind.Text),
        new("Field", ReportColumnKind.Text),
        new("Value", ReportColumnKind.Text),
        new("Amount", ReportColumnKind.Money),
    ];

    public override ReportResult Build(ReportContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        var (start, end, period) = UifReportData.ResolveWindow(ctx, Id);
        var window = UifReportData.ForWindow(ctx.Store, start, end, ctx.EmployeeIds, includeTerminated: false);
        var company = UifReportData.UifCompanyHeader.Read(ctx.Store);

        var pages = new List<ReportPage>();
        var rows = new List<IReadOnlyList<object?>>();
        foreach (var figure in window.Figures)
        {
            // The same row list serves as the page content and is appended to the combined Rows,
            // so both views hold the same data in the same order.
            var page = FormRows(figure, company, window.Ceiling);
            pages.Add(new ReportPage(Caption(figure), page));
            rows.AddRange(page);
        }
        return new ReportResult
        {
            Title = Title,
            CompanyName = company.Name,
            Period = period,
            GeneratedOn = ctx.GeneratedOn,
            Landscape = true,
            Columns = LayoutColumns,
            Rows = rows,
            Pages = pages,
        };
    }

    private static List<IReadOnlyList<object?>> FormRows(
        UifReportData.Figure figure, UifReportData.UifCompanyHeader company, decimal? ceiling)
    {
        var rows = new List<IReadOnlyList<object?>>();
        // A local helper that closes over rows; each call appends one four-cell row, so the order
        // of calls is the print order.
        void Row(string block, string field, object? value, object? amount)
            => rows.Add([block, field, value, amount]);

        Row("EMPLOYER", "Employer name", company.Name, null);
        Row("EMPLOYER", "UIF reference number", Show(company.UifRegistrationNo), null);
        Row("EMPLOYER", "Company registration number", Show(company.RegistrationNumber), null);
        Row("EMPLOYER", "PAYE reference number", Show(company.TaxReferenceNumber), null);
        Row("EMPLOYER", "Physical address", Address(company.PhysicalAddress, company.PhysicalPostalCode), null);
        Row("EMPLOYER", "Postal address", Address(company.PostalAddress, company.PostalAddressCode), null);
        Row("EMPLOYER", "Telephone", Show(company.TelephoneNumber), null);
        Row("EMPLOYER", "Fax", Show(company.FaxNumber), null);
        Row("EMPLOYER", "E-mail address", Show(company.Email), null);
        Row("EMPLOYER", "Authorised person", Show(company.ContactPerson), null);
        Row("EMPLOYER", "Pay period", figure.PayCycleType, null);

        Row("EMPLOYEE", "Employee name", Join(figure.FirstName, figure.LastName), null);
        Row("EMPLOYEE", IdentityLabel(figure), IdentityValue(figure), null);
        Row("EMPLOYEE", "Employee number", Show(figure.Number), null);
        Row("EMPLOYEE", "Date joined", Date(figure.DateJoined), null);
        Row("EMPLOYEE", "Date terminated", Date(figure.DateTerminated), null);
        Row("EMPLOYEE", "Status", Status(figure.Status), null);
        Row("EMPLOYEE", "Contributed", Contributor(figure.ReasonForNonContribution), null);
        Row("EMPLOYEE", "Reason for non-contribution", Show(figure.ReasonForNonContribution), null);

        Row("REMUNERATION", "Remuneration for the period", null, figure.IncomeCapped);
        Row("REMUNERATION", "UIF employee", null, figure.UifEmployee);
        Row("REMUNERATION", "UIF employer", null, figure.UifEmployer);
        Row("REMUNERATION", "UIF total", null, figure.UifTotal);
        // The ceiling row appears only when the window carries a ceiling value.
        if (ceiling.HasValue)
        {
            Row("REMUNERATION", "Monthly remuneration ceiling", null, ceiling.Value);
        }

        // One row per classification in HourClassifications order, written whatever the employee's
        // hours for it.
        foreach (var (code, name) in UifReportData.HourClassifications)
        {
            Row("HOURS WORKED", name, null, figure.HoursOf(code));
        }

        Row("HOURS WORKED", TotalHoursField, null, figure.HoursTotal);
        return rows;
    }

    /// <summary>
    /// With no employee number, the parentheses in the caption stay empty.
    /// </summary>
    private static string Caption(UifReportData.Figure figure)
        => "UI-19  " + Join(figure.FirstName, figure.LastName) + "  (" + Show(figure.Number) + ")";

    /// <summary>
    /// Label and value both depend on IsIdentity, so the label always matches the number shown.
    /// </summary>
    private static string IdentityLabel(UifReportData.Figure figure)
        => IsIdentity(figure.IdentityNumber) ? "ID number" : "Passport number";

    /// <summary>
    /// The RSA ID number when present, otherwise the passport number.
    /// </summary>
    private static string IdentityValue(UifReportData.Figure figure)
        => IsIdentity(figure.IdentityNumber) ? figure.IdentityNumber!.Trim() : Show(figure.PassportNumber);

    /// <summary>
    /// An ID counts only if, once trimmed, it is not blank, not "-" and longer than five
    /// characters; "12345" falls back to the passport number.
    /// </summary>
    private static bool IsIdentity(string? identity)
        => !string.IsNullOrWhiteSpace(identity) && identity.Trim() != "-" && identity.Trim().Length > 5;

    /// <summary>
    /// The employee status as printed: blank, ACTIVE and LABOUR BROKER print as nothing,
    /// anything else verbatim.
    /// </summary>
    private static string Status(string? status)
    {
        var shown = Show(status);
        // Show trims first and the comparison ignores case, so " active " prints blank.
        return shown.Length == 0 || string.Equals(shown, "ACTIVE", StringComparison.OrdinalIgnoreCase)
            || string.Equals(shown, "LABOUR BROKER", StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : shown;
    }

    /// <summary>
    /// Y when the reason for non-contribution is missing, blank or a single character,
    /// otherwise N.
    /// </summary>
    private static string Contributor(string? reason)
        => (reason ?? string.Empty).TrimEnd().Length > 1 ? "N" : "Y";

    private static string Date(string? stored)
    {
        var shown = Show(stored);
        // An empty value, or one starting with 9999, prints blank.
        if (shown.Length == 0 || shown.StartsWith("9999", StringComparison.Ordinal))
        {
            return string.Empty;
        }
        // Values that parse are rewritten as yyyy-MM-dd using the invariant culture; anything else
        // is printed as stored.
        return DateOnly.TryParse(shown, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : shown;
    }

    /// <summary>The address on one line, with the postal code after it on the same line.</summary>
    private static string Address(string? lines, string? code)
    {
        // Line breaks become separators, with CR turned into a space and LF into a comma, so
        // "A\r\nB" becomes "A ,B".
        var address = Show(lines).Replace('\r', ' ').Replace('\n', ',');
        var postal = Show(code);
        // Example: postal code 2000 gives "A ,B ,  2000", and a blank code leaves the address as
        // it is.
        return postal.Length == 0 ? address : address + " ,  " + postal;
    }

    /// <summary>
    /// Blank parts are skipped, so a missing first name gives just the last name with no leading
    /// space.
    /// </summary>
    private static string Join(string? first, string? last)
        => string.Join(' ', new[] { Show(first), Show(last) }.Where(t => t.Length != 0));

    /// <summary>
    /// A blank, whitespace or lone "-" value prints as empty, and other values are trimmed. Every
    /// text field on the form goes through this.
    /// </summary>
    private static string Show(string? value)
        => string.IsNullOrWhiteSpace(value) || value.Trim() == "-" ? string.Empty : value.Trim();
}
