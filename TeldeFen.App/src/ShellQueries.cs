/*
 * Reads payroll data from the SQLite store for the shell's screens: employee lists and detail, pay
 * dates, payslip lines with their messages, notes and display lines, year-to-date and year totals,
 * editable payroll lines, setup types and loans. Each public method takes a connection the caller
 * has opened and owns, runs parameterised SELECTs and maps the rows into view-model or row
 * objects. The mapping goes through shared private helpers (Text, Total, IsoDateOf, DisplayName)
 * that turn NULL into empty text, zero or null. Dates are bound and compared as zero-padded
 * yyyy-MM-dd text, so plain text comparison in SQL follows date order. No state is kept between
 * calls, so they can be made in any order.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using TeldeFen.App.ViewModels;
using TeldeFen.Core;
using TeldeFen.Engine;

namespace TeldeFen.App;

public static class ShellQueries {
    /// <summary>
    /// Codes 9997 through 9999 inclusive are filtered out of payslip lines and year-to-date sums by
    /// the test code &lt; low OR code &gt; high; the queries also let NULL codes through
    /// explicitly, because any comparison with NULL would otherwise drop those lines.
    /// </summary>
    const int PayslipOnlyCodeLow = 9997;
    const int PayslipOnlyCodeHigh = 9999;
    /// <summary>
    /// A deduction with this code is summed as PAYE and is kept out of the UIF total, even when its
    /// description reads UIF.
    /// </summary>
    const int PayeCode = 4102;
    /// <summary>
    /// Slots 1 to 5 map to the display1..display5 column pairs read in DisplayLines.
    /// </summary>
    const int DisplayLineCount = 5;
    /// <summary>
    /// Compared after trimming and ignoring case, so a stored "[s] none" also hides its slot.
    /// </summary>
    const string NoDisplayChoice = "[S] NONE";
    /// <summary>
    /// Fixed width and zero padding are what make text comparisons such as pay_date &gt;= $from
    /// agree with calendar order.
    /// </summary>
    const string IsoDate = "yyyy-MM-dd";
    const string LineBreak = "\r\n";

    // Shared so the shell's Archived filter and ShowArchived recognise it.
    public const string ArchivedStatus = "Archived";

    /// <summary>
    /// Matched against payroll_detail_deduction.irp5_code for the year-total UIF, whereas
    /// PayslipYearToDate finds UIF by description.
    /// </summary>
    const int UifIrp5Code = 1000;

    // A display line is in force on the run's pay date unless its
    // date-in-force lies after that date.  Nothing typed means always shown;
    // text that is not a date is never used to hide a line.
    static bool? InForce(string dateText, DateOnly payDate) {
        // Null means "no usable date" and DisplayLines treats it as in force. The test is <=, so a
        // date equal to the pay date is in force and a date one day later returns false.
        if (dateText.Length == 0) return null;
        // Only the exact four-digit, two-digit, two-digit form parses; a time part or any other
        // layout gives null, so the line stays visible.
        if (!DateTime.TryParseExact(dateText, IsoDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var inForceFrom))
            return null;
        return DateOnly.FromDateTime(inForceFrom) <= payDate;
    }

    /// <summary>
    /// Reads the single company row, id 1. ExecuteScalar yields null for a missing row and DBNull
    /// for a NULL name, and the as-cast turns both into null.
    /// </summary>
    public static string? CompanyName(SqliteConnection connection) {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT name FROM company WHERE id = 1";
        return command.ExecuteScalar() as string;
    }

    /// <summary>
    /// Archived employees sort after all others. Within each group the order is employee number,
    /// then last and first name, with legacy_id and id as final tie-breakers so equal names keep a
    /// stable order.
    /// </summary>
    public static IReadOnlyList<EmployeeRow> Employees(SqliteConnection connection) {
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT id, employee_number, first_name, last_name, identity_number, date_terminated, status, legacy_id
            FROM employee
            ORDER BY CASE WHEN status = $archived THEN 1 ELSE 0 END, employee_number, last_name, first_name, legacy_id, id
            """;
        // Binding the constant keeps the SQL's archived test in step with the ordinal comparison
        // in ReadEmployees; both are case-sensitive.
        command.Parameters.AddWithValue("$archived", ArchivedStatus);
        return ReadEmployees(command);
    }

    /// <summary>
    /// Same columns and ordering as Employees, restricted to one pay cycle. The column order must
    /// match what ReadEmployees reads by ordinal.
    /// </summary>
    public static IReadOnlyList<EmployeeRow> CycleEmployees(SqliteConnection connection, long payCycleId) {
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT id, employee_number, first_name, last_name, identity_number, date_terminated, status, legacy_id
            FROM employee
            WHERE pay_cycle_id = $c
            ORDER BY CASE WHEN status = $archived THEN 1 ELSE 0 END, employee_number, last_name, first_name, legacy_id, id
            """;
        command.Parameters.AddWithValue("$c", payCycleId);
        command.Parameters.AddWithValue("$archived", ArchivedStatus);
        return ReadEmployees(command);
    }

    /// <summary>
    /// Expects columns in this order: 0 id, 1 number, 2 first name, 3 last name, 4 identity number,
    /// 5 date_terminated, 6 status, 7 legacy_id. A NULL number or identity number becomes empty
    /// text.
    /// </summary>
    static IReadOnlyList<EmployeeRow> ReadEmployees(SqliteCommand command) {
        using var reader = command.ExecuteReader();
        var rows = new List<EmployeeRow>();
        while (reader.Read()) {
            // The comparison is ordinal, so only the exact text "Archived" marks a row archived;
            // NULL status never does.
            var archived = !reader.IsDBNull(6) && string.Equals(reader.GetString(6), ArchivedStatus, StringComparison.Ordinal);
            rows.Add(new EmployeeRow(
                reader.GetInt64(0),
                reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                DisplayName(reader.IsDBNull(2) ? null : reader.GetString(2),
                            reader.IsDBNull(3) ? null : reader.GetString(3), archived, reader.IsDBNull(7) ? null : reader.GetInt64(7)),
                reader.IsDBNull(4) ? string.Empty : reader.GetString(4)) {
                // Any non-NULL date_terminated sets Terminated, whatever its text.
                Terminated = !reader.IsDBNull(5),
                Archived = archived
            });
        }
        return rows;
    }

    // [pr_master.pas:371-387] PROCEDURE TEmployee.FindLastPay scans the pay
    // table backwards from the most recent run until the employee is found;
    // listing every pay date the employee has a payslip line on says the same
    // thing as a query, newest first.
    public static IReadOnlyList<DateOnly> PayDates(SqliteConnection connection, long employeeId) {
        // DISTINCT collapses the many payslip lines of one run into a single date. Lines hidden
        // from the payslip do not contribute, so a run holding only hidden lines is not listed.
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT DISTINCT pay_date
            FROM payroll_line
            WHERE employee_id = $e AND show_on_payslip = 1
            ORDER BY pay_date DESC
            """;
        command.Parameters.AddWithValue("$e", employeeId);
        using var reader = command.ExecuteReader();
        var dates = new List<DateOnly>();
        while (reader.Read())
            dates.Add(DateOnly.ParseExact(reader.GetString(0), IsoDate, CultureInfo.InvariantCulture));
        return dates;
    }

    // Earnings then deductions in entry order [pr_master.pas:733-874
    // PrintTransactions]; the difference-only codes are left out because
    // the legacy payslip prints none of them [pr_master.pas:738-790,829-853].
    public static IReadOnlyList<PayslipLine> PayslipLines(SqliteConnection connection, long employeeId, DateOnly payDate) {
        using var command = connection.CreateCommand();
        // Earnings sort first, and every other kind follows in id order. A NULL code is kept, and
        // only the difference-only range is removed.
        command.CommandText =
            """
            SELECT kind, code, description, total
            FROM payroll_line
            WHERE employee_id = $e
              AND pay_date = $d
              AND show_on_payslip = 1
              AND (code IS NULL OR code < $low OR code > $high)
            ORDER BY CASE WHEN kind = 'earning' THEN 0 ELSE 1 END, id
            """;
        command.Parameters.AddWithValue("$e", employeeId);
        command.Parameters.AddWithValue("$d", payDate.ToString(IsoDate, CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$low", PayslipOnlyCodeLow);
        command.Parameters.AddWithValue("$high", PayslipOnlyCodeHigh);
        using var reader = command.ExecuteReader();
        var lines = new List<PayslipLine>();
        // Tracks the kind of the previous row, so a header is attached only where the kind
        // changes. For rows earning, earning, deduction the headers are "Earnings", "",
        // "Deductions".
        string? previousKind = null;
        while (reader.Read()) {
            var kind = reader.GetString(0);
            var sectionHeader = previousKind == null || !string.Equals(previousKind, kind, StringComparison.Ordinal)
                ? SectionHeaderOf(kind)
                : string.Empty;
            previousKind = kind;
            lines.Add(new PayslipLine(
                kind,
                reader.IsDBNull(1) ? null : reader.GetInt32(1),
                reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                reader.IsDBNull(3) ? 0m : Convert.ToDecimal(reader.GetValue(3), CultureInfo.InvariantCulture)) { SectionHeader = sectionHeader });
        }
        return lines;
    }

    // Non-taxable contributions [pr_trans.pas:2009-2031 pr_coc_non_tax] that
    // are marked to show on the payslip.
    public static IReadOnlyList<CompanyContributionLine> CompanyContributions(SqliteConnection connection, long employeeId, DateOnly payDate) {
        // Rows come back in insertion (id) order. A NULL description reads as empty and a NULL
        // total as zero.
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT coc_description, coc_total
            FROM coc_non_tax
            WHERE employee_id = $e AND pay_date = $d AND show_on_payslip = 1
            ORDER BY id
            """;
        command.Parameters.AddWithValue("$e", employeeId);
        command.Parameters.AddWithValue("$d", payDate.ToString(IsoDate, CultureInfo.InvariantCulture));
        using var reader = command.ExecuteReader();
        var rows = new List<CompanyContributionLine>();
        while (reader.Read())
            rows.Add(new CompanyContributionLine(Text(reader, 0), Total(reader, 1)));
        return rows;
    }

    // [pr_messages.pas:729-735] the payslip message; lines joined with real newlines.
    public static string PayslipMessage(SqliteConnection connection, long employeeId, DateOnly payDate) {
        // No rows gives an empty string. A NULL message becomes an empty line, so rows "A", NULL,
        // "B" join to "A", blank, "B" separated by CR LF.
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT message
            FROM payslip_message
            WHERE employee_id = $e AND pay_date = $d
            ORDER BY id
            """;
        command.Parameters.AddWithValue("$e", employeeId);
        command.Parameters.AddWithValue("$d", payDate.ToString(IsoDate, CultureInfo.InvariantCulture));
        using var reader = command.ExecuteReader();
        var lines = new List<string>();
        while (reader.Read())
            lines.Add(Text(reader, 0));
        return string.Join(LineBreak, lines);
    }

    // The employee note shown on the payslip [employee_notes.pas:915-920].
    public static string EmployeeNote(SqliteConnection connection, long employeeId) {
        // A missing employee and a NULL note both yield an empty string.
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT notes FROM employee WHERE id = $e";
        command.Parameters.AddWithValue("$e", employeeId);
        using var reader = command.ExecuteReader();
        return reader.Read() ? Text(reader, 0) : string.Empty;
    }

    // [pr_sets.pas:503-535] the five @Line texts with their date-in-force.
    // 'NONE' is a real stored value ('[S] NONE', setup.d1:297) that means the
    // slot is not printed [pr_master.pas:881-886], so it never reaches the
    // printer here.  A line printed without a date is shown (EncodeMask shows
    // a blank mask when InForceFrom is empty) and one whose date has not yet
    // arrived is skipped (EncodeMask shows no mask when InForceFrom > FPayDate).
    public static IReadOnlyList<PayslipDisplayLine> DisplayLines(SqliteConnection connection, DateOnly payDate) {
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT display1, display1_date, display2, display2_date, display3, display3_date,
                   display4, display4_date, display5, display5_date
            FROM company WHERE id = 1
            """;
        using var reader = command.ExecuteReader();
        // Without a company row there is nothing to show, so an empty list is returned.
        if (!reader.Read()) return Array.Empty<PayslipDisplayLine>();
        var lines = new List<PayslipDisplayLine>();
        // Text and date columns alternate, so slot n reads its text at ordinal 2n-2 and its date
        // at 2n-1; slot 3 reads ordinals 4 and 5.
        for (var slot = 1; slot <= DisplayLineCount; slot++) {
            var text = Text(reader, slot * 2 - 2).Trim();
            // Blank or none slots are dropped before their date is looked at, so a date on a
            // hidden slot has no effect.
            if (text.Length == 0 || text.Equals(NoDisplayChoice, StringComparison.OrdinalIgnoreCase)) continue;
            var dateText = Text(reader, slot * 2 - 1).Trim();
            var inForce = InForce(dateText, payDate);
            // The slot number is kept, so shown lines keep their original positions even when
            // earlier slots are skipped. The trimmed date text is passed through for display.
            if (inForce == null || inForce.Value) lines.Add(new PayslipDisplayLine(slot, text, dateText));
        }
        return lines;
    }

    // Year-to-date totals from the current tax year's runs up to and including
    // the selected run, exactly as the legacy table query summed them — all
    // cycles alike [pr_mask.pas:230-298 DoYTD, call at lns 403-406,
    // pr_tables.pas:4126-4128 table_YTD: FindFrom:=StartOfTaxYear,
    // FindTo:=date_of_payment].  The tax-year start is that of the pay date
    // (TaxYear.ForDate).  Totals stay as stored money — no rounding
    // mode applies at summing time.  UIF and the pension/medical totals are
    // found by description matching.
    public static IReadOnlyList<PayslipYtdLine> PayslipYearToDate(SqliteConnection connection, long employeeId, DateOnly payDate) {
        // The window runs from the start of the pay date's tax year through the pay date itself,
        // both ends inclusive.
        var taxYearStart = TaxYear.ForDate(payDate).Start;
        using var command = connection.CreateCommand();
        // A single aggregate row is produced. COALESCE turns an empty sum into 0. show_on_payslip
        // is not tested, so lines hidden from the payslip are still summed. upper(trim()) makes
        // the UIF match ignore case and padding. Medical needs the description to start with
        // MEDICAL, while the pension column matches PENSION, PROVIDENT or RETIREMENT anywhere. A
        // description such as "MEDICAL PENSION" therefore counts in both columns.
        command.CommandText =
            """
            SELECT
                COALESCE(SUM(CASE WHEN kind = 'earning' THEN total END), 0),
                COALESCE(SUM(CASE WHEN kind = 'deduction' AND code = $paye THEN total END), 0),
                COALESCE(SUM(CASE WHEN kind = 'deduction' AND (code IS NULL OR code <> $paye)
                                     AND upper(trim(description)) = 'UIF' THEN total END), 0),
                COALESCE(SUM(CASE WHEN kind = 'deduction' AND upper(trim(description)) LIKE 'MEDICAL%' THEN total END), 0),
                COALESCE(SUM(CASE WHEN kind = 'deduction'
                                     AND (upper(trim(description)) LIKE '%PENSION%'
                                          OR upper(trim(description)) LIKE '%PROVIDENT%'
                                          OR upper(trim(description)) LIKE '%RETIREMENT%') THEN total END), 0)
            FROM payroll_line
            WHERE employee_id = $e
              AND pay_date >= $from
              AND pay_date <= $d
              AND (code IS NULL OR code < $low OR code > $high)
            """;
        command.Parameters.AddWithValue("$e", employeeId);
        command.Parameters.AddWithValue("$from", taxYearStart.ToString(IsoDate, CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$d", payDate.ToString(IsoDate, CultureInfo.InvariantCulture));
        // Difference-only codes print nowhere [pr_mask.pas:289-294].
        command.Parameters.AddWithValue("$paye", PayeCode);
        command.Parameters.AddWithValue("$low", PayslipOnlyCodeLow);
        command.Parameters.AddWithValue("$high", PayslipOnlyCodeHigh);
        using var reader = command.ExecuteReader();
        if (!reader.Read()) return Array.Empty<PayslipYtdLine>();
        // Five lines are always returned, in this fixed order. Their labels are display text
        // matched to the five sums by ordinal 0 to 4.
        return new[] {
            new PayslipYtdLine("Taxable earnings", Total(reader, 0)),
            new PayslipYtdLine("PAYE paid", Total(reader, 1)),
            new PayslipYtdLine("UIF paid", Total(reader, 2)),
            new PayslipYtdLine("Medical aid", Total(reader, 3)),
            new PayslipYtdLine("Pension / RA", Total(reader, 4))
        };
    }

    // The year-total column of MASKEND90.TX (pr_mask.pas:281-330); the stored
    // tax run replaces the totals loop.
    public static PayslipYearTotals PayslipYearTotals(SqliteConnection connection, long employeeId, DateOnly payDate) {
        // This is the only method here that checks its connection argument; a null connection
        // throws ArgumentNullException.
        ArgumentNullException.ThrowIfNull(connection);
        var date = payDate.ToString(IsoDate, CultureInfo.InvariantCulture);
        // bounded by the start of the tax year, as PayslipYearToDate is
        var from = TaxYear.ForDate(payDate).Start.ToString(IsoDate, CultureInfo.InvariantCulture);
        decimal taxable;
        decimal tax;
        decimal lumpYear;
        decimal lumpLiability;
        // The correlated subquery keeps, for each pay date, only the row with the highest
        // run_ordinal. If one date has ordinals 1, 2 and 3 and another has only 1, then row 3 of
        // the first and row 1 of the second are summed.
        using (var command = connection.CreateCommand()) {
            // Each rerun of the tax run adds a row with the next run_ordinal, so only a pay date's
            // latest run counts, as the Tax Run screen reads it.
            command.CommandText =
                """
                SELECT
                    COALESCE(SUM(taxable_income), 0),
                    COALESCE(SUM(tax_liability), 0),
                    COALESCE(SUM(lump_sum_amount), 0),
                    COALESCE(SUM(lump_sum_liability), 0)
                FROM tax_run t
                WHERE employee_id = $e AND pay_date >= $from AND pay_date <= $d
                  AND run_ordinal = (SELECT MAX(l.run_ordinal) FROM tax_run l WHERE l.employee_id = t.employee_id AND l.pay_date = t.pay_date)
                """;
            command.Parameters.AddWithValue("$e", employeeId);
            command.Parameters.AddWithValue("$d", date);
            command.Parameters.AddWithValue("$from", from);
            using var reader = command.ExecuteReader();
            // An aggregate SELECT without GROUP BY always returns one row, so Read positions the
            // reader on it, and COALESCE has already made empty sums zero.
            reader.Read();
            taxable = Total(reader, 0);
            tax = Total(reader, 1);
            lumpYear = Total(reader, 2);
            lumpLiability = Total(reader, 3);
        }
        decimal uif;
        // UIF is summed over every payroll_detail_deduction row in the same tax-year window that
        // carries the UIF IRP5 code.
        using (var command = connection.CreateCommand()) {
            command.CommandText =
                """
                SELECT COALESCE(SUM(total), 0)
                FROM payroll_detail_deduction
                WHERE employee_id = $e AND pay_date >= $from AND pay_date <= $d AND irp5_code = $uif
                """;
            command.Parameters.AddWithValue("$e", employeeId);
            command.Parameters.AddWithValue("$d", date);
            command.Parameters.AddWithValue("$from", from);
            command.Parameters.AddWithValue("$uif", UifIrp5Code);
            using var reader = command.ExecuteReader();
            reader.Read();
            uif = Total(reader, 0);
        }
        // The arguments are positional: taxable income, tax, lump sum, lump-sum liability, UIF.
        return new PayslipYearTotals(taxable, tax, lumpYear, lumpLiability, uif);
    }

    // The read-only detail view of MENU_EMP.PAS:923-926 / INP_EMP.PAS:477-480 /
    // emp_type_table_show: field set from setup.d1 Employee (emp_employee, lns
    // 69-134).  The date terminated is shown only for a terminated employee.
    public static EmployeeDetailViewModel? EmployeeDetail(SqliteConnection connection, long employeeId) {
        // Returns null when no employee has this id. The LEFT JOIN keeps an employee whose pay
        // cycle row is missing, and that employee's cycle fields read as empty.
        using var command = connection.CreateCommand();
        // employee.pay_cycle_id replaces the pay_frequency text of setup.d1
        // (lns 118/123).
        command.CommandText =
            """
            SELECT e.employee_number, e.first_name, e.last_name, e.identity_number, e.passport_number,
                   e.income_tax_number, e.nature_of_person, e.date_of_birth, e.marital_status,
                   e.job_title, e.department, e.cost_centre, e.date_joined, e.status, e.date_terminated,
                   p.type, p.description, e.tax_directive_pct, e.revenue_office, e.payment_method, e.pay_point,
                   e.bank_name, e.bank_account_number, e.bank_branch_code, e.bank_account_holder_name,
                   e.legacy_id
            FROM employee e
            LEFT JOIN pay_cycle p ON p.id = e.pay_cycle_id
            WHERE e.id = $e
            """;
        command.Parameters.AddWithValue("$e", employeeId);
        using var reader = command.ExecuteReader();
        if (!reader.Read()) return null;
        // Ordinal 14 is date_terminated and ordinal 13 is status. Text turns NULL into empty, so a
        // NULL or empty date means not terminated.
        var terminatedText = Text(reader, 14);
        var isTerminated = terminatedText.Length > 0;
        var archived = string.Equals(Text(reader, 13), ArchivedStatus, StringComparison.Ordinal);
        var employmentFields = new List<EmployeeDetailField> {
            new("Employee number", Text(reader, 0)),
            new("Job title", Text(reader, 9)),
            new("Department", Text(reader, 10)),
            new("Cost centre", Text(reader, 11)),
            new("Pay cycle", PayCycle(Text(reader, 16), Text(reader, 15))),
            new("Date joined", Text(reader, 12)),
            new("Status", archived ? "Archived (deleted in the legacy file; pay history kept)" : Text(reader, 13))
        };
        // Added after Status, so when present it is the last Employment field.
        if (isTerminated) employmentFields.Add(new("Date terminated", terminatedText));
        var employeeNumber = Text(reader, 0);
        // The raw name parts and legacy_id (ordinal 25) go to DisplayName, which substitutes the
        // archived placeholder only when both parts are blank.
        var first = reader.IsDBNull(1) ? null : reader.GetString(1);
        var last = reader.IsDBNull(2) ? null : reader.GetString(2);
        return new EmployeeDetailViewModel(
            employeeNumber,
            DisplayName(first, last, archived, reader.IsDBNull(25) ? null : reader.GetInt64(25)),
            isTerminated,
            terminatedText,
            new[] {
                new EmployeeDetailGroup("Identity", new[] {
                    new EmployeeDetailField("Identity number", Text(reader, 3)),
                    new EmployeeDetailField("Passport number", Text(reader, 4)),
                    new EmployeeDetailField("Income tax number", Text(reader, 5)),
                    new EmployeeDetailField("Nature of person", Text(reader, 6)),
                    new EmployeeDetailField("Date of birth", Text(reader, 7)),
                    new EmployeeDetailField("Marital status", Text(reader, 8))
                }),
                new EmployeeDetailGroup("Employment", employmentFields),
                new EmployeeDetailGroup("Pay", new[] {
                    new EmployeeDetailField("Tax directive %", Text(reader, 17)),
                    new EmployeeDetailField("Revenue office", Text(reader, 18)),
                    new EmployeeDetailField("Payment method", Text(reader, 19)),
                    new EmployeeDetailField("Pay point", Text(reader, 20))
                }),
                new EmployeeDetailGroup("Bank", new[] {
                    new EmployeeDetailField("Bank name", Text(reader, 21)),
                    new EmployeeDetailField("Bank account number", Text(reader, 22)),
                    new EmployeeDetailField("Bank branch code", Text(reader, 23)),
                    new EmployeeDetailField("Account holder", Text(reader, 24))
                })
            }) { Archived = archived };
    }

    // [pr_master.pas:750-751, 820-821]: positive codes are earnings, negative
    // codes are deductions.  The V2 record keeps the kind as text (read.pas).
    static string SectionHeaderOf(string kind) =>
        string.Equals(kind, "earning", StringComparison.Ordinal) ? "Earnings" : "Deductions";

    // Every pay date with a run, as the legacy date-select list [date_sel.pas]:
    // newest first, closed or not, which is the order the Open Pay Date screen
    // needs.
    public static IReadOnlyList<PayDateChoice> PayDates(SqliteConnection connection) {
        using var command = connection.CreateCommand();
        // Pay dates sharing a date are ordered by id, newest row first.
        command.CommandText = "SELECT id, pay_date, period_closed, rounding_mode FROM pay_date ORDER BY pay_date DESC, id DESC";
        using var reader = command.ExecuteReader();
        var rows = new List<PayDateChoice>();
        while (reader.Read())
            rows.Add(new PayDateChoice(
                reader.GetInt64(0),
                DateOnly.ParseExact(reader.GetString(1), IsoDate, CultureInfo.InvariantCulture, DateTimeStyles.None),
                reader.GetInt64(2) != 0,
                RoundingModeOf(reader.GetString(3))));
        return rows;
    }

    public static IReadOnlyList<EditEmployee> PayDateEmployees(SqliteConnection connection, long payDateId) {
        // Only employees of the run's own cycle [pr_mask.pas:258].
        using var command = connection.CreateCommand();
        // The subquery resolves the run's pay cycle. An unknown pay-date id yields NULL, which
        // matches no employee, so the list is empty. Archived employees are not sorted last here.
        command.CommandText =
            """
            SELECT e.id, e.employee_number, e.first_name, e.last_name, e.legacy_id
            FROM employee e
            WHERE e.pay_cycle_id = (SELECT pay_cycle_id FROM pay_date WHERE id = $d)
            ORDER BY e.employee_number, e.last_name, e.first_name, e.legacy_id, e.id
            """;
        command.Parameters.AddWithValue("$d", payDateId);
        using var reader = command.ExecuteReader();
        var rows = new List<EditEmployee>();
        while (reader.Read())
            rows.Add(new EditEmployee(
                reader.GetInt64(0),
                reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                DisplayName(
                    reader.IsDBNull(2) ? null : reader.GetString(2),
                    reader.IsDBNull(3) ? null : reader.GetString(3),
                    archived: false,
                    reader.IsDBNull(4) ? null : reader.GetInt64(4))));
        return rows;
    }

    // Editable payroll lines of one employee's run, entry order, in the stored
    // rounding unit [pr_masks.pas:79-107].
    public static IReadOnlyList<PayRollLineRow> PayrollLines(SqliteConnection connection, long employeeId, DateOnly payDate, RoundingMode mode) {
        using var command = connection.CreateCommand();
        // Unlike PayslipLines, this returns every line of the run, including hidden lines and the
        // difference-only codes, in plain id order with no kind grouping.
        command.CommandText =
            """
            SELECT id, kind, code, description, unit, times, total, show_on_payslip
            FROM payroll_line
            WHERE employee_id = $e AND pay_date = $d
            ORDER BY id
            """;
        command.Parameters.AddWithValue("$e", employeeId);
        command.Parameters.AddWithValue("$d", payDate.ToString(IsoDate, CultureInfo.InvariantCulture));
        using var reader = command.ExecuteReader();
        var rows = new List<PayRollLineRow>();
        while (reader.Read())
            rows.Add(new PayRollLineRow(
                reader.GetString(1),
                reader.IsDBNull(2) ? null : reader.GetInt32(2),
                reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                reader.IsDBNull(4) ? 0m : Convert.ToDecimal(reader.GetValue(4), CultureInfo.InvariantCulture),
                reader.IsDBNull(5) ? 0m : Convert.ToDecimal(reader.GetValue(5), CultureInfo.InvariantCulture),
                reader.IsDBNull(6) ? 0m : Convert.ToDecimal(reader.GetValue(6), CultureInfo.InvariantCulture),
                reader.GetInt64(7) != 0,
                mode) { Id = reader.GetInt64(0) });
        return rows;
    }

    // Earnings then deductions, entry order, for the defined-type chooser.
    public static IReadOnlyList<SetupTypeChoice> SetupTypes(SqliteConnection connection) {
        using var command = connection.CreateCommand();
        // The literal kind column tags each row with its source table. The ORDER BY applies to the
        // whole UNION ALL result, sorting on that kind text and then on description. A NULL code
        // stays null.
        command.CommandText =
            """
            SELECT 'earning' AS kind, description, code FROM earning_type
            UNION ALL
            SELECT 'deduction' AS kind, description, code FROM deduction_type
            ORDER BY kind, description
            """;
        using var reader = command.ExecuteReader();
        var rows = new List<SetupTypeChoice>();
        while (reader.Read())
            rows.Add(new SetupTypeChoice(
                reader.GetString(0),
                reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                reader.IsDBNull(2) ? null : reader.GetInt32(2)));
        return rows;
    }

    public static IReadOnlyList<EmployeeLoanRow> EmployeeLoans(SqliteConnection connection, long employeeId, DateOnly asOf) {
        // asOf takes no part in the query; it is copied onto every row. Loans come back in id
        // order.
        using var c = connection.CreateCommand();
        c.CommandText = "SELECT id, loan_type, capital_amount, installment, balance, start_date, end_date, note\n" +
                        "FROM employee_loan WHERE employee_id = $e ORDER BY id";
        c.Parameters.AddWithValue("$e", employeeId);
        using var r = c.ExecuteReader();
        var list = new List<EmployeeLoanRow>();
        while (r.Read()) {
            list.Add(new EmployeeLoanRow {
                Id = r.GetInt64(0),
                LoanType = Text(r, 1),
                CapitalAmount = Total(r, 2),
                Instalment = Total(r, 3),
                Balance = Total(r, 4),
                StartDate = IsoDateOf(r, 5),
                EndDate = IsoDateOf(r, 6),
                Note = r.IsDBNull(7) ? null : r.GetString(7),
                AsOf = asOf
            });
        }
        return list;
    }

    // Loan description text offered in the editor.
    public static IReadOnlyList<string> LoanTypes(SqliteConnection connection) {
        using var c = connection.CreateCommand();
        c.CommandText = "SELECT description FROM loan_type ORDER BY id";
        using var r = c.ExecuteReader();
        var list = new List<string>();
        while (r.Read()) list.Add(Text(r, 0));
        return list;
    }

    // Dated deductions whose description is one of this employee's loan type
    // names, over all runs.
    public static IReadOnlyList<EmployeeLoanHistoryRow> LoanDeductionHistory(SqliteConnection connection, long employeeId) {
        using var c = connection.CreateCommand();
        // A deduction is included only when its description exactly equals one of the employee's
        // loan_type values. COALESCE turns a NULL loan type into '', which matches deductions with
        // an empty description. The one $e binding serves both uses.
        c.CommandText = "SELECT pay_date, description, total\n" +
                        "FROM payroll_line\n" +
                        "WHERE employee_id = $e AND kind = 'deduction'\n" +
                        "  AND description IN (SELECT COALESCE(loan_type, '') FROM employee_loan WHERE employee_id = $e)\n" +
                        "ORDER BY pay_date, id";
        c.Parameters.AddWithValue("$e", employeeId);
        using var r = c.ExecuteReader();
        var list = new List<EmployeeLoanHistoryRow>();
        while (r.Read())
            list.Add(new EmployeeLoanHistoryRow(IsoDateOf(r, 0).GetValueOrDefault(), Text(r, 1), Total(r, 2)));
        return list;
    }

    /// <summary>
    /// Whatever SQLite stores is converted to text and parsed exactly. NULL, or text in any other
    /// layout, gives null instead of an exception.
    /// </summary>
    static DateOnly? IsoDateOf(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null
            : DateOnly.TryParseExact(reader.GetValue(ordinal)?.ToString(), IsoDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    // db.v2.sql pay_date.rounding_mode: 'arbitrary' is the default; 'legacy'
    // is the capability only the legacy importer sets.
    static RoundingMode RoundingModeOf(string text) =>
        string.Equals(text, "legacy", StringComparison.OrdinalIgnoreCase) ? RoundingMode.Legacy : RoundingMode.Exact;

    /// <summary>
    /// Edit rows are mapped with their own ShowOnPayslip flag, so PayNet sees hidden lines as
    /// hidden.
    /// </summary>
    public static decimal NetPay(IEnumerable<PayRollLineRow> lines) =>
        PayNet.NetPay(lines.Select(l => new PayLine(l.Kind, l.Code, l.Total, l.ShowOnPayslip)));

    /// <summary>
    /// Every line is marked shown because PayslipLines only ever returns lines with show_on_payslip
    /// = 1.
    /// </summary>
    public static decimal NetPay(IReadOnlyList<PayslipLine> lines) =>
        PayNet.NetPay(lines.Select(l => new PayLine(l.Kind, l.Code, l.Total, true)));

    /// <summary>
    /// Produces "last, first" and skips blank parts, so first "F" and last "L" give "L, F", first
    /// "F" alone gives "F", and two blanks give "".
    /// </summary>
    static string FullName(string? firstName, string? lastName) =>
        string.Join(", ", new[] { lastName, firstName }.Where(s => !string.IsNullOrWhiteSpace(s))!);

    // Archived employees carry no name at all after the legacy import (Delphi
    // DeleteRecord erased their personal data, obj_name.pas:296).
    static string DisplayName(string? firstName, string? lastName, bool archived, long? legacyId) {
        // A real name always wins, even for an archived employee. A nameless employee who is not
        // archived gets "". An archived one gets the placeholder, with the legacy id appended when
        // known: id 42 gives "Archived employee (legacy id 42)".
        var name = FullName(firstName, lastName);
        if (name.Length > 0 || !archived) return name;
        return legacyId == null ? "Archived employee" : "Archived employee (legacy id " + legacyId.Value.ToString(CultureInfo.InvariantCulture) + ")";
    }

    /// <summary>
    /// NULL becomes 0. Other values go through Convert.ToDecimal with the invariant culture, so
    /// integer, real and numeric text all read as money.
    /// </summary>
    static decimal Total(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? 0m : Convert.ToDecimal(reader.GetValue(ordinal), CultureInfo.InvariantCulture);

    // Object reader [obj_read.pas] with Delphi's empty-on-null display
    // convention [obj_show.pas].
    static string Text(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? string.Empty : reader.GetValue(ordinal)?.ToString() ?? string.Empty;

    // The pay cycle's description, or its type when it has none.
    static string PayCycle(string description, string type) =>
        !string.IsNullOrWhiteSpace(description) ? description : type;
}
