using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using TeldeFen.Engine;
using TeldeFen.Store;
#pragma warning disable PA2204, PA2205, PA2206 // DateOnly.Parse / DateTime.Parse, Convert.ToDateTime, Convert.ToDecimal(object) on store values.

namespace TeldeFen.Core.Statutory;

/// <summary>
/// The UIF monthly electronic declaration. The file is built in memory first and written only once every row has
/// been validated, so a validation failure never leaves a half-written file. The audit and run rows are recorded
/// after the write.
/// </summary>
public static class UifDeclarationWriter
{
    private const string CrLf = "\r\n";
    private static readonly DateOnly NotSetDate = new(9999, 1, 1);

    // Employment status and reason for non-contribution codes.
    private static readonly Dictionary<string, string> EmploymentStatusCodes = new(StringComparer.Ordinal)
    {
        ["Active"] = "01", ["Deceased"] = "02", ["Retired"] = "03", ["Dismissed"] = "04",
        ["Contract Expired"] = "05", ["Resigned"] = "06", ["Constructively Dismissed"] = "07",
        ["Employers Insolvency"] = "08", ["Maternity / Adoption Leave"] = "09",
        // Both spellings map to "10".
        ["Illness Leave"] = "10", ["Normal Leave"] = "10", ["Retrenched"] = "11",
        ["Transfered To Another Branch"] = "12", ["Absconded"] = "13", ["Business Closed"] = "14",
        ["Labour Broker"] = "01",
    };
    private static readonly Dictionary<string, string> ReasonCodes = new(StringComparer.Ordinal)
    {
        ["Temporary employees (less than 24 hours per month)"] = "01",
        ["Learners in terms of the skills development act"] = "02",
        ["Employees in the national and provincial spheres of government"] = "03",
        ["Employees who are repatriated at the end of their contract of service"] = "04",
        ["Employees who earn commision only"] = "05", ["No income paid for payroll period"] = "06",
        ["Seasonal workers"] = "07", ["Employees who receive a pension payment only"] = "08",
    };
    // Bank account types; an unknown type writes no 8350 field. The certificates take their 3240 type from here too.
    internal static readonly Dictionary<string, string> BankAccountTypes = new(StringComparer.Ordinal)
    {
        ["Current"] = "01", ["Savings"] = "02", ["Transmission"] = "03",
        ["Bond Account"] = "04", ["Sub-Share Account"] = "06",
        // The FNB writer's names for the same two types.
        ["Cheque/Current Account"] = "01", ["Savings Account"] = "02",
    };

    // The totals are driven by two SQL sums. `GrossSql` sums the earnings rows with `Taxable = 1 and CoC = 0` —
    // the taxable pool only. `UifSql` sums every deduction described as 'UIF'.
    private const string GrossSql = @"SELECT employee_id, SUM(total) FROM payroll_detail_earning
WHERE pay_date >= $d1 AND pay_date <= $d2 AND taxable = 1 AND coc = 0
GROUP BY employee_id";
    // Case/space-insensitive: a hand-typed UIF deduction row is included too.
    private const string UifSql = @"SELECT d.employee_id, SUM(d.total) FROM payroll_detail_deduction d
WHERE d.pay_date >= $d1 AND d.pay_date <= $d2 AND upper(trim(d.description)) = 'UIF'
GROUP BY d.employee_id";

    public const string NotLastPayDateMessage =
        "The UIF e-File can only be generated on the last Paydate of the month.";

    /// <summary>The declaration number of a month: January, February and December use 011, 012 and 010; other months "00" followed by the month minus two.</summary>
    public static string DeclarationNumberFor(int month) => month switch
    {
        1 => "011", 2 => "012", 12 => "010",
        var m => "00" + (m - 2).ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Builds the declaration in memory, then writes UTF-8 (no BOM) with CRLF record separators onto
    /// <paramref name="output"/>.
    /// </summary>
    public static UifDeclarationResult Write(
        CompanyStore store, int year, int month, UifFileOptions options, Stream output)
    {
        ArgumentNullException.ThrowIfNull(store);
        return WriteCombined(store, [], year, month, options, output);
    }

    /// <summary>
    /// The combined declaration: <paramref name="current"/> supplies the creator and employer records, and each
    /// <paramref name="included"/> store adds its own employee lines and totals after it.
    /// </summary>
    public static UifDeclarationResult WriteCombined(
        CompanyStore current, IReadOnlyList<CompanyStore> included, int year, int month, UifFileOptions options, Stream output)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(included);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(output);
        if (month is < 1 or > 12)
            throw new ArgumentException($"month {month} is not a calendar month", nameof(month));
        // The calendar month itself and the last pay date inside it.
        var monthStart = new DateOnly(year, month, 1);
        // Both the pay date and the pay-run checks throw UifDeclarationException before any record
        // is built, so a refused month writes nothing to the output.
        var lastPayDate = LastPayDateOf(current, monthStart, year, month);
        EnsurePayRuns(current, monthStart, lastPayDate, year, month);
        var company = ReadCompany(current);
        // The slashes are stripped once here and the same reference heads the creator, employee
        // and employer records and names the file.
        var checkReference = (company.UifRegistrationNo ?? string.Empty).Replace("/", string.Empty, StringComparison.Ordinal);

        var lines = new List<string>(); // every company's UIWK employee lines
        var lineCounts = new List<int>();
        var totalEmployees = 0;
        var excluded = 0; // employee rows left out of the file across all companies
        // The totals are summed over all companies by default; the option keeps the last company's instead.
        decimal sumGross = 0m, sumGrossUif = 0m, sumUif = 0m, lastGross = 0m, lastGrossUif = 0m, lastUif = 0m;
        void Merge(CompanyStore store, int ordinal)
        {
            var companyLastPayDate = lastPayDate;
            // The current company's pay date and pay runs were already checked, so only included
            // companies are checked again here, each against its own last pay date.
            if (!ReferenceEquals(store, current))
            {
                try
                {
                    companyLastPayDate = LastPayDateOf(store, monthStart, year, month);
                    EnsurePayRuns(store, monthStart, companyLastPayDate, year, month);
                }
                catch (UifDeclarationException error)
                {
                    // The ordinal is 1-based over included, so the message names which included
                    // company failed; the current company is 0 and never reaches this branch.
                    throw new UifDeclarationException(
                        $"the included company {ordinal} is refused: {error.Message}");
                }
            }

            var block = BuildCompanyBlock(store, checkReference, monthStart, companyLastPayDate, options);
            lines.AddRange(block.Lines);
            lineCounts.Add(block.Lines.Count);
            totalEmployees += block.Counted;
            excluded += block.Excluded;
            sumGross += block.TotalGross;
            sumGrossUif += block.TotalGrossUif;
            sumUif += block.TotalUif;
            (lastGross, lastGrossUif, lastUif) = (block.TotalGross, block.TotalGrossUif, block.TotalUif);
        }

        Merge(current, 0);
        for (var index = 0; index < included.Count; index++)
        {
            ArgumentNullException.ThrowIfNull(included[index]);
            Merge(included[index], index + 1);
        }

        // The three totals switch together, so the employer record never mixes summed and
        // last-company figures; the employee count stays summed either way.
        var totalGross = options.LegacyLastCompanyTotals ? lastGross : sumGross;
        var totalGrossUif = options.LegacyLastCompanyTotals ? lastGrossUif : sumGrossUif;
        var totalUif = options.LegacyLastCompanyTotals ? lastUif : sumUif;

        // Each record ends in CRLF, including the last. With no employee lines an empty line still
        // sits between the creator and employer records.
        var text = CreatorRecord(company, checkReference, options, monthStart) + CrLf
            + (lines.Count > 0 ? string.Join(CrLf, lines) : string.Empty) + CrLf
            + EmployerRecord(company, checkReference, totalEmployees, totalGross, totalGrossUif, totalUif, options) + CrLf;
        // Encoding.UTF8.GetBytes writes no BOM, and the same bytes are hashed below, so the
        // recorded SHA-256 matches the stream content.
        var bytes = Encoding.UTF8.GetBytes(text);
        output.Write(bytes);

        // A blank number (the options' default) takes the month's, so each month's file keeps its own name.
        var declarationNumber = string.IsNullOrEmpty(options.DeclarationNumber) ? DeclarationNumberFor(month) : options.DeclarationNumber;
        // Ten or fewer counted employees across all companies names the file .csv instead of
        // giving it the declaration-number extension, and the result reports the same flag.
        var csvFallback = totalEmployees <= 10;
        var fileName = checkReference + (csvFallback ? ".csv" : "." + declarationNumber);
        var contentSha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        // The audit and run rows are written only after the bytes reach the stream; a failure here
        // leaves the stream written but unrecorded.
        RecordRows(current, fileName, declarationNumber, csvFallback, lastPayDate, lines.Count, totalEmployees,
            totalGross, totalGrossUif, totalUif, options.Live, year, month, contentSha256);
        return new UifDeclarationResult(fileName, declarationNumber, csvFallback, lastPayDate,
            lines.Count, totalEmployees, totalGross, totalGrossUif, totalUif)
        { TerminatedNotIncluded = excluded, CompanyLineCounts = lineCounts };
    }

    /// <summary>
    /// One company's UIWK employee lines with its counts and its gross, gross-UIF and UIF totals. Under
    /// <see cref="UifFileOptions.CarryUifAcrossEmployees"/> the UIF amount of the last printed employee carries
    /// over to employees without an amount of their own.
    /// </summary>
    private static CompanyBlock BuildCompanyBlock(
        CompanyStore store, string checkReference, DateOnly monthStart, DateOnly lastPayDate, UifFileOptions options)
    {
        var employees = ReadEmployees(store, options.SortOrder);
        if (options.EmployeeIds is { } ids)
        {
            var keep = ids.ToHashSet();
            employees = employees.Where(e => keep.Contains(e.Id)).ToList();
        }
        var gross = ReadSums(store, GrossSql, monthStart, lastPayDate);
        var uif = ReadSums(store, UifSql, monthStart, lastPayDate);

        var lines = new List<string>(employees.Count);
        decimal totalGross = 0m;
        decimal totalGrossUif = 0m;
        decimal totalUif = 0m;
        var excluded = 0;
        var counted = 0;
        var carried = 0m;
        foreach (var employee in employees)
        {
            // Only a value of exactly 13 characters is written as the 8200 identity number; any
            // other length is treated as no identity number.
            var haveIdNumber = employee.IdentityNumber is { Length: 13 } hn ? hn : null;
            // The "-" employee number and a missing identity number together need a passport of at
            // least two characters, otherwise the whole declaration stops before anything is
            // written.
            if (haveIdNumber is null && employee.EmployeeNumber == "-")
            {
                var doc = employee.PassportNumber;
                if (doc is null || doc.Length < 2)
                    throw new UifDeclarationException(
                        $"Please enter an Identity number or an Employee number for {employee.FirstName} {employee.LastName}.");
            }

            var line = new StringBuilder();
            Append(line, "8001", Quoted("UIWK"));
            Append(line, "8110", Quoted("0" + checkReference));
            if (haveIdNumber is not null)
                Append(line, "8200", haveIdNumber);
            if (Len(employee.PassportNumber) > 1)
                Append(line, "8210", Quoted(employee.PassportNumber!));
            AppendText(line, "8220", employee.EmployeeNumber);
            AppendText(line, "8230", employee.LastName);
            AppendText(line, "8240", employee.FirstName);
            AppendDate(line, "8250", employee.DateOfBirth);
            AppendDate(line, "8260", employee.DateJoined);
            AppendDate(line, "8270", employee.DateTerminated);
            if (employee.Status is { } status && EmploymentStatusCodes.TryGetValue(status, out var empCode))
                Append(line, "8280", empCode);
            if (employee.ReasonForNonContribution is { } reason && ReasonCodes.TryGetValue(reason, out var reasonCode))
                Append(line, "8290", reasonCode);
            var hasGross = gross.TryGetValue(employee.Id, out var grossValue);
            decimal uifValue = uif.TryGetValue(employee.Id, out var uifRow) ? uifRow : 0m;
            if (hasGross)
                Append(line, "8300", Amount(grossValue));
            bool print;
            // The && binds tighter than ||, so this reads: has earnings, or (carrying is off and
            // there is a UIF amount). With carrying on, an employee with no earnings row never
            // prints 8310/8320 even when a UIF deduction exists.
            if (hasGross || !options.CarryUifAcrossEmployees && uifValue > 0m)
            {
                // Both figures are derived from the single UIF deduction sum: 8310 is that sum
                // times 100 and 8320 is twice it. Example: a deduction of 10.00 prints 1000.00 and
                // 20.00.
                Append(line, "8310", Amount(uifValue * 100m));
                Append(line, "8320", Amount(uifValue * 2m));
                print = true;
                // carried becomes the printed 8320 amount, so the gate below passes on this
                // employee's own UIF. Example: uifValue 148.72 gives 8310 14872.00, 8320 297.44,
                // and carried 297.44.
                carried = uifValue * 2m;
            }
            else
            {
                // With carrying on, carried keeps the previous printed employee's amount, so a
                // following employee with no earnings can still pass the gate and be counted
                // although nothing of theirs is added to the UIF totals.
                if (!options.CarryUifAcrossEmployees) carried = 0m;
                print = false;
            }

            AppendText(line, "8330", employee.BankBranchCode, quote: false);
            AppendText(line, "8340", employee.BankAccountNumber, quote: false);
            if (employee.BankContactFax is { } bankType && BankAccountTypes.TryGetValue(bankType, out var bankCode))
                line.Append("8350, ").Append(bankCode).Append(" ,");

            // The row gate: a UIF amount is needed, and a terminated employee counts only when the termination
            // falls after the month's first day and before its last pay date.
            DateOnly? terminated = employee.DateTerminated is { } date && date != NotSetDate ? date : null;
            // Reading the gate: a row is written only when carried is positive, so an employee
            // with neither earnings nor a UIF amount is excluded. A terminated employee must also
            // have left strictly after the first of the month and strictly before the last pay
            // date; a termination on either of those two days excludes the row.
            if (!(carried > 0m && (terminated is not { } terminatedDate
                    || terminatedDate > monthStart && terminatedDate < lastPayDate)))
            {
                excluded++;
                continue;
            }

            lines.Add(TrimSeparator(line, options));
            // The gross total takes every written employee who has an earnings row, while the two
            // UIF totals take only the rows that printed 8310/8320; a carried-in row adds to
            // neither.
            if (hasGross)
                totalGross += grossValue;
            if (print)
            {
                totalGrossUif += uifValue * 100m;
                totalUif += uifValue * 2m;
            }
            counted++;
        }

        return new CompanyBlock(lines, counted, excluded, totalGross, totalGrossUif, totalUif);
    }

    /// <summary>One company's employee lines, counts and totals.</summary>
    private sealed record CompanyBlock(List<string> Lines, int Counted, int Excluded,
        decimal TotalGross, decimal TotalGrossUif, decimal TotalUif);

    /// <summary>The UICR creator record, with the optional contact person, telephone and email.</summary>
    private static string CreatorRecord(CompanyData company, string checkReference, UifFileOptions options, DateOnly monthStart)
    {
        var line = new StringBuilder();
        Append(line, "8000", Quoted("UICR"));
        Append(line, "8010", Quoted("U1"));
        Append(line, "8015", Quoted("E03"));
        Append(line, "8020", Quoted("0" + checkReference));
        Append(line, "8030", Quoted(options.Live ? "LIVE" : "TEST"));
        if (Len(company.ContactPerson) > 0)
        {
            Append(line, "8040", Quoted(company.ContactPerson!));
            Append(line, "8050", Quoted(company.TelephoneNumber!));
            Append(line, "8060", Quoted(company.Email!));
        }
        line.Append("8070,").Append(monthStart.ToString("yyyyMM", CultureInfo.InvariantCulture));
        return line.ToString();
    }

    /// <summary>The UIEM employer record with the totals and the optional tax reference and email.</summary>
    private static string EmployerRecord(CompanyData company, string checkReference, int totalEmployees,
        decimal totalGross, decimal totalGrossUif, decimal totalUif, UifFileOptions options)
    {
        var line = new StringBuilder();
        Append(line, "8002", Quoted("UIEM"));
        Append(line, "8115", Quoted("0" + checkReference));
        if (Len(company.TaxReferenceNumber) > 0)
            Append(line, "8120", Quoted(company.TaxReferenceNumber!));
        Append(line, "8130", Quoted(Amount(totalGross)));
        Append(line, "8135", Quoted(Amount(totalGrossUif)));
        Append(line, "8140", Quoted(Amount(totalUif)));
        Append(line, "8150", Quoted(totalEmployees.ToString(CultureInfo.InvariantCulture)));
        if (Len(company.Email) > 0)
            Append(line, "8160", Quoted(company.Email!));
        return TrimSeparator(line, options);
    }

    /// <summary>The last-separator fix-up: the option always cuts two characters; otherwise a trailing " ," or "," goes.</summary>
    private static string TrimSeparator(StringBuilder line, UifFileOptions options)
    {
        var text = line.ToString();
        // The cut option removes two characters whatever they are, so it assumes the line ends in
        // a two-character separator.
        if (options.CutTwoTrailingCharacters)
            return text[..^2];
        if (text.EndsWith(" ,", StringComparison.Ordinal))
            return text[..^2];
        return text.EndsWith(',') ? text[..^1] : text;
    }

    /// <summary>
    /// Every employee of the company, ordered per the option. The raw fields the form reads.
    /// </summary>
    private static List<EmployeeRow> ReadEmployees(CompanyStore store, UifEmployeeSortOrder sort)
    {
        var orderBy = sort switch
        {
            UifEmployeeSortOrder.Surname => "last_name, first_name, employee_number",
            UifEmployeeSortOrder.FirstName => "first_name, last_name, employee_number",
            _ => "employee_number",
        };
        using var command = store.Connection.CreateCommand();
        command.CommandText = string.Format(CultureInfo.InvariantCulture, """
            SELECT id, employee_number, first_name, last_name, identity_number, passport_number,
                   status, reason_for_non_contribution, date_of_birth, date_joined, date_terminated,
                   bank_branch_code, bank_account_number, bank_contact_fax
            FROM employee ORDER BY {0}, id
            """, orderBy);
        var rows = new List<EmployeeRow>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
            rows.Add(new EmployeeRow(reader.GetInt64(0),
                Str(reader, 1), Str(reader, 2), Str(reader, 3),
                Str(reader, 4), Str(reader, 5), Str(reader, 6), Str(reader, 7),
                Date(reader, 8), Date(reader, 9), Date(reader, 10),
                Str(reader, 11), Str(reader, 12), Str(reader, 13)));
        return rows;
    }

    private static CompanyData ReadCompany(CompanyStore store)
    {
        using var command = store.Connection.CreateCommand();
        // Only the company row with id 1 is read; with no such row every field is null and the
        // reference becomes empty.
        command.CommandText = "SELECT uif_registration_no, tax_reference_number, contact1, telephone_number, email FROM company WHERE id = 1";
        using var reader = command.ExecuteReader();
        return reader.Read()
            ? new CompanyData(Str(reader, 0), Str(reader, 1), Str(reader, 2), Str(reader, 3), Str(reader, 4))
            : new CompanyData(null, null, null, null, null);
    }

    private static Dictionary<long, decimal> ReadSums(CompanyStore store, string sql, DateOnly d1, DateOnly d2)
    {
        using var command = store.Connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("$d1", Text(d1));
        command.Parameters.AddWithValue("$d2", Text(d2));
        var sums = new Dictionary<long, decimal>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
            sums[Convert.ToInt64(reader.GetValue(0), CultureInfo.InvariantCulture)]
                = Convert.ToDecimal(reader.GetValue(1), CultureInfo.InvariantCulture);
        return sums;
    }

    /// <summary>
    /// Every month with pay dates and its last pay date, newest month first. A month that cannot be declared still
    /// lists with <see cref="UifMonth.Ready"/> false and the reason.
    /// </summary>
    public static IReadOnlyList<UifMonth> Months(CompanyStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        var months = new List<UifMonth>();
        using var command = store.Connection.CreateCommand();
        // One aggregate: the entered pay dates grouped by month.
        command.CommandText = "SELECT substr(pay_date, 1, 7), MAX(pay_date) FROM pay_date GROUP BY 1 ORDER BY 1 DESC";
        var entered = new List<(string month, string date)>();
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read()) entered.Add((reader.GetString(0), reader.GetString(1)));
        }
        foreach (var (monthKey, lastText) in entered)
        {
            var year = int.Parse(monthKey.AsSpan(0, 4), CultureInfo.InvariantCulture);
            var month = int.Parse(monthKey.AsSpan(5, 2), CultureInfo.InvariantCulture);
            var lastPayDate = ParseDate(lastText);
            try
            {
                // The same pay-run check the Write runs, so a month the Write would refuse is flagged.
                EnsurePayRuns(store, new DateOnly(year, month, 1), lastPayDate!.Value, year, month);
                months.Add(new UifMonth(year, month, lastPayDate, true, null));
            }
            catch (UifDeclarationException error)
            {
                months.Add(new UifMonth(year, month, lastPayDate, false, error.Message));
            }
        }
        return months;
    }

    /// <summary>
    /// The last pay date of the month; with several pay dates in one month the earlier ones are ignored. A month with
    /// no pay dates cannot be declared at all.
    /// </summary>
    private static DateOnly LastPayDateOf(CompanyStore store, DateOnly monthStart, int year, int month)
    {
        using var command = store.Connection.CreateCommand();
        // The upper bound is the first of the next month, exclusive, so any date in the month
        // including the 31st is found. Text dates compare correctly only in yyyy-MM-dd form.
        command.CommandText = "SELECT MAX(pay_date) FROM pay_date WHERE pay_date >= $d1 AND pay_date < $end";
        command.Parameters.AddWithValue("$d1", Text(monthStart));
        command.Parameters.AddWithValue("$end", Text(monthStart.AddMonths(1)));
        // A null MAX (no rows in the month) and an unparseable value both become null and take the
        // refusal below.
        var lastPayDate = ParseDate(command.ExecuteScalar() as string);
        if (lastPayDate is not { } date)
            throw new UifDeclarationException(
                $"The month {year:D4}-{month:D2} has no pay dates in the company file; " + NotLastPayDateMessage);
        return date;
    }

    /// <summary>
    /// The any-row check: a range with no payroll line, earning, deduction or tax rows was never paid.
    /// </summary>
    private static void EnsurePayRuns(CompanyStore store, DateOnly d1, DateOnly d2, int year, int month)
    {
        using var command = store.Connection.CreateCommand();
        command.CommandText = """
            SELECT EXISTS (
                SELECT 1 FROM payroll_line WHERE pay_date >= $d1 AND pay_date <= $d2
                UNION ALL SELECT 1 FROM payroll_detail_earning WHERE pay_date >= $d1 AND pay_date <= $d2
                UNION ALL SELECT 1 FROM payroll_detail_deduction WHERE pay_date >= $d1 AND pay_date <= $d2
                UNION ALL SELECT 1 FROM payroll_detail_tax WHERE pay_date >= $d1 AND pay_date <= $d2)
            """;
        command.Parameters.AddWithValue("$d1", Text(d1));
        command.Parameters.AddWithValue("$d2", Text(d2));
        // EXISTS yields 1 or 0; the null fallback treats a missing result as not paid.
        if ((Convert.ToInt64(command.ExecuteScalar() ?? 0L, CultureInfo.InvariantCulture) == 0))
            throw new UifDeclarationException(
                $"The last pay date {Text(d2)} of {year:D4}-{month:D2} has no pay runs; "
                + "the UIF e-File can only be generated after the month has been paid.");
    }

    private static void RecordRows(CompanyStore store, string fileName, string declarationNumber, bool csvFallback,
        DateOnly lastPayDate, int employeeRecords, int totalEmployees, decimal totalGross, decimal totalGrossUif,
        decimal totalUif, bool live, int year, int month, string contentSha256)
    {
        // The run table is optional; without it only the audit row is written.
        var recordRun = TableExists(store, "statutory_run");
        // The audit row is committed on its own; the run row is recorded after the commit, outside
        // this transaction.
        using var transaction = store.Connection.BeginTransaction();
        Audit.Record(store.Connection, store.Actor, "uif_declaration_event", $"{year:D4}-{month:D2}", "insert", null,
            JsonSerializer.Serialize(new {
                fileName, declarationNumber, csvFallback,
                lastPayDate = Text(lastPayDate), employeeRecords, totalEmployees,
                totalGross = totalGross.ToString("0.00", CultureInfo.InvariantCulture),
                totalGrossUif = totalGrossUif.ToString("0.00", CultureInfo.InvariantCulture),
                totalUif = totalUif.ToString("0.00", CultureInfo.InvariantCulture), live }));
        transaction.Commit();

        if (recordRun)
            StatutoryRuns.Record(store, new StatutoryRun("uif", live, fileName, null,
                year.ToString("D4", CultureInfo.InvariantCulture) + "-" + month.ToString("D2", CultureInfo.InvariantCulture),
                contentSha256, null,
                employeeRecords, totalGross));
    }

    private static bool TableExists(CompanyStore store, string name)
    {
        using var command = store.Connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = $n";
        command.Parameters.AddWithValue("$n", name);
        return Convert.ToInt64(command.ExecuteScalar() ?? 0L, CultureInfo.InvariantCulture) > 0;
    }

    /// <summary>Rounded to 2dp, always printed with two decimals.</summary>
    private static string Amount(decimal value) => Money.Round2(value).ToString("0.00", CultureInfo.InvariantCulture);

    private static void Append(StringBuilder line, string code, string value) => line.Append(code).Append(',').Append(value).Append(',');

    private static void AppendText(StringBuilder line, string code, string? value, bool quote = true)
    {
        // "-" is treated as no value throughout, so such a field is left out of the line.
        if (value is not null && value != "-")
            Append(line, code, quote ? Quoted(value) : value);
    }

    private static void AppendDate(StringBuilder line, string code, DateOnly? date)
    {
        // The 9999-01-01 value marks a date as unset and is never written.
        if (date is { } d && d != NotSetDate)
            Append(line, code, d.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
    }

    private static string Quoted(string value) => "\"" + value + "\"";
    private static int Len(string? value) => value?.Length ?? 0;
    private static string Text(DateOnly date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static string? Str(SqliteDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? null : reader.GetValue(ordinal)?.ToString();

    private static DateOnly? Date(SqliteDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? null : ParseDate(reader.GetValue(ordinal)?.ToString());

    /// <summary>A store date in ISO or another invariant text form — <c>null</c> when unparseable.</summary>
    private static DateOnly? ParseDate(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        // The first ten characters are tried as ISO first, so a stored date with a time part still
        // parses to its date.
        if (text.Length >= 10 && DateOnly.TryParseExact(text.AsSpan(0, 10), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var iso))
            return iso;
        return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value) ? DateOnly.FromDateTime(value) : null;
    }

    private sealed record EmployeeRow(
        long Id, string? EmployeeNumber, string? FirstName, string? LastName,
        string? IdentityNumber, string? PassportNumber, string? Status, string? ReasonForNonContribution,
        DateOnly? DateOfBirth, DateOnly? DateJoined, DateOnly? DateTerminated,
        string? BankBranchCode, string? BankAccountNumber, string? BankContactFax);

    private sealed record CompanyData(
        string? UifRegistrationNo, string? TaxReferenceNumber,
        string? ContactPerson, string? TelephoneNumber, string? Email);
}
