/*
 * Immutable row of correction data whose computed properties turn its flags, area and sign-off
 * fields into display text.
 */
using System.Globalization;
using TeldeFen.Core;

namespace TeldeFen.App.ViewModels;

public sealed record CorrectionsRow(
    string DefectId,
    string Description,
    bool EngineSwitchable,
    bool Corrected,
    int? CorrectedFromYear,
    string? SignOffBy,
    string? SignOffNote,
    string? SignedUtc,
    bool Locked,
    CorrectionArea Area,
    bool Switchable,
    string? NotSwitchableReason,
    string? SarsReference,
    long? SignOffId,
    string? SignOffHash)
{
    public string State => Corrected ? "corrected" : "legacy";

    /// <summary>
    /// If the year is null, the text ends as "corrected from " with nothing after it; invariant
    /// culture keeps a year such as 2021 free of group separators.
    /// </summary>
    public string StateText =>
        Corrected
            ? "corrected from " + CorrectedFromYear?.ToString(CultureInfo.InvariantCulture)
            : "legacy";

    public string SwitchableText => Switchable ? "yes" : "no";

    /// <summary>
    /// The reason is shown only when the row is not switchable and the reason is not blank; for
    /// example, a reason "x" gives "no — x".
    /// </summary>
    public string SwitchText => Switchable || string.IsNullOrWhiteSpace(NotSwitchableReason)
        ? SwitchableText
        : "no — " + NotSwitchableReason;

    public bool HasEngineFlag => EngineSwitchable;

    /// <summary>
    /// Any area other than Engine or Statutory, including undefined enum values, shows as "record".
    /// </summary>
    public string AreaText => Area switch
    {
        CorrectionArea.Engine => "engine",
        CorrectionArea.Statutory => "statutory",
        _ => "record",
    };

    /// <summary>
    /// Without a signed time only the signer's name is shown.
    /// </summary>
    public string SignOffText =>
        SignOffBy is null
            ? "not signed"
            : SignedUtc is null ? SignOffBy : SignOffBy + " · " + SignedUtc;
}
