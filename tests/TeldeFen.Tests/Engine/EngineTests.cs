/*
 * Calls the payroll engine's calculators directly with the 2026 tax tables and a hand-built
 * PayeInput, so no company file is involved. March builds the input for the first pay date of tax
 * year 2026, and the tests vary it with with-expressions. The checks cover PAYE by bracket and
 * rebate, lump-sum directives, a bracket gap, UIF caps, medical credits, the formula evaluator and
 * period portions.
 */
using TeldeFen.Engine;
using Xunit;

namespace TeldeFen.Tests.Engine;

public sealed class EngineTests
{
    // The published SARS tables of the 2026 tax year.
    internal static readonly TaxTables Tables2026 = TeldeFen.Tests.Core.CompanyFiles.Rules2026.ToTaxTables();

    /// <summary>
    /// A pay date of 25 March 2025 lies in tax year 2026; as the first pay date of that year, its
    /// year-to-date income equals this period's and no PAYE has been paid yet.
    /// </summary>
    private static PayeInput March(decimal salary) => new()
    {
        PayDate = new DateOnly(2025, 3, 25),
        TaxYear = new TaxYear(2026),
        Cycle = PayCycle.Monthly,
        DateOfBirth = new DateOnly(1985, 6, 1),
        DateJoined = new DateOnly(2020, 1, 1),
        TaxableIncomeThisPeriod = salary,
        TaxableIncomeYtd = salary,
        PayePaidYtd = 0m,
        PayDatesToDate = 1,
        PayDates = [new DateOnly(2025, 3, 25)],
    };

    [Fact]
    public void PayeForOnePeriodFollowsTheBracketLessRebateOverTwelve()
    {
        var result = PayeCalculator.Calculate(March(30_000m), Tables2026);

        // 360 000 a year: 42 678 + 26 % of (360 000 - 237 101) - 17 235, a twelfth of it.
        Assert.Equal(360_000m, result.AnnualEquivalent);
        // The expected figure is 4 783.06, the same value PayRunTests reaches through a full pay
        // run.
        Assert.Equal(Math.Round((42_678m + 0.26m * (360_000m - 237_101m) - 17_235m) / 12m, 2), result.Paye);
    }

    [Fact]
    public void PayeIsNilBelowTheThresholdAndDailyIsRefused()
    {
        // 7 000 x 12 = 84 000, and 18 % of that is 15 120, below the 17 235 rebate, so nothing is
        // due.
        Assert.Equal(0m, PayeCalculator.Calculate(March(7_000m), Tables2026).Paye);
        // A daily cycle is refused with NotSupportedException instead of being computed.
        Assert.Throws<NotSupportedException>(() =>
            PayeCalculator.Calculate(March(7_000m) with { Cycle = PayCycle.Daily }, Tables2026));
    }

    [Fact]
    public void LumpSumDirectiveTaxesAnAmountAsGivenAndAPercentageOfTheLumpSum()
    {
        // Without a LumpSumDirective this input throws, as checked after the two directive cases.
        var withLumpSum = March(130_000m) with
        {
            LumpSumThisPeriod = 100_000m,
            LumpSumYtd = 100_000m,
            Corrections = new Corrections { E06 = true },
        };

        var percentage = PayeCalculator.Calculate(
            withLumpSum with { LumpSumDirective = new LumpSumDirective(LumpSumDirectiveKind.Percentage, 18m) }, Tables2026);
        var amount = PayeCalculator.Calculate(
            withLumpSum with { LumpSumDirective = new LumpSumDirective(LumpSumDirectiveKind.Amount, 4_500m) }, Tables2026);

        // 18 % of the 100 000 lump sum is 18 000, while the amount directive is taken as the tax
        // itself.
        Assert.Equal(18_000m, percentage.LumpSumTax);
        Assert.Equal(4_500m, amount.LumpSumTax);
        var missing = Assert.Throws<LumpSumDirectiveRequiredException>(() => PayeCalculator.Calculate(withLumpSum, Tables2026));
        Assert.Equal(100_000m, missing.LumpSum);
    }

    [Fact]
    public void IncomeInNoBracketRaisesBracketGap()
    {
        // The only bracket stops at 100 000, which leaves no bracket for the 360 000 annual
        // equivalent.
        var gapped = Tables2026 with { Brackets = [new TaxBracket(0m, 100_000m, 0m, 18m)] };

        var gap = Assert.Throws<BracketGapException>(() => PayeCalculator.Calculate(March(30_000m), gapped));
        Assert.Equal(360_000m, gap.AnnualEquivalent);
    }

    [Fact]
    public void UifIsOnePercentCappedAtTheScaledCeiling()
    {
        // The ceiling passed is the monthly contribution cap: 1 % of R17 712.
        Assert.Equal(100m, UifCalculator.Compute(10_000m, 177.12m, PayCycle.Monthly, contributes: true).Employee);
        // 1 % of 30 000 would be 300, so the cap applies.
        Assert.Equal(177.12m, UifCalculator.Compute(30_000m, 177.12m, PayCycle.Monthly, contributes: true).Employee);
        // On a weekly cycle the same monthly cap is scaled down to 40.91.
        Assert.Equal(40.91m, UifCalculator.Compute(30_000m, 177.12m, PayCycle.Weekly, contributes: true).Employee);
        // An employee who does not contribute pays nothing here.
        Assert.Equal(0m, UifCalculator.Compute(10_000m, 177.12m, PayCycle.Monthly, contributes: false).Employee);
    }

    [Fact]
    public void MedicalCreditCountsTwoMainRatesThenDependants()
    {
        Assert.Equal(364m, MedicalTaxCredit.Monthly(1, Tables2026));
        // Four beneficiaries: two at 364 and two at 246, which is 1 220 in all.
        Assert.Equal(364m * 2 + 246m * 2, MedicalTaxCredit.Monthly(4, Tables2026));
        // Weekly with 4 pay dates: 728 / 4 = 182 per period.
        Assert.Equal(Math.Round(364m * 2 / 4m, 2), MedicalTaxCredit.Period(2, Tables2026, PayCycle.Weekly, 4));
    }

    private sealed class Operands(Dictionary<string, decimal> values) : IFormulaContext
    {
        public bool RoundDown => false;

        /// <summary>
        /// A quantity lookup appends #q to the type name, so Hours#q answers the quantity of Hours.
        /// </summary>
        public bool TryResolve(string type, bool quantity, out decimal value) =>
            values.TryGetValue(quantity ? type + "#q" : type, out value);
    }

    [Fact]
    public void FormulaEvaluatesOperandsAndReportsAnUnknownOne()
    {
        var context = new Operands(new() { ["Salary"] = 10_000m, ["Hours#q"] = 8m });

        // [HoursQ] resolves to the Hours quantity of 8, so 10 000 + 8 x 50 = 10 400.
        Assert.Equal(10_400m, FormulaEvaluator.Parse("[Salary] + [HoursQ] * 50").Evaluate(context));
        var error = Assert.Throws<FormulaException>(() => FormulaEvaluator.Parse("[Bonus] * 2").Evaluate(context));
        Assert.Contains("[Bonus]", error.Message);
        // An unclosed bracket fails at Parse, before any evaluation.
        Assert.Throws<FormulaException>(() => FormulaEvaluator.Parse("2 * (3"));
    }

    [Fact]
    public void PeriodPortionCountsPayDatesAndFlagsNoIncome()
    {
        var third = March(30_000m) with
        {
            PayDate = new DateOnly(2025, 5, 25),
            PayDatesToDate = 3,
            PayDates = [new DateOnly(2025, 3, 25), new DateOnly(2025, 4, 25), new DateOnly(2025, 5, 25)],
        };

        Assert.Equal(3m, PeriodPortionCalculator.Calculate(third));
        // With no taxable income at all, the result is the sentinel instead of a count.
        Assert.Equal(PeriodPortionCalculator.NoTaxableIncomeSentinel,
            PeriodPortionCalculator.Calculate(third with { TaxableIncomeThisPeriod = 0m, TaxableIncomeYtd = 0m }));

        // Bi-weekly, left on 1 April, ten days before the 11 April pay date: two whole periods and
        // the 4 days worked of the last 14.
        var fortnightly = third with
        {
            Cycle = PayCycle.BiWeekly,
            PayDate = new DateOnly(2025, 4, 11),
            DateTerminated = new DateOnly(2025, 4, 1),
            PayDates = [new DateOnly(2025, 3, 14), new DateOnly(2025, 3, 28), new DateOnly(2025, 4, 11)],
        };
        Assert.Equal(2m + 4m / 14m, PeriodPortionCalculator.Calculate(fortnightly));
    }
}
