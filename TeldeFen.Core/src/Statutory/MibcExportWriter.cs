/*
 * Builds a fixed-width, CRLF-separated text export from the company SQLite store and writes it to
 * a stream as UTF-8. The export holds a header record from the first company row and the request
 * period, one detail record per employee still employed after the start date, and four trailer
 * records. Write drives the whole flow: Record02 reads per-employee fund sums, hourly rates, audit
 * edits and the uploaded grid, and fills a TrailerTotals accumulator. Records 03 to 06 then format
 * that accumulator together with the extras that ResolveExtras merges from saved values and the
 * request. The small Text, Zeros, Num and CentsW helpers pad or cut each field to its width.
 */
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;
using TeldeFen.Engine;
using TeldeFen.Store;

namespace TeldeFen.Core.Statutory;

/// <summary>
/// MIBC export writer: the pay-registration master file for the bargaining-council funds.
/// </summary>
public static class MibcExportWriter
{
    /// <summary>
    /// Every record ends with this fixed pair, whatever the platform newline is.
    /// </summary>
    private const string CrLf = "\r\n";

    /// <summary>Writes the file: records 01, 02 (one per employee) and 03-06, CRLF-terminated.</summary>
    public static void Write(CompanyStore store, MibcExportRequest request, Stream output)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(output);

        // The whole file is built in memory, so if any query throws before the final write,
        // nothing reaches the output stream.
        var builder = new StringBuilder();
        builder.Append(Record01(store, request));
        builder.Append(CrLf);

        // This must run before the trailers, because it produces the totals that Record03 and
        // Record05 use and the line count that Record06 uses.
        var (record02s, totals) = Record02(store, request);
        foreach (var line in record02s)
        {
            builder.Append(line);
            builder.Append(CrLf);
        }
        // With no employees, this leaves a blank line between record 01 and record 03.
        if (record02s.Count == 0)
        {
            // An empty population still closes the 02 block.
            builder.Append(CrLf);
        }

        // The extras are resolved once, so records 03, 05 and 06 all print the same values.
        var extras = ResolveExtras(store, request);
        builder.Append(Record03(totals, extras)); builder.Append(CrLf);
        builder.Append(Record04()); builder.Append(CrLf);
        builder.Append(Record05(totals, extras)); builder.Append(CrLf);
        builder.Append(Record06(request, extras, record02s.Count)); builder.Append(CrLf);

        // Encoding.UTF8.GetBytes emits no byte-order mark. Widths are counted in characters, so
        // any non-ASCII name takes more bytes than its field width.
        var bytes = Encoding.UTF8.GetBytes(builder.ToString());
        output.Write(bytes);
    }

    private static string Record01(CompanyStore store, MibcExportRequest request)
    {
        var company = ReadCompany(store);
        var parts = (":" + company.Address).Replace("\r", ":").Replace("\n", ":").Split(':');
        // Missing segments come back empty and are printed as 30 spaces.
        string Line(int index) => index < parts.Length ? parts[index] : string.Empty;

        var b = new StringBuilder();
        b.Append("01");
        b.Append(Text(company.Sic, 7));
        b.Append(Text(company.Name, 30));
        b.Append(Text(Line(1), 30)).Append(Text(Line(2), 30));
        b.Append(Text(Line(3), 30)).Append(Text(Line(4), 30));
        b.Append(Zeros(company.PostalCode, 4));
        b.Append(Zeros(company.Telephone, 12));
        // EmployerNumber is read from the contact1 column (see ReadCompany). Hyphens become spaces
        // here, whereas Zeros would turn them into zeros.
        b.Append(Text(company.EmployerNumber.Replace('-', ' '), 30));
        b.Append(Date8(request.From));
        b.Append(Date8(request.To));
        // Four pay weeks print as "004". A value over 999 is cut to its first three digits, for
        // example 1000 prints as "100".
        b.Append(Zeros(request.PayWeeks.ToString(CultureInfo.InvariantCulture), 3));
        // This is the invariant English weekday name of the start date, padded to 10 characters;
        // "Wednesday" is 9.
        b.Append(Text(request.From.ToString("dddd", CultureInfo.InvariantCulture), 10));
        return b.ToString();
    }

    private static (List<string> Lines, TrailerTotals Totals) Record02(CompanyStore store, MibcExportRequest request)
    {
        var totals = new TrailerTotals();
        // Employees are already filtered to those not terminated on or before the start date.
        var employees = ReadEmployees(store, request.From);
        if (employees.Count == 0)
        {
            return (new List<string>(), totals);
        }

        // Both dictionaries are keyed by employee id and the upper-cased setup name, which is why
        // Sum looks keys up in upper case.
        var deductions = ReadKeySums(store, request, DeductionKeys, "payroll_detail_deduction");
        var earnings = ReadKeySums(store, request, EarningKeys, "payroll_detail_earning");
        var rates = ReadRates(store);
        var audit = ReadAuditEvents(store);
        var grid = new Dictionary<string, MibcGridRow>();
        foreach (var row in request.GridRows)
        {
            // When the grid has duplicate employee numbers, the first row wins; later ones are
            // ignored.
            grid.TryAdd(row.EmployeeNumber.Trim(), row);
        }

        var lines = new List<string>();
        foreach (var employee in employees)
        {
            // The revised employee detail entry, when one was keyed since the start.
            var added = employee.Joined is { } joined && joined >= request.From;
            // If the latest matching edit has fewer than six comma parts, ParseEditFields returns
            // null and the employee falls through to the unchanged layout.
            var edit = added ? null : ParseEditFields(LatestAudit(audit, "EDIT EMP - " + employee.Number + ":", request.From));
            // The rate audit is checked for every employee, new ones included.
            var rateAudit = LatestAudit(audit, "EDIT EARNINGS - " + employee.Number + " - RATE PER HOUR", request.From);
            var rateChange = rateAudit is null ? null : AfterFirst(rateAudit, ':');

            var line = new StringBuilder();
            line.Append("02");
            if (added)
            {
                // In each old/new pair, a new employee has the old side blank or zero and the
                // current value on the new side; the unchanged layout below is the mirror image.
                line.Append(new string('0', 13)).Append(Zeros(employee.Identity, 13));
                line.Append(new string(' ', 8)).Append(Text(employee.Number, 8));
                line.Append(new string(' ', 30)).Append(Text(employee.First + " " + employee.Last, 30));
                line.Append(new string('0', 8)).Append(Date8OrZeros(employee.Born));
                line.Append(new string('0', 8)).Append(Date8OrZeros(employee.Joined));
            }
            else if (edit is not null)
            {
                // Old values go through Num, which keeps hyphens. New values go through Zeros or
                // Text, so a hyphen in NewId becomes '0'.
                line.Append(Num(edit.OldId, 13)).Append(Zeros(edit.NewId, 13));
                line.Append(Text(edit.OldEmpNo, 8)).Append(Text(edit.NewEmpNo, 8));
                line.Append(Text(edit.OldName, 30)).Append(Text(edit.NewName, 30));
                line.Append(Num(edit.OldDob, 8)).Append(Num(edit.NewDob, 8));
                line.Append(Num(edit.OldJoined, 8)).Append(Num(edit.NewJoined, 8));
            }
            else
            {
                line.Append(Zeros(employee.Identity, 13)).Append(new string('0', 13));
                line.Append(Text(employee.Number, 8)).Append(new string(' ', 8));
                line.Append(Text(employee.First + " " + employee.Last, 30)).Append(new string(' ', 30));
                line.Append(Date8OrZeros(employee.Born)).Append(new string('0', 8));
                line.Append(Date8OrZeros(employee.Joined)).Append(new string('0', 8));
            }
            // The termination date follows the pairs in every layout; a null or sentinel date
            // prints as eight zeros.
            line.Append(Date8OrZeros(employee.Terminated));

            // Labour fund amounts: employee then employer contribution per fund.
            foreach (var key in new[] { "EIPF", "EIPFV", "MIPF", "MIPFV", "SPA" })
            {
                // For each fund, the deduction sum comes first, then the earning sum. For example,
                // 123.45 prints as "0012345".
                line.Append(Cents7(Sum(deductions, employee.Id, key)));
                line.Append(Cents7(Sum(earnings, employee.Id, key)));
            }
            // These four keys are read from deductions only, matching the keys in EarningKeys.
            foreach (var key in new[] { "CAL", "CDRL", "CCBL", "CVLE" })
            {
                line.Append(Cents7(Sum(deductions, employee.Id, key)));
            }

            // Shifts worked and sick weeks come off the uploaded grid.
            grid.TryGetValue(employee.Number.Trim(), out var gridRow);
            // An employee with no grid row gets "0000000" and "00". The raw cell text goes through
            // Zeros here, while the shift total uses VbVal.
            line.Append(Zeros(gridRow?.ShiftsWorked ?? string.Empty, 7));
            line.Append(Zeros(gridRow?.SickPayWeeks ?? string.Empty, 2));

            if (rateChange is not null)
            {
                // The export carries the part after the last '-' first, the part before the first '-' second.
                line.Append(CentsFromText(AfterLast(rateChange, '-')));
                // For example, a change text of "100.00-120.50" prints "0012050" and then
                // "0010000". A side that does not parse prints seven zeros.
                line.Append(CentsFromText(BeforeFirst(rateChange, '-')));
            }
            else
            {
                // Without a rate edit, this prints the stored rate from ReadRates followed by a
                // zero field.
                line.Append(rates.TryGetValue(employee.Id, out var rate) ? Cents7(rate) : new string('0', 7));
                line.Append(new string('0', 7));
            }

            if (added)
            {
                // The union or cost-centre pair follows the same old/new placement as the identity
                // fields.
                line.Append("000").Append(Zeros(employee.CostCentre, 3));
            }
            else if (edit is not null)
            {
                line.Append(Zeros(edit.OldUnion, 3)).Append(Zeros(edit.NewUnion, 3));
            }
            else
            {
                line.Append(Zeros(employee.CostCentre, 3)).Append("000");
            }
            // The job grade is cut or padded to 3 characters, with hyphens turned into spaces.
            line.Append(Text(employee.JobGrade.Replace('-', ' '), 3));
            if (added)
            {
                // Each status text is padded to 20 characters: 12+8, 19+1 and 10+10.
                line.Append("New Employee").Append(new string(' ', 8));
            }
            else if (edit is not null)
            {
                line.Append("Emp Details Changed").Append(' ');
            }
            else
            {
                line.Append("No Changes").Append(new string(' ', 10));
            }

            // Trailer accumulators.
            totals.EipfEmployee += Sum(deductions, employee.Id, "EIPF")
                                 + Sum(deductions, employee.Id, "EIPFV")
                                 + Sum(earnings, employee.Id, "EIPFV");
            // EIPFV deductions and earnings both count toward the EIPF employee total, while MIPFV
            // deductions and earnings count toward the MIPF company total.
            totals.EipfCompany += Sum(earnings, employee.Id, "EIPF");
            totals.MipfEmployee += Sum(deductions, employee.Id, "MIPF");
            totals.MipfCompany += Sum(earnings, employee.Id, "MIPF")
                                + Sum(deductions, employee.Id, "MIPFV")
                                + Sum(earnings, employee.Id, "MIPFV");
            totals.SpaEmployee += Sum(deductions, employee.Id, "SPA");
            totals.SpaCompany += Sum(earnings, employee.Id, "SPA");
            totals.Cal += Sum(deductions, employee.Id, "CAL");
            totals.Cdrl += Sum(deductions, employee.Id, "CDRL");
            totals.Ccbl += Sum(deductions, employee.Id, "CCBL");
            totals.Cvle += Sum(deductions, employee.Id, "CVLE");
            // Shifts are summed through VbVal, so a cell of "12abc" adds 12.
            totals.Shifts += VbVal(gridRow?.ShiftsWorked ?? string.Empty);

            lines.Add(line.ToString());
        }

        return (lines, totals);
    }

    private static ExtraValues ResolveExtras(CompanyStore store, MibcExportRequest request)
    {
        // For each field, a saved non-null value takes precedence and the request value is used
        // only when the saved one is null.
        var saved = StatutoryExtras.ReadMibc(store);
        return new ExtraValues(
            AdditionalAdminEmployer: saved.AdditionalAdminLevy ?? request.AdditionalAdminEmployer,
            TechFundLevy: saved.TechFundLevy ?? request.TechFundLevy,
            Apprentices: saved.Apprentices ?? request.Apprentices,
            TemporaryStaff: saved.TemporaryStaff ?? request.TemporaryStaff,
            NonScheduled: saved.NonScheduled ?? request.NonScheduled,
            TechFundEmps: saved.TechFundEmps ?? request.TechFundEmps);
    }

    /// <summary>
    /// Amounts are cents text left-padded with zeros to 11 characters; a longer value widens its
    /// field instead of being cut.
    /// </summary>
    private static string Record03(TrailerTotals t, ExtraValues extras)
    {
        var b = new StringBuilder();
        b.Append("03");
        b.Append(CentsW(t.EipfEmployee, 11));
        b.Append(CentsW(t.EipfCompany, 11));
        b.Append(new string('0', 9));
        b.Append(CentsW(t.EipfEmployee + t.EipfCompany, 11));
        b.Append(new string('0', 5)).Append(new string('0', 5)).Append(new string('0', 5));
        b.Append(CentsW(t.MipfEmployee, 11));
        // The pad width comes from the company total but the digits are the employee total. For
        // example, a company total of 1234.56 gives "123456", so the pad is 5; an employee total
        // of 78.90 then yields "000007890", which is 9 characters.
        b.Append(ReEmitEmployee(t.MipfCompany, t.MipfEmployee));
        b.Append(new string('0', 9));
        b.Append(CentsW(t.MipfEmployee + t.MipfCompany, 11));
        b.Append(new string('0', 5)).Append(new string('0', 5)).Append(new string('0', 5));
        b.Append(CentsW(t.Cal, 11));
        // CAL is printed twice, then the admin extra, then CAL times two plus that extra.
        b.Append(CentsW(t.Cal, 11));
        b.Append(CentsW(extras.AdditionalAdminEmployer, 11));
        b.Append(CentsW((t.Cal * 2) + extras.AdditionalAdminEmployer, 11));
        b.Append(CentsW(t.Cdrl, 11));
        b.Append(CentsW(t.Cdrl, 11));
        b.Append(CentsW(t.Cdrl * 2, 11));
        b.Append(CentsW(t.Ccbl, 11));
        // This literal equals CentsW(185, 11), the same 185 that the next field adds to the CCBL
        // total.
        b.Append("00000018500");
        b.Append(CentsW(t.Ccbl + 185, 11));
        b.Append(CentsW(t.Cvle, 11));
        b.Append(CentsW(t.SpaEmployee, 11));
        b.Append(ReEmitEmployee(t.SpaCompany, t.SpaEmployee));
        b.Append(new string('0', 9));
        b.Append(CentsW(t.SpaEmployee + t.SpaCompany, 11));
        b.Append(new string('0', 5)).Append(new string('0', 5)).Append(new string('0', 5));
        // Shift counts go through the cents formatter, so 12 shifts print as "0000000001200".
        b.Append(CentsW(t.Shifts, 13));
        // The grand total adds each of the ten accumulators once; the admin extra and the fixed
        // 185 are not part of it.
        b.Append(CentsW(t.EipfEmployee + t.EipfCompany + t.MipfEmployee + t.MipfCompany
                      + t.Cal + t.Cdrl + t.Ccbl + t.Cvle + t.SpaEmployee + t.SpaCompany, 13));
        return b.ToString();
    }

    /// <summary>
    /// The fund totals repeat the expressions from record 03, so matching fields in records 03 and
    /// 05 agree.
    /// </summary>
    private static string Record05(TrailerTotals t, ExtraValues extras)
    {
        var b = new StringBuilder();
        b.Append("05");
        b.Append(CentsW(t.MipfEmployee + t.MipfCompany, 11));
        b.Append(CentsW(t.EipfEmployee + t.EipfCompany, 11));
        b.Append(new string(' ', 11));
        b.Append(CentsW(t.SpaEmployee + t.SpaCompany, 11));
        b.Append(CentsW((t.Cal * 2) + extras.AdditionalAdminEmployer, 11));
        b.Append(new string(' ', 20));
        b.Append(CentsW(extras.TechFundLevy, 11));
        b.Append(new string(' ', 20));
        b.Append(CentsW(t.Cdrl * 2, 11));
        b.Append(new string(' ', 20));
        b.Append(CentsW(t.Ccbl + 185, 11));
        b.Append(new string(' ', 20));
        b.Append(CentsW(t.Cvle, 11));
        b.Append(new string(' ', 20));
        b.Append(new string('0', 11));
        b.Append(new string(' ', 20));
        b.Append(new string('0', 11));
        b.Append(new string(' ', 20));
        b.Append(new string('0', 11));
        b.Append(new string(' ', 20));
        return b.ToString();
    }

    /// <summary>
    /// Record 04 is constant: blanks and zeros only, 133 characters in all.
    /// </summary>
    private static string Record04()
    {
        return "04" + new string(' ', 30) + new string(' ', 30)
             + new string('0', 6) + new string('0', 13) + new string(' ', 30)
             + new string('0', 11) + new string('0', 11);
    }

    private static string Record06(MibcExportRequest request, ExtraValues extras, int population)
    {
        var b = new StringBuilder();
        b.Append("06");
        // This is a three-letter invariant month abbreviation, followed directly by the four-digit
        // year of the end date.
        b.Append(request.To.ToString("MMM", CultureInfo.InvariantCulture));
        b.Append(request.To.ToString("yyyy", CultureInfo.InvariantCulture));
        // The count is the number of detail lines plus one, prefixed by as many zeros as it has
        // digits. For example, 41 employees gives "0042" and 999 gives "00001000".
        var populationText = (population + 1).ToString(CultureInfo.InvariantCulture);
        b.Append(new string('0', populationText.Length)).Append(populationText);
        // Counts go through the cents formatter, so 3 apprentices print as "00300".
        b.Append(CentsW(extras.Apprentices, 5));
        b.Append(CentsW(extras.TemporaryStaff, 5));
        b.Append(CentsW(extras.NonScheduled, 5));
        b.Append(CentsW(extras.TechFundEmps, 5));
        // The levy is split into a quotient and a remainder. For example, 114.00 gives 100.00,
        // then 14.00, then 114.00. Each part is rounded separately by CentsText.
        b.Append(CentsW(extras.TechFundLevy / TechFundVatDivisor, 11));
        b.Append(CentsW(extras.TechFundLevy - (extras.TechFundLevy / TechFundVatDivisor), 11));
        b.Append(CentsW(extras.TechFundLevy, 11));
        return b.ToString();
    }

    /// <summary>
    /// The text comparison against a yyyy-MM-dd value keeps rows terminated after the start date.
    /// The ordering by surname, first name, number and id fixes the line order.
    /// </summary>
    private static List<EmployeeLine> ReadEmployees(CompanyStore store, DateOnly from)
    {
        using var command = store.Connection.CreateCommand();
        command.CommandText = """
            SELECT id, IFNULL(employee_number, ''), IFNULL(identity_number, ''), IFNULL(first_name, ''), IFNULL(last_name, ''), date_of_birth, date_joined, date_terminated, IFNULL(cost_centre, ''), IFNULL(job_grade, '')
            FROM employee WHERE (date_terminated IS NULL OR date_terminated > $from)
            ORDER BY last_name, first_name, employee_number, id
            """;
        command.Parameters.AddWithValue("$from", Format(from));
        var rows = new List<EmployeeLine>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(new EmployeeLine(
                reader.GetInt64(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetString(4),
                reader.IsDBNull(5) ? null : Parse(reader.GetString(5)),
                reader.IsDBNull(6) ? null : Parse(reader.GetString(6)),
                TerminatedOrNull(reader, 7),
                reader.GetString(8), reader.GetString(9)));
        }
        return rows;
    }

    /// <summary>
    /// A stored sentinel date is treated the same as no termination date.
    /// </summary>
    private static DateOnly? TerminatedOrNull(System.Data.IDataRecord reader, int index)
    {
        if (reader.IsDBNull(index))
        {
            return null;
        }
        var value = Parse(reader.GetString(index));
        return value == SentinelDate ? null : value;
    }

    /// <summary>
    /// Detail rows match setup rows on trimmed, case-insensitive type and description. Pay dates
    /// are inclusive at both ends, and the sums are grouped per employee and upper-cased setup
    /// name.
    /// </summary>
    private static Dictionary<(long Employee, string Key), decimal> ReadKeySums(
        CompanyStore store, MibcExportRequest request, string[] keys, string table)
    {
        var sums = new Dictionary<(long, string), decimal>();
        using var command = store.Connection.CreateCommand();
        // The keys are quoted inline into the IN list; only the constant key arrays are passed
        // here.
        var inList = string.Join(", ", keys.Select(k => "'" + k + "'"));
        command.CommandText = $@"
            SELECT d.employee_id, upper(trim(s.name)), SUM(d.total)
            FROM {table} d
            JOIN bargaining_council_setup s ON upper(trim(s.type)) = upper(trim(d.description))
            WHERE upper(trim(s.name)) IN ({inList})
            AND d.pay_date >= $from AND d.pay_date <= $to
            GROUP BY d.employee_id, upper(trim(s.name))";
        command.Parameters.AddWithValue("$from", Format(request.From));
        command.Parameters.AddWithValue("$to", Format(request.To));
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Convert.ToDecimal accepts either the integer or the real value that SQLite's SUM can
            // return.
            sums[(reader.GetInt64(0), reader.GetString(1))] = Convert.ToDecimal(reader.GetValue(2), CultureInfo.InvariantCulture);
        }
        return sums;
    }

    private static decimal Sum(Dictionary<(long, string), decimal> sums, long id, string key)
    {
        // A missing employee and key pair counts as zero.
        return sums.TryGetValue((id, key), out var total) ? total : decimal.Zero;
    }

    private static List<(string Event, string? EventAt)> ReadAuditEvents(CompanyStore store)
    {
        var rows = new List<(string, string?)>();
        using var command = store.Connection.CreateCommand();
        // Rows with a legacy_id come first, in legacy_id order, then the rest by id; LatestAudit
        // relies on this order.
        command.CommandText = "SELECT IFNULL(event, ''), event_at FROM legacy_audit ORDER BY legacy_id IS NULL, legacy_id, id";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            rows.Add((reader.GetString(0), reader.IsDBNull(1) ? null : reader.GetString(1)));
        }
        return rows;
    }

    /// <summary>
    /// This returns the last event in that order that starts with the prefix and has event_at at or
    /// after the start date. Events with a null timestamp are skipped. Because the prefixes end in
    /// ':' or " - ", employee 12 does not match events for employee 123.
    /// </summary>
    private static string? LatestAudit(List<(string Event, string? EventAt)> rows, string prefix, DateOnly from)
    {
        var fromText = Format(from);
        string? latest = null;
        foreach (var (ev, at) in rows)
        {
            // event_at is compared as text, so a value with a time after the date still counts as
            // on or after that day.
            if (ev.StartsWith(prefix, StringComparison.Ordinal) && at is not null && string.CompareOrdinal(at, fromText) >= 0)
            {
                latest = ev;
            }
        }
        return latest;
    }

    /// <summary>
    /// The text after the first colon is split on commas into six "old-new" parts, each cut at its
    /// first hyphen. Parts past the sixth are ignored. A part with no hyphen gives the same whole
    /// text as both old and new.
    /// </summary>
    private static EditFields? ParseEditFields(string? auditEvent)
    {
        if (auditEvent is null)
        {
            return null;
        }
        var parts = AfterFirst(auditEvent, ':').Split(',');
        if (parts.Length < 6)
        {
            return null;
        }
        return new EditFields(
            OldEmpNo: BeforeFirst(parts[0], '-'),
            NewEmpNo: AfterFirst(parts[0], '-'),
            OldId: BeforeFirst(parts[1], '-'),
            NewId: AfterFirst(parts[1], '-'),
            OldName: BeforeFirst(parts[2], '-'),
            NewName: AfterFirst(parts[2], '-'),
            OldDob: VbDate8(BeforeFirst(parts[3], '-')),
            NewDob: VbDate8(AfterFirst(parts[3], '-')),
            OldJoined: VbDate8(BeforeFirst(parts[4], '-')),
            NewJoined: VbDate8(AfterFirst(parts[4], '-')),
            OldUnion: BeforeFirst(parts[5], '-'),
            NewUnion: AfterFirst(parts[5], '-'));
    }

    private static string VbDate8(string text)
    {
        // Mid(text,7,4) & Mid(text,4,2) & Mid(text,1,2) - yyyymmdd out of dd/mm/yyyy
        return VbMid(text, 7, 4) + VbMid(text, 4, 2) + VbMid(text, 1, 2);
    }

    /// <summary>
    /// Positions are 1-based, as in VB's Mid. A start outside the text gives an empty string, and
    /// the length is clipped at the end of the text.
    /// </summary>
    private static string VbMid(string text, int start, int length)
    {
        if (start < 1 || start > text.Length || length <= 0)
        {
            return string.Empty;
        }
        return text.Substring(start - 1, Math.Min(length, text.Length - start + 1));
    }

    /// <summary>
    /// If the character is missing, this and the next two helpers return the whole string.
    /// </summary>
    private static string AfterFirst(string s, char c)
    {
        var index = s.IndexOf(c);
        return index < 0 ? s : s[(index + 1)..];
    }

    private static string BeforeFirst(string s, char c)
    {
        var index = s.IndexOf(c);
        return index < 0 ? s : s[..index];
    }

    private static string AfterLast(string s, char c)
    {
        var index = s.LastIndexOf(c);
        return index < 0 ? s : s[(index + 1)..];
    }

    /// <summary>
    /// NumberStyles.Number allows a sign and thousands separators. Any text that does not parse
    /// prints as seven zeros.
    /// </summary>
    private static string CentsFromText(string text)
    {
        if (!decimal.TryParse(text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var value))
        {
            return new string('0', 7);
        }
        return Cents7(value);
    }

    /// <summary>
    /// Pads on the left with zeros, or keeps the leading characters when the value is too long.
    /// Unlike Zeros, it leaves hyphens as they are.
    /// </summary>
    private static string Num(string value, int width)
    {
        return value.Length < width ? new string('0', width - value.Length) + value : value[..width];
    }

    private static Dictionary<long, decimal> ReadRates(CompanyStore store)
    {
        var rates = new Dictionary<long, decimal>();
        using var command = store.Connection.CreateCommand();
        // Only earning lines with this code are read. The first row by id for each employee is
        // kept, and a null unit counts as zero.
        command.CommandText = "SELECT employee_id, e_unit FROM employee_earning WHERE irp5_code = 9995 ORDER BY id";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            rates.TryAdd(reader.GetInt64(0), reader.IsDBNull(1) ? decimal.Zero : Convert.ToDecimal(reader.GetValue(1), CultureInfo.InvariantCulture));
        }
        return rates;
    }

    /// <summary>
    /// Pads only. For example, 1234.5 gives "00000123450", while a value whose cents text is longer
    /// than the width is printed in full.
    /// </summary>
    private static string CentsW(decimal value, int width)
    {
        var text = CentsText(value);
        return text.Length < width ? new string('0', width - text.Length) + text : text;
    }

    private static string ReEmitEmployee(decimal padFrom, decimal value)
    {
        // LegacyPadWidth is negative once the company cents text passes 11 characters; clamping
        // here keeps the pad at zero.
        var padWidth = Math.Max(0, ZeroPadShape.LegacyPadWidth(padFrom));
        return new string('0', padWidth) + CentsText(value);
    }

    private static string CentsText(decimal value)
    {
        // For example, 12.3 gives "1230". A negative value keeps its sign, so CentsW(-5, 7) gives
        // "000-500".
        return Money.Round2(value).ToString("0.00", CultureInfo.InvariantCulture).Replace(".", string.Empty);
    }

    /// <summary>
    /// Visual Basic's Val over a shifts-worked grid cell: optional leading
    /// sign and spaces, then the leading run of digits with at most one
    /// decimal point, stopping at the first other character. A bare sign with
    /// no digits is 0. Cells such as "12abc" count by their numeric prefix.
    /// </summary>
    private static decimal VbVal(string text)
    {
        // Traces: " -3.5x" parses "-3.5"; "7." stops before the point and gives 7; ".5" gives 0.5;
        // "." gives 0.
        var source = text.Trim();
        var index = 0;
        if (index < source.Length && (source[index] == '+' || source[index] == '-'))
        {
            index++;
        }
        var digitsStart = index;
        while (index < source.Length && char.IsAsciiDigit(source[index]))
        {
            index++;
        }
        if (index < source.Length && source[index] == '.')
        {
            var fractionStart = index + 1;
            var fractionEnd = fractionStart;
            while (fractionEnd < source.Length && char.IsAsciiDigit(source[fractionEnd]))
            {
                fractionEnd++;
            }
            if (fractionEnd > fractionStart)
            {
                index = fractionEnd;
            }
        }
        // index at or before digitsStart means nothing numeric was consumed, which is the
        // bare-sign and empty case.
        return index <= digitsStart || !decimal.TryParse(source[..index], NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? decimal.Zero
            : value;
    }

    private static string Cents7(decimal value) => CentsW(value, 7);

    private static string Date8OrZeros(DateOnly? date) => date is { } value ? Date8(value) : new string('0', 8);

    /// <summary>
    /// Only the first company row by id is read. With no row, every header field is blank or zero.
    /// </summary>
    private static (string Name, string Sic, string Address, string PostalCode, string Telephone, string EmployerNumber) ReadCompany(CompanyStore store)
    {
        using var command = store.Connection.CreateCommand();
        command.CommandText = "SELECT IFNULL(name, ''), IFNULL(sic_code, ''), IFNULL(physical_address, ''), IFNULL(physical_postal_code, ''), IFNULL(telephone_number, ''), IFNULL(contact1, '') FROM company ORDER BY id LIMIT 1";
        using var reader = command.ExecuteReader();
        return reader.Read()
            ? (reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetString(4), reader.GetString(5))
            : (string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
    }

    /// <summary>
    /// Pads on the right with spaces, or keeps the leading characters when the value is too long.
    /// </summary>
    private static string Text(string value, int width)
    {
        return value.Length < width ? value + new string(' ', width - value.Length) : value[..width];
    }

    /// <summary>
    /// Hyphens become zeros, then the value is left-padded or cut to its leading characters.
    /// </summary>
    private static string Zeros(string value, int width)
    {
        var digits = value.Replace('-', '0');
        return digits.Length < width ? new string('0', width - digits.Length) + digits : digits[..width];
    }

    private static string Date8(DateOnly date) => date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

    /// <summary>
    /// This yyyy-MM-dd text is what both the SQL parameters and the audit timestamps are compared
    /// against.
    /// </summary>
    private static string Format(DateOnly date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static DateOnly Parse(string text)
    {
        // Only the first 10 characters are parsed, so a trailing time is ignored. A shorter or
        // differently shaped value makes ParseExact throw.
        return DateOnly.ParseExact(text.AsSpan(0, Math.Min(10, text.Length)), "yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    // The export classifies bargaining-council lines by "description",
    // joined through the bargaining-council setup table.
    private static readonly string[] DeductionKeys = ["EIPF", "EIPFV", "MIPF", "MIPFV", "SPA", "CAL", "CDRL", "CCBL", "CVLE"];
    /// <summary>
    /// Earning sums exist only for these five fund keys; the four deduction-only keys have no
    /// earning side.
    /// </summary>
    private static readonly string[] EarningKeys = ["EIPF", "EIPFV", "MIPF", "MIPFV", "SPA"];

    private static readonly decimal TechFundVatDivisor = 1.14m;
    /// <summary>
    /// A stored termination date equal to this value is read as no termination.
    /// </summary>
    private static readonly DateOnly SentinelDate = new(9999, 1, 1);

    /// <summary>
    /// Mutable accumulators are filled once per employee in Record02 and read by Record03 and
    /// Record05.
    /// </summary>
    private sealed class TrailerTotals
    {
        public decimal EipfEmployee, EipfCompany, MipfEmployee, MipfCompany, SpaEmployee, SpaCompany;
        public decimal Cal, Cdrl, Ccbl, Cvle, Shifts;
    }

    private sealed record ExtraValues(
        decimal AdditionalAdminEmployer,
        decimal TechFundLevy,
        decimal Apprentices,
        decimal TemporaryStaff,
        decimal NonScheduled,
        decimal TechFundEmps);

    /// <summary>
    /// All fields are raw audit text; the four date fields are already reordered by VbDate8.
    /// </summary>
    private sealed record EditFields(
        string OldEmpNo,
        string NewEmpNo,
        string OldId,
        string NewId,
        string OldName,
        string NewName,
        string OldDob,
        string NewDob,
        string OldJoined,
        string NewJoined,
        string OldUnion,
        string NewUnion);

    private sealed record EmployeeLine(
        long Id,
        string Number,
        string Identity,
        string First,
        string Last,
        DateOnly? Born,
        DateOnly? Joined,
        DateOnly? Terminated,
        string CostCentre,
        string JobGrade);

    /// <summary>
    /// The trailer zero-pad shape: the pad width is 11 minus the length of the
    /// employer-side cents text, and the employee-side cents text follows it
    /// with no padding of its own.
    /// </summary>
    public static class ZeroPadShape
    {
        /// <summary>
        /// For example, a company total of 1234.56 gives "123456", so the width is 11 - 6 = 5;
        /// totals longer than 11 cents digits give a negative width.
        /// </summary>
        public static int LegacyPadWidth(decimal companyTotal)
        {
            return 11 - CentsText(companyTotal).Length;
        }

        /// <summary>
        /// Produces the same text as the private formatter used by record 03.
        /// </summary>
        public static string Emit(decimal companyTotal, decimal employeeTotal)
        {
            return ReEmitEmployee(companyTotal, employeeTotal);
        }
    }
}
