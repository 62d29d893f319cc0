namespace TeldeFen.Core;

/// <summary>
/// Why a correction could not be moved.
/// </summary>
public enum CorrectionMoveRefusal
{
    /// <summary>
    /// There is no "none" member. An unset refusal reads as TaxYearHasRun.
    /// </summary>
    TaxYearHasRun,
    NotOwner,
    NoSignOff,
    SignOffDoesNotCover,
    NotSwitchable,
    ImportedCompany,
}
