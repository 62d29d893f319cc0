/*
 * Works out one pay period's PAYE from year-to-date figures. With the E06 flag on, a lump sum is
 * first taken out of those figures. The taxable aggregate is annualised over the period portion
 * and periods per year, taxed on the bracket from the tables less the age rebates, scaled back to
 * a year-to-date liability, and reduced by PAYE already paid. A bonus is taxed separately, a
 * directive percentage can replace both results, and for tax years from 2013 a medical credit is
 * drawn first against the PAYE and then against the bonus tax. Each flag on Corrections switches
 * one step, and each step appends a line to the trace returned with the result.
 */
using System.Globalization;

namespace TeldeFen.Engine
{
    /// <summary>
    /// The legacy PAYE bracket/rebate calculator, ported from
    /// frmTaxRun.CalculateNormalPAYE_ (frmTaxRun.frm:270-1216). Each
    /// correction changes the result only when it is switched on.
    /// </summary>
    public static class PayeCalculator
    {
        /// <summary>
        /// A pay period's PAYE.
        /// <para>
        /// <paramref name="tables"/> are the bracket and rebate tables of the
        /// employee's tax year.
        /// </para>
        /// </summary>
        public static PayeResult Calculate(PayeInput input, TaxTables tables)
        {
            // Null arguments and the daily cycle are rejected before any figure is read.
            ArgumentNullException.ThrowIfNull(input);
            ArgumentNullException.ThrowIfNull(tables);
            if (input.Cycle == PayCycle.Daily)
            {
                throw new NotSupportedException(
                    "the legacy engine never implemented the daily pay cycle " +
                    "(frmTaxRun.frm:519, 821); daily-paid employees cannot be taxed (E-09)");
            }

            // The mode is passed to nearly every Snap and Round2 call below. The lump-sum amounts
            // stay zero unless E06 is on and a lump sum is present.
            var mode = input.RoundingMode;
            decimal lumpSumExcluded = 0m;
            decimal lumpSumTax = 0m;
            string lumpSumTrace =
                "lump sum: legacy, no directive logic - a 3901-3924 row is annualised with the salary " +
                "(E-06 off, frmTaxRun.frm:328-333)";
            // The block runs when either the period's or the year-to-date lump sum is non-zero. A
            // lump sum in this period with no directive throws, so no tax can be computed for it
            // without a directive.
            if (input.Corrections.E06 &&
                (input.LumpSumThisPeriod != 0m || input.LumpSumYtd != 0m))
            {
                // The lump sum is taken out of the annualised aggregate and
                // taxed under its directive.
                if (input.LumpSumThisPeriod != 0m && input.LumpSumDirective is null)
                {
                    throw new LumpSumDirectiveRequiredException(input.LumpSumThisPeriod);
                }
                lumpSumExcluded = input.LumpSumThisPeriod;
                // The `with` expression builds a new record, so the caller's PayeInput is
                // untouched while every later read of input sees the reduced amounts. For example,
                // taxable income of 15000 this period with a lump sum of 10000 becomes 5000. A
                // remuneration of zero stays zero instead of going negative.
                input = input with
                {
                    TaxableIncomeThisPeriod = input.TaxableIncomeThisPeriod - input.LumpSumThisPeriod,
                    TaxableIncomeYtd = input.TaxableIncomeYtd - input.LumpSumYtd,
                    RemunerationBeforeRetirementThisPeriod =
                        input.RemunerationBeforeRetirementThisPeriod == 0m
                            ? 0m
                            : input.RemunerationBeforeRetirementThisPeriod - input.LumpSumThisPeriod,
                    RemunerationBeforeRetirementYtd =
                        input.RemunerationBeforeRetirementYtd == 0m
                            ? 0m
                            : input.RemunerationBeforeRetirementYtd - input.LumpSumYtd,
                };
                // Tax is only worked out for a lump sum in this period. A year-to-date-only lump
                // sum is removed from the aggregate but leaves lumpSumTax at 0.
                if (input.LumpSumDirective is { } d && lumpSumExcluded != 0m)
                {
                    // With a percentage directive the value is a rate applied to the excluded
                    // amount: a value of 25 on 10000 gives 2500.00; an amount directive is the tax itself.
                    lumpSumTax = d.Kind == LumpSumDirectiveKind.Percentage
                        ? Money.Round2(d.Value / 100m * lumpSumExcluded)
                        : Money.Round2(d.Value);
                    lumpSumTrace =
                        $"lump sum {lumpSumExcluded} excluded from the annualised aggregate " +
                        $"(ytd {input.LumpSumYtd} excluded); directive {d.DirectiveNumber ?? "-"} " +
                        $"{d.Kind} {d.Value} -> lump-sum tax {lumpSumTax} as code 4115 " +
                        $"(E-06 corrected, guide p.16, p.23)";
                }
                else
                {
                    lumpSumTrace =
                        $"lump sum none this period; ytd {input.LumpSumYtd} excluded from the " +
                        $"annualised aggregate, already taxed under its directive (E-06 corrected)";
                }
            }

            // The reported aggregates arrive as stored and the engine rounds
            // them at point of use through the mode's shape.
            var taxableYtd = Money.Snap(input.TaxableIncomeYtd, mode);
            // PAYE already paid is passed through Snap once here and used in both the
            // above-threshold and below-threshold branches.
            var payePaidYtd = Money.Snap(input.PayePaidYtd, mode);
            // This line is written after the E06 reduction, so when a lump sum was excluded it
            // shows the reduced taxable figures, not the ones the caller passed.
            var trace = new List<string>
            {
                $"input: pay date {input.PayDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)} cycle {input.Cycle} " +
                $"taxable ytd {input.TaxableIncomeYtd} this period {input.TaxableIncomeThisPeriod} " +
                $"PAYE already paid {input.PayePaidYtd} bonus ytd {input.BonusYtd} " +
                $"pay dates to date {input.PayDatesToDate} (frmTaxRun.frm:280-478)",
            };
            trace.Add(lumpSumTrace);

            // With E14 the age is counted in whole years on the tax year's end; otherwise
            // LegacyAge works from the tax year start and the pay date. The age later picks the
            // rebates and the threshold, the strict or inclusive threshold test, and how the band
            // product is rounded.
            var age = input.Corrections.E14
                ? BirthdayAgeOnDate(input.DateOfBirth, input.TaxYear.End)
                : LegacyAge(input.DateOfBirth, input.TaxYear.Start, input.PayDate);
            trace.Add(
                input.Corrections.E14
                    ? $"age {age} whole years on the tax year end {input.TaxYear.End.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)} (E-14 corrected, guide p.29)"
                    : $"age {age} (frmTaxRun.frm:469-478, E-14)");

            // A stored period portion takes precedence over one computed from the input. It is a
            // divisor below, so a portion of zero makes the annualisation throw
            // DivideByZeroException.
            decimal periodPortion = input.StoredPeriodPortion is { } stored
                ? Money.Snap(stored, mode)
                : PeriodPortionCalculator.Calculate(input);
            trace.Add(
                input.StoredPeriodPortion is null
                    ? $"period portion {periodPortion} (frmTaxRun.frm:481-796)"
                    : $"period portion {periodPortion} from the stored run row, the master is stale (frmTaxRun.frm:1211, #301)");

            // A weekly employer's positive pay-date count replaces the
            // cycle's periods per year.
            int periodsPerYear = input.Cycle is PayCycle.Weekly
                                 && input.CompanyPayDatesCount is { } quoted
                                 && quoted > 0
                ? quoted
                : PayCycleInfo.PeriodsPerYear(input.Cycle);

            // The deduction is the gap between remuneration before retirement and taxable income,
            // floored at 0. Only the least of that gap, the percentage limit and the cap prorated
            // to the period portion is allowed, and the rest is added back. Example: before 120000
            // and taxable 100000 give a deduction of 20000. At 10 % the limit is 12000, and with a
            // cap of 350000 at portion 6 of 12 the prorated cap is 175000. So 12000 is allowed and
            // taxable becomes 108000.
            if (input.Corrections.E05 && tables.RetirementAnnualCap is { } cap)
            {
                var before = Money.Snap(input.RemunerationBeforeRetirementYtd, mode);
                decimal deduction = Math.Max(0m, before - taxableYtd);
                var limit = tables.RetirementPercent / 100m * (taxableYtd + deduction);
                var portionOfCap = cap * periodPortion / periodsPerYear;
                var allowed = Math.Min(deduction, Math.Min(limit, portionOfCap));
                taxableYtd += deduction - allowed;
                trace.Add(
                    $"E-05: deducted ytd {deduction} (contributions ytd {Money.Snap(input.RetirementContributionsYtd, mode)}), " +
                    $"allowed {allowed} ({tables.RetirementPercent} % limit {limit}, " +
                    $"cap {cap} x {periodPortion}/{periodsPerYear} = {portionOfCap}) -> taxable ytd {taxableYtd} " +
                    $"(guide 2027 p.5, p.10; frmTaxCodes.frm:166-175)");
            }
            else if (input.Corrections.E05)
            {
                trace.Add(
                    $"E-05: no retirement deduction cap for tax year {tables.Year} " +
                    $"(RetirementLimits: none before 2017), legacy aggregate stands");
            }

            // For example, 60000 year to date over a portion of 6 with 12 periods gives 120000.
            // Only the Legacy mode snaps the result; the other modes round it with Round2.
            decimal annual = mode == RoundingMode.Legacy
                ? Money.Snap(taxableYtd / periodPortion * periodsPerYear, mode)
                : Money.Round2(taxableYtd / periodPortion * periodsPerYear);
            trace.Add(
                $"annual equivalent {annual} = {taxableYtd} / {periodPortion} * {periodsPerYear} " +
                $"(frmTaxRun.frm:836)");
            // The rebates are snapped but the threshold is used as the tables give it.
            decimal rebates = Money.Snap(RebatesForAge(age, tables), mode);
            decimal threshold = ThresholdForAge(age, tables);
            TaxBracket? bracket = null;
            decimal annualTax = 0m, ytdLiability = 0m, paye = 0m;
            // From age 75 the annual equivalent must exceed the threshold; under 75, equalling it
            // is enough. With a threshold of 100000, an annual of exactly 100000 is taxed at 74
            // but not at 75.
            bool aboveThreshold = age >= 75 ? annual > threshold : annual >= threshold;
            // A stored non-zero liability means the run passed the threshold
            // gate.
            if (!aboveThreshold && annual < threshold &&
                input.StoredYtdTaxLiability is { } storedLiability && storedLiability != 0m)
            {
                // The override only fires when annual is strictly below the threshold. The bracket
                // tax is then still computed from that low annual, and a missing bracket throws
                // BracketGapException.
                aboveThreshold = true;
                trace.Add(
                    $"stored run liability {storedLiability} is not the zero the below-threshold branch writes " +
                    $"- the run passed the threshold gate (frmTaxRun.frm:845/970-996, 1211; #250)");
            }
            // The annual tax is the fixed part plus the band part. The liability removes the
            // rebates and scales back by portion over periods. Example: 20000 gross less 15000
            // rebates at 6 of 12 gives 2500; with 2000 already paid, the PAYE is 500.
            if (aboveThreshold)
            {
                (decimal fixedPart, decimal percent) = BracketTax(annual, tables, age, mode, input.Corrections);
                annualTax = Money.Snap(fixedPart + percent, mode);
                bracket = tables.FindBracket(annual, input.Corrections.E03);
                ytdLiability = Money.Round2(
                    Money.Snap(fixedPart + percent - rebates, mode) * periodPortion / periodsPerYear, mode);
                paye = Money.Round2(Money.Snap(ytdLiability, mode) - payePaidYtd, mode);
            }
            else if (annual < threshold)
            {
                // frmTaxRun.frm:970-996 - tax stands at 0 below the threshold.
                ytdLiability = 0m;
                // Below the threshold the PAYE is minus what was already paid, so earlier tax
                // comes back as a negative figure.
                paye = mode == RoundingMode.Legacy
                    ? Money.Snap(0m - payePaidYtd, mode)
                    : Money.Round2(0m - payePaidYtd);
                // The 18 % figure for under-65s does not change the liability or the PAYE, but it
                // is passed to the bonus calculation as the salary's annual tax. For example, an
                // annual of 80000 gives 14400.
                if (age < 65)
                {
                    annualTax = Money.Snap(annual * 0.18m, mode);
                }
            }
            else
            {
                // This branch is reached only from age 75 with annual exactly equal to the
                // threshold. Here the PAYE is zero and, unlike the branch above, nothing already
                // paid is returned.
                ytdLiability = 0m;
                paye = 0m;
            }
            trace.Add(bracket is null
                ? "bracket none (frmTaxRun.frm:845, 888, 925, 970-996)"
                : $"bracket {bracket.IncomeFrom} to {bracket.IncomeTo}, fixed {bracket.FixedAmount}, percent {bracket.FixedPercentage} (frmTaxRun.frm:844-860, 899, 939)");
            trace.Add($"annual before rebate {annualTax} (frmTaxRun.frm:857-860, 899, 939)");
            trace.Add($"rebates {rebates} applied {(aboveThreshold ? rebates : 0m)}, threshold {threshold} (frmTaxRun.frm:863, 903, 943; 298-304)");
            trace.Add($"ytd liability {ytdLiability} (frmTaxRun.frm:868, 908, 948)");
            trace.Add($"paye paid ytd {input.PayePaidYtd} -> paye {paye} (frmTaxRun.frm:872, 912, 952, 970-996)");

            // The bonus's own tax; a tax directive then replaces both the
            // period's PAYE and the bonus tax (E-11).
            var bonus = BonusTaxTrace(input, tables, age, annual, annualTax);
            decimal bonusTax = bonus.Tax;
            trace.AddRange(bonus.Trace);
            // A directive overrides the computed PAYE and bonus tax completely, negative refunds
            // included. With E11 the unsnapped rate applies to this period's remuneration before
            // retirement; otherwise the snapped rate applies to the snapped taxable income. For
            // example, 25 on 8000 gives 2000.
            if (input.TaxDirectivePercentage is { } directivePercent)
            {
                var pct = Money.Snap(directivePercent / 100m, mode);
                decimal capped;
                if (input.Corrections.E11)
                {
                    capped = Money.Round2(
                        directivePercent / 100m * input.RemunerationBeforeRetirementThisPeriod);
                }
                else
                {
                    capped = Money.Round2(Money.Snap(input.TaxableIncomeThisPeriod, mode) * pct, mode);
                }
                var bonusCapped = Money.Round2(Money.Snap(input.BonusThisPeriod, mode) * pct, mode);
                paye = capped;
                bonusTax = bonusCapped;
            }
            trace.Add($"tax directive {input.TaxDirectivePercentage?.ToString(CultureInfo.InvariantCulture) ?? "none"} -> paye {paye} bonus {bonusTax} (frmTaxRun.frm:1092-1099, E-11)");

            // The credit pool is this period's credit plus the amount carried forward. The Legacy
            // mode snaps each part and the sum; the other modes round only the sum.
            decimal medicalAvailable = mode == RoundingMode.Legacy
                ? Money.Snap(
                    Money.Snap(Money.Round2(input.MedicalTaxCreditAvailable), mode) +
                    Money.Snap(input.MedicalTaxCreditCarriedForward, mode), mode)
                : Money.Round2(input.MedicalTaxCreditAvailable + input.MedicalTaxCreditCarriedForward);
            decimal medicalUsed = 0m;
            decimal medicalAfter = medicalAvailable;
            // The credit used is capped at this combined PAYE and bonus tax.
            decimal bonusBeforeMedical = Money.Snap(paye + bonusTax, mode);
            decimal payeUsed = 0m;
            decimal bonusUsed = 0m;

            // The bonus tax before the directive-free credit step is kept for the result, because
            // bonusTax is reduced below.
            decimal bonusTaxBeforeMedicalCredit = bonusTax;
            // The comparison uses TaxYear's own operator. For earlier years no credit is used and
            // the amount available after equals the amount available.
            if (input.TaxYear >= new TaxYear(2013))
            {
                // A negative combined liability uses none of the credit and reports none left
                // after.
                if (bonusBeforeMedical < 0m)
                {
                    medicalAfter = 0m;
                }
                else
                {
                    // Example: 1500 available against PAYE of 1000 plus bonus tax of 800 uses 1500
                    // and leaves 0.
                    medicalUsed = Math.Min(medicalAvailable, bonusBeforeMedical);
                    medicalAfter = Money.Round2(medicalAvailable - medicalUsed, mode);
                }

                // The figures are only reduced when the PAYE is not negative. With a negative
                // PAYE, medicalUsed is still reported but neither figure changes.
                if (paye >= 0m)
                {
                    // The credit is applied against the PAYE first and the
                    // rest against the bonus tax.
                    decimal payeSnap = Money.Snap(paye, mode);
                    decimal bonusSnap = Money.Snap(bonusTax, mode);
                    decimal creditUsed = Money.Snap(medicalUsed, mode);
                    payeUsed = Math.Min(medicalUsed, paye);
                    // Tracing the example: PAYE 1000 is cleared, leaving 500 of credit. The bonus
                    // tax drops from 800 to 300, so bonusUsed is 500 and payeUsed is 1000.
                    if (payeSnap <= creditUsed)
                    {
                        creditUsed = Money.Snap(creditUsed - payeSnap, mode);
                        paye = 0m;
                    }
                    else
                    {
                        paye = Money.Snap(payeSnap - creditUsed, mode);
                        creditUsed = 0m;
                    }
                    decimal bonusBefore = bonusTax;
                    bonusTax = bonusSnap <= creditUsed ? 0m : Money.Snap(bonusSnap - creditUsed, mode);
                    bonusUsed = bonusBefore - bonusTax;
                }
            }

            // The PAYE goes through Money.Printed for the result. bonusTaxRaw keeps the bonus tax
            // from before the final Round2.
            paye = Money.Printed(paye, mode);
            decimal bonusTaxRaw = bonusTax;
            bonusTax = Money.Round2(bonusTax, mode);
            trace.Add(
                $"medical credit available {medicalAvailable} (incl carried forward), " +
                $"liability before credit {bonusBeforeMedical}, used {medicalUsed}, " +
                $"after {medicalAfter} (frmTaxRun.frm:1102, 1522-1600)");
            trace.Add($"medical credit applied against paye {payeUsed}, against lump sum {bonusUsed} -> paye {paye} bonus {bonusTax} (frmTaxRun.frm:1102-1129)");

            // AnnualEquivalent is rounded with Round2 without the mode, whatever mode the
            // calculation used.
            return new PayeResult
            {
                EmployeeAge = age,
                LumpSumTax = lumpSumTax,
                LumpSumExcluded = lumpSumExcluded,
                PeriodPortion = periodPortion,
                AnnualEquivalent = Money.Round2(annual),
                AnnualTaxBeforeRebate = annualTax,
                RebatesApplied = aboveThreshold ? rebates : 0m,
                YtdTaxLiability = ytdLiability,
                Paye = paye,
                BonusTax = bonusTax,
                BonusTaxRaw = bonusTaxRaw,
                BonusTaxBeforeMedicalCredit = bonusTaxBeforeMedicalCredit,
                MedicalTaxCreditUsed = medicalUsed,
                MedicalTaxCreditAvailableAfter = medicalAfter,
                Bracket = bracket,
                Trace = trace,
            };
        }

        /// <summary>
        /// The year-to-date bonus's own tax: the bonus is added to the annual
        /// equivalent and taxed on the brackets, less the salary's annual tax
        /// (or the age rebates, when the bonus lifts the employee over the
        /// threshold) and less the bonus tax already paid.
        /// </summary>
        public static decimal BonusTaxFor(
            PayeInput input, TaxTables tables, int age, decimal annualEquivalent, decimal annualBeforeRebate)
            => BonusTaxTrace(input, tables, age, annualEquivalent, annualBeforeRebate).Tax;

        /// <summary>
        /// Returns the bonus tax together with its trace lines. Calculate uses both, while
        /// BonusTaxFor keeps only the tax. The result is zero for no year-to-date bonus, a total
        /// below the threshold, or a total with no bracket.
        /// </summary>
        private static (decimal Tax, IReadOnlyList<string> Trace) BonusTaxTrace(
            PayeInput input, TaxTables tables, int age, decimal annualEquivalent, decimal annualBeforeRebate)
        {
            ArgumentNullException.ThrowIfNull(input);
            ArgumentNullException.ThrowIfNull(tables);
            var trace = new List<string>
            {
                $"bonus ytd {input.BonusYtd} this period {input.BonusThisPeriod}, bonus tax paid ytd {input.BonusTaxPaidYtd} (frmTaxRun.frm:1020-1030)",
            };
            // Only the year-to-date bonus is tested, so a bonus this period with a zero
            // year-to-date figure is not taxed.
            if (input.BonusYtd == 0m)
            {
                trace.Add("bonus none, no year-to-date lump sum to tax (frmTaxRun.frm:1027-1030)");
                return (0m, trace);
            }

            var mode = input.RoundingMode;
            decimal bonusTaxPaid = Money.Snap(input.BonusTaxPaidYtd, mode);
            // The whole year-to-date bonus is added to the annual equivalent without being
            // annualised. For example, 90000 plus 20000 gives 110000.
            decimal bonusAnnual = Money.Snap(annualEquivalent + Money.Snap(input.BonusYtd, mode), mode);
            decimal bonusThreshold = ThresholdForAge(age, tables);
            if (bonusAnnual < bonusThreshold)
            {
                trace.Add($"bonus lump sum annual equivalent {bonusAnnual} = {annualEquivalent} + {input.BonusYtd} below threshold {bonusThreshold}, not taxed (frmTaxRun.frm:1034-1041)");
                return (0m, trace);
            }

            trace.Add($"bonus lump sum annual equivalent {bonusAnnual} = {annualEquivalent} + {input.BonusYtd}, threshold {bonusThreshold} (frmTaxRun.frm:1034-1041)");

            // A missing bracket gives zero here instead of the BracketGapException that BracketTax
            // would throw.
            if (tables.FindBracket(bonusAnnual, input.Corrections.E03) is null)
            {
                trace.Add($"bonus bracket none for {bonusAnnual}, lump sum tax 0 (frmTaxRun.frm:1044-1078, E-03)");
                return (0m, trace);
            }

            // Age 0 is passed, so the band product is rounded to cents whatever the employee's
            // real age.
            decimal bonusBeforeRebate = AnnualTaxBeforeRebate(bonusAnnual, tables, 0, mode, input.Corrections);
            // Only a bonus that lifts the employee over the threshold deducts
            // the age rebates; otherwise the salary's annual tax is deducted.
            bool lumpLiftsEmployee = annualEquivalent < bonusThreshold && bonusAnnual > bonusThreshold;
            decimal deduction = lumpLiftsEmployee
                ? Money.Snap(RebatesForAge(age, tables), mode)
                : annualBeforeRebate;
            // Only in the lifted case is the difference snapped before the bonus tax already paid
            // is subtracted. Either result can be negative when more has been paid than is due.
            var tax = lumpLiftsEmployee
                ? Money.Round2(Money.Snap(bonusBeforeRebate - deduction, mode) - bonusTaxPaid, mode)
                : Money.Round2(bonusBeforeRebate - deduction - bonusTaxPaid, mode);
            trace.Add($"bonus deduction {deduction} ({(lumpLiftsEmployee ? "age rebates, lifted over the threshold" : "annual before rebate")}), lump sum annual liability {bonusBeforeRebate} less paid ytd {input.BonusTaxPaidYtd} -> bonus tax {tax} (frmTaxRun.frm:1060-1078)");
            return (tax, trace);
        }

        /// <summary>The legacy age: 75 from 900 months, 65 from 780 months
        /// (counted from the tax year's start plus twelve), otherwise the
        /// written age.</summary>
        public static int LegacyAge(DateOnly dateOfBirth, DateOnly taxYearStart, DateOnly payDate)
        {
            // Months run from the birth month to the tax year start, plus twelve, and days are
            // ignored. Example: born in June 1960 with a start in March 2025 gives 780 − 3 + 12 =
            // 789, so the age is 65. Below 780 months the pay year's written age is used instead.
            int months = (taxYearStart.Year - dateOfBirth.Year) * 12
                       + (taxYearStart.Month - dateOfBirth.Month) + 12;
            return months >= 900
                ? 75
                : months >= 780
                    ? 65
                    : LegacyWrittenAge(dateOfBirth, payDate);
        }

        /// <summary>The legacy calculator's own code-written age
        /// (frmTaxRun.frm:469-478): payment year less year of birth, less
        /// one.</summary>
        public static int LegacyWrittenAge(DateOnly dateOfBirth, DateOnly payDate)
            => payDate.Year - dateOfBirth.Year - 1;

        /// <summary>Whole years of age on a date.</summary>
        public static int BirthdayAgeOnDate(DateOnly dateOfBirth, DateOnly on)
        {
            // The age is one less when the birthday in that year has not been reached.
            // DateOnly.AddYears moves 29 February to 28 February in a non-leap year, so that day
            // counts as the birthday.
            int age = on.Year - dateOfBirth.Year;
            if (dateOfBirth.AddYears(age) > on) age--;
            return age;
        }

        /// <summary>The rebate deduction for an age band.</summary>
        public static decimal RebatesForAge(int age, TaxTables tables)
        {
            // The rebates add up: from 65 the additional rebate joins the primary, and from 75 the
            // tertiary rebate joins both.
            ArgumentNullException.ThrowIfNull(tables);
            var rebates = tables.PrimaryRebate;
            if (age >= 65)
            {
                rebates += tables.AdditionalRebate;
            }
            if (age >= 75)
            {
                rebates += tables.TertiaryRebate;
            }
            return rebates;
        }

        /// <summary>Exemption threshold for an age band.</summary>
        public static decimal ThresholdForAge(int age, TaxTables tables)
        {
            ArgumentNullException.ThrowIfNull(tables);
            // Unlike the rebates, the thresholds do not add up: exactly one band is chosen.
            if (age >= 75)
            {
                return tables.ThresholdOver75;
            }
            return age >= 65 ? tables.ThresholdOver65 : tables.ThresholdUnder65;
        }

        /// <summary>Gross tax on an annual income before rebates.</summary>
        public static decimal AnnualTaxBeforeRebate(decimal annualEquivalent, TaxTables tables)
            => AnnualTaxBeforeRebate(annualEquivalent, tables, 0);

        /// <summary>As above, for an age.</summary>
        public static decimal AnnualTaxBeforeRebate(decimal annualEquivalent, TaxTables tables, int age)
            => AnnualTaxBeforeRebate(annualEquivalent, tables, age, RoundingMode.Exact);

        /// <summary>
        /// Gross tax on an annual income before rebates, with a rounding
        /// mode: the fixed part and the taxed-band total snap at the mode's
        /// shape.
        /// </summary>
        public static decimal AnnualTaxBeforeRebate(
            decimal annualEquivalent, TaxTables tables, int age, RoundingMode mode)
            => AnnualTaxBeforeRebate(annualEquivalent, tables, age, mode, Corrections.None);

        /// <summary>As above, under the given corrections.</summary>
        public static decimal AnnualTaxBeforeRebate(
            decimal annualEquivalent, TaxTables tables, int age, RoundingMode mode, Corrections corrections)
        {
            // Only the corrections are checked here; BracketTax checks the tables.
            ArgumentNullException.ThrowIfNull(corrections);
            var (fixedPart, taxedBand) = BracketTax(annualEquivalent, tables, age, mode, corrections);
            return Money.Snap(fixedPart + taxedBand, mode);
        }

        /// <summary>
        /// The bracket split apart: the fixed part and the taxed-band total,
        /// each snapped at the mode shape (frmTaxRun.frm:857-860, 898-908).
        /// </summary>
        private static (decimal Fixed, decimal Percent) BracketTax(
            decimal annualEquivalent, TaxTables tables, int age, RoundingMode mode, Corrections corrections)
        {
            // The lookup honours E03, and an income with no bracket throws BracketGapException.
            ArgumentNullException.ThrowIfNull(tables);
            var bracket = tables.FindBracket(annualEquivalent, corrections.E03)
                ?? throw new BracketGapException(annualEquivalent);
            // E-04: the band is measured from one below its lower bound.
            decimal bandBase = corrections.E04
                ? Math.Max(0m, bracket.IncomeFrom - 1m)
                : bracket.IncomeFrom;
            var taxable = Money.Snap(annualEquivalent - bandBase, mode);
            // A positive percentage is turned into a fraction, so 18 becomes 0.18, while a zero or
            // negative value is used as it stands.
            decimal percent = bracket.FixedPercentage > 0m ? bracket.FixedPercentage / 100m : bracket.FixedPercentage;
            if (corrections.E02)
            {
                // E-02: the band product is rounded to cents at every age.
                return (Money.Snap(bracket.FixedAmount, mode), Money.Snap(Money.Round2(taxable * percent), mode));
            }
            // Under 65 the band product is rounded to cents; from 65 it is
            // kept unrounded.
            var taxedBand = age < 65
                ? Money.Snap(Money.Round2(taxable * percent), mode)
                : Money.Snap(taxable * percent, mode);
            return (Money.Snap(bracket.FixedAmount, mode), taxedBand);
        }
    }
}
