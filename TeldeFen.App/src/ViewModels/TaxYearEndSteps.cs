using System.Globalization;

namespace TeldeFen.App.ViewModels;

/// <summary>
/// Screen step: SARS &gt; Tax Year End
///
/// Each menu entry is just a label and a reference to either a report
/// (by ReportId) or a screen route.
/// </summary>
public sealed record TaxYearEndStepDefinition(
    /// <summary>1-based position in the menu.</summary>
    int Number,

    /// <summary>Label shown in the menu.</summary>
    string Title,

    /// <summary>Where to navigate; null = use ReportId only.</summary>
    string? ScreenPath,

    /// <summary>ReportId to fire when the row is a report.</summary>
    string? ReportId,

    /// <summary>True when only the teldefen can run the step.</summary>
    bool OwnerOnly)
{
    /// <summary>Display text for the button.</summary>
    public string Caption => string.Create(CultureInfo.InvariantCulture, $"{Number}.  {Title}");
}

/// <summary>Path-only registry for the SARS &gt; Tax Year End screen.</summary>
public static class TaxYearEndSteps
{
    /// <summary>
    /// Each ScreenPath in All begins with this text followed by " &gt; ", so changing it means
    /// changing those paths too.
    /// </summary>
    public const string MenuPath = "SARS > Tax Year End";

    /// <summary>
    /// Order here is the menu order and Number must match the position, since Caption shows Number.
    /// Each row sets exactly one of ScreenPath or ReportId; only the two IRP5 / IT3(a) steps are
    /// OwnerOnly.
    /// </summary>
    public static IReadOnlyList<TaxYearEndStepDefinition> All { get; } =
    [
        new TaxYearEndStepDefinition( 1, "Print YTD Totals Report - Detail",       null,               "rptYTDTaxCertificateTotals",      false),
        new TaxYearEndStepDefinition( 2, "Print YTD Totals Report - Summary",      null,               "rptYTDTaxCertificateTotals_SUMMARY", false),
        new TaxYearEndStepDefinition( 3, "Print YTD Company Totals",               null,               "rptCompanyTotals",                false),
        new TaxYearEndStepDefinition( 4, "Print EMP501",                           null,               "rptERD",                          false),
        new TaxYearEndStepDefinition( 5, "Print COID Return",                      null,               "rptOIDReturn",                    false),
        new TaxYearEndStepDefinition( 6, "Update Information Codes",               "SARS > Tax Year End > Update Information Codes", null, false),
        new TaxYearEndStepDefinition( 7, "Annual Medical Calculation Report",      null,               "rptAnnualMedicalTaxationReport", false),
        new TaxYearEndStepDefinition( 8, "Tax Certificate Analysis",               null,               "rptTaxCertificateAnalysis",       false),
        new TaxYearEndStepDefinition( 9, "Compile IRP5 / IT3(a) Data",             "SARS > Tax Year End > Compile IRP5 / IT3(a) Data",   null, true),
        new TaxYearEndStepDefinition(10, "Generate IRP 5 / IT3 (a) Electronic Media", "SARS > Tax Year End > Generate IRP5 / IT3(a) Electronic Media", null, true),
    ];
}

/// <summary>
/// Outcome of opening a tax-year-end step: either a screen to show or
/// a rendered PDF report.
/// </summary>
public sealed record TaxYearEndOpen(
    /// <summary>"Screen" or "PdfReport".</summary>
    string Kind,

    /// <summary>VM type to open (only on Screen).</summary>
    Type? ScreenType,

    /// <summary>Path of the rendered PDF (only on PdfReport).</summary>
    string? PdfPath,

    /// <summary>Optional free-text returned by the action (e.g. "rebuilt X rows").</summary>
    string? Message);

/// <summary>
/// One tax year the user can pick.
/// </summary>
public sealed record TaxYearEndYearOption(
    int EndingYear,
    DateOnly Start,
    DateOnly End)
{
    /// <summary>
    /// The text always prints 1 Mar of the year before EndingYear as the start, not the Start
    /// property, so a Start that differs from that date is not shown; End is printed as yyyy-MM-dd.
    /// Example: EndingYear 2025, End 2025-02-28 gives "2025 (1 Mar 2024 to 2025-02-28)".
    /// </summary>
    public override string ToString() =>
        string.Format(System.Globalization.CultureInfo.InvariantCulture,
                      "{0} (1 Mar {1} to {2:yyyy-MM-dd})",
                      EndingYear, EndingYear - 1, End);
}
