using System.Globalization;
using TeldeFen.Engine;
using TeldeFen.Store;

namespace TeldeFen.Core;

/// <summary>
/// Builds the engine's <see cref="PayeInput"/> for one employee and pay date from the company
/// file: the taxable list (<c>payroll_detail_tax</c>) for taxable income, bonus (3605), directive
/// lump sums (3901-3924) and retirement contributions (4001/4003/4006/4007, stored negative); the
/// PAYE and LUMPSUM TAX deduction rows of earlier pay dates for tax already paid; the medical credit
/// ledger; the employee record, or the inputs a V9 run pinned into its <c>tax_run</c> row (v17); and
/// the employee's pay-cycle dates. One <see cref="SqlStatementCache"/> serves every employee of a run.
/// </summary>
/// <remarks>
/// With no options the pay date's own <c>rounding_mode</c> and the company's switched corrections
/// (<see cref="CorrectionsStore.For"/>) apply; given options fix the rounding mode, and their
/// corrections when set.
/// </remarks>
public sealed class PayeInputQueries : IDisposable
{
    /// <summary>Annual payment (bonus): taxed on the bonus path, not annualised with the salary.</summary>
    private const long BonusIrp5Code = 3605;

    /// <summary>Retirement fund contributions deducted ahead of PAYE (pension, provident, RAF).</summary>
    private static readonly long[] RetirementIrp5Codes = { 4001, 4003, 4006, 4007 };

    private readonly CompanyStore _store;
    private readonly PayeInputOptions? _options;
    private readonly SqlStatementCache _cache;

    public PayeInputQueries(CompanyStore store, PayeInputOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        _store = store;
        _options = options;
        _cache = new SqlStatementCache(store);
    }

    /// <summary>The full engine input of the employee's PAYE on the pay date.</summary>
    /// <exception cref="InvalidOperationException">The employee is missing, or has no date of
    /// birth, date joined or pay cycle to compute with.</exception>
    public PayeInput ForPayDate(long employeeId, DateOnly payDate)
    {
        var year = TaxYear.ForDate(payDate);
        var master = Master(employeeId, payDate);
        var sums = Sums(employeeId, payDate);
        var medical = MedicalCredits(employeeId, payDate);
        var payDates = CyclePayDates(master.CycleId, year.Start, payDate);
        return new PayeInput
        {
            PayDate = payDate,
            TaxYear = year,
            Cycle = master.Cycle,
            DateOfBirth = master.DateOfBirth,
            DateJoined = master.DateJoined,
            DateTerminated = master.DateTerminated,
            TaxableIncomeThisPeriod = sums.TaxableThisPeriod,
            TaxableIncomeYtd = sums.TaxableYtd,
            PayePaidYtd = sums.PayePaidYtd,
            BonusThisPeriod = sums.BonusThisPeriod,
            BonusYtd = sums.BonusYtd,
            BonusTaxPaidYtd = sums.BonusTaxPaidYtd,
            PayDatesToDate = payDates.Count,
            PayDates = payDates,
            CompanyPayDatesCount = master.PeriodsPerAnnum,
            TaxDirectivePercentage = master.DirectivePercentage,
            VoluntaryTaxOverDeduction = master.VoluntaryOverDeduction,
            MedicalTaxCreditAvailable = medical.PeriodCredit,
            MedicalTaxCreditCarriedForward = medical.CarriedForward,
            Corrections = _options?.Corrections ?? CorrectionsStore.For(_store, year),
            RoundingMode = _options?.RoundingMode ?? PayDateRounding(master.CycleId, payDate),
            RetirementContributionsThisPeriod = sums.RetirementThisPeriod,
            RetirementContributionsYtd = sums.RetirementYtd,
            RemunerationBeforeRetirementThisPeriod = sums.TaxableThisPeriod + sums.RetirementThisPeriod,
            RemunerationBeforeRetirementYtd = sums.TaxableYtd + sums.RetirementYtd,
            LumpSumThisPeriod = sums.LumpSumThisPeriod,
            LumpSumYtd = sums.LumpSumYtd,
            LumpSumDirective = Directive(employeeId, year, payDate),
        };
    }

    /// <summary>Taxable income this period and year to date, the bonus left out.</summary>
    public PayeTaxableAggregates TaxableAggregates(long employeeId, DateOnly payDate)
    {
        var sums = Sums(employeeId, payDate);
        return new PayeTaxableAggregates(sums.TaxableThisPeriod, sums.TaxableYtd);
    }

    /// <summary>PAYE and bonus tax paid on earlier pay dates, and the bonus this period and to date.</summary>
    public PayePaidAggregates PaidAggregates(long employeeId, DateOnly payDate)
    {
        var sums = Sums(employeeId, payDate);
        return new PayePaidAggregates(sums.PayePaidYtd, sums.BonusThisPeriod, sums.BonusYtd, sums.BonusTaxPaidYtd);
    }

    /// <summary>
    /// The period's medical tax credit from its ledger row (zero without one, and before the 2013
    /// tax year, which had no credit ledger), and the credit carried in from the previous row.
    /// </summary>
    public PayeMedicalCredits MedicalCredits(long employeeId, DateOnly payDate)
    {
        if (TaxYear.ForDate(payDate).EndingYear < 2013)
        {
            return new PayeMedicalCredits(0m, 0m);
        }

        var credit = _cache.Scalar("""
            SELECT COALESCE(SUM(tax_credit), 0) FROM payroll_medical_tax_credit
            WHERE employee_id = $emp AND pay_date = $date
            """, ("$emp", employeeId), ("$date", Text(payDate)));
        return new PayeMedicalCredits(credit, MedicalCreditPreviousCarry(employeeId, payDate));
    }

    /// <summary>
    /// The credit still available on the employee's latest earlier ledger row of the same tax year
    /// (the tax run leaves the unused credit there), or zero when there is none. Read from the
    /// earlier row, so a re-run of this pay date never counts its own leftover twice.
    /// </summary>
    public decimal MedicalCreditPreviousCarry(long employeeId, DateOnly payDate) =>
        _cache.Scalar("""
            SELECT COALESCE((SELECT tax_credit_available FROM payroll_medical_tax_credit
                WHERE employee_id = $emp AND pay_date < $date AND pay_date >= $start
                ORDER BY pay_date DESC, id DESC LIMIT 1), 0)
            """, ("$emp", employeeId), ("$date", Text(payDate)), ("$start", Text(TaxYear.ForDate(payDate).Start)));

    public void Dispose() => _cache.Dispose();

    private sealed record MasterInputs(
        DateOnly DateOfBirth,
        DateOnly DateJoined,
        DateOnly? DateTerminated,
        PayCycle Cycle,
        long CycleId,
        int? PeriodsPerAnnum,
        decimal? DirectivePercentage,
        bool VoluntaryOverDeduction);

    private sealed record TaxSums(
        decimal TaxableThisPeriod,
        decimal TaxableYtd,
        decimal BonusThisPeriod,
        decimal BonusYtd,
        decimal LumpSumThisPeriod,
        decimal LumpSumYtd,
        decimal RetirementThisPeriod,
        decimal RetirementYtd,
        decimal PayePaidYtd,
        decimal BonusTaxPaidYtd);

    /// <summary>
    /// The employee record, with the date of birth, dates joined and left and the pay cycle taken
    /// from the latest V9 run's pinned inputs for this pay date when there are any (v17), so a
    /// later edit of the master does not change a past run.
    /// </summary>
    private MasterInputs Master(long employeeId, DateOnly payDate)
    {
        string? dob, joined, terminated, cycleType;
        long cycleId;
        int? periodsPerAnnum;
        decimal? directive;
        bool voluntary;
        using (var reader = _cache.Command("""
            SELECT e.date_of_birth, e.date_joined, e.date_terminated, c.type, e.pay_cycle_id,
                   c.periods_per_annum, e.tax_directive, e.tax_directive_pct, e.voluntary_tax_over_deduction
            FROM employee e LEFT JOIN pay_cycle c ON c.id = e.pay_cycle_id
            WHERE e.id = $emp
            """, ("$emp", employeeId)).ExecuteReader())
        {
            if (!reader.Read())
            {
                throw new InvalidOperationException(string.Create(CultureInfo.InvariantCulture,
                    $"employee {employeeId} is not in the company file"));
            }

            dob = TextOrNull(reader, 0);
            joined = TextOrNull(reader, 1);
            terminated = TextOrNull(reader, 2);
            cycleType = TextOrNull(reader, 3);
            cycleId = reader.GetInt64(4);
            periodsPerAnnum = reader.IsDBNull(5) ? null : (int)reader.GetInt64(5);
            // The directive percentage binds only while the employee's directive flag is set.
            directive = reader.GetInt64(6) == 1L && TextOrNull(reader, 7) is { } pct
                ? decimal.Parse(pct, NumberStyles.Number, CultureInfo.InvariantCulture)
                : null;
            voluntary = reader.GetInt64(8) == 1L;
        }

        using (var pinned = _cache.Command("""
            SELECT input_date_of_birth, input_date_joined, input_date_terminated, input_pay_cycle
            FROM tax_run
            WHERE employee_id = $emp AND pay_date = $date AND input_date_of_birth IS NOT NULL
            ORDER BY run_ordinal DESC, id DESC LIMIT 1
            """, ("$emp", employeeId), ("$date", Text(payDate))).ExecuteReader())
        {
            if (pinned.Read())
            {
                dob = TextOrNull(pinned, 0);
                joined = TextOrNull(pinned, 1) ?? joined;
                terminated = TextOrNull(pinned, 2);
                cycleType = TextOrNull(pinned, 3) ?? cycleType;
            }
        }

        if (dob is null || joined is null || cycleType is null)
        {
            throw new InvalidOperationException(string.Create(CultureInfo.InvariantCulture,
                $"employee {employeeId} has no {(dob is null ? "date of birth" : joined is null ? "date joined" : "pay cycle")}; PAYE cannot be computed"));
        }

        return new MasterInputs(Date(dob), Date(joined), terminated is null ? null : Date(terminated),
            PayCycleInfo.Parse(cycleType), cycleId, periodsPerAnnum, directive, voluntary);
    }

    /// <summary>
    /// The money sums, each over the year-to-date window (from the tax year's start, or from the
    /// beginning with <see cref="YtdBound.None"/>). Taxable rows are added in decimal here rather
    /// than by SQL SUM, which would add the stored values as doubles.
    /// </summary>
    private TaxSums Sums(long employeeId, DateOnly payDate)
    {
        var from = (_options?.YtdBound ?? YtdBound.TaxYearStart) == YtdBound.TaxYearStart
            ? TaxYear.ForDate(payDate).Start
            : DateOnly.MinValue;
        string dateText = Text(payDate);
        decimal taxable = 0m, taxableYtd = 0m, bonus = 0m, bonusYtd = 0m, lump = 0m, lumpYtd = 0m,
            retirement = 0m, retirementYtd = 0m;
        using (var reader = _cache.Command("""
            SELECT pay_date, total, COALESCE(irp5_code, 0) FROM payroll_detail_tax
            WHERE employee_id = $emp AND pay_date >= $from AND pay_date <= $date
            """, ("$emp", employeeId), ("$from", Text(from)), ("$date", dateText)).ExecuteReader())
        {
            while (reader.Read())
            {
                bool current = reader.GetString(0) == dateText;
                decimal total = reader.GetDecimal(1);
                long code = reader.GetInt64(2);
                if (code == BonusIrp5Code)
                {
                    bonusYtd += total;
                    if (current) bonus += total;
                    continue;
                }

                // Lump sums and retirement contributions stay inside taxable income; the engine
                // takes them out itself where a correction says so (E-05, E-06).
                taxableYtd += total;
                if (current) taxable += total;
                if (code is >= 3901 and <= 3924)
                {
                    lumpYtd += total;
                    if (current) lump += total;
                }
                else if (RetirementIrp5Codes.Contains(code))
                {
                    retirementYtd -= total;
                    if (current) retirement -= total;
                }
            }
        }

        // Tax already withheld: the PAYE and bonus (LUMPSUM TAX) rows of the earlier pay dates only,
        // the figures the tax run writes by these descriptions.
        decimal payePaid = 0m, bonusTaxPaid = 0m;
        using (var reader = _cache.Command("""
            SELECT upper(trim(description)), total FROM payroll_detail_deduction
            WHERE employee_id = $emp AND pay_date >= $from AND pay_date < $date
              AND upper(trim(description)) IN ('PAYE', 'LUMPSUM TAX')
            """, ("$emp", employeeId), ("$from", Text(from)), ("$date", dateText)).ExecuteReader())
        {
            while (reader.Read())
            {
                if (reader.GetString(0) == "PAYE") payePaid += reader.GetDecimal(1);
                else bonusTaxPaid += reader.GetDecimal(1);
            }
        }

        return new TaxSums(taxable, taxableYtd, bonus, bonusYtd, lump, lumpYtd, retirement, retirementYtd,
            payePaid, bonusTaxPaid);
    }

    /// <summary>The cycle's pay dates in the tax year before the pay date, then the pay date itself.</summary>
    private List<DateOnly> CyclePayDates(long cycleId, DateOnly yearStart, DateOnly payDate)
    {
        var dates = new List<DateOnly>();
        using (var reader = _cache.Command("""
            SELECT DISTINCT pay_date FROM pay_date
            WHERE pay_cycle_id = $cycle AND pay_date >= $start AND pay_date < $date
            ORDER BY pay_date
            """, ("$cycle", cycleId), ("$start", Text(yearStart)), ("$date", Text(payDate))).ExecuteReader())
        {
            while (reader.Read())
            {
                dates.Add(Date(reader.GetString(0)));
            }
        }

        dates.Add(payDate);
        return dates;
    }

    /// <summary>The pay date row's rounding mode; only 'legacy' selects legacy rounding.</summary>
    private RoundingMode PayDateRounding(long cycleId, DateOnly payDate)
    {
        using var reader = _cache.Command("""
            SELECT rounding_mode FROM pay_date WHERE pay_cycle_id = $cycle AND pay_date = $date LIMIT 1
            """, ("$cycle", cycleId), ("$date", Text(payDate))).ExecuteReader();
        return reader.Read() && !reader.IsDBNull(0) && reader.GetString(0) == "legacy"
            ? RoundingMode.Legacy
            : RoundingMode.Exact;
    }

    /// <summary>The employee's lump-sum directive for the tax year in force on the pay date, the
    /// latest entered first; null when there is none.</summary>
    private LumpSumDirective? Directive(long employeeId, TaxYear year, DateOnly payDate)
    {
        using var reader = _cache.Command("""
            SELECT kind, value, directive_number FROM tax_directive
            WHERE employee_id = $emp AND tax_year = $year AND value IS NOT NULL
              AND (issued_on IS NULL OR issued_on <= $date) AND (ended_on IS NULL OR ended_on >= $date)
            ORDER BY id DESC LIMIT 1
            """, ("$emp", employeeId), ("$year", year.EndingYear), ("$date", Text(payDate))).ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }

        var kind = reader.GetString(0) == "percentage" ? LumpSumDirectiveKind.Percentage : LumpSumDirectiveKind.Amount;
        return new LumpSumDirective(kind, reader.GetDecimal(1), TextOrNull(reader, 2));
    }

    private static string? TextOrNull(System.Data.Common.DbDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);

    private static string Text(DateOnly date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static DateOnly Date(string text) => DateOnly.ParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture);
}
