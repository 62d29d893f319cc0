namespace TeldeFen.Core;

/// <summary>
/// Why a tax run skipped an employee.
/// </summary>
public enum TaxRunSkipReason
{
    /// <summary>
    /// There is no "not skipped" member. An unset reason reads as BracketGap.
    /// </summary>
    BracketGap,
    MissingTaxYear,
    UncomputableEmployee,
    LumpSumWithoutDirective,
}
