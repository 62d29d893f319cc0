namespace TeldeFen.Engine;

/// <summary>
/// Input record for one employee's PAYE on one pay date. The *Ytd amounts are tax-year-to-date
/// figures that sit beside the current-period amounts for the same item.
/// </summary>
public sealed record PayeInput
{
    public required DateOnly PayDate { get; init; }

    public required TaxYear TaxYear { get; init; }

    public required PayCycle Cycle { get; init; }

    public required DateOnly DateOfBirth { get; init; }

    public required DateOnly DateJoined { get; init; }

    /// <summary>
    /// Null while the employee is still employed.
    /// </summary>
    public DateOnly? DateTerminated { get; init; }

    /// <summary>
    /// Taxable income after retirement contributions have been deducted. See
    /// RemunerationBeforeRetirementThisPeriod.
    /// </summary>
    public required decimal TaxableIncomeThisPeriod { get; init; }

    public required decimal TaxableIncomeYtd { get; init; }

    public required decimal PayePaidYtd { get; init; }

    /// <summary>
    /// Bonus amounts default to zero, so a run with no bonus can leave all three unset.
    /// </summary>
    public decimal BonusThisPeriod { get; init; } = 0m;

    public decimal BonusYtd { get; init; } = 0m;

    public decimal BonusTaxPaidYtd { get; init; } = 0m;

    /// <summary>
    /// Count of pay dates in the tax year so far. It is required even when PayDates is given.
    /// </summary>
    public required int PayDatesToDate { get; init; }

    /// <summary>
    /// The tax year's pay dates. When null, CompanyPayDatesCount is used in their place.
    /// </summary>
    public IReadOnlyList<DateOnly>? PayDates { get; init; }

    /// <summary>
    /// How many pay dates the company schedule has had in the tax year, used when
    /// <see cref="PayDates"/> is null.
    /// </summary>
    public int? CompanyPayDatesCount { get; init; }

    /// <summary>
    /// Issued tax rate override.
    /// </summary>
    public decimal? TaxDirectivePercentage { get; init; }

    /// <summary>
    /// When true, <see cref="TaxDirectivePercentage"/> supersedes the bracket determined by
    /// income: the directive's rate is used regardless.
    /// </summary>
    public bool VoluntaryTaxOverDeduction { get; init; }

    /// <summary>The member's medical tax credit entitlement.</summary>
    public decimal MedicalTaxCreditAvailable { get; init; } = 0m;

    /// <summary>Medical tax credit carried forward from the member's prior employment.</summary>
    public decimal MedicalTaxCreditCarriedForward { get; init; } = 0m;

    /// <summary>
    /// Defaults to Corrections.None, so callers that have no corrections can leave this unset.
    /// </summary>
    public Corrections Corrections { get; init; } = Corrections.None;

    /// <summary>
    /// No initializer, so an unset value takes the enum's default member.
    /// </summary>
    public RoundingMode RoundingMode { get; init; }

    /// <summary>
    /// The stored tax liability's current-pay-date element, used as the rounding anchor
    /// for correction retro-adjustments.
    /// </summary>
    public decimal? StoredPeriodPortion { get; init; }

    /// <summary>
    /// The stored tax liability's prior-pay-date element.
    /// </summary>
    public decimal? StoredYtdTaxLiability { get; init; }

    /// <summary>
    /// Retirement contributions deducted ahead of PAYE in the current period.
    /// </summary>
    public decimal RetirementContributionsThisPeriod { get; init; }

    /// <summary>
    /// Retirement contributions, current tax year to date — see
    /// <see cref="RetirementContributionsThisPeriod"/>.
    /// </summary>
    public decimal RetirementContributionsYtd { get; init; }

    /// <summary>
    /// Gross remuneration BEFORE retirement contribution deductions, current period.
    /// Distinct from <see cref="TaxableIncomeThisPeriod"/>, which is the AFTER value.
    /// </summary>
    public decimal RemunerationBeforeRetirementThisPeriod { get; init; }

    /// <summary>
    /// Gross remuneration before retirement contributions, current tax year to date — see
    /// <see cref="RemunerationBeforeRetirementThisPeriod"/>.
    /// </summary>
    public decimal RemunerationBeforeRetirementYtd { get; init; }

    /// <summary>
    /// Lump sum earnings in the current pay period.
    /// </summary>
    public decimal LumpSumThisPeriod { get; init; } = 0m;

    /// <summary>
    /// Lump sum earnings, current tax year to date. See LumpSumThisPeriod.
    /// </summary>
    public decimal LumpSumYtd { get; init; } = 0m;

    /// <summary>
    /// The member's current lump sum directive.
    /// </summary>
    public LumpSumDirective LumpSumDirective { get; init; }
}
