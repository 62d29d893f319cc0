using System.Globalization;
using Microsoft.Data.Sqlite;
using TeldeFen.Engine;
using TeldeFen.Importer;
using TeldeFen.Store;
using TeldeFen.TaxRules;

namespace TeldeFen.Core;

/// <summary>
/// Code review fixes, second batch. Each item is kept visible: a defect is corrected
/// only where the corrected value is the one the legacy genearnings path
/// (modGenEarnings.bas) would have produced, with a dated entry in
/// companycodeplan/findings/decisions.md; any place where the legacy behaviour is
/// observably wrong and no decision has been granted carries an F-NNN entry and keeps
/// the legacy value.
/// </summary>
public static class PayRun
{
    /// <summary>
    /// PAYE IRP5 code, shared by the PAYE row written at zero and the LUMPSUM TAX rows.
    /// </summary>
    private const long PayeIrp5Code = 4102L;
    private const string DailyCycleSkipReason = "daily-cycle-not-supported";
    /// <summary>
    /// UIF code, used for the deduction line, the detail row and the CO UIF row alike.
    /// </summary>
    private const long UifCode = 1000L;

    /// <summary>
    /// Initialise Pay Roll for one pay date, against the legacy single-table contract:
    /// templates are read from employee_earning and employee_deduction only (no
    /// employee_deduction_type), so multi-column employees surface as a warning line
    /// rather than being silently imported. The medical step
    /// (frmPayRoll.frm:1773-1793) is part of Initialise, because it depends on the
    /// deduction and earning templates and runs before the tax run. UIF
    /// (set_UIF_deduction, frmPayRoll.frm:1796-1801) is part of Initialise too; a pay
    /// date whose year has no tax rules gets a warning line instead of a UIF row
    /// (finding F-035).
    /// </summary>
    public static InitialiseReport Initialise(
        CompanyStore store,
        long payDateId,
        IReadOnlyList<long>? employeeIds = null)
    {
        ArgumentNullException.ThrowIfNull(store);

        var (cycleId, payDate, periodClosed) = ReadPayDate(store, payDateId);
        if (periodClosed)
        {
            throw new PayDateClosedException(payDateId, payDate);
        }

        PayDateLocks.EnsureBiAnnualOpen(store, payDateId, payDate);

        var payDateText = payDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var rounding = PayDateRoundingMode(store, payDateId);
        var (cycle, cycleDays) = ReadPayCycle(store, cycleId);
        var cycleSkipReason = cycle == PayCycle.Daily ? DailyCycleSkipReason : null;
        // HourlyEmployees.bas:257-299 calls IntCalendarDaysTimes after AddDeductions
        // and HourlyEmployees.bas:161-166 calls IntLeaveDaysTimes before it. Both use
        // the exact calendar days through Money.Round3, not LegacyRoundThree.
        var periodStart = cycleDays > 0
            ? payDate.AddDays(-(cycleDays - 1))
            : PeriodStart(cycle, payDate);
        var skipped = new List<string>();
        var employeeEntries = new List<InitialiseEmployeeReport>();

        using (var tx = store.Connection.BeginTransaction())
        {
            // Every write in this loop and in the medical and UIF steps shares one transaction.
            // One failure rolls back the whole pay date.
            foreach (var (employeeId, preSkipReasons) in EmployeesForInitialise(
                store, cycleId, payDate, periodStart, employeeIds))
            {
                // The daily-cycle reason is put first, so that every employee on a daily cycle is
                // skipped regardless of its employment window.
                var skipReasons = cycleSkipReason == null
                    ? preSkipReasons
                    : new[] { cycleSkipReason }.Concat(preSkipReasons).ToArray();
                if (skipReasons.Count > 0)
                {
                    // Employment window (HourlyEmployees.bas:192): the template is
                    // not applied to an employee outside START..END. F-029.
                    skipped.Add(
                        $"employee {employeeId.ToString(CultureInfo.InvariantCulture)}: skipped, " +
                        string.Join(", ", skipReasons));
                    employeeEntries.Add(new InitialiseEmployeeReport(
                        employeeId, 0, skipReasons, Array.Empty<string>()));
                    continue;
                }

                // Earlier rows for this employee and pay date are cleared first, so rerunning
                // Initialise replaces the rows rather than adding to them.
                DeletePayroll(store, employeeId, payDateText);

                var notBlank = new List<string>();
                var taxable = FillEarningsTemplate(
                    store,
                    employeeId,
                    payDateText,
                    rounding,
                    notBlank);
                // AddDeductions selects any type named PAYE before filling the template,
                // but assigns PayValue only when EmployeeDeductions is non-empty
                // (HourlyEmployees.bas:219-247). Legacy can therefore emit a PAYE type row
                // with clean() zero after fill-in-blanks.
                taxable.AddRange(FillDeductionsTemplate(
                    store,
                    employeeId,
                    payDateText,
                    rounding,
                    notBlank,
                    HasTemplate(store, employeeId)));
                // The taxable list is written only after both templates have been filled. It
                // includes the negative before-tax deduction rows.
                FillTaxableList(store, employeeId, payDateText, taxable, rounding);

                // The count is taken before loans are processed. Each loan line is then added by
                // hand, so the count equals the rows in payroll_line for the date.
                var templateLines = CountTemplateLines(store, employeeId, payDateText);
                // The list is materialised because LoansOf keeps a reader open. Iterating it
                // lazily while inserting would leave a command active on the same connection.
                foreach (var loan in LoansOf(store, employeeId).ToList())
                {
                    if (loan.IsSavingWithdrawal)
                    {
                        skipped.Add(
                            Line(employeeId, loan.Id, loan.Description,
                                "skipped here, saving withdrawal (Check_Loans IsSavingWithdrawal filter); written as an earning by the template fill"));
                        continue;
                    }

                    // Verified against frmPayRoll.frm:481-515: the query adds LOANS whose start is on or
                    // before gPayDate and that have not ended or whose end is on or after gPayDate. A
                    // loan written between cycles is due on the next period's pay date, not every period.
                    if (loan.StartDate is { } started && started > payDate)
                    {
                        skipped.Add(Line(employeeId, loan.Id, loan.Description,
                            $"skipped, starts {started:yyyy-MM-dd} after the pay date (Check_Loans StartDate <= gPayDate)"));
                        continue;
                    }

                    if (loan.EndDate is { } ended && ended < payDate)
                    {
                        skipped.Add(Line(employeeId, loan.Id, loan.Description,
                            $"skipped, ended {ended:yyyy-MM-dd} before the pay date (Check_Loans EndDate >= gPayDate)"));
                        continue;
                    }

                    if (loan.Balance <= 0m)
                    {
                        // gblCalcOK := false from InsertLoanDeduction; no line written.
                        skipped.Add(Line(employeeId, loan.Id, loan.Description,
                            "skipped, balance is not positive (CalcInstallment returns 0)"));
                        continue;
                    }

                    // CalcInstallment (Module1.bas:953-983): capped by the balance still due.
                    var amount = LoanInstalmentAmount(loan.Instalment, loan.Balance);
                    // The duplicate check matches on description only, so two loans with the same
                    // type name produce a single line per pay date.
                    if (ExistingLoanLinePresent(store, employeeId, payDate, loan.Description))
                    {
                        skipped.Add(Line(employeeId, loan.Id, loan.Description,
                            "skipped, a line for this description is already on the pay date"));
                        continue;
                    }

                    // frmPayRoll.frm:3176-3180 adds amount as unit and 1 as times. Its
                    // generic PAYE branch (3787-3815) reads LOANS.INTEREST for PAYE-002,
                    // but no instalment write sets Interest, so that path stays latent;
                    // preserving it is therefore the inactive legacy value, not a pass,
                    // finding F-036.
                    InsertDeductionLine(store, employeeId, payDate, loan.Description, amount);
                    // UpdateEmployeeLoans is a no-op for a null start month and expiry layout
                    // (EmployeeFuctions.bas:297-342): the instalment is posted but the balance
                    // is NOT moved until the period is accepted.
                    templateLines += 1;
                    skipped.Add(Line(employeeId, loan.Id, loan.Description,
                        $"deduction {amount.ToString("0.00", CultureInfo.InvariantCulture)} (instalment, capped by the balance still due)"));
                }

                // Formula rows are applied after all template and loan lines, so they can see
                // every line written for the employee.
                notBlank.AddRange(PayRunFormulas.Apply(store, payDateId, employeeId));

                employeeEntries.Add(new InitialiseEmployeeReport(
                    employeeId,
                    templateLines,
                    Array.Empty<string>(),
                    notBlank));
                skipped.Add(
                    $"employee {employeeId.ToString(CultureInfo.InvariantCulture)}: {templateLines.ToString(CultureInfo.InvariantCulture)} payroll lines written, " +
                    $"{taxable.Count.ToString(CultureInfo.InvariantCulture)} taxable rows" +
                    (notBlank.Count > 0
                        ? $", {notBlank.Count.ToString(CultureInfo.InvariantCulture)} formula row note(s) (see the report)"
                        : string.Empty));
            }

            // The UIF step runs after the medical step (frmPayRoll.frm:1770-1801).
            // Keep this order for report and failure parity.
            var ledgerEmployees = employeeEntries
                .Where(e => e.SkippedReasons.Count == 0)
                .Select(e => e.EmployeeId)
                .ToList();
            var medicalWritten = MedicalStep(store, tx, payDateId, ledgerEmployees);
            if (medicalWritten > 0)
            {
                skipped.Add(
                    "medical step: " +
                    medicalWritten.ToString(CultureInfo.InvariantCulture) +
                    " employee(s) written (frmPayRoll.frm:1773-1793)");
            }
            foreach (var employeeId in ledgerEmployees)
            {
                if (TrySaveUif(store, tx, payDateId, employeeId, out var uif, out var reason))
                {
                    skipped.Add(
                        $"employee {employeeId.ToString(CultureInfo.InvariantCulture)}: UIF {uif.ToString("0.00", CultureInfo.InvariantCulture)} (DoUIF, code 1000, employee and employer)");
                }
                else
                {
                    skipped.Add($"employee {employeeId.ToString(CultureInfo.InvariantCulture)}: {reason}");
                }
            }
            tx.Commit();
            return new InitialiseReport(skipped) { Employees = employeeEntries };
        }
    }

    /// <summary>
    /// Employees on the pay date's cycle, plus the per-employee skip reasons. The
    /// window check uses DATE_TERMINATED
    /// (HourlyEmployees.bas:192: only when PayDate &lt;= DATE_TERMINATED). Verified
    /// by the parity harness (companycodeplan/ledger/hitl-decisions.md, F-029).
    /// </summary>
    private static IEnumerable<(long EmployeeId, IReadOnlyList<string> SkipReasons)>
        EmployeesForInitialise(
            CompanyStore store,
            long cycleId,
            DateOnly payDate,
            DateOnly periodStart,
            IReadOnlyList<long>? employeeIds)
    {
        string sql;
        (string, object?)[] parameters;
        // An empty or null list selects the whole cycle. A non-empty list is taken as given,
        // without the cycle filter.
        if (employeeIds is { Count: > 0 })
        {
            sql = "SELECT id, date_joined, date_terminated, status FROM employee" +
                  " WHERE id IN (" + string.Join(",", employeeIds.Select((_, i) => "$e" + i)) + ") ORDER BY id";
            parameters = employeeIds.Select((id, i) => ("$e" + i, (object?)id)).ToArray();
        }
        else
        {
            sql = "SELECT id, date_joined, date_terminated, status FROM employee WHERE pay_cycle_id = $c ORDER BY id";
            parameters = new (string, object?)[] { ("$c", cycleId) };
        }

        var rows = Query(store, sql, reader =>
            (reader.GetInt64(0), ParseDate(reader, 1), ParseDate(reader, 2),
                reader.IsDBNull(3) ? string.Empty : reader.GetString(3)), parameters);

        foreach (var (employeeId, dateJoined, dateTerminated, status) in rows)
        {
            var skips = new List<string>();
            // The employment window (HourlyEmployees.bas:192): a first pay date equal to
            // the join date is processed, and an employee terminated on or after the start
            // of the period is processed too; both use the exact day, not a month.
            if (dateJoined is { } joined && joined > payDate)
            {
                skips.Add("not-yet-joined");
            }

            // An employee terminated on the period start or later is still processed. Only
            // termination strictly before the start skips them.
            if (dateTerminated is { } terminated && terminated < periodStart)
            {
                skips.Add("terminated-before-period");
            }

            // The status match is exact and case-sensitive. Only "Archived" is skipped.
            if (string.Equals(status, "Archived", StringComparison.Ordinal))
            {
                // No legacy twin (F-014).
                skips.Add("archived");
            }

            yield return (employeeId, skips);
        }
    }

    /// <summary>
    /// A missing pay_cycle row gives the default tuple, which is a null cycle and 0 days, so
    /// PeriodStart falls back to the month.
    /// </summary>
    private static (PayCycle? Cycle, int CycleDays) ReadPayCycle(CompanyStore store, long cycleId)
    {
        return Query(store,
            "SELECT type, cycle_days FROM pay_cycle WHERE id = $id",
            reader => (ParseCycleSafe(reader.GetString(0)),
                reader.IsDBNull(1) ? 0 : (int)reader.GetInt64(1)),
            ("$id", cycleId))
            .FirstOrDefault();
    }

    /// <summary>
    /// Unparseable type text becomes null instead of throwing, which routes the period start to the
    /// monthly rule.
    /// </summary>
    private static PayCycle? ParseCycleSafe(string text)
    {
        try
        {
            return PayCycleInfo.Parse(text);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Weekly spans 7 days and bi-weekly spans 14. Monthly, daily, an unknown type and a type that
    /// could not be parsed all fall back to the first of the month.
    /// </summary>
    private static DateOnly PeriodStart(PayCycle? cycle, DateOnly payDate)
    {
        return cycle switch
        {
            PayCycle.Weekly => payDate.AddDays(-6),
            PayCycle.BiWeekly => payDate.AddDays(-13),
            _ => new DateOnly(payDate.Year, payDate.Month, 1),
        };
    }

    /// <summary>
    /// Verified against modHourlyEmployees.bas:283-290, which compares rounding_type
    /// with text 1.
    /// </summary>
    private static RoundingMode PayDateRoundingMode(CompanyStore store, long payDateId)
    {
        // Only the exact lower-case text "legacy" selects legacy rounding. NULL and any other text
        // mean proper rounding. ReadUifPayDate ignores case, so "Legacy" is proper here but legacy
        // for UIF.
        return Query(store,
            "SELECT rounding_mode FROM pay_date WHERE id = $id",
            reader => reader.IsDBNull(0) || !string.Equals(
                    reader.GetString(0), "legacy", StringComparison.Ordinal)
                ? RoundingMode.Exact
                : RoundingMode.Legacy,
            ("$id", payDateId))[0];
    }

    private static int CountTemplateLines(CompanyStore store, long employeeId, string dateText)
    {
        return Query(store,
                "SELECT COUNT(*) FROM payroll_line WHERE employee_id = $e AND pay_date = $d",
                reader => (int)reader.GetInt64(0),
                ("$e", employeeId), ("$d", dateText))
            .Single();
    }

    private static int Exec(CompanyStore store, string sql, params (string Name, object? Value)[] bindings)
    {
        using var command = store.Connection.CreateCommand();
        Bind(command, sql, bindings);
        // The affected-row count lets SaveTaxableRow tell an update from a miss.
        return command.ExecuteNonQuery();
    }

    private static List<T> Query<T>(CompanyStore store, string sql, Func<SqliteDataReader, T> map, params (string Name, object? Value)[] bindings)
    {
        using var command = store.Connection.CreateCommand();
        Bind(command, sql, bindings);
        using var reader = command.ExecuteReader();
        var results = new List<T>();
        while (reader.Read())
        {
            results.Add(map(reader));
        }

        return results;
    }

    private static void Bind(SqliteCommand cmd, string sql, (string Name, object? Value)[] bindings)
    {
        cmd.CommandText = sql;
        foreach (var (name, value) in bindings)
        {
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }
    }

    /// <summary>
    /// Accepts a period. A closed period is left as it is.
    /// RequireTaxRunComplete: every employee with payroll rows on the pay date needs a
    /// tax_run row, so the tax run is checked before anything is written.
    ///
    /// Then the period snapshot and the loan sweep: for every employee on the pay date's
    /// cycle, each loan that is not a saving withdrawal, has started and not ended at the
    /// pay date, has a positive balance, and has its deduction line on the pay date has its
    /// balance reduced by the instalment due.
    /// The period is then marked closed with the snapshot path recorded.
    /// </summary>
    /// <param name="periodBackupDir">The period snapshot directory.</param>
    public static void Accept(CompanyStore store, long payDateId, string periodBackupDir)
    {
        ArgumentNullException.ThrowIfNull(store);

        var (cycleId, payDate, periodClosed) = ReadPayDate(store, payDateId);
        if (periodClosed)
        {
            // Accepting a closed period a second time does nothing, so balances are never reduced
            // twice.
            return;
        }

        // The tax-run check comes before the snapshot and before any balance moves. A refused
        // accept therefore writes nothing.
        RequireTaxRunComplete(store, payDate);
        // The snapshot is taken before the loan balances move, so a reopen restores the balances
        // that were in place before the accept.
        var (snapshotPath, snapshotSha256) = PeriodClose.WriteSnapshot(store, payDate, periodBackupDir);

        using var tx = store.Connection.BeginTransaction();
        // This walks every employee on the cycle, archived ones included, but only loans whose
        // deduction line Initialise posted on the pay date are moved.
        foreach (var employeeId in EmployeeIdsOnCycle(store, cycleId, null))
        {
            var moved = new HashSet<string>(StringComparer.Ordinal);
            // The filters match Initialise's loan filters exactly. The balance moved is therefore
            // the instalment that Initialise posted as a line.
            foreach (var loan in LoansOf(store, employeeId).ToList())
            {
                // Mirrors CheckLoans (Check_Loans.frm:25-87): the instalment is applied only if
                // the loan has started and has not ended at this period's pay date. A loan not yet
                // started, or already closed, is untouched this period.
                if (loan.IsSavingWithdrawal)
                {
                    continue;
                }

                if (loan.StartDate is { } loanStarted && loanStarted > payDate)
                {
                    continue;
                }

                if (loan.EndDate is { } loanEnded && loanEnded < payDate)
                {
                    continue;
                }

                if (loan.Balance <= 0m)
                {
                    continue;
                }

                var amount = LoanInstalmentAmount(loan.Instalment, loan.Balance);
                if (!ExistingLoanLinePresent(store, employeeId, payDate, loan.Description)
                    || !moved.Add(loan.Description))
                {
                    continue;
                }

                // UpdateEmployeeLoans: reduce the balance by the instalment.
                MoveBalance(store, loan.Id, loan.Balance, amount);
            }
        }

        // The period is marked closed in the same transaction as the balance moves. Either both
        // are committed or neither is.
        ClosePeriod(store, payDateId, snapshotPath, snapshotSha256);
        tx.Commit();
    }

    /// <summary>
    /// Puts an accepted period back in its pre-accept state. Verified against Pay Roll's own
    /// Data Admin Restore screen (data_admin.frm:93-115): it restores the accept-time
    /// snapshot wholesale and never runs a per-loan inverse.
    /// </summary>
    public static void Reopen(CompanyStore store, long payDateId)
    {
        ArgumentNullException.ThrowIfNull(store);

        // Every loan balance and every medical ledger row the period wrote is back to its
        // pre-accept state, and the period is open again, only after the database is
        // rebuilt from the accept snapshot.
        PeriodClose.RestoreSnapshot(store, payDateId);
    }

    /// <summary>
    /// Accept requires a tax run row for every employee with payroll rows on the pay date,
    /// and raises InvalidOperationException with the number of employees missing one.
    /// Verified against frmPayRoll.frm:866-1537, where frmTax runs after Initialise and
    /// accept reads the columns frmTax wrote.
    /// </summary>
    private static void RequireTaxRunComplete(CompanyStore store, DateOnly payDate)
    {
        var missing = Query(store,
            "SELECT COUNT(*) FROM (\n" +
            "    SELECT employee_id FROM payroll_line WHERE pay_date = $d\n" +
            "    UNION\n" +
            "    SELECT employee_id FROM payroll_detail_tax WHERE pay_date = $d\n" +
            "    EXCEPT\n" +
            "    SELECT employee_id FROM tax_run WHERE pay_date = $d)",
            reader => reader.GetInt64(0),
            ("$d", payDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)))[0];
        if (missing > 0)
        {
            throw new InvalidOperationException(
                $"cannot accept the period: {missing.ToString(CultureInfo.InvariantCulture)} employee(s) on pay date " +
                $"{payDate:yyyy-MM-dd} have payroll rows but no tax run row; run the tax run first");
        }
    }

    /// <summary>
    /// The instalment due on a loan. One implementation serves Initialise and Accept;
    /// the rule is Loans.InstalmentDue's.
    /// </summary>
    private static decimal LoanInstalmentAmount(decimal installment, decimal balance)
    {
        return Loans.InstalmentDue(installment, balance);
    }

    private static IEnumerable<LoanRow> LoansOf(CompanyStore store, long employeeId)
    {
        using var command = store.Connection.CreateCommand();
        command.CommandText =
            "SELECT id, legacy_id, loan_type, installment, balance, start_date, end_date, is_saving_withdrawal\n" +
            "FROM employee_loan WHERE employee_id = $e ORDER BY id";
        command.Parameters.AddWithValue("$e", employeeId);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            yield return new LoanRow(
                reader.GetInt64(0),
                reader.IsDBNull(1) ? null : reader.GetInt64(1),
                reader.IsDBNull(2) ? "LOAN" : reader.GetString(2),
                reader.IsDBNull(3) ? 0m : reader.GetDecimal(3),
                reader.GetDecimal(4),
                ParseDate(reader, 5),
                ParseDate(reader, 6),
                reader.GetInt64(7) != 0L);
        }
    }

    private static IEnumerable<long> EmployeeIdsOnCycle(CompanyStore store, long cycleId, IReadOnlyList<long>? employeeIds)
    {
        // One shared list, one ordering: id ascending, all employees (archived included, F-014).
        if (employeeIds != null)
        {
            return employeeIds;
        }

        using var command = store.Connection.CreateCommand();
        command.CommandText = "SELECT id FROM employee WHERE pay_cycle_id = $c ORDER BY id";
        command.Parameters.AddWithValue("$c", cycleId);
        var ids = new List<long>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            ids.Add(reader.GetInt64(0));
        }

        return ids;
    }

    private static (long CycleId, DateOnly PayDate, bool PeriodClosed) ReadPayDate(CompanyStore store, long payDateId)
    {
        using var command = store.Connection.CreateCommand();
        command.CommandText = "SELECT pay_cycle_id, pay_date, period_closed FROM pay_date WHERE id = $id";
        command.Parameters.AddWithValue("$id", payDateId);
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            throw new InvalidOperationException($"pay_date row {payDateId} does not exist in this company file.");
        }

        var payDate = DateOnly.ParseExact(reader.GetString(1), "yyyy-MM-dd", CultureInfo.InvariantCulture);
        return (reader.GetInt64(0), payDate, reader.GetInt64(2) != 0L);
    }

    private static bool ExistingLoanLinePresent(CompanyStore store, long employeeId, DateOnly payDate, string description)
    {
        using var command = store.Connection.CreateCommand();
        command.CommandText =
            "SELECT COUNT(*) FROM payroll_line\n" +
            "WHERE employee_id = $e AND pay_date = $d AND kind = 'deduction' AND description = $t";
        command.Parameters.AddWithValue("$e", employeeId);
        command.Parameters.AddWithValue("$d", payDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$t", description);
        // ExecuteScalar returns a long for COUNT(*), and Convert copes with either integer width.
        return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) > 0L;
    }

    private static void InsertDeductionLine(CompanyStore store, long employeeId, DateOnly payDate, string description, decimal amount)
    {
        using var command = store.Connection.CreateCommand();
        command.CommandText =
            "INSERT INTO payroll_line (employee_id, pay_date, kind, code, description, unit, times, total, show_on_payslip)\n" +
            "VALUES ($e, $d, 'deduction', NULL, $t, $u, 1, $u, 1)";
        command.Parameters.AddWithValue("$e", employeeId);
        command.Parameters.AddWithValue("$d", payDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$t", description);
        command.Parameters.AddWithValue("$u", amount);
        command.ExecuteNonQuery();
    }

    private static void MoveBalance(CompanyStore store, long loanId, decimal balance, decimal amount)
    {
        // Money.Round2, not LegacyRoundTwo: the accumulator works in double space, so the
        // +0.005 pre-offset would add its error back on. A two-decimal balance already lands
        // on Round2 unchanged.
        var before = BalanceJson(balance);
        // For example, a balance of 1000.00 less an instalment of 250 becomes 750.00.
        var after = BalanceJson(TeldeFen.Engine.Money.Round2(balance - amount));
        using var command = store.Connection.CreateCommand();
        command.CommandText = "UPDATE employee_loan SET balance = $b WHERE id = $id";
        command.Parameters.AddWithValue("$b", TeldeFen.Engine.Money.Round2(balance - amount));
        command.Parameters.AddWithValue("$id", loanId);
        Audited.Execute(
            store.Connection,
            store.Actor,
            "employee_loan",
            loanId.ToString(CultureInfo.InvariantCulture),
            "update",
            command,
            before,
            after);
    }

    private static void ClosePeriod(
        CompanyStore store,
        long payDateId,
        string snapshotPath,
        string snapshotSha256)
    {
        using var command = store.Connection.CreateCommand();
        // Recording reopen_backup here is what lets PeriodSnapshotFile and VerifyPeriodSnapshot
        // find the snapshot later.
        command.CommandText = "UPDATE pay_date SET period_closed = 1, reopen_backup = $p WHERE id = $id";
        command.Parameters.AddWithValue("$p", snapshotPath);
        command.Parameters.AddWithValue("$id", payDateId);
        command.ExecuteNonQuery();
        // period_close has no row envelope (003_company.sql) and reopen_backup is
        // forward-only (F-001, F-002), so the audit record carries the only path- and
        // digest-bearing event.
        TeldeFen.Store.Audit.Record(
            store.Connection,
            store.Actor,
            "period_close",
            payDateId.ToString(CultureInfo.InvariantCulture),
            "insert",
            null,
            System.Text.Json.JsonSerializer.Serialize(new { pay_date_id = payDateId, reopen_backup = snapshotPath, reopen_backup_sha256 = snapshotSha256 }));
    }

    private static string BalanceJson(decimal balance)
    {
        // The balance is written as a JSON string, not a number, so the two-decimal form is kept
        // exactly.
        return "{\"balance\":\"" + balance.ToString("0.00", CultureInfo.InvariantCulture) + "\"}";
    }

    private static string Line(long employeeId, long loanId, string description, string outcome)
    {
        return $"employee {employeeId.ToString(CultureInfo.InvariantCulture)}: employee_loan#{loanId.ToString(CultureInfo.InvariantCulture)} '{description}' {outcome}";
    }

    private static DateOnly? ParseDate(SqliteDataReader reader, int ordinal)
    {
        return reader.IsDBNull(ordinal)
            ? null
            : DateOnly.ParseExact(reader.GetString(ordinal), "yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The period snapshot recorded for the pay date, or null when none is recorded or the
    /// recorded file no longer exists.
    /// </summary>
    public static string? PeriodSnapshotFile(CompanyStore store, long payDateId)
    {
        ArgumentNullException.ThrowIfNull(store);
        var path = ReopenBackupOf(store, payDateId);
        // Both a missing path and a file deleted since the accept give null.
        if (path == null || !File.Exists(path))
        {
            return null;
        }

        return path;
    }

    /// <summary>
    /// Checks the period snapshot recorded for the pay date before a reopen, and returns
    /// the reason it cannot be used, or the backup check's own result.
    /// </summary>
    public static string? VerifyPeriodSnapshot(CompanyStore store, long payDateId)
    {
        ArgumentNullException.ThrowIfNull(store);
        var path = ReopenBackupOf(store, payDateId);
        // A blank or whitespace-only path counts as no backup, before the file system is touched.
        if (string.IsNullOrWhiteSpace(path))
        {
            return "this pay date has no period backup recorded (reopen_backup is empty); there is nothing to restore";
        }

        if (!File.Exists(path))
        {
            return string.Format(CultureInfo.InvariantCulture, "the recorded period backup does not exist: {0}; nothing was restored", path);
        }

        return Backup.TryVerify(path);
    }

    private static string? ReopenBackupOf(CompanyStore store, long payDateId)
    {
        return Query(store,
                "SELECT reopen_backup FROM pay_date WHERE id = $id",
                reader => reader.IsDBNull(0) ? null : reader.GetString(0),
                ("$id", payDateId))
            .SingleOrDefault();
    }

    /// <summary>
    /// The employees with payroll rows on the pay date, split into those that already have
    /// a tax run row and those that still need one.
    /// </summary>
    public static PeriodReadiness PeriodReadiness(CompanyStore store, long payDateId)
    {
        ArgumentNullException.ThrowIfNull(store);
        var (_, payDate, _) = ReadPayDate(store, payDateId);
        var dateText = payDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var withRows = Query(store,
            "SELECT employee_id FROM payroll_line WHERE pay_date = $d\n" +
            "UNION\n" +
            "SELECT employee_id FROM payroll_detail_tax WHERE pay_date = $d ORDER BY employee_id",
            reader => reader.GetInt64(0),
            ("$d", dateText));
        var withRun = Query(store,
            "SELECT DISTINCT employee_id FROM tax_run WHERE pay_date = $d",
            reader => reader.GetInt64(0),
            ("$d", dateText));
        // Each employee falls into exactly one of the two lists, and the order of withRows
        // (ascending id) is kept in both.
        return new PeriodReadiness(
            withRows,
            withRows.Where(withRun.Contains).ToList(),
            withRows.Where(id => !withRun.Contains(id)).ToList());
    }

    /// <summary>
    /// The legacy run deletes its prior rows before inserting (cln_run_emp_pay_temp.bas:86-128).
    /// Here the scope is limited to the pay date itself, the exact redo is narrower than the production
    /// clean-up, so already-accepted months remain untouched.
    /// </summary>
    private static void DeletePayroll(CompanyStore store, long employeeId, string dateText)
    {
        // Only this pay date's rows are deleted. The loan lines and UIF rows in payroll_line and
        // coc_non_tax go with them, so Initialise rewrites them all.
        foreach (var table in new[]
        {
            "payroll_line",
            "payroll_detail_earning",
            "payroll_detail_deduction",
            "payroll_detail_tax",
            "coc_non_tax",
        })
        {
            Exec(store, "DELETE FROM " + table + " WHERE employee_id = $e AND pay_date = $d",
                ("$e", employeeId), ("$d", dateText));
        }
    }

    /// <summary>
    /// Ordinary earning templates fill before deductions. A company-contribution earning is
    /// scaled by its contribution percentage: a taxable one is written as a payroll line
    /// hidden from the payslip, a non-taxable one as a CoC non-tax row, and both as a detail
    /// earning. Taxable earnings also feed taxable income.
    /// </summary>
    private static List<TaxableRow> FillEarningsTemplate(
        CompanyStore store,
        long employeeId,
        string dateText,
        RoundingMode rounding,
        List<string> formulaRows)
    {
        var taxable = new List<TaxableRow>();
        foreach (var e in ReadEarningTemplates(store, employeeId, dateText))
        {
            if (e.CompanyContribution)
            {
                // A non-taxable contribution is never scaled (factor 1). For example, a taxable
                // unit of 2000 at 50% with times 2 gives unit 1000 and total 2000, and the line is
                // written with times 1.
                var factor = e.Taxable ? ContributionFactor(e.PntTaxable) : 1m;
                var unit = Money.Round2(e.Unit * factor, rounding);
                var total = Money.Round2(e.Unit * e.Times * factor, rounding);
                if (e.Taxable)
                {
                    InsertLine(store, employeeId, dateText, "earning", e.Irp5Code, e.Description, unit, 1m, total, false);
                }
                else
                {
                    InsertCocNonTax(store, employeeId, dateText, e.Description, e.Irp5Code, unit, total);
                }
                InsertDetailEarning(store, employeeId, dateText, e.Description, unit, 1m, total,
                    e.Taxable, e.PntTaxable, e.Irp5Code, e.Id, coc: true);
                if (e.Taxable)
                {
                    taxable.Add(new TaxableRow(
                        e.Description, total, 100m, total * TaxableFactor(100m), e.Irp5Code));
                }
                continue;
            }

            // IRP5 codes 9997 to 9999 are written with a zero total, but they still carry their
            // unit and times.
            var base_ = e.Irp5Code is >= 9997 and <= 9999 ? 0m : Money.Round2(e.Unit * e.Times, rounding);
            InsertLine(store, employeeId, dateText, "earning", e.Irp5Code, e.Description, e.Unit, e.Times, base_, e.ShowOnPayslip);
            InsertDetailEarning(store, employeeId, dateText, e.Description, e.Unit, e.Times, base_,
                e.Taxable, e.PntTaxable, e.Irp5Code, e.Id);
            if (e.Taxable)
            {
                taxable.Add(new TaxableRow(e.Description, base_, e.PntTaxable, base_ * TaxableFactor(e.PntTaxable), e.Irp5Code));
            }
        }

        // Loans on the pay date (frmPayRoll.frm:3131-3171). Credit earnings come from
        // non-saving loans whose CREDIT_DATE matches, and withdrawal money comes from a
        // saving-withdrawal loan in its term. Both are non-taxable earnings.
        foreach (var earning in ReadLoanEarnings(store, employeeId, dateText))
        {
            // Loan credits and savings withdrawals are written at the capital amount as
            // non-taxable earnings. A NULL capital amount gives a 0.00 line.
            var total = Money.Round2(earning.CapitalAmount, rounding);
            InsertLine(store, employeeId, dateText, "earning", null, earning.Description, total, 1m, total, true);
            InsertDetailEarning(store, employeeId, dateText, earning.Description, total, 1m, total, false, 0m, null, null);
            formulaRows.Add($"earning '{earning.Description}' (employee_loan#{earning.Id.ToString(CultureInfo.InvariantCulture)}) written as a {earning.Reason} at the capital amount (frmPayRoll.frm:3131-3170)");
        }

        return taxable;
    }

    private sealed record LoanEarning(long Id, string Description, decimal CapitalAmount, string Reason);

    private static List<LoanEarning> ReadLoanEarnings(CompanyStore store, long employeeId, string dateText)
    {
        // Two distinct queries following frmPayRoll.frm:3131-3171, so the two loan
        // identities never cross: a saving-withdrawal loan is matched by its start and end
        // dates, a credit-money loan by its CREDIT_DATE.
        return Query(store,
            "SELECT id, COALESCE(loan_type, 'LOAN'), COALESCE(capital_amount, 0), 'loan credit' FROM employee_loan\n" +
            "WHERE employee_id = $e AND is_saving = 0 AND credit_date = $d\n" +
            "UNION ALL\n" +
            "SELECT id, COALESCE(loan_type, 'LOAN'), COALESCE(capital_amount, 0), 'savings withdrawal' FROM employee_loan\n" +
            "WHERE employee_id = $e AND is_saving_withdrawal = 1 AND start_date <= $d AND end_date >= $d\n" +
            "ORDER BY 4, 1",
            reader => new LoanEarning(
                reader.GetInt64(0),
                reader.GetString(1),
                Decimal(reader, 2),
                reader.GetString(3)),
            ("$e", employeeId), ("$d", dateText));
    }

    private static List<TaxableRow> FillDeductionsTemplate(
        CompanyStore store,
        long employeeId,
        string dateText,
        RoundingMode rounding,
        List<string> formulaRows,
        bool hasTemplate)
    {
        var taxable = new List<TaxableRow>();
        foreach (var d in ReadDeductionTemplates(store, employeeId, dateText))
        {
            var total = Money.Round2(d.Unit * d.Times, rounding);
            // Fringe-benefit deductions (employer contributions, e.g. company pension) do
            // not show on the payslip, matching fringe-benefit earnings.
            InsertLine(store, employeeId, dateText, "deduction", d.Irp5Code, d.Description, d.Unit, d.Times, total,
                d.ShowOnPayslip && !d.FringeBenefit);
            InsertDetailDeduction(store, employeeId, dateText, d.Description, d.Unit, d.Times, total,
                d.BeforeTax, d.Irp5Code, d.FringeBenefit, d.Id);
            if (d.BeforeTax)
            {
                // A before-tax deduction reduces taxable income. Its total is stored negated with
                // a percentage of 0.
                taxable.Add(new TaxableRow(d.Description, total, 0m, -total, d.Irp5Code));
            }
        }

        // PAYE group (HourlyEmployees.bas:219-247). AddDeductions emits the row
        // whenever the employee has any template, regardless of the period's
        // generically computed PAYE or its legacy holiday gate;
        // Tax Run writes the real value later, through UPDATE.
        if (hasTemplate)
        {
            // The PAYE row is written at zero here. TaxRun later fills it by matching description
            // 'PAYE', so renaming it would leave PAYE unwritten.
            InsertLine(store, employeeId, dateText, "deduction", PayeIrp5Code, "PAYE", 0m, 1m, 0m, true);
            InsertDetailDeduction(store, employeeId, dateText, "PAYE", 0m, 1m, 0m, false, PayeIrp5Code, false, null);
        }

        return taxable;
    }

    private static bool HasTemplate(CompanyStore store, long employeeId)
    {
        return Query(store,
            "SELECT EXISTS(SELECT 1 FROM employee_earning WHERE employee_id = $e) " +
            "OR EXISTS(SELECT 1 FROM employee_deduction WHERE employee_id = $e)",
            reader => reader.GetInt64(0) != 0L, ("$e", employeeId))[0];
    }

    private static void FillTaxableList(CompanyStore store, long employeeId, string dateText,
        IReadOnlyList<TaxableRow> rows, RoundingMode rounding)
    {
        foreach (var r in rows)
        {
            Exec(store,
                "INSERT INTO payroll_detail_tax (employee_id, pay_date, description, amount, pnt_taxable, total, irp5_code)\n" +
                "VALUES ($e, $d, $desc, $amount, $pnt, $total, $irp5)",
                ("$e", employeeId), ("$d", dateText), ("$desc", r.Description),
                ("$amount", Money.Round2(r.Amount, rounding)), ("$pnt", r.PntTaxable), ("$total", Money.Round2(r.Total, rounding)),
                ("$irp5", r.Irp5Code));
        }
    }

    /// <summary>
    /// The taxable row of one line Edit Payroll saves, made as Initialise makes it for a line of that
    /// kind (FillEarningsTemplate, FillDeductionsTemplate, FillTaxableList), so the tax run taxes an
    /// edited or added line as it taxes the same template line. The kind is the line's detail row:
    /// a taxable earning gives its taxable share (a company contribution its whole total), a
    /// before-tax deduction its negated total, any other line no row. The pay date's row of that
    /// description is updated when there is one, and added when not.
    /// </summary>
    public static void SaveTaxableRow(CompanyStore store, long employeeId, string dateText, string kind,
        string description, long? irp5Code, decimal total, RoundingMode rounding)
    {
        var isEarning = string.Equals(kind, "earning", StringComparison.Ordinal);
        var pnt = Query(store, isEarning
                ? """
                  SELECT CASE WHEN coc = 1 THEN 100 ELSE pnt_taxable END FROM payroll_detail_earning
                  WHERE employee_id = $e AND pay_date = $d AND upper(trim(description)) = upper($desc) AND taxable = 1
                  """
                : """
                  SELECT 0 FROM payroll_detail_deduction
                  WHERE employee_id = $e AND pay_date = $d AND upper(trim(description)) = upper($desc) AND before_tax = 1
                  """,
                reader => Decimal(reader, 0),
                ("$e", employeeId), ("$d", dateText), ("$desc", description));
        if (pnt.Count == 0)
        {
            return;
        }

        var row = isEarning
            ? new TaxableRow(description, total, pnt[0], total * TaxableFactor(pnt[0]), irp5Code)
            : new TaxableRow(description, total, 0m, -total, irp5Code);
        var updated = Exec(store, """
            UPDATE payroll_detail_tax SET amount = $amount, pnt_taxable = $pnt, total = $total
            WHERE employee_id = $e AND pay_date = $d AND upper(trim(description)) = upper($desc)
            """,
            ("$amount", Money.Round2(row.Amount, rounding)), ("$pnt", row.PntTaxable), ("$total", Money.Round2(row.Total, rounding)),
            ("$e", employeeId), ("$d", dateText), ("$desc", description));
        if (updated == 0)
        {
            FillTaxableList(store, employeeId, dateText, [row], rounding);
        }
    }

    /// <summary>clean() (genearnings.bas:2953-2962): used percentages pass through.</summary>
    private static decimal TaxableFactor(decimal pntTaxable)
    {
        // Values above 1 are treated as percentages and values of 1 or less as fractions. 75 gives
        // 0.75, 0.5 stays 0.5, and 1 stays 1, so 100% and 1 both mean the full amount.
        return pntTaxable > 1m ? pntTaxable / 100m : pntTaxable;
    }

    /// <summary>clean() returns 0 for zero contribution percentages.</summary>
    private static decimal ContributionFactor(decimal pntTaxable)
    {
        // Any positive value is divided by 100: 50 gives 0.5, and a fractional 0.5 becomes 0.005.
        // Zero or a negative value is returned as it is.
        return pntTaxable > 0m ? pntTaxable / 100m : pntTaxable;
    }

    private static List<EarningTemplate> ReadEarningTemplates(CompanyStore store, long employeeId, string dateText)
    {
        // Show_On_Paysheet gates the fill (frmPayRoll.frm:2060-2062): an earning set to
        // SHOW_ON_PAYSHEET = false is never processed and its amount is dropped.
        return Query(store,
            "SELECT x.id, TRIM(x.earnings_type), x.e_unit, x.e_times, x.e_taxable, x.e_pnt_taxable, x.irp5_code,\n" +
            "       x.company_contribution, x.show_on_paysheet, COALESCE(t.is_formula, 0), COALESCE(x.capital_amount, 0),\n" +
            "       (SELECT COALESCE(SUM(p.total), 0) FROM payroll_detail_earning p\n" +
            "         WHERE p.employee_id = x.employee_id AND COALESCE(p.irp5_code, -1) = COALESCE(x.irp5_code, -1)\n" +
            "           AND TRIM(COALESCE(p.description, '')) = TRIM(x.earnings_type))\n" +
            "FROM employee_earning x\n" +
            "LEFT JOIN earning_type t ON TRIM(t.description) = TRIM(x.earnings_type)\n" +
            "WHERE x.employee_id = $e AND x.show_on_paysheet = 1 AND TRIM(COALESCE(x.frequency, '')) = 'R'\n" +
            "  AND (x.start_date IS NULL OR x.start_date <= $d) AND (x.end_date IS NULL OR x.end_date >= $d)\n" +
            "ORDER BY x.id",
            reader => new EarningTemplate(
                reader.GetInt64(0),
                reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                // A capital amount differing from 0 caps the unit: the unit written is
                // CapitalAmount less paid when that is smaller
                // (modEarningsUpload.bas:3009-3143, Round3 per CodeReview 6.2).
                CappedUnit(Decimal(reader, 2), Decimal(reader, 10), Decimal(reader, 11)),
                Decimal(reader, 3),
                reader.GetInt64(4) != 0L,
                Decimal(reader, 5),
                Int64(reader, 6),
                reader.GetInt64(7) != 0L,
                reader.GetInt64(8) != 0L,
                reader.GetInt64(9) != 0L),
            ("$e", employeeId), ("$d", dateText));
    }

    private static List<DeductionTemplate> ReadDeductionTemplates(CompanyStore store, long employeeId, string dateText)
    {
        // The amount already paid on a capped deduction is the sum of its detail rows plus,
        // when it has a capital amount, the first matching vintage total. F-015 and F-031.
        return Query(store,
            "SELECT x.id, TRIM(x.deduction_type), x.d_unit, x.d_times, x.before_tax, x.irp5_code,\n" +
            "       x.fringe_benefit, x.show_on_paysheet, COALESCE(t.is_formula, 0), COALESCE(x.capital_amount, 0),\n" +
            "       (SELECT COALESCE(SUM(p.total), 0) FROM payroll_detail_deduction p\n" +
            "         WHERE p.employee_id = x.employee_id AND COALESCE(p.irp5_code, -1) = COALESCE(x.irp5_code, -1)\n" +
            "           AND TRIM(COALESCE(p.description, '')) = TRIM(x.deduction_type))\n" +
            "       + CASE WHEN COALESCE(x.capital_amount, 0) > 0 THEN COALESCE((SELECT v.total FROM vintage_total v\n" +
            "           WHERE v.employee_id = x.employee_id AND v.edc = 'Deduction' AND TRIM(COALESCE(v.type, '')) = TRIM(x.deduction_type)\n" +
            "           ORDER BY v.id LIMIT 1), 0) ELSE 0 END\n" +
            "FROM employee_deduction x\n" +
            "LEFT JOIN deduction_type t ON TRIM(t.description) = TRIM(x.deduction_type)\n" +
            "WHERE x.employee_id = $e AND x.show_on_paysheet = 1 AND TRIM(COALESCE(x.frequency, '')) = 'R'\n" +
            "  AND (x.start_date IS NULL OR x.start_date <= $d) AND (x.end_date IS NULL OR x.end_date >= $d)\n" +
            "ORDER BY x.id",
            reader => new DeductionTemplate(
                reader.GetInt64(0),
                reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                CappedUnit(Decimal(reader, 2), Decimal(reader, 9), Decimal(reader, 10)),
                Decimal(reader, 3),
                reader.GetInt64(4) != 0L,
                Int64(reader, 5),
                reader.GetInt64(6) != 0L,
                reader.GetInt64(7) != 0L,
                reader.GetInt64(8) != 0L),
            ("$e", employeeId), ("$d", dateText));
    }

    /// <summary>
    /// A capital amount differing from 0 caps the unit (modEarningsUpload.bas:3009-3143,
    /// Round3 per CodeReview 6.2): the unit is CapitalAmount - CapitalAmountPaid, unless
    /// that is greater than the template unit, in which case the template unit stays.
    /// </summary>
    private static decimal CappedUnit(decimal unit, decimal capitalAmount, decimal paid)
    {
        // For example, a unit of 500 with a capital of 1200 and 900 already paid gives min(300,
        // 500) = 300. With 100 paid it stays at 500. A capital of 0 leaves the unit untouched and
        // unrounded.
        return capitalAmount == 0m ? unit : Money.Round3(capitalAmount - paid > unit ? unit : capitalAmount - paid);
    }

    private static void InsertLine(CompanyStore store, long employeeId, string dateText, string kind,
        long? code, string description, decimal unit, decimal times, decimal total, bool showOnPayslip)
    {
        Exec(store,
            "INSERT INTO payroll_line (employee_id, pay_date, kind, code, description, unit, times, total, show_on_payslip)\n" +
            "VALUES ($e, $d, $kind, $code, $desc, $unit, $times, $total, $slip)",
            ("$e", employeeId), ("$d", dateText), ("$kind", kind), ("$code", code),
            ("$desc", description), ("$unit", unit), ("$times", times), ("$total", total),
            ("$slip", showOnPayslip ? 1L : 0L));
    }

    private static void InsertDetailEarning(CompanyStore store, long employeeId, string dateText,
        string description, decimal rate, decimal quantity, decimal total, bool taxable,
        decimal pntTaxable, long? irp5Code, long? earningId, bool coc = false)
    {
        Exec(store,
            "INSERT INTO payroll_detail_earning (employee_id, pay_date, description, rate, quantity, total, taxable, pnt_taxable, irp5_code, earning_id, coc)\n" +
            "VALUES ($e, $d, $desc, $rate, $qty, $total, $taxable, $pnt, $irp5, $eid, $coc)",
            ("$e", employeeId), ("$d", dateText), ("$desc", description), ("$rate", rate),
            ("$qty", quantity), ("$total", total), ("$taxable", taxable ? 1L : 0L),
            ("$pnt", pntTaxable), ("$irp5", irp5Code), ("$eid", earningId), ("$coc", coc ? 1L : 0L));
    }

    private static void InsertDetailDeduction(CompanyStore store, long employeeId, string dateText,
        string description, decimal rate, decimal quantity, decimal total, bool beforeTax,
        long? irp5Code, bool fringeBenefit, long? deductionId)
    {
        Exec(store,
            "INSERT INTO payroll_detail_deduction (employee_id, pay_date, description, rate, quantity, total, before_tax, irp5_code, fringe_benefit, deduction_id)\n" +
            "VALUES ($e, $d, $desc, $rate, $qty, $total, $before, $irp5, $fringe, $did)",
            ("$e", employeeId), ("$d", dateText), ("$desc", description), ("$rate", rate),
            ("$qty", quantity), ("$total", total), ("$before", beforeTax ? 1L : 0L),
            ("$irp5", irp5Code), ("$fringe", fringeBenefit ? 1L : 0L), ("$did", deductionId));
    }

    /// <summary>
    /// CoC non-tax row for a non-taxable company-contribution earning (employee_earning.CE,
    /// frmPayRoll.frm:2751), hidden from the payslip.
    /// </summary>
    private static void InsertCocNonTax(CompanyStore store, long employeeId, string dateText,
        string description, long? code, decimal unit, decimal total)
    {
        Exec(store,
            "INSERT INTO coc_non_tax (employee_id, pay_date, coc_description, coc_code, coc_unit, coc_times, coc_total, show_on_payslip)\n" +
            "VALUES ($e, $d, $desc, $code, $unit, 1, $total, 0)",
            ("$e", employeeId), ("$d", dateText), ("$desc", description),
            ("$code", code), ("$unit", unit), ("$total", total));
    }

    // Null-tolerant numeric readers: a NULL column reads as 0 or null.
    private static decimal Decimal(SqliteDataReader reader, int ordinal)
    {
        return reader.IsDBNull(ordinal) ? 0m : reader.GetDecimal(ordinal);
    }

    private static long? Int64(SqliteDataReader reader, int ordinal)
    {
        return reader.IsDBNull(ordinal) ? null : reader.GetInt64(ordinal);
    }

    /// <summary>
    /// Recomputes the medical fringe-benefit and pre-tax deductions (frmPayRoll.frm:1773-1793,
    /// holloans.bas:7544-8538) from the amounts carried from the latest earlier medical row of
    /// the tax year, and writes this pay date's medical ledger row.
    /// </summary>
    public static int MedicalStep(CompanyStore store, long payDateId, IReadOnlyList<long>? employeeIds = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        using var tx = store.Connection.BeginTransaction();
        var written = MedicalStep(store, tx, payDateId, employeeIds);
        tx.Commit();
        return written;
    }

    /// <summary>
    /// The transaction-shared path, so a caller can wrap several steps in its own
    /// transaction. The public entry keeps its own.
    /// </summary>
    internal static int MedicalStep(
        CompanyStore store,
        SqliteTransaction tx,
        long payDateId,
        IReadOnlyList<long>? employeeIds)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(tx);
        DateOnly payDate;
        long cycleId;
        string dateText;
        using (var pd = store.Connection.CreateCommand())
        {
            pd.CommandText = "SELECT pay_date, period_closed, pay_cycle_id FROM pay_date WHERE id = $id";
            pd.Parameters.AddWithValue("$id", payDateId);
            using var reader = pd.ExecuteReader();
            if (!reader.Read())
            {
                throw new InvalidOperationException($"pay date id {payDateId} is not in the company file");
            }

            payDate = DateOnly.ParseExact(reader.GetString(0), "yyyy-MM-dd", CultureInfo.InvariantCulture);
            // A closed period throws instead of recomputing. Called from Initialise, this rolls
            // back that whole run.
            if (reader.GetInt64(1) != 0L)
            {
                throw new PayDateClosedException(payDateId, payDate);
            }

            cycleId = reader.GetInt64(2);
        }

        dateText = payDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var ctx = TaxYear.ForDate(payDate);
        var cycyear = ctx.Start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        // The medical aid enrolment is a company setting (frmPayRoll.frm:1775-1778,
        // tax.bas:389-394).
        var medicalAid = ScalarObj(store,
            "SELECT medical_aid FROM company_medical_setup ORDER BY id LIMIT 1");
        // A missing setup row, a NULL, or any value other than 1 means the medical step does
        // nothing.
        if (medicalAid is null or DBNull || Convert.ToInt64(medicalAid, CultureInfo.InvariantCulture) != 1)
        {
            return 0;
        }

        // No medical step for 2006 and earlier, nor for a year without tax rules.
        if (ctx.EndingYear <= 2006
            || Convert.ToInt64(ScalarObj(store,
                   "SELECT EXISTS(SELECT 1 FROM tax_rules WHERE tax_year = $year)",
                   ("$year", ctx.EndingYear)), CultureInfo.InvariantCulture) == 0L)
        {
            return 0;
        }

        var tables = TaxTablesStore.Load(store, ctx);
        var pre2013 = ctx.EndingYear < 2013;
        var earlierTable = pre2013 ? "payroll_medical_total" : "payroll_medical_tax_credit";
        var currentTable = pre2013 ? "payroll_medical_total" : "payroll_medical_tax_credit";
        // Carry-forward is within the tax year the pay date belongs to.
        var earlierDate = ScalarS(store,
            "SELECT MAX(pay_date) FROM " + earlierTable + " WHERE pay_date < $date AND pay_date >= $yearStart",
            ("$date", dateText), ("$yearStart", cycyear));
        // cycleN counts this cycle's pay dates in the tax year that fall in the same calendar
        // month as the pay date, up to the year end. Two Fridays in a month on a weekly cycle
        // gives 2, which splits the credit.
        var cycleN = (int)Convert.ToInt64(ScalarObj(store,
            "SELECT COUNT(*) FROM pay_date WHERE pay_cycle_id = $cycle AND substr(pay_date, 6, 2) = substr($date, 6, 2) AND pay_date >= $yearStart AND pay_date <= $dateEnd",
            ("$cycle", cycleId), ("$date", dateText), ("$yearStart", cycyear),
           ("$dateEnd", ctx.End.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))), CultureInfo.InvariantCulture);

        // Population: the employees with a medical deduction or medical fringe earning
        // template, plus those on the earlier medical ledger date.
        var employees = new List<long>();
        using (var list = store.Connection.CreateCommand())
        {
            var carryFrom = string.Empty;
            // When there is no earlier ledger date, only employees with a 4005 or 4474 template
            // are picked up.
            if (earlierDate != null)
            {
                carryFrom = " UNION SELECT employee_id FROM " + earlierTable + " WHERE pay_date = $carry";
                list.Parameters.AddWithValue("$carry", earlierDate);
            }

            list.CommandText = "SELECT employee_id FROM (SELECT employee_id FROM employee_deduction WHERE irp5_code = 4005 UNION SELECT employee_id FROM employee_earning WHERE irp5_code = 4474" + carryFrom + ") ORDER BY employee_id";
            using var reader = list.ExecuteReader();
            while (reader.Read())
            {
                var id = reader.GetInt64(0);
                // The filter is applied after the query, so an employee in the list without any
                // medical source is never written.
                if (employeeIds == null || employeeIds.Contains(id))
                {
                    employees.Add(id);
                }
            }
        }

        var written = 0;
        var postIncremental = new List<long>();
        // The queries object is disposed when the step returns, after the carry pass has used it.
        using var queries = new PayeInputQueries(store);
        foreach (var employeeId in employees)
        {
            int beneficiaries = 0;
            decimal totalMedical = 0m, companyContribution = 0m, employeeMedicalCosts = 0m,
                employerMedicalCosts = 0m, nonTaxableBeneficiaries = 0m;
            // The amounts carry from the latest earlier ledger row in the tax year. With no such
            // row, beneficiaries stay at 0 and only the stale rows are deleted below.
            if (earlierDate != null)
            {
                // Prior period's stored amounts: the total, the company contribution,
                // and before 2013 the cost and non-taxable columns.
                using var prior = store.Connection.CreateCommand();
                prior.Transaction = tx;
                prior.CommandText = pre2013
                    ? "SELECT beneficiaries, total_medical, company_contribution, employee_med_costs, employer_med_costs, non_taxable_ben FROM " + earlierTable + " WHERE employee_id = $emp AND pay_date = $carry"
                    : "SELECT beneficiaries, total_medical, company_contribution FROM " + earlierTable + " WHERE employee_id = $emp AND pay_date = $carry";
                prior.Parameters.AddWithValue("$emp", employeeId);
                prior.Parameters.AddWithValue("$carry", earlierDate);
                using var reader = prior.ExecuteReader();
                if (reader.Read())
                {
                    beneficiaries = (int)reader.GetInt64(0);
                    totalMedical = ReadNum(reader, 1);
                    companyContribution = ReadNum(reader, 2);
                    if (pre2013)
                    {
                        employeeMedicalCosts = ReadNum(reader, 3);
                        employerMedicalCosts = ReadNum(reader, 4);
                        nonTaxableBeneficiaries = ReadNum(reader, 5);
                    }
                }
            }

            // The recomputation replaces today's rows (frmPayRoll.frm:8380-8390,
            // holloans.bas:8262/8303/8347/8420): the stale ledger and medical tax detail
            // rows for the employee go before anything else.
            Exec(store, tx, "DELETE FROM " + currentTable + " WHERE employee_id = $emp AND pay_date = $date",
                ("$emp", employeeId), ("$date", dateText));
            Exec(store, tx, "DELETE FROM payroll_detail_tax WHERE employee_id = $emp AND pay_date = $date AND (description = 'MEDICAL FRINGE BENEFIT' OR description = 'MEDICAL PRE TAX')",
                ("$emp", employeeId), ("$date", dateText));

            if (beneficiaries > 0)
            {
                // When the company contribution exceeds the total, the contribution is zeroed and
                // neither a fringe benefit nor a pre-tax deduction arises.
                var overflow = companyContribution > totalMedical;
                if (overflow)
                {
                    companyContribution = 0m;
                }

                // For example, a total of 3000 with a contribution of 1800 gives a deduction of
                // 1200.00.
                var beforeCredit = overflow ? 0m : Money.Round2(totalMedical - companyContribution);
                // This throws if the employee has no pay cycle row, which aborts the enclosing
                // transaction.
                var cycle = PayCycleInfo.Parse(CycleType(store, tx, employeeId));
                var newCredit = MedicalTaxCredit.Period(beneficiaries, tables, cycle, cycleN);

                decimal taxCredit = 0m, fringe = 0m, taxPre = 0m, currentCredit = 0m;
                if (pre2013)
                {
                    // The pre-2013 TaxMedicalCredit returns the whole credit amount
                    // (holloans.bas:7791-7880), carried as the cap.
                    currentCredit = newCredit;
                    if (!overflow)
                    {
                        var pre = MedicalPre2013.Items(beneficiaries, totalMedical, companyContribution, currentCredit);
                        fringe = pre.FringeBenefit;
                        taxPre = pre.PreTaxDeduction;
                    }
                }
                else
                {
                    // From 2013 the tax credit is exactly the new ledger row's value.
                    taxCredit = newCredit;
                    if (!overflow)
                    {
                        fringe = companyContribution;
                    }
                }

                if (pre2013)
                {
                    Exec(store, tx,
                        "INSERT INTO " + currentTable + " (employee_id, pay_date, beneficiaries, total_medical, company_contribution, cap_amount, fringe_benefit, pre_tax_deduction, employee_med_costs, employer_med_costs, non_taxable_ben) VALUES ($emp, $date, $ben, $tm, $cc, $cap, $fb, $ptd, $emc, $rmc, $ntb)",
                        ("$emp", employeeId), ("$date", dateText), ("$ben", beneficiaries),
                        ("$tm", totalMedical), ("$cc", companyContribution), ("$cap", currentCredit),
                        ("$fb", fringe), ("$ptd", taxPre), ("$emc", employeeMedicalCosts),
                        ("$rmc", employerMedicalCosts), ("$ntb", nonTaxableBeneficiaries));
                }
                else
                {
                    Exec(store, tx,
                        "INSERT INTO " + currentTable + " (employee_id, pay_date, tax_year, beneficiaries, total_medical, company_contribution, fringe_benefit, tax_credit, tax_credit_used) VALUES ($emp, $date, $ty, $ben, $tm, $cc, $fb, $tc, 0)",
                        ("$emp", employeeId), ("$date", dateText), ("$ty", ctx.EndingYear),
                        ("$ben", beneficiaries), ("$tm", totalMedical), ("$cc", companyContribution),
                        ("$fb", fringe), ("$tc", taxCredit));
                    // Only ledger rows from 2013 onwards get the carried credit in the second
                    // pass.
                    postIncremental.Add(employeeId);
                }

                var medicalDeductionName = ScalarS(store,
                    "SELECT deduction_type FROM employee_deduction WHERE employee_id = $emp AND irp5_code = 4005",
                    ("$emp", employeeId));
                var medicalEarningName = ScalarS(store,
                    "SELECT earnings_type FROM employee_earning WHERE employee_id = $emp AND irp5_code = 4474",
                    ("$emp", employeeId));
                // The 4005 detail row and the deduction line are both overwritten with the amount
                // before credit. The line is matched by the template's deduction name.
                Exec(store, tx,
                    "UPDATE payroll_detail_deduction SET rate = $v, quantity = 1, total = $v WHERE employee_id = $emp AND pay_date = $date AND irp5_code = 4005",
                    ("$v", beforeCredit), ("$emp", employeeId), ("$date", dateText));
                if (medicalDeductionName != null)
                {
                    Exec(store, tx,
                        "UPDATE payroll_line SET unit = $v, times = 1, total = $v WHERE employee_id = $emp AND pay_date = $date AND kind = 'deduction' AND description = $name",
                        ("$v", beforeCredit), ("$emp", employeeId), ("$date", dateText), ("$name", medicalDeductionName));
                }

                Exec(store, tx,
                    "UPDATE payroll_detail_earning SET rate = $v, quantity = 1, total = $v WHERE employee_id = $emp AND pay_date = $date AND irp5_code = 4474",
                    ("$v", companyContribution), ("$emp", employeeId), ("$date", dateText));
                if (medicalEarningName != null)
                {
                    Exec(store, tx,
                        "UPDATE payroll_line SET unit = $v, times = 1, total = $v WHERE employee_id = $emp AND pay_date = $date AND kind = 'earning' AND description = $name",
                        ("$v", companyContribution), ("$emp", employeeId), ("$date", dateText), ("$name", medicalEarningName));
                }

                // The fringe benefit takes precedence, so a single pay date never gets both a
                // MEDICAL FRINGE BENEFIT and a MEDICAL PRE TAX row.
                if (fringe > 0m)
                {
                    // MEDICAL FRINGE BENEFIT: the taxable-income line of the PAYE
                    // detail, scaled by clean() (pnt_taxable 100, taxPercentage = 1).
                    Exec(store, tx,
                        "INSERT INTO payroll_detail_tax (employee_id, pay_date, description, amount, pnt_taxable, total, irp5_code) VALUES ($emp, $date, 'MEDICAL FRINGE BENEFIT', $v, 100, $v, 3810)",
                        ("$emp", employeeId), ("$date", dateText), ("$v", fringe));
                }
                else if (taxPre > 0m)
                {
                    // MEDICAL PRE TAX: negative on the remaining-to-tax side (calP.bas:1654).
                    Exec(store, tx,
                        "INSERT INTO payroll_detail_tax (employee_id, pay_date, description, amount, pnt_taxable, total, irp5_code) VALUES ($emp, $date, 'MEDICAL PRE TAX', $v, 100, $neg, 4025)",
                        ("$emp", employeeId), ("$date", dateText), ("$v", taxPre), ("$neg", -taxPre));
                }

                written++;
            }
        }

        // UpdateUnsusedCredit: the credit the employee's most recent ledger row carries
        // into this period's tax credit row.
        foreach (var employeeId in postIncremental)
        {
            var carry = queries.MedicalCreditPreviousCarry(employeeId, payDate);
            Exec(store, tx, "UPDATE payroll_medical_tax_credit SET tax_credit_available = $carry WHERE employee_id = $emp AND pay_date = $date",
                ("$carry", carry), ("$emp", employeeId), ("$date", dateText));
        }

        return written;
    }

    private static string CycleType(CompanyStore store, SqliteTransaction tx, long employeeId)
    {
        using var cmd = store.Connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText =
            "SELECT c.type FROM employee e JOIN pay_cycle c ON c.id = e.pay_cycle_id WHERE e.id = $emp";
        cmd.Parameters.AddWithValue("$emp", employeeId);
        var value = cmd.ExecuteScalar();
        // A NULL or missing type is reported as an error rather than parsed.
        return value as string
               ?? throw new InvalidOperationException(
                   $"employee {employeeId.ToString(CultureInfo.InvariantCulture)} has no pay cycle row ({value?.GetType().Name ?? "null"}); the medical form needs the cycle to divide the credit");
    }

    private static decimal ReadNum(SqliteDataReader reader, int ordinal)
    {
        return reader.IsDBNull(ordinal) ? 0m : Convert.ToDecimal(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
    }

    private static object? ScalarObj(CompanyStore store, string sql, params (string Name, object? Value)[] bindings)
    {
        using var cmd = store.Connection.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in bindings)
        {
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        return cmd.ExecuteScalar();
    }

    private static string? ScalarS(CompanyStore store, string sql, params (string Name, object? Value)[] bindings)
    {
        using var cmd = store.Connection.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in bindings)
        {
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        return cmd.ExecuteScalar() as string;
    }

    /// <summary>
    /// The Tax Run action of frmPayRoll (frmPayRoll.frm:7598-7831): computes PAYE for every
    /// employee with payroll rows on an open pay date, writes it into the PAYE rows, the
    /// lump-sum rows, the medical credit ledger and a new tax_run row, and records the run
    /// in the audit log. An employee that cannot be computed is carried as a skip reason.
    /// </summary>
    public static TaxRunReport TaxRun(CompanyStore store, long payDateId, IReadOnlyList<long>? employeeIds = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        DateOnly payDate;
        using (var pd = store.Connection.CreateCommand())
        {
            pd.CommandText = "SELECT pay_date, period_closed FROM pay_date WHERE id = $id";
            pd.Parameters.AddWithValue("$id", payDateId);
            using var reader = pd.ExecuteReader();
            if (!reader.Read())
            {
                throw new InvalidOperationException($"pay date id {payDateId} is not in the company file");
            }

            payDate = DateOnly.ParseExact(reader.GetString(0), "yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (reader.GetInt64(1) != 0L)
            {
                throw new PayDateClosedException(payDateId, payDate);
            }
        }

        var dateText = payDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var employees = new List<long>();
        using (var list = store.Connection.CreateCommand())
        {
            list.CommandText =
                "SELECT DISTINCT employee_id FROM (" +
                "SELECT employee_id FROM payroll_detail_tax WHERE pay_date = $date " +
                "UNION SELECT employee_id FROM payroll_line WHERE pay_date = $date)" + (employeeIds is { Count: > 0 }
                    ? " WHERE employee_id IN (" + string.Join(",", employeeIds.Select((_, i) => "$e" + i)) + ")"
                    : string.Empty) +
                " ORDER BY employee_id";
            list.Parameters.AddWithValue("$date", dateText);
            if (employeeIds is { Count: > 0 })
            {
                // The placeholder order matches the one built into the SQL above.
                for (int i = 0; i < employeeIds!.Count; i++)
                {
                    list.Parameters.AddWithValue("$e" + i, employeeIds[i]);
                }
            }

            using var reader = list.ExecuteReader();
            while (reader.Read())
            {
                employees.Add(reader.GetInt64(0));
            }
        }

        var results = new List<TaxRunEmployeeResult>(employees.Count);
        // The cache is keyed by the input's ending year. A fallback year is stored under the
        // requested year, so it is looked up only once.
        var tablesByYear = new Dictionary<int, TaxTables>();
        using var tx = store.Connection.BeginTransaction();
        using var inputs = new PayeInputQueries(store);
        foreach (var employeeId in employees)
        {
            PayeInput input;
            try
            {
                // Failures to read inputs become per-employee skips. Only other exception types
                // abort the run.
                input = inputs.ForPayDate(employeeId, payDate);
            }
            catch (BracketGapException ex)
            {
                results.Add(Skipped(employeeId, TaxRunSkipReason.BracketGap, ex.Message));
                continue;
            }
            catch (MissingTaxYearException ex)
            {
                results.Add(Skipped(employeeId, TaxRunSkipReason.MissingTaxYear, ex.Message));
                continue;
            }
            catch (InvalidOperationException ex)
            {
                results.Add(Skipped(employeeId, TaxRunSkipReason.UncomputableEmployee, ex.Message));
                continue;
            }

            // A year with no rules and no usable company-year rules is skipped with
            // MissingTaxYear.
            if (!TryTables(store, input.TaxYear, tablesByYear, out var tables, out var missing))
            {
                // The year's tax tables are company-specific data the operator has
                // not loaded yet: carry the employee as a warning rather than abort
                // the run, matching the missing-year branches above.
                results.Add(Skipped(employeeId, missing!.Value,
                    "tax year " + input.TaxYear.EndingYear.ToString(CultureInfo.InvariantCulture) +
                    " has no tax tables in the company file"));
                continue;
            }

            // Legacy-mode rows hold the period portion the production engine ran on; it is
            // fed forward when it differs from the date-based portion.
            var trace = LegacyTrace(store, tx, employeeId, dateText);
            // The stored portion replaces the computed one only when it is positive and differs
            // from the date-based portion by more than 0.0001. For example, a stored 0.5 against a
            // computed 0.4839 is fed forward, but a stored 0.48391 against 0.48390 is not.
            if (trace?.PeriodPortion is { } storedPortion && storedPortion > 0m
                && Math.Abs(storedPortion - PeriodPortionCalculator.Calculate(input)) > 0.0001m)
            {
                input = input with { StoredPeriodPortion = storedPortion };
            }

            PayeResult result;
            try
            {
                result = PayeCalculator.Calculate(input, tables);
            }
            catch (BracketGapException ex)
            {
                results.Add(Skipped(employeeId, TaxRunSkipReason.BracketGap, ex.Message));
                continue;
            }
            catch (MissingTaxYearException ex)
            {
                results.Add(Skipped(employeeId, TaxRunSkipReason.MissingTaxYear, ex.Message));
                continue;
            }
            catch (LumpSumDirectiveRequiredException ex)
            {
                results.Add(Skipped(employeeId, TaxRunSkipReason.LumpSumWithoutDirective, ex.Message));
                continue;
            }

            // The lump-sum two-step of legacy-mode rows (HandlePreviousTaxPayments2 lines
            // 580-585, 682-699): when the legacy lump-sum liability came to zero and the
            // annual liability cleared the medical credit, the lump-sum tax line is not
            // written again.
            var secondPassCovered = trace != null
                && trace.LumpSumLiability.GetValueOrDefault() == 0m
                && trace.LiabilityBeforeTaxCredit.GetValueOrDefault() - trace.TaxLiability.GetValueOrDefault()
                    > input.MedicalTaxCreditAvailable + input.MedicalTaxCreditCarriedForward + 0.005m;

            WriteEmployee(store, tx, payDate, dateText, employeeId, input, result, secondPassCovered);
            results.Add(new TaxRunEmployeeResult(employeeId, true, null, null, result.Paye, result.BonusTax));
        }

        // TaxRunEvent is an explicit audited action, not a reconstructed legacy docket.
        TeldeFen.Store.Audit.Record(
            store.Connection,
            store.Actor,
            "tax_run_event",
            payDateId.ToString(CultureInfo.InvariantCulture),
            "insert",
            null,
            System.Text.Json.JsonSerializer.Serialize(new
            {
                pay_date_id = payDateId,
                pay_date = dateText,
                employees = results.Count,
                computed = results.Count(r => r.Computed),
            }));
        tx.Commit();
        return new TaxRunReport(payDateId, payDate, results);
    }

    private static TaxRunEmployeeResult Skipped(long employeeId, TaxRunSkipReason reason, string detail)
    {
        return new TaxRunEmployeeResult(employeeId, false, reason, detail, null, null);
    }

    /// <summary>
    /// The schedule for the input's year, falling back to the company's own year when
    /// the data carries rules but none for the input's. Neither set carrying rules is
    /// the checked-table docket (tax.bas:800-803).
    /// </summary>
    private static bool TryTables(CompanyStore store, TaxYear year, Dictionary<int, TaxTables> cache,
        out TaxTables tables, out TaxRunSkipReason? missing)
    {
        if (cache.TryGetValue(year.EndingYear, out tables!))
        {
            missing = null;
            return true;
        }

        int? resolved;
        if (HasRules(store, year.EndingYear))
        {
            resolved = year.EndingYear;
        }
        else
        {
            int? companyYear = CompanyRuleYear(store);
            // The company's year is used only when it has rules of its own. Otherwise the result
            // is null and the employee is skipped.
            resolved = companyYear is { } c && HasRules(store, c) ? c : null;
        }

        if (resolved == null)
        {
            tables = null!;
            missing = TaxRunSkipReason.MissingTaxYear;
            return false;
        }

        tables = TaxTablesStore.Load(store, new TaxYear(resolved.Value));
        cache[year.EndingYear] = tables;
        missing = null;
        return true;
    }

    private static bool HasRules(CompanyStore store, int endingYear)
    {
        using var check = store.Connection.CreateCommand();
        check.CommandText = "SELECT EXISTS(SELECT 1 FROM tax_rules WHERE tax_year = $year)";
        check.Parameters.AddWithValue("$year", endingYear);
        return Convert.ToInt64(check.ExecuteScalar(), CultureInfo.InvariantCulture) != 0L;
    }

    private static int? CompanyRuleYear(CompanyStore store)
    {
        using var command = store.Connection.CreateCommand();
        command.CommandText = "SELECT tax_year_end FROM company LIMIT 1";
        // A NULL or non-text value means there is no company year.
        return command.ExecuteScalar() is string endText
            ? DateOnly.ParseExact(endText, "yyyy-MM-dd", CultureInfo.InvariantCulture).Year
            : null;
    }

    private static void WriteEmployee(CompanyStore store, SqliteTransaction tx, DateOnly payDate,
        string dateText, long employeeId, PayeInput input, PayeResult result,
        bool secondPassCovered)
    {
        // The PAYE rows Initialise left at zero get the computed PAYE.
        Exec(store, tx,
            "UPDATE payroll_detail_deduction SET rate = $v, total = $v WHERE employee_id = $emp AND pay_date = $date AND upper(trim(description)) = 'PAYE'",
            ("$v", result.Paye), ("$emp", employeeId), ("$date", dateText));
        Exec(store, tx,
            "UPDATE payroll_line SET unit = $v, total = $v WHERE employee_id = $emp AND pay_date = $date AND kind = 'deduction' AND upper(trim(description)) = 'PAYE'",
            ("$v", result.Paye), ("$emp", employeeId), ("$date", dateText));

        // An employee without payroll lines gets the detail rows only.
        var hasLines = Convert.ToInt64(
                Scalar(store, tx,
                    "SELECT COUNT(*) FROM payroll_line WHERE employee_id = $emp AND pay_date = $date",
                    ("$emp", employeeId), ("$date", dateText)),
                CultureInfo.InvariantCulture) > 0L;

        // When the lump-sum tax already on the pay date equals the liability of the first
        // recorded run, the figures before the medical credit are written again.
        object? existing = Scalar(store, tx,
            "SELECT SUM(total) FROM payroll_line WHERE employee_id = $emp AND pay_date = $date AND kind = 'deduction' AND upper(trim(description)) = 'LUMPSUM TAX'",
            ("$emp", employeeId), ("$date", dateText));
        // Only the first run by ordinal whose liability before credit equals its tax liability is
        // compared. Later runs never decide this.
        object? ledgerLiability = Scalar(store, tx,
            "SELECT lump_sum_liability FROM tax_run WHERE employee_id = $emp AND pay_date = $date AND lump_sum_liability IS NOT NULL AND liability_before_tax_credit = tax_liability ORDER BY run_ordinal LIMIT 1",
            ("$emp", employeeId), ("$date", dateText));
        // Both sums must be present and equal. A null on either side means the figures before the
        // medical credit are not reused.
        bool ledgerApplies = ledgerLiability is not null && existing is not null &&
                             Decimal(existing) == Decimal(ledgerLiability);

        // The LUMPSUM TAX rows are removed on every run, even when none is written again below.
        // This is why a rerun never leaves two lump-sum lines.
        Exec(store, tx,
            "DELETE FROM payroll_line WHERE employee_id = $emp AND pay_date = $date AND kind = 'deduction' AND upper(trim(description)) = 'LUMPSUM TAX'",
            ("$emp", employeeId), ("$date", dateText));
        Exec(store, tx,
            "DELETE FROM payroll_detail_deduction WHERE employee_id = $emp AND pay_date = $date AND upper(trim(description)) = 'LUMPSUM TAX'",
            ("$emp", employeeId), ("$date", dateText));

        // The raw value gates the insert, and the rounded value is what gets written. A raw 0.004
        // still writes a line of 0.00.
        var bonusTaxRaw = ledgerApplies ? result.BonusTaxBeforeMedicalCredit : result.BonusTaxRaw;
        var bonusTax = ledgerApplies ? Money.Round2(result.BonusTaxBeforeMedicalCredit) : result.BonusTax;
        if (bonusTaxRaw != 0m && !secondPassCovered)
        {
            if (hasLines)
            {
                Exec(store, tx,
                    "INSERT INTO payroll_line (employee_id, pay_date, kind, code, description, unit, times, total, show_on_payslip) VALUES ($emp, $date, 'deduction', 4102, 'LUMPSUM TAX', $v, 1, $v, 1)",
                    ("$emp", employeeId), ("$date", dateText), ("$v", bonusTax));
            }

            Exec(store, tx,
                "INSERT INTO payroll_detail_deduction (employee_id, pay_date, description, rate, quantity, total, before_tax, irp5_code, fringe_benefit) VALUES ($emp, $date, 'LUMPSUM TAX', $v, 1, $v, 0, 4102, 0)",
                ("$emp", employeeId), ("$date", dateText), ("$v", bonusTax));
        }

        // Lump-sum tax on a directive (code 4115) replaces any earlier directive row.
        Exec(store, tx,
            "DELETE FROM payroll_line WHERE employee_id = $emp AND pay_date = $date AND kind = 'deduction' AND code = 4115 AND upper(trim(description)) = 'LUMP SUM TAX (DIRECTIVE)'",
            ("$emp", employeeId), ("$date", dateText));
        Exec(store, tx,
            "DELETE FROM payroll_detail_deduction WHERE employee_id = $emp AND pay_date = $date AND irp5_code = 4115 AND upper(trim(description)) = 'LUMP SUM TAX (DIRECTIVE)'",
            ("$emp", employeeId), ("$date", dateText));
        if (result.LumpSumTax != 0m)
        {
            if (hasLines)
            {
                Exec(store, tx,
                    "INSERT INTO payroll_line (employee_id, pay_date, kind, code, description, unit, times, total, show_on_payslip) VALUES ($emp, $date, 'deduction', 4115, 'LUMP SUM TAX (DIRECTIVE)', $v, 1, $v, 1)",
                    ("$emp", employeeId), ("$date", dateText), ("$v", result.LumpSumTax));
            }

            Exec(store, tx,
                "INSERT INTO payroll_detail_deduction (employee_id, pay_date, description, rate, quantity, total, before_tax, irp5_code, fringe_benefit) VALUES ($emp, $date, 'LUMP SUM TAX (DIRECTIVE)', $v, 1, $v, 0, 4115, 0)",
                ("$emp", employeeId), ("$date", dateText), ("$v", result.LumpSumTax));
        }

        // This updates only the ledger row from 2013 onwards. A pay date without one is
        // unaffected.
        Exec(store, tx,
            "UPDATE payroll_medical_tax_credit SET tax_credit_used = $used, tax_credit_available = $after WHERE employee_id = $emp AND pay_date = $date",
            ("$used", result.MedicalTaxCreditUsed), ("$after", result.MedicalTaxCreditAvailableAfter),
            ("$emp", employeeId), ("$date", dateText));

        // This is the liability before the medical credit that the ledger stores. For example, a
        // YTD liability of 12000, less 11000 paid, plus a bonus tax of 300 gives 1300. When it is
        // exactly zero, ytd_tax_liability is written as 0 as well.
        var bonusTaxTotal = result.YtdTaxLiability - input.PayePaidYtd + result.BonusTaxBeforeMedicalCredit;
        Exec(store, tx,
            "INSERT INTO tax_run (\n" +
            "    employee_id, pay_date,\n" +
            "    taxable_income, actual_ytd, annual_equivalent, ytd_tax_liability, tax_paid, tax_liability,\n" +
            "    lump_sum_amount, lump_sum_actual_ytd, lump_sum_annual_equivalent, lump_sum_ytd_liability,\n" +
            "    lump_sum_tax_paid, lump_sum_liability, period_portion, employee_age, liability_before_tax_credit,\n" +
            // The input side of the ledger: the DOB/DATE_JOINED/DATE_TERMINATED/PayCycle
            // this run consumed. One row per run: a rerun adds the next ordinal.
            "    input_date_of_birth, input_date_joined, input_date_terminated, input_pay_cycle, run_ordinal)\n" +
            "VALUES (\n" +
            "    $emp, $date,\n" +
            "    $taxable, $ytd, $annual, $ytdliab, $paid, $paye,\n" +
            "    $bonus, $bonusytd, $bonusannual, $bonusytdliab,\n" +
            "    $bonustaxpaid, $bonustax, $portion, $age, $beforecredit,\n" +
            "    $dob, $joined, $terminated, $cycle,\n" +
            "    (SELECT COALESCE(MAX(run_ordinal), 0) + 1 FROM tax_run AS prev WHERE prev.employee_id = $emp AND prev.pay_date = $date))",
            ("$emp", employeeId),
            ("$date", dateText),
            ("$taxable", input.TaxableIncomeThisPeriod),
            ("$ytd", input.TaxableIncomeYtd),
            ("$annual", result.AnnualEquivalent),
            ("$ytdliab", bonusTaxTotal == 0m ? 0m : result.YtdTaxLiability),
            ("$paid", input.PayePaidYtd),
            ("$paye", result.Paye),
            ("$bonus", input.BonusThisPeriod),
            ("$bonusytd", input.BonusYtd),
            ("$bonusannual", result.AnnualEquivalent + input.BonusYtd),
            ("$bonusytdliab", result.BonusTaxBeforeMedicalCredit + input.BonusTaxPaidYtd),
            ("$bonustaxpaid", input.BonusTaxPaidYtd),
            ("$bonustax", result.BonusTax),
            ("$portion", result.PeriodPortion),
            ("$age", PayeCalculator.LegacyWrittenAge(input.DateOfBirth, payDate)),
            ("$beforecredit", bonusTaxTotal),
            ("$dob", input.DateOfBirth.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
            ("$joined", input.DateJoined.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
            ("$terminated", input.DateTerminated?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
            ("$cycle", CycleText(input.Cycle)));

        // This holds one row per employee and pay date. A rerun overwrites every column except
        // uif, which this insert leaves NULL and the update never touches.
        Exec(store, tx,
            "INSERT INTO recomputed_tax_run (\n" +
            "    employee_id, pay_date, paye, bonus_tax, uif, medical_credit_used,\n" +
            "    annual_equivalent, ytd_tax_liability, period_portion, employee_age, trace)\n" +
            "VALUES ($emp, $date, $paye, $bonus, NULL, $used, $annual, $ytdliab, $portion, $age, $trace)\n" +
            "ON CONFLICT (employee_id, pay_date) DO UPDATE SET\n" +
            "    paye = excluded.paye,\n" +
            "    bonus_tax = excluded.bonus_tax,\n" +
            "    medical_credit_used = excluded.medical_credit_used,\n" +
            "    annual_equivalent = excluded.annual_equivalent,\n" +
            "    ytd_tax_liability = excluded.ytd_tax_liability,\n" +
            "    period_portion = excluded.period_portion,\n" +
            "    employee_age = excluded.employee_age,\n" +
            "    trace = excluded.trace",
            ("$emp", employeeId), ("$date", dateText), ("$paye", result.Paye),
            ("$bonus", result.BonusTax), ("$used", result.MedicalTaxCreditUsed),
            ("$annual", result.AnnualEquivalent), ("$ytdliab", result.YtdTaxLiability),
            ("$portion", result.PeriodPortion), ("$age", PayeCalculator.LegacyWrittenAge(input.DateOfBirth, payDate)),
            // The year's calculation trace: one line per decision point with the retained
            // legacy precision.
            ("$trace", string.Join('\n', result.Trace)));
    }

    private static string CycleText(PayCycle cycle)
    {
        return cycle switch
        {
            PayCycle.Monthly => "Monthly",
            PayCycle.Weekly => "Weekly",
            PayCycle.BiWeekly => "Bi-Weekly",
            PayCycle.Daily => "Daily",
            _ => throw new ArgumentOutOfRangeException(nameof(cycle), cycle, "unknown pay cycle"),
        };
    }

    private static void Exec(CompanyStore store, SqliteTransaction tx, string sql,
        params (string Name, object? Value)[] bindings)
    {
        using var cmd = store.Connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        foreach (var (name, value) in bindings)
        {
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        cmd.ExecuteNonQuery();
    }

    private static object? Scalar(CompanyStore store, SqliteTransaction tx, string sql,
        params (string Name, object? Value)[] bindings)
    {
        using var cmd = store.Connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        foreach (var (name, value) in bindings)
        {
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        object? scalar = cmd.ExecuteScalar();
        // A DBNull result is turned into null, so callers can test for a null in one place.
        return scalar is DBNull ? null : scalar;
    }

    /// <summary>
    /// The trace of an imported legacy run for this employee and pay date (the latest
    /// tax_run row without a pinned date of birth), or null when there is none.
    /// </summary>
    private static LegacyRunTrace? LegacyTrace(CompanyStore store, SqliteTransaction tx,
        long employeeId, string dateText)
    {
        using var cmd = store.Connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText =
            "SELECT period_portion, tax_liability, lump_sum_liability, liability_before_tax_credit\n" +
            "FROM tax_run WHERE employee_id = $emp AND pay_date = $date AND input_date_of_birth IS NULL\n" +
            "ORDER BY run_ordinal DESC, id DESC LIMIT 1";
        cmd.Parameters.AddWithValue("$emp", employeeId);
        cmd.Parameters.AddWithValue("$date", dateText);
        using var reader = cmd.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }

        return new LegacyRunTrace(
            reader.IsDBNull(0) ? null : Convert.ToDecimal(reader.GetValue(0), CultureInfo.InvariantCulture),
            reader.IsDBNull(1) ? null : Convert.ToDecimal(reader.GetValue(1), CultureInfo.InvariantCulture),
            reader.IsDBNull(2) ? null : Convert.ToDecimal(reader.GetValue(2), CultureInfo.InvariantCulture),
            reader.IsDBNull(3) ? null : Convert.ToDecimal(reader.GetValue(3), CultureInfo.InvariantCulture));
    }

    private static decimal Decimal(object value)
    {
        return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
    }

    private sealed record LegacyRunTrace(
        decimal? PeriodPortion,
        decimal? TaxLiability,
        decimal? LumpSumLiability,
        decimal? LiabilityBeforeTaxCredit);

    /// <summary>
    /// Per-employee UIF (set_UIF_deduction, frmPayRoll.frm:1796-1801): the employee UIF
    /// deduction row (code 1000) plus the employer CO UIF row. Raises when the company
    /// file has no tax rules for the pay date's year or earlier.
    /// </summary>
    public static decimal SaveUif(CompanyStore store, long payDateId, long employeeId)
    {
        ArgumentNullException.ThrowIfNull(store);
        using var tx = store.Connection.BeginTransaction();
        var amount = SaveUif(store, tx, payDateId, employeeId);
        tx.Commit();
        return amount;
    }

    internal static decimal SaveUif(
        CompanyStore store,
        SqliteTransaction tx,
        long payDateId,
        long employeeId)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(tx);
        var (payDate, mode) = ReadUifPayDate(store, tx, payDateId);
        // The public path throws when no ceiling can be resolved. Initialise uses TrySaveUif
        // instead, which records a warning.
        var monthlyCeiling = UifContributionCeiling(store, tx, payDate)
            ?? throw new InvalidOperationException(
                $"the company file has no tax rules for tax year {TaxYear.ForDate(payDate).EndingYear.ToString(CultureInfo.InvariantCulture)} or earlier, so the UIF ceiling for {payDate:yyyy-MM-dd} is unknown");
        return WriteUif(store, tx, payDate, mode, employeeId, monthlyCeiling);
    }

    /// <summary>
    /// The Initialise-time UIF: the checked-table absence is a warning that names
    /// the missing year (tax.bas:800-803, holloans.bas:15933-15935, F-116), carried by
    /// UIF instead of a throw at this call site.
    /// </summary>
    internal static bool TrySaveUif(
        CompanyStore store,
        SqliteTransaction tx,
        long payDateId,
        long employeeId,
        out decimal amount,
        out string? skipReason)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(tx);
        var (payDate, mode) = ReadUifPayDate(store, tx, payDateId);
        var monthlyCeiling = UifContributionCeiling(store, tx, payDate);
        if (monthlyCeiling == null)
        {
            amount = 0m;
            skipReason = "UIF skipped, no tax rules for tax year "
                + TaxYear.ForDate(payDate).EndingYear.ToString(CultureInfo.InvariantCulture)
                + " or earlier (ceiling unknown)";
            return false;
        }

        amount = WriteUif(store, tx, payDate, mode, employeeId, monthlyCeiling.Value);
        skipReason = null;
        return true;
    }

    private static decimal WriteUif(
        CompanyStore store,
        SqliteTransaction tx,
        DateOnly payDate,
        RoundingMode mode,
        long employeeId,
        decimal monthlyCeiling)
    {
        var payDateText = payDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var input = UifInputBuilder.ForPayDate(store, employeeId, payDate);
        // The monthly ceiling is scaled to the employee's cycle before the employee amount is
        // computed and rounded to two decimals.
        var ceiling = UifCalculator.ScaledCeiling(monthlyCeiling, input.Cycle);
        var amount = Money.Round2(UifCalculator.Employee(
            input.Base, ceiling, input.Contributes, mode));

        // DoUIF clears this employee's UIF rows for the pay date before inserting the
        // employee deduction and employer CO row (holloans.bas:16090-16101).
        Exec(store, tx,
            "DELETE FROM payroll_line WHERE employee_id = $emp AND pay_date = $date AND kind = 'deduction' AND code = $code",
            ("$emp", employeeId), ("$date", payDateText), ("$code", UifCode));
        Exec(store, tx,
            "DELETE FROM payroll_detail_deduction WHERE employee_id = $emp AND pay_date = $date AND irp5_code = $code",
            ("$emp", employeeId), ("$date", payDateText), ("$code", UifCode));
        Exec(store, tx,
            "DELETE FROM coc_non_tax WHERE employee_id = $emp AND pay_date = $date AND coc_code = $code",
            ("$emp", employeeId), ("$date", payDateText), ("$code", UifCode));

        Exec(store, tx,
            "INSERT INTO payroll_line (employee_id, pay_date, kind, code, description, unit, times, total, show_on_payslip) VALUES ($emp, $date, 'deduction', $code, 'UIF', $v, 1, $v, 1)",
            ("$emp", employeeId), ("$date", payDateText), ("$code", UifCode), ("$v", amount));
        Exec(store, tx,
            "INSERT INTO payroll_detail_deduction (employee_id, pay_date, description, rate, quantity, total, before_tax, irp5_code, fringe_benefit) VALUES ($emp, $date, 'UIF', $v, 1, $v, 0, $code, 0)",
            ("$emp", employeeId), ("$date", payDateText), ("$code", UifCode), ("$v", amount));
        // The employer CO UIF row is written at the same amount as the employee deduction, and it
        // shows on the payslip.
        Exec(store, tx,
            "INSERT INTO coc_non_tax (employee_id, pay_date, coc_description, coc_code, coc_unit, coc_times, coc_total, show_on_payslip, is_import) VALUES ($emp, $date, 'CO UIF', $code, $v, 1, $v, 1, 0)",
            ("$emp", employeeId), ("$date", payDateText), ("$code", UifCode), ("$v", amount));
        return amount;
    }

    private static (DateOnly PayDate, RoundingMode Mode) ReadUifPayDate(
        CompanyStore store,
        SqliteTransaction tx,
        long payDateId)
    {
        // modHourlyEmployees.bas:283-297: the column's "legacy" text selects the legacy
        // rounding, and anything else is proper.
        using var pay = store.Connection.CreateCommand();
        pay.Transaction = tx;
        pay.CommandText = "SELECT pay_date, rounding_mode, period_closed FROM pay_date WHERE id = $id";
        pay.Parameters.AddWithValue("$id", payDateId);
        using var reader = pay.ExecuteReader();
        if (!reader.Read())
        {
            throw new InvalidOperationException($"pay date id {payDateId} is not in the company file");
        }

        // A closed period is a controlled refusal of the write.
        var date = DateOnly.ParseExact(
            reader.GetString(0),
            "yyyy-MM-dd",
            CultureInfo.InvariantCulture);
        if (reader.GetInt64(2) != 0L)
        {
            throw new PayDateClosedException(payDateId, date);
        }

        // The comparison ignores case, and a NULL rounding_mode throws here.
        var mode = string.Equals(
            reader.GetString(1),
            "legacy",
            StringComparison.OrdinalIgnoreCase)
                ? RoundingMode.Legacy
                : RoundingMode.Exact;
        return (date, mode);
    }

    /// <summary>
    /// DoUIF's rate resolution (holloans.bas:15893-15903, 16003-16016): the contribution
    /// ceiling of the latest tax year with rules that is not later than the pay date's own
    /// year, or null when there is none.
    /// </summary>
    private static decimal? UifContributionCeiling(
        CompanyStore store,
        SqliteTransaction tx,
        DateOnly payDate)
    {
        // Rates in a later tax year's row are not read (Module1.bas:7692).
        using var query = store.Connection.CreateCommand();
        query.Transaction = tx;
        // This takes the latest year with rules at or before the pay date's ending year. For
        // example, if 2025 is missing but 2024 has rules, the 2024 ceiling is used.
        query.CommandText = "SELECT MAX(tax_year) FROM tax_rules WHERE tax_year <= $year";
        query.Parameters.AddWithValue("$year", TaxYear.ForDate(payDate).EndingYear);
        var scalar = query.ExecuteScalar();
        if (scalar is null || scalar is DBNull)
        {
            return null;
        }

        var taxYear = (int)Convert.ToInt64(scalar, CultureInfo.InvariantCulture);
        var tables = TaxTablesStore.Load(store, new TaxYear(taxYear));
        // The stored ceiling is divided by 100, so a stored 17712 becomes 177.12.
        return tables.UifMonthlyCeiling / 100m;
    }

    private sealed record LoanRow(
        long Id,
        long? LegacyId,
        string Description,
        decimal Instalment,
        decimal Balance,
        DateOnly? StartDate,
        DateOnly? EndDate,
        bool IsSavingWithdrawal);

    private sealed record EarningTemplate(
        long Id,
        string Description,
        decimal Unit,
        decimal Times,
        bool Taxable,
        decimal PntTaxable,
        long? Irp5Code,
        bool CompanyContribution,
        bool ShowOnPayslip,
        bool IsFormula);

    private sealed record DeductionTemplate(
        long Id,
        string Description,
        decimal Unit,
        decimal Times,
        bool BeforeTax,
        long? Irp5Code,
        bool FringeBenefit,
        bool ShowOnPayslip,
        bool IsFormula);

    private sealed record TaxableRow(
        string Description,
        decimal Amount,
        decimal PntTaxable,
        decimal Total,
        long? Irp5Code);
}
