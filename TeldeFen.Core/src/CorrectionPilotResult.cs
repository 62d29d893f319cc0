namespace TeldeFen.Core;

/// <summary>
/// How far one kind of correction moved a snapshot.
/// </summary>
public sealed record CorrectionPilotStats(
    string Kind,
    int EmployeesAffected,
    int PeriodsAffected,
    decimal SumOfDeltas,
    decimal LargestSingleDelta)
{
    /// <summary>True when the correction changed at least one number the run sees.</summary>
    public bool Moved => EmployeesAffected > 0 || PeriodsAffected > 0;
}

/// <summary>
/// What one fixture measured. When <see cref="HasPayRuns"/> is false the fixture has no
/// run to measure, and its empty <see cref="ByCorrection"/> does not mean the correction
/// had no effect.
/// </summary>
public sealed record CorrectionPilotFixture(
    string Name,
    bool HasPayRuns,
    string? Error,
    IReadOnlyDictionary<string, IReadOnlyList<CorrectionPilotStats>> ByCorrection)
{
    /// <summary>The fixture could not be opened or imported; <see cref="Error"/> carries why.</summary>
    public static CorrectionPilotFixture Failed(string name, string error) =>
        new(name, false, error, new Dictionary<string, IReadOnlyList<CorrectionPilotStats>>(StringComparer.Ordinal));
}

/// <summary>
/// The measured correction effect for a tax year: the correction ids measured and the
/// outcome of each fixture.
/// </summary>
public sealed record CorrectionPilotResult
{
    /// <summary>
    /// The one tax year every fixture in this result was measured for.
    /// </summary>
    public required int TaxYear { get; init; }
    /// <summary>
    /// The ids measured for the tax year, kept apart from Fixtures because a failed fixture has no
    /// entries in ByCorrection.
    /// </summary>
    public required IReadOnlyList<string> CorrectionIds { get; init; }
    public required IReadOnlyList<CorrectionPilotFixture> Fixtures { get; init; }

    /// <summary>
    /// Rendering lives in CorrectionPilot, so this record only holds the measured data and the
    /// output format can change without touching it.
    /// </summary>
    public string ToMarkdown() => CorrectionPilot.RenderMarkdown(this);

    /// <summary>
    /// Same split as the markdown form; one row layout is defined in CorrectionPilot.RenderCsv.
    /// </summary>
    public string ToCsv() => CorrectionPilot.RenderCsv(this);
}
