using TeldeFen.Engine;

namespace TeldeFen.TaxRules;

/// <summary>
/// The retirement-fund deduction limits of Income Tax Act s11F: a percentage of remuneration, and from
/// the 2017 tax year an annual cap in rand.
/// </summary>
public static class RetirementLimits
{
    /// <summary>The deductible percentage of the greater of remuneration and taxable income.</summary>
    public const decimal Percent = 27.5m;

    /// <summary>The annual cap from the 2017 tax year (s11F(2)(a)).</summary>
    private const decimal AnnualCap = 350_000m;

    /// <summary>The annual cap in force for a tax year, or null before 2017, when there was none.</summary>
    public static decimal? For(TaxYear year) => year.EndingYear >= 2017 ? AnnualCap : null;
}
