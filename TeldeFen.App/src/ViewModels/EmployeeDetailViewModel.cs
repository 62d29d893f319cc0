using System.Collections.Generic;
using TeldeFen.Store;

namespace TeldeFen.App.ViewModels;

// Presentation-ready summary of a claimed payslip row's YEAR-TO-DATE totals.
// Pure data: keeps any formatting concern out of the UI layer. Remuneration is
// derived here (never persisted in YEARLY-TOTALS) per UIValueObjects.md ("Computed,
// never stored; derived rather than stored").

public sealed record PayslipYearTotals(
    decimal TaxableIncome,
    decimal TaxPaid,
    decimal LumpSumIncome,
    decimal LumpSumTaxPaid,
    decimal UifPaid)
{
    /// <summary>
    /// Worked example: taxable income 120000.00 and lump sum 15000.00 give 135000.00. Tax paid and
    /// UIF paid never enter the sum. Recomputed on each read from the two stored totals.
    /// </summary>
    public decimal Remuneration => TaxableIncome + LumpSumIncome;
}

// One label/value pair shown on the detail card. Pre-formatted to display text by
// the view model so the view just renders it.

public sealed record EmployeeDetailField(string Label, string Value);

// A titled group of fields: one of the four copybook record types (PayRecord 1.2,
// TaxStatus 1.1, LedgerRecord 1.3, EndOfRun 1.4) per the Employee Detail and Tax
// Status surface's field-coverage requirement.

public sealed record EmployeeDetailGroup(string Title, IReadOnlyList<EmployeeDetailField> Fields);

// The whole Employee Detail / Tax Status drill-down for ONE employee in the selected
// run.

public sealed record EmployeeDetailViewModel(
    string EmployeeNumber,
    string FullName,
    bool Terminated,
    string TerminationDateText,
    IReadOnlyList<EmployeeDetailGroup> Groups)
{
    // The legacy file deletes a (terminated) employee, so that employee's most recent
    // claimed run carries the preserved snapshot with an archived status (Employees.md
    // Assumptions). Rendered on the detail card the same way TerminationBanner is -
    // computed here, not duplicated as a copy in the view.
    public const string ArchivedStatusLine = "Archived (deleted in the legacy file; pay history kept)";

    /// <summary>
    /// Init-only and outside the positional parameters, so it defaults to false unless set with an
    /// object initializer. Value equality still compares it.
    /// </summary>
    public bool Archived { get; init; }

    // Derived, never stored (UIValueObjects.md: computed rather than stored).
    public string TerminationBanner =>
        Terminated ? "Terminated " + TerminationDateText : string.Empty;

    /// <summary>
    /// Empty string rather than null when not archived, matching TerminationBanner, so the view can
    /// test emptiness the same way for both banners.
    /// </summary>
    public string ArchivedBanner => Archived ? ArchivedStatusLine : string.Empty;
}
