namespace TeldeFen.Engine;

/// <summary>
/// The kinds of PaySlip lump-sum directive.
/// </summary>
public enum LumpSumDirectiveKind
{
    /// <summary>vt_TaxLumpSumAmount — the lump sum is the literal directive amount.</summary>
    Amount,

    /// <summary>vt_TaxLumpSumPerc — the lump sum is the directive percentage of the header GROSS.</summary>
    Percentage,
}
