/*
 * Defines the fixed list of known legacy payroll defects and the worked cases that show them. Each
 * entry holds an id, a meaning, an area, a guide reference and a case list. Each case pairs a
 * legacy figure and a corrected figure with a function that takes a CompanyCorrections and
 * recomputes the figure, so the same function can be run with a correction off and on. Case
 * functions either call PayeCalculator directly on tax tables built in this class, or seed an
 * in-memory CompanyStore with SQL and read EMP201 figures or tax-year certificate totals back from
 * it. Find maps a defect id to its entry through CompanyCorrections.Normalize.
 */
using TeldeFen.Core.Statutory;
using TeldeFen.Engine;
using TeldeFen.Store;

namespace TeldeFen.Core;

/// <summary>
/// The catalogue of known legacy defects. Each entry carries its SARS guide reference and, where
/// the defect can be shown, cases that compute the legacy and the corrected figure.
/// </summary>
public static class CorrectionCatalogue
{
    /// <summary>
    /// Guide page references that are interpolated into entry and case descriptions; each text
    /// names a guide file and the page the rule sits on.
    /// </summary>
    private const string Gen = "2027/PAYE-GEN-01-G21-employers-guide-2027.pdf p.1 ff.";
    private const string Gen29 = "2027/PAYE-GEN-01-G21-employers-guide-2027.pdf p.29";
    private const string Gen4 = "2027/PAYE-GEN-01-G21-employers-guide-2027.pdf p.4";
    private const string Gen5 = "2027/PAYE-GEN-01-G21-employers-guide-2027.pdf p.5";
    /// <summary>
    /// Certificate guide references: Cert serves entries whose exact page is kept in their own
    /// document, and Cert6 serves the completion rules quoted by the E-18, E-19 and E-21 entries.
    /// </summary>
    private const string Cert = "2027/PAYE-AE-06-G08-tax-certificates-2027.pdf p.1 ff.";
    private const string Cert6 = "2027/PAYE-AE-06-G08-tax-certificates-2027.pdf p.6";
    private const string Gen15 = "2027/PAYE-GEN-01-G21-employers-guide-2027.pdf p.15";
    private const string Gen16 = "2027/PAYE-GEN-01-G21-employers-guide-2027.pdf p.16";
    private const string GenP7 = "2027/PAYE-GEN-01-G21-employers-guide-2027.pdf p.7";
    /// <summary>
    /// Holds the same text as Gen4; only the E-03 cases use this name, while the E-03 entry spells
    /// its reference out in full.
    /// </summary>
    private const string E03Ref = "2027/PAYE-GEN-01-G21-employers-guide-2027.pdf p.4";

    /// <summary>
    /// Builds the last monthly pay date of a tax year whose year-to-date taxable income of 540 000
    /// includes a 300 000 severance paid in this period, and lets the supplied directive and
    /// corrections decide how the lump sum is taxed. Only the directive changes between the two
    /// E-06 cases, so any difference in the total comes from how the lump sum is handled.
    /// </summary>
    private static decimal LumpSumTax(
        TeldeFen.Engine.LumpSumDirective directive,
        CompanyCorrections corrections)
    {
        // Twelve pay dates to date with 24 013,68 already withheld make this a year-end run. Both
        // traced figures subtract that amount from the annual tax, and the salary part annualises
        // to 540 000 − 300 000 = 240 000 once the lump sum is set apart.
        var r = PayeCalculator.Calculate(new PayeInput
        {
            PayDate = new DateOnly(2026, 2, 28),
            TaxYear = new TaxYear(2026),
            Cycle = PayCycle.Monthly,
            DateOfBirth = new DateOnly(1985, 6, 15),
            DateJoined = new DateOnly(2015, 1, 1),
            TaxableIncomeThisPeriod = 320000m,
            TaxableIncomeYtd = 540000m,
            PayePaidYtd = 24013.68m,
            PayDatesToDate = 12,
            LumpSumThisPeriod = 300000m,
            LumpSumYtd = 300000m,
            LumpSumDirective = directive,
            Corrections = corrections.Engine,
        }, Tables2026);
        // Summing regular PAYE and lump-sum tax gives one comparable figure for both positions.
        // With the directive ignored, the whole 540 000 is annualised as salary, giving 131 266,64
        // − 17 235 − 24 013,68 = 90 017,96. With the 18 % directive honoured, the salary part is 2
        // 183,06 and the directive adds 0,18 × 300 000 = 54 000,00, for 56 183,06.
        return r.Paye + r.LumpSumTax;
    }

    /// <summary>
    /// Computes PAYE for the first monthly pay date of the Tables2027 year on a R25 000 salary,
    /// with only the date of birth varying, so any change between positions comes from the age band
    /// alone. The cases trace 25 000 × 12 = 300 000 to 58 391,74 before rebates. The band then
    /// picks the rebate: 17 820 under 65 gives 40 571,74 / 12 → 3 380,98, while 17 820 + 9 765 = 27
    /// 585 from 65 gives 30 806,74 / 12 → 2 567,23.
    /// </summary>
    private static decimal E14Paye(DateOnly dateOfBirth, CompanyCorrections corrections) =>
        PayeCalculator.Calculate(new PayeInput
        {
            PayDate = new DateOnly(2026, 3, 31),
            TaxYear = new TaxYear(2027),
            Cycle = PayCycle.Monthly,
            DateOfBirth = dateOfBirth,
            DateJoined = new DateOnly(2000, 1, 1),
            TaxableIncomeThisPeriod = 25000m,
            TaxableIncomeYtd = 25000m,
            PayePaidYtd = 0m,
            PayDatesToDate = 1,
            PayDates = [new DateOnly(2026, 3, 31)],
            Corrections = corrections.Engine,
        }, Tables2027).Paye;

    /// <summary>
    /// Annual tax before rebates for a given table and age, using RoundingMode.Exact so the figure
    /// keeps digits below the cent. The E-02 cases rely on this, expecting values such as 43
    /// 431,7790 in the legacy position. The age is passed in as a number, so no birthday arithmetic
    /// takes part in choosing the band.
    /// </summary>
    private static decimal AnnualBeforeRebate(
        decimal annualEquivalent, TaxTables tables, int age, CompanyCorrections corrections) =>
        PayeCalculator.AnnualTaxBeforeRebate(annualEquivalent, tables, age, RoundingMode.Exact,
            corrections.Engine);

    /// <summary>
    /// Input for the first monthly pay date of taxYear: the pay date lies in March of the calendar
    /// year before taxYear, one pay date is counted to date, and the year-to-date figures equal
    /// this period's 23 000,05. The E-02 trace treats this employee as 65 or older, subtracting 17
    /// 235 + 9 444 = 26 679 in rebates. Corrections is left at its default, so the caller must set
    /// it with a with expression, as the monthly E-02 case does.
    /// </summary>
    private static PayeInput FirstPayDateInput(int taxYear) => new()
    {
        PayDate = new DateOnly(taxYear - 1, 3, 31),
        TaxYear = new TaxYear(taxYear),
        Cycle = PayCycle.Monthly,
        DateOfBirth = new DateOnly(1958, 1, 31),
        DateJoined = new DateOnly(2000, 1, 1),
        TaxableIncomeThisPeriod = 23000.05m,
        TaxableIncomeYtd = 23000.05m,
        PayePaidYtd = 0m,
        PayDatesToDate = 1,
        PayDates = [new DateOnly(taxYear - 1, 3, 31)],
    };

    /// <summary>
    /// Computes PAYE for one month under a 25 % tax directive; only this period's taxable income
    /// and its remuneration before retirement deductions vary. With a R1 500 pension, taxable
    /// income of 18 500 gives the legacy 0,25 × 18 500 = 4 625,00, and remuneration of 20 000 gives
    /// the corrected 5 000,00. With no pension both bases are 20 000, so both positions give 5
    /// 000,00. The fixed year-to-date amounts do not appear in those traces.
    /// </summary>
    private static decimal DirectivePaye(
        decimal taxableIncomeThisPeriod,
        decimal remunerationBeforeRetirementThisPeriod,
        CompanyCorrections corrections) =>
        PayeCalculator.Calculate(new PayeInput
        {
            PayDate = new DateOnly(2025, 11, 30),
            TaxYear = new TaxYear(2026),
            Cycle = PayCycle.Monthly,
            DateOfBirth = new DateOnly(1980, 6, 15),
            DateJoined = new DateOnly(2015, 1, 1),
            TaxableIncomeThisPeriod = taxableIncomeThisPeriod,
            TaxableIncomeYtd = 166500m,
            PayePaidYtd = 25000m,
            PayDatesToDate = 9,
            RemunerationBeforeRetirementThisPeriod = remunerationBeforeRetirementThisPeriod,
            TaxDirectivePercentage = 25m,
            Corrections = corrections.Engine,
        }, Tables2026).Paye;

    /// <summary>
    /// Returns the SDL on the EMP201 for the last seeded month, for a company declared exempt whose
    /// employee earns monthlyTaxable every month. At 40 000 a month the legacy position charges 1 %
    /// = 400,00. The corrected position returns 0,00, because 12 × 40 000 = 480 000 stays within
    /// the R500 000 leviable amount.
    /// </summary>
    private static decimal SdlOfDeclaredCompany(CompanyCorrections corrections, decimal monthlyTaxable)
    {
        // The using declaration disposes the seeded store when the method returns, after the
        // figure has been read.
        using var store = SeedSdlCompany(monthlyTaxable);
        // The month requested is the last of the twelve seeded months, so a trailing twelve-month
        // window covers every seeded pay date.
        return Emp201.ForMonth(store, 2026, 3, corrections: corrections).Sdl;
    }

    /// <summary>
    /// Turns whether EMP201 raises an SDL exemption warning into 1,00 or 0,00, so a yes/no result
    /// fits a case's numeric legacy and corrected figures. At 45 000 a month the trailing sum is 12
    /// × 45 000 = 540 000, above R500 000; the E-08 case expects the warning only in the corrected
    /// position.
    /// </summary>
    private static decimal SdlExemptionWarningShown(CompanyCorrections corrections, decimal monthlyTaxable)
    {
        using var store = SeedSdlCompany(monthlyTaxable);
        var figures = Emp201.ForMonth(store, 2026, 3, corrections: corrections);
        return Emp201.SdlExemptionWarning(store, figures) is null ? 0.00m : 1.00m;
    }

    /// <summary>
    /// Seeds an in-memory store with one company, one monthly pay cycle of 12 periods, one
    /// employee, and a year of monthly pay dates that each carry a taxable total of monthlyTaxable.
    /// It then marks the company SDL-exempt from the first seeded month. The store is returned
    /// open; callers own it and dispose of it with a using declaration.
    /// </summary>
    private static CompanyStore SeedSdlCompany(decimal monthlyTaxable)
    {
        var store = CompanyStore.OpenInMemory();
        // Ids are fixed at 1 so that the pay cycle, employee and tax rows below can refer to them
        // by literal value.
        Exec(store, "INSERT INTO company (id, name) VALUES (1, 'Catalogue Co')");
        Exec(store, "INSERT INTO pay_cycle (id, type, periods_per_annum) VALUES (1, 'Monthly', 12)");
        Exec(store,
            "INSERT INTO employee (id, employee_number, first_name, last_name, pay_cycle_id) " +
            "VALUES (1, 'E001', 'One', 'Employee', 1)");
        // Twelve periods give exactly the trailing twelve months that the exemption test sums,
        // ending in the month EMP201 is asked for.
        for (var period = 0; period < 12; period++)
        {
            // Each date is offset from the same starting date, so AddMonths keeps the 30th and
            // clamps only February's date to its last day. The period column stores the year and
            // month of that date.
            var date = new DateOnly(2025, 4, 30).AddMonths(period);
            Exec(store, $"INSERT INTO pay_date (pay_cycle_id, pay_period, pay_date, period_closed) " +
                        $"VALUES (1, '{date:yyyy-MM}', '{date:yyyy-MM-dd}', 0)");
            // The total is formatted with the invariant culture and two decimals, so the SQL
            // literal always uses a dot as its decimal separator whatever culture the process runs
            // under. A comma there would split the value into two column values.
            Exec(store, $"INSERT INTO payroll_detail_tax (employee_id, pay_date, total) " +
                        $"VALUES (1, '{date:yyyy-MM-dd}', {monthlyTaxable.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)})");
        }
        // The exemption starts in the first seeded month, so every seeded month lies inside the
        // declared exemption.
        Emp201.SetSdlExemptFrom(store, 2025, 4, "catalogue");
        return store;
    }

    /// <summary>
    /// Runs one SQL statement on the store's own connection; the command is disposed after it runs,
    /// and the affected-row count is ignored.
    /// </summary>
    private static void Exec(CompanyStore store, string sql)
    {
        using var cmd = store.Connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Computes PAYE at the twelfth monthly pay date of taxYear with nothing withheld yet, so the
    /// figure equals the whole year's tax after the primary rebate; this period's amounts are the
    /// year-to-date ones divided by 12. At R60 000 a month, remuneration of 720 000 allows 27,5 % =
    /// 198 000 of the 216 000 contributed. The corrected taxable income is then 504 000 + 18 000 =
    /// 522 000, giving 79 998 + 0,31 × (522 000 − 383 101) − 17 820 = 105 236,69, against 99 656,69
    /// when the contribution is deducted in full.
    /// </summary>
    private static decimal E05Paye(
        int taxYear, decimal taxableYtd, decimal contributionsYtd, decimal remunerationYtd,
        CompanyCorrections corrections)
    {
        // Only the Tables2027 year carries the 430 000 cap; any other year gets Tables2026 with
        // its 350 000 cap. That is why the director case adds back 150 000 rather than 70 000 of
        // the 500 000 contributed.
        return PayeCalculator.Calculate(new PayeInput
        {
            PayDate = new DateOnly(taxYear, 2, 28),
            TaxYear = new TaxYear(taxYear),
            Cycle = PayCycle.Monthly,
            DateOfBirth = new DateOnly(1980, 6, 15),
            DateJoined = new DateOnly(2015, 1, 1),
            TaxableIncomeThisPeriod = taxableYtd / 12,
            TaxableIncomeYtd = taxableYtd,
            PayePaidYtd = 0m,
            PayDatesToDate = 12,
            RetirementContributionsThisPeriod = contributionsYtd / 12,
            RetirementContributionsYtd = contributionsYtd,
            RemunerationBeforeRetirementThisPeriod = remunerationYtd / 12,
            RemunerationBeforeRetirementYtd = remunerationYtd,
            Corrections = corrections.Engine,
        }, taxYear == 2027 ? Tables2027 : Tables2026).Paye;
    }

    /// <summary>Tax year 2025's brackets, primary rebate and thresholds; retirement cap R350 000.</summary>
    private static TaxTables Tables2025 => WithRetirementCap(Tables2025Or2026(2025), 350000m);

    /// <summary>Tax year 2026's brackets, primary rebate and thresholds; retirement cap R350 000.</summary>
    private static TaxTables Tables2026 => WithRetirementCap(Tables2025Or2026(2026), 350000m);

    /// <summary>
    /// Returns a copy of the tables with only the annual retirement cap replaced; the with
    /// expression leaves the passed tables unchanged.
    /// </summary>
    private static TaxTables WithRetirementCap(TaxTables tables, decimal annualCap) =>
        tables with { RetirementAnnualCap = annualCap };

    /// <summary>
    /// The rows are identical for both years; only the TaxYear differs. Each bracket gives its
    /// floor, its top, the fixed tax carried into it and its rate, with each floor one rand above
    /// the previous top. The first three values after the rows are rebates by age band, as the
    /// traces show (17 235 primary, plus 9 444 from 65 for 26 679). 27.5 is the retirement
    /// percentage the E-05 cases apply.
    /// </summary>
    private static TaxTables Tables2025Or2026(int taxYear) => new(new TaxYear(taxYear),
        [
            new(0m, 237100m, 0m, 18m),
            new(237101m, 370500m, 42678m, 26m),
            new(370501m, 512800m, 77362m, 31m),
            new(512801m, 673000m, 121475m, 36m),
            new(673001m, 857900m, 179147m, 39m),
            new(857901m, 1_817_000m, 251258m, 41m),
            new(1_817_001m, 99_999_999.99m, 644489m, 45m),
        ],
        17235m, 9444m, 3145m, 95750m, 148217m, 165689m, 364m, 246m, 17712m,
        27.5m);

    /// <summary>
    /// Holds the later year's rows and rebates: 17 820 + 9 765 = 27 585 from 65, and a further 3
    /// 249 for 30 834 from 75, as the E-14 traces use. The E-14 trace names 171 300 as the 75-plus
    /// threshold, and the final 430 000 is the annual retirement cap the E-05 cases test against.
    /// As an expression-bodied property, it builds a fresh TaxTables on every access.
    /// </summary>
    private static TaxTables Tables2027 => new(new TaxYear(2027),
        [
            new(0m, 245100m, 0m, 18m),
            new(245101m, 383100m, 44118m, 26m),
            new(383101m, 530200m, 79998m, 31m),
            new(530201m, 695800m, 125599m, 36m),
            new(695801m, 887000m, 185215m, 39m),
            new(887001m, 1_878_600m, 259783m, 41m),
            new(1_878_601m, 99_999_999.99m, 666339m, 45m),
        ],
        17820m, 9765m, 3249m, 99000m, 153250m, 171300m, 364m, 246m, 17712m,
        27.5m, 430000m);

    /// <summary>
    /// Annual tax before rebate on a table whose bracket tops leave a gap before the next bracket's
    /// floor: the 2024 table for earlier years, the 2027 rows with .99 tops for 2027. A gap the
    /// engine refuses counts as zero.
    /// </summary>
    private static decimal GapFigure(
        decimal annualEquivalent, int taxYearEnding, CompanyCorrections corrections,
        bool withE04 = false)
    {
        // Tables2027LegacyRows leaves a one-cent gap between each .99 top and the next whole-rand
        // floor, while Tables2024 leaves a one-rand gap. Any other year number falls through to
        // Tables2024.
        var tables = taxYearEnding == 2027 ? Tables2027LegacyRows : Tables2024;
        // The engine signals an income inside a gap with BracketGapException. Catching it turns
        // the refusal into the figure 0, which the E-03 cases record as their legacy position.
        try
        {
            // Forcing E04 on top of the caller's corrections is how the fourth E-03 case combines
            // both switches. Its off position is then E-04 alone, which still refuses the gap. Its
            // on position adds E-03, giving 42 678 + 0,26 × (237 100,50 − 237 100) = 42 678,13.
            var c = withE04 ? corrections.Engine with { E04 = true } : corrections.Engine;
            // Age 34 keeps the employee in the under-65 band, so the figure depends on the bracket
            // choice alone.
            return PayeCalculator.AnnualTaxBeforeRebate(
                annualEquivalent, tables, 34, RoundingMode.Exact, c);
        }
        catch (BracketGapException)
        {
            // Off: the gap is refused.
            return 0m;
        }
    }

    /// <summary>
    /// Annual tax before rebates on the whole-rand Tables2024 rows at age 34, with digits below the
    /// cent kept; the three E-04 cases without a year in their name use it. For 300 000, the legacy
    /// base of 237 101 gives 42 678 + 0,26 × 62 899 = 59 031,74, while the corrected base of 237
    /// 100 gives 59 032,00, which is 26 % of one rand more.
    /// </summary>
    private static decimal AnnualBeforeRebate(decimal annualEquivalent, CompanyCorrections corrections) =>
        PayeCalculator.AnnualTaxBeforeRebate(
            annualEquivalent, Tables2024, 34, RoundingMode.Exact, corrections.Engine);

    /// <summary>
    /// Builds one employee with a single pay date inside the tax year the totals are read for: a
    /// 4001 pension deduction of 1 234,56 and a taxable 4472 earning of 100,40. It returns the
    /// certificate amount under deduction code 4001. The fold sums 1 234,56 + 100,40 = 1 334,96;
    /// the legacy position carries the whole number 1 335,00, and the corrected one keeps 1 334,96.
    /// </summary>
    private static decimal Folded4001Line(CompanyCorrections corrections)
    {
        // Each case gets its own in-memory store, disposed on return, so seeded rows never carry
        // over between cases or between the off and on runs.
        using var store = CompanyStore.OpenInMemory();
        // 2017 pension 1234.56 (4001) and co-contribution 100.40 (4472).
        ExecSql(store,
            "INSERT INTO company (id, name, tax_reference_number) VALUES (1, 'E18 case', '7650722152');\n" +
            "INSERT INTO pay_cycle (id, legacy_id, type, periods_per_annum) VALUES (1, 1, 'Monthly', 12);\n" +
            "INSERT INTO pay_date (pay_cycle_id, pay_period, pay_date) VALUES (1, 'Monthly', '2017-09-30');\n" +
            "INSERT INTO employee (id, legacy_id, employee_number, first_name, last_name, pay_cycle_id, " +
            "date_of_birth, date_joined, date_terminated, status) VALUES (1, 1, 'E001', 'Ana', 'One', 1, " +
            "'1980-01-01', '2015-01-01', NULL, 'Active');\n" +
            "INSERT INTO payroll_detail_deduction (employee_id, pay_date, description, total, irp5_code) " +
            "VALUES (1, '2017-09-30', 'PENSION', 1234.56, 4001);\n" +
            "INSERT INTO payroll_detail_earning (employee_id, pay_date, description, total, taxable, " +
            "irp5_code, pnt_taxable) VALUES (1, '2017-09-30', 'CO PENSION', 100.40, 1, 4472, 100);");
        // The store contents are the same for both positions; only the corrections passed here
        // separate the legacy amount from the corrected one.
        var totals = TaxYearTotals.For(
            store, 2018, 1, CertificatePeriod.Annual, corrections);
        return totals.Amount("deduction", 4001);
    }

    /// <summary>
    /// Seeds two union-fund deduction types, each with its own clearance number and one amount,
    /// then sums only the 4003 deduction lines certified under fund A's clearance. The fold total
    /// is 800,00 in both positions; what changes is the clearance the 4003 amount carries. Fund A's
    /// own figure is therefore 0,00 in the legacy position and 500,00 in the corrected one.
    /// </summary>
    private static decimal Folded4003OwnFundAmount(CompanyCorrections corrections)
    {
        using var store = CompanyStore.OpenInMemory();
        // Two union funds: A (code 4003, clearance A, R500) and B (4473, clearance B, R300).
        // Legacy emits one 4003 line stamped with the LAST union's clearance (fund B, 'B').
        ExecSql(store,
            "INSERT INTO company (id, name, tax_reference_number) VALUES (1, 'E19 case', '7650722152');\n" +
            "INSERT INTO pay_cycle (id, legacy_id, type, periods_per_annum) VALUES (1, 1, 'Monthly', 12);\n" +
            "INSERT INTO pay_date (pay_cycle_id, pay_period, pay_date) VALUES (1, 'Monthly', '2017-09-30');\n" +
            "INSERT INTO employee (id, legacy_id, employee_number, first_name, last_name, pay_cycle_id, " +
            "date_of_birth, date_joined, date_terminated, status) VALUES (1, 1, 'E001', 'Ana', 'One', 1, " +
            "'1980-01-01', '2015-01-01', NULL, 'Active');\n" +
            "INSERT INTO deduction_type (id, legacy_id, description, code, clearance_no) VALUES " +
            "(1, 1, 'FUND A', 4003, 'A'), (2, 2, 'FUND B', 4473, 'B');\n" +
            "INSERT INTO payroll_detail_deduction (employee_id, pay_date, description, total, irp5_code) " +
            "VALUES (1, '2017-09-30', 'FUND A', 500.00, 4003);\n" +
            "INSERT INTO payroll_detail_earning (employee_id, pay_date, description, total, taxable, " +
            "irp5_code, pnt_taxable) VALUES (1, '2017-09-30', 'FUND B', 300.00, 1, 4473, 100);");
        // When no line has code 4003 under clearance A, the Where is empty and Sum returns 0,
        // which is the legacy figure the E-19 case expects.
        var totals = TaxYearTotals.For(
            store, 2018, 1, CertificatePeriod.Annual, corrections);
        // Only the amount certified as 4003 under fund A's own clearance.
        return totals.Deductions.Where(l => l.Code == 4003 && l.ClearanceNumber == "A")
                    .Sum(l => l.Total);
    }

    /// <summary>
    /// Returns the 4149 total-tax amount on an active employee's annual certificate, with PAYE of
    /// 300,00, UIF of 30,00 and one taxable 3601 detail line. The E-21 cases trace the total as
    /// 300,00 + 60,00 plus one percent of the detail total. The default 3 000,15 adds 30,0015 for
    /// 390,0015, and 3 000,49 adds 30,0049 for 390,0049. The legacy position writes these at three
    /// decimals, as 390,002 and 390,005.
    /// </summary>
    private static decimal ActiveTotalTax4149(CompanyCorrections corrections,
        decimal taxDetailTotal = 3000.15m)
    {
        // An active employee with PAYE and UIF deductions and one taxable 3601 detail line.
        using var store = CompanyStore.OpenInMemory();
        // The detail amount is written with the invariant culture and no fixed format, so every
        // decimal reaches the store with a dot separator. A rounded literal would hide the
        // sub-cent digits these cases depend on. The status 'Active' selects the active-employee
        // rendering that the defect concerns.
        ExecSql(store,
            $"INSERT INTO company (id, name, tax_reference_number) VALUES (1, 'E21 case', '7650722152');\n" +
            $"INSERT INTO pay_cycle (id, legacy_id, type, periods_per_annum) VALUES (1, 1, 'Monthly', 12);\n" +
            $"INSERT INTO pay_date (pay_cycle_id, pay_period, pay_date) VALUES (1, 'Monthly', '2017-09-30');\n" +
            $"INSERT INTO employee (id, legacy_id, employee_number, first_name, last_name, pay_cycle_id, " +
            $"date_of_birth, date_joined, date_terminated, status) VALUES (1, 1, 'E001', 'Ana', 'One', 1, " +
            $"'1980-01-01', '2015-01-01', NULL, 'Active');\n" +
            $"INSERT INTO payroll_detail_deduction (employee_id, pay_date, description, total, irp5_code) VALUES " +
            $"(1, '2017-09-30', 'PAYE', 300.00, 4102), (1, '2017-09-30', 'UIF', 30.00, 1000);\n" +
            $"INSERT INTO payroll_detail_tax (employee_id, pay_date, description, amount, total, irp5_code) " +
            $"VALUES (1, '2017-09-30', 'TAXABLE', {taxDetailTotal.ToString(System.Globalization.CultureInfo.InvariantCulture)}, " +
            $"{taxDetailTotal.ToString(System.Globalization.CultureInfo.InvariantCulture)}, 3601);");
        var totals = TaxYearTotals.For(
            store, 2018, 1, CertificatePeriod.Annual, corrections);
        return totals.Amount("tax", 4149);
    }

    /// <summary>
    /// Runs a whole seed script on the store's connection as one command; the certificate cases
    /// pass several INSERT statements joined by semicolons and newlines.
    /// </summary>
    private static void ExecSql(CompanyStore store, string sql)
    {
        using var cmd = store.Connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Looks up an entry by defect id after CompanyCorrections.Normalize. The comparison is
    /// ordinal, so the normalized form must match a stored id exactly, and null is returned when
    /// nothing matches. Every id in All is distinct, so at most one entry can match.
    /// </summary>
    public static CorrectionEntry? Find(string defectId)
    {
        var id = CompanyCorrections.Normalize(defectId);
        return All.FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.Ordinal));
    }

    /// <summary>
    /// Builds an entry whose document path is derived from its id and whose flag for affecting
    /// figures is set from its area.
    /// </summary>
    private static CorrectionEntry Entry(
        string id, string meaning, CorrectionArea area, string? sars,
        IReadOnlyList<CorrectionCase> cases)
    {
        // Only the Record area counts as not affecting figures. In All, every Record entry has an
        // empty case list, and every Engine or Statutory entry has at least one case.
        var affects = area != CorrectionArea.Record;
        return new(id, meaning, area, affects, sars, $"docs/corrections/{id}.md", cases);
    }

    /// <summary>E-06 cases: a lump sum taxed under a percentage or a fixed-amount directive.</summary>
    private static readonly IReadOnlyList<CorrectionCase> E06Cases =
    [
        new("R300000 severance 18% directive", "SARS: PAYE 2 183,06 on the salary (240 000 annualised, 43 431,74 - 17 235 - 24 013,68) + 0,18 x 300 000 = 54 000,00 under the directive = 56 183,06; legacy: 540 000 annualised, 121 475 + 0,36 x (540 000 - 512 801) = 131 266,64 - 17 235 - 24 013,68 = 90 017,96 (the severance taxed as salary, frmTaxRun.frm:328-333). " +
            "2027/PAYE-GEN-01-G21-employers-guide-2027.pdf p.16, p.23", 90017.96m, 56183.06m,
            c => LumpSumTax(new TeldeFen.Engine.LumpSumDirective(LumpSumDirectiveKind.Percentage, 18m, "IRP3a-example"), c)),
        new("R300000 severance R45000 amount directive", "SARS: PAYE 2 183,06 on the salary + the directive's fixed R45 000,00 = 47 183,06; legacy: 90 017,96 as above (the directive is never read, frmTaxRun.frm:1020-1078 is the 3605 bonus path only). " +
            "2027/PAYE-GEN-01-G21-employers-guide-2027.pdf p.16, p.23", 90017.96m, 47183.06m,
            c => LumpSumTax(new TeldeFen.Engine.LumpSumDirective(LumpSumDirectiveKind.Amount, 45000m, "IRP3a-example"), c)),
    ];

    /// <summary>
    /// E-04 cases: the marginal part measured from the bracket's IncomeFrom (legacy) against the
    /// previous bracket's top (SARS), one rand apart.
    /// </summary>
    private static readonly IReadOnlyList<CorrectionCase> E04Cases =
    [
        new("R300000 bracket 2", "SARS 42 678 + 0,26 × (300 000 − 237 100) = 59 032,00; legacy 42 678 + 0,26 × (300 000 − 237 101) = 59 031,74 (−0,26 = 26 % of R1). " +
            $"{Gen} (bracket-table convention; page in E-04.md)",
            59031.74m, 59032.00m,
            c => AnnualBeforeRebate(300000m, c)),
        new("R450000 bracket 3", "SARS 77 362 + 0,31 × (450 000 − 370 500) = 102 007,00; legacy 77 362 + 0,31 × (450 000 − 370 501) = 102 006,69 (−0,31 = 31 % of R1). " +
            $"{Gen} (bracket-table convention; page in E-04.md)",
            102006.69m, 102007.00m,
            c => AnnualBeforeRebate(450000m, c)),
        new("R600000 bracket 4", "SARS 121 475 + 0,36 × (600 000 − 512 800) = 152 867,00; legacy 121 475 + 0,36 × (600 000 − 512 801) = 152 866,64 (−0,36 = 36 % of R1). " +
            $"{Gen} (bracket-table convention; page in E-04.md)",
            152866.64m, 152867.00m,
            c => AnnualBeforeRebate(600000m, c)),
        new("2025 R350000 bracket 2", "SARS 42 678 + 0,26 x (350 000 - 237 100) = 42 678 + 29 354,00 = 72 032,00; legacy 42 678 + 0,26 x (350 000 - 237 101) = 72 031,74 (-0,26 = 26 % of R1). docs/taxrules/2025.taxrules.json; " +
            $"{Gen4}",
            72031.74m, 72032.00m,
            c => AnnualBeforeRebate(350000m, Tables2025, 34, c)),
        new("2025 R2000000 top bracket", "SARS 644 489 + 0,45 x (2 000 000 - 1 817 000) = 644 489 + 82 350,00 = 726 839,00; legacy 644 489 + 0,45 x (2 000 000 - 1 817 001) = 726 838,55 (-0,45 = 45 % of R1, the worst case). docs/taxrules/2025.taxrules.json; " +
            $"{Gen4}",
            726838.55m, 726839.00m,
            c => AnnualBeforeRebate(2000000m, Tables2025, 34, c)),
        new("2026 R250000 bracket 2", "SARS 42 678 + 0,26 x (250 000 - 237 100) = 42 678 + 3 354,00 = 46 032,00; legacy 42 678 + 0,26 x (250 000 - 237 101) = 46 031,74 (-0,26 = 26 % of R1). docs/taxrules/2026.taxrules.json; " +
            $"{Gen4}",
            46031.74m, 46032.00m,
            c => AnnualBeforeRebate(250000m, Tables2026, 34, c)),
        new("2026 R2500000 top bracket", "SARS 644 489 + 0,45 x (2 500 000 - 1 817 000) = 644 489 + 307 350,00 = 951 839,00; legacy 644 489 + 0,45 x (2 500 000 - 1 817 001) = 951 838,55 (-0,45 = 45 % of R1). docs/taxrules/2026.taxrules.json; " +
            $"{Gen4}",
            951838.55m, 951839.00m,
            c => AnnualBeforeRebate(2500000m, Tables2026, 34, c)),
        new("2027 R300000 bracket 2", "SARS 44 118 + 0,26 x (300 000 - 245 100) = 44 118 + 14 274,00 = 58 392,00; legacy 44 118 + 0,26 x (300 000 - 245 101) = 58 391,74 (-0,26 = 26 % of R1). " +
            $"{Gen4}",
            58391.74m, 58392.00m,
            c => AnnualBeforeRebate(300000m, Tables2027, 34, c)),
        new("2027 R2000000 top bracket", "SARS 666 339 + 0,45 x (2 000 000 - 1 878 600) = 666 339 + 54 630,00 = 720 969,00; legacy 666 339 + 0,45 x (2 000 000 - 1 878 601) = 720 968,55 (-0,45 = 45 % of R1). " +
            $"{Gen4}",
            720968.55m, 720969.00m,
            c => AnnualBeforeRebate(2000000m, Tables2027, 34, c)),
    ];

    /// <summary>E-14 cases: the age on the last day of the tax year around the 65 and 75 boundaries.</summary>
    private static readonly IReadOnlyList<CorrectionCase> E14Cases =
    [
        new("2027 born 1962-03-01 monthly R25000 first pay date", "legacy month bands (2026-1962)x12+0+12 = 768+12 = 780 >= 780 -> 65+ rebates 27 585: 58 391,74 - 27 585 = 30 806,74; /12 -> 2 567,23 (frmTaxRun.frm:469-478). Corrected: 64 whole years on 2027-02-28 (turns 65 on 1 Mar 2027, tax year 2028), primary 17 820: 40 571,74; /12 -> 3 380,98. " +
            Gen29 + ", table p.4",
            2567.23m, 3380.98m,
            c => E14Paye(new DateOnly(1962, 3, 1), c)),
        new("2027 born 1962-02-28 monthly R25000 first pay date", "turns 65 ON 2027-02-28, inside tax year 2027: 65+ on both positions (legacy 781 month bands; corrected age 65 on the year end) -> 58 391,74 - 27 585 = 30 806,74; /12 -> 2 567,23 either way. " +
            Gen29 + ", table p.4",
            2567.23m, 2567.23m,
            c => E14Paye(new DateOnly(1962, 2, 28), c)),
        new("2027 born 1952-02-29 monthly R25000 first pay date (leap-day birthday)", "the 75th birthday falls on 28 Feb 2027 (AddYears clamps 29 Feb to the last day of a non-leap February), inside tax year 2027: 75+ on both positions (legacy 901 month bands) -> 58 391,74 - 30 834 = 27 557,74; /12 -> 2 296,48 either way. " +
            Gen29 + ", table p.4",
            2296.48m, 2296.48m,
            c => E14Paye(new DateOnly(1952, 2, 29), c)),
        new("2027 born 1952-03-01 monthly R25000 first pay date", "legacy 900 month bands -> 75+ a tax year too early (threshold 171 300, tertiary rebate): 27 557,74; /12 -> 2 296,48. Corrected: 74 on 2027-02-28 (turns 75 on 1 Mar 2027), 65-74 band: 30 806,74; /12 -> 2 567,23 (+270,75 = 3 249/12). " +
            Gen29 + ", table p.4",
            2296.48m, 2567.23m,
            c => E14Paye(new DateOnly(1952, 3, 1), c)),
    ];

    /// <summary>E-11 cases: a 25 % directive on remuneration before or after the pension deduction.</summary>
    private static readonly IReadOnlyList<CorrectionCase> E11Cases =
    [
        new("25% directive R1500 pension", "SARS 0,25 × 20 000 (remuneration before the pension deduction) = 5 000,00; legacy 0,25 × (20 000 − 1 500) = 4 625,00 (the percentage applied to taxable income after the deduction, frmTaxRun.frm:1093). " +
            $"{Gen15}",
            4625.00m, 5000.00m,
            c => DirectivePaye(18500m, 20000m, c)),
        new("25% directive no pension", "SARS 0,25 × 20 000 = 5 000,00; legacy 0,25 × 20 000 = 5 000,00 - no retirement deduction, both bases are the same R20 000 (the switch moves nothing here, frmTaxRun.frm:1093). " +
            $"{Gen15}",
            5000.00m, 5000.00m,
            c => DirectivePaye(20000m, 20000m, c)),
    ];

    /// <summary>E-05 cases: the 27,5 % limit and the annual cap on retirement contributions.</summary>
    private static readonly IReadOnlyList<CorrectionCase> E05Cases =
    [
        new("2027 R60000pm 30% contribution", "27,5 % x 720 000 = 198 000 binds (under the 430 000 cap), so 216 000 - 198 000 = 18 000 is added back. SARS annual 79 998 + 0,31 x (522 000 - 383 101) = 123 056,69 - 17 820 = 105 236,69; legacy 79 998 + 0,31 x (504 000 - 383 101) = 117 476,69 - 17 820 = 99 656,69 (delta 5 580,00 = 31 % of the 18 000 excess; frmTaxCodes.frm:166-175 deducts it in full). " +
            Gen5 + ", p.10", 99656.69m, 105236.69m,
            c => E05Paye(2027, 504000m, 216000m, 720000m, c)),
        new("2027 director R2500000 cap430k", "0,275 x 2 500 000 = 687 500 but the 430 000 cap binds, so 500 000 - 430 000 = 70 000 is added back. SARS 666 339 + 0,45 x (2 070 000 - 1 878 601) = 752 468,55 - 17 820 = 734 648,55; legacy 666 339 + 0,45 x (2 000 000 - 1 878 601) = 720 968,55 - 17 820 = 703 148,55 (delta 31 500,00 = 45 % of the 70 000 excess). " +
            Gen5 + ", p.10", 703148.55m, 734648.55m,
            c => E05Paye(2027, 2000000m, 500000m, 2500000m, c)),
        new("2026 director R2500000 cap350k", "the tax year 2026 cap is 350 000 (Income Tax Act s11F(2)(a), RetirementLimits #679), so 150 000 is added back. SARS 644 489 + 0,45 x (2 150 000 - 1 817 001) = 794 338,55 - 17 235 = 777 103,55; legacy 644 489 + 0,45 x (2 000 000 - 1 817 001) = 726 838,55 - 17 235 = 709 603,55 (delta 67 500,00 = 45 % of the 150 000 excess). docs/taxrules/2026.taxrules.json; " +
            Gen5 + " (the 2026 cap by the Act, the guide is 2027's)",
            709603.55m, 777103.55m,
            c => E05Paye(2026, 2000000m, 500000m, 2500000m, c)),
        new("2027 R20000pm 4000pm contribution under both limits", "0,275 x 240 000 = 66 000 and the cap 430 000 both exceed the 48 000 contributed - nothing is disallowed, 0,18 x 192 000 = 34 560 - 17 820 = 16 740,00 either way (the parity pin of the set; frmTaxCodes.frm:166-175). " +
            Gen5 + ", p.10", 16740.00m, 16740.00m,
            c => E05Paye(2027, 192000m, 48000m, 240000m, c)),
    ];

    /// <summary>E-08 cases: the SDL exemption for a company under the R500 000 leviable amount, and its warning.</summary>
    private static readonly IReadOnlyList<CorrectionCase> E08Cases =
    [
        new("R40000 month exempt", "legacy 1 % x 40 000,00 = 400,00 (rptEMP201.Dsr:203, no exemption test); corrected 0,00 - exempt from 2025-04, 12 x 40 000,00 = 480 000,00 leviable, inside the R500 000 of " + GenP7, 400.00m, 0.00m,
            c => SdlOfDeclaredCompany(c, 40000m)),
        new("R45000 month warning after 12 months", "12 x 45 000,00 = 540 000,00 leviable > 500 000 (" + GenP7 + "): off = 1 % charged, no warning sentence = 0,00; on = exempt (SDL 0,00) and 'SDL exemption: trailing 12 months R540 000,00 exceeds R500 000' shown = 1,00", 0.00m, 1.00m,
            c => SdlExemptionWarningShown(c, 45000m)),
    ];

    /// <summary>E-02 cases: the marginal part added unformatted (legacy) against formatted to the cent first.</summary>
    private static readonly IReadOnlyList<CorrectionCase> E02Cases =
    [
        new("2025 65+ R240000.15", "marginal 240 000,15 - 237 101 = 2 899,15; x 26 % = 753,7790; + 42 678 = 43 431,7790 legacy (frmTaxRun.frm:939, no Format) against Format(753,7790) = 753,78 -> 43 431,78 SARS (frmTaxRun.frm:857). docs/taxrules/2025.taxrules.json; " + Gen4, 43431.7790m, 43431.78m,
            c => AnnualBeforeRebate(240000.15m, Tables2025, 66, c)),
        new("2025 75+ R380000.35", "marginal 380 000,35 - 370 501 = 9 499,35; x 31 % = 2 944,7985; + 77 362 = 80 306,7985 legacy (frmTaxRun.frm:899, no Format) against Format(2 944,7985) = 2 944,80 -> 80 306,80 SARS. docs/taxrules/2025.taxrules.json; " + Gen4, 80306.7985m, 80306.80m,
            c => AnnualBeforeRebate(380000.35m, Tables2025, 76, c)),
        new("2026 65+ R520000.05", "marginal 520 000,05 - 512 801 = 7 199,05; x 36 % = 2 591,6580; + 121 475 = 124 066,6580 legacy (frmTaxRun.frm:939, no Format) against Format(2 591,658) = 2 591,66 -> 124 066,66 SARS. docs/taxrules/2026.taxrules.json; " + Gen4, 124066.6580m, 124066.66m,
            c => AnnualBeforeRebate(520000.05m, Tables2026, 70, c)),
        new("2026 75+ R700000.45", "marginal 700 000,45 - 673 001 = 26 999,45; x 39 % = 10 529,7855; + 179 147 = 189 676,7855 legacy (frmTaxRun.frm:899, no Format) against Format(10 529,7855) = 10 529,79 -> 189 676,79 SARS. docs/taxrules/2026.taxrules.json; " + Gen4, 189676.7855m, 189676.79m,
            c => AnnualBeforeRebate(700000.45m, Tables2026, 78, c)),
        new("2027 65+ R250000.25", "marginal 250 000,25 - 245 101 = 4 899,25; x 26 % = 1 273,8050; + 44 118 = 45 391,8050 legacy (frmTaxRun.frm:939, no Format) against Format(1 273,805) = 1 273,81 (half away from zero) -> 45 391,81 SARS. " + Gen4, 45391.8050m, 45391.81m,
            c => AnnualBeforeRebate(250000.25m, Tables2027, 67, c)),
        new("2027 75+ R400000.15", "marginal 400 000,15 - 383 101 = 16 899,15; x 31 % = 5 238,7365; + 79 998 = 85 236,7365 legacy (frmTaxRun.frm:899, no Format) against Format(5 238,7365) = 5 238,74 -> 85 236,74 SARS. " + Gen4, 85236.7365m, 85236.74m,
            c => AnnualBeforeRebate(400000.15m, Tables2027, 76, c)),
        new("2026 65+ monthly R23000.05 first pay date", "annual equivalent 23 000,05 / 1 x 12 = 276 000,60; marginal 276 000,60 - 237 101 = 38 899,60; x 26 % = 10 113,8960; + 42 678 - 26 679 rebates = 26 112,8960; x 1/12 = 2 176,0746 -> Format 2 176,07 legacy (frmTaxRun.frm:948 on the unformatted 939 product). Corrected: 42 678 + 10 113,90 - 26 679 = 26 112,90; /12 = 2 176,075 -> Format 2 176,08 (half away from zero). docs/taxrules/2026.taxrules.json; " + Gen4, 2176.07m, 2176.08m,
            c => PayeCalculator.Calculate(FirstPayDateInput(2026) with { Corrections = c.Engine },
                Tables2026).Paye),
    ];

    /// <summary>
    /// E-03 cases: incomes that fall in the gap between one bracket's top and the next bracket's
    /// floor. The legacy figure is 0 because GapFigure turns the engine's refusal into zero. The
    /// corrected figure takes the upper bracket and can land just below its base, for example 121
    /// 475 + 0,36 × (512 800,50 − 512 801) = 121 474,82. The lambdas read Tables2024 and
    /// Tables2027LegacyRows only when they run, so declaring those tables further down is harmless.
    /// All, however, reads these lists during static initialization, which follows textual order,
    /// so it must stay after them.
    /// </summary>
    private static readonly IReadOnlyList<CorrectionCase> E03Cases =
    [
        new("R237100.50 2024 bracket 2", "gap: IncomeTo 237 100, next IncomeFrom 237 101, so 237 100,50 matches neither. Off: refused. On: bracket 2 = 42 678 + 0,26 × (237 100,50 − 237 101) = 42 678 − 0,13 = 42 677,87. " + E03Ref, 0m, 42677.87m,
            c => GapFigure(237100.50m, 2024, c, false)),
        new("R512800.50 2024 bracket 4", "gap: IncomeTo 512 800, next IncomeFrom 512 801. Off: refused. On: bracket 4 = 121 475 + 0,36 × (512 800,50 − 512 801) = 121 475 − 0,18 = 121 474,82. " + E03Ref, 0m, 121474.82m,
            c => GapFigure(512800.50m, 2024, c, false)),
        new("R245100.995 2027 bracket 2", "the 2027 rows store their tops at .99, so the gap is one cent wide: IncomeTo 245 100,99, next IncomeFrom 245 101. Off: refused. On: bracket 2 = 44 118 + 0,26 × (245 100,995 − 245 101) = 44 118 − 0,0013 → Format \"0.00\" = 44 118,00. " + E03Ref, 0m, 44118.00m,
            c => GapFigure(245100.995m, 2027, c, false)),
        new("R237100.50 2024 with E-04 also on", "the pair is the SARS figure: E-03 takes bracket 2 AND E-04 moves the base to the floor 237 100, so 42 678 + 0,26 × (237 100,50 − 237 100) = 42 678 + 0,13 = 42 678,13. Off here is E-04 alone, which still refuses. " + E03Ref, 0m, 42678.13m,
            c => GapFigure(237100.50m, 2024, c, true)),
    ];

    /// <summary>
    /// Tax year 2027's brackets with each top stored at .99, as the legacy table keeps them.
    /// </summary>
    private static TaxTables Tables2027LegacyRows { get; } = new(new TaxYear(2027),
        [
            new TaxBracket(0m, 245_100.99m, 0m, 18m),
            new TaxBracket(245101m, 383_100.99m, 44118m, 26m),
            new TaxBracket(383101m, 530_200.99m, 79998m, 31m),
            new TaxBracket(530201m, 695_800.99m, 125599m, 36m),
            new TaxBracket(695801m, 887_000.99m, 185215m, 39m),
            new TaxBracket(887001m, 1_878_600.99m, 259783m, 41m),
            new TaxBracket(1_878_601m, 99_999_999.99m, 666339m, 45m),
        ],
        17820m, 9765m, 3249m, 99000m, 153250m, 171300m, 364m, 246m, 17712m,
        27.5m);

    /// <summary>
    /// Tax year 2024's brackets with whole-rand tops, leaving a one-rand gap before each next
    /// bracket's floor.
    /// </summary>
    private static readonly TaxTables Tables2024 = new(new TaxYear(2024),
        [
            new TaxBracket(0m, 237100m, 0m, 18m),
            new TaxBracket(237101m, 370500m, 42678m, 26m),
            new TaxBracket(370501m, 512800m, 77362m, 31m),
            new TaxBracket(512801m, 673000m, 121475m, 36m),
            new TaxBracket(673001m, 857900m, 179147m, 39m),
            new TaxBracket(857901m, 1_817_000m, 251258m, 41m),
            new TaxBracket(1_817_001m, 99_999_999.99m, 644489m, 45m),
        ],
        17235m, 9444m, 3145m, 95750m, 148217m, 165689m, 364m, 246m, 17712m,
        27.5m);

    /// <summary>E-18 cases: a 2017 pension deduction (4001, R1234.56) with a co-contribution (4472, R100.40) folded into it.</summary>
    private static readonly IReadOnlyList<CorrectionCase> E18Cases =
    [
        new("2018 folded 4001 1 234,56 + 4472 100,40", "fold sum 1 234,56 + 100,40 = 1 334,96. Legacy: Format \"######0\" (frmIRP5_IT3_AS.frm:5866-5869) -> 1 335,00 (the 96 cents drop). Corrected: 1 334,96, the rand-and-cent figure every other certificate line carries (the fold's own 4472 line keeps :5871's two decimals). 2027/PAYE-AE-06-G08-tax-certificates-2027.pdf p.6 lists the 4001-4589 completion rules (\"All numeric fields must be completed from right to left\") and no rand/cent rounding rule; the BRS validations are referenced (p.5, section 3.4) but not in the repository. See docs/corrections/E-18.md",
            1335m, 1334.96m,
            c => Folded4001Line(c)),
    ];

    /// <summary>E-19 cases: two union funds - A (4003, R500.00) and B (4473, R300.00) - on one employee; the folded 4003 line's clearance number is the defect.</summary>
    private static readonly IReadOnlyList<CorrectionCase> E19Cases =
    [
        new("2018 folded 4003, funds A (R500) and B (R300)", "fold total 500,00 + 300,00 = 800,00 either way. Legacy: one 4003 line wearing the LAST union row's clearance, fund B's (frmIRP5_IT3_AS.frm:5929) -> fund A's own clearance certifies 0,00. Corrected: one 4003 line per fund, fund A's R500 under A's number and fund B's R300 under B's. " +
            Cert6 + " §3.3 item xxvi C II lists the codes that may only appear once and EXCLUDES deduction/contribution codes 4001 to 4589 - repeated 4003 lines are valid. The guide says nothing else about fund clearance numbers. " +
            "See docs/corrections/E-19.md", 0m, 500m,
            c => Folded4003OwnFundAmount(c)),
    ];

    /// <summary>E-21 cases: an active employee's 4149 total with digits below the cent.</summary>
    private static readonly IReadOnlyList<CorrectionCase> E21Cases =
    [
        new("2018 active 4149 = 300 + 60 + 30,0015", "total 300,00 + 60,00 + 30,0015 = 390,0015. Legacy: Format \"# ### ##0.000\" for an active employee (frmIRP5_IT3_AS.frm:6062, :6080) -> 390,002, a third decimal on a money field. Corrected (#852): 390,0015 - the exact sum carried at four decimals, rounded once, for every status. " +
            Cert6 + " (code 4149, the §3.3 completion rules); the BRS that validates amounts is not in the repository. " +
            "See docs/corrections/E-21.md", 390.002m, 390.0015m,
            c => ActiveTotalTax4149(c)),
        new("2018 active 4149 with SDL 30,0049 (the half-cent)", "total 300,00 + 60,00 + 30,0049 = 390,0049. Legacy: Format \"# ### ##0.000\" -> 390,005, which reads 390,01 at the cent - the third decimal rounding shifts the money figure a cent (390,0049 -> 390,005 -> 390,01). Corrected (#852): 390,0049, the exact sum rounded ONCE at four decimals - 390,00 at the cent. " +
            "See docs/corrections/E-21.md", 390.005m, 390.0049m,
            c => ActiveTotalTax4149(c, 3000.49m)),
    ];

    /// <summary>
    /// Every catalogue entry, in defect order.
    /// </summary>
    public static IReadOnlyList<CorrectionEntry> All { get; } =
    [
        Entry("E-01", "All money in the tax path is Single, a 32-bit float. Above about R131 000 a year cents cannot be represented.", CorrectionArea.Record,
            "2027/PAYE-GEN-01-G21-employers-guide-2027.pdf p.1 ff. (computed-PAYE rounding; exact page in E-01.md)", []),
        Entry("E-02", "Rounding is done by formatting to text and reading back, inconsistently between age branches.", CorrectionArea.Engine,
            $"{Gen4} (the PAYE bracket table; the marginal part's Format, see E-02.md)", E02Cases),
        Entry("E-03", "Bracket table has gaps between IncomeTo and the next IncomeFrom. An annualised income that lands in a gap matches no bracket, and module-level variables are not reset.", CorrectionArea.Engine,
            "2027/PAYE-GEN-01-G21-employers-guide-2027.pdf p.4 (rates table; bracket-contiguity rule)", E03Cases),
        Entry("E-04", "Bracket base is annual − IncomeFrom where IncomeFrom is the previous top plus one.", CorrectionArea.Engine,
            $"{Gen4} (the PAYE bracket table; the floors are IncomeFrom − 1, see E-04.md)", E04Cases),
        Entry("E-05", "Retirement deductions reduce taxable income in full. No 27.5 percent or R350 000 cap.", CorrectionArea.Engine,
            $"{Gen5} (retirement fund contributions, the 27,5 % / annual cap rule - see also p.10; cases in E-05.md)", E05Cases),
        Entry("E-06", "Real lump sums and directors have no logic. Only the annual bonus path exists.", CorrectionArea.Engine,
            $"{Gen16}, p.23 (a lump sum is taxed per its SARS directive and reported under 3901 / 4115; worked examples in E-06.md)", E06Cases),
        Entry("E-07", "ETI is calculated and stored but never offset against PAYE.", CorrectionArea.Record,
            "2027/PAYE-GEN-01-G21-employers-guide-2027.pdf p.1 ff. (ETI incentive offset; exact page in E-07.md)", []),
        Entry("E-08", "SDL is 1 percent of taxable income in reports, no exemption threshold.", CorrectionArea.Statutory,
            $"{GenP7} (SDL exemption, R500 000 leviable amount; cases in E-08.md)", E08Cases),
        Entry("E-09", "Daily pay cycle: empty period branch, and a byte variable set to 365 overflows.", CorrectionArea.Record,
            "2027/PAYE-GEN-01-G21-employers-guide-2027.pdf p.1 ff. (pay-period portions; exact page in E-09.md)", []),
        Entry("E-10", "Year-end SITE/PAYE split routine is dead code.", CorrectionArea.Record,
            "2027/PAYE-GEN-01-G21-employers-guide-2027.pdf p.1 ff. (year-end reconculation; exact page in E-10.md)", []),
        Entry("E-11", "Tax directive applies a percentage to the current period's taxable income - after the retirement deductions; the guide applies it prior to those deductions, still this period only.", CorrectionArea.Engine,
            $"{Gen15} (tax directives, prior to considering allowable deductions; worked examples in E-11.md)", E11Cases),
        Entry("E-12", "Date handling depends on the regional short-date format and on pay dates being month-ends.", CorrectionArea.Record,
            "2027/PAYE-GEN-01-G21-employers-guide-2027.pdf p.1 ff. (period portions; exact page in E-12.md)", []),
        Entry("E-13", "Formulas evaluated by Jet SQL; one parser compares numbers as strings.", CorrectionArea.Record,
            null, []),
        Entry("E-14", "Age is computed from month and year differences, not birthdays.", CorrectionArea.Engine,
            $"{Gen29} (the 65/75 tax-period age rule; the 2027/28 table p.4, cases in E-14.md)", E14Cases),
        Entry("E-15", "Second-pass tools consume or re-write the medical tax credit via the tax_run liability-accrual columns instead of the credit chain, double-counting the chain in LiabilityBeforeTaxCredit.", CorrectionArea.Record,
            "2027/PAYE-GEN-01-G21-employers-guide-2027.pdf p.1 ff. (medical scheme fees credit; exact page in E-15.md)", []),
        Entry("E-16", "Reserved — two unresolved legacy certificate cases (2018 code 4473 stored in income; 2021 duplicate 3699), not pursued under the forward-only ruling.", CorrectionArea.Record,
            $"{Cert} (source-code sections; exact page in E-16.md)", []),
        Entry("E-17", "The 2021 tax-year COVID-19 SDL relief window (pay dates 1 May–31 Aug 2020) is hard-coded in the certificate compile: 4142 excludes those months with no table behind them.", CorrectionArea.Record,
            $"{Gen} (SDL; exact page in E-17.md)", []),
        Entry("E-18", "The 4001 deduction line, when the 4472 medical line folds into it (2017+), is rewritten as the WHOLE number of 4001+4472 (Format \"######0\"), losing the cents.", CorrectionArea.Statutory,
            $"{Cert6} (code 4001/4472, the section-3.3 completion rules; see E-18.md)", E18Cases),
        Entry("E-19", "The folded 4003 line takes the clearance number of the LAST union row, not its own.", CorrectionArea.Statutory,
            $"{Cert6} (code 4003/4473, the section-3.3 once-only rule excludes codes 4001-4589; see E-19.md)", E19Cases),
        Entry("E-20", "\"Labour Broker\" is compared without its space, so labour-broker employees take the non-active PAYE/SDL split branch.", CorrectionArea.Record,
            $"{Cert} (employer/deemer; exact page in E-20.md)", []),
        Entry("E-21", "4149 is saved at three decimals for an active employee and two for a non-active one (sub-cent digits on a money field); V9 carries the total at four decimals (#852, ruling on #648).", CorrectionArea.Statutory,
            $"{Cert6} (code 4149, the section-3.3 completion rules; the BRS is not in the repository; see E-21.md)", E21Cases),
        Entry("E-22", "The certificate compile's 3697/3698 recode runs `WHERE IRP5Code='3697' OR IRP5Code='3698' AND LinkedEmployee = …`: AND binds first, so the 3697 half touches every employee's rows, not the one being compiled (legacy only; V9 does not reproduce it).", CorrectionArea.Record,
            $"{Cert} (source codes 3697/3698; exact page in E-22.md)", []),
    ];
}
