/*
 * Drives the pay-run jobs of PayRun against throwaway company files built by the CompanyFiles
 * helpers, then reads the written payroll rows back with SQL to check the amounts. PaidFebruary is
 * the shared fixture: it adds two employees and runs Initialise then TaxRun for January and then
 * February, so later checks see two months of year-to-date figures; StatutoryTests reuses it.
 * MonthlyPaye recomputes the expected PAYE by hand, apart from the engine. Accept needs a prior
 * TaxRun and closes the period so that Initialise and TaxRun throw, and Reopen undoes that close.
 */
using TeldeFen.Core;
using TeldeFen.Engine;
using TeldeFen.Store;
using Xunit;
using static TeldeFen.Tests.Core.CompanyFiles;

namespace TeldeFen.Tests.Core;

/// <summary>The pay-run jobs as the App calls them: initialise, tax run, accept and re-open.</summary>
public sealed class PayRunTests
{
    /// <summary>
    /// PAYE by hand from the 2026 tables for an employee under 65 on a flat monthly salary: the
    /// annual equivalent is the salary times 12 in every month of the year.
    /// </summary>
    internal static decimal MonthlyPaye(decimal annual, decimal from, decimal fixedAmount, decimal percent) =>
        Math.Round((fixedAmount + percent / 100m * (annual - from) - 17235m) / 12m, 2, MidpointRounding.AwayFromZero);

    /// <summary>E1 earns R30 000; E2 earns R15 000 less a R1 000 pension before tax. January and
    /// February 2026 are initialised and taxed.</summary>
    internal static (CompanyStore Store, long E1, long E2, long Jan, long Feb) PaidFebruary(bool levy = false)
    {
        // The store is handed back to the caller, which owns and disposes it, so there is no using
        // here.
        var store = Create();
        var e1 = Employee(store, "E1", 30000m);
        var e2 = Employee(store, "E2", 15000m, pension: 1000m);
        if (levy)
        {
            // Only E1 gets the 12.50 levy deduction; both setup rows carry the type COUNCIL LEVY,
            // so the deduction can be matched to a council by its type.
            Exec(store, """
                INSERT INTO employee_deduction (employee_id, deduction_type, d_unit, d_times, show_on_paysheet, frequency)
                VALUES ($e, 'COUNCIL LEVY', 12.50, 1, 1, 'R');
                INSERT INTO bargaining_council_setup (name, code, type, legacy_order) VALUES ('CL', 'CL', 'COUNCIL LEVY', 0), ('TCL', 'TCL', 'COUNCIL LEVY', 1);
                """, ("$e", e1));
        }

        var jan = PayDate(store, new DateOnly(2026, 1, 31));
        var feb = PayDate(store, new DateOnly(2026, 2, 28));
        // January must be taxed before February: the tax run is cumulative, so February's PAYE
        // depends on January's year-to-date figures.
        foreach (var payDate in new[] { jan, feb })
        {
            PayRun.Initialise(store, payDate);
            PayRun.TaxRun(store, payDate);
        }

        return (store, e1, e2, jan, feb);
    }

    /// <summary>
    /// Sums the total column of one employee's lines with the given description on one pay date,
    /// the date being compared as ISO text such as 2026-02-28.
    /// </summary>
    private static decimal Line(CompanyStore store, long employee, string date, string description) =>
        Money(store, "SELECT SUM(total) FROM payroll_line WHERE employee_id = $e AND pay_date = $d AND description = $t",
            ("$e", employee), ("$d", date), ("$t", description));

    [Fact]
    public void Initialise_writes_the_template_lines_the_taxable_list_and_UIF()
    {
        using var store = Create();
        var e1 = Employee(store, "E1", 30000m);
        var e2 = Employee(store, "E2", 15000m, pension: 1000m);
        var payDate = PayDate(store, new DateOnly(2026, 2, 28));

        var report = PayRun.Initialise(store, payDate);

        // No employee may be skipped, or the sums below would miss lines.
        Assert.All(report.Employees, e => Assert.Empty(e.SkippedReasons));
        Assert.Equal(30000m, Line(store, e1, "2026-02-28", "BASIC SALARY"));
        // Initialise alone writes the PAYE line at zero; only TaxRun fills it in.
        Assert.Equal(0m, Line(store, e1, "2026-02-28", "PAYE"));
        // E2's taxable figure is the 15 000 salary less the 1 000 pension, which is 14 000.
        Assert.Equal(14000m, Money(store, "SELECT SUM(total) FROM payroll_detail_tax WHERE employee_id = $e", ("$e", e2)));
        // UIF: 1 % of the flagged salary, capped at 1 % of the R17 712 ceiling.
        Assert.Equal(177.12m, Line(store, e1, "2026-02-28", "UIF"));
        // E2's UIF is 1 % of the full 15 000, not of the 14 000 left after the pension, and it
        // sits under the 177.12 cap.
        Assert.Equal(150.00m, Line(store, e2, "2026-02-28", "UIF"));
    }

    [Fact]
    public void TaxRun_writes_PAYE_from_the_2026_tables_and_skips_a_year_without_rules()
    {
        var (store, e1, e2, _, _) = PaidFebruary();
        using var _store = store;
        // E1: 360 000 a year falls in the bracket from 237 101, so 42 678 + 26 % of 122 899 = 74
        // 631.74, less the 17 235 rebate = 57 396.74, and a twelfth of that is 4 783.06.
        var e1Paye = MonthlyPaye(360000m, 237101m, 42678m, 26m);
        // E2: 14 000 x 12 = 168 000 falls in the first bracket; 18 % is 30 240, less 17 235 is 13
        // 005, and a twelfth is 1 083.75.
        var e2Paye = MonthlyPaye(168000m, 0m, 0m, 18m);
        Assert.Equal(4783.06m, e1Paye);

        // The cumulative method: February's PAYE is the year-to-date liability less January's.
        foreach (var date in new[] { "2026-01-31", "2026-02-28" })
        {
            // With the same salary in both months, the cumulative method gives the same PAYE each
            // month.
            Assert.Equal(e1Paye, Line(store, e1, date, "PAYE"));
            Assert.Equal(e2Paye, Line(store, e2, date, "PAYE"));
        }

        // 2026-03-31 is in tax year 2027, which the file holds no rules for.
        var march = PayDate(store, new DateOnly(2026, 3, 31));
        // Only E1 is initialised for March, so the report holds exactly one employee.
        PayRun.Initialise(store, march, [e1]);
        var report = PayRun.TaxRun(store, march);
        var skipped = Assert.Single(report.Employees);
        // The skip comes back as a row with Computed false, not as an exception.
        Assert.Equal((e1, false, TaxRunSkipReason.MissingTaxYear), (skipped.EmployeeId, skipped.Computed, skipped.SkipReason));
    }

    [Fact]
    public void TaxRun_takes_the_medical_credit_the_ledger_carries_into_the_period()
    {
        using var store = Create();
        var e1 = Employee(store, "E1", 30000m);
        // The January ledger row gives a 728 credit, of which 700 was used, leaving 28 available
        // to carry forward.
        Exec(store, """
            INSERT INTO company_medical_setup (medical_aid) VALUES (1);
            INSERT INTO payroll_medical_tax_credit (employee_id, pay_date, tax_year, beneficiaries, total_medical,
                company_contribution, tax_credit, tax_credit_used, tax_credit_available)
            VALUES ($e, '2026-01-31', 2026, 2, 3000, 0, 728, 700, 28);
            """, ("$e", e1));
        var feb = PayDate(store, new DateOnly(2026, 2, 28));
        PayRun.Initialise(store, feb);

        // Expected February PAYE: 4 783.06 - 728 - 28 = 4 027.06.
        var report = PayRun.TaxRun(store, feb);

        // Two beneficiaries: 2 x R364 this month, plus the R28 left over from January.
        Assert.Equal(4783.06m - 728m - 28m, Assert.Single(report.Employees).Paye);
    }

    [Fact]
    public void Accept_snapshots_and_locks_the_period_and_Reopen_restores_it()
    {
        var (store, e1, e2, _, feb) = PaidFebruary();
        using var _store = store;
        // E1's loan has an instalment of 500 against a 2 000 balance.
        Exec(store, "INSERT INTO employee_loan (employee_id, loan_type, installment, balance, start_date) VALUES ($e, 'STAFF LOAN', 500, 2000, '2025-01-01')", ("$e", e1));
        // E2 is left out of the re-initialise, so no instalment of this loan is deducted from E2.
        Exec(store, "INSERT INTO employee_loan (employee_id, loan_type, installment, balance, start_date) VALUES ($e, 'BURSARY', 100, 900, '2025-01-01')", ("$e", e2));
        // Re-initialising E1 picks up the new loan line, and a TaxRun has to follow before Accept
        // will run.
        PayRun.Initialise(store, feb, [e1]);
        PayRun.TaxRun(store, feb);
        var folder = Path.Combine(NewFolder(), "period");

        // Accept writes the period snapshot under the folder, takes the instalment off the loan
        // balance and closes the pay date.
        PayRun.Accept(store, feb, folder);

        Assert.True(File.Exists(PayRun.PeriodSnapshotFile(store, feb)));
        Assert.Null(PayRun.VerifyPeriodSnapshot(store, feb));
        // 2 000 - 500 = 1 500 after one accepted instalment.
        Assert.Equal(1500m, Money(store, "SELECT balance FROM employee_loan WHERE employee_id = $e", ("$e", e1)));
        Assert.Equal(900m, Money(store, "SELECT balance FROM employee_loan WHERE employee_id = $e", ("$e", e2)));
        // A closed pay date refuses both jobs until it is re-opened.
        Assert.Throws<PayDateClosedException>(() => PayRun.Initialise(store, feb));
        Assert.Throws<PayDateClosedException>(() => PayRun.TaxRun(store, feb));

        // Reopen clears period_closed and puts the loan balance back to 2 000, while the STAFF
        // LOAN payroll line of 500 stays in place.
        PayRun.Reopen(store, feb);

        Assert.Equal(0L, Scalar(store, "SELECT period_closed FROM pay_date WHERE id = $id", ("$id", feb)));
        Assert.Equal(2000m, Money(store, "SELECT balance FROM employee_loan WHERE employee_id = $e", ("$e", e1)));
        Assert.Equal(500m, Line(store, e1, "2026-02-28", "STAFF LOAN"));
    }

    [Fact]
    public void Accept_is_refused_before_the_tax_run()
    {
        using var store = Create();
        Employee(store, "E1", 30000m);
        var payDate = PayDate(store, new DateOnly(2026, 2, 28));
        PayRun.Initialise(store, payDate);

        // Without a tax run, Accept throws and the pay date stays open.
        Assert.Throws<InvalidOperationException>(() => PayRun.Accept(store, payDate, NewFolder()));
        Assert.Equal(0L, Scalar(store, "SELECT period_closed FROM pay_date"));
    }

    [Fact]
    public void PayeInput_reads_year_to_date_figures_and_the_inputs_a_run_pinned()
    {
        var (store, e1, e2, _, _) = PaidFebruary();
        using var _store = store;
        // A later edit of the master must not change the run already made (Migrations v17).
        Exec(store, "UPDATE employee SET date_of_birth = '1950-01-01' WHERE id = $e", ("$e", e1));
        using var queries = new PayeInputQueries(store);

        // February was run, so its inputs come from what that run pinned and not from the edited
        // master.
        var pinned = queries.ForPayDate(e1, new DateOnly(2026, 2, 28));
        var pension = queries.ForPayDate(e2, new DateOnly(2026, 2, 28));

        Assert.Equal(new DateOnly(1985, 6, 15), pinned.DateOfBirth);
        // Taxable income to date covers both months (60 000), but PAYE paid to date is only
        // January's 4 783.06, so the period being computed is left out of it.
        Assert.Equal((60000m, 30000m, 4783.06m, 2), (pinned.TaxableIncomeYtd, pinned.TaxableIncomeThisPeriod, pinned.PayePaidYtd, pinned.PayDatesToDate));
        // For E2: 14 000 x 2 = 28 000 taxable, 1 000 x 2 = 2 000 in retirement contributions, and
        // 15 000 x 2 = 30 000 before those contributions.
        Assert.Equal((28000m, 2000m, 30000m), (pension.TaxableIncomeYtd, pension.RetirementContributionsYtd, pension.RemunerationBeforeRetirementYtd));
        Assert.Equal(RoundingMode.Exact, pinned.RoundingMode);
        // March has had no run, so its inputs read the master's new date of birth.
        Assert.Equal(new DateOnly(1950, 1, 1), queries.ForPayDate(e1, new DateOnly(2026, 3, 31)).DateOfBirth);
    }
}
