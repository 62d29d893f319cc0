/*
 * Copies one restored legacy payroll backup into the company's SQLite store, table by table, and
 * returns a report of rows read, rows loaded, unmapped rows and warnings. LoadMasters builds a
 * private instance whose Run wraps the fixed sequence in LoadAll inside the store's bulk-load
 * scope and its single import audit event. The order matters because later loaders look up pay
 * cycles and employees that earlier ones wrote. Each row's values are bound as parameters to a
 * cached prepared statement through Exec or ScalarLong. Value problems go into the shared
 * _unmapped or _warnings lists rather than stopping the import. Re-import works table by table:
 * upserts on legacy ids, skips of ids or content already stored, and a once-per-import wipe of pay
 * dates the store already holds.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using TeldeFen.Engine;
using TeldeFen.Store;

namespace TeldeFen.Importer;

/// <summary>
/// Loads one restored legacy backup into the company store: company, pay cycles and dates, employees,
/// setup lists, payroll history, loans, vintage totals, the legacy audit trail and the IRP5 workspaces.
/// Rows it cannot map are reported rather than guessed.
/// </summary>
public sealed class MasterImporter
{
    /// <summary>
    /// Legacy table and role names used by more than one method. SharedCodesRole is not a role
    /// found in _backup.Files; ReadOptionalTable treats it as a marker and turns it into the
    /// backup's shared codes file.
    /// </summary>
    private const string FbcSetupTable = "tblFBCSetup";
    private const string SharedCodesRole = "Codes";
    private const string BargainingFeeTable = "tblBargainingFee";

    /// <summary>
    /// Status written on the placeholder employees that ResolveEmployeeKept creates for legacy ids
    /// missing from tblEmployee. It is public so code outside the importer can recognise those
    /// rows.
    /// </summary>
    public const string ArchivedStatus = "Archived";

    private readonly LegacyBackup _backup;
    private readonly IAccessReader _reader;
    private readonly CompanyStore _store;
    private readonly LegacyValues _values;

    /// <summary>
    /// Per-table tallies for the report and the audit summary, keyed by legacy table name, with
    /// workspace tables prefixed by their file name. The keys ignore case, so 'tblPayRoll' and
    /// 'TBLPAYROLL' share one entry.
    /// </summary>
    private readonly Dictionary<string, long> _rowsRead = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, long> _rowsLoaded = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// _unmapped collects rows or values that did not reach the store. _warnings collects things
    /// that were imported with a caveat. LegacyValues fills both as well, through the delegates
    /// handed to it in the constructor.
    /// </summary>
    private readonly List<string> _unmapped = [];
    private readonly List<string> _warnings = [];
    /// <summary>
    /// Maps the normalized cycle text (see NormalizeKey) to a pay_cycle id. LoadCycles and
    /// ResolveCycle fill it, so pay dates and employees can resolve their cycle without a query per
    /// row.
    /// </summary>
    private readonly Dictionary<string, long> _cycleIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps a legacy employee id to a store employee id, filled lazily by ResolveEmployeeKept.
    /// LoadEmployees does not fill it, so the first lookup of each id reads the store.
    /// </summary>
    private readonly Dictionary<long, long> _employeeIds = [];
    /// <summary>
    /// Prepared commands keyed by exact SQL text, compared ordinally. Each is reused for every row
    /// with that text, and ReleaseStatements disposes them at the end of Run.
    /// </summary>
    private readonly Dictionary<string, SqliteCommand> _statements = new(StringComparer.Ordinal);
    /// <summary>
    /// Number of placeholder employees created during this run, reported in both the ImportReport
    /// and the audit summary.
    /// </summary>
    private long _archivedEmployees;
    /// <summary>
    /// Tax years of the IRP5 workspaces whose tblInformation table was found, in the order they
    /// were loaded.
    /// </summary>
    private readonly List<int> _workspaceYears = [];

    private MasterImporter(LegacyBackup backup, IAccessReader reader, CompanyStore store)
    {
        _backup = backup;
        _reader = reader;
        _store = store;
        // LegacyValues reports through the Add methods of these two lists. Its parse problems
        // therefore appear in the same report as the importer's own messages, in the order they
        // happen.
        _values = new LegacyValues(_warnings.Add, _unmapped.Add);
    }

    public static ImportReport LoadMasters(LegacyBackup backup, IAccessReader reader, CompanyStore store)
    {
        // Null arguments throw before any work starts. Each call builds a fresh importer, so the
        // caches (_cycleIds, _employeeIds, the statement cache, the replaced pay dates) always
        // start empty for an import.
        ArgumentNullException.ThrowIfNull(backup);
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(store);
        return new MasterImporter(backup, reader, store).Run();
    }

    private ImportReport Run()
    {
        // Files the backup set aside are reported before any loading, so they head the warnings
        // list.
        foreach (var f in _backup.Ignored)
        {
            _warnings.Add($"{f.RelativePath}: ignored ({f.Reason})");
        }
        // The bulk-load scope is disposed when the method exits: after the statements are released
        // and the report has been built, or when an exception leaves the method.
        using var _ = _store.BeginBulkLoad();
        try
        {
            // The store receives the source name, the payload LoadAll and the summary builder
            // ImportSummaryJson. The summary reports the tallies that LoadAll fills, along with
            // the replaced-row totals.
            _store.ImportAsOneAuditEvent(SourceName(), LoadAll, ImportSummaryJson);
        }
        finally
        {
            // The prepared statements belong to this importer. They are disposed whether the
            // payload finishes or throws, and the cache is cleared so that none of them can be
            // reused.
            ReleaseStatements();
        }
        return new ImportReport(
            _backup.Source,
            _backup.Layout,
            _rowsRead,
            _rowsLoaded,
            _unmapped,
            _warnings,
            _archivedEmployees
        )
        {
            Irp5WorkspaceYears = _workspaceYears,
        };
    }

    /// <summary>The import payload, run inside the one import audit event.</summary>
    private void LoadAll()
    {
        // The order is load-bearing. Pay cycles come before pay dates and employees, which resolve
        // cycles through _cycleIds. Employees come before every per-employee table, so
        // ResolveEmployeeKept finds real rows instead of creating archived placeholders. Tax runs
        // come before LoadTaxDirectives, which derives from tax_run. Payroll lines come before the
        // loans, whose balance refresh sums payroll_line deductions.
        LoadCompany();
        LoadCycles();
        LoadPayDates();
        LoadEmployees();
        LoadEarningTypes();
        LoadDeductionTypes();
        LoadCompanyContributionTypes();
        LoadLookupCodes();
        LoadBargainingCouncilSetup();
        LoadBargainingFeeBands();
        LoadEmployeeEarnings();
        LoadEmployeeDeductions();
        LoadPayrollLines();
        LoadDetailEarnings();
        LoadDetailDeductions();
        LoadDetailTax();
        LoadTaxRun();
        LoadTaxDirectives();
        LoadTtls();
        LoadMedicalTaxCredits();
        LoadMedicalTotals();
        LoadMedicalSetup();
        LoadCocNonTax();
        LoadLoanTypes();
        LoadLoanDates();
        LoadEmployeeLoans();
        LoadVintageTotals();
        LoadEmployeeVintageTotals();
        LoadTaSpec();
        LoadIrp5Workspaces();
    }

    private string SourceName()
    {
        // A trailing separator is trimmed first, so a folder source does not yield an empty name:
        // 'backups/set1/' gives 'set1'. If nothing is left, as with a bare root, the full source
        // text is used.
        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(_backup.Source));
        return !string.IsNullOrEmpty(name) ? name : _backup.Source;
    }

    private string ImportSummaryJson()
    {
        // A single-file source is hashed as it stands. Otherwise each extracted file is hashed in
        // the order of _backup.Files and the concatenated 32-byte digests are hashed again. The
        // fingerprint therefore changes if any file's content changes, or if that order changes.
        var sha = File.Exists(_backup.Source)
            ? System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(_backup.Source))
            : System.Security.Cryptography.SHA256.HashData(
                _backup.Files.SelectMany(f => System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(f.ExtractedPath))).ToArray());

        // The keys are fixed snake_case names. rows_replaced and pay_dates_replaced come from
        // CountReplaced and list only tables and pay dates whose stored rows were deleted for
        // re-import. The assembly version is cut to three parts, with '0.0.0' when the assembly
        // has none.
        return System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["source"] = SourceName(),
            ["source_sha256"] = Convert.ToHexString(sha),
            ["layout"] = _backup.Layout.ToString(),
            ["user"] = _store.Actor,
            ["app_version"] = typeof(MasterImporter).Assembly.GetName().Version?.ToString(3) ?? "0.0.0",
            ["rows_read"] = _rowsRead,
            ["rows_loaded"] = _rowsLoaded,
            ["archived_employees_recreated"] = _archivedEmployees,
            ["irp5_workspace_years"] = _workspaceYears,
            ["rows_replaced"] = _rowsReplaced,
            ["pay_dates_replaced"] = _payDatesReplaced,
        });
    }

    // ------------------------------------------------------------------ company

    private void LoadCompany()
    {
        // ReadTable reports a missing Company file or tblCompanies table as unmapped and returns
        // null. The stored company row is then left as it was.
        var rows = ReadTable("Company", "tblCompanies");
        if (rows is null)
        {
            return;
        }

        long loaded = 0;
        foreach (var row in rows)
        {
            // Context strings such as 'Company.tblCompanies[ID=3]' tag every message about this
            // row. A missing or non-integer ID shows as '?'.
            var context = $"Company.tblCompanies[ID={Int(row, "ID")?.ToString(CultureInfo.InvariantCulture) ?? "?"}]";
            // Upsert on the fixed id 1: the store holds one company row, and a re-import
            // overwrites every listed column with the legacy values. Flags are stored as 1 or 0
            // through Bool, where only TRUE, YES, Y or 1 count as true. A missing CompanyName is
            // stored as an empty string rather than NULL.
            loaded += Exec(
                """
                INSERT INTO company (
                    id, legacy_id, name, tax_reference_number, registration_number, company_number,
                    physical_address, postal_address, telephone_number, fax_number, email, website, contact1, contact2,
                    tax_year_start, tax_year_end, diplomatic_indemnity, physical_postal_code, postal_address_code,
                    name_of_seta, seta_code, sic_code, employer_organisation, uif_registration_no,
                    skill_development_levy_pct, skill_development_reference_no,
                    display1, display2, display3, display4, display5,
                    combine_4102, period_month, employee_sort_order, show_medical, show_loans, show_savings,
                    show_daily_entries, default_payslip, bln_first_time_run,
                    display1_date, display2_date, display3_date, display4_date, display5_date,
                    daily_entry_overtime_option, daily_entry_max_hours, daily_entry_overtime_1,
                    daily_entry_sunday_hours, daily_entry_ph_hours, vat_403, biannual_lock, industry_type,
                    show_daily_or_hourly, processing_method, country_code, company_bank_account_number,
                    company_branch_code, transaction_description)
                VALUES (
                    1, $lid, $name, $trn, $reg, $num,
                    $phys, $postal, $tel, $fax, $email, $web, $c1, $c2,
                    $tys, $tye, $dip, $physpc, $postalpc,
                    $seta, $setacode, $sic, $employer, $uifno, $sdlpct, $sdlref,
                    $d1, $d2, $d3, $d4, $d5,
                    $combine, $periodmonth, $sortorder, $medical, $loans, $savings,
                    $dailyentries, $payslip, $firstrun,
                    $d1d, $d2d, $d3d, $d4d, $d5d,
                    $dtoption, $dtmax, $dtover, $dtsunday, $dtph, $vat, $bilock, $industry,
                    $dailyorhourly, $method, $country, $bankacct, $branchcode, $trxdesc)
                ON CONFLICT(id) DO UPDATE SET legacy_id=excluded.legacy_id, name=excluded.name, tax_reference_number=excluded.tax_reference_number, registration_number=excluded.registration_number, company_number=excluded.company_number, physical_address=excluded.physical_address, postal_address=excluded.postal_address, telephone_number=excluded.telephone_number, fax_number=excluded.fax_number, email=excluded.email, website=excluded.website, contact1=excluded.contact1, contact2=excluded.contact2, tax_year_start=excluded.tax_year_start, tax_year_end=excluded.tax_year_end, diplomatic_indemnity=excluded.diplomatic_indemnity, physical_postal_code=excluded.physical_postal_code, postal_address_code=excluded.postal_address_code, name_of_seta=excluded.name_of_seta, seta_code=excluded.seta_code, sic_code=excluded.sic_code, employer_organisation=excluded.employer_organisation, uif_registration_no=excluded.uif_registration_no, skill_development_levy_pct=excluded.skill_development_levy_pct, skill_development_reference_no=excluded.skill_development_reference_no, display1=excluded.display1, display2=excluded.display2, display3=excluded.display3, display4=excluded.display4, display5=excluded.display5, combine_4102=excluded.combine_4102, period_month=excluded.period_month, employee_sort_order=excluded.employee_sort_order, show_medical=excluded.show_medical, show_loans=excluded.show_loans, show_savings=excluded.show_savings, show_daily_entries=excluded.show_daily_entries, default_payslip=excluded.default_payslip, bln_first_time_run=excluded.bln_first_time_run, display1_date=excluded.display1_date, display2_date=excluded.display2_date, display3_date=excluded.display3_date, display4_date=excluded.display4_date, display5_date=excluded.display5_date, daily_entry_overtime_option=excluded.daily_entry_overtime_option, daily_entry_max_hours=excluded.daily_entry_max_hours, daily_entry_overtime_1=excluded.daily_entry_overtime_1, daily_entry_sunday_hours=excluded.daily_entry_sunday_hours, daily_entry_ph_hours=excluded.daily_entry_ph_hours, vat_403=excluded.vat_403, biannual_lock=excluded.biannual_lock, industry_type=excluded.industry_type, show_daily_or_hourly=excluded.show_daily_or_hourly, processing_method=excluded.processing_method, country_code=excluded.country_code, company_bank_account_number=excluded.company_bank_account_number, company_branch_code=excluded.company_branch_code, transaction_description=excluded.transaction_description
                """,
                ("$lid", Int(row, "ID")),
                ("$name", Get(row, "CompanyName") ?? string.Empty),
                ("$trn", Get(row, "TaxReferenceNumber")),
                ("$reg", Get(row, "RegistrationNumber")),
                ("$num", Int(row, "CompanyNumber")),
                ("$phys", Get(row, "PhycicalAddress")),
                ("$postal", Get(row, "PostalAddress")),
                ("$tel", Get(row, "TelephoneNumber")),
                ("$fax", Get(row, "FaxNumber")),
                ("$email", Get(row, "Email")),
                ("$web", Get(row, "WebSite")),
                ("$c1", Get(row, "Contact1")),
                ("$c2", Get(row, "Contact2")),
                ("$tys", OptionalDate(Get(row, "TaxYearStart"), context)),
                ("$tye", OptionalDate(Get(row, "TaxYearEnd"), context)),
                ("$dip", Bool(row, "DiplomaticIndemnity") ? 1 : 0),
                ("$physpc", Get(row, "PhycicalPostalCode")),
                ("$postalpc", Get(row, "PostalAddressCode")),
                ("$seta", Get(row, "NameOfSETA")),
                ("$setacode", Get(row, "SETACode")),
                ("$sic", Get(row, "SICCode")),
                ("$employer", Get(row, "EmployerOrganisation")),
                ("$uifno", Get(row, "UIFRegistrationNo")),
                ("$sdlpct", Get(row, "SkillDevelopmentLevyPNT")),
                ("$sdlref", Get(row, "SkillDevelopmentReferenceNO")),
                ("$d1", Get(row, "Display1")),
                ("$d2", Get(row, "Display2")),
                ("$d3", Get(row, "Display3")),
                ("$d4", Get(row, "Display4")),
                ("$d5", Get(row, "Display5")),
                ("$combine", Bool(row, "Combine4102") ? 1 : 0),
                ("$periodmonth", Bool(row, "PeriodMonth") ? 1 : 0),
                ("$sortorder", Get(row, "EmployeeSortOrder")),
                ("$medical", Get(row, "ShowMedical")),
                ("$loans", Get(row, "ShowLoans")),
                ("$savings", Get(row, "ShowSavings")),
                ("$dailyentries", Bool(row, "ShowDailyEntries") ? 1 : 0),
                ("$payslip", Int(row, "DefaultPayslip")),
                ("$firstrun", Bool(row, "blnFirstTimeRun") ? 1 : 0),
                ("$d1d", Get(row, "Display1Date")),
                ("$d2d", Get(row, "Display2Date")),
                ("$d3d", Get(row, "Display3Date")),
                ("$d4d", Get(row, "Display4Date")),
                ("$d5d", Get(row, "Display5Date")),
                ("$dtoption", Get(row, "DailyEntryOvertimeOption") ?? string.Empty),
                ("$dtmax", Num(row, "DailyEntryMaxHours", context)),
                ("$dtover", Num(row, "DailyEntryOverTime1", context)),
                ("$dtsunday", Num(row, "DailyEntrySundayHours", context)),
                ("$dtph", Num(row, "DailyEntryPHHours", context)),
                ("$vat", Get(row, "Vat403")),
                ("$bilock", Bool(row, "BiAnnualLock") ? 1 : 0),
                ("$industry", Get(row, "IndustryType")),
                ("$dailyorhourly", Get(row, "ShowDailyOrHourly")),
                ("$method", Get(row, "ProcessingMethod")),
                ("$country", Get(row, "CountryCode")),
                ("$bankacct", Get(row, "CompanyBankAccountNumber")),
                ("$branchcode", Get(row, "CompanyBranchCode")),
                ("$trxdesc", Get(row, "TransactionDescription"))
            );
            // The references are checked after the insert, so a failed check digit only adds a
            // warning; the value is stored as read.
            CheckSarsReference(context, "PAYE", Get(row, "TaxReferenceNumber"));
            CheckSarsReference(context, "SDL", Get(row, "SkillDevelopmentReferenceNO"));
            CheckSarsReference(context, "UIF", Get(row, "UIFRegistrationNo"));
            // Exec returns the affected-row count, so the loop stops after the first row that
            // reaches the store. Later rows are neither loaded nor checked.
            if (loaded > 0)
            {
                break; // One company row; the first one that loads is kept.
            }
        }
        _rowsLoaded["company"] = loaded;
    }

    /// <summary>
    /// Checks a legacy reference against the SARS check digit and warns rather than refusing it.
    /// Blank and '-' are left alone.
    /// </summary>
    private void CheckSarsReference(string context, string kind, string? reference)
    {
        // Null and whitespace-only references trim to empty and, like '-', are treated as not
        // given, so they raise no warning.
        var trimmed = reference?.Trim() ?? string.Empty;
        if (trimmed.Length == 0 || trimmed == "-" || SarsReference.IsValid(trimmed))
        {
            return;
        }
        _warnings.Add($"{context}: {kind} reference '{trimmed}' fails the SARS check digit; imported unchanged, an e@syFile run may be rejected (#830)");
    }

    // ------------------------------------------------------------------ cycles

    private void LoadCycles()
    {
        // tblPayCycles is read as a required table: if it is missing, that is reported as unmapped
        // and no cycles come from the backup. ResolveCycle then finds or inserts cycles by name
        // when pay dates and employees ask for them.
        var rows = ReadTable("System", "tblPayCycles");
        if (rows is null)
        {
            return;
        }

        long loaded = 0;
        foreach (var row in rows)
        {
            var id = Int(row, "ID");
            var cycleText = Get(row, "Type");
            var context = $"System.tblPayCycles[ID={id?.ToString(CultureInfo.InvariantCulture) ?? "?"}]";

            // periods_per_annum comes from PeriodPerAnnum when that parses as an integer.
            // Otherwise it is derived from the Type text through the engine's parser. An
            // unrecognised text falls back to the Monthly count and adds an unmapped entry.
            var periods = Int(row, "PeriodPerAnnum");
            if (!periods.HasValue)
            {
                if (TryParseCycle(cycleText, out var parsed))
                {
                    periods = (int)PayCycleInfo.PeriodsPerYear(parsed);
                }
                else
                {
                    _unmapped.Add($"{context}: unknown pay cycle '{cycleText}' and no PeriodPerAnnum; periods_per_annum defaulted to 12");
                    periods = (int)PayCycleInfo.PeriodsPerYear(PayCycle.Monthly);
                }
            }

            (var cycleId, var inserted) = InsertCycle(id, cycleText ?? string.Empty, periods.Value,
                Int(row, "CycleDays"), Int(row, "WeekStart"), Get(row, "Description"));
            // InsertCycle upserts on legacy_id, so a new row and a refreshed row both count as one
            // loaded.
            loaded += inserted;

            // The first cycle seen for a normalized type wins. A later row typed 'Weekly' or
            // 'WEEKLY' keeps the earlier id in _cycleIds, though its own row is still stored.
            var key = NormalizeKey(cycleText);
            if (key is not null)
            {
                _cycleIds.TryAdd(key, cycleId);
            }
        }
        _rowsLoaded["pay_cycle"] = loaded;
    }

    // ------------------------------------------------------------------ pay dates

    private void LoadPayDates()
    {
        var rows = ReadTable("Payroll", "tblPayDates");
        if (rows is null)
        {
            return;
        }

        long loaded = 0;
        foreach (var row in rows)
        {
            var id = Int(row, "ID");
            var context = $"Payroll.tblPayDates[ID={id?.ToString(CultureInfo.InvariantCulture) ?? "?"}]";
            var period = Get(row, "PayPeriod");
            // A pay date row without a usable PayDate is skipped outright, because the date is
            // what the row exists to record.
            var payDate = RequiredDate(Get(row, "PayDate"), context, "PayDate");
            if (payDate is null)
            {
                continue;
            }
            // Upsert on legacy_id. The cycle is resolved from the PayPeriod text rather than an
            // id, so 'Monthly' resolves through _cycleIds to whatever LoadCycles stored under that
            // name, or to a cycle ResolveCycle creates. rounding_mode is fixed at 'legacy' for
            // every imported pay date.
            loaded += Exec(
                """
                INSERT INTO pay_date (legacy_id, pay_cycle_id, pay_period, pay_date, period_closed, company, reopen_backup, rounding_mode)
                VALUES ($lid, $cycle, $period, $date, $closed, $company, $reopen, 'legacy')
                ON CONFLICT(legacy_id) DO UPDATE SET pay_cycle_id=excluded.pay_cycle_id, pay_period=excluded.pay_period, pay_date=excluded.pay_date, period_closed=excluded.period_closed, company=excluded.company, reopen_backup=excluded.reopen_backup, rounding_mode=excluded.rounding_mode
                """,
                ("$lid", id),
                ("$cycle", ResolveCycle(period, context)),
                ("$period", period ?? string.Empty),
                ("$date", payDate),
                ("$closed", Bool(row, "PeriodClosed") ? 1 : 0),
                ("$company", Get(row, "Company")),
                ("$reopen", OptionalDate(Get(row, "ReOpenBackup"), context))
            );
        }
        _rowsLoaded["pay_date"] = loaded;
    }

    // ------------------------------------------------------------------ employees

    private void LoadEmployees()
    {
        // Each row is wrapped in MappedRow, so every column read is recorded and the columns never
        // read can be reported afterwards.
        var rows = ReadTable("Employee", "tblEmployee");
        if (rows is null)
        {
            return;
        }

        long loaded = 0;
        foreach (var raw in rows)
        {
            var row = new MappedRow(raw);
            var legacyId = row.Integer("ID");
            var context = $"Employee.tblEmployee[ID={legacyId?.ToString(CultureInfo.InvariantCulture) ?? "?"}]";

            // A missing or unreadable percentage falls back to 0 through NumberOrDefault. The
            // value is stored as text with two decimals: '7.5' becomes '7.50', and the fallback
            // becomes '0.00'.
            var taxDirective = _values.NumberOrDefault(row.Text("TaxDirectivePercentage"), "TaxDirectivePercentage", context, 0m);
            var taxDirectiveText = taxDirective.ToString("0.00", CultureInfo.InvariantCulture);

            // Every column is read through row.Text, Integer or Flag before the insert, including
            // columns passed straight through, because reading is what marks a column as consumed.
            // A column read only through the raw dictionary would be reported as unmapped.
            var payCycle = row.Text("PayPeriod");
            var dateOfBirth = row.Text("DateOfBirth");
            var dateJoined = row.Text("DateJoined");
            var dateTerm = row.Text("DateTerm");
            var numberOfChildren = row.Integer("NumberOfChildren");
            var dependants = row.Integer("Dependants");
            var employeeLevel = row.Integer("EmployeeLevel");
            var daysPerWeek = row.Integer("DaysPerWeek");
            var physicalCode = row.Text("PhysicalAddressCode");
            var postalCode = row.Text("PostalAddressCode");
            var employeeNumber = row.Text("EmployeeNumber");
            var firstName = row.Text("FirstName");
            var lastName = row.Text("LastName");
            var initials = row.Text("Initials");
            var nickname = row.Text("NickName");
            var identityNumber = row.Text("IdentityNumber");
            var passportNumber = row.Text("PassportNumber");
            var incomeTaxNumber = row.Text("IncomeTaxNumber");
            var natureOfPerson = row.Text("NatureOfPerson");
            var maritalStatus = row.Text("MaritialStatus");
            var physicalAddress = row.Text("PhycicalAddress");
            var postalAddress = row.Text("PostalAddress");
            var homeTelephone = row.Text("HomeTelephone");
            var cellular = row.Text("CellularNumber");
            var emailCompany = row.Text("EmailAddressCompany");
            var emailPersonal = row.Text("EmailAddressPersonal");
            var occupation = row.Text("Occupation");
            var revenueOffice = row.Text("RevenueOffice");
            var paymentMethod = row.Text("PaymentMethod");
            var bankName = row.Text("BankName");
            var bankAccountNumber = row.Text("BankAccountNumber");
            var bankBranchCode = row.Text("BankBranchCode");
            var bankAccountHolderName = row.Text("BankAccountHolderName");
            var bankContactName = row.Text("BankContactName");
            var bankContactTelephone = row.Text("BankContactTelephone");
            var bankContactFax = row.Text("BankContactFax");
            var branchName = row.Text("BranchName");
            var relationship = row.Text("AccountHolderRelationship");
            var company = row.Text("Company");
            var companyNumber = row.Text("CompanyNumber");
            var imagePath = row.Text("ImagePath");
            var taxDirectiveNumber = row.Text("TaxDirectiveNumber");
            var noncontribution = row.Text("Reason_For_Non_Contribution");
            var department = row.Text("Department");
            var subDepartment = row.Text("SubDepartment");
            var payPoint = row.Text("PayPoint");
            var area = row.Text("Area");
            var costCentre = row.Text("CostCentre");
            var category = row.Text("Category");
            var grade = row.Text("Grade");
            var jobGrade = row.Text("JobGrade");
            var jobTitle = row.Text("JobTitle");
            var race = row.Text("Race");
            var sex = row.Text("Sex");
            var countryCode = row.Text("CountryCode");
            var leaveSetup = row.Text("EmployeeLeaveSetup");
            var leaveStart = row.Text("EmployeeLeaveStart");
            var notes = row.Text("Notes");
            var mailPassword = row.Text("EmpMailPassword");

            // Upsert on legacy_id, so re-importing refreshes every column of an existing employee,
            // including one that an earlier import created as an archived placeholder; its status
            // then comes from the legacy row. Dates go through OptionalDate and the cycle through
            // ResolveCycle, each reporting under this row's context.
            loaded += Exec(
                """
                INSERT INTO employee (
                    legacy_id, employee_number, first_name, last_name, date_of_birth, date_joined, date_terminated,
                    pay_cycle_id, tax_directive_pct, status,
                    identity_number, passport_number, income_tax_number, nature_of_person, initials, nickname,
                    marital_status, number_of_children, dependants, physical_address, physical_address_code,
                    postal_address, postal_address_code, home_telephone, cellular_number, email_company,
                    email_personal, occupation, revenue_office, payment_method, employee_level, bank_name,
                    bank_account_number, bank_branch_code, bank_account_holder_name, bank_contact_name,
                    bank_contact_telephone, bank_contact_fax, branch_name, account_holder_relationship, company,
                    company_number, image_path, tax_directive, tax_directive_number, voluntary_tax_over_deduction,
                    bargaining_fee, employment_tax_incentive, employment_rate_taxation_indicator,
                    reason_for_non_contribution, department, sub_department, pay_point, area, cost_centre,
                    category, grade, job_grade, job_title, race, sex, days_per_week, country_code,
                    employee_leave_setup, employee_leave_start, emp_mail_password, notes)
                VALUES (
                    $lid, $num, $first, $last, $dob, $joined, $term, $cycle, $pct, $status,
                    $idnum, $passport, $taxnum, $nature, $initials, $nickname,
                    $marital, $children, $dependants, $phys, $physcode,
                    $postal, $postalcode, $home, $cell, $emailc,
                    $emailp, $occupation, $revenue, $payment, $level, $bankname,
                    $bankacct, $branchcode, $holder, $contact, $contactphone,
                    $contactfax, $branch, $relationship, $company, $companynumber, $image,
                    $taxdirective, $taxdirectivenum, $voluntary, $bargaining, $eti, $erti,
                    $noncon, $department, $subdepartment, $paypoint, $area, $costcentre,
                    $category, $grade, $jobgrade, $jobtitle, $race, $sex, $daysperweek, $country,
                    $leavesetup, $leavestart, $mailpassword, $notes)
                ON CONFLICT(legacy_id) DO UPDATE SET employee_number=excluded.employee_number, first_name=excluded.first_name, last_name=excluded.last_name, date_of_birth=excluded.date_of_birth, date_joined=excluded.date_joined, date_terminated=excluded.date_terminated, pay_cycle_id=excluded.pay_cycle_id, tax_directive_pct=excluded.tax_directive_pct, status=excluded.status, identity_number=excluded.identity_number, passport_number=excluded.passport_number, income_tax_number=excluded.income_tax_number, nature_of_person=excluded.nature_of_person, initials=excluded.initials, nickname=excluded.nickname, marital_status=excluded.marital_status, number_of_children=excluded.number_of_children, dependants=excluded.dependants, physical_address=excluded.physical_address, physical_address_code=excluded.physical_address_code, postal_address=excluded.postal_address, postal_address_code=excluded.postal_address_code, home_telephone=excluded.home_telephone, cellular_number=excluded.cellular_number, email_company=excluded.email_company, email_personal=excluded.email_personal, occupation=excluded.occupation, revenue_office=excluded.revenue_office, payment_method=excluded.payment_method, employee_level=excluded.employee_level, bank_name=excluded.bank_name, bank_account_number=excluded.bank_account_number, bank_branch_code=excluded.bank_branch_code, bank_account_holder_name=excluded.bank_account_holder_name, bank_contact_name=excluded.bank_contact_name, bank_contact_telephone=excluded.bank_contact_telephone, bank_contact_fax=excluded.bank_contact_fax, branch_name=excluded.branch_name, account_holder_relationship=excluded.account_holder_relationship, company=excluded.company, company_number=excluded.company_number, image_path=excluded.image_path, tax_directive=excluded.tax_directive, tax_directive_number=excluded.tax_directive_number, voluntary_tax_over_deduction=excluded.voluntary_tax_over_deduction, bargaining_fee=excluded.bargaining_fee, employment_tax_incentive=excluded.employment_tax_incentive, employment_rate_taxation_indicator=excluded.employment_rate_taxation_indicator, reason_for_non_contribution=excluded.reason_for_non_contribution, department=excluded.department, sub_department=excluded.sub_department, pay_point=excluded.pay_point, area=excluded.area, cost_centre=excluded.cost_centre, category=excluded.category, grade=excluded.grade, job_grade=excluded.job_grade, job_title=excluded.job_title, race=excluded.race, sex=excluded.sex, days_per_week=excluded.days_per_week, country_code=excluded.country_code, employee_leave_setup=excluded.employee_leave_setup, employee_leave_start=excluded.employee_leave_start, emp_mail_password=excluded.emp_mail_password, notes=excluded.notes
                """,
                ("$lid", legacyId),
                ("$num", employeeNumber),
                ("$first", firstName),
                ("$last", lastName),
                ("$dob", OptionalDate(dateOfBirth, context)),
                ("$joined", OptionalDate(dateJoined, context)),
                ("$term", OptionalDate(dateTerm, context)),
                ("$cycle", ResolveCycle(payCycle, context)),
                ("$pct", taxDirectiveText),
                ("$status", row.Text("Status")),
                ("$idnum", identityNumber),
                ("$passport", passportNumber),
                ("$taxnum", incomeTaxNumber),
                ("$nature", natureOfPerson),
                ("$initials", initials),
                ("$nickname", nickname),
                ("$marital", maritalStatus),
                ("$children", numberOfChildren),
                ("$dependants", dependants),
                ("$phys", physicalAddress),
                ("$physcode", physicalCode),
                ("$postal", postalAddress),
                ("$postalcode", postalCode),
                ("$home", homeTelephone),
                ("$cell", cellular),
                ("$emailc", emailCompany),
                ("$emailp", emailPersonal),
                ("$occupation", occupation),
                ("$revenue", revenueOffice),
                ("$payment", paymentMethod),
                ("$level", employeeLevel),
                ("$bankname", bankName),
                ("$bankacct", bankAccountNumber),
                ("$branchcode", bankBranchCode),
                ("$holder", bankAccountHolderName),
                ("$contact", bankContactName),
                ("$contactphone", bankContactTelephone),
                ("$contactfax", bankContactFax),
                ("$branch", branchName),
                ("$relationship", relationship),
                ("$company", company),
                ("$companynumber", companyNumber),
                ("$image", imagePath),
                ("$taxdirective", row.Flag("TaxDirective") ? 1 : 0),
                ("$taxdirectivenum", taxDirectiveNumber),
                ("$voluntary", row.Flag("VoluntaryTaxOverDeduction") ? 1 : 0),
                ("$bargaining", row.Flag("BargainingFee") ? 1 : 0),
                ("$eti", row.Flag("EmploymentTaxIncentive") ? 1 : 0),
                ("$erti", row.Flag("EmploymentRateTaxationIndicator") ? 1 : 0),
                ("$noncon", noncontribution),
                ("$department", department),
                ("$subdepartment", subDepartment),
                ("$paypoint", payPoint),
                ("$area", area),
                ("$costcentre", costCentre),
                ("$category", category),
                ("$grade", grade),
                ("$jobgrade", jobGrade),
                ("$jobtitle", jobTitle),
                ("$race", race),
                ("$sex", sex),
                ("$daysperweek", daysPerWeek),
                ("$country", countryCode),
                ("$leavesetup", leaveSetup),
                ("$leavestart", leaveStart),
                ("$notes", notes),
                ("$mailpassword", mailPassword)
            );

            // A legacy column the store does not have: warned per field, never dropped silently.
            foreach (var column in row.UnreadColumns())
            {
                _unmapped.Add($"{context}: column '{column}' has no employee column in the store");
            }
            // Integer parse failures collected by MappedRow are reported after the insert. The
            // affected column went into the store as NULL, because Add turns a null value into
            // DBNull.
            foreach (var problem in row.Problems)
            {
                _unmapped.Add($"{context}: {problem}");
            }
        }
        _rowsLoaded["employee"] = loaded;
    }

    /// <summary>
    /// The earning, deduction and contribution type lists are optional: a missing System file or
    /// table leaves the read count at zero and adds nothing to the unmapped list. Rows are upserted
    /// on legacy_id. A row that breaks any other constraint is dropped by OR IGNORE without error
    /// and adds 0 to loaded. Code goes through Int, so a non-integer code is stored as NULL.
    /// </summary>
    private void LoadEarningTypes()
    {
        var rows = ReadOptionalTable("System", "tblEarnings");
        if (rows is null)
        {
            return;
        }
        long loaded = 0;
        foreach (var row in rows)
        {
            var context = $"System.tblEarnings[ID={Int(row, "ID")?.ToString(CultureInfo.InvariantCulture) ?? "?"}]";
            loaded += Exec(
                """
                INSERT OR IGNORE INTO earning_type (legacy_id, description, code, type, pnt_taxable, formula, is_formula, is_leave,
                    classification, default_earning, display_priority, is_uif, is_sdl, fixed_earning)
                VALUES ($lid, $desc, $code, $type, $pnt, $formula, $isf, $leave, $class, $default, $prio, $uif, $sdl, $fixed)
                ON CONFLICT(legacy_id) DO UPDATE SET description=excluded.description, code=excluded.code, type=excluded.type, pnt_taxable=excluded.pnt_taxable, formula=excluded.formula, is_formula=excluded.is_formula, is_leave=excluded.is_leave, classification=excluded.classification, default_earning=excluded.default_earning, display_priority=excluded.display_priority, is_uif=excluded.is_uif, is_sdl=excluded.is_sdl, fixed_earning=excluded.fixed_earning
                """,
                ("$lid", Int(row, "ID")), ("$desc", Get(row, "Description")), ("$code", Int(row, "Code")),
                ("$type", Get(row, "Type")), ("$pnt", Get(row, "PNTTaxable")), ("$formula", Get(row, "Formula")),
                ("$isf", Bool(row, "IsFormula") ? 1 : 0), ("$leave", Bool(row, "ISLeave") ? 1 : 0),
                ("$class", Get(row, "Classification")), ("$default", Bool(row, "DefaultEarning") ? 1 : 0),
                ("$prio", Num(row, "DisplayPriority", context)), ("$uif", Bool(row, "IsUIF") ? 1 : 0),
                ("$sdl", Bool(row, "IsSDL") ? 1 : 0), ("$fixed", Bool(row, "FixedEarning") ? 1 : 0));
        }
        // The tally key is the legacy table name, matching the key ReadOptionalTable used for the
        // read count.
        _rowsLoaded["tblEarnings"] = loaded;
    }

    /// <summary>
    /// Same pattern as LoadEarningTypes, applied to tblDeductions. PreTax is stored as a 1/0 flag,
    /// whereas earnings keep PNTTaxable as text.
    /// </summary>
    private void LoadDeductionTypes()
    {
        var rows = ReadOptionalTable("System", "tblDeductions");
        if (rows is null)
        {
            return;
        }
        long loaded = 0;
        foreach (var row in rows)
        {
            var context = $"System.tblDeductions[ID={Int(row, "ID")?.ToString(CultureInfo.InvariantCulture) ?? "?"}]";
            loaded += Exec(
                """
                INSERT OR IGNORE INTO deduction_type (legacy_id, description, code, type, pre_tax, formula, is_formula,
                    clearance_no, default_deduction, display_priority, classification, is_uif, is_sdl)
                VALUES ($lid, $desc, $code, $type, $pre, $formula, $isf, $clear, $default, $prio, $class, $uif, $sdl)
                ON CONFLICT(legacy_id) DO UPDATE SET description=excluded.description, code=excluded.code, type=excluded.type, pre_tax=excluded.pre_tax, formula=excluded.formula, is_formula=excluded.is_formula, clearance_no=excluded.clearance_no, default_deduction=excluded.default_deduction, display_priority=excluded.display_priority, classification=excluded.classification, is_uif=excluded.is_uif, is_sdl=excluded.is_sdl
                """,
                ("$lid", Int(row, "ID")), ("$desc", Get(row, "Description")), ("$code", Int(row, "Code")),
                ("$type", Get(row, "Type")), ("$pre", Bool(row, "PreTax") ? 1 : 0), ("$formula", Get(row, "Formula")),
                ("$isf", Bool(row, "IsFormula") ? 1 : 0), ("$clear", Get(row, "ClearanceNo")),
                ("$default", Bool(row, "DefaultDeduction") ? 1 : 0), ("$prio", Num(row, "DisplayPriority", context)),
                ("$class", Get(row, "Classification")), ("$uif", Bool(row, "IsUIF") ? 1 : 0),
                ("$sdl", Bool(row, "IsSDL") ? 1 : 0));
        }
        _rowsLoaded["tblDeductions"] = loaded;
    }

    /// <summary>
    /// Same upsert pattern, applied to tblCompanyContributions. DefaultCC becomes the default_cc
    /// flag.
    /// </summary>
    private void LoadCompanyContributionTypes()
    {
        var rows = ReadOptionalTable("System", "tblCompanyContributions");
        if (rows is null)
        {
            return;
        }
        long loaded = 0;
        foreach (var row in rows)
        {
            var context = $"System.tblCompanyContributions[ID={Int(row, "ID")?.ToString(CultureInfo.InvariantCulture) ?? "?"}]";
            loaded += Exec(
                """
                INSERT OR IGNORE INTO company_contribution_type (legacy_id, description, code, type, pnt_taxable, formula,
                    is_formula, default_cc, display_priority, is_uif, is_sdl)
                VALUES ($lid, $desc, $code, $type, $pnt, $formula, $isf, $default, $prio, $uif, $sdl)
                ON CONFLICT(legacy_id) DO UPDATE SET description=excluded.description, code=excluded.code, type=excluded.type, pnt_taxable=excluded.pnt_taxable, formula=excluded.formula, is_formula=excluded.is_formula, default_cc=excluded.default_cc, display_priority=excluded.display_priority, is_uif=excluded.is_uif, is_sdl=excluded.is_sdl
                """,
                ("$lid", Int(row, "ID")), ("$desc", Get(row, "Description")), ("$code", Int(row, "Code")),
                ("$type", Get(row, "Type")), ("$pnt", Get(row, "PNTTaxable")), ("$formula", Get(row, "Formula")),
                ("$isf", Bool(row, "IsFormula") ? 1 : 0), ("$default", Bool(row, "DefaultCC") ? 1 : 0),
                ("$prio", Num(row, "DisplayPriority", context)), ("$uif", Bool(row, "IsUIF") ? 1 : 0),
                ("$sdl", Bool(row, "IsSDL") ? 1 : 0));
        }
        _rowsLoaded["tblCompanyContributions"] = loaded;
    }

    // Screen combo sources: one row per (kind, code), the legacy text as the code.
    private static readonly (string Kind, string Table, string DescColumn)[] LookupLists =
    [
        ("department", "tblDepartment", "Name"),
        ("sub_department", "tblSubDepartment", "Name"),
        ("pay_point", "tblPayPoint", "Name"),
        ("cost_centre", "tblCostCentre", "Name"),
        ("area", "tblArea", "Name"),
        ("category", "tblCategory", "Name"),
        ("grade", "tblGrade", "Name"),
        ("job_grade", "tblJobGrade", "Name"),
        ("job_title", "tblJobTitle", "Name"),
        ("status", "tblStatus", "Name"),
        ("payment_type", "tblPaymentTypes", "Type"),
    ];

    /// <summary>
    /// Each list loads inside its own try block, so one unreadable list costs only that list. The
    /// text in DescColumn becomes the code and the legacy ID the sort order. Rows are upserted on
    /// (kind, code), so two legacy rows with the same text end up as one store row carrying the
    /// later row's description and ID, while both count as loaded.
    /// </summary>
    private void LoadLookupCodes()
    {
        foreach (var (kind, table, descColumn) in LookupLists)
        {
            long loaded = 0;
            try
            {
                var rows = ReadOptionalTable("System", table);
                if (rows is not null)
                {
                    foreach (var row in rows)
                    {
                        var context = $"System.{table}[ID={Int(row, "ID")?.ToString(CultureInfo.InvariantCulture) ?? "?"}]";
                        var code = Get(row, descColumn);
                        // A row with no value in the list's text column has no code, so it is
                        // reported instead of stored.
                        if (code is null)
                        {
                            _unmapped.Add($"{context}: no {descColumn} value; lookup code not loaded");
                            continue;
                        }
                        loaded += Exec(
                            """
                            INSERT INTO lookup_code (kind, code, description, sort_order)
                            VALUES ($kind, $code, $desc, $sort)
                            ON CONFLICT(kind, code) DO UPDATE SET description=excluded.description, sort_order=excluded.sort_order
                            """,
                            ("$kind", kind), ("$code", code), ("$desc", Get(row, "Description")),
                            ("$sort", Int(row, "ID")));
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or NotSupportedException
                                         or InvalidDataException)
            {
                // A list that cannot be read is a warning with the reason, not a crash.
                _rowsRead[table] = 0;
                // Rows loaded before the failure are not removed here, and the count recorded
                // after the catch still includes them.
                _warnings.Add($"System.pay: lookup list '{table}' could not be read: {ex.Message}");
            }
            _rowsLoaded[table] = loaded;
        }
    }

    // ------------------------------------------------------------------ bargaining council

    /// <summary>Council mappings are replaced as a whole; the legacy row order is kept.</summary>
    private void LoadBargainingCouncilSetup()
    {
        // A missing table returns before the DELETE, so the existing council mappings are kept
        // rather than wiped.
        var rows = ReadOptionalTable("System", FbcSetupTable);
        if (rows is null)
        {
            _rowsLoaded[FbcSetupTable] = 0;
            return;
        }
        // The rows have no legacy id to upsert on, so clearing first makes the table an exact copy
        // of the legacy list on each import.
        Exec("DELETE FROM bargaining_council_setup");
        long loaded = 0;
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            // Rows are identified by position, 1-based in messages. legacy_order stores the
            // 0-based index i, so the first row is order 0.
            var context = $"System.{FbcSetupTable}[row {(i + 1).ToString(CultureInfo.InvariantCulture)}]";
            var name = Get(row, "Name");
            if (string.IsNullOrWhiteSpace(name))
            {
                _unmapped.Add($"{context}: no Name value; council mapping not loaded");
                continue;
            }
            loaded += Exec(
                "INSERT INTO bargaining_council_setup (name, code, type, legacy_order) VALUES ($name, $code, $type, $order)",
                ("$name", name), ("$code", Get(row, "Code")), ("$type", Get(row, "Type")), ("$order", (long)i));
        }
        _rowsLoaded[FbcSetupTable] = loaded;
    }

    /// <summary>Fee bands come from the shared codes file and are replaced as a whole.</summary>
    private void LoadBargainingFeeBands()
    {
        // Same replace-as-a-whole pattern as the council setup, read from the shared codes file
        // through the Codes role. A row without a usable EffectiveDate is skipped, but
        // legacy_order stays the source index, so skipped rows leave gaps in the order.
        var rows = ReadOptionalTable(SharedCodesRole, BargainingFeeTable);
        if (rows is null)
        {
            _rowsLoaded[BargainingFeeTable] = 0;
            return;
        }
        Exec("DELETE FROM bargaining_fee_band");
        long loaded = 0;
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            var context = $"c.{BargainingFeeTable}[row {(i + 1).ToString(CultureInfo.InvariantCulture)}]";
            var effectiveDate = RequiredDate(Get(row, "EffectiveDate"), context, "EffectiveDate");
            if (effectiveDate is null)
            {
                continue;
            }
            loaded += Exec(
                "INSERT INTO bargaining_fee_band (membership_fee, effective_date, number_of_employees, legacy_order) VALUES ($fee, $date, $count, $order)",
                ("$fee", Num(row, "MemberShipFee", context)), ("$date", effectiveDate),
                ("$count", Int(row, "NumberOfEmployees")), ("$order", (long)i));
        }
        _rowsLoaded[BargainingFeeTable] = loaded;
    }

    /// <summary>
    /// A table that may be absent: a missing file or table is a skip with the read count at zero.
    /// The shared codes role resolves to the backup's shared codes file.
    /// </summary>
    private List<IReadOnlyDictionary<string, string>>? ReadOptionalTable(string role, string wantedTable)
    {
        // The Codes role maps to SharedCodesFile. Any other role takes the first backup file with
        // that role, compared without regard to case.
        var file = string.Equals(role, SharedCodesRole, StringComparison.OrdinalIgnoreCase)
            ? _backup.SharedCodesFile
            : _backup.Files.FirstOrDefault(f => f.Role.Equals(role, StringComparison.OrdinalIgnoreCase))?.ExtractedPath;
        // A missing file or table sets the read count to zero and returns null without adding
        // anything to _unmapped; ReadTable and StreamTable, by contrast, report it.
        if (file is null)
        {
            _rowsRead[wantedTable] = 0;
            return null;
        }
        var table = _reader.Tables(file).FirstOrDefault(
            t => t.Equals(wantedTable, StringComparison.OrdinalIgnoreCase));
        if (table is null)
        {
            _rowsRead[wantedTable] = 0;
            return null;
        }
        // The rows are copied into a list, so callers can index them and the read count is set
        // before loading starts.
        var rows = new List<IReadOnlyDictionary<string, string>>();
        foreach (var row in _reader.Rows(file, table))
        {
            rows.Add(row);
        }
        _rowsRead[wantedTable] = rows.Count;
        return rows;
    }

    // ------------------------------------------------------------------ employee earnings and deductions

    private void LoadEmployeeEarnings()
    {
        // Employee earnings and deductions are upserted on legacy_id and need an employee. A row
        // with no LinkedEmployee is reported and skipped. A row whose employee was not imported
        // gets an archived placeholder, so the row is still stored.
        var rows = ReadOptionalTable("Employee", "tblEmployeeEarnings");
        if (rows is null)
        {
            return;
        }
        long loaded = 0;
        foreach (var row in rows)
        {
            var id = Int(row, "ID");
            var context = $"Employee.tblEmployeeEarnings[ID={id?.ToString(CultureInfo.InvariantCulture) ?? "?"}]";
            var employeeId = ResolveEmployeeKept(Int(row, "LinkedEmployee"), context);
            if (employeeId is null)
            {
                continue;
            }
            // Numeric columns go through Num, flags through Bool, integer codes through Int and
            // dates through OptionalDate. Num and OptionalDate receive the row context for their
            // own messages.
            loaded += Exec(
                """
                INSERT OR IGNORE INTO employee_earning (
                    legacy_id, employee_id, earnings_type, e_unit, e_times, e_note, e_taxable, e_pnt_taxable,
                    show_on_paysheet, irp5_code, rf_indicator, frequency, active_date, company_contribution,
                    normal_hours, normal_rate, overtime_hours, overtime_rate, overtime, sunday_hours, sunday_rate,
                    sunday, pph_hours, pph_rate, pph, leave, bonus, normal_daily_hours, start_date, end_date, capital_amount)
                VALUES (
                    $lid, $emp, $type, $unit, $times, $note, $taxable, $pnt,
                    $slip, $irp5, $rf, $freq, $active, $cc,
                    $nhours, $nrate, $ohours, $orate, $ot, $shours, $srate,
                    $sun, $phours, $prate, $ph, $leave, $bonus, $ndaily, $start, $end, $capital)
                ON CONFLICT(legacy_id) DO UPDATE SET employee_id=excluded.employee_id, earnings_type=excluded.earnings_type, e_unit=excluded.e_unit, e_times=excluded.e_times, e_note=excluded.e_note, e_taxable=excluded.e_taxable, e_pnt_taxable=excluded.e_pnt_taxable, show_on_paysheet=excluded.show_on_paysheet, irp5_code=excluded.irp5_code, rf_indicator=excluded.rf_indicator, frequency=excluded.frequency, active_date=excluded.active_date, company_contribution=excluded.company_contribution, normal_hours=excluded.normal_hours, normal_rate=excluded.normal_rate, overtime_hours=excluded.overtime_hours, overtime_rate=excluded.overtime_rate, overtime=excluded.overtime, sunday_hours=excluded.sunday_hours, sunday_rate=excluded.sunday_rate, sunday=excluded.sunday, pph_hours=excluded.pph_hours, pph_rate=excluded.pph_rate, pph=excluded.pph, leave=excluded.leave, bonus=excluded.bonus, normal_daily_hours=excluded.normal_daily_hours, start_date=excluded.start_date, end_date=excluded.end_date, capital_amount=excluded.capital_amount
                """,
                ("$lid", id), ("$emp", employeeId), ("$type", Get(row, "EarningsType")),
                ("$unit", Num(row, "EUnit", context)), ("$times", Num(row, "ETimes", context)),
                ("$note", Get(row, "ENote")), ("$taxable", Bool(row, "ETaxable") ? 1 : 0),
                ("$pnt", Num(row, "EPntTaxable", context)), ("$slip", Bool(row, "ShowOnPaySheet") ? 1 : 0),
                ("$irp5", Int(row, "IRP5Code")), ("$rf", Bool(row, "RFIndicator") ? 1 : 0),
                ("$freq", Get(row, "Frequency")), ("$active", OptionalDate(Get(row, "ActiveDate"), context)),
                ("$cc", Bool(row, "CompanyContribution") ? 1 : 0),
                ("$nhours", Num(row, "NormalHours", context)), ("$nrate", Num(row, "NormalRate", context)),
                ("$ohours", Num(row, "OverTimeHours", context)), ("$orate", Num(row, "OverTimeRate", context)),
                ("$ot", Num(row, "OverTime", context)), ("$shours", Num(row, "SundayHours", context)),
                ("$srate", Num(row, "SundayRate", context)), ("$sun", Num(row, "Sunday", context)),
                ("$phours", Num(row, "PPHHours", context)), ("$prate", Num(row, "PPHRate", context)),
                ("$ph", Num(row, "PPH", context)), ("$leave", Num(row, "Leave", context)),
                ("$bonus", Num(row, "Bonus", context)), ("$ndaily", Num(row, "NormalDailyHours", context)),
                ("$start", OptionalDate(Get(row, "StartDate"), context)), ("$end", OptionalDate(Get(row, "EndDate"), context)),
                ("$capital", Num(row, "CapitalAmount", context)));
        }
        _rowsLoaded["tblEmployeeEarnings"] = loaded;
    }

    private void LoadEmployeeDeductions()
    {
        var rows = ReadOptionalTable("Employee", "tblEmployeeDeductions");
        if (rows is null)
        {
            return;
        }
        long loaded = 0;
        foreach (var row in rows)
        {
            var id = Int(row, "ID");
            var context = $"Employee.tblEmployeeDeductions[ID={id?.ToString(CultureInfo.InvariantCulture) ?? "?"}]";
            var employeeId = ResolveEmployeeKept(Int(row, "LinkedEmployee"), context);
            if (employeeId is null)
            {
                continue;
            }
            // Same shape as the earnings insert, for tblEmployeeDeductions. BeforeTaxD maps to
            // before_tax and FringeBenefit to fringe_benefit.
            loaded += Exec(
                """
                INSERT OR IGNORE INTO employee_deduction (
                    legacy_id, employee_id, deduction_type, d_unit, d_times, d_note, before_tax, show_on_paysheet,
                    irp5_code, frequency, active_date, fringe_benefit, start_date, end_date, capital_amount)
                VALUES (
                    $lid, $emp, $type, $unit, $times, $note, $before, $slip,
                    $irp5, $freq, $active, $fringe, $start, $end, $capital)
                ON CONFLICT(legacy_id) DO UPDATE SET employee_id=excluded.employee_id, deduction_type=excluded.deduction_type, d_unit=excluded.d_unit, d_times=excluded.d_times, d_note=excluded.d_note, before_tax=excluded.before_tax, show_on_paysheet=excluded.show_on_paysheet, irp5_code=excluded.irp5_code, frequency=excluded.frequency, active_date=excluded.active_date, fringe_benefit=excluded.fringe_benefit, start_date=excluded.start_date, end_date=excluded.end_date, capital_amount=excluded.capital_amount
                """,
                ("$lid", id), ("$emp", employeeId), ("$type", Get(row, "DeductionType")),
                ("$unit", Num(row, "DUnit", context)), ("$times", Num(row, "DTimes", context)),
                ("$note", Get(row, "DNote")), ("$before", Bool(row, "BeforeTaxD") ? 1 : 0),
                ("$slip", Bool(row, "ShowOnPaySheet") ? 1 : 0), ("$irp5", Int(row, "IRP5Code")),
                ("$freq", Get(row, "Frequency")), ("$active", OptionalDate(Get(row, "ActiveDate"), context)),
                ("$fringe", Bool(row, "FringeBenefit") ? 1 : 0),
                ("$start", OptionalDate(Get(row, "StartDate"), context)), ("$end", OptionalDate(Get(row, "EndDate"), context)),
                ("$capital", Num(row, "CapitalAmount", context)));
        }
        _rowsLoaded["tblEmployeeDeductions"] = loaded;
    }

    // ------------------------------------------------------------------ payroll history

    /// <summary>
    /// tblPayRoll rows carry an earning and a deduction side; each side that holds data becomes its own
    /// payroll line. A row with neither is reported.
    /// </summary>
    private void LoadPayrollLines()
    {
        // The pay history is streamed rather than materialised and tallied row by row here, so the
        // read count is the number of rows enumerated.
        var rows = StreamTable("Payroll", "tblPayRoll");
        if (rows is null)
        {
            return;
        }

        // Legacy ids already present in payroll_line. An id stays in this set only while its
        // stored row survives, because ReplacePayDateRows removes the ids it deletes.
        var existing = ExistingLegacyIds("payroll_line");
        long read = 0;
        long loaded = 0;
        foreach (var row in rows)
        {
            read++;
            var id = Int(row, "ID");
            var context = $"Payroll.tblPayRoll[ID={id?.ToString(CultureInfo.InvariantCulture) ?? "?"}]";
            // The pay date is read before the skip test, so the first row of a pay date already in
            // the store deletes that pay date's stored lines, and the date's rows then load fresh.
            // Example: ids 10 and 11 are stored on one date and the source has both on the same
            // date; row 10 deletes both and removes them from existing, so both insert again.
            var payDate = RequiredDate(Get(row, "PayDate"), context, "PayDate");
            if (payDate is not null)
            {
                ReplacePayDateRows("payroll_line", existing, payDate);
            }
            // An id still in the set belongs either to a stored row on a pay date that was not
            // replaced or to a row already inserted earlier in this import, so the row is skipped.
            if (id is not null && existing.Contains(id.Value))
            {
                continue;
            }
            var employeeId = ResolveEmployeeKept(Int(row, "LinkedEmployee"), context);
            // The employee is resolved before the pay date is tested, so a row lacking only its
            // pay date still creates a placeholder employee when its link is unknown.
            if (employeeId is null || payDate is null)
            {
                continue;
            }

            // One legacy row can give two store lines with the same legacy_id, one earning and one
            // deduction. A side counts as present when any of its code, description or total is
            // non-blank. loaded counts source rows, not lines.
            long components = 0;
            if (Has(row, "EarningCode", "EarningDescription", "EarningTotal"))
            {
                components += InsertPayrollLine(id, employeeId.Value, payDate, "earning", "Earning", row, context);
            }
            if (Has(row, "DeductionCode", "DeductionDescription", "DeductionTotal"))
            {
                components += InsertPayrollLine(id, employeeId.Value, payDate, "deduction", "Deduction", row, context);
            }
            if (components == 0)
            {
                _unmapped.Add($"{context}: no earning or deduction component; row not loaded");
                continue;
            }
            loaded++;
            if (id is not null)
            {
                // The id is added, so a duplicate id later in the source is skipped.
                existing.Add(id.Value);
            }
        }
        _rowsRead["tblPayRoll"] = read;
        _rowsLoaded["tblPayRoll"] = loaded;
    }

    /// <summary>
    /// The two sides share column names apart from the prefix, so 'Earning' reads EarningCode,
    /// EarningUnit and so on. A missing total is stored as 0 rather than NULL. ShowOnPayslip and
    /// SalaryAdviceNumber are shared by both lines of a row.
    /// </summary>
    private long InsertPayrollLine(long? legacyId, long employeeId, string payDate, string kind, string prefix,
        IReadOnlyDictionary<string, string> row, string context)
        => Exec(
            """
            INSERT INTO payroll_line (legacy_id, employee_id, pay_date, kind, code, description, unit, times, total, show_on_payslip, salary_advice_number)
            VALUES ($lid, $emp, $date, $kind, $code, $desc, $unit, $times, $total, $slip, $san)
            """,
            ("$lid", legacyId), ("$emp", employeeId), ("$date", payDate), ("$kind", kind),
            ("$code", Int(row, prefix + "Code")), ("$desc", Get(row, prefix + "Description")),
            ("$unit", Num(row, prefix + "Unit", context)), ("$times", Num(row, prefix + "Times", context)),
            ("$total", Num(row, prefix + "Total", context) ?? 0m), ("$slip", Bool(row, "ShowOnPayslip") ? 1 : 0),
            ("$san", Int(row, "SalaryAdviceNumber")));

    /// <summary>
    /// The detail tables are thin declarations over LoadDetailRows, each giving the source table,
    /// the store table, the employee link column, the insert SQL and one reader per extra
    /// parameter. Each reader gets the row and its context string. Totals fall back to 0 rather
    /// than NULL.
    /// </summary>
    private void LoadDetailEarnings()
        => LoadDetailRows("tblPayRollDetailEarnings", "payroll_detail_earning", "LinkedEmployee",
            """
            INSERT INTO payroll_detail_earning (legacy_id, employee_id, pay_date, description, rate, quantity, total, taxable, pnt_taxable, irp5_code, earning_id, status, coc)
            VALUES ($lid, $emp, $date, $desc, $rate, $qty, $total, $taxable, $pnt, $irp5, $eid, $status, $coc)
            """,
            ("$desc", (r, _) => Get(r, "EarningType")),
            ("$rate", (r, c) => Num(r, "Rate", c)),
            ("$qty", (r, c) => Num(r, "Quantity", c)),
            ("$total", (r, c) => Num(r, "Total", c) ?? 0m),
            ("$taxable", (r, _) => Bool(r, "Taxable") ? 1 : 0),
            ("$pnt", (r, c) => Num(r, "PntTaxable", c)),
            ("$irp5", (r, _) => Int(r, "IRP5CODE")),
            ("$eid", (r, _) => Int(r, "EarningID")),
            ("$status", (r, _) => Int(r, "Status")),
            ("$coc", (r, _) => Bool(r, "COC") ? 1 : 0));

    /// <summary>
    /// Deduction detail follows the same pattern. Its description comes from DeductionType and it
    /// carries the before_tax and fringe_benefit flags.
    /// </summary>
    private void LoadDetailDeductions()
        => LoadDetailRows("tblPayRollDetailDeductions", "payroll_detail_deduction", "LinkedEmployee",
            """
            INSERT INTO payroll_detail_deduction (legacy_id, employee_id, pay_date, description, rate, quantity, total, before_tax, irp5_code, deduction_id, fringe_benefit, status)
            VALUES ($lid, $emp, $date, $desc, $rate, $qty, $total, $before, $irp5, $did, $fringe, $status)
            """,
            ("$desc", (r, _) => Get(r, "DeductionType")),
            ("$rate", (r, c) => Num(r, "Rate", c)),
            ("$qty", (r, c) => Num(r, "Quantity", c)),
            ("$total", (r, c) => Num(r, "Total", c) ?? 0m),
            ("$before", (r, _) => Bool(r, "BeforeTax") ? 1 : 0),
            ("$irp5", (r, _) => Int(r, "IRP5CODE")),
            ("$did", (r, _) => Int(r, "DeductionID")),
            ("$fringe", (r, _) => Bool(r, "FringeBenefit") ? 1 : 0),
            ("$status", (r, _) => Int(r, "Status")));

    /// <summary>
    /// Tax detail follows the same pattern. Its description comes from the EarningType column, and
    /// it reads IRP5Code rather than IRP5CODE; Get matches either spelling without regard to case.
    /// </summary>
    private void LoadDetailTax()
        => LoadDetailRows("tblPayRollDetailTAX", "payroll_detail_tax", "LinkedEmployee",
            """
            INSERT INTO payroll_detail_tax (legacy_id, employee_id, pay_date, description, amount, pnt_taxable, total, irp5_code, status)
            VALUES ($lid, $emp, $date, $desc, $amount, $pnt, $total, $irp5, $status)
            """,
            ("$desc", (r, _) => Get(r, "EarningType")),
            ("$amount", (r, c) => Num(r, "Amount", c)),
            ("$pnt", (r, c) => Num(r, "PNTTaxable", c)),
            ("$total", (r, c) => Num(r, "Total", c) ?? 0m),
            ("$irp5", (r, _) => Int(r, "IRP5Code")),
            ("$status", (r, _) => Int(r, "Status")));

    /// <summary>
    /// Tax runs keep a per-employee, per-pay-date ordinal, so repeated runs on one pay date stay apart.
    /// </summary>
    private void LoadTaxRun()
    {
        // Counts rows per legacy employee and pay date within this call, so repeated runs get
        // run_ordinal 1, 2, 3 in source order. LoadDetailRows calls this reader only for rows it
        // is about to insert, so skipped rows take no number.
        var pairRowsSeen = new Dictionary<string, long>(StringComparer.Ordinal);
        LoadDetailRows("tblPayrollTaxRun", "tax_run", "LinkedEmployee",
            """
            INSERT INTO tax_run (legacy_id, employee_id, pay_date, taxable_income, actual_ytd, annual_equivalent, ytd_tax_liability, tax_paid, tax_liability,
                lump_sum_amount, lump_sum_actual_ytd, lump_sum_annual_equivalent, lump_sum_ytd_liability, lump_sum_tax_paid, lump_sum_liability, period_portion, employee_age, liability_before_tax_credit, run_ordinal)
            VALUES ($lid, $emp, $date, $ti, $ytd, $ae, $ytdl, $paid, $liab, $lsa, $lsy, $lsae, $lsyl, $lsp, $lsl, $pp, $age, $lbtc, $ord)
            """,
            ("$ti", (r, c) => Num(r, "TaxableIncome", c)),
            ("$ytd", (r, c) => Num(r, "ActualYTD", c)),
            ("$ae", (r, c) => Num(r, "AnnualEquivalent", c)),
            ("$ytdl", (r, c) => Num(r, "YTDTaxLiability", c)),
            ("$paid", (r, c) => Num(r, "TaxPaid", c)),
            ("$liab", (r, c) => Num(r, "TaxLiability", c)),
            ("$lsa", (r, c) => Num(r, "LumpSumAmount", c)),
            ("$lsy", (r, c) => Num(r, "LumpSumActualYTD", c)),
            ("$lsae", (r, c) => Num(r, "LumpSumAnnualEquivalent", c)),
            ("$lsyl", (r, c) => Num(r, "LumpSumYTDLiability", c)),
            ("$lsp", (r, c) => Num(r, "LumpSumTaxPaid", c)),
            ("$lsl", (r, c) => Num(r, "LumpSumLiability", c)),
            ("$pp", (r, c) => Num(r, "PeriodPortion", c)),
            ("$age", (r, _) => Get(r, "EmployeeAge")),
            ("$lbtc", (r, c) => Num(r, "LiabilityBeforeTaxCredit", c)),
            ("$ord", (r, context) =>
            {
                // The key is the legacy link, a '|', then the pay date, for example '42|' followed
                // by the date text. The pay date re-read here has already been accepted by the
                // caller, so it resolves.
                var key = (Int(r, "LinkedEmployee")?.ToString(CultureInfo.InvariantCulture) ?? "?") + "|"
                          + (RequiredDate(Get(r, "PayDate"), context, "PayDate") ?? "?");
                pairRowsSeen.TryGetValue(key, out var seen);
                pairRowsSeen[key] = seen + 1;
                return seen + 1;
            }));
    }

    /// <summary>
    /// Derives the legacy percentage directives from the imported tax runs, one per employee and tax year
    /// (a year starting in March); earlier derived rows are replaced.
    /// </summary>
    private void LoadTaxDirectives()
    {
        // Only rows whose directive_number is 'legacy' are removed, so directives with any other
        // number survive a re-import.
        Exec("DELETE FROM tax_directive WHERE directive_number = 'legacy'");
        // Writes one row per employee and tax year that has a tax run, for employees flagged
        // tax_directive. The year is the pay year, plus one from March onward: 2024-02-25 gives
        // 2024 and 2024-03-25 gives 2025, as SQLite turns the comparison into 1 or 0. DISTINCT
        // collapses an employee's runs within a year, since the value comes from the employee row.
        // The percentage text is cast back to a number.
        Exec(
            """
            INSERT INTO tax_directive (employee_id, tax_year, directive_number, kind, value, note)
            SELECT DISTINCT t.employee_id,
                   CAST(strftime('%Y', t.pay_date) AS INTEGER) + (CAST(strftime('%m', t.pay_date) AS INTEGER) >= 3),
                   'legacy',
                   'percentage',
                   CAST(e.tax_directive_pct AS NUMERIC),
                   'imported: legacy TaxDirectivePercentage (Employee.tblEmployee, E-06 mapping)'
            FROM tax_run t
            JOIN employee e ON e.id = t.employee_id
            WHERE e.tax_directive = 1 AND t.pay_date IS NOT NULL
            """);
    }

    /// <summary>
    /// TTLS links the employee through EmployeeID rather than LinkedEmployee. Otherwise it follows
    /// LoadDetailRows, with FromDate and ToDate read as optional dates.
    /// </summary>
    private void LoadTtls()
        => LoadDetailRows("tblTTLS", "ttls", "EmployeeID",
            """
            INSERT INTO ttls (legacy_id, employee_id, pay_date, taxable_earnings, tax_paid, pension, medical_aid, salary_advice_number, uif, from_date, to_date, periods, is_import, taxable_perks, company_contributions, bonus, bonus_tax_paid)
            VALUES ($lid, $emp, $date, $te, $tp, $pen, $med, $san, $uif, $from, $to, $periods, $import, $perks, $cc, $bonus, $btp)
            """,
            ("$te", (r, c) => Num(r, "TaxableEarnings", c)),
            ("$tp", (r, c) => Num(r, "TaxPaid", c)),
            ("$pen", (r, c) => Num(r, "Pension", c)),
            ("$med", (r, c) => Num(r, "MedicalAid", c)),
            ("$san", (r, _) => Int(r, "SalaryAdviceNumber")),
            ("$uif", (r, c) => Num(r, "UIF", c)),
            ("$from", (r, c) => OptionalDate(Get(r, "FromDate"), c)),
            ("$to", (r, c) => OptionalDate(Get(r, "ToDate"), c)),
            ("$periods", (r, c) => Num(r, "Periods", c)),
            ("$import", (r, _) => Bool(r, "Import") ? 1 : 0),
            ("$perks", (r, c) => Num(r, "TaxablePerks", c)),
            ("$cc", (r, c) => Num(r, "CompanyContributions", c)),
            ("$bonus", (r, c) => Num(r, "Bonus", c)),
            ("$btp", (r, c) => Num(r, "BonusTaxPaid", c)));

    // ------------------------------------------------------------------ medical

    /// <summary>Medical tax credits are keyed by (employee, pay date); the tax year is derived from the pay date.</summary>
    private void LoadMedicalTaxCredits()
    {
        // The medical tables have no legacy id, so rows are matched by (employee, pay date). They
        // are read straight from the Payroll file, without StreamTable, so a missing file adds no
        // message and no tally.
        var payroll = _backup.Files.FirstOrDefault(f => f.Role.Equals("Payroll", StringComparison.OrdinalIgnoreCase))?.ExtractedPath;
        if (payroll is null)
        {
            return;
        }
        var table = _reader.Tables(payroll).FirstOrDefault(
            t => t.Equals("tblPayRollMedicalTaxCredit", StringComparison.OrdinalIgnoreCase));
        if (table is null)
        {
            _rowsRead["tblPayRollMedicalTaxCredit"] = 0;
            _rowsLoaded["tblPayRollMedicalTaxCredit"] = 0;
            return;
        }

        // Pairs already stored. ReplacePayDatePairs removes the pairs of each pay date it wipes,
        // and every inserted pair is added, so at most one row per employee and pay date reaches
        // the store in this import.
        var existing = ExistingMedicalCreditPairs();
        long read = 0;
        long loaded = 0;
        foreach (var row in _reader.Rows(payroll, table))
        {
            read++;
            var context = "Payroll.tblPayRollMedicalTaxCredit[ID=?]";
            // Messages use ID=? because this table's ID column is not read.
            var employeeId = ResolveEmployeeKept(Int(row, "LinkedEmployee"), context);
            var payDate = RequiredDate(Get(row, "PayDate"), context, "PayDate");
            if (employeeId is null || payDate is null)
            {
                continue;
            }
            // Replacement runs only for rows whose employee and pay date both resolve, so a pay
            // date reached only by unusable rows keeps its stored credits.
            ReplacePayDatePairs("payroll_medical_tax_credit", existing, payDate);
            if (existing.Contains((employeeId.Value, payDate)))
            {
                continue;
            }
            existing.Add((employeeId.Value, payDate));
            // The tax year is the ending year the engine's TaxYear reports for the pay date.
            // payDate is parsed back with the invariant culture, so it must be in a form
            // DateOnly.Parse accepts, or the import throws.
            var taxYear = TaxYear.ForDate(DateOnly.Parse(payDate, CultureInfo.InvariantCulture)).EndingYear;
            loaded += Exec(
                """
                INSERT INTO payroll_medical_tax_credit (employee_id, pay_date, tax_year, beneficiaries, total_medical, company_contribution, fringe_benefit, tax_credit, tax_credit_used, tax_credit_available)
                VALUES ($emp, $date, $ty, $ben, $tm, $cc, $fb, $tc, $tcu, $tca)
                """,
                ("$emp", employeeId), ("$date", payDate), ("$ty", taxYear),
                ("$ben", Int(row, "Beneficiaries") ?? 0), ("$tm", Num(row, "TotalMedical", context)),
                ("$cc", Num(row, "CompanyContribution", context)), ("$fb", Num(row, "FringeBenefit", context)),
                ("$tc", Num(row, "TaxCredit", context)), ("$tcu", Num(row, "TaxCreditUsed", context)),
                ("$tca", Num(row, "TaxCreditAvailable", context)));
        }
        _rowsRead["tblPayRollMedicalTaxCredit"] = read;
        _rowsLoaded["tblPayRollMedicalTaxCredit"] = loaded;
    }

    private HashSet<(long EmployeeId, string PayDate)> ExistingMedicalCreditPairs()
        => ExistingEmployeeDatePairs("payroll_medical_tax_credit");

    private HashSet<(long EmployeeId, string PayDate)> ExistingEmployeeDatePairs(string storeTable)
    {
        var pairs = new HashSet<(long EmployeeId, string PayDate)>();
        // Both columns are read as typed values: employee_id as an integer and pay_date as text.
        // The table name is concatenated into the SQL, so only the class's own table names are
        // passed in.
        using var cmd = _store.Connection.CreateCommand();
        cmd.CommandText = "SELECT employee_id, pay_date FROM " + storeTable;
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            pairs.Add((reader.GetInt64(0), reader.GetString(1)));
        }
        return pairs;
    }

    private void LoadMedicalTotals()
    {
        var payroll = _backup.Files.FirstOrDefault(f => f.Role.Equals("Payroll", StringComparison.OrdinalIgnoreCase))?.ExtractedPath;
        if (payroll is null)
        {
            return;
        }
        var table = _reader.Tables(payroll).FirstOrDefault(
            t => t.Equals("tblPayRollMedicalTotals", StringComparison.OrdinalIgnoreCase));
        if (table is null)
        {
            _rowsRead["tblPayRollMedicalTotals"] = 0;
            _rowsLoaded["tblPayRollMedicalTotals"] = 0;
            return;
        }

        // Same pattern as the tax credits, except that HashSet.Add both tests and claims the pair
        // in one step.
        var existing = ExistingEmployeeDatePairs("payroll_medical_total");
        long read = 0;
        long loaded = 0;
        foreach (var row in _reader.Rows(payroll, table))
        {
            read++;
            var context = "Payroll.tblPayRollMedicalTotals[ID=?]";
            var employeeId = ResolveEmployeeKept(Int(row, "LinkedEmployee"), context);
            var payDate = RequiredDate(Get(row, "PayDate"), context, "PayDate");
            if (employeeId is null || payDate is null)
            {
                continue;
            }
            ReplacePayDatePairs("payroll_medical_total", existing, payDate);
            if (!existing.Add((employeeId.Value, payDate)))
            {
                continue;
            }
            loaded += Exec(
                """
                INSERT INTO payroll_medical_total (employee_id, pay_date, beneficiaries, total_medical, company_contribution, cap_amount, fringe_benefit, pre_tax_deduction, employee_med_costs, employer_med_costs, non_taxable_ben)
                VALUES ($emp, $date, $ben, $tm, $cc, $cap, $fb, $ptd, $emc, $rmc, $ntb)
                """,
                ("$emp", employeeId), ("$date", payDate), ("$ben", Int(row, "Beneficiaries") ?? 0),
                ("$tm", Num(row, "TotalMedical", context)), ("$cc", Num(row, "CompanyContribution", context)),
                ("$cap", Num(row, "CAPAmount", context)), ("$fb", Num(row, "FringeBenefit", context)),
                ("$ptd", Num(row, "PreTaxDeduction", context)), ("$emc", Num(row, "EmployeeMedCosts", context)),
                ("$rmc", Num(row, "EmployerMedCosts", context)), ("$ntb", Num(row, "NonTaxableBen", context)));
        }
        _rowsRead["tblPayRollMedicalTotals"] = read;
        _rowsLoaded["tblPayRollMedicalTotals"] = loaded;
    }

    /// <summary>The company medical setup is a single row; a later legacy row replaces an earlier one.</summary>
    private void LoadMedicalSetup()
    {
        // Each row overwrites the single row with id 1, so the last legacy row wins. Every row
        // counts as loaded, so loaded equals read.
        var company = _backup.Files.FirstOrDefault(f => f.Role.Equals("Company", StringComparison.OrdinalIgnoreCase))?.ExtractedPath;
        if (company is null)
        {
            return;
        }
        var table = _reader.Tables(company).FirstOrDefault(
            t => t.Equals("tblCompanyMedicalSetup", StringComparison.OrdinalIgnoreCase));
        if (table is null)
        {
            _rowsRead["tblCompanyMedicalSetup"] = 0;
            _rowsLoaded["tblCompanyMedicalSetup"] = 0;
            return;
        }

        long read = 0;
        long loaded = 0;
        foreach (var row in _reader.Rows(company, table))
        {
            read++;
            loaded += Exec(
                """
                INSERT OR REPLACE INTO company_medical_setup (id, legacy_id, medical_aid, employee_contribution, dif_medicals)
                VALUES (1, $lid, $aid, $emp, $dif)
                """,
                ("$lid", Int(row, "ID")), ("$aid", Bool(row, "MedicalAid") ? 1 : 0),
                ("$emp", Bool(row, "EmployeeContribution") ? 1 : 0), ("$dif", Bool(row, "DifMedicals") ? 1 : 0));
        }
        _rowsRead["tblCompanyMedicalSetup"] = read;
        _rowsLoaded["tblCompanyMedicalSetup"] = loaded;
    }

    private void LoadCocNonTax()
    {
        var payroll = _backup.Files.FirstOrDefault(f => f.Role.Equals("Payroll", StringComparison.OrdinalIgnoreCase))?.ExtractedPath;
        if (payroll is null)
        {
            return;
        }
        var table = _reader.Tables(payroll).FirstOrDefault(
            t => t.Equals("tblCOCNonTax", StringComparison.OrdinalIgnoreCase));
        if (table is null)
        {
            _rowsRead["tblCOCNonTax"] = 0;
            _rowsLoaded["tblCOCNonTax"] = 0;
            return;
        }

        // tblCOCNonTax follows the LoadDetailRows steps written out by hand: pay date replacement,
        // skip of surviving ids, then employee resolution. The id is added to the set before the
        // insert, so later duplicates in the source are skipped.
        var existing = ExistingLegacyIds("coc_non_tax");
        long read = 0;
        long loaded = 0;
        foreach (var row in _reader.Rows(payroll, table))
        {
            read++;
            var id = Int(row, "ID");
            var context = $"Payroll.tblCOCNonTax[ID={id?.ToString(CultureInfo.InvariantCulture) ?? "?"}]";
            var payDate = RequiredDate(Get(row, "PayDate"), context, "PayDate");
            if (payDate is not null)
            {
                ReplacePayDateRows("coc_non_tax", existing, payDate);
            }
            if (id is not null && existing.Contains(id.Value))
            {
                continue;
            }
            var employeeId = ResolveEmployeeKept(Int(row, "LinkedEmployee"), context);
            if (employeeId is null || payDate is null)
            {
                continue;
            }
            if (id is not null)
            {
                existing.Add(id.Value);
            }
            loaded += Exec(
                """
                INSERT INTO coc_non_tax (legacy_id, employee_id, pay_date, coc_description, coc_code, coc_unit, coc_times, coc_total, salary_advice_number, from_date, to_date, periods, is_import, show_on_payslip, status)
                VALUES ($lid, $emp, $date, $desc, $code, $unit, $times, $total, $san, $from, $to, $periods, $import, $slip, $status)
                """,
                ("$lid", id), ("$emp", employeeId), ("$date", payDate),
                ("$desc", Get(row, "COCDescription")), ("$code", Int(row, "COCCode")),
                ("$unit", Num(row, "COCUnit", context)), ("$times", Num(row, "COCTimes", context)),
                ("$total", Num(row, "COCTotal", context)), ("$san", Int(row, "SalaryAdviceNumber")),
                ("$from", OptionalDate(Get(row, "IStartDate"), context)), ("$to", OptionalDate(Get(row, "IEndDate"), context)),
                ("$periods", Num(row, "IPeriods", context)), ("$import", Bool(row, "ISImport") ? 1 : 0),
                ("$slip", Bool(row, "ShowOnPayslip") ? 1 : 0), ("$status", Int(row, "Status")));
        }
        _rowsRead["tblCOCNonTax"] = read;
        _rowsLoaded["tblCOCNonTax"] = loaded;
    }

    /// <summary>
    /// A loan table that may be absent: a missing table is a skip with the loaded count at zero.
    /// </summary>
    private List<IReadOnlyDictionary<string, string>>? ReadOptionalTableLoans(string role, string wantedTable)
    {
        // Wraps ReadOptionalTable and also sets the loaded count to zero, so a missing loan table
        // still appears in the loaded tallies.
        var rows = ReadOptionalTable(role, wantedTable);
        if (rows is null)
        {
            _rowsLoaded[wantedTable] = 0;
        }
        return rows;
    }

    /// <summary>
    /// TASpec: tblAudit is the legacy audit history, stored one row per entry; tblEmployeeTaxIncentive is
    /// the employment tax incentive setup. A missing file is a warning.
    /// </summary>
    private void LoadTaSpec()
    {
        // TASpec is optional, and its absence produces one warning covering both of its tables.
        var taSpec = RoleFile("TASpec");
        if (taSpec is null)
        {
            _warnings.Add("TASpec.pay: file not present in the backup; legacy audit trail and ETI setup not imported");
            return;
        }
        LoadLegacyAudit(taSpec);
        LoadEtiSetup(taSpec);
    }

    private void LoadLegacyAudit(string file)
    {
        var table = _reader.Tables(file).FirstOrDefault(
            t => t.Equals("tblAudit", StringComparison.OrdinalIgnoreCase));
        if (table is null)
        {
            _rowsRead["tblAudit"] = 0;
            _rowsLoaded["tblAudit"] = 0;
            return;
        }

        // Audit rows have no pay date, so a re-import only skips the legacy ids already stored.
        var existing = ExistingLegacyIds("legacy_audit");
        long read = 0;
        long loaded = 0;
        foreach (var row in _reader.Rows(file, table))
        {
            read++;
            var id = Int(row, "ID");
            if (id is not null && existing.Contains(id.Value))
            {
                continue;   // Re-import: keyed on the legacy identity
            }
            var context = $"TASpec.tblAudit[ID={id?.ToString(CultureInfo.InvariantCulture) ?? "?"}]";
            // EventDate keeps its time of day through DateTimeText, while the other columns are
            // copied as text.
            loaded += Exec(
                """
                INSERT INTO legacy_audit (legacy_id, user_name, event, event_at, event_form, form_func, version)
                VALUES ($lid, $user, $event, $at, $form, $func, $version)
                """,
                ("$lid", id),
                ("$user", Get(row, "UserName")),
                ("$event", Get(row, "Event")),
                ("$at", DateTimeText(Get(row, "EventDate"), context)),
                ("$form", Get(row, "EventForm")),
                ("$func", Get(row, "FormFunc")),
                ("$version", Get(row, "Version")));
        }
        _rowsRead["tblAudit"] = read;
        _rowsLoaded["tblAudit"] = loaded;
    }

    private void LoadEtiSetup(string file)
    {
        var table = _reader.Tables(file).FirstOrDefault(
            t => t.Equals("tblEmployeeTaxIncentive", StringComparison.OrdinalIgnoreCase));
        if (table is null)
        {
            _rowsRead["tblEmployeeTaxIncentive"] = 0;
            _rowsLoaded["tblEmployeeTaxIncentive"] = 0;
            return;
        }

        // ETI rows are skipped by stored legacy id. PayDate is optional here, so a row without a
        // readable date is still stored, as long as its employee resolves.
        var existing = ExistingLegacyIds("eti_setup");
        long read = 0;
        long loaded = 0;
        foreach (var row in _reader.Rows(file, table))
        {
            read++;
            var id = Int(row, "ID");
            if (id is not null && existing.Contains(id.Value))
            {
                continue;
            }
            var context = $"TASpec.tblEmployeeTaxIncentive[ID={id?.ToString(CultureInfo.InvariantCulture) ?? "?"}]";
            var employeeId = ResolveEmployeeKept(Int(row, "LinkedEmployee"), context);
            if (employeeId is null)
            {
                continue;
            }
            loaded += Exec(
                """
                INSERT INTO eti_setup (legacy_id, employee_id, pay_date, incentive_month, incentive_amount)
                VALUES ($lid, $emp, $date, $month, $amount)
                """,
                ("$lid", id), ("$emp", employeeId), ("$date", OptionalDate(Get(row, "PayDate"), context)),
                ("$month", Int(row, "IncentiveMonth")), ("$amount", Num(row, "IncentiveAmount", context)));
        }
        _rowsRead["tblEmployeeTaxIncentive"] = read;
        _rowsLoaded["tblEmployeeTaxIncentive"] = loaded;
    }

    /// <summary>
    /// tblAudit.EventDate is an Access datetime: the date part goes through the shared date reader, the
    /// time is appended when present.
    /// </summary>
    private string? DateTimeText(string? raw, string context)
    {
        // The time is tried only when OptionalDate reads a date from the raw text. The text after
        // the first space must match HH:mm:ss exactly: '... 14:03:09' appends 'T14:03:09' to the
        // date, while '2:03:09 PM' fails the pattern and the date alone is kept.
        var date = OptionalDate(raw, context);
        if (date is null || raw is null)
        {
            return date;
        }
        var text = raw.Trim();
        var space = text.IndexOf(' ', StringComparison.Ordinal);
        return space >= 0
               && TimeOnly.TryParseExact(text[(space + 1)..], "HH:mm:ss", CultureInfo.InvariantCulture,
                   DateTimeStyles.None, out var time)
            ? $"{date}T{time.ToString("HH:mm:ss", CultureInfo.InvariantCulture)}"
            : date;
    }

    /// <summary>
    /// VintageDB VintageTotals: the running vintage figure per employee. Rows already stored are skipped
    /// by content, one stored row absorbing one source row.
    /// </summary>
    private void LoadVintageTotals()
    {
        // A missing VintageDB file adds no message. A missing table records zero read and loaded.
        var vintageDb = RoleFile("VintageDB");
        if (vintageDb is null)
        {
            return;
        }

        var table = _reader.Tables(vintageDb).FirstOrDefault(
            t => t.Equals("VintageTotals", StringComparison.OrdinalIgnoreCase));
        if (table is null)
        {
            _rowsRead["VintageTotals"] = 0;
            _rowsLoaded["VintageTotals"] = 0;
            return;
        }

        // Stored rows are counted by employee, type and EDC. A source row that matches an
        // unclaimed stored row is skipped, so two stored copies absorb two identical source rows
        // and a third is inserted. The total is not part of the key, so a changed total with the
        // same key is not loaded again.
        var existing = ExistingRowCounts("SELECT employee_id, type, edc FROM vintage_total");
        long read = 0;
        long loaded = 0;
        foreach (var row in _reader.Rows(vintageDb, table))
        {
            read++;
            var context = "VintageDB.VintageTotals[ID=?]";
            var employeeId = ResolveEmployeeKept(Int(row, "LinkedEmployee"), context);
            if (employeeId is null)
            {
                continue;
            }
            var type = Get(row, "Type");
            var edc = Get(row, "EDC");
            if (AlreadyLoaded(existing, employeeId.Value, type, edc))
            {
                continue;
            }
            loaded += Exec(
                "INSERT INTO vintage_total (employee_id, type, total, edc) VALUES ($emp, $type, $total, $edc)",
                ("$emp", employeeId), ("$type", type), ("$total", Num(row, "Total", context)),
                ("$edc", edc));
        }
        _rowsRead["VintageTotals"] = read;
        _rowsLoaded["VintageTotals"] = loaded;
    }

    /// <summary>
    /// Payroll tblEmployeeVintageTotals: the per-pay-date vintage totals of each employee, skipped by
    /// content on re-import like <see cref="LoadVintageTotals"/>.
    /// </summary>
    private void LoadEmployeeVintageTotals()
    {
        var payroll = RoleFile("Payroll");
        if (payroll is null)
        {
            return;
        }

        var table = _reader.Tables(payroll).FirstOrDefault(
            t => t.Equals("tblEmployeeVintageTotals", StringComparison.OrdinalIgnoreCase));
        if (table is null)
        {
            _rowsRead["tblEmployeeVintageTotals"] = 0;
            _rowsLoaded["tblEmployeeVintageTotals"] = 0;
            return;
        }

        // The key is employee, total name, type and date. The source date goes through
        // OptionalDate, so a match requires that result to equal the stored text exactly.
        var existing = ExistingRowCounts(
            "SELECT employee_id, total_name, type, date_selected FROM employee_vintage_total");
        long read = 0;
        long loaded = 0;
        foreach (var row in _reader.Rows(payroll, table))
        {
            read++;
            var context = "Payroll.tblEmployeeVintageTotals[ID=?]";
            var employeeId = ResolveEmployeeKept(Int(row, "LinkedEmployee"), context);
            if (employeeId is null)
            {
                continue;
            }
            var totalName = Get(row, "TotalName");
            var type = Get(row, "Type");
            var date = OptionalDate(Get(row, "DateSelected"), context);
            if (AlreadyLoaded(existing, employeeId.Value, totalName, type, date))
            {
                continue;
            }
            loaded += Exec(
                "INSERT INTO employee_vintage_total (employee_id, total_name, total, type, date_selected)"
                + " VALUES ($emp, $name, $total, $type, $date)",
                ("$emp", employeeId), ("$name", totalName), ("$total", Num(row, "Total", context)),
                ("$type", type), ("$date", date));
        }
        _rowsRead["tblEmployeeVintageTotals"] = read;
        _rowsLoaded["tblEmployeeVintageTotals"] = loaded;
    }

    /// <summary>Resolves a role to its extracted file, or null when the backup lacks it.</summary>
    private string? RoleFile(string role)
        => _backup.Files.FirstOrDefault(f => f.Role.Equals(role, StringComparison.OrdinalIgnoreCase))?.ExtractedPath;

    /// <summary>Row counts by (employee_id + content key), so a re-import skips exactly what is present.</summary>
    private Dictionary<string, int> ExistingRowCounts(string selectSql)
    {
        // Column 0 must be the employee id as an integer. Each later column is read as text, with
        // NULL kept as null. Example: two stored rows (5, 'A', 'X') give a count of 2 under one
        // key.
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        using var cmd = _store.Connection.CreateCommand();
        cmd.CommandText = selectSql;
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var parts = new string?[reader.FieldCount - 1];
            for (var i = 1; i < reader.FieldCount; i++)
            {
                parts[i - 1] = reader.IsDBNull(i) ? null : reader.GetString(i);
            }
            var key = RowKey(reader.GetInt64(0), parts);
            counts[key] = counts.TryGetValue(key, out var n) ? n + 1 : 1;
        }
        return counts;
    }

    /// <summary>
    /// True when a stored row with this content is still unclaimed; claims it, so a stored duplicate
    /// absorbs exactly one matching source row.
    /// </summary>
    private static bool AlreadyLoaded(Dictionary<string, int> existing, long employeeId, params string?[] parts)
    {
        // Example: a count of 2 lets the first two matching calls return true, leaving 0. The
        // third call returns false, so its row is inserted.
        var key = RowKey(employeeId, parts);
        if (!existing.TryGetValue(key, out var n) || n <= 0)
        {
            return false;
        }
        existing[key] = n - 1;
        return true;
    }

    /// <summary>One content key per stored row: the employee then the row's content, "\0" standing for NULL.</summary>
    private static string RowKey(long employeeId, string?[] parts)
        => employeeId.ToString(CultureInfo.InvariantCulture) + "\u001F"
           + string.Join("\u001F", parts.Select(p => p ?? "\0"));

    /// <summary>
    /// Shared loop for the payroll tables keyed by legacy id. For each row it reads ID and PayDate,
    /// and wipes that pay date's stored rows the first time the date is met, if the store held the
    /// date before this table's load. It then skips ids still stored, resolves the employee, binds
    /// $lid, $emp and $date, and calls each value reader in order. Readers run only for rows that
    /// get inserted.
    /// </summary>
    private void LoadDetailRows(string sourceTable, string storeTable, string employeeColumn,
        string insertSql, params (string Param, System.Func<IReadOnlyDictionary<string, string>, string, object?> Value)[] values)
    {
        // StreamTable reports a missing Payroll file or source table as unmapped, and the loader
        // then records no tallies.
        var rows = StreamTable("Payroll", sourceTable);
        if (rows is null)
        {
            return;
        }

        var existing = ExistingLegacyIds(storeTable);
        long read = 0;
        long loaded = 0;
        foreach (var row in rows)
        {
            read++;
            var id = Int(row, "ID");
            var context = $"Payroll.{sourceTable}[ID={id?.ToString(CultureInfo.InvariantCulture) ?? "?"}]";
            var payDate = RequiredDate(Get(row, "PayDate"), context, "PayDate");
            if (payDate is not null)
            {
                ReplacePayDateRows(storeTable, existing, payDate);
            }
            if (id is not null && existing.Contains(id.Value))
            {
                continue;
            }
            var employeeId = ResolveEmployeeKept(Int(row, employeeColumn), context);
            if (employeeId is null || payDate is null)
            {
                continue;
            }

            // The first three slots are fixed because every insert passed here starts with the
            // legacy_id, employee_id and pay_date parameters.
            var parameters = new(string, object?)[3 + values.Length];
            parameters[0] = ("$lid", id);
            parameters[1] = ("$emp", employeeId);
            parameters[2] = ("$date", payDate);
            for (var i = 0; i < values.Length; i++)
            {
                parameters[i + 3] = (values[i].Param, values[i].Value(row, context));
            }
            loaded += Exec(insertSql, parameters);
            if (id is not null)
            {
                existing.Add(id.Value);
            }
        }
        _rowsRead[sourceTable] = read;
        _rowsLoaded[sourceTable] = loaded;
    }

    /// <summary>
    /// Maps a legacy employee id to the store id. A legacy id absent from the store gets an archived
    /// placeholder employee row so the dependent row is kept.
    /// </summary>
    private long? ResolveEmployeeKept(long? legacyEmployeeId, string context)
    {
        // A row without a link is dropped and reported. A link that is not an integer also reads
        // as null through Int and ends up here.
        if (legacyEmployeeId is null)
        {
            _unmapped.Add($"{context}: no employee link; row not loaded");
            return null;
        }
        // The cache holds both real and placeholder ids, so each legacy id gets at most one
        // placeholder per import; later rows reuse it without another warning.
        if (_employeeIds.TryGetValue(legacyEmployeeId.Value, out var cached))
        {
            return cached;
        }

        // The lookup is by legacy_id, the key LoadEmployees upserts on, so employees imported
        // earlier in this run or in a previous import are found.
        var storeId = ScalarLong("SELECT id FROM employee WHERE legacy_id = $lid", ("$lid", legacyEmployeeId));
        if (storeId is null)
        {
            // The placeholder carries only legacy_id, the Monthly cycle and ArchivedStatus. One
            // warning is added per placeholder, under the context of the first row that needed it.
            Exec("INSERT INTO employee (legacy_id, pay_cycle_id, status) VALUES ($lid, $cycle, $status)",
                ("$lid", legacyEmployeeId), ("$cycle", EnsureMonthlyCycle()), ("$status", ArchivedStatus));
            storeId = ScalarLong("SELECT id FROM employee WHERE legacy_id = $lid", ("$lid", legacyEmployeeId));
            _archivedEmployees++;
            _warnings.Add($"{context}: employee legacy_id "
                          + $"{legacyEmployeeId.Value.ToString(CultureInfo.InvariantCulture)} is not in tblEmployee "
                          + "(deleted in the legacy file); archived placeholder employee row created so the "
                          + "dependent row is kept");
        }
        _employeeIds[legacyEmployeeId.Value] = storeId.Value;
        return storeId;
    }

    /// <summary>
    /// Returns every non-null legacy id of a store table, read once per loader. The table name is
    /// concatenated into the SQL, so only the class's own table names are passed in.
    /// </summary>
    private HashSet<long> ExistingLegacyIds(string storeTable)
    {
        var ids = new HashSet<long>();
        using var cmd = _store.Connection.CreateCommand();
        cmd.CommandText = "SELECT legacy_id FROM " + storeTable + " WHERE legacy_id IS NOT NULL";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            ids.Add(reader.GetInt64(0));
        }
        return ids;
    }

    /// <summary>Rows of a pay date already in the store are replaced once per import; other pay dates stay.</summary>
    private void ReplacePayDateRows(string storeTable, HashSet<long> loadedIds, string payDate)
    {
        // MarkReplaced is true only the first time this import meets the pay date for this table,
        // and only if the store held that pay date before the table began loading. New pay dates
        // and repeats return early.
        if (!MarkReplaced(storeTable, payDate))
        {
            return;
        }

        using var cmd = _store.Connection.CreateCommand();
        // RETURNING hands back the legacy id of each deleted row, so the caller's skip set drops
        // exactly the rows that are gone and their source rows can be inserted again.
        cmd.CommandText = "DELETE FROM " + storeTable + " WHERE pay_date = $date RETURNING legacy_id";
        cmd.Parameters.AddWithValue("$date", payDate);
        using var reader = cmd.ExecuteReader();

        long deleted = 0;
        while (reader.Read())
        {
            deleted++;
            if (!reader.IsDBNull(0))
            {
                loadedIds.Remove(reader.GetInt64(0));
            }
        }
        // The deleted rows and the pay date are recorded for the audit summary, even when a
        // concurrent path left nothing to delete.
        CountReplaced(storeTable, payDate, deleted);
    }

    /// <summary>
    /// Twin of <see cref="ReplacePayDateRows"/> for the tables keyed by (employee, pay date).
    /// </summary>
    private void ReplacePayDatePairs(string storeTable, HashSet<(long EmployeeId, string PayDate)> loadedPairs, string payDate)
    {
        if (!MarkReplaced(storeTable, payDate))
        {
            return;
        }

        using var cmd = _store.Connection.CreateCommand();
        cmd.CommandText = "DELETE FROM " + storeTable + " WHERE pay_date = $date RETURNING employee_id";
        cmd.Parameters.AddWithValue("$date", payDate);
        using var reader = cmd.ExecuteReader();

        long deleted = 0;
        while (reader.Read())
        {
            deleted++;
            // The pairs removed are built from each deleted employee id together with this pay
            // date, matching the keys the caller stored.
            loadedPairs.Remove((reader.GetInt64(0), payDate));
        }
        CountReplaced(storeTable, payDate, deleted);
    }

    /// <summary>
    /// Records the pay date as handled for the table before testing the stored snapshot, so a
    /// second call for the same table and date returns false even when the first call found nothing
    /// to delete.
    /// </summary>
    private bool MarkReplaced(string storeTable, string payDate)
    {
        if (!_replacedPayDates.TryGetValue(storeTable, out var replaced))
        {
            replaced = new HashSet<string>(StringComparer.Ordinal);
            _replacedPayDates[storeTable] = replaced;
        }
        return replaced.Add(payDate) && StoredPayDates(storeTable).Contains(payDate);
    }

    /// <summary>
    /// Snapshot of the distinct pay dates each store table held when first asked. It is taken once
    /// and not refreshed, so rows this import inserts never count as stored and are not wiped by a
    /// later row with the same pay date.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _storedPayDates =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Pay dates already handled for each table during this import, whether or not anything was
    /// deleted.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _replacedPayDates = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Totals for the audit summary: rows deleted per table, and the pay dates they covered, kept
    /// in ordinal order.
    /// </summary>
    private readonly Dictionary<string, long> _rowsReplaced = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, SortedSet<string>> _payDatesReplaced = new(StringComparer.OrdinalIgnoreCase);

    private HashSet<string> StoredPayDates(string storeTable)
    {
        if (_storedPayDates.TryGetValue(storeTable, out var dates))
        {
            return dates;
        }
        dates = new HashSet<string>(StringComparer.Ordinal);
        using (var cmd = _store.Connection.CreateCommand())
        {
            // The table name is concatenated into the SQL, so only the class's own table names
            // reach this query.
            cmd.CommandText = "SELECT DISTINCT pay_date FROM " + storeTable;
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                dates.Add(reader.GetString(0));
            }
        }
        _storedPayDates[storeTable] = dates;
        return dates;
    }

    private void CountReplaced(string storeTable, string payDate, long deleted)
    {
        _rowsReplaced[storeTable] = _rowsReplaced.GetValueOrDefault(storeTable) + deleted;
        if (!_payDatesReplaced.TryGetValue(storeTable, out var dates))
        {
            dates = new SortedSet<string>(StringComparer.Ordinal);
            _payDatesReplaced[storeTable] = dates;
        }
        dates.Add(payDate);
    }

    /// <summary>
    /// True when any of the columns holds non-blank text. LoadPayrollLines uses it to decide which
    /// sides of a row exist.
    /// </summary>
    private static bool Has(IReadOnlyDictionary<string, string> row, params string[] columns)
        => columns.Any(c => !string.IsNullOrWhiteSpace(Get(row, c)));

    /// <summary>
    /// Numbers are parsed by LegacyValues, which receives the column and the context for its own
    /// messages.
    /// </summary>
    private decimal? Num(IReadOnlyDictionary<string, string> row, string column, string context)
        => _values.Number(Get(row, column), column, context);

    // ------------------------------------------------------------------ generic reads

    /// <summary>
    /// Streams a table row by row for the big per-employee pay tables, instead of materialising it as
    /// <see cref="ReadTable"/> does.
    /// </summary>
    private IEnumerable<IReadOnlyDictionary<string, string>>? StreamTable(string role, string wantedTable)
    {
        // The enumerable is returned unread, so rows are pulled one at a time as the caller
        // iterates, and the caller records the read count.
        var file = _backup.Files.FirstOrDefault(f => f.Role.Equals(role, StringComparison.OrdinalIgnoreCase));
        if (file is null)
        {
            _unmapped.Add($"{role}.pay: file not present in the backup");
            return null;
        }
        var table = _reader.Tables(file.ExtractedPath).FirstOrDefault(
            t => t.Equals(wantedTable, StringComparison.OrdinalIgnoreCase));
        if (table is null)
        {
            _unmapped.Add($"{role}.pay: table '{wantedTable}' not found");
            return null;
        }
        return _reader.Rows(file.ExtractedPath, table);
    }

    /// <summary>
    /// Used for required tables: a missing file or table is reported as unmapped. The read count is
    /// keyed by the table name as the file spells it, while ReadOptionalTable uses the requested
    /// name; the keys ignore case, so the two agree.
    /// </summary>
    private List<IReadOnlyDictionary<string, string>>? ReadTable(string role, string wantedTable)
    {
        var file = _backup.Files.FirstOrDefault(f => f.Role.Equals(role, StringComparison.OrdinalIgnoreCase));
        if (file is null)
        {
            _unmapped.Add($"{role}.pay: file not present in the backup");
            return null;
        }
        var table = _reader.Tables(file.ExtractedPath).FirstOrDefault(
            t => t.Equals(wantedTable, StringComparison.OrdinalIgnoreCase));
        if (table is null)
        {
            _unmapped.Add($"{role}.pay: table '{wantedTable}' not found");
            return null;
        }
        var rows = new List<IReadOnlyDictionary<string, string>>();
        foreach (var row in _reader.Rows(file.ExtractedPath, table))
        {
            rows.Add(row);
        }
        _rowsRead[table] = rows.Count;
        return rows;
    }

    /// <summary>
    /// Resolves a legacy pay-cycle text to a store cycle. A missing or unknown text falls back to Monthly
    /// with a warning; a known cycle the store lacks is inserted once.
    /// </summary>
    private long ResolveCycle(string? cycleText, string context)
    {
        // Resolution order: missing text goes to Monthly with a warning; then the cache; then a
        // store row whose normalized type matches; then a known cycle is inserted without a legacy
        // id and cached; an unknown text goes to Monthly with a warning. Example: 'Bi-Weekly'
        // normalizes to 'BIWEEKLY' and matches a stored 'Bi Weekly' row.
        var key = NormalizeKey(cycleText);
        if (key is null)
        {
            _warnings.Add($"{context}: missing pay cycle; defaulted to Monthly");
            return EnsureMonthlyCycle();
        }
        if (_cycleIds.TryGetValue(key, out var cached))
        {
            return cached;
        }
        if (FindCycleInStore(key) is { } stored)
        {
            _cycleIds[key] = stored;
            return stored;
        }
        if (!TryParseCycle(cycleText, out var cycle))
        {
            _warnings.Add($"{context}: unknown pay cycle '{cycleText}'; defaulted to Monthly");
            return EnsureMonthlyCycle();
        }
        // cycleText is non-null here, because NormalizeKey returned a key for it.
        var id = InsertCycle(null, cycleText!, (int)PayCycleInfo.PeriodsPerYear(cycle), null, null, null).Id;
        _cycleIds[key] = id;
        return id;
    }

    private long EnsureMonthlyCycle()
    {
        // The Monthly fallback is found or inserted once and then cached under 'MONTHLY', the same
        // key NormalizeKey gives 'Monthly', so ResolveCycle and LoadCycles share the entry.
        if (_cycleIds.TryGetValue("MONTHLY", out var cached))
        {
            return cached;
        }
        var id = FindCycleInStore("MONTHLY")
               ?? InsertCycle(null, "Monthly", (int)PayCycleInfo.PeriodsPerYear(PayCycle.Monthly), null, null, null).Id;
        _cycleIds["MONTHLY"] = id;
        return id;
    }

    /// <summary>Canonical match, so 'WEEKLY' finds the store's 'Weekly' row.</summary>
    private long? FindCycleInStore(string normalizedKey)
        => ScalarLong(
            "SELECT id FROM pay_cycle WHERE upper(replace(replace(type, '-', ''), ' ', '')) = $key LIMIT 1",
            ("$key", normalizedKey));

    /// <summary>Returns the store id and the inserted-row count.</summary>
    private (long Id, long Inserted) InsertCycle(long? legacyId, string type, long periodsPerAnnum,
        long? cycleDays, long? weekStart, string? description)
    {
        // Upsert on legacy_id. A null legacy id never conflicts, because SQLite treats NULLs in a
        // unique index as distinct, so cycles created by name without a legacy id always insert a
        // new row.
        var inserted = Exec(
            """
            INSERT INTO pay_cycle (legacy_id, type, description, cycle_days, periods_per_annum, week_start)
            VALUES ($lid, $type, $desc, $days, $ppa, $ws)
            ON CONFLICT(legacy_id) DO UPDATE SET type=excluded.type, description=excluded.description, cycle_days=excluded.cycle_days, periods_per_annum=excluded.periods_per_annum, week_start=excluded.week_start
            """,
            ("$lid", legacyId), ("$type", type), ("$desc", description),
            ("$days", cycleDays), ("$ppa", periodsPerAnnum), ("$ws", weekStart));
        // With a legacy id the row may have been updated rather than inserted, in which case
        // last_insert_rowid would not name it, so the row is looked up by legacy_id. Without a
        // legacy id, a row was just inserted on this connection.
        var id = legacyId is not null
            ? ScalarLong("SELECT id FROM pay_cycle WHERE legacy_id = $lid", ("$lid", legacyId))
            : ScalarLong("SELECT last_insert_rowid()");
        return id is not null ? (id.Value, inserted) : throw new InvalidOperationException("pay_cycle id could not be resolved");
    }

    /// <summary>
    /// Strips hyphens and spaces and upper-cases the rest, so 'Bi-Weekly', 'bi weekly' and
    /// 'BIWEEKLY' share the key 'BIWEEKLY'. Null or whitespace gives null.
    /// </summary>
    private static string? NormalizeKey(string? text)
        => string.IsNullOrWhiteSpace(text) ? null : text.Replace("-", string.Empty, StringComparison.Ordinal)
            .Replace(" ", string.Empty, StringComparison.Ordinal).ToUpperInvariant();

    /// <summary>
    /// Wraps the engine parser: blank text, or a FormatException from PayCycleInfo.Parse, gives
    /// false. Any other exception still propagates.
    /// </summary>
    private static bool TryParseCycle(string? text, out PayCycle cycle)
    {
        cycle = default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        try
        {
            cycle = PayCycleInfo.Parse(text);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    // ------------------------------------------------------------------ SQL helpers
    //
    // One prepared statement per SQL text, rebound per row. Parameters stay bound, never interpolated:
    // a legacy text must not become SQL.

    private long Exec(string sql, params (string Param, object? Value)[] parameters)
    {
        // Returns the affected-row count: 1 for an insert or an upsert that updated, 0 for an
        // ignored insert or a conflict update blocked by its WHERE clause, and the full count for
        // a bulk DELETE or UPDATE.
        var cmd = Statement(sql);
        Add(cmd, parameters);
        return cmd.ExecuteNonQuery();
    }

    private long? ScalarLong(string sql, params (string Param, object? Value)[] parameters)
    {
        var cmd = Statement(sql);
        Add(cmd, parameters);
        var value = cmd.ExecuteScalar();
        // No result and SQL NULL both become null. Any other value is converted with the invariant
        // culture.
        return value is null or DBNull ? null : Convert.ToInt64(value, CultureInfo.InvariantCulture);
    }

    private SqliteCommand Statement(string sql)
    {
        // A cached command keeps its prepared SQL. Its old parameters are cleared, so only the
        // caller's bindings are present when it runs.
        if (_statements.TryGetValue(sql, out var cached))
        {
            cached.Parameters.Clear();
            return cached;
        }
        var cmd = _store.Connection.CreateCommand();
        cmd.CommandText = sql;
        // Preparation happens once per distinct SQL text, so texts that differ even in whitespace
        // get separate prepared commands.
        cmd.Prepare();
        _statements[sql] = cmd;
        return cmd;
    }

    private void ReleaseStatements()
    {
        foreach (var cmd in _statements.Values)
        {
            cmd.Dispose();
        }
        _statements.Clear();
    }

    private static void Add(SqliteCommand cmd, params (string Param, object? Value)[] parameters)
    {
        foreach (var (param, value) in parameters)
        {
            // null crosses to SQL NULL only through DBNull.
            cmd.Parameters.AddWithValue(param, value ?? DBNull.Value);
        }
    }

    /// <summary>
    /// Both date helpers delegate to LegacyValues. Callers treat a null result as no usable date,
    /// and RequiredDate also receives the column name.
    /// </summary>
    private string? OptionalDate(string? raw, string context)
        => _values.Date(raw, context);

    private string? RequiredDate(string? raw, string context, string column)
        => _values.RequiredDate(raw, context, column);

    /// <summary>
    /// An exact column match is tried first, then a case-insensitive scan of the keys, so
    /// 'phycicaladdress' still finds 'PhycicalAddress'. A missing column gives null. Found values
    /// pass through LegacyValues.Text before being returned.
    /// </summary>
    private static string? Get(IReadOnlyDictionary<string, string> row, string column)
    {
        if (row.TryGetValue(column, out var value))
        {
            return LegacyValues.Text(value);
        }
        foreach (var key in row.Keys)
        {
            if (key.Equals(column, StringComparison.OrdinalIgnoreCase))
            {
                return LegacyValues.Text(row[key]);
            }
        }
        return null;
    }

    private static long? Int(IReadOnlyDictionary<string, string> row, string column)
    {
        // Only whole integers in invariant form parse: ' 42 ' gives 42 after trimming, while
        // '42.0', '4,200' or blank give null.
        var text = Get(row, column)?.Trim();
        return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : null;
    }

    private static bool Bool(IReadOnlyDictionary<string, string> row, string column)
    {
        // A missing column, and any text outside TrueWords compared without case, read as false.
        var text = Get(row, column)?.Trim();
        return text is not null && TrueWords.Contains(text, StringComparer.OrdinalIgnoreCase);
    }

    private static readonly string[] TrueWords = ["TRUE", "YES", "Y", "1"];

    /// <summary>
    /// Wraps one legacy row and records which columns were read, so LoadEmployees can report the
    /// columns the store has no field for. Reads go through the same Get, Int and Bool as the rest
    /// of the class.
    /// </summary>
    private sealed class MappedRow(IReadOnlyDictionary<string, string> row)
    {
        /// <summary>
        /// The set ignores case, so reading a column under any spelling marks it.
        /// </summary>
        private readonly HashSet<string> _consumed = new(StringComparer.OrdinalIgnoreCase);
        private List<string>? _problems;

        public string? Text(string column)
        {
            Consume(column);
            return Get(row, column);
        }

        public long? Integer(string column)
        {
            Consume(column);
            var value = Int(row, column);
            // A non-empty raw value that fails to parse is recorded as a problem. An absent or
            // empty value is simply null, with no problem recorded.
            var raw = Get(row, column);
            if (value is null && !string.IsNullOrEmpty(raw))
            {
                (_problems ??= []).Add($"unparseable number '{raw}' in {column}; column not mapped");
            }
            return value;
        }

        /// <summary>Parse failures met while reading this row; the caller attaches the row context.</summary>
        public IReadOnlyList<string> Problems => _problems ?? (IReadOnlyList<string>)[];

        public bool Flag(string column)
        {
            Consume(column);
            return Bool(row, column);
        }

        /// <summary>Legacy columns the store has no place for — reported, never silently dropped.</summary>
        public IEnumerable<string> UnreadColumns() => row.Keys.Where(k => !_consumed.Contains(k));

        /// <summary>
        /// Adds the requested name and each row key equal to it ignoring case, so UnreadColumns,
        /// which checks the row's own keys, sees the column as read.
        /// </summary>
        private void Consume(string column)
        {
            _consumed.Add(column);
            foreach (var key in row.Keys)
            {
                if (key.Equals(column, StringComparison.OrdinalIgnoreCase))
                {
                    _consumed.Add(key);
                }
            }
        }
    }

    // ------------------------------------------------------------------ IRP5 workspaces
    //
    // One IRP5 tax year per workspace file: the certificate headers from tblInformation, their source
    // lines, the allocated numbers and the IT3(a) reason codes.

    private void LoadIrp5Workspaces()
    {
        // Each workspace holds one tax year, and the workspaces load in the order the backup lists
        // them.
        foreach (var workspace in _backup.Workspaces)
        {
            LoadIrp5Workspace(workspace);
        }
    }

    private void LoadIrp5Workspace(LegacyWorkspace workspace)
    {
        var prefix = workspace.FileName + "/";
        var tables = _reader.Tables(workspace.ExtractedPath);
        // Table names are matched without regard to case against the workspace's table list, which
        // is read once.
        string? FindTable(string wanted)
            => tables.FirstOrDefault(t => t.Equals(wanted, StringComparison.OrdinalIgnoreCase));

        // Without tblInformation there are no certificates for lines to attach to, so the whole
        // workspace is skipped and its year is not recorded.
        var table = FindTable("tblInformation");
        if (table is null)
        {
            _unmapped.Add($"{workspace.FileName}: table 'tblInformation' not found; workspace not loaded");
            return;
        }

        // Maps a legacy employee id to a certificate id for the headers loaded in this workspace.
        // The line tables below find their certificate only through this map.
        var certificateByLegacy = new Dictionary<long, long>();
        var taxYear = workspace.TaxYear;

        long read = 0;
        long loaded = 0;
        // The 1-based position in tblInformation, used by SequenceOf as the certificate number
        // when IRP5Number gives none.
        long ordinal = 0;
        foreach (var row in _reader.Rows(workspace.ExtractedPath, table))
        {
            read++;
            ordinal++;
            var legacyEmployee = Int(row, "LinkedEmployee");
            var context = $"{workspace.FileName}.tblInformation[LinkedEmployee={legacyEmployee?.ToString(CultureInfo.InvariantCulture) ?? "?"}]";
            var employeeId = ResolveEmployeeKept(legacyEmployee, context);
            if (employeeId is null)
            {
                continue;
            }

            var irp5 = Get(row, "IRP5Number");
            var it3 = Get(row, "IRP5_IT3");
            // Any non-blank IRP5_IT3 value makes the row an IT3(a) certificate, and that value is
            // stored as its reason code. Otherwise the row is an IRP5 with no reason code.
            var kind = string.IsNullOrWhiteSpace(it3) ? "irp5" : "it3a";
            // Upsert on (tax_year, employee_id), guarded by is_final = 0. A new certificate
            // inserts, one not final is overwritten, and a final one is left untouched, so Exec
            // returns 0. source is set to 'imported' on both paths; is_final is written as 0 only
            // on insert.
            var rowLoaded = Exec(
                """
                INSERT INTO irp5_certificate (
                    tax_year, employee_id, certificate_number, kind, it3_reason_code, source, is_final,
                    nature_of_person, first_name, last_name, initials, id_number, passport_number,
                    date_of_birth, date_joined, date_terminated, income_tax_number, employee_number,
                    company_number, tax_reference_number, directive_number, fixed_rate_income,
                    voluntary_over_deduction, country_code, periods_in_tax_year, periods_worked,
                    legacy_number, legacy_id, diplomatic_indemnity, employer_postal_address, employer_postal_code, age,
                    employee_address, employee_postal_code, bank_account_type, bank_account_number, bank_branch_number,
                    bank_account_holder_name, bank_account_holder_relationship, employment_tax_incentive, bank_name)
                VALUES ($y, $e, $num, $kind, $reason, 'imported', 0,
                    $nature, $first, $last, $initials, $idn, $pp,
                    $dob, $joined, $terminated, $tn, $empnum,
                    $compnum, $taxref, $directiveNumber, $fixedRate,
                    $voluntary, $country, $periodsInYear, $periodsWorked,
                    $legacyNumber, $lid, $diplomatic, $employerPostal, $employerPostalCode, $age,
                    $address, $postalCode, $bankType, $bankAccount, $bankBranch,
                    $bankHolder, $bankRelationship, $eti, $bankName)
                ON CONFLICT (tax_year, employee_id) DO UPDATE SET
                    certificate_number=excluded.certificate_number, kind=excluded.kind, it3_reason_code=excluded.it3_reason_code, source='imported',
                    nature_of_person=excluded.nature_of_person, first_name=excluded.first_name, last_name=excluded.last_name, initials=excluded.initials,
                    id_number=excluded.id_number, passport_number=excluded.passport_number, date_of_birth=excluded.date_of_birth, date_joined=excluded.date_joined,
                    date_terminated=excluded.date_terminated, income_tax_number=excluded.income_tax_number, employee_number=excluded.employee_number,
                    company_number=excluded.company_number, tax_reference_number=excluded.tax_reference_number, directive_number=excluded.directive_number,
                    fixed_rate_income=excluded.fixed_rate_income, voluntary_over_deduction=excluded.voluntary_over_deduction, country_code=excluded.country_code,
                    periods_in_tax_year=excluded.periods_in_tax_year, periods_worked=excluded.periods_worked, legacy_number=excluded.legacy_number,
                    legacy_id=excluded.legacy_id, diplomatic_indemnity=excluded.diplomatic_indemnity, employer_postal_address=excluded.employer_postal_address,
                    employer_postal_code=excluded.employer_postal_code, age=excluded.age, employee_address=excluded.employee_address,
                    employee_postal_code=excluded.employee_postal_code, bank_account_type=excluded.bank_account_type, bank_account_number=excluded.bank_account_number,
                    bank_branch_number=excluded.bank_branch_number, bank_account_holder_name=excluded.bank_account_holder_name,
                    bank_account_holder_relationship=excluded.bank_account_holder_relationship, employment_tax_incentive=excluded.employment_tax_incentive, bank_name=excluded.bank_name
                WHERE irp5_certificate.is_final = 0
                """,
                ("$y", taxYear), ("$e", employeeId), ("$num", SequenceOf(irp5, ordinal, context)),
                ("$kind", kind), ("$reason", kind == "it3a" ? it3 : null),
                ("$nature", Get(row, "NatureOfPerson")), ("$first", Get(row, "FirstName")), ("$last", Get(row, "LastName")),
                ("$initials", Get(row, "Initials")), ("$idn", Get(row, "IDNumber")),
                ("$pp", Get(row, "PassportNumber")), ("$dob", WorkspaceDate(Get(row, "DateOfBirth"), context)),
                ("$joined", WorkspaceDate(Get(row, "DateJoined"), context)),
                ("$terminated", WorkspaceDate(Get(row, "DateTerminated"), context)),
                ("$tn", Get(row, "IncomeTaxNumber")), ("$empnum", Get(row, "EmployeeNumber")),
                ("$compnum", Get(row, "CompanyNumber")), ("$taxref", Get(row, "ReferenceNumber")),
                ("$directiveNumber", Get(row, "DirectiveNumber")), ("$fixedRate", Get(row, "FixedRateIncome")),
                ("$voluntary", Flag(Get(row, "VoluntaryOverdeduction"))), ("$country", Get(row, "CountryCode")),
                ("$periodsInYear", Whole(Get(row, "PeriodsInTaxYear"))), ("$periodsWorked", Whole(Get(row, "PeriodsWorked"))),
                ("$legacyNumber", irp5), ("$lid", legacyEmployee),
                ("$diplomatic", Flag(Get(row, "DiplomaticIndemnity"))),
                ("$employerPostal", Get(row, "EmployerPostalAddress")), ("$employerPostalCode", Get(row, "EmployerPostalCode")),
                ("$age", Whole(Get(row, "Age"))), ("$address", Get(row, "EmployeeAddress")),
                ("$postalCode", Get(row, "EmployeePostalCode")), ("$bankType", Get(row, "BankAccountType")),
                ("$bankAccount", Get(row, "BankAccountNumber")), ("$bankBranch", Get(row, "BankBranchNumber")),
                ("$bankHolder", Get(row, "BankAccountHolderName")),
                ("$bankRelationship", Get(row, "BankAccountHolderRelationship")),
                ("$eti", Whole(Get(row, "EmploymentTaxIncentive"))), ("$bankName", Get(row, "BankName")));

            // A final certificate keeps its lines as well: the row skips the delete below and
            // never enters certificateByLegacy, so its source lines are reported as unmapped.
            if (rowLoaded == 0)
            {
                _warnings.Add($"{context}: the year is marked final in this company file; the imported certificate was not replaced");
                continue;
            }
            loaded++;

            // The id is read back by its key, because an upsert that updated would not set
            // last_insert_rowid.
            var certificateId = ScalarLong("SELECT id FROM irp5_certificate WHERE tax_year = $y AND employee_id = $e",
                ("$y", taxYear), ("$e", employeeId))!.Value;
            // legacyEmployee is non-null here, since ResolveEmployeeKept returns null for a null
            // link.
            certificateByLegacy[legacyEmployee!.Value] = certificateId;
            // A re-import replaces the certificate's lines rather than duplicating them.
            Exec("DELETE FROM irp5_certificate_line WHERE certificate_id = $c", ("$c", certificateId));
        }

        _rowsRead[prefix + "tblInformation"] = read;
        _rowsLoaded[prefix + "tblInformation"] = loaded;

        // The four source-line tables load into one certificate-line table, told apart by section.
        foreach (var (legacyTable, section) in new[]
        {
            ("tblIncomeSources", "income"), ("tblGrossIncome", "gross"),
            ("tblDeductions", "deduction"), ("tblTax", "tax"),
        })
        {
            // Each line table is loaded with its section tag. A missing table records zero read
            // and loaded under its prefixed name.
            LoadWorkspaceLines(workspace, prefix, FindTable(legacyTable), legacyTable, section, certificateByLegacy);
        }

        // Allocated numbers and reason codes are keyed by year and employee rather than by
        // certificate, so they load even for employees whose header was final or skipped.
        LoadAllocatedNumbers(workspace, prefix, FindTable("tblAllocatedNumbers"), taxYear);
        LoadReasonCodes(workspace, prefix, FindTable("tblIT3AllocatedReasonCodes"), taxYear);

        _workspaceYears.Add(taxYear);
    }

    private void LoadWorkspaceLines(LegacyWorkspace workspace, string prefix, string? table, string wanted,
        string section, Dictionary<long, long> certificates)
    {
        if (table is null)
        {
            _rowsRead[prefix + wanted] = 0;
            _rowsLoaded[prefix + wanted] = 0;
            return;
        }

        long read = 0;
        long loaded = 0;
        foreach (var row in _reader.Rows(workspace.ExtractedPath, table))
        {
            read++;
            var legacyEmployee = Int(row, "LinkedEmployee");
            var context = $"{workspace.FileName}.{wanted}[LinkedEmployee={legacyEmployee?.ToString(CultureInfo.InvariantCulture) ?? "?"}]";
            // A line with no link, or whose employee has no loaded header in this workspace, does
            // not get a placeholder; it is reported and skipped.
            if (legacyEmployee is null || !certificates.TryGetValue(legacyEmployee.Value, out var certificateId))
            {
                // A line whose certificate header did not load has no certificate_id to attach to.
                _unmapped.Add($"{context}: no tblInformation row for this employee in the workspace; line not loaded");
                continue;
            }

            // The code must parse as an integer; otherwise the raw text is quoted in the report.
            var code = Int(row, "IRP5Code");
            if (code is null)
            {
                _unmapped.Add($"{context}: IRP5Code '{Get(row, "IRP5Code")}' is not a code; line not loaded");
                continue;
            }
            // Spaces are removed first, so a digit-grouped amount such as '12 345.67' reaches the
            // number reader as '12345.67'.
            var total = _values.Number(Get(row, "Total")?.Replace(" ", string.Empty, StringComparison.Ordinal), "Total", context);
            if (total is null)
            {
                _unmapped.Add($"{context}: Total '{Get(row, "Total")}' is not a number; line not loaded");
                continue;
            }

            // RFI is kept only on income lines and ClearanceNumber only on deduction lines; other
            // sections store NULL for both. Flag gives 1, 0, or NULL for RFI text it does not
            // recognise.
            loaded += Exec(
                "INSERT INTO irp5_certificate_line (certificate_id, section, irp5_code, description, rfi, clearance_number, total) VALUES ($c, $s, $code, $desc, $rfi, $clearance, $total)",
                ("$c", certificateId), ("$s", section), ("$code", code), ("$desc", Get(row, "Description")),
                ("$rfi", section == "income" ? Flag(Get(row, "RFI")) : null),
                ("$clearance", section == "deduction" ? Get(row, "ClearanceNumber") : null),
                ("$total", total));
        }
        _rowsRead[prefix + wanted] = read;
        _rowsLoaded[prefix + wanted] = loaded;
    }

    /// <summary>
    /// tblAllocatedNumbers: the certificate number allocated to each employee for the year. A number
    /// already held by another employee of the year is reported, not loaded.
    /// </summary>
    private void LoadAllocatedNumbers(LegacyWorkspace workspace, string prefix, string? table, int taxYear)
    {
        if (table is null)
        {
            _rowsRead[prefix + "tblAllocatedNumbers"] = 0;
            _rowsLoaded[prefix + "tblAllocatedNumbers"] = 0;
            return;
        }

        long read = 0;
        long loaded = 0;
        // The 1-based row position, used by SequenceOf as the fallback number for this table.
        long ordinal = 0;
        foreach (var row in _reader.Rows(workspace.ExtractedPath, table))
        {
            read++;
            ordinal++;
            var legacyEmployee = Int(row, "LinkedEmployee");
            var context = $"{workspace.FileName}.{"tblAllocatedNumbers"}[LinkedEmployee={legacyEmployee?.ToString(CultureInfo.InvariantCulture) ?? "?"}]";
            var employeeId = ResolveEmployeeKept(legacyEmployee, context);
            if (employeeId is null)
            {
                continue;
            }
            var irp5 = Get(row, "IRP5Number");
            try
            {
                // Upsert on (tax_year, employee_id). Another unique constraint can still fail,
                // such as a number already held within the year. SQLite reports that as extended
                // code 2067, SQLITE_CONSTRAINT_UNIQUE, which is caught and reported; other errors
                // propagate.
                loaded += Exec(
                    """
                    INSERT INTO irp5_allocated_number (tax_year, employee_id, certificate_number, legacy_number) VALUES ($y, $e, $num, $legacy)
                    ON CONFLICT (tax_year, employee_id) DO UPDATE SET certificate_number=excluded.certificate_number, legacy_number=excluded.legacy_number
                    """,
                    ("$y", taxYear), ("$e", employeeId), ("$num", SequenceOf(irp5, ordinal, context)),
                    ("$legacy", irp5));
            }
            catch (SqliteException ex) when (ex.SqliteExtendedErrorCode == 2067)
            {
                _unmapped.Add($"{context}: number '{irp5}' is already allocated to another employee of {taxYear.ToString(CultureInfo.InvariantCulture)}; row not loaded");
            }
        }
        _rowsRead[prefix + "tblAllocatedNumbers"] = read;
        _rowsLoaded[prefix + "tblAllocatedNumbers"] = loaded;
    }

    /// <summary>
    /// tblIT3AllocatedReasonCodes: the IT3(a) reason code per employee and year, stored as its own row.
    /// </summary>
    private void LoadReasonCodes(LegacyWorkspace workspace, string prefix, string? table, int taxYear)
    {
        if (table is null)
        {
            _rowsRead[prefix + "tblIT3AllocatedReasonCodes"] = 0;
            _rowsLoaded[prefix + "tblIT3AllocatedReasonCodes"] = 0;
            return;
        }

        long read = 0;
        long loaded = 0;
        foreach (var row in _reader.Rows(workspace.ExtractedPath, table))
        {
            read++;
            var legacyEmployee = Int(row, "LinkedEmployee");
            var context = $"{workspace.FileName}.{"tblIT3AllocatedReasonCodes"}[LinkedEmployee={legacyEmployee?.ToString(CultureInfo.InvariantCulture) ?? "?"}]";
            var employeeId = ResolveEmployeeKept(legacyEmployee, context);
            if (employeeId is null)
            {
                continue;
            }
            // A missing IT3ReasonCode is stored as an empty string, not NULL. A re-import replaces
            // the employee's code for the year.
            loaded += Exec(
                """
                INSERT INTO it3_reason_code (tax_year, employee_id, reason_code) VALUES ($y, $e, $code)
                ON CONFLICT (tax_year, employee_id) DO UPDATE SET reason_code=excluded.reason_code
                """,
                ("$y", taxYear), ("$e", employeeId), ("$code", Get(row, "IT3ReasonCode") ?? string.Empty));
        }
        _rowsRead[prefix + "tblIT3AllocatedReasonCodes"] = read;
        _rowsLoaded[prefix + "tblIT3AllocatedReasonCodes"] = loaded;
    }

    /// <summary>
    /// The numeric certificate_number: the 5-digit sequence at positions 25-29 of a full-length certificate
    /// number, else a short all-digit number as it stands, else the row ordinal with a warning.
    /// </summary>
    private long SequenceOf(string? number, long ordinal, string context)
    {
        // Three cases, tried in order. First, text of 30 characters or more whose 0-based
        // characters 25 to 29 are all digits: a 30-character number ending in '00042' gives 42.
        // Second, 1 to 18 all-digit characters give their value, so '1234' gives 1234. Anything
        // else, blank included, gives the row ordinal and a warning. NumberStyles.None rejects
        // signs, spaces and separators.
        var text = number?.Trim() ?? string.Empty;
        if (text.Length >= 30
            && long.TryParse(text.AsSpan(25, 5), NumberStyles.None, CultureInfo.InvariantCulture, out var fromEnd))
        {
            return fromEnd;
        }
        if (text.Length is > 0 and <= 18
            && long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var whole))
        {
            return whole;
        }
        _warnings.Add($"{context}: IRP5Number '{text}' carries no 5-digit sequence; certificate_number set to the row ordinal {ordinal.ToString(CultureInfo.InvariantCulture)}");
        return ordinal;
    }

    /// <summary>tblInformation's dates may be compact yyyyMMdd digits; anything else goes through the shared date reader.</summary>
    private string? WorkspaceDate(string? raw, string context)
    {
        // Blank gives null. Exactly eight ASCII digits that form a real date become ISO text, so
        // '20240229' gives '2024-02-29'. An impossible date such as '20240231', and every other
        // form, goes to OptionalDate.
        var text = raw?.Trim();
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }
        if (text.Length == 8 && text.All(char.IsAsciiDigit)
            && DateOnly.TryParseExact(text, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
        {
            return parsed.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        return OptionalDate(text, context);
    }

    /// <summary>Flag text as 1, 0 or null when it is neither.</summary>
    private static long? Flag(string? raw) => raw?.Trim().ToUpperInvariant() switch
    {
        "TRUE" or "YES" or "-1" or "1" or "T" or "Y" => 1,
        "NO" or "FALSE" or "0" or "F" or "N" => 0,
        _ => null,
    };

    /// <summary>
    /// Parses any invariant decimal, thousands separators included, and drops the fraction toward
    /// zero: '12.9' gives 12, '-3.9' gives -3 and '1,200' gives 1200. Blank or non-numeric text
    /// gives null.
    /// </summary>
    private static long? Whole(string? raw) => decimal.TryParse(raw?.Trim(), NumberStyles.Number,
        CultureInfo.InvariantCulture, out var value) ? (long)decimal.Truncate(value) : null;

    // ------------------------------------------------------------------ loans

    /// <summary>
    /// tblEmployeeLoans: loans and saving accounts on one table, followed by a balance refresh.
    /// </summary>
    private void LoadEmployeeLoans()
    {
        // ReadOptionalTableLoans records zero loaded when the table is absent, and the balance
        // refresh is then skipped as well.
        var rows = ReadOptionalTableLoans("Employee", "tblEmployeeLoans");
        if (rows is null)
        {
            return;
        }
        long loaded = 0;
        foreach (var row in rows)
        {
            var context = $"Employee.{"tblEmployeeLoans"}[ID={Int(row, "ID")?.ToString(CultureInfo.InvariantCulture) ?? "?"}]";
            var employeeId = ResolveEmployeeKept(Int(row, "LinkedEmployee"), context);
            if (employeeId is null)
            {
                continue;
            }
            // Upsert on legacy_id. Rows whose employee had to be created as a placeholder still
            // keep their loan.
            loaded += Exec(
                """
                INSERT OR IGNORE INTO employee_loan (
                    legacy_id, employee_id, loan_type, capital_amount, installment, period, interest,
                    start_date, end_date, note, is_saving, is_saving_withdrawal, credit_date)
                VALUES (
                    $lid, $emp, $type, $capital, $instalment, $period, $interest,
                    $start, $end, $note, $saving, $withdrawal, $credit)
                ON CONFLICT(legacy_id) DO UPDATE SET employee_id=excluded.employee_id, loan_type=excluded.loan_type, capital_amount=excluded.capital_amount, installment=excluded.installment, period=excluded.period, interest=excluded.interest, start_date=excluded.start_date, end_date=excluded.end_date, note=excluded.note, is_saving=excluded.is_saving, is_saving_withdrawal=excluded.is_saving_withdrawal, credit_date=excluded.credit_date
                """,
                ("$lid", Int(row, "ID")), ("$emp", employeeId), ("$type", Get(row, "LoanType")),
                ("$capital", Num(row, "CapitalAmount", context)), ("$instalment", Num(row, "Installment", context)),
                ("$period", Int(row, "Period")), ("$interest", Int(row, "Interest")),
                ("$start", OptionalDate(Get(row, "StartDate"), context)), ("$end", OptionalDate(Get(row, "EndDate"), context)),
                ("$note", Get(row, "Note")), ("$saving", Bool(row, "IsSaving") ? 1 : 0),
                ("$withdrawal", Bool(row, "IsSavingWithdrawal") ? 1 : 0), ("$credit", OptionalDate(Get(row, "CreditDate"), context)));
        }
        _rowsLoaded["tblEmployeeLoans"] = loaded;
        // Runs after the payroll lines are loaded, so balances reflect the imported deduction
        // history, and it restates every loan that has a legacy id. Example: capital 5000 with
        // deduction lines of 500 and 750 coded with the loan's legacy id gives 3750. No lines
        // gives 5000, and a NULL capital counts as 0.
        RefreshLoanBalances();
    }

    /// <summary>
    /// Balance of each imported loan: capital less the deduction lines of the same employee whose code
    /// equals the loan's legacy id.
    /// </summary>
    private void RefreshLoanBalances()
        => Exec(
            """
            UPDATE employee_loan
            SET balance = COALESCE(capital_amount, 0) - COALESCE((
                    SELECT SUM(l.total) FROM payroll_line l
                    WHERE l.kind = 'deduction' AND l.employee_id = employee_loan.employee_id AND l.code = employee_loan.legacy_id), 0)
            WHERE employee_loan.legacy_id IS NOT NULL;   -- a V9 loan the screens created has no legacy figure to restate
            """);

    /// <summary>
    /// Loan types are upserted on legacy_id like the other setup lists. IsSaving and
    /// IsSavingWithdrawal become 1/0 flags.
    /// </summary>
    private void LoadLoanTypes()
    {
        var rows = ReadOptionalTableLoans("System", "tblLoanTypes");
        if (rows is null)
        {
            return;
        }
        long loaded = 0;
        foreach (var row in rows)
        {
            loaded += Exec(
                """
                INSERT OR IGNORE INTO loan_type (legacy_id, description, note, is_saving, is_saving_withdrawal)
                VALUES ($lid, $desc, $note, $saving, $withdrawal)
                ON CONFLICT(legacy_id) DO UPDATE SET description=excluded.description, note=excluded.note, is_saving=excluded.is_saving, is_saving_withdrawal=excluded.is_saving_withdrawal
                """,
                ("$lid", Int(row, "ID")), ("$desc", Get(row, "Description")), ("$note", Get(row, "Note")),
                ("$saving", Bool(row, "IsSaving") ? 1 : 0), ("$withdrawal", Bool(row, "IsSavingWithdrawal") ? 1 : 0));
        }
        _rowsLoaded["tblLoanTypes"] = loaded;
    }

    private void LoadLoanDates()
    {
        // Loan dates are upserted on legacy_id. PayDate is optional here, so a row without a
        // readable date is still stored with a NULL date.
        var rows = ReadOptionalTableLoans("System", "tblLoanDates");
        if (rows is null)
        {
            return;
        }
        long loaded = 0;
        foreach (var row in rows)
        {
            var context = $"System.{"tblLoanDates"}[ID={Int(row, "ID")?.ToString(CultureInfo.InvariantCulture) ?? "?"}]";
            loaded += Exec(
                """
                INSERT OR IGNORE INTO loan_date (legacy_id, company, pay_period, pay_date)
                VALUES ($lid, $company, $period, $date)
                ON CONFLICT(legacy_id) DO UPDATE SET company=excluded.company, pay_period=excluded.pay_period, pay_date=excluded.pay_date
                """,
                ("$lid", Int(row, "ID")), ("$company", Get(row, "Company")), ("$period", Get(row, "PayPeriod")),
                ("$date", OptionalDate(Get(row, "PayDate"), context)));
        }
        _rowsLoaded["tblLoanDates"] = loaded;
    }
}
