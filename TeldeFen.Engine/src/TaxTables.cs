/*
 * Holds one tax year's brackets, rebates, thresholds and limits, and finds the bracket that covers
 * an annual income.
 */
namespace TeldeFen.Engine;

public sealed record TaxTables(
    TaxYear Year,
    IReadOnlyList<TaxBracket> Brackets,
    decimal PrimaryRebate,
    decimal AdditionalRebate,
    decimal TertiaryRebate,
    decimal ThresholdUnder65,
    decimal ThresholdOver65,
    decimal ThresholdOver75,
    decimal MedicalPrimaryBeneficiary,
    decimal MedicalAdditionalBeneficiary,
    decimal UifMonthlyCeiling,
    decimal RetirementPercent = 27.5m,
    decimal? RetirementAnnualCap = null,
    IReadOnlyList<EtiBand>? EtiBands = null)
{
    public TaxBracket FindBracket(decimal annualEquivalent) => FindBracket(annualEquivalent, false);

    public TaxBracket FindBracket(decimal annualEquivalent, bool bySarsFloor)
    {
        for (int i = 0; i < Brackets.Count; i++)
        {
            var bracket = Brackets[i];
            // With bySarsFloor, every bracket after the first starts just above the previous
            // IncomeTo; e.g. previous IncomeTo 1000, next IncomeFrom 1001, 1000.50 matches only
            // with the flag.
            bool above = bySarsFloor && i > 0
                ? annualEquivalent > Brackets[i - 1].IncomeTo
                : annualEquivalent >= bracket.IncomeFrom;
            if (above && annualEquivalent <= bracket.IncomeTo)
            {
                return bracket;
            }
        }
        // No match yields null, so callers must check.
        return null!;
    }
}
