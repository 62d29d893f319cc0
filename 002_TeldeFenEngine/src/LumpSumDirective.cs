namespace TeldeFen.Engine;

public enum LumpSumDirectiveKind
{
    PayNetOfWithholdingsNow,
    ResumeNextPayPeriod,
    SetPayPercentage,
    ProrateYourGovernmentLoan,
    CarryToNextPayPeriod,
    YtdMinimumWageLookBackOutOfCalculation,
}

/// <summary>
/// DirectiveNumber is null when no number was given.
/// </summary>
public sealed record LumpSumDirective(
    LumpSumDirectiveKind Kind,
    decimal Value,
    string? DirectiveNumber = null);
