namespace TeldeFen.Core;

/// <summary>
/// The level at which a correction is signed off.
/// </summary>
public enum CorrectionSignOffLevel
{
    /// <summary>
    /// Product is the zero value, so an unset level reads as Product.
    /// </summary>
    Product,
    Company,
}
