namespace TeldeFen.Core;

/// <summary>
/// Where a year-to-date total starts.
/// </summary>
public enum YtdBound
{
    /// <summary>
    /// TaxYearStart is the zero value, so an unset bound reads as TaxYearStart.
    /// </summary>
    TaxYearStart,
    None,
}
