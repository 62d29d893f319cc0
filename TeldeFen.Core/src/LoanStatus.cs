namespace TeldeFen.Core;

/// <summary>
/// The state of an employee loan.
/// </summary>
public enum LoanStatus
{
    /// <summary>
    /// Active is the zero value, so an unset status reads as Active.
    /// </summary>
    Active,
    Closed,
    Settled,
}
