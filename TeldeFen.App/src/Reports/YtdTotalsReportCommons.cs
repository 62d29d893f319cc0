namespace TeldeFen.App.Reports;

/// <summary>
/// The section default descriptions shared by
/// <see cref="YtdTotalsDetailReport"/> and
/// <see cref="YtdTotalsSummaryReport"/>: used when a detail row has no
/// <c>description</c> of its own.
/// </summary>
internal static class YtdTotalsReportCommons
{
    /// <summary>
    /// Any section other than EARNINGS or DEDUCTIONS falls through to "Tax".
    /// </summary>
    internal static string DefaultDescription(string section) => section switch
    {
        YtdTotalsQuery.Earnings => "Earnings",
        YtdTotalsQuery.Deductions => "Deductions",
        _ => "Tax", // "TAX" or any other section
    };
}
