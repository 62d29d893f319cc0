using System.Globalization;
using Microsoft.Data.Sqlite;
using TeldeFen.Engine;
using TeldeFen.Store;
using TeldeFen.TaxRules;

namespace TeldeFen.App.Reports;

/// <summary>The facts behind the three UIF letters (vb_code/frmRptUIF.vb), gathered once.</summary>
/// <remarks>
/// <para>
/// The legacy computes truncated (<c>Int()</c>), so every figure is recomputed here to the cent rather
/// than taken from the figure tree.
/// </para>
/// <para>
/// For each employee it adds together, over the run's pay dates: the UIF deduction lines (<c>kind =
/// deduction</c>, <c>code = 1000</c>, on a payslip only) for the contribution, and the whole-month tax
/// detail outside the IRP5 account for the income. The income is capped at the monthly UIF ceiling;
/// no contribution at all means no letter.
/// </para>
/// <para>
/// Hours are read back by classification through the employee's earning type — the same link the payslip
/// uses (<c>earniTyIdnt = emQTy...earniTyCode</c>) — a detail line carries only the type's display name,
/// so the type row resolves which class it is; a legacy run can hold two earning types sharing a name, in
/// which case the one with the smaller id wins and that is said here rather than guessed quietly.
/// </para>
/// </remarks>
internal static class UifReportData {
    /// <summary>The Irp5 UIF code (<c>cInt(1000)</c> in the legacy).</summary>
    internal const long UifCode = 1000;

    /// <summary>The Irp5 codes the income total leaves out, exactly the procedure's NOT IN list.</summary>
    private static readonly long[] ExcludedIrp5Codes = [3606, 3901, 3902, 3903, 3904, 3905, 3906, 3907];

    /// <summary>The four classifications, with the names the report shows for them.</summary>
    internal static readonly (string Classification, string Name)[] HourClassifications = [
        ("HOURLY", "Normal hours worked"),
        ("OT1", "Overtime at 1,5"),
        ("OT2", "Overtime at 2"),
        ("PH", "Public holidays worked")];

    /// <summary>Reads the letters' facts for a window of pay dates.</summary>
    /// <param name="store">The open company file.</param>
    /// <param name="from">The first pay date, inclusive.</param>
    /// <param name="to">The last pay date, inclusive.</param>
    /// <param name="employeeIds">The employees to restrict to, or <see langword="null"/> for every employee.</param>
    /// <param name="requirePositiveUif">Drops employees whose UIF came to nothing in the window.</param>
    /// <param name="includeTerminated">False leaves out employees with a termination date (the UI-19 letters).</param>
    /// <returns>The figures, ordered by surname then forename then employee number.</returns>
    /// <remarks>
    /// The ceiling is taken from the latest rules row at or before the tax year of the window's last pay
    /// date, and is null when the company file has no such row, so the letters stay uncapped rather than
    /// blank.
    /// </remarks>
    internal static Window ForWindow(CompanyStore store, DateOnly from, DateOnly to, IReadOnlyList<long>? employeeIds = null, bool requirePositiveUif = true, bool includeTerminated = true) {
        ArgumentNullException.ThrowIfNull(store);

        var lo = Text(from);
        var hi = Text(to);
        var employees = Query(store, $"""
            SELECT e.id, e.employee_number, e.first_name, e.last_name, e.identity_number, e.passport_number,
                   e.date_joined, e.date_terminated, e.status, e.reason_for_non_contribution, COALESCE(c.type, '')
            FROM employee e
            LEFT JOIN pay_cycle c ON c.id = e.pay_cycle_id
            WHERE {IdFilter("e.id", employeeIds)}
            ORDER BY e.last_name, e.first_name, e.employee_number, e.id
            """, employeeIds, static reader => new EmployeeRow(
            reader.GetInt64(0), NullableText(1, reader), NullableText(2, reader), NullableText(3, reader),
            NullableText(4, reader), NullableText(5, reader), NullableText(6, reader), NullableText(7, reader),
            NullableText(8, reader), NullableText(9, reader), NullableText(10, reader) ?? string.Empty));

        // No employees to print: no UIF, income or hours queries.
        if (employees.Count == 0)
            return new Window(CeilingForDate(store, to), from, to, []);

        var uif = SumByEmployee(store, "payroll_line", "total", lo, hi, employeeIds,
            $"kind = 'deduction' AND code = $code AND show_on_payslip = 1", ("$code", UifCode));
        var income = SumByEmployee(store, "payroll_detail_tax", "total", lo, hi, employeeIds,
            $"irp5_code NOT IN ({string.Join(',', ExcludedIrp5Codes)})");
        var hours = ReadHours(store, lo, hi, employeeIds);
        // The ceiling follows the tax year of the last pay date only, so a window spanning two tax
        // years is capped at the later year's ceiling throughout.
        var ceiling = CeilingForDate(store, to);

        var figures = new List<Figure>();

        foreach (var employee in employees) {
            // An employee with no UIF deduction line in the window gets no letter, even when
            // requirePositiveUif is false; that flag only lets through a zero or negative total.
            if (!uif.ContainsKey(employee.Id))
                continue;
            if (!includeTerminated && !string.IsNullOrEmpty(employee.DateTerminated))
                continue;

            var contribution = Money.Round2(uif[employee.Id]);
            if (contribution <= 0m && requirePositiveUif)
                continue;

            // Income may be missing while UIF exists; it then counts as zero rather than skipping
            // the employee.
            var incomeTotal = Money.Round2(income.TryGetValue(employee.Id, out var total) ? total : 0m);

            figures.Add(new Figure(employee.Id, employee.Number, employee.FirstName, employee.LastName,
                employee.IdentityNumber, employee.PassportNumber, employee.DateJoined, employee.DateTerminated,
                employee.Status, employee.ReasonForNonContribution, employee.PayCycleType,
                incomeTotal,
                ceiling is null || incomeTotal < ceiling.Value ? incomeTotal : Money.Round2(ceiling.Value),
                contribution,
                hours.TryGetValue(employee.Id, out var byClass) ? byClass : new Dictionary<string, decimal>()));
        }

        return new Window(ceiling, from, to, figures);
    }

    /// <summary>The monthly UIF ceiling for the tax year a pay date falls in, or null when there is no rules row.</summary>
    internal static decimal? CeilingForDate(CompanyStore store, DateOnly payDate) =>
        CeilingForTaxYear(store, TaxYear.ForDate(payDate).EndingYear);

    /// <summary>The monthly UIF ceiling of the latest rules row at or before a tax year, or null when there is none.</summary>
    internal static decimal? CeilingForTaxYear(CompanyStore store, int taxYearEndingYear) {
        ArgumentNullException.ThrowIfNull(store);

        using var command = store.Connection.CreateCommand();
        command.CommandText = "SELECT MAX(tax_year) FROM tax_rules WHERE tax_year <= $year";
        command.Parameters.AddWithValue("$year", taxYearEndingYear);
        // MAX over no rows gives a single NULL rather than no rows, so DBNull is the "no rules
        // row" case.
        if (command.ExecuteScalar() is not { } year || year is DBNull)
            return null;

        // The rules are loaded for the year actually found, which may be earlier than the one
        // asked for.
        return TaxTablesStore.Load(store, new TaxYear(Convert.ToInt32(year, CultureInfo.InvariantCulture))).UifMonthlyCeiling;
    }

    private static Dictionary<long, decimal> SumByEmployee(CompanyStore store, string table, string column, string lo, string hi,
        IReadOnlyList<long>? employeeIds, string extraFilter, params (string Parameter, object Value)[] extraParams) {
        // The window bounds compare as text, which orders correctly only because both sides are
        // yyyy-MM-dd; a pay date stored in another format would fall outside the range silently.
        var sql = $"SELECT employee_id, {column} FROM {table} WHERE pay_date >= $lo AND pay_date <= $hi AND {extraFilter} AND {IdFilter("employee_id", employeeIds)}";
        var totals = new Dictionary<long, decimal>();

        using var command = store.Connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("$lo", lo);
        command.Parameters.AddWithValue("$hi", hi);
        AddIds(command, employeeIds);
        foreach (var (parameter, value) in extraParams)
            command.Parameters.AddWithValue(parameter, value);

        using var reader = command.ExecuteReader();
        while (reader.Read()) {
            var employee = reader.GetInt64(0);
            // Each line is rounded to the cent as it is added, so the total is a sum of cent
            // amounts rather than a truncated legacy figure.
            totals[employee] = Money.Round2((totals.TryGetValue(employee, out var total) ? total : 0m) + Dec(1, reader));
        }
        return totals;
    }

    private static Dictionary<long, Dictionary<string, decimal>> ReadHours(CompanyStore store, string lo, string hi,
        IReadOnlyList<long>? employeeIds) {
        // The classification names are written into the SQL as literals, taken only from the fixed
        // HourClassifications list, never from input.
        var classes = string.Join(',', HourClassifications.Select(static c => $"'{c.Classification}'"));
        // The EXISTS clause keeps only detail lines whose description matches some type of one of
        // the four classes, while the subquery picks the smallest-id matching type; when two types
        // share a name and the smaller id is of another class, the row survives the filter but is
        // dropped by the loop below.
        var sql = $"""
            SELECT d.employee_id,
                   (SELECT upper(trim(t.classification)) FROM earning_type t
                     WHERE upper(trim(t.type)) = upper(trim(d.description))
                        OR upper(trim(t.description)) = upper(trim(d.description))
                     ORDER BY t.id LIMIT 1) AS cls,
                   d.quantity
            FROM payroll_detail_earning d
            WHERE d.pay_date >= $lo AND d.pay_date <= $hi AND {IdFilter("d.employee_id", employeeIds)}
              AND EXISTS (SELECT 1 FROM earning_type t
                          WHERE (upper(trim(t.type)) = upper(trim(d.description))
                              OR upper(trim(t.description)) = upper(trim(d.description)))
                            AND upper(trim(t.classification)) IN ({classes}))
            """;
        var hours = new Dictionary<long, Dictionary<string, decimal>>();

        using var command = store.Connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("$lo", lo);
        command.Parameters.AddWithValue("$hi", hi);
        AddIds(command, employeeIds);

        using var reader = command.ExecuteReader();
        while (reader.Read()) {
            var employee = reader.GetInt64(0);
            var classification = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
            // This check drops the rows where the smallest-id type is outside the four classes,
            // and also a NULL class read as empty.
            if (!HourClassifications.Any(c => string.Equals(c.Classification, classification, StringComparison.OrdinalIgnoreCase)))
                continue;

            if (!hours.TryGetValue(employee, out var byClass))
                byClass = hours[employee] = new Dictionary<string, decimal>();

            // Hours are keyed by the upper-cased classification that SQL returns, which matches
            // the HourClassifications spelling so HoursOf finds them.
            byClass[classification] = Money.Round2((byClass.TryGetValue(classification, out var total) ? total : 0m) + Dec(2, reader));
        }
        return hours;
    }

    private static List<T> Query<T>(CompanyStore store, string sql, IReadOnlyList<long>? employeeIds, Func<SqliteDataReader, T> project) {
        var rows = new List<T>();

        using var command = store.Connection.CreateCommand();
        command.CommandText = sql;
        AddIds(command, employeeIds);

        using var reader = command.ExecuteReader();
        while (reader.Read())
            rows.Add(project(reader));
        return rows;
    }

    /// <summary>
    /// An empty list is treated like null and selects every employee, not none; IdFilter and AddIds
    /// must agree on this or a placeholder goes unbound.
    /// </summary>
    private static string IdFilter(string column, IReadOnlyList<long>? employeeIds) =>
        employeeIds is null || employeeIds.Count == 0
            ? "1 = 1"
            : $"{column} IN ({string.Join(',', employeeIds.Select((_, i) => $"$id{i}"))})";

    private static void AddIds(SqliteCommand command, IReadOnlyList<long>? employeeIds) {
        if (employeeIds is null || employeeIds.Count == 0)
            return;

        // The placeholders $id0, $id1, … must be numbered in the same order IdFilter wrote them.
        for (var i = 0; i < employeeIds.Count; i++)
            command.Parameters.AddWithValue($"$id{i}", employeeIds[i]);
    }

    // ------------------------------------------------------------------
    // The run's date range, by the same selection rules the legacy used
    // ------------------------------------------------------------------

    /// <summary>The first and last pay dates a report id means to cover; throws when the report named no dates.</summary>
    internal static (DateOnly From, DateOnly To, string Description) ResolveWindow(ReportContext ctx, string id) {
        ArgumentNullException.ThrowIfNull(ctx);

        // A full from/to range wins over a month or a pay date also set on the context.
        if (ctx.FromDate is { } from && ctx.ToDate is { } through)
            return (from, through, $"{Text(from)} to {Text(through)}");

        // The pay date the month is read against: the picked pay date, else the last selected one, else
        // whichever end of the range was given.
        var focus = ctx.PayDate
                 ?? (ctx.SelectedPayDates is { Count: > 0 } selected ? selected[selected.Count - 1] : (DateOnly?)null)
                 ?? (ctx.ToDate ?? ctx.FromDate);

        if (ctx.Month is { } month) {
            // With no pay date to read the month against, the year comes from the generation date.
            var year = focus?.Year ?? ctx.GeneratedOn.Year;
            var start = new DateOnly(year, month, 1);
            // When the focus date falls in the chosen month the window ends there, so a month
            // report stops at that pay date instead of the month end; for example, March with
            // focus 2024-03-25 gives 2024-03-01 to 2024-03-25.
            var end = focus is { Year: var fy, Month: var fm } && fy == year && fm == month
                ? focus.Value
                : new DateOnly(year, month, DateTime.DaysInMonth(year, month));

            // The month name is rendered with the invariant culture, so it is always English.
            return (start, end, new DateTime(year, month, 1).ToString("MMMM yyyy", CultureInfo.InvariantCulture));
        }

        if (ctx.PayDate is { } date)
            return (date, date, Text(date));

        if (ctx.SelectedPayDates is { Count: > 0 } dates) {
            // The selected dates need not be sorted, so the ends are taken by Min and Max rather
            // than by position; the focus above instead takes the last one as listed.
            var first = dates.Min();
            var last = dates.Max();

            return (first, last, $"{Text(first)} to {Text(last)}");
        }

        throw new InvalidOperationException($"{id} needs a month, a pay date or a from/to date range (frmReports' lstSelectedDates / cmbFromDate / cmbToDate).");
    }

    private static string Text(DateOnly value) => value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static string? NullableText(int ordinal, SqliteDataReader reader) => reader.IsDBNull(ordinal) ? null : reader.GetValue(ordinal)?.ToString();

    private static decimal Dec(int ordinal, SqliteDataReader reader) => reader.IsDBNull(ordinal) ? 0m : Convert.ToDecimal(reader.GetValue(ordinal), CultureInfo.InvariantCulture);

    /// <summary>One employee's figures, as each letter prints them.</summary>
    internal sealed record Figure(long Id, string Number, string FirstName, string LastName,
        string? IdentityNumber, string? PassportNumber, string? DateJoined, string? DateTerminated,
        string Status, string? ReasonForNonContribution, string PayCycleType,
        decimal Income, decimal IncomeCapped, decimal UifEmployee,
        IReadOnlyDictionary<string, decimal> HoursByClassification) {

        /// <summary>The employer pays the same again.</summary>
        internal decimal UifEmployer => UifEmployee;

        /// <summary>The IOD table's "Total Deduction" column.</summary>
        internal decimal UifTotal => Money.Round2(UifEmployee * 2m);

        /// <summary>
        /// Blank name parts are left out so that a lone surname does not print with a trailing
        /// comma.
        /// </summary>
        internal string Name => string.Join(", ", new[] { LastName, FirstName }.Where(static t => !string.IsNullOrWhiteSpace(t)));

        /// <summary>Hours of one classification, zero when the employee did none.</summary>
        internal decimal HoursOf(string classification) =>
            HoursByClassification.TryGetValue(classification, out var hours) ? hours : 0m;

        /// <summary>
        /// Only the four classifications count towards the total; any other key in the dictionary
        /// is ignored.
        /// </summary>
        internal decimal HoursTotal => HourClassifications.Sum(c => HoursOf(c.Classification));
    }

    /// <summary>The run's letters for a window of pay dates, with the ceiling they were capped at.</summary>
    internal sealed record Window(decimal? Ceiling, DateOnly From, DateOnly To, IReadOnlyList<Figure> Figures) {
        /// <summary>
        /// The window total sums the capped income, not the raw income.
        /// </summary>
        internal decimal Income => Money.Round2(Figures.Sum(static f => f.IncomeCapped));

        internal decimal UifEmployee => Money.Round2(Figures.Sum(static f => f.UifEmployee));

        internal decimal UifEmployer => Money.Round2(Figures.Sum(static f => f.UifEmployer));
    }

    private sealed record EmployeeRow(long Id, string Number, string FirstName, string LastName,
        string? IdentityNumber, string? PassportNumber, string? DateJoined, string? DateTerminated,
        string Status, string? ReasonForNonContribution, string PayCycleType);

    /// <summary>The company header the three UIF letters print, read from the <c>company</c> row.</summary>
    /// <remarks>
    /// The name, the tax reference, registration and UIF registration numbers, the physical and postal
    /// addresses with their codes, the telephone and fax numbers, the e-mail and the contact person.
    /// </remarks>
    internal sealed record UifCompanyHeader(string Name, string? TaxReferenceNumber, string? RegistrationNumber, string? UifRegistrationNo,
        string? PhysicalAddress, string? PhysicalPostalCode, string? PostalAddress, string? PostalAddressCode,
        string? TelephoneNumber, string? FaxNumber, string? Email, string? ContactPerson) {

        /// <summary>Reads the company file's one name, numbers and addresses.</summary>
        internal static UifCompanyHeader Read(CompanyStore store) {
            ArgumentNullException.ThrowIfNull(store);

            using var command = store.Connection.CreateCommand();
            command.CommandText = """
                SELECT name, tax_reference_number, registration_number, uif_registration_no,
                       physical_address, physical_postal_code, postal_address, postal_address_code,
                       telephone_number, fax_number, email, contact1
                FROM company WHERE id = 1
                """;
            using var reader = command.ExecuteReader();

            // This local Text hides the class's date-formatting Text inside this method.
            string? Text(int ordinal) => reader.IsDBNull(ordinal) ? null : reader.GetValue(ordinal)?.ToString();

            // Only row id 1 is read; any other company row is ignored.
            if (!reader.Read())
                throw new InvalidOperationException("the company file has no company row (id = 1).");

            // A NULL company name becomes empty so that Name is never null.
            return new UifCompanyHeader(Text(0) ?? string.Empty, Text(1), Text(2), Text(3),
                Text(4), Text(5), Text(6), Text(7), Text(8), Text(9), Text(10), Text(11));
        }
    }
}
