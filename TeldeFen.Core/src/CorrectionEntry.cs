using System.Collections.Generic;

namespace TeldeFen.Core;

/// <summary>One correctable discrepancy: its id, what it means, the area it affects, whether a
/// company can switch it, its tax-authority reference, where it is recorded, and the cases that
/// show its result with the correction off and on.</summary>
public sealed record CorrectionEntry(
    string                          Id,
    string                          Meaning,
    CorrectionArea                  Area,
    bool                            Switchable,
    string                          SarsReference,
    string                          RecordPath,
    IReadOnlyList<CorrectionCase>   Cases);

/// <summary>
/// ExpectedOff and ExpectedOn are the values Evaluate should return with the correction off and on,
/// so one case checks both answers.
/// </summary>
public sealed record CorrectionCase(
    string                          Name,
    string                          Arithmetic,
    decimal                         ExpectedOff,
    decimal                         ExpectedOn,
    System.Func<CompanyCorrections, decimal> Evaluate);
