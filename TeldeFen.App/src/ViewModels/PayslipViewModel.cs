using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TeldeFen.App.ViewModels;

/// <summary>
/// Pay slip projection for the Avalonia view.
/// Section headers sit inside <c>Lines</c> as rows with a <c>SectionHeader</c>.
/// </summary>
public sealed record PayslipViewModel(
    DateOnly PayDate,
    IReadOnlyList<PayslipLine> Lines,
    decimal NetPay)
{
    /// <summary>
    /// Invariant culture keeps the dot as decimal separator whatever the desktop locale; 1234.5
    /// shows as "1234.50", with no grouping.
    /// </summary>
    public string NetPayText => NetPay.ToString("0.00", CultureInfo.InvariantCulture);

    public IReadOnlyList<PayslipYtdLine> YtdLines { get; init; } = Array.Empty<PayslipYtdLine>();

    /// <summary>
    /// Unset totals stay at the struct default rather than null.
    /// </summary>
    public PayslipYearTotals YearTotals { get; init; } = default;

    public IReadOnlyList<PayslipDisplayLine> DisplayLines { get; init; } = Array.Empty<PayslipDisplayLine>();

    public string Message { get; init; } = string.Empty;

    /// <summary>Employee note; shown only when it is not a lone dash placeholder.</summary>
    public string EmployeeNote { get; init; } = string.Empty;

    public IReadOnlyList<CompanyContributionLine> CompanyContributions { get; init; } = Array.Empty<CompanyContributionLine>();

    public bool HasDisplayLines => DisplayLines.Count > 0;

    public bool HasCompanyContributions => CompanyContributions.Count > 0;

    /// <summary>
    /// Counts only non-zero amounts, so a list of all-zero YTD entries still hides the block.
    /// </summary>
    public bool HasYtdLines => YtdLines.Any(l => l.Amount != 0m);

    /// <summary>
    /// Whitespace-only text counts as empty, so a message of spaces is not shown.
    /// </summary>
    public bool HasMessage => Message.Trim().Length > 0;

    /// <summary>
    /// Both checks run on the trimmed text, so " - " is treated as the placeholder too.
    /// </summary>
    public bool HasEmployeeNote =>
        EmployeeNote.Trim().Length > 0 && !string.Equals(EmployeeNote.Trim(), "-", StringComparison.Ordinal);
}

/// <summary>Row in the pay slip company contribution block.</summary>
public sealed record CompanyContributionLine(string Description, decimal Total)
{
    public string TotalText => Total.ToString("0.00", CultureInfo.InvariantCulture);
}

/// <summary>User-facing pay slip display row.</summary>
public sealed record PayslipDisplayLine(int Position, string Text, string DateText);

/// <summary>A single YTD summary entry.</summary>
public sealed record PayslipYtdLine(string Label, decimal Amount)
{
    public string AmountText => Amount.ToString("0.00", CultureInfo.InvariantCulture);
}
