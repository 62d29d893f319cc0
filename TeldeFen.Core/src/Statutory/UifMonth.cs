namespace TeldeFen.Core.Statutory;

/// <summary>The months a UI-19 can be generated for, with the export's gating.</summary>
public sealed record UifMonth(
    int Year,
    int Month,
    DateOnly? LastPayDate,
    bool CanExport,
    string? BlockedReason);
