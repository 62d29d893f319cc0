namespace TeldeFen.Core;

/// <summary>
/// The kinds of correction, by their stored names.
/// </summary>
public static class CorrectionKind
{
    /// <summary>
    /// These strings are stored. Renaming one stops it matching rows already saved.
    /// </summary>
    public const string Paye = "Paye";
    public const string BonusTax = "BonusTax";
    public const string AnnualEquivalent = "AnnualEquivalent";
    public const string Sdl = "Sdl";
    public const string CertificateLine = "CertificateLine";
}
