/*
 * Builds the company store's SQLite schema as an ordered list of (version, SQL) steps. It also
 * generates the audit-trigger SQL that many steps append after their table DDL. Column lists kept
 * in static arrays become three AFTER INSERT/UPDATE/DELETE triggers per table, and each trigger
 * writes one audit row whose before and after images are json_object expressions over OLD and NEW.
 * The v10/v11 builder stamps a fixed actor, while the later builder reads the actor from the
 * single audit_context row. C# runs static initializers in textual order, so each array sits above
 * the members that read it and All comes last.
 */
namespace TeldeFen.Store;

/// <summary>The store's schema, as ordered migrations.</summary>
public static class Migrations
{
    /// <summary>The three DROP TRIGGER statements per table, one per audited action.</summary>
    private static string DropTriggers((string Name, string[] Columns)[] tables) =>
        string.Join(
            "\n",
            tables.SelectMany(t => new[] { "insert", "update", "delete" }
                .Select(a => $"DROP TRIGGER IF EXISTS audit_{t.Name}_{a};")));

    /// <summary>
    /// The v10/v11 audit triggers, three per table: a fixed 'trigger' actor and the listed
    /// columns (plus id) as the row JSON.
    /// </summary>
    private static string AuditTriggers(params (string Name, string Columns)[] tables) =>
        string.Join("\n", tables.SelectMany(t => new[]
        {
            Trigger(t, "insert"),
            Trigger(t, "update"),
            Trigger(t, "delete"),
        }));

    /// <summary>
    /// Emits one CREATE TRIGGER statement named audit_&lt;table&gt;_&lt;action&gt;. It fires after
    /// the upper-cased action and inserts one audit row with the literal actor 'trigger'. The table
    /// name is spliced in twice: once as a bare identifier and once inside quotes as the table_name
    /// value, so it must be a plain name with no quote characters. Because of IF NOT EXISTS, a
    /// trigger of the same name that already exists keeps its old body. That is why v11 drops the
    /// three company_medical_tax_credit triggers before renaming the table and creating triggers
    /// under the new name.
    /// </summary>
    private static string Trigger((string Name, string Columns) table, string action)
    {
        // An insert has no OLD row, so its before image is SQL NULL, while update and delete
        // serialise OLD. For example, action "update" with columns "employee_id, pay_date" gives
        // json_object('id', OLD.id, 'employee_id', OLD.employee_id, 'pay_date', OLD.pay_date).
        var before = action == "insert" ? "NULL" : JsonObject(table.Columns, "OLD");
        // This mirrors the before image: a delete has no NEW row, so its after image is NULL,
        // while insert and update serialise NEW. Taken together, the two choices make update the
        // one action that records both images.
        var after = action == "delete" ? "NULL" : JsonObject(table.Columns, "NEW");
        // audit.row_key is TEXT NOT NULL, so the integer id is cast to text. A delete takes the id
        // from OLD because NEW does not exist in a DELETE trigger. Insert and update take NEW.id,
        // so an update that changes id records the new value as the key.
        var key = action == "delete" ? "CAST(OLD.id AS TEXT)" : "CAST(NEW.id AS TEXT)";
        // The closing quotes of the raw string set how much indentation is stripped, so the
        // emitted SQL starts flush at CREATE TRIGGER. strftime with %f renders seconds with three
        // decimals, which makes at_utc an ISO-8601 UTC text stamp to the millisecond, taken when
        // the trigger fires. The action is written lower case into audit.action, whose CHECK
        // admits only 'insert', 'update' and 'delete'; AuditTriggers passes exactly those three
        // strings.
        return $"""
                CREATE TRIGGER IF NOT EXISTS audit_{table.Name}_{action} AFTER {action.ToUpperInvariant()} ON {table.Name}
                BEGIN
                    INSERT INTO audit (at_utc, actor, table_name, row_key, action, before_json, after_json)
                    VALUES (strftime('%Y-%m-%dT%H:%M:%fZ', 'now'), 'trigger', '{table.Name}', {key}, '{action}', {before}, {after});
                END;
                """;
    }

    /// <summary>One table's columns as a json_object expression over NEW or OLD.</summary>
    private static string JsonObject(string columns, string row) =>
        "json_object('id', " + row + ".id, " +
        string.Join(", ", columns.Split(',').Select(c => c.Trim()).Select(c => $"'{c}', {row}.{c}")) +
        ")";

    /// <summary>The CREATE TRIGGER batch for MoneyTables, behind AuditTriggerCreateSql.</summary>
    private static string BuildAuditTriggerCreate() => AuditTriggerCreateFor(MoneyTables);

    /// <summary>
    /// The creation batch for any table set: actor from audit_context, full NEW/OLD row JSON,
    /// three triggers per table.
    /// </summary>
    private static string AuditTriggerCreateFor(params (string Name, string[] Columns)[] tables)
    {
        // One StringBuilder collects each table's three triggers in the order the tables are
        // given. That order is also the order SQLite creates the triggers when the batch runs. An
        // empty table array gives an empty string.
        var create = new System.Text.StringBuilder();
        // Each tuple is used as given, so the column array must itself contain "id" for the id to
        // appear in the JSON. This differs from the v10/v11 JsonObject, which always prepends
        // 'id'.
        foreach (var (name, columns) in tables)
        {
            // The after image is built once per table and reused by both the insert and the update
            // trigger.
            var after = RowJson("NEW", columns);
            // The before image is built once and shared by the update and delete triggers. It
            // comes from the same column array as the after image, so both images have identical
            // keys.
            var before = RowJson("OLD", columns);
            // Each block opens with an empty line, which keeps consecutive tables, and any SQL the
            // caller concatenated in front, on separate lines. The actor is a scalar subquery on
            // audit_context row 1. If that row were absent, the subquery would yield NULL, the
            // insert would break audit.actor NOT NULL, and the statement that fired the trigger
            // would fail. IF NOT EXISTS leaves old triggers in place, so a migration that changes
            // a table's column list drops the three triggers first, as v17, v18, v32, v36 and v40
            // do.
            create.Append($"""

CREATE TRIGGER IF NOT EXISTS audit_{name}_insert AFTER INSERT ON {name} BEGIN
    INSERT INTO audit (at_utc, actor, table_name, row_key, action, before_json, after_json)
    VALUES (strftime('%Y-%m-%dT%H:%M:%fZ', 'now'),
            (SELECT actor FROM audit_context WHERE id = 1),
            '{name}', CAST(NEW.id AS TEXT), 'insert', NULL, {after});
END;
CREATE TRIGGER IF NOT EXISTS audit_{name}_update AFTER UPDATE ON {name} BEGIN
    INSERT INTO audit (at_utc, actor, table_name, row_key, action, before_json, after_json)
    VALUES (strftime('%Y-%m-%dT%H:%M:%fZ', 'now'),
            (SELECT actor FROM audit_context WHERE id = 1),
            '{name}', CAST(NEW.id AS TEXT), 'update', {before}, {after});
END;
CREATE TRIGGER IF NOT EXISTS audit_{name}_delete AFTER DELETE ON {name} BEGIN
    INSERT INTO audit (at_utc, actor, table_name, row_key, action, before_json, after_json)
    VALUES (strftime('%Y-%m-%dT%H:%M:%fZ', 'now'),
            (SELECT actor FROM audit_context WHERE id = 1),
            '{name}', CAST(OLD.id AS TEXT), 'delete', {before}, NULL);
END;
""");
        }

        // Callers append this text after the CREATE TABLE or ALTER TABLE statements of the same
        // migration, because SQLite rejects CREATE TRIGGER on a table that does not yet exist. One
        // table gives three statements; the eight MasterSetupTables in v24 give twenty-four.
        return create.ToString();
    }

    /// <summary>One row's columns as json_object terms, the ones past the first 60 added by json_insert.</summary>
    private static string RowJson(string row, string[] columns)
    {
        // This is the size of the single json_object call. The first 60 columns become 60
        // name/value pairs, which is 120 arguments, and any later column is added one at a time by
        // the loop below.
        const int max = 60;
        // Builds json_object('c1', NEW.c1, 'c2', NEW.c2, ...) over at most 60 columns, with each
        // name quoted as a key and read from the row alias. An empty column array gives
        // json_object(), an empty JSON object.
        var head = "json_object(" +
            string.Join(", ", columns.Take(max).Select(c => $"'{c}', {row}.{c}")) + ")";
        // Skip(60) is empty for 60 columns or fewer, so most tables return the plain json_object
        // unchanged. The employee list in MasterSetupTables has 68 columns, and its first 60 end
        // at job_title. The remaining eight (race, sex, days_per_week, country_code,
        // employee_leave_setup, employee_leave_start, emp_mail_password and notes) each add one
        // wrap.
        foreach (var c in columns.Skip(max))
        {
            // Each pass wraps everything built so far, so the last column ends up outermost. For
            // employee the result reads json_insert(...json_insert(json_object(...), '$.race',
            // NEW.race)..., '$.notes', NEW.notes). json_insert adds a key only where the object
            // lacks it, and these names are not among the first 60, so each one adds its own key.
            // The path is '$.' followed by the bare column name.
            head = $"json_insert({head}, '$.{c}', {row}.{c})";
        }

        // The caller runs this builder twice per table, once with "NEW" and once with "OLD". As a
        // result the before and after images of an update list the same keys in the same order,
        // however many json_insert wraps they carry.
        return head;
    }

    /// <summary>The full v12 audit-trigger batch, built once (avoids an initializer-order pitfall).</summary>
    private static string BuildAuditTriggers() => """
        -- The actor the audit triggers stamp on every row: one row, id = 1, set by CompanyStore.Open / .Actor.
        CREATE TABLE IF NOT EXISTS audit_context (
            id    INTEGER PRIMARY KEY CHECK (id = 1),
            actor TEXT    NOT NULL
        );
        INSERT OR IGNORE INTO audit_context (id, actor) VALUES (1, 'pa-loop');

        -- audit is append-only. Named guard_audit_*, not audit_*: the #77 tripwire test treats every audit_*
        -- trigger as row-serialising and checks its JSON keys; these two write no JSON, they only abort.
        CREATE TRIGGER IF NOT EXISTS guard_audit_no_update BEFORE UPDATE ON audit BEGIN
            SELECT RAISE(ABORT, 'audit is append-only: UPDATE is forbidden');
        END;
        CREATE TRIGGER IF NOT EXISTS guard_audit_no_delete BEFORE DELETE ON audit BEGIN
            SELECT RAISE(ABORT, 'audit is append-only: DELETE is forbidden');
        END;

        """ + AuditTriggerDropSql + "\n" + AuditTriggerCreateSql;

    /// <summary>
    /// AuditTriggeredTables, AuditTriggerDropSql and AuditTriggerCreateSql read this array, and
    /// AuditTriggersSql reads it through those two properties. Static initializers run top to
    /// bottom, so if this array were moved below them it would still be null when they ran, and the
    /// type initializer would throw. The v12 batch and the v17 and v18 migrations all emit triggers
    /// from this list. Editing it therefore changes the SQL those versions run on any database that
    /// has not yet reached them.
    /// </summary>
    private static readonly (string Name, string[] Columns)[] MoneyTables =
    {
        ("payroll_line", new[] { "id", "legacy_id", "employee_id", "pay_date", "kind", "code", "description", "unit", "times", "total", "show_on_payslip", "salary_advice_number" }),
        ("payroll_detail_earning", new[] { "id", "legacy_id", "employee_id", "pay_date", "description", "rate", "quantity", "total", "taxable", "pnt_taxable", "irp5_code", "earning_id", "status" }),
        ("payroll_detail_deduction", new[] { "id", "legacy_id", "employee_id", "pay_date", "description", "rate", "quantity", "total", "before_tax", "irp5_code", "deduction_id", "fringe_benefit", "status" }),
        ("payroll_detail_tax", new[] { "id", "legacy_id", "employee_id", "pay_date", "description", "amount", "pnt_taxable", "total", "irp5_code", "status" }),
        ("tax_run", new[] { "id", "legacy_id", "employee_id", "pay_date", "taxable_income", "actual_ytd", "annual_equivalent", "ytd_tax_liability", "tax_paid", "tax_liability", "lump_sum_amount", "lump_sum_actual_ytd", "lump_sum_annual_equivalent", "lump_sum_ytd_liability", "lump_sum_tax_paid", "lump_sum_liability", "period_portion", "employee_age", "liability_before_tax_credit", "input_date_of_birth", "input_date_joined", "input_date_terminated", "input_pay_cycle", "run_ordinal" }),
        ("ttls", new[] { "id", "legacy_id", "pay_date", "employee_id", "taxable_earnings", "tax_paid", "pension", "medical_aid", "salary_advice_number", "uif", "from_date", "to_date", "periods", "is_import", "taxable_perks", "company_contributions", "bonus", "bonus_tax_paid" }),
        ("payroll_medical_tax_credit", new[] { "id", "employee_id", "pay_date", "tax_year", "beneficiaries", "total_medical", "company_contribution", "fringe_benefit", "tax_credit", "tax_credit_used", "tax_credit_available" }),
        ("payroll_medical_total", new[] { "id", "employee_id", "pay_date", "beneficiaries", "total_medical", "company_contribution", "cap_amount", "fringe_benefit", "pre_tax_deduction", "employee_med_costs", "employer_med_costs", "non_taxable_ben" }),
        ("coc_non_tax", new[] { "id", "legacy_id", "employee_id", "pay_date", "coc_description", "coc_code", "coc_unit", "coc_times", "coc_total", "salary_advice_number", "from_date", "to_date", "periods", "is_import", "show_on_payslip", "status" }),
    };

    /// <summary>The master/setup tables the v24 audit triggers cover, with their column lists.</summary>
    private static readonly (string Name, string[] Columns)[] MasterSetupTables =
    {
        ("employee", new[] { "id", "legacy_id", "employee_number", "first_name", "last_name", "date_of_birth", "date_joined", "date_terminated", "pay_cycle_id", "tax_directive_pct", "status", "identity_number", "passport_number", "income_tax_number", "nature_of_person", "initials", "nickname", "marital_status", "number_of_children", "dependants", "physical_address", "physical_address_code", "postal_address", "postal_address_code", "home_telephone", "cellular_number", "email_company", "email_personal", "occupation", "revenue_office", "payment_method", "employee_level", "bank_name", "bank_account_number", "bank_branch_code", "bank_account_holder_name", "bank_contact_name", "bank_contact_telephone", "bank_contact_fax", "branch_name", "account_holder_relationship", "company", "company_number", "image_path", "tax_directive", "tax_directive_number", "voluntary_tax_over_deduction", "bargaining_fee", "employment_tax_incentive", "employment_rate_taxation_indicator", "reason_for_non_contribution", "department", "sub_department", "pay_point", "area", "cost_centre", "category", "grade", "job_grade", "job_title", "race", "sex", "days_per_week", "country_code", "employee_leave_setup", "employee_leave_start", "emp_mail_password", "notes" }),
        ("employee_earning", new[] { "id", "legacy_id", "employee_id", "earnings_type", "e_unit", "e_times", "e_note", "e_taxable", "e_pnt_taxable", "show_on_paysheet", "irp5_code", "rf_indicator", "frequency", "active_date", "company_contribution", "normal_hours", "normal_rate", "overtime_hours", "overtime_rate", "overtime", "sunday_hours", "sunday_rate", "sunday", "pph_hours", "pph_rate", "pph", "leave", "bonus", "normal_daily_hours", "start_date", "end_date", "capital_amount" }),
        ("employee_deduction", new[] { "id", "legacy_id", "employee_id", "deduction_type", "d_unit", "d_times", "d_note", "before_tax", "show_on_paysheet", "irp5_code", "frequency", "active_date", "fringe_benefit", "start_date", "end_date", "capital_amount" }),
        ("earning_type", new[] { "id", "legacy_id", "description", "code", "type", "pnt_taxable", "formula", "is_formula", "is_leave", "classification", "default_earning", "display_priority", "is_uif", "is_sdl", "fixed_earning" }),
        ("deduction_type", new[] { "id", "legacy_id", "description", "code", "type", "pre_tax", "formula", "is_formula", "clearance_no", "default_deduction", "display_priority", "classification", "is_uif", "is_sdl" }),
        ("company_contribution_type", new[] { "id", "legacy_id", "description", "code", "type", "pnt_taxable", "formula", "is_formula", "default_cc", "display_priority", "is_uif", "is_sdl" }),
        ("pay_cycle", new[] { "id", "legacy_id", "type", "description", "cycle_days", "periods_per_annum", "week_start" }),
        ("pay_date", new[] { "id", "legacy_id", "pay_cycle_id", "pay_period", "pay_date", "period_closed", "company", "reopen_backup", "rounding_mode" }),
    };

    /// <summary>The loan setup table the pay run moves balances on. Audited: a balance move is money.</summary>
    private static readonly (string Name, string[] Columns)[] LoanMoneyTables =
    {
        ("employee_loan", new[] { "id", "legacy_id", "employee_id", "loan_type", "capital_amount", "installment", "period", "interest", "balance", "start_date", "end_date", "note", "is_saving", "is_saving_withdrawal", "credit_date" }),
    };

    /// <summary>The rule_switch table (v27), audited per ADR-0004: a switch is accountant-relevant rule state.</summary>
    private static readonly (string Name, string[] Columns)[] RuleSwitchTables =
    {
        // The sign-off columns are audited: they are accountant-relevant rule state,
        // the same audit bar as the switch row.
        ("rule_switch", new[] { "id", "defect_id", "effective_tax_year", "signed_off_by", "signed_off_note", "signed_off_utc" }),
    };

    /// <summary>The v32 rule_switch column list: appending signoff_id rebuilds the audit-trigger set.</summary>
    private static readonly (string Name, string[] Columns)[] RuleSwitchTablesV32 =
    {
        ("rule_switch", new[] { "id", "defect_id", "effective_tax_year", "signed_off_by", "signed_off_note", "signed_off_utc", "signoff_id" }),
    };

    /// <summary>The statutory_run table (v29): a generated file is company money (C-05), audited per ADR-0004.</summary>
    private static readonly (string Name, string[] Columns)[] StatutoryRunTables =
    {
        ("statutory_run", new[] { "id", "kind", "tax_year", "period", "live", "file_name", "sha256", "record_count", "total_amount", "actor", "at_utc" }),
    };

    /// <summary>The v33 correction_signoff columns: a human signature, audited per ADR-0004.</summary>
    private static readonly (string Name, string[] Columns)[] CorrectionSignOffTables =
    {
        ("correction_signoff", new[] { "id", "level", "tax_year", "defect_ids", "report_sha256", "report_file_name", "signer_name", "signer_role", "note", "signed_utc", "recorded_by" }),
    };

    /// <summary>The v36 widened payroll_detail_earning column list: + the employer CoC link (v36).</summary>
    private static readonly (string Name, string[] Columns)[] DetailEarningCocTables =
    {
        ("payroll_detail_earning", new[] { "id", "legacy_id", "employee_id", "pay_date", "description", "rate", "quantity", "total", "taxable", "pnt_taxable", "irp5_code", "earning_id", "status", "coc" }),
    };

    /// <summary>The irp5_certificate tables (v28, widened in v30): a generated certificate is tax output, audited per ADR-0004.</summary>
    private static readonly (string Name, string[] Columns)[] CertificateTables =
    {
        ("irp5_certificate", new[] { "id", "tax_year", "employee_id", "certificate_number", "kind", "it3_reason_code", "source", "is_final", "nature_of_person", "first_name", "last_name", "initials", "id_number", "passport_number", "date_of_birth", "date_joined", "date_terminated", "income_tax_number", "employee_number", "company_number", "tax_reference_number", "directive", "directive_number", "fixed_rate_income", "voluntary_over_deduction", "country_code", "periods_in_tax_year", "periods_worked", "signed_off_by", "signed_off_utc", "legacy_number", "legacy_id", "diplomatic_indemnity", "employer_postal_address", "employer_postal_code", "age", "employee_address", "employee_postal_code", "bank_account_type", "bank_account_number", "bank_branch_number", "bank_account_holder_name", "bank_account_holder_relationship", "employment_tax_incentive", "bank_name" }),
        ("irp5_certificate_line", new[] { "id", "certificate_id", "section", "irp5_code", "description", "rfi", "clearance_number", "total" }),
    };

    /// <summary>The council-setup table (v34): the legacy SYS_tblFBCSetup screen state round-trips audited, ADR-0004.</summary>
    private static readonly (string Name, string[] Columns)[] BargainingCouncilSetupTables =
    {
        ("bargaining_council_setup", new[] { "id", "name", "code", "type", "legacy_order" }),
    };

    /// <summary>The bargaining fee band table (v35).</summary>
    private static readonly (string Name, string[] Columns)[] BargainingFeeBandTables =
    {
        ("bargaining_fee_band", new[] { "id", "membership_fee", "effective_date", "number_of_employees", "legacy_order" }),
    };

    /// <summary>The statutory-extras table (v37): the MIBC screen's last-used inputs round-trip audited, ADR-0004.</summary>
    private static readonly (string Name, string[] Columns)[] StatutoryExtrasTables =
    {
        ("statutory_extras", new[] { "id", "kind", "key", "value" }),
    };

    /// <summary>The tax_directive table (v39): a directive is money-shaping tax input, audited per ADR-0004/0005.</summary>
    private static readonly (string Name, string[] Columns)[] TaxDirectiveTables =
    {
        ("tax_directive", new[] { "id", "employee_id", "tax_year", "directive_number", "form", "kind", "value", "irp5_code", "issued_on", "note" }),
    };

    /// <summary>The v40 widened tax_directive column list: + the retirement date (v40).</summary>
    private static readonly (string Name, string[] Columns)[] TaxDirectiveEndedTables =
    {
        ("tax_directive", new[] { "id", "employee_id", "tax_year", "directive_number", "form", "kind", "value", "irp5_code", "issued_on", "note", "ended_on" }),
    };

    /// <summary>The eti_payroll table (v41, the Employment Tax Incentive), audited per ADR-0004.</summary>
    private static readonly (string Name, string[] Columns)[] EtiPayrollTables =
    {
        ("eti_payroll", new[] { "id", "legacy_id", "employee_id", "pay_date", "total_earnings", "tax_incentive" }),
    };

    /// <summary>Every table the generated audit triggers cover, by name (case-insensitive).</summary>
    public static IReadOnlySet<string> AuditTriggeredTables { get; } = MoneyTables
        .Concat(MasterSetupTables)
        .Concat(LoanMoneyTables)
        .Concat(RuleSwitchTables)
        .Concat(StatutoryRunTables)
        .Concat(CertificateTables)
        .Concat(CorrectionSignOffTables)
        .Concat(BargainingCouncilSetupTables)
        .Concat(BargainingFeeBandTables)
        .Concat(StatutoryExtrasTables)
        .Concat(TaxDirectiveTables)
        .Concat(EtiPayrollTables)
        .Select(t => t.Name)
        .Concat(new[] { "tax_rules", "recomputed_tax_run", "app_user" })
        .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>The v12 audit-trigger DROP batch, built once from MoneyTables.</summary>
    internal static string AuditTriggerDropSql { get; } = string.Join(
        "\n",
        MoneyTables.SelectMany(t => new[] { "insert", "update", "delete" }.Select(a => $"DROP TRIGGER IF EXISTS audit_{t.Name}_{a};")));

    /// <summary>The v12 audit-trigger CREATE batch, built once and re-emitted by v17 and v18.</summary>
    internal static string AuditTriggerCreateSql { get; } = BuildAuditTriggerCreate();

    /// <summary>
    /// Holds twenty-four DROP TRIGGER IF EXISTS statements, three per table in MasterSetupTables.
    /// Trigger names depend only on the table name and the action, so these match the triggers v24
    /// creates whatever the column lists hold. IF EXISTS lets the batch run on a database where
    /// those triggers were never created.
    /// </summary>
    internal static string MasterAuditTriggerDropSql { get; } = DropTriggers(MasterSetupTables);

    /// <summary>
    /// This is the same text v24 builds by calling AuditTriggerCreateFor on MasterSetupTables
    /// directly, since both come from one array. The employee table's 68 columns take the
    /// json_insert path in RowJson. The other seven master tables each fit in a single json_object.
    /// </summary>
    internal static string MasterAuditTriggerCreateSql { get; } = AuditTriggerCreateFor(MasterSetupTables);

    /// <summary>The loan table's audit-trigger batches.</summary>
    internal static string LoanAuditTriggerDropSql { get; } = DropTriggers(LoanMoneyTables);

    /// <summary>
    /// Built from LoanMoneyTables, whose fifteen columns match the literal list v26 passes to
    /// AuditTriggerCreateFor, so the two texts agree. A change to one of those lists does not carry
    /// over to the other.
    /// </summary>
    internal static string LoanAuditTriggerCreateSql { get; } = AuditTriggerCreateFor(LoanMoneyTables);

    /// <summary>
    /// Holds six drop statements: three for irp5_certificate, then three for irp5_certificate_line,
    /// in the order CertificateTables lists them.
    /// </summary>
    internal static string CertificateAuditTriggerDropSql { get; } = DropTriggers(CertificateTables);

    /// <summary>
    /// Gives the same text v30 appends after widening irp5_certificate and rebuilding
    /// irp5_certificate_line. The images therefore carry v30 columns such as legacy_number, rfi and
    /// clearance_number. The 45 certificate columns stay under RowJson's 60-column threshold, so
    /// each image is one json_object.
    /// </summary>
    internal static string CertificateAuditTriggerCreateSql { get; } = AuditTriggerCreateFor(CertificateTables);

    /// <summary>
    /// Holds three drop statements for bargaining_council_setup, named
    /// audit_bargaining_council_setup_insert, _update and _delete.
    /// </summary>
    internal static string BargainingCouncilAuditTriggerDropSql { get; } = DropTriggers(BargainingCouncilSetupTables);

    /// <summary>
    /// Gives the same text v34 appends after creating bargaining_council_setup, with images of its
    /// five columns from id to legacy_order.
    /// </summary>
    internal static string BargainingCouncilAuditTriggerCreateSql { get; } = AuditTriggerCreateFor(BargainingCouncilSetupTables);

    /// <summary>
    /// Holds three drop statements for bargaining_fee_band, named from the table and the action
    /// only.
    /// </summary>
    internal static string BargainingFeeBandAuditTriggerDropSql { get; } = DropTriggers(BargainingFeeBandTables);

    /// <summary>
    /// Gives the same text v35 appends after creating bargaining_fee_band, with images of the five
    /// columns from id to legacy_order.
    /// </summary>
    internal static string BargainingFeeBandAuditTriggerCreateSql { get; } = AuditTriggerCreateFor(BargainingFeeBandTables);

    /// <summary>
    /// Built from TaxDirectiveEndedTables rather than TaxDirectiveTables. Trigger names do not
    /// depend on columns, so these statements drop the v39 triggers just as well as the v40 ones.
    /// </summary>
    internal static string TaxDirectiveAuditTriggerDropSql { get; } = DropTriggers(TaxDirectiveEndedTables);

    /// <summary>
    /// Gives the same text v40 appends: eleven columns including ended_on, so the images cover the
    /// column that v39's ten-column triggers left out.
    /// </summary>
    internal static string TaxDirectiveAuditTriggerCreateSql { get; } = AuditTriggerCreateFor(TaxDirectiveEndedTables);

    /// <summary>
    /// Gives the same text v36 appends after adding payroll_detail_earning.coc. It uses fourteen
    /// columns: the MoneyTables list for that table plus coc. Because this create uses IF NOT
    /// EXISTS, v36 first drops the three older triggers by name so that these take their place.
    /// </summary>
    internal static string DetailEarningCocAuditTriggerCreateSql { get; } = AuditTriggerCreateFor(DetailEarningCocTables);

    /// <summary>
    /// The v12 batch: the audit context row, the append-only guards on audit and the
    /// MoneyTables audit triggers.
    /// </summary>
    private static readonly string AuditTriggersSql = BuildAuditTriggers();

    /// <summary>
    /// Every migration, in order. The <see cref="CompanyStore"/> constructor
    /// applies each one whose version exceeds the database's PRAGMA user_version (SQLite's
    /// free per-database integer scratch cell, 0 on a brand-new file).
    /// </summary>
    public static readonly IReadOnlyList<(int Version, string Sql)> All = new (int Version, string Sql)[]
    {
        (1, """
            CREATE TABLE IF NOT EXISTS audit (
                id          INTEGER PRIMARY KEY,
                at_utc      TEXT    NOT NULL,
                actor       TEXT    NOT NULL,
                table_name  TEXT    NOT NULL,
                row_key     TEXT    NOT NULL,
                action      TEXT    NOT NULL CHECK (action IN ('insert','update','delete')),
                before_json TEXT,
                after_json  TEXT
            );
            """),
        (2, """
            -- Issue #19: master tables the pay run reads. Cleaned from the legacy Access schema
            -- (tblcompanies, tblPayCycles, tblPayDates, tblEmployee) with proper keys.
            -- legacy_id keeps the original Access id so the importer is idempotent and traceable.
            -- Dates are ISO-8601 'yyyy-MM-dd' TEXT; money/percentages are TEXT so decimal is exact.

            CREATE TABLE IF NOT EXISTS company (
                id                   INTEGER PRIMARY KEY CHECK (id = 1),  -- one row per company file
                legacy_id            INTEGER UNIQUE,
                name                 TEXT    NOT NULL,
                tax_reference_number TEXT,
                registration_number  TEXT,
                company_number       INTEGER
            );

            CREATE TABLE IF NOT EXISTS pay_cycle (
                id                INTEGER PRIMARY KEY,
                legacy_id         INTEGER UNIQUE,
                type              TEXT    NOT NULL,   -- 'Monthly' | 'Weekly' | 'Bi-Weekly' | 'Daily'
                description       TEXT,
                cycle_days        INTEGER,
                periods_per_annum INTEGER NOT NULL,
                week_start        INTEGER
            );

            CREATE TABLE IF NOT EXISTS pay_date (
                id            INTEGER PRIMARY KEY,
                legacy_id     INTEGER UNIQUE,
                pay_cycle_id  INTEGER   NOT NULL REFERENCES pay_cycle (id),
                pay_period    TEXT      NOT NULL,     -- legacy PayPeriod label, e.g. '2005-07'
                pay_date      TEXT      NOT NULL,     -- 'yyyy-MM-dd'
                period_closed INTEGER   NOT NULL DEFAULT 0 CHECK (period_closed IN (0, 1))
            );
            CREATE INDEX IF NOT EXISTS pay_date_by_date ON pay_date (pay_date);

            CREATE TABLE IF NOT EXISTS employee (
                id               INTEGER PRIMARY KEY,
                legacy_id        INTEGER UNIQUE,
                employee_number  TEXT,
                first_name       TEXT,
                last_name        TEXT,
                date_of_birth    TEXT,                -- 'yyyy-MM-dd'
                date_joined      TEXT,                -- 'yyyy-MM-dd'
                date_terminated  TEXT,                -- 'yyyy-MM-dd', NULL when still employed
                pay_cycle_id     INTEGER   NOT NULL REFERENCES pay_cycle (id),
                tax_directive_pct TEXT   NOT NULL DEFAULT '0.00',
                status           TEXT
            );
            CREATE INDEX IF NOT EXISTS employee_by_number ON employee (employee_number);
            """),
        (3, """
            -- Issue #20: payroll detail, stored pay runs and the tax run trace.
            -- Mirrors legacy tblPayRoll, tblPayRollDetailEarnings/DetailDeductions/DetailTax,
            -- tblPayrollTaxRun and tblTTLS (legacy-vb6/schema/company-Payroll.sql).
            -- Money columns are NUMERIC and read back as decimal; dates are ISO-8601 'yyyy-MM-dd' TEXT.
            -- The legacy tblPayRoll row carried an earning AND a deduction on one row; we split it into
            -- one payroll_line per component (kind = 'earning' | 'deduction') so codes are first class.

            CREATE TABLE IF NOT EXISTS payroll_line (
                id                    INTEGER PRIMARY KEY,
                legacy_id             INTEGER,
                employee_id           INTEGER   NOT NULL REFERENCES employee (id),
                pay_date              TEXT      NOT NULL,               -- 'yyyy-MM-dd'
                kind                  TEXT      NOT NULL CHECK (kind IN ('earning', 'deduction')),
                code                  INTEGER,
                description           TEXT,
                unit                  NUMERIC,
                times                 NUMERIC,
                total                 NUMERIC   NOT NULL,
                show_on_payslip       INTEGER   NOT NULL DEFAULT 1 CHECK (show_on_payslip IN (0, 1)),
                salary_advice_number  INTEGER
            );
            CREATE INDEX IF NOT EXISTS payroll_line_by_employee_date ON payroll_line (employee_id, pay_date);

            CREATE TABLE IF NOT EXISTS payroll_detail_earning (
                id            INTEGER PRIMARY KEY,
                legacy_id     INTEGER,
                employee_id   INTEGER   NOT NULL REFERENCES employee (id),
                pay_date      TEXT      NOT NULL,                       -- 'yyyy-MM-dd'
                description   TEXT,                                     -- legacy earningtype
                rate          NUMERIC,
                quantity      NUMERIC,
                total         NUMERIC   NOT NULL,
                taxable       INTEGER   NOT NULL DEFAULT 1 CHECK (taxable IN (0, 1)),
                pnt_taxable   NUMERIC,
                irp5_code     INTEGER,
                earning_id    INTEGER,                                  -- legacy earningid (master code)
                status        INTEGER
            );
            CREATE INDEX IF NOT EXISTS payroll_detail_earning_by_employee_date ON payroll_detail_earning (employee_id, pay_date);

            CREATE TABLE IF NOT EXISTS payroll_detail_deduction (
                id              INTEGER PRIMARY KEY,
                legacy_id       INTEGER,
                employee_id     INTEGER   NOT NULL REFERENCES employee (id),
                pay_date        TEXT      NOT NULL,                     -- 'yyyy-MM-dd'
                description     TEXT,                                   -- legacy deductiontype
                rate            NUMERIC,
                quantity        NUMERIC,
                total           NUMERIC   NOT NULL,
                before_tax      INTEGER   NOT NULL DEFAULT 0 CHECK (before_tax IN (0, 1)),
                irp5_code       INTEGER,
                deduction_id    INTEGER,                                -- legacy deductionid (master code)
                fringe_benefit  INTEGER   NOT NULL DEFAULT 0 CHECK (fringe_benefit IN (0, 1)),
                status          INTEGER
            );
            CREATE INDEX IF NOT EXISTS payroll_detail_deduction_by_employee_date ON payroll_detail_deduction (employee_id, pay_date);

            CREATE TABLE IF NOT EXISTS payroll_detail_tax (
                id          INTEGER PRIMARY KEY,
                legacy_id   INTEGER,
                employee_id INTEGER   NOT NULL REFERENCES employee (id),
                pay_date    TEXT      NOT NULL,                         -- 'yyyy-MM-dd'
                description TEXT,                                       -- legacy earningtype
                amount      NUMERIC,
                pnt_taxable NUMERIC,
                total       NUMERIC   NOT NULL,
                irp5_code   INTEGER,
                status      INTEGER
            );
            CREATE INDEX IF NOT EXISTS payroll_detail_tax_by_employee_date ON payroll_detail_tax (employee_id, pay_date);

            -- The tax run trace: every input and intermediate the legacy engine stored per employee
            -- per pay date, so a parity miss can be explained line by line (all tblPayrollTaxRun columns).
            CREATE TABLE IF NOT EXISTS tax_run (
                id                           INTEGER PRIMARY KEY,
                legacy_id                    INTEGER,
                employee_id                  INTEGER   NOT NULL REFERENCES employee (id),
                pay_date                     TEXT      NOT NULL,        -- 'yyyy-MM-dd'
                taxable_income               NUMERIC,
                actual_ytd                   NUMERIC,
                annual_equivalent            NUMERIC,
                ytd_tax_liability            NUMERIC,
                tax_paid                     NUMERIC,
                tax_liability                NUMERIC,
                lump_sum_amount              NUMERIC,
                lump_sum_actual_ytd          NUMERIC,
                lump_sum_annual_equivalent   NUMERIC,
                lump_sum_ytd_liability       NUMERIC,
                lump_sum_tax_paid            NUMERIC,
                lump_sum_liability           NUMERIC,
                period_portion               NUMERIC,
                employee_age                 TEXT,                      -- legacy VARCHAR (255)
                liability_before_tax_credit  NUMERIC
            );
            CREATE INDEX IF NOT EXISTS tax_run_by_employee_date ON tax_run (employee_id, pay_date);

            -- tblTTLS: the per-employee taxable-earnings running total the legacy program kept.
            CREATE TABLE IF NOT EXISTS ttls (
                id                    INTEGER PRIMARY KEY,
                legacy_id             INTEGER,
                pay_date              TEXT      NOT NULL,               -- 'yyyy-MM-dd'
                employee_id           INTEGER   NOT NULL REFERENCES employee (id),
                taxable_earnings      NUMERIC,
                tax_paid              NUMERIC,
                pension               NUMERIC,
                medical_aid           NUMERIC,
                salary_advice_number  INTEGER,
                uif                   NUMERIC,
                from_date             TEXT,                             -- 'yyyy-MM-dd'
                to_date               TEXT,                             -- 'yyyy-MM-dd'
                periods               NUMERIC,
                is_import             INTEGER   NOT NULL DEFAULT 0 CHECK (is_import IN (0, 1)),
                taxable_perks         NUMERIC,
                company_contributions NUMERIC,
                bonus                 NUMERIC,
                bonus_tax_paid        NUMERIC
            );
            CREATE INDEX IF NOT EXISTS ttls_by_employee_date ON ttls (employee_id, pay_date);
            """),
        (4, """
            -- Issue #61 (child 1/4 of #59): the medical tax credit rows the legacy program wrote per
            -- employee per pay date into PAY_tblPayRollMedicalTaxCredit (columns LinkedEmployee,
            -- PayDate, Beneficiaries, TotalMedical, CompanyContribution, FringeBenefit, TaxCredit,
            -- TaxCreditUsed, TaxCreditAvailable - legacy-vb6/schema/company-Payroll.sql:161-171,
            -- written by frmMedicalTaxCreditCalculation.frm:133-156, carried forward by
            -- frmTaxRun.frm:1102-1129 / frmMain.frm:3592-3632).
            -- Money columns are NUMERIC and read back as decimal (same convention as migration v3);
            -- dates are ISO-8601 'yyyy-MM-dd' TEXT. tax_year is the tax year the pay date falls in
            -- (1 March to end of February, named by the year it ends) so the engine can fetch a
            -- year's credits without scanning pay dates.

            CREATE TABLE IF NOT EXISTS company_medical_tax_credit (
                id                    INTEGER PRIMARY KEY,
                employee_id           INTEGER   NOT NULL REFERENCES employee (id),
                pay_date              TEXT      NOT NULL,               -- 'yyyy-MM-dd'
                tax_year              INTEGER   NOT NULL CHECK (tax_year > 1900),
                beneficiaries         INTEGER   NOT NULL DEFAULT 0,     -- legacy Beneficiaries (CInt of a grid cell)
                total_medical         NUMERIC,                          -- legacy TotalMedical
                company_contribution  NUMERIC,                          -- legacy CompanyContribution
                fringe_benefit        NUMERIC,                          -- legacy FringeBenefit (becomes code 3810)
                tax_credit            NUMERIC,                          -- legacy TaxCredit (credit for the period)
                tax_credit_used       NUMERIC,                          -- legacy TaxCreditUsed (carry-forward)
                tax_credit_available  NUMERIC                           -- legacy TaxCreditAvailable (carry-forward)
            );
            CREATE INDEX IF NOT EXISTS medical_tax_credit_by_employee_date ON company_medical_tax_credit (employee_id, pay_date);
            CREATE INDEX IF NOT EXISTS medical_tax_credit_by_employee_year ON company_medical_tax_credit (employee_id, tax_year);
            """),
        (5, """
            -- Issue #72: the full employee master. Every remaining tblEmployee column from
            -- legacy-vb6/schema/company-Employee.sql, snake_cased, so the importer can map the master the
            -- accountant reads (02-functional-inventory.md section 1, frmEmployee1 "Employee Data"): IRP5
            -- identity/passport/tax numbers, addresses and codes, bank details for the bank file exports
            -- (frmBankFileExports), SARS/ETI flags, and the cost-centre/department/grade coding reports use.
            -- Dates are ISO-8601 'yyyy-MM-dd' TEXT; money/percentages stay TEXT; booleans are INTEGER 0/1
            -- with a CHECK (the legacy BOOLEAN NOT NULL columns get DEFAULT 0 so existing rows survive).
            -- Already present from v2 and not repeated here: employee_number, first_name, last_name,
            -- date_of_birth, date_joined, date_terminated (legacy dateterm), status, pay_cycle_id (legacy
            -- payperiod) and tax_directive_pct (legacy taxdirectivepercentage).
            -- emp_mail_password is the legacy per-employee email password field; the column exists so the
            -- import is lossless, and no value for it is ever written into the repository.

            ALTER TABLE employee ADD COLUMN identity_number TEXT;                      -- legacy identitynumber
            ALTER TABLE employee ADD COLUMN passport_number TEXT;                      -- legacy passportnumber
            ALTER TABLE employee ADD COLUMN income_tax_number TEXT;                    -- legacy incometaxnumber
            ALTER TABLE employee ADD COLUMN nature_of_person TEXT;                     -- legacy natureofperson
            ALTER TABLE employee ADD COLUMN initials TEXT;                             -- legacy initials
            ALTER TABLE employee ADD COLUMN nickname TEXT;                             -- legacy nickname
            ALTER TABLE employee ADD COLUMN marital_status TEXT;                       -- legacy maritialstatus (legacy spelling)
            ALTER TABLE employee ADD COLUMN number_of_children INTEGER;                -- legacy numberofchildren
            ALTER TABLE employee ADD COLUMN dependants INTEGER;                        -- legacy dependants
            ALTER TABLE employee ADD COLUMN physical_address TEXT;                     -- legacy phycicaladdress (legacy typo)
            ALTER TABLE employee ADD COLUMN physical_address_code TEXT;                -- legacy physicaladdresscode
            ALTER TABLE employee ADD COLUMN postal_address TEXT;                       -- legacy postaladdress
            ALTER TABLE employee ADD COLUMN postal_address_code TEXT;                  -- legacy postaladdresscode
            ALTER TABLE employee ADD COLUMN home_telephone TEXT;                       -- legacy hometelephone
            ALTER TABLE employee ADD COLUMN cellular_number TEXT;                      -- legacy cellularnumber
            ALTER TABLE employee ADD COLUMN email_company TEXT;                        -- legacy emailaddresscompany
            ALTER TABLE employee ADD COLUMN email_personal TEXT;                       -- legacy emailaddresspersonal
            ALTER TABLE employee ADD COLUMN occupation TEXT;                           -- legacy occupation
            ALTER TABLE employee ADD COLUMN revenue_office TEXT;                       -- legacy revenueoffice
            ALTER TABLE employee ADD COLUMN payment_method TEXT;                       -- legacy paymentmethod
            ALTER TABLE employee ADD COLUMN employee_level INTEGER;                    -- legacy employeelevel
            ALTER TABLE employee ADD COLUMN bank_name TEXT;                            -- legacy bankname
            ALTER TABLE employee ADD COLUMN bank_account_number TEXT;                  -- legacy bankaccountnumber
            ALTER TABLE employee ADD COLUMN bank_branch_code TEXT;                     -- legacy bankbranchcode
            ALTER TABLE employee ADD COLUMN bank_account_holder_name TEXT;             -- legacy bankaccountholdername
            ALTER TABLE employee ADD COLUMN bank_contact_name TEXT;                    -- legacy bankcontactname
            ALTER TABLE employee ADD COLUMN bank_contact_telephone TEXT;               -- legacy bankcontacttelephone
            ALTER TABLE employee ADD COLUMN bank_contact_fax TEXT;                     -- legacy bankcontactfax
            ALTER TABLE employee ADD COLUMN branch_name TEXT;                          -- legacy branchname
            ALTER TABLE employee ADD COLUMN account_holder_relationship TEXT;          -- legacy accountholderrelationship
            ALTER TABLE employee ADD COLUMN company TEXT;                              -- legacy company (name on the employee row)
            ALTER TABLE employee ADD COLUMN company_number TEXT;                       -- legacy companynumber
            ALTER TABLE employee ADD COLUMN image_path TEXT;                           -- legacy imagepath
            ALTER TABLE employee ADD COLUMN tax_directive INTEGER NOT NULL DEFAULT 0 CHECK (tax_directive IN (0, 1));                       -- legacy taxdirective BOOLEAN NOT NULL
            ALTER TABLE employee ADD COLUMN tax_directive_number TEXT;                 -- legacy taxdirectivenumber
            ALTER TABLE employee ADD COLUMN voluntary_tax_over_deduction INTEGER NOT NULL DEFAULT 0 CHECK (voluntary_tax_over_deduction IN (0, 1));  -- legacy voluntarytaxoverdeduction
            ALTER TABLE employee ADD COLUMN bargaining_fee INTEGER NOT NULL DEFAULT 0 CHECK (bargaining_fee IN (0, 1));                      -- legacy bargainingfee BOOLEAN NOT NULL
            ALTER TABLE employee ADD COLUMN employment_tax_incentive INTEGER NOT NULL DEFAULT 0 CHECK (employment_tax_incentive IN (0, 1));          -- legacy employmenttaxincentive
            ALTER TABLE employee ADD COLUMN employment_rate_taxation_indicator INTEGER NOT NULL DEFAULT 0 CHECK (employment_rate_taxation_indicator IN (0, 1)); -- legacy employmentratetaxationindicator
            ALTER TABLE employee ADD COLUMN reason_for_non_contribution TEXT;          -- legacy reason_for_non_contribution
            ALTER TABLE employee ADD COLUMN department TEXT;                           -- legacy department
            ALTER TABLE employee ADD COLUMN sub_department TEXT;                       -- legacy subdepartment
            ALTER TABLE employee ADD COLUMN pay_point TEXT;                            -- legacy paypoint
            ALTER TABLE employee ADD COLUMN area TEXT;                                 -- legacy area
            ALTER TABLE employee ADD COLUMN cost_centre TEXT;                          -- legacy costcentre
            ALTER TABLE employee ADD COLUMN category TEXT;                             -- legacy category
            ALTER TABLE employee ADD COLUMN grade TEXT;                                -- legacy grade
            ALTER TABLE employee ADD COLUMN job_grade TEXT;                            -- legacy jobgrade
            ALTER TABLE employee ADD COLUMN job_title TEXT;                            -- legacy jobtitle
            ALTER TABLE employee ADD COLUMN race TEXT;                                 -- legacy race
            ALTER TABLE employee ADD COLUMN sex TEXT;                                  -- legacy sex
            ALTER TABLE employee ADD COLUMN days_per_week INTEGER;                     -- legacy daysperweek SMALLINT
            ALTER TABLE employee ADD COLUMN country_code TEXT;                         -- legacy countrycode
            ALTER TABLE employee ADD COLUMN employee_leave_setup TEXT;                 -- legacy employeeleavesetup
            ALTER TABLE employee ADD COLUMN employee_leave_start TEXT;                 -- legacy employeeleavestart
            ALTER TABLE employee ADD COLUMN emp_mail_password TEXT;                    -- legacy empmailpassword (imported, never stored in the repository)
            ALTER TABLE employee ADD COLUMN notes TEXT;                                -- legacy notes
            """),
        (6, """
            -- Issue #73: the setup type tables the pay run fills each employee's lines from
            -- (frmPayRoll.frm InitPayRoll; docs/analysis/01-calculation-engine.md section 4).
            -- Legacy SYS_tblEarnings / SYS_tblDeductions / SYS_tblCompanyContributions from
            -- legacy-vb6/schema/company-System.sql. UIF and SDL flags and the formulas live here.
            -- Formulas are stored as TEXT and NEVER evaluated by the store or the engine: the legacy
            -- engine asked Jet to evaluate them (modExpressionBuilder.bas:1565), so the string is kept
            -- verbatim for the setup screens and for the later formula work.
            -- Booleans are INTEGER 0/1 with a CHECK; legacy BOOLEAN NOT NULL columns get DEFAULT 0.
            -- pnt_taxable is a percentage and stays TEXT so decimal is exact (same convention as
            -- employee.tax_directive_pct); display_priority is the legacy REAL sort order.
            -- legacy_id keeps the original Access id so the importer is idempotent and traceable.

            CREATE TABLE IF NOT EXISTS earning_type (
                id              INTEGER PRIMARY KEY,
                legacy_id       INTEGER UNIQUE,
                description     TEXT,                                               -- legacy description VARCHAR(100)
                code            INTEGER,                                            -- legacy code (the tax code, e.g. 10 = salary)
                type            TEXT,                                               -- legacy type VARCHAR(50)
                pnt_taxable     TEXT,                                               -- legacy pnttaxable (percentage; TEXT for exact decimal)
                formula         TEXT,                                               -- legacy formula TEXT - stored verbatim, never evaluated here
                is_formula      INTEGER NOT NULL DEFAULT 0 CHECK (is_formula IN (0, 1)),      -- legacy isformula BOOLEAN NOT NULL
                is_leave        INTEGER NOT NULL DEFAULT 0 CHECK (is_leave IN (0, 1)),        -- legacy isleave BOOLEAN NOT NULL
                classification  TEXT,                                               -- legacy classification VARCHAR(255)
                default_earning INTEGER NOT NULL DEFAULT 0 CHECK (default_earning IN (0, 1)), -- legacy defaultearning BOOLEAN NOT NULL
                display_priority NUMERIC,                                           -- legacy displaypriority REAL
                is_uif          INTEGER NOT NULL DEFAULT 0 CHECK (is_uif IN (0, 1)),          -- legacy isuif BOOLEAN NOT NULL
                is_sdl          INTEGER NOT NULL DEFAULT 0 CHECK (is_sdl IN (0, 1)),          -- legacy issdl BOOLEAN NOT NULL
                fixed_earning   INTEGER NOT NULL DEFAULT 0 CHECK (fixed_earning IN (0, 1))    -- legacy fixedearning BOOLEAN NOT NULL
            );

            CREATE TABLE IF NOT EXISTS deduction_type (
                id              INTEGER PRIMARY KEY,
                legacy_id       INTEGER UNIQUE,
                description     TEXT,                                               -- legacy description VARCHAR(100)
                code            INTEGER,                                            -- legacy code (e.g. 4102 = PAYE)
                type            TEXT,                                               -- legacy type VARCHAR(50)
                pre_tax         INTEGER NOT NULL DEFAULT 0 CHECK (pre_tax IN (0, 1)),          -- legacy pretax BOOLEAN NOT NULL
                formula         TEXT,                                               -- legacy formula TEXT - stored verbatim, never evaluated here
                is_formula      INTEGER NOT NULL DEFAULT 0 CHECK (is_formula IN (0, 1)),      -- legacy isformula BOOLEAN NOT NULL
                clearance_no    TEXT,                                               -- legacy clearanceno VARCHAR(11)
                default_deduction INTEGER NOT NULL DEFAULT 0 CHECK (default_deduction IN (0, 1)), -- legacy defaultdeduction BOOLEAN NOT NULL
                display_priority NUMERIC,                                           -- legacy displaypriority REAL
                classification  TEXT,                                               -- legacy classification VARCHAR(255)
                is_uif          INTEGER NOT NULL DEFAULT 0 CHECK (is_uif IN (0, 1)),          -- legacy isuif BOOLEAN NOT NULL
                is_sdl          INTEGER NOT NULL DEFAULT 0 CHECK (is_sdl IN (0, 1))           -- legacy issdl BOOLEAN NOT NULL
            );

            CREATE TABLE IF NOT EXISTS company_contribution_type (
                id              INTEGER PRIMARY KEY,
                legacy_id       INTEGER UNIQUE,
                description     TEXT,                                               -- legacy description VARCHAR(100)
                code            INTEGER,                                            -- legacy code
                type            TEXT,                                               -- legacy type VARCHAR(50)
                pnt_taxable     TEXT,                                               -- legacy pnttaxable DOUBLE PRECISION (percentage; TEXT for exact decimal)
                formula         TEXT,                                               -- legacy formula TEXT - stored verbatim, never evaluated here
                is_formula      INTEGER NOT NULL DEFAULT 0 CHECK (is_formula IN (0, 1)),      -- legacy isformula BOOLEAN NOT NULL
                default_cc      INTEGER NOT NULL DEFAULT 0 CHECK (default_cc IN (0, 1)),      -- legacy defaultcc BOOLEAN NOT NULL
                display_priority NUMERIC,                                           -- legacy displaypriority REAL
                is_uif          INTEGER NOT NULL DEFAULT 0 CHECK (is_uif IN (0, 1)),          -- legacy isuif BOOLEAN NOT NULL
                is_sdl          INTEGER NOT NULL DEFAULT 0 CHECK (is_sdl IN (0, 1))           -- legacy issdl BOOLEAN NOT NULL
            );
            """),
        (7, """
            -- Issue #74: the per-employee setup rows. tblEmployeeEarnings / tblEmployeeDeductions from
            -- legacy-vb6/schema/company-Employee.sql:188-224 and :152-172 are what frmPayRoll InitPayRoll
            -- copies into every new pay run (docs/analysis/01-calculation-engine.md section 4), so without
            -- them no pay run can be initialised and the UIF base cannot be rebuilt for parity.
            -- Money/quantity columns are NUMERIC and read back as decimal: the legacy DOUBLE PRECISION
            -- eunit/etimes/epnttaxable and REAL capitalamount are money or quantities, so they get the
            -- exact decimal column instead of a float. Dates are ISO-8601 'yyyy-MM-dd' TEXT (legacy
            -- TIMESTAMP); booleans are INTEGER 0/1 with a CHECK - the importer maps Jet True (-1) to 1.
            -- legacy_id keeps the original Access id so the importer is idempotent and traceable.
            -- The rate/hours/overtime/sunday/pph/leave/bonus columns are the legacy per-employee pay
            -- defaults the setup screen shows; they are stored verbatim, never calculated here.

            CREATE TABLE IF NOT EXISTS employee_earning (
                id                    INTEGER PRIMARY KEY,
                legacy_id             INTEGER UNIQUE,
                employee_id           INTEGER   NOT NULL REFERENCES employee (id),   -- legacy linkedemployee
                earnings_type         TEXT,                                           -- legacy earningstype VARCHAR(50)
                e_unit                NUMERIC,                                        -- legacy eunit DOUBLE PRECISION
                e_times               NUMERIC,                                        -- legacy etimes DOUBLE PRECISION
                e_note                TEXT,                                           -- legacy enote TEXT
                e_taxable             INTEGER NOT NULL DEFAULT 0 CHECK (e_taxable IN (0, 1)),               -- legacy etaxable BOOLEAN NOT NULL
                e_pnt_taxable         NUMERIC,                                        -- legacy epnttaxable DOUBLE PRECISION (percentage; NUMERIC like payroll_detail_earning.pnt_taxable)
                show_on_paysheet      INTEGER NOT NULL DEFAULT 0 CHECK (show_on_paysheet IN (0, 1)),        -- legacy showonpaysheet BOOLEAN NOT NULL
                irp5_code             INTEGER,                                        -- legacy irp5code
                rf_indicator          INTEGER NOT NULL DEFAULT 0 CHECK (rf_indicator IN (0, 1)),            -- legacy rfindicator BOOLEAN NOT NULL
                frequency             TEXT,                                           -- legacy frequency VARCHAR(1)
                active_date           TEXT,                                           -- legacy activedate TIMESTAMP -> 'yyyy-MM-dd'
                company_contribution  INTEGER NOT NULL DEFAULT 0 CHECK (company_contribution IN (0, 1)),    -- legacy companycontribution BOOLEAN NOT NULL
                normal_hours          NUMERIC,                                        -- legacy normalhours NUMERIC(15,2)
                normal_rate           NUMERIC,                                        -- legacy normalrate NUMERIC(15,2)
                overtime_hours        NUMERIC,                                        -- legacy overtimehours
                overtime_rate         NUMERIC,                                        -- legacy overtimerate
                overtime              NUMERIC,                                        -- legacy overtime
                sunday_hours          NUMERIC,                                        -- legacy sundayhours
                sunday_rate           NUMERIC,                                        -- legacy sundayrate
                sunday                NUMERIC,                                        -- legacy sunday
                pph_hours             NUMERIC,                                        -- legacy pphhours
                pph_rate              NUMERIC,                                        -- legacy pphrate
                pph                   NUMERIC,                                        -- legacy pph
                leave                 NUMERIC,                                        -- legacy leave
                bonus                 NUMERIC,                                        -- legacy bonus
                normal_daily_hours    NUMERIC,                                        -- legacy normaldailyhours
                start_date            TEXT,                                           -- legacy startdate TIMESTAMP -> 'yyyy-MM-dd'
                end_date              TEXT,                                           -- legacy enddate TIMESTAMP -> 'yyyy-MM-dd'
                capital_amount        NUMERIC                                         -- legacy capitalamount REAL
            );
            CREATE INDEX IF NOT EXISTS employee_earning_by_employee ON employee_earning (employee_id);

            CREATE TABLE IF NOT EXISTS employee_deduction (
                id                INTEGER PRIMARY KEY,
                legacy_id         INTEGER UNIQUE,
                employee_id       INTEGER   NOT NULL REFERENCES employee (id),        -- legacy linkedemployee
                deduction_type    TEXT,                                               -- legacy deductiontype VARCHAR(50)
                d_unit            NUMERIC,                                            -- legacy dunit DOUBLE PRECISION
                d_times           NUMERIC,                                            -- legacy dtimes DOUBLE PRECISION
                d_note            TEXT,                                               -- legacy dnote TEXT
                before_tax        INTEGER NOT NULL DEFAULT 0 CHECK (before_tax IN (0, 1)),            -- legacy beforetaxd BOOLEAN NOT NULL
                show_on_paysheet  INTEGER NOT NULL DEFAULT 0 CHECK (show_on_paysheet IN (0, 1)),      -- legacy showonpaysheet BOOLEAN NOT NULL
                irp5_code         INTEGER,                                            -- legacy irp5code
                frequency         TEXT,                                               -- legacy frequency VARCHAR(1)
                active_date       TEXT,                                               -- legacy activedate TIMESTAMP -> 'yyyy-MM-dd'
                fringe_benefit    INTEGER NOT NULL DEFAULT 0 CHECK (fringe_benefit IN (0, 1)),        -- legacy fringebenefit BOOLEAN NOT NULL
                start_date        TEXT,                                               -- legacy startdate TIMESTAMP -> 'yyyy-MM-dd'
                end_date          TEXT,                                               -- legacy enddate TIMESTAMP -> 'yyyy-MM-dd'
                capital_amount    NUMERIC                                             -- legacy capitalamount REAL
            );
            CREATE INDEX IF NOT EXISTS employee_deduction_by_employee ON employee_deduction (employee_id);
            """),
        (8, """
            -- Issue #81: the full company, pay cycle and pay date masters. Every remaining tblCompanies
            -- column of legacy-vb6/schema/company-Company.sql, snake_cased, plus the two tblPayDates
            -- columns v2 dropped (company - the company name printed on the pay date row - and
            -- reopenbackup, the date the legacy program wrote when a closed period was re-opened).
            -- tblPayCycles needs nothing: type, description, cycledays, periodperannum and weekstart
            -- are all in the v2 pay_cycle table.
            -- The company row is the setup screen frmCompany reads (02-functional-inventory.md section 1):
            -- addresses and contacts for the payslip header, SETA/SDL and UIF registration for the SDL
            -- and UIF exports, the display1-5 custom payslip lines, and the daily-entry overtime rules
            -- (frmDailyPayRoll). Already present from v2 and not repeated here: legacy_id (id), name
            -- (companyname), tax_reference_number, registration_number and company_number.
            -- Dates are ISO-8601 'yyyy-MM-dd' TEXT; the legacy display1date-display5date columns are
            -- VARCHAR(255) in Jet, so they stay TEXT verbatim and are never parsed. Booleans are INTEGER
            -- 0/1 with a CHECK and legacy BOOLEAN NOT NULL columns get DEFAULT 0 so existing rows survive;
            -- the daily-entry hour columns are NUMERIC (legacy DOUBLE PRECISION) so decimal stays exact.

            ALTER TABLE company ADD COLUMN physical_address TEXT;                    -- legacy phycicaladdress (legacy typo)
            ALTER TABLE company ADD COLUMN postal_address TEXT;                      -- legacy postaladdress
            ALTER TABLE company ADD COLUMN telephone_number TEXT;                    -- legacy telephonenumber
            ALTER TABLE company ADD COLUMN fax_number TEXT;                          -- legacy faxnumber
            ALTER TABLE company ADD COLUMN email TEXT;                               -- legacy email
            ALTER TABLE company ADD COLUMN website TEXT;                             -- legacy website
            ALTER TABLE company ADD COLUMN contact1 TEXT;                            -- legacy contact1
            ALTER TABLE company ADD COLUMN contact2 TEXT;                            -- legacy contact2
            ALTER TABLE company ADD COLUMN tax_year_start TEXT;                      -- legacy taxyearstart TIMESTAMP -> 'yyyy-MM-dd'
            ALTER TABLE company ADD COLUMN tax_year_end TEXT;                        -- legacy taxyearend TIMESTAMP -> 'yyyy-MM-dd'
            ALTER TABLE company ADD COLUMN diplomatic_indemnity INTEGER NOT NULL DEFAULT 0 CHECK (diplomatic_indemnity IN (0, 1));  -- legacy diplomaticindemnity BOOLEAN NOT NULL
            ALTER TABLE company ADD COLUMN physical_postal_code TEXT;                -- legacy phycicalpostalcode
            ALTER TABLE company ADD COLUMN postal_address_code TEXT;                 -- legacy postaladdresscode
            ALTER TABLE company ADD COLUMN name_of_seta TEXT;                        -- legacy nameofseta
            ALTER TABLE company ADD COLUMN seta_code TEXT;                           -- legacy setacode
            ALTER TABLE company ADD COLUMN sic_code TEXT;                            -- legacy siccode
            ALTER TABLE company ADD COLUMN employer_organisation TEXT;               -- legacy employerorganisation
            ALTER TABLE company ADD COLUMN uif_registration_no TEXT;                 -- legacy uifregistrationno
            ALTER TABLE company ADD COLUMN skill_development_levy_pct TEXT;          -- legacy skilldevelopmentlevypnt (percentage; TEXT so decimal stays exact)
            ALTER TABLE company ADD COLUMN skill_development_reference_no TEXT;      -- legacy skilldevelopmentreferenceno
            ALTER TABLE company ADD COLUMN display1 TEXT;                            -- legacy display1 (custom payslip line)
            ALTER TABLE company ADD COLUMN display2 TEXT;
            ALTER TABLE company ADD COLUMN display3 TEXT;
            ALTER TABLE company ADD COLUMN display4 TEXT;
            ALTER TABLE company ADD COLUMN display5 TEXT;
            ALTER TABLE company ADD COLUMN combine_4102 INTEGER NOT NULL DEFAULT 0 CHECK (combine_4102 IN (0, 1));                   -- legacy combine4102 BOOLEAN NOT NULL
            ALTER TABLE company ADD COLUMN period_month INTEGER NOT NULL DEFAULT 0 CHECK (period_month IN (0, 1));                   -- legacy periodmonth BOOLEAN NOT NULL
            ALTER TABLE company ADD COLUMN employee_sort_order TEXT;                 -- legacy employeesortorder
            ALTER TABLE company ADD COLUMN show_medical TEXT;                        -- legacy showmedical VARCHAR(255)
            ALTER TABLE company ADD COLUMN show_loans TEXT;                          -- legacy showloans
            ALTER TABLE company ADD COLUMN show_savings TEXT;                        -- legacy showsavings
            ALTER TABLE company ADD COLUMN show_daily_entries INTEGER NOT NULL DEFAULT 0 CHECK (show_daily_entries IN (0, 1));        -- legacy showdailyentries BOOLEAN NOT NULL
            ALTER TABLE company ADD COLUMN default_payslip INTEGER;                  -- legacy defaultpayslip
            ALTER TABLE company ADD COLUMN bln_first_time_run INTEGER NOT NULL DEFAULT 0 CHECK (bln_first_time_run IN (0, 1));        -- legacy blnfirsttimerun BOOLEAN NOT NULL
            ALTER TABLE company ADD COLUMN display1_date TEXT;                       -- legacy display1date VARCHAR(255) - text, never parsed
            ALTER TABLE company ADD COLUMN display2_date TEXT;
            ALTER TABLE company ADD COLUMN display3_date TEXT;
            ALTER TABLE company ADD COLUMN display4_date TEXT;
            ALTER TABLE company ADD COLUMN display5_date TEXT;
            ALTER TABLE company ADD COLUMN daily_entry_overtime_option TEXT NOT NULL DEFAULT '';   -- legacy dailyentryovertimeoption VARCHAR(255) NOT NULL
            ALTER TABLE company ADD COLUMN daily_entry_max_hours NUMERIC;            -- legacy dailyentrymaxhours DOUBLE PRECISION
            ALTER TABLE company ADD COLUMN daily_entry_overtime_1 NUMERIC;           -- legacy dailyentryovertime1
            ALTER TABLE company ADD COLUMN daily_entry_sunday_hours NUMERIC;         -- legacy dailyentrysundayhours
            ALTER TABLE company ADD COLUMN daily_entry_ph_hours NUMERIC;             -- legacy dailyentryphhours
            ALTER TABLE company ADD COLUMN vat_403 TEXT;                             -- legacy vat403
            ALTER TABLE company ADD COLUMN biannual_lock INTEGER NOT NULL DEFAULT 0 CHECK (biannual_lock IN (0, 1));                  -- legacy biannuallock BOOLEAN NOT NULL
            ALTER TABLE company ADD COLUMN industry_type TEXT;                       -- legacy industrytype
            ALTER TABLE company ADD COLUMN show_daily_or_hourly TEXT;                -- legacy showdailyorhourly
            ALTER TABLE company ADD COLUMN processing_method TEXT;                   -- legacy processingmethod
            ALTER TABLE company ADD COLUMN country_code TEXT;                        -- legacy countrycode
            ALTER TABLE company ADD COLUMN company_bank_account_number TEXT;         -- legacy companybankaccountnumber
            ALTER TABLE company ADD COLUMN company_branch_code TEXT;                 -- legacy companybranchcode
            ALTER TABLE company ADD COLUMN transaction_description TEXT;             -- legacy transactiondescription

            ALTER TABLE pay_date ADD COLUMN company TEXT;                            -- legacy company (company name on the pay date row)
            ALTER TABLE pay_date ADD COLUMN reopen_backup TEXT;                      -- legacy reopenbackup TIMESTAMP -> 'yyyy-MM-dd', NULL when the period was never re-opened
            """),
        (9, """
            -- Issue #82: the two remaining payroll tables the calculation engine reads or writes
            -- (docs/analysis/01-calculation-engine.md section 1, step 2 and step 3/5).
            -- payroll_medical_total mirrors PAY_tblPayRollMedicalTotals
            -- (legacy-vb6/schema/company-Payroll.sql:176-188): the pre-2013 medical form's totals per
            -- employee per pay date, read back by the taxable list (step 4). Like the medical credit
            -- table (v4) it has NO legacy id column, so the importer dedupes re-imports on
            -- (employee_id, pay_date).
            -- coc_non_tax mirrors PAY_tblCOCNonTax (company-Payroll.sql:11-26): the cost-of-company
            -- non-taxable lines the pay-run save and DoUIF write (frmPayRoll.frm:2170-2250, 4128-4321);
            -- it has an ID column, so it dedupes on legacy_id like the other payroll detail tables.
            -- Money columns are NUMERIC and read back as decimal (v3 convention); dates are ISO-8601
            -- 'yyyy-MM-dd' TEXT; booleans are INTEGER 0/1 with a CHECK (mdbtools exports Jet BOOLEAN as TRUE/FALSE).

            CREATE TABLE IF NOT EXISTS payroll_medical_total (
                id                    INTEGER PRIMARY KEY,
                employee_id           INTEGER   NOT NULL REFERENCES employee (id),
                pay_date              TEXT      NOT NULL,               -- 'yyyy-MM-dd'
                beneficiaries         INTEGER   NOT NULL DEFAULT 0,     -- legacy Beneficiaries
                total_medical         NUMERIC,                          -- legacy TotalMedical
                company_contribution  NUMERIC,                          -- legacy CompanyContribution
                cap_amount            NUMERIC,                          -- legacy CAPAmount
                fringe_benefit        NUMERIC,                          -- legacy FringeBenefit (becomes code 3810 pre-2013: 4025 pre-tax)
                pre_tax_deduction     NUMERIC,                          -- legacy PreTaxDeduction
                employee_med_costs    NUMERIC,                          -- legacy EmployeeMedCosts (REAL in Jet)
                employer_med_costs    NUMERIC,                          -- legacy EmployerMedCosts (REAL in Jet)
                non_taxable_ben       NUMERIC                           -- legacy NonTaxableBen (REAL in Jet)
            );
            CREATE INDEX IF NOT EXISTS medical_total_by_employee_date ON payroll_medical_total (employee_id, pay_date);

            CREATE TABLE IF NOT EXISTS coc_non_tax (
                id                    INTEGER PRIMARY KEY,
                legacy_id             INTEGER,                          -- legacy ID (SERIAL)
                employee_id           INTEGER   NOT NULL REFERENCES employee (id),
                pay_date              TEXT      NOT NULL,               -- legacy PayDate 'yyyy-MM-dd'
                coc_description       TEXT,                             -- legacy COCDescription VARCHAR(50)
                coc_code              INTEGER,                          -- legacy COCCode (1000 UIF, 4473 CO provident, ...)
                coc_unit              NUMERIC,                          -- legacy COCUnit NUMERIC(15,2)
                coc_times             NUMERIC,                          -- legacy COCTimes (DOUBLE in Jet)
                coc_total             NUMERIC,                          -- legacy COCTotal NUMERIC(15,2)
                salary_advice_number  INTEGER,                          -- legacy SalaryAdviceNumber
                from_date             TEXT,                             -- legacy IStartDate 'yyyy-MM-dd', NULL when absent
                to_date               TEXT,                             -- legacy IEndDate
                periods               NUMERIC,                          -- legacy IPeriods (DOUBLE in Jet)
                is_import             INTEGER   NOT NULL DEFAULT 0 CHECK (is_import IN (0, 1)),        -- legacy ISImport BOOLEAN NOT NULL
                show_on_payslip       INTEGER   NOT NULL DEFAULT 0 CHECK (show_on_payslip IN (0, 1)),  -- legacy ShowOnPayslip BOOLEAN NOT NULL
                status                INTEGER                           -- legacy Status
            );
            CREATE INDEX IF NOT EXISTS coc_non_tax_by_employee_date ON coc_non_tax (employee_id, pay_date);
            """),
        (10, AuditTriggers(
            ("company_medical_tax_credit", "employee_id, pay_date, tax_year, beneficiaries, total_medical, company_contribution, fringe_benefit, tax_credit, tax_credit_used, tax_credit_available"),
            ("payroll_medical_total", "employee_id, pay_date, beneficiaries, total_medical, company_contribution, cap_amount, fringe_benefit, pre_tax_deduction, employee_med_costs, employer_med_costs, non_taxable_ben"),
            ("coc_non_tax", "legacy_id, employee_id, pay_date, coc_description, coc_code, coc_unit, coc_times, coc_total, salary_advice_number, from_date, to_date, periods, is_import, show_on_payslip, status"))),
        (11, """
            DROP TRIGGER IF EXISTS audit_company_medical_tax_credit_insert;
            DROP TRIGGER IF EXISTS audit_company_medical_tax_credit_update;
            DROP TRIGGER IF EXISTS audit_company_medical_tax_credit_delete;
            ALTER TABLE company_medical_tax_credit RENAME TO payroll_medical_tax_credit;

            """ + AuditTriggers(("payroll_medical_tax_credit", "employee_id, pay_date, tax_year, beneficiaries, total_medical, company_contribution, fringe_benefit, tax_credit, tax_credit_used, tax_credit_available"))),
        (12, AuditTriggersSql),
        (13, """
            -- Issue #84: the legacy year-to-date totals, outside the phase 1 accountant set but carried by
            -- the backups and read by the vintage reports, so a seven-file backup must not lose them.
            -- vintage_total mirrors VintageDB.pay VintageTotals (legacy-vb6/schema/company-VintageDB.sql:13-19):
            -- one carried-forward total per employee per earning/deduction type; EDC says which of the two.
            -- employee_vintage_total mirrors Payroll.pay tblEmployeeVintageTotals (company-Payroll.sql:32-39):
            -- the totals selected at a date on the employee screen (Type Earning/Deduction/CompanyContribution).
            -- Neither legacy table has an id column, so the importer dedupes re-imports on the whole natural
            -- row (with multiplicity) instead of a legacy_id. Money is NUMERIC (read back as decimal, v3
            -- convention); the legacy DOUBLE PRECISION Total never becomes a float column. Dates are ISO-8601
            -- 'yyyy-MM-dd' TEXT. Not in the audited money set (v12): these are reference figures the engine
            -- never writes; auditing them is its own decision.

            CREATE TABLE IF NOT EXISTS vintage_total (
                id            INTEGER PRIMARY KEY,
                employee_id   INTEGER   NOT NULL REFERENCES employee (id),   -- legacy LinkedEmployee
                type          TEXT,                                           -- legacy Type VARCHAR(150): the earning/deduction type name
                total         NUMERIC,                                        -- legacy Total DOUBLE PRECISION
                edc           TEXT                                            -- legacy EDC VARCHAR(25): 'Earning' | 'Deduction'
            );
            CREATE INDEX IF NOT EXISTS vintage_total_by_employee ON vintage_total (employee_id);

            CREATE TABLE IF NOT EXISTS employee_vintage_total (
                id            INTEGER PRIMARY KEY,
                employee_id   INTEGER   NOT NULL REFERENCES employee (id),   -- legacy LinkedEmployee
                total_name    TEXT,                                           -- legacy TotalName VARCHAR(50)
                total         NUMERIC,                                        -- legacy Total DOUBLE PRECISION
                type          TEXT,                                           -- legacy Type VARCHAR(25): 'Earning' | 'Deduction' | 'CompanyContribution'
                date_selected TEXT                                            -- legacy DateSelected TIMESTAMP -> 'yyyy-MM-dd'
            );
            CREATE INDEX IF NOT EXISTS employee_vintage_total_by_employee ON employee_vintage_total (employee_id);
            """),
        (14, """
            -- Issue #90: TASpec.pay, read and counted so the import report covers everything the backup held.
            -- legacy_audit mirrors tblAudit (legacy-vb6/schema/company-TASpec.sql:46-55): the legacy program's
            -- own event log (General.bas AuditIt - setup edits, medical changes, tax-credit calculations,
            -- year starts), one free-text event per row, never per-row before/after images. It is kept apart
            -- from the new store's `audit` (v1/v12), which is written by triggers and is append-only; this one
            -- is imported history. event_at is 'yyyy-MM-ddTHH:mm:ss' local wall-clock time (the legacy program
            -- had no time zone), NULL for the Jet no-date sentinel. legacy_id is the Jet ID (not UNIQUE: the
            -- importer dedupes re-imports on the preloaded id set, like coc_non_tax).
            -- eti_setup mirrors tblEmployeeTaxIncentive (company-TASpec.sql:99-107): the Employment Tax
            -- Incentive setup rows per employee (empty in every fixture). Money NUMERIC, date ISO TEXT.

            CREATE TABLE IF NOT EXISTS legacy_audit (
                id          INTEGER PRIMARY KEY,
                legacy_id   INTEGER,                                          -- legacy ID (SERIAL)
                user_name   TEXT,                                             -- legacy UserName VARCHAR(70)
                event       TEXT,                                             -- legacy Event VARCHAR(250)
                event_at    TEXT,                                             -- legacy EventDate TIMESTAMP -> 'yyyy-MM-ddTHH:mm:ss'
                event_form  TEXT,                                             -- legacy EventForm VARCHAR(100)
                form_func   TEXT,                                             -- legacy FormFunc VARCHAR(100)
                version     TEXT                                              -- legacy Version VARCHAR(255)
            );
            CREATE INDEX IF NOT EXISTS legacy_audit_by_legacy_id ON legacy_audit (legacy_id);
            CREATE INDEX IF NOT EXISTS legacy_audit_by_event_at ON legacy_audit (event_at);

            CREATE TABLE IF NOT EXISTS eti_setup (
                id                INTEGER PRIMARY KEY,
                legacy_id         INTEGER,                                    -- legacy ID (SERIAL)
                employee_id       INTEGER   NOT NULL REFERENCES employee (id), -- legacy LinkedEmployee
                pay_date          TEXT,                                       -- legacy PayDate TIMESTAMP -> 'yyyy-MM-dd'
                incentive_month   INTEGER,                                    -- legacy IncentiveMonth
                incentive_amount  NUMERIC                                     -- legacy IncentiveAmount NUMERIC(15,2)
            );
            CREATE INDEX IF NOT EXISTS eti_setup_by_employee ON eti_setup (employee_id);
            """),
        (15, """
            -- Issue #272 (child B of #264, PDR "Tax rules file"): the signed tax rules documents the
            -- application ships, stored in the company file so the engine stops reading Tax.pay at run
            -- time for historical years. One row per tax year (tax_year = the TaxYear ending year);
            -- schema_version is the DOCUMENT layout version (TaxRulesFile.SchemaVersion), not this
            -- table's; key_id is the signing key id (first 8 hex of SHA-256 of the public key) or ''
            -- for a document loaded without a signature; document is the JSON text itself; loaded_utc
            -- is ISO-8601 'o'. Reference data, not a money table: it is deliberately NOT in the v12
            -- MoneyTables set (the importer never writes it), but it carries the same three audit
            -- triggers as every other table, generated by the same builder.

            CREATE TABLE IF NOT EXISTS tax_rules (
                id              INTEGER PRIMARY KEY,
                tax_year        INTEGER NOT NULL UNIQUE,                    -- TaxYear.EndingYear
                schema_version  INTEGER NOT NULL,                           -- TaxRulesFile.SchemaVersion of the document
                key_id          TEXT    NOT NULL,                           -- signing key id, '' when unsigned
                document        TEXT    NOT NULL,                           -- the tax rules document (JSON)
                loaded_utc      TEXT    NOT NULL                            -- 'O' timestamp, when this row was written
            );

            """ + AuditTriggerCreateFor(("tax_rules", new[] { "id", "tax_year", "schema_version", "key_id", "document", "loaded_utc" }))),
        (16, """
            -- Issue #300 (ruling #291 item 1, ADR-0002 switch): which arithmetic a pay run's cents are decided
            -- with, carried per pay run (= per pay date of a cycle), never as a global. 'legacy' reproduces the
            -- VB6 engine's 32-bit floating point and Format-text rounding (defects E-01/E-02,
            -- TeldeFen.Engine.RoundingMode); 'exact' is the V9 decimal engine. A new pay date defaults to
            -- 'exact'; the importer writes 'legacy' for every pay date it loads from a legacy backup. Every pay
            -- date a pre-v16 file holds was imported (no V9 run writer exists before this version), so the
            -- upgrade marks them all 'legacy'. Additive: pay_date is not a money table, no trigger changes.
            ALTER TABLE pay_date ADD COLUMN rounding_mode TEXT NOT NULL DEFAULT 'exact' CHECK (rounding_mode IN ('legacy', 'exact'));
            UPDATE pay_date SET rounding_mode = 'legacy';
            """),
        (17, """
            -- Issue #301 (ruling #291 item 2b): a V9 pay run snapshots the employee inputs it used into its own
            -- tax_run row, so a later master edit cannot change a past payslip - the legacy re-read the master at
            -- run time and stored only the derived EmployeeAge and PeriodPortion (frmTaxRun.frm:1211-1214).
            -- Additive, all NULL for imported rows (the importer is unchanged); PayeInputQueries.ForPayDate reads
            -- the snapshot when input_date_of_birth is present. 'yyyy-MM-dd' dates, the pay cycle Type text.
            -- The tax_run audit triggers are recreated so their JSON carries the four new columns (#77 tripwire).
            ALTER TABLE tax_run ADD COLUMN input_date_of_birth TEXT;
            ALTER TABLE tax_run ADD COLUMN input_date_joined TEXT;
            ALTER TABLE tax_run ADD COLUMN input_date_terminated TEXT;
            ALTER TABLE tax_run ADD COLUMN input_pay_cycle TEXT;

            """ + AuditTriggerDropSql + "\n" + AuditTriggerCreateSql),
        (18, """
            -- Issue #342 (the unblocker for #329): the tax-run write order. #295 and #330 both end at the same
            -- wall: every re-taxed (employee, pay_date) pair HAS its tblPayrollTaxRun audit rows, but no legacy
            -- column records WHICH run wrote a figure last, so the run-order families are un-reproducible from
            -- the final table alone. The one fact import time does hold is the order the archive's own audit
            -- rows stream in, and v18 persists it: run_ordinal is the 1-based position of a tax_run row among
            -- the rows the import loaded for its (employee_id, pay_date) pair - higher = a later run wrote it,
            -- 1 = the only (or first) run for the pair. The importer stamps it from the archive stream
            -- (Importer.LoadTaxRun); nothing derives it at run time, per the no-IO-in-the-engine rule.
            -- The backfill UPDATE recovers the same fact for files imported before v18 from insertion order
            -- (rowid), the only ordering such a file still carries. NULL only for rows no import wrote (the
            -- V9 run writer of #301 does not stamp it yet). Additive; tax_run is a MoneyTables table, so the
            -- audit triggers are recreated to carry the new column in their JSON (the v17 pattern, #77 tripwire).
            ALTER TABLE tax_run ADD COLUMN run_ordinal INTEGER;
            UPDATE tax_run SET run_ordinal = (
                SELECT COUNT(*) FROM tax_run AS earlier
                WHERE earlier.employee_id = tax_run.employee_id
                  AND earlier.pay_date  = tax_run.pay_date
                  AND earlier.rowid     <= tax_run.rowid);
            CREATE INDEX IF NOT EXISTS tax_run_by_pair_order ON tax_run (employee_id, pay_date, run_ordinal);

            """ + AuditTriggerDropSql + "\n" + AuditTriggerCreateSql),
        (19, """
            -- Issue #124: the recomputed side of the tax-run comparison. `pa parity <backup>
            -- --write-recomputed <company.db>` stores OUR figures (PAYE, bonus tax, UIF, medical
            -- credit used) plus the engine intermediates and the engine trace lines per employee per
            -- pay date, keyed exactly like tax_run (employee_id, pay_date), so the accountant can read
            -- the legacy intermediates beside ours per employee and pay date without a command line
            -- (groundwork for the phase 3 screen and the parity report).
            -- Reference/analysis data, not an importer table: it is deliberately NOT in the v12
            -- MoneyTables set (the importer never writes it, same ruling as v15's tax_rules), but it
            -- carries the same three audit triggers as every other table, generated by the same builder.
            -- Money columns are NUMERIC read back as decimal; pay_date is 'yyyy-MM-dd' like tax_run;
            -- employee_age is the INTEGER band the engine wrote (tax_run.employee_age is legacy VARCHAR).

            CREATE TABLE IF NOT EXISTS recomputed_tax_run (
                id                    INTEGER PRIMARY KEY,
                employee_id           INTEGER   NOT NULL REFERENCES employee (id),
                pay_date              TEXT      NOT NULL,               -- 'yyyy-MM-dd'
                paye                  NUMERIC,                          -- PayeResult.Paye
                bonus_tax             NUMERIC,                          -- PayeResult.BonusTax (frmTaxRun.frm:1150-1179)
                uif                   NUMERIC,                          -- UifCalculator.Employee (frmPayRoll.frm DoUIF)
                medical_credit_used   NUMERIC,                          -- PayeResult.MedicalTaxCreditUsed
                annual_equivalent     NUMERIC,                          -- PayeResult.AnnualEquivalent (frmTaxRun.frm:836)
                ytd_tax_liability     NUMERIC,                          -- PayeResult.YtdTaxLiability
                period_portion        NUMERIC,                          -- PayeResult.PeriodPortion
                employee_age          INTEGER,                          -- PayeCalculator.LegacyWrittenAge (frmTaxRun.frm:1213)
                trace                 TEXT,                             -- PayeResult.Trace / UifCalculator.Trace, one line per '\n'
                UNIQUE (employee_id, pay_date)
            );
            CREATE INDEX IF NOT EXISTS recomputed_tax_run_by_employee_date ON recomputed_tax_run (employee_id, pay_date);

            -- The comparison view (acceptance criterion): one row per stored tax_run row with a DIFF
            -- column per intermediate, recomputed minus stored. LEFT JOINs so a tax_run row with no
            -- recomputation yet still reads (diff NULL, i.e. "not computed", never a silent 0.00).
            -- The stored medical credit used is not a tax_run column - the legacy wrote it to
            -- PAY_tblPayRollMedicalTaxCredit - so it joins in from payroll_medical_tax_credit (#61).
            -- The stored UIF is not a tax_run column either - it is the 'UIF' deduction payroll_line
            -- (code 4102 excluded: that code is a tax row, not UIF), exactly the rows Parity.ReadUifRows
            -- compares. It aggregates per (employee, pay date) in a grouped subquery, not a direct join,
            -- because a pair can hold several UIF lines and a raw join would multiply the tax_run rows.
            CREATE VIEW IF NOT EXISTS tax_run_comparison AS
            SELECT
                t.employee_id                                       AS employee_id,
                t.pay_date                                          AS pay_date,
                t.tax_paid                                          AS stored_paye,
                r.paye                                              AS recomputed_paye,
                r.paye - t.tax_paid                                 AS paye_diff,
                t.lump_sum_tax_paid                                 AS stored_bonus_tax,
                r.bonus_tax                                         AS recomputed_bonus_tax,
                r.bonus_tax - t.lump_sum_tax_paid                   AS bonus_tax_diff,
                t.annual_equivalent                                 AS stored_annual_equivalent,
                r.annual_equivalent                                 AS recomputed_annual_equivalent,
                r.annual_equivalent - t.annual_equivalent           AS annual_equivalent_diff,
                t.ytd_tax_liability                                 AS stored_ytd_tax_liability,
                r.ytd_tax_liability                                 AS recomputed_ytd_tax_liability,
                r.ytd_tax_liability - t.ytd_tax_liability           AS ytd_tax_liability_diff,
                t.period_portion                                    AS stored_period_portion,
                r.period_portion                                    AS recomputed_period_portion,
                r.period_portion - t.period_portion                 AS period_portion_diff,
                CAST(t.employee_age AS INTEGER)                     AS stored_employee_age,
                r.employee_age                                      AS recomputed_employee_age,
                r.employee_age - CAST(t.employee_age AS INTEGER)    AS employee_age_diff,
                m.tax_credit_used                                   AS stored_medical_credit_used,
                r.medical_credit_used                               AS recomputed_medical_credit_used,
                r.medical_credit_used - m.tax_credit_used           AS medical_credit_used_diff,
                u.stored_uif                                        AS stored_uif,
                r.uif                                               AS recomputed_uif,
                r.uif - u.stored_uif                                AS uif_diff,
                r.trace                                             AS trace
            FROM tax_run t
            LEFT JOIN recomputed_tax_run r
                ON r.employee_id = t.employee_id AND r.pay_date = t.pay_date
            LEFT JOIN payroll_medical_tax_credit m
                ON m.employee_id = t.employee_id AND m.pay_date = t.pay_date
            LEFT JOIN (
                SELECT employee_id, pay_date, SUM(total) AS stored_uif
                FROM payroll_line
                WHERE kind = 'deduction' AND upper(trim(description)) = 'UIF' AND (code IS NULL OR code <> 4102)
                GROUP BY employee_id, pay_date
            ) u ON u.employee_id = t.employee_id AND u.pay_date = t.pay_date;

            """ + AuditTriggerCreateFor(("recomputed_tax_run", new[] { "id", "employee_id", "pay_date", "paye", "bonus_tax", "uif", "medical_credit_used", "annual_equivalent", "ytd_tax_liability", "period_portion", "employee_age", "trace" }))),
        (20, """
            -- Issue #106: COM_tblCompanyMedicalSetup, the one-row medical aid setup screen (frmMedicalSetup.frm:215-218,
            -- created by modDBUtils.bas:5393-5407 as ID / MedicalAid / EmployeeContribution, with DifMedicals added by
            -- the upgrade at modDBUtils.bas:3720-3721). frmMain.frm:2016-2038 reads it into Globals.blnCoMedAid and
            -- Globals.blnEmpContribution, and frmPayRoll.frm:1773 makes the whole medical mechanism depend on the
            -- MedicalAid flag - which is why the pre-2013 taxable list (#106) asks for it. Booleans are 0/1 INTEGER
            -- like every other legacy boolean in the store; there is no money in this table, so no audit triggers.

            CREATE TABLE IF NOT EXISTS company_medical_setup (
                id                    INTEGER PRIMARY KEY,
                legacy_id             INTEGER,                                    -- legacy ID (AUTOINCREMENT)
                medical_aid           INTEGER NOT NULL DEFAULT 0,               -- legacy MedicalAid BOOLEAN
                employee_contribution INTEGER NOT NULL DEFAULT 0,               -- legacy EmployeeContribution BOOLEAN
                dif_medicals          INTEGER NOT NULL DEFAULT 0                -- legacy DifMedicals BOOLEAN
            );
            """),
        (21, """
            -- Issue #476 (child 1 of #459): EMP_tblEmployeeLoans, the per-employee loan records the pay run
            -- turns into deduction lines (frmPayRoll.frm Check_Loans, called from FillDeductionsTemplate at
            -- line 3283 inside the InitPayRoll sequence at frmPayRoll.frm:3774-3815). The legacy kept NO
            -- mutable balance: CalcInstallment (frmPayRoll.frm:3945-3999) derived "balance still due" as
            -- CapitalAmount minus the DeductionTotal already deducted on earlier pay dates. The store keeps
            -- an explicit running `balance` because the V9 Accept step moves it once per accepted period
            -- (the legacy moved balances per period only for revolving loans, via the EMP_tblEmployeeRevolvingLoans
            -- BalanceBF/BalanceCF ledger rows written by frmRevolvingLoan.frm:176 before frmMainCompany.frm:5329
            -- closes the period); CapitalAmount is kept beside it so the legacy derivation stays auditable.
            -- Money columns are NUMERIC read back as decimal (like v19's recomputed_tax_run); dates are
            -- 'yyyy-MM-dd' TEXT. No audit triggers here: the balance move is an application write and goes
            -- through Audited.Execute, which writes the row for this table (ADR-0004: one audit row per
            -- write, and a second producer would break the row-per-write arithmetic the gate counts).

            CREATE TABLE IF NOT EXISTS employee_loan (
                id                   INTEGER PRIMARY KEY,
                legacy_id            INTEGER UNIQUE,                            -- legacy EMP_tblEmployeeLoans.ID
                employee_id          INTEGER   NOT NULL REFERENCES employee (id),  -- legacy linkedemployee
                loan_type            TEXT,                                      -- legacy loantype VARCHAR(50), the deduction description
                capital_amount       NUMERIC,                                   -- legacy capitalamount NUMERIC(15,2)
                installment          NUMERIC,                                   -- legacy installment NUMERIC(15,2)
                period               INTEGER,                                   -- legacy period INTEGER
                interest             INTEGER,                                   -- legacy interest INTEGER
                balance              NUMERIC   NOT NULL DEFAULT 0,              -- V9 running balance, moved by PayRun.Accept (#476)
                start_date           TEXT,                                      -- legacy startdate TIMESTAMP -> 'yyyy-MM-dd'
                end_date             TEXT,                                      -- legacy enddate   TIMESTAMP -> 'yyyy-MM-dd'
                note                 TEXT,                                      -- legacy note TEXT
                is_saving            INTEGER NOT NULL DEFAULT 0 CHECK (is_saving IN (0, 1)),                     -- legacy issaving BOOLEAN NOT NULL
                is_saving_withdrawal INTEGER NOT NULL DEFAULT 0 CHECK (is_saving_withdrawal IN (0, 1)),           -- legacy issavingwithdrawal BOOLEAN NOT NULL
                credit_date          TEXT                                       -- legacy creditdate TIMESTAMP -> 'yyyy-MM-dd'
            );
            CREATE INDEX IF NOT EXISTS employee_loan_by_employee ON employee_loan (employee_id);
            """),
        (22, """
            -- Issue #471 (child 1 of #463): the eleven System.pay "System > Types" lists (department,
            -- sub-department, pay point, cost centre, area, category, grade, job_grade, job_title,
            -- status, payment_type - docs/analysis/02-functional-inventory.md section 6, the lists
            -- frmDepartment ... frmPaymentType maintain) in ONE table, keyed by kind. The employee
            -- master keeps its free-text values untouched; this is the allowed-values catalogue the
            -- phase 3 dropdowns and the list editor (child 2) read. code is the legacy Name (Type for
            -- tblPaymentTypes), sort_order the legacy ID - the order the list screens showed. The
            -- importer upserts on (kind, code), so a re-import is idempotent. Reference data, no
            -- money, no audit triggers (the v15/v20 ruling); child 2's screens audit via Audited.

            CREATE TABLE IF NOT EXISTS lookup_code (
                id          INTEGER PRIMARY KEY,
                kind        TEXT    NOT NULL,                               -- 'department', 'payment_type', ... (the eleven, lower-case snake)
                code        TEXT    NOT NULL,                               -- legacy Name/Type text (the value the employee master holds)
                description TEXT,                                           -- legacy Description text
                sort_order  INTEGER                                         -- legacy ID, the legacy list order
            );
            CREATE UNIQUE INDEX IF NOT EXISTS lookup_code_kind_code ON lookup_code (kind, code);
            """),
        (23, """
            -- Issue #460 (landed as part 1 of #474): the company's own sign-in users, PDR R-14 / threat model
            -- SD-3. The legacy kept users in tblSecurity with plain-text, case-insensitive passwords and a
            -- hard-coded ADMIN bypass; V9 keeps individual accounts INSIDE the company file (so sign-in follows
            -- the passphrase), stores only a PBKDF2-HMAC-SHA512 hash with a per-user 32-byte salt and the
            -- iteration count (Users.cs), and ships no built-in administrator: a fresh file has no rows, and
            -- the first open creates the one owner (#474). The import creates no users - the legacy plaintext
            -- passwords are not carried, on purpose. Roles per Dalbera's 2026-10-25 decision: owner (everything,
            -- manages users), clerk (employee and pay-run capture), support (reads everything, runs and compares,
            -- every write marked as made in support).

            CREATE TABLE IF NOT EXISTS app_user (
                id            INTEGER PRIMARY KEY,
                user_name     TEXT    NOT NULL UNIQUE COLLATE NOCASE,                             -- what the person types to sign in
                display_name  TEXT    NOT NULL,                                                   -- what the shell header shows
                role          TEXT    NOT NULL CHECK (role IN ('owner', 'clerk', 'support')),
                password_hash BLOB    NOT NULL,                                                   -- PBKDF2-HMAC-SHA512 output, never the password
                password_salt BLOB    NOT NULL,                                                   -- 32 random bytes per user
                iterations    INTEGER NOT NULL,                                                   -- stored so a future bump still verifies old rows
                created_utc   TEXT    NOT NULL,                                                   -- Audit.TimestampFormat
                disabled      INTEGER NOT NULL DEFAULT 0 CHECK (disabled IN (0, 1))
            );

            """ + AuditTriggerCreateFor(("app_user", new[] { "id", "user_name", "display_name", "role", "iterations", "created_utc", "disabled" }))),
        (24, AuditTriggerCreateFor(MasterSetupTables)),
        (25, """
            -- Issue #449: tblMessages / PAY_tblMessages (legacy-vb6/schema/company-Payroll.sql; written by
            -- frmPayslipMessage.frm:142 and frmEmployeePayslipNote.frm:164 as LinkedEmployee / Message / Paydate,
            -- read back by modPaySlip.bas:593-642 for the payslip's message block). Every fixture's Payroll.pay
            -- HAS the table (a dozen of them hold rows), and no store table mirrors it yet, so the payslip view
            -- needs it: one row is one message for one employee for one pay date. Message is the legacy TEXT
            -- (frmEmployeePayslipNote.frm caps it at 227 characters; a blank note is stored as "-"). No audit
            -- triggers: this is display text, not money (the v15/v20 ruling), and a screen that writes it goes
            -- through Audited.Execute, which writes the audit row itself.

            CREATE TABLE IF NOT EXISTS payslip_message (
                id          INTEGER PRIMARY KEY,
                legacy_id   INTEGER,                                    -- legacy ID (AUTOINCREMENT)
                employee_id INTEGER   NOT NULL REFERENCES employee (id),  -- legacy linkedemployee
                pay_date    TEXT    NOT NULL,                           -- legacy paydate -> 'yyyy-MM-dd'
                message     TEXT                                        -- legacy message MEMO (the note text)
            );
            CREATE INDEX IF NOT EXISTS payslip_message_by_employee_date ON payslip_message (employee_id, pay_date);
            """),
        (26, """
            -- SYS_tblLoanTypes (company-System.sql:224-231): ID / Description / Note / IsSaving /
            -- IsSavingWithdrawal. Description is the loan type text EMP_tblEmployeeLoans.LoanType carries
            -- (frmEmployeeLoan.frm:1995 joins on it), so it is not made a foreign key - the legacy kept the
            -- text. The two flags decide whether the loan is a savings account and whether its window
            -- produces withdrawal earnings (frmPayRoll.frm:3131-3170).

            CREATE TABLE IF NOT EXISTS loan_type (
                id                   INTEGER PRIMARY KEY,
                legacy_id            INTEGER UNIQUE,                            -- legacy SYS_tblLoanTypes.ID
                description          TEXT,                                      -- legacy description VARCHAR(50), the loan type
                note                 TEXT,                                      -- legacy note VARCHAR(255)
                is_saving            INTEGER NOT NULL DEFAULT 0 CHECK (is_saving IN (0, 1)),                     -- legacy issaving BOOLEAN NOT NULL
                is_saving_withdrawal INTEGER NOT NULL DEFAULT 0 CHECK (is_saving_withdrawal IN (0, 1))            -- legacy issavingwithdrawal BOOLEAN NOT NULL
            );

            -- SYS_tblLoanDates (company-System.sql:214-220): ID / Company / PayPeriod / PayDate, the loan
            -- posting dates per company and period. Dates are 'yyyy-MM-dd' TEXT like every other date.

            CREATE TABLE IF NOT EXISTS loan_date (
                id        INTEGER PRIMARY KEY,
                legacy_id INTEGER UNIQUE,                                       -- legacy SYS_tblLoanDates.ID
                company   TEXT,                                                 -- legacy company VARCHAR(100)
                pay_period TEXT,                                                -- legacy payperiod VARCHAR(20)
                pay_date  TEXT                                                  -- legacy paydate TIMESTAMP -> 'yyyy-MM-dd'
            );

            """ + AuditTriggerCreateFor(("employee_loan", new[] { "id", "legacy_id", "employee_id", "loan_type", "capital_amount", "installment", "period", "interest", "balance", "start_date", "end_date", "note", "is_saving", "is_saving_withdrawal", "credit_date" }))),
        (27, """
            CREATE TABLE IF NOT EXISTS rule_switch (
                id                 INTEGER PRIMARY KEY,
                defect_id          TEXT    NOT NULL CHECK (defect_id IN ('E-01', 'E-02', 'E-03', 'E-04', 'E-05', 'E-06', 'E-07', 'E-08', 'E-09', 'E-10', 'E-11', 'E-12', 'E-13', 'E-14')),
                effective_tax_year INTEGER NOT NULL,                                    -- TaxYear ending year, inclusive from this year
                signed_off_by      TEXT,                                                -- the accountant who signed the before-and-after report
                signed_off_note    TEXT,                                                -- which report / decision the sign-off refers to
                signed_off_utc     TEXT,                                                -- Audit.TimestampFormat text, like every audit timestamp
                UNIQUE (defect_id, effective_tax_year)
            );

            """ + AuditTriggerCreateFor(RuleSwitchTables)),
        (28, """
            CREATE TABLE IF NOT EXISTS irp5_certificate (
                id                       INTEGER PRIMARY KEY,
                tax_year                 INTEGER NOT NULL,                       -- TaxYear ending year (Globals.strTaxYear)
                employee_id              INTEGER NOT NULL REFERENCES employee (id),
                certificate_number       INTEGER NOT NULL,                       -- the allocated number (tblInformation.IRP5Number)
                kind                     TEXT    NOT NULL CHECK (kind IN ('irp5', 'it3a')),   -- tblInformation.IRP5_IT3 is ' ' or a reason code
                it3_reason_code          TEXT,                                   -- '01'..'04' when kind = 'it3a' (frmIRP5_IT3_AS.frm:4730-4734, :4812/:4844)
                source                   TEXT    NOT NULL DEFAULT 'compiled' CHECK (source IN ('compiled', 'imported')),
                is_final                 INTEGER NOT NULL DEFAULT 0 CHECK (is_final IN (0, 1)),
                -- the tblInformation-equivalent columns (the INSERT field block at frmIRP5_IT3_AS.frm:6219-6243),
                -- filled from the employee and company master rows.
                nature_of_person         TEXT,                                   -- legacy NatureOfPerson
                first_name               TEXT,                                   -- legacy FirstName
                last_name                TEXT,                                   -- legacy LastName
                initials                 TEXT,                                   -- legacy Initials
                id_number                TEXT,                                   -- legacy IdentityNumber
                passport_number          TEXT,                                   -- legacy PassportNumber
                date_of_birth            TEXT,                                   -- 'yyyy-MM-dd' (legacy stored yyyymmdd)
                date_joined              TEXT,                                   -- clamped to the year start (:6244, the later of join and 1 March)
                date_terminated          TEXT,                                   -- clamped to the year end (:6245)
                income_tax_number        TEXT,                                   -- legacy IncomeTaxNumber
                employee_number          TEXT,                                   -- legacy EmployeeNumber
                company_number           TEXT,                                   -- legacy CompanyNumber
                tax_reference_number     TEXT,                                   -- the company's (Globals.strTaxReferenceNumber)
                directive                INTEGER,                                -- legacy TaxDirective (0/1)
                directive_number         TEXT,                                   -- legacy TaxDirectiveNumber
                fixed_rate_income        TEXT,                                   -- the directive's fixed rate (employee.tax_directive_pct); the legacy INSERT block :6246 maps TaxDirective into the FixedRateIncome column (shifted VALUES, E-defect family)
                voluntary_over_deduction INTEGER,                                -- legacy VoluntaryTaxOverDeduction (0/1)
                country_code             TEXT,                                   -- legacy CountryCode (employee.country_code; the legacy INSERT block puts TaxDirectiveNumber there, same shifted block)
                periods_in_tax_year      INTEGER,                                -- the cycle's periods_per_annum (:6246)
                periods_worked           INTEGER,                                -- distinct pay dates with rows in the year (PayPeriodWorkedFromTaxRun, :4997)
                signed_off_by            TEXT,                                   -- MarkFinal's signer (who/when is also in the audit event row)
                signed_off_utc           TEXT,                                   -- Audit.TimestampFormat text
                UNIQUE (tax_year, employee_id)
            );
            CREATE INDEX IF NOT EXISTS irp5_certificate_by_number ON irp5_certificate (tax_year, certificate_number);

            -- The code totals on one certificate (the legacy tblIncomeSources / tblDeductions /
            -- tblTax rows; the section CHECK mirrors those three tables). Grouped per irp5_code
            -- over the year - the legacy's code-family consolidation (:5100-5200, 3601+3603+3607+
            -- 3610 into 3601 etc.) is a later slice; the raw codes ride here unchanged.
            CREATE TABLE IF NOT EXISTS irp5_certificate_line (
                id             INTEGER PRIMARY KEY,
                certificate_id INTEGER NOT NULL REFERENCES irp5_certificate (id) ON DELETE CASCADE,
                section        TEXT    NOT NULL CHECK (section IN ('income', 'deduction', 'tax')),   -- income = earnings detail, deduction = deductions detail, tax = tax detail
                irp5_code      INTEGER NOT NULL,
                description    TEXT,
                total          NUMERIC NOT NULL                                              -- money, read back as decimal (C-05)
            );
            CREATE INDEX IF NOT EXISTS irp5_certificate_line_by_cert ON irp5_certificate_line (certificate_id);

            -- The year's certificate-number series (the legacy tblAllocatedNumbers). One row per
            -- allocated (year, employee); the next free number is max(certificate_number)+1.
            CREATE TABLE IF NOT EXISTS irp5_allocated_number (
                id                 INTEGER PRIMARY KEY,
                tax_year           INTEGER NOT NULL,
                employee_id        INTEGER NOT NULL,
                certificate_number INTEGER NOT NULL,
                UNIQUE (tax_year, employee_id),
                UNIQUE (tax_year, certificate_number)
            );
            """),
        (29, """
            CREATE TABLE IF NOT EXISTS statutory_run (
                id           INTEGER PRIMARY KEY,
                kind         TEXT    NOT NULL CHECK (kind IN ('easyfile', 'uif', 'emp201', 'emp501', 'coid', 'bankfile')),
                tax_year     INTEGER,                                        -- TaxYear ending year (files with a tax year)
                period       TEXT,                                           -- 'yyyy-MM' month or 'yyyy-MM-dd' pay date
                live         INTEGER NOT NULL DEFAULT 0 CHECK (live IN (0, 1)),  -- 0 = TEST file, 1 = LIVE submission
                file_name    TEXT    NOT NULL,                               -- the file as written (name, not a server path)
                sha256       TEXT    NOT NULL,                               -- lowercase hex of the bytes as written
                record_count INTEGER,                                        -- records in the file (writer's count)
                total_amount NUMERIC,                                       -- money, read back as decimal (C-05)
                actor        TEXT    NOT NULL,                               -- who generated it (store actor)
                at_utc       TEXT    NOT NULL                                -- Audit.TimestampFormat text
            );
            CREATE INDEX IF NOT EXISTS statutory_run_by_kind ON statutory_run (kind, id);

            """ + AuditTriggerCreateFor(StatutoryRunTables)),
        (30, """
            ALTER TABLE irp5_certificate ADD COLUMN legacy_number TEXT;                    -- tblInformation.IRP5Number, trimmed
            ALTER TABLE irp5_certificate ADD COLUMN legacy_id INTEGER;                     -- tblInformation.LinkedEmployee (the legacy employee id)
            ALTER TABLE irp5_certificate ADD COLUMN diplomatic_indemnity INTEGER;          -- tblInformation.DiplomaticIndemnity (0/1)
            ALTER TABLE irp5_certificate ADD COLUMN employer_postal_address TEXT;
            ALTER TABLE irp5_certificate ADD COLUMN employer_postal_code TEXT;
            ALTER TABLE irp5_certificate ADD COLUMN age INTEGER;
            ALTER TABLE irp5_certificate ADD COLUMN employee_address TEXT;
            ALTER TABLE irp5_certificate ADD COLUMN employee_postal_code TEXT;
            ALTER TABLE irp5_certificate ADD COLUMN bank_account_type TEXT;
            ALTER TABLE irp5_certificate ADD COLUMN bank_account_number TEXT;
            ALTER TABLE irp5_certificate ADD COLUMN bank_branch_number TEXT;
            ALTER TABLE irp5_certificate ADD COLUMN bank_account_holder_name TEXT;
            ALTER TABLE irp5_certificate ADD COLUMN bank_account_holder_relationship TEXT;
            ALTER TABLE irp5_certificate ADD COLUMN employment_tax_incentive INTEGER;
            ALTER TABLE irp5_certificate ADD COLUMN bank_name TEXT;
            ALTER TABLE irp5_allocated_number ADD COLUMN legacy_number TEXT;               -- tblAllocatedNumbers.IRP5Number verbatim

            CREATE TABLE IF NOT EXISTS irp5_certificate_line_v30 (
                id               INTEGER PRIMARY KEY,
                certificate_id   INTEGER NOT NULL REFERENCES irp5_certificate (id) ON DELETE CASCADE,
                section          TEXT    NOT NULL CHECK (section IN ('income', 'gross', 'deduction', 'tax')),   -- tblIncomeSources, tblGrossIncome, tblDeductions, tblTax
                irp5_code        INTEGER NOT NULL,
                description      TEXT,
                rfi              INTEGER,                                                   -- tblIncomeSources.RFI 'T'/'F' as 1/0, NULL elsewhere
                clearance_number TEXT,                                                      -- tblDeductions.ClearanceNumber
                total            NUMERIC NOT NULL                                           -- money, read back as decimal (C-05)
            );
            INSERT INTO irp5_certificate_line_v30 (id, certificate_id, section, irp5_code, description, total)
                SELECT id, certificate_id, section, irp5_code, description, total FROM irp5_certificate_line;
            DROP TABLE irp5_certificate_line;
            ALTER TABLE irp5_certificate_line_v30 RENAME TO irp5_certificate_line;
            CREATE INDEX IF NOT EXISTS irp5_certificate_line_by_cert ON irp5_certificate_line (certificate_id);

            -- tblIT3AllocatedReasonCodes: the reason code the screen allocated per employee and year (:1143-1150).
            CREATE TABLE IF NOT EXISTS it3_reason_code (
                id          INTEGER PRIMARY KEY,
                tax_year    INTEGER NOT NULL,
                employee_id INTEGER NOT NULL REFERENCES employee (id),
                reason_code TEXT    NOT NULL,
                UNIQUE (tax_year, employee_id)
            );

            """ + AuditTriggerCreateFor(CertificateTables)),
        (31, """
            CREATE TABLE IF NOT EXISTS year_end_step (
                id       INTEGER PRIMARY KEY,
                tax_year INTEGER NOT NULL,                              -- TaxYear ending year (the picker's year)
                step     INTEGER NOT NULL CHECK (step BETWEEN 1 AND 10), -- the checklist number, 1..10
                done_by  TEXT,                                           -- the signed-in actor who ticked it
                done_utc TEXT,                                           -- Audit.TimestampFormat text, like every audit timestamp
                UNIQUE (tax_year, step)
            );
            """),
        (32, """
            DROP TRIGGER IF EXISTS audit_rule_switch_insert;
            DROP TRIGGER IF EXISTS audit_rule_switch_update;
            DROP TRIGGER IF EXISTS audit_rule_switch_delete;

            CREATE TABLE rule_switch_v32 (
                id                 INTEGER PRIMARY KEY,
                defect_id          TEXT    NOT NULL CHECK (defect_id GLOB 'E-[0-9][0-9]'),   -- any registered defect ID (#656): the catalogue decides which IDs exist
                effective_tax_year INTEGER NOT NULL,                                          -- TaxYear ending year, inclusive from this year
                signed_off_by      TEXT,                                                      -- the accountant who signed the before-and-after report
                signed_off_note    TEXT,                                                      -- which report / decision the sign-off refers to
                signed_off_utc     TEXT,                                                      -- Audit.TimestampFormat text, like every audit timestamp
                signoff_id         INTEGER,                                                   -- correction_signoff.id once that table lands (the REFERENCES clause arrives with its migration)
                UNIQUE (defect_id, effective_tax_year)
            );
            INSERT INTO rule_switch_v32 (id, defect_id, effective_tax_year, signed_off_by, signed_off_note, signed_off_utc)
                SELECT id, defect_id, effective_tax_year, signed_off_by, signed_off_note, signed_off_utc FROM rule_switch;
            DROP TABLE rule_switch;
            ALTER TABLE rule_switch_v32 RENAME TO rule_switch;

            """ + AuditTriggerCreateFor(RuleSwitchTablesV32)),
        (33, """
            CREATE TABLE IF NOT EXISTS correction_signoff (
                id               INTEGER PRIMARY KEY,
                level            TEXT    NOT NULL CHECK (level IN ('product', 'company')),    -- the two levels of the human sign-off ruling
                tax_year         INTEGER NOT NULL,                                            -- TaxYear ending year the report covers
                defect_ids       TEXT    NOT NULL,                                            -- the E-nn IDs the report covers, comma-separated and sorted ('E-04,E-11')
                report_sha256    TEXT    NOT NULL CHECK (length(report_sha256) = 64),         -- SHA-256 hex of the report document as issued
                report_file_name TEXT,                                                        -- convenience only: the hash is the identity
                signer_name      TEXT    NOT NULL,                                             -- the accountant who signed it
                signer_role      TEXT    NOT NULL,                                             -- in what capacity they signed
                note             TEXT,                                                         -- what they said when signing
                signed_utc       TEXT    NOT NULL,                                             -- Audit.TimestampFormat text, like every audit timestamp
                recorded_by      TEXT    NOT NULL                                              -- who entered the sign-off in V9
            );

            -- A signature is never edited. Named guard_* (not audit_*): the #77 tripwire test treats
            -- every audit_* trigger as row-serialising and this one writes no JSON.
            CREATE TRIGGER IF NOT EXISTS guard_correction_signoff_no_update BEFORE UPDATE ON correction_signoff BEGIN
                SELECT RAISE(ABORT, 'correction_signoff is append-only: a sign-off is superseded by a new row, never edited');
            END;

            """ + AuditTriggerCreateFor(CorrectionSignOffTables)),
        (34, """
            CREATE TABLE IF NOT EXISTS bargaining_council_setup (
                id           INTEGER PRIMARY KEY,
                name         TEXT NOT NULL,                          -- the council field key the screen writes (SYS_tblFBCSetup.Name)
                code         TEXT,                                   -- the mapped definition's code, Left(item, 4); the hours key holds the hours here too
                type         TEXT,                                   -- the mapped definition's Type string - the join to payroll_detail_earning/deduction
                legacy_order INTEGER                               -- position in the legacy table, 0-based (the screens list rows in this order)
            );
            CREATE INDEX IF NOT EXISTS bargaining_council_setup_by_name ON bargaining_council_setup (name);

            """ + AuditTriggerCreateFor(BargainingCouncilSetupTables)),
        (35, """
            CREATE TABLE IF NOT EXISTS bargaining_fee_band (
                id                  INTEGER PRIMARY KEY,
                membership_fee      NUMERIC NOT NULL,                       -- c.pay MemberShipFee (Jet DOUBLE; money, so decimal)
                effective_date      TEXT    NOT NULL,                       -- 'yyyy-MM-dd'; the legacy EffectiveDate (Jet TIMESTAMP)
                number_of_employees INTEGER NOT NULL,                       -- the band: rows apply when the flagged-employee count >= this
                legacy_order        INTEGER                                 -- position in the legacy table, 0-based (the "last row" pick)
            );

            """ + AuditTriggerCreateFor(BargainingFeeBandTables)),
        (36, """
            ALTER TABLE payroll_detail_earning ADD COLUMN coc INTEGER NOT NULL DEFAULT 0;   -- legacy COC BOOLEAN: 1 = the employer's own contribution (excluded from the UIF 8300 sum)

            DROP TRIGGER IF EXISTS audit_payroll_detail_earning_insert;
            DROP TRIGGER IF EXISTS audit_payroll_detail_earning_update;
            DROP TRIGGER IF EXISTS audit_payroll_detail_earning_delete;

            """ + AuditTriggerCreateFor(DetailEarningCocTables)),
        (37, """
            CREATE TABLE IF NOT EXISTS statutory_extras (
                id     INTEGER PRIMARY KEY,
                kind   TEXT NOT NULL CHECK (kind IN ('mibc')),   -- which export screen's extra data ('mibc' = frmMIBCExport)
                key    TEXT NOT NULL,                            -- the legacy registry value name (TechFundLevy, Apprentices, ...)
                value  TEXT,                                     -- the typed value as invariant decimal text (NULL = never entered = the legacy blank)
                UNIQUE (kind, key)
            );

            """ + AuditTriggerCreateFor(StatutoryExtrasTables)),
        (38, """
            ALTER TABLE company ADD COLUMN sdl_exempt_from TEXT;   -- first exempt month 'yyyy-MM' (E-08); NULL = SDL-liable
            """),
        (39, """
            CREATE TABLE IF NOT EXISTS tax_directive (
                id               INTEGER PRIMARY KEY,
                employee_id      INTEGER NOT NULL REFERENCES employee (id),  -- the employee the directive was issued for
                tax_year         INTEGER NOT NULL,                           -- TaxYear ending year it binds (engine TaxYear.ForDate)
                directive_number TEXT    NOT NULL,                           -- SARS's number; 'legacy' for the imported master percentages
                form             TEXT    CHECK (form IN ('IRP3a', 'IRP3b', 'IRP3c', 'IRP3s')),  -- NULL = no form stored (the legacy rows)
                kind             TEXT    NOT NULL CHECK (kind IN ('amount', 'percentage')),    -- the directive withholds a fixed amount or a percentage
                value            NUMERIC,                                    -- the amount (money, decimal) or the percentage number
                irp5_code        INTEGER,                                    -- the IRP5 source code the directive applies to (guide p.20-23)
                issued_on        TEXT,                                       -- 'yyyy-MM-dd' like every store date; NULL = unknown
                note             TEXT,                                       -- free text (the reason SARS gives, amendments)
                UNIQUE (employee_id, tax_year, directive_number)             -- a re-import's replace of the 'legacy' rows stays idempotent
            );

            """ + AuditTriggerCreateFor(TaxDirectiveTables)),
        (40, """
            ALTER TABLE tax_directive ADD COLUMN ended_on TEXT;      -- the date the directive stopped applying (NULL = running); 'yyyy-MM-dd' like every store date

            DROP TRIGGER IF EXISTS audit_tax_directive_insert;
            DROP TRIGGER IF EXISTS audit_tax_directive_update;
            DROP TRIGGER IF EXISTS audit_tax_directive_delete;

            """ + AuditTriggerCreateFor(TaxDirectiveEndedTables)),
        (41, """
            CREATE TABLE IF NOT EXISTS eti_payroll (
                id              INTEGER PRIMARY KEY,
                legacy_id       INTEGER,                                      -- legacy row identity (the Jet table has no key; kept for re-imports)
                employee_id     INTEGER   NOT NULL REFERENCES employee (id), -- legacy LinkedEmployee
                pay_date        TEXT,                                       -- legacy PayDate TIMESTAMP -> 'yyyy-MM-dd'
                total_earnings  NUMERIC,                                    -- legacy TotalEarnings (Jet DOUBLE; money, so decimal)
                tax_incentive   NUMERIC                                     -- legacy TaxIncentive (Jet DOUBLE; the month's incentive amount)
            );
            CREATE INDEX IF NOT EXISTS eti_payroll_by_employee ON eti_payroll (employee_id);

            """ + AuditTriggerCreateFor(EtiPayrollTables)),
    };
}
