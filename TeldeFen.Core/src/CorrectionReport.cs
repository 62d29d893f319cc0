using TeldeFen.Engine;
using TeldeFen.Importer;
using TeldeFen.Store;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace TeldeFen.Core;

/// <summary>
/// Recomputes one correction, or several switched together, for every historical period of
/// a tax year. Each run is computed once with the rule <b>off</b> and once with it <b>on</b>,
/// and the per-figure arithmetic deltas are collated. This is a report only: nothing is
/// written.
///
/// <para>
/// It uses the engine's compute path twice per pair. PayeInputQueries.ForPayDate builds the
/// PAYE input, and PayeCalculator.Calculate runs once against the legacy arithmetic and once
/// against the corrections under review. The tax tables are loaded from the company file. A
/// pair whose tax year has no tables there is recorded as skipped with its reason and is not
/// recomputed.
/// </para>
///
/// <para>
/// One pair is an employee and a pay date (see <see cref="Run"/>). The rows are also collated
/// per employee and per figure kind, with a company grand total of PAYE and every skipped pair
/// with its reason. <see cref="ToMarkdown"/> renders all of these. <see cref="ToCsv"/> is a
/// projection of <see cref="Rows"/>: the <c>employee_number,pay_date,kind,off,on,delta</c>
/// header, then one line per row in Rows' own order.
/// </para>
/// </summary>
public sealed class CorrectionReport
{
    /// <summary>The built-in defect ids whose correction is switched by the engine:
    /// E-01 through E-14, in register order.</summary>
    public static readonly IReadOnlyList<string> SwitchTableDefectIds =
        Enumerable.Range(1, 14).Select(n => string.Format(CultureInfo.InvariantCulture, "E-{0:00}", n)).ToList();

    /// <summary>Every defect id this report accepts. These are the catalogue's ids
    /// (<see cref="CorrectionCatalogue.All"/>) when the catalogue is loaded, otherwise the
    /// built-in E-01..E-14 list, in ascending ordinal order.</summary>
    private static readonly IReadOnlyList<string> RegisteredIds = CorrectionCatalogue.All.Count > 0
        ? CorrectionCatalogue.All.Select(e => e.Id).OrderBy(id => id, StringComparer.Ordinal).ToList()
        : SwitchTableDefectIds;

    /// <summary>The per-pair figure rows (PAYE, bonus tax, annual equivalent) as the engine
    /// computed them. Compute sets them. On a constructed report they are null, and Rows is then
    /// built from Cells.</summary>
    private IReadOnlyList<CorrectionRow>? FigureRows { get; init; }

    /// <summary>The name guard. An employee number that contains one of the employees' first or
    /// last names is printed as "#" + id. Null guards nothing.</summary>
    private Regex? NameGuard { get; init; }

    /// <summary>The text an employee is printed under. A company-level row (no employee number)
    /// prints as "(company)". An employee number the name guard matches prints as "#" +
    /// employee id. Any other employee number prints as it is.</summary>
    private string Printed(long? employeeId, string? employeeNumber)
    {
        if (employeeNumber is null)
        {
            return "(company)";                 // company-level figure
        }

        // The "#" + id form only applies when both an id and a guard exist. A guarded number with
        // no id prints as it is, since there is no id to print in its place.
        return employeeId is { } id && NameGuard?.IsMatch(employeeNumber) == true
            ? "#" + id.ToString(CultureInfo.InvariantCulture)
            : employeeNumber;
    }

    /// <summary>Recompute <paramref name="defectId"/> across every tax_run pair whose
    /// pay date lies in <paramref name="taxYear"/>. An unknown id throws ArgumentException
    /// (see <see cref="NormalizeDefectId"/>).</summary>
    public static CorrectionReport Run(CompanyStore store, string defectId, int taxYear)
    {
        ArgumentNullException.ThrowIfNull(store);
        var id = NormalizeDefectId(defectId);
        var named = new[] { id };
        // Run and RunCombined with a single id can differ, because one uses Only and the other
        // uses Of.
        return Compute(store, named, CorrectionsFor(id), taxYear);
    }

    /// <summary>Recompute several defect ids switched together. The ids are normalized,
    /// de-duplicated, put in ordinal order and switched through
    /// <see cref="CompanyCorrections.Of"/>.</summary>
    /// <exception cref="ArgumentException"><paramref name="defectIds"/> is empty, or it names an
    /// unknown id.</exception>
    public static CorrectionReport RunCombined(CompanyStore store, IReadOnlyList<string> defectIds, int taxYear)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(defectIds);
        // Normalising runs first, so "e07" and "E-07" collapse into one id before de-duplication.
        // Any unknown id throws before the empty check is reached.
        var ids = defectIds.Select(NormalizeDefectId).Distinct(StringComparer.Ordinal).OrderBy(id => id, StringComparer.Ordinal)
            .ToList();
        if (ids.Count == 0)
        {
            throw new ArgumentException("a combined correction report needs at least one defect id (E-nn)",
                nameof(defectIds));
        }

        // The combined path takes its engine configuration from CompanyCorrections.Of, while Run
        // uses Only(id) for a single id.
        return Compute(store, ids, CompanyCorrections.Of(ids).Engine, taxYear);
    }

    /// <summary>The recomputation that <see cref="Run(CompanyStore, string, int)"/> and
    /// <see cref="RunCombined"/> share. DefectId holds the ids joined by ", ".</summary>
    private static CorrectionReport Compute(CompanyStore store, IReadOnlyList<string> defectIds, Corrections onCorrections, int taxYear)
    {
        // The report's own TaxYear sets the query range, while each pair's tables come from the
        // engine's TaxYear.ForDate.
        var year = new TaxYear(taxYear);

        // The pairs: one row per employee per pay date in the year, ordered by pay date, then
        // employee number.
        var pairs = new List<(long EmployeeId, string EmployeeNumber, DateOnly PayDate)>();
        using (var command = store.Connection.CreateCommand())
        {
            // DISTINCT collapses several tax runs on the same date into one pair. The trailing
            // employee_id in the ORDER BY keeps the order stable when two employees share a
            // number.
            command.CommandText = """
                                  SELECT DISTINCT t.employee_id, e.employee_number, t.pay_date
                                  FROM tax_run AS t
                                  JOIN employee AS e ON e.id = t.employee_id
                                  WHERE t.pay_date >= $from AND t.pay_date <= $to
                                  ORDER BY t.pay_date, e.employee_number, t.employee_id
                                  """;
            // Dates are bound as ISO yyyy-MM-dd text, so the string comparison in SQL orders the
            // same way the dates do, and both ends of the range are inclusive.
            command.Parameters.AddWithValue("$from", year.Start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("$to", year.End.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                pairs.Add((reader.GetInt64(0), reader.GetString(1),
                    DateOnly.ParseExact(reader.GetString(2), "yyyy-MM-dd", CultureInfo.InvariantCulture)));
            }
        }

        var nameGuard = BuildNameGuard(store);

        var cells = new List<CorrectionCell>(pairs.Count);
        // The capacity assumes three figure rows per pair: PAYE, bonus tax and annual equivalent.
        var rows = new List<CorrectionRow>(pairs.Count * 3);
        var skipped = new List<CorrectionSkip>();
        var tablesByYear = new Dictionary<int, TaxTables>();
        using var queries = new PayeInputQueries(store);
        foreach (var (employeeId, employeeNumber, payDate) in pairs)
        {
            try
            {
                var input = queries.ForPayDate(employeeId, payDate);
                // The tables are chosen by the pay date's own tax year, not by the requested year.
                // The cache means each year's tables are loaded once per report.
                var tables = Tables(store, TeldeFen.Engine.TaxYear.ForDate(payDate), tablesByYear);
                var off = PayeCalculator.Calculate(input, tables);                                      // legacy arithmetic (correction OFF)
                // Both calculations share one input and one set of tables, and only Corrections
                // differs. Every delta therefore comes from the switched rules alone.
                var on = PayeCalculator.Calculate(input with { Corrections = onCorrections }, tables);  // corrected reading (correction ON)
                // Cells and rows are added only after both calculations succeed. A failing pair
                // therefore adds nothing to Cells, Totals or Rows, only a Skipped entry.
                cells.Add(new CorrectionCell(employeeId, employeeNumber, payDate, off.Paye, on.Paye));
                rows.Add(new CorrectionRow(employeeId, employeeNumber, payDate, "Paye", off.Paye, on.Paye));
                rows.Add(new CorrectionRow(employeeId, employeeNumber, payDate, "BonusTax", off.BonusTax, on.BonusTax));
                rows.Add(new CorrectionRow(employeeId, employeeNumber, payDate, "AnnualEquivalent",
                    off.AnnualEquivalent, on.AnnualEquivalent));
            }
            catch (Exception exception) when (exception is BracketGapException
                                                           or NotSupportedException
                                                           or InvalidOperationException)
            {
                skipped.Add(new CorrectionSkip(employeeId, employeeNumber, payDate, exception.Message));
            }
        }

        // The PAYE grand totals per employee and for the company.
        var totals = cells.GroupBy(c => (c.EmployeeId, c.EmployeeNumber))
            .Select(g => new CorrectionEmployeeTotal(g.Key.EmployeeId, g.Key.EmployeeNumber, g.Sum(c => c.PayeOff), g.Sum(c => c.PayeOn)))
            .OrderBy(t => t.EmployeeNumber, StringComparer.Ordinal).ThenBy(t => t.EmployeeId)
            .ToList();
        // The company total adds up the per-employee totals, so a skipped pair contributes nothing
        // to either side.
        var company = new CorrectionCompanyTotal(totals.Sum(t => t.PayeOff), totals.Sum(t => t.PayeOn));

        // The statutory figures of every switched defect whose catalogue area is Statutory. For a
        // PAYE-only defect this is empty.
        var statutoryRows = defectIds.Where(id => CorrectionCatalogue.Find(id)?.Area == CorrectionArea.Statutory)
            .SelectMany(id => StatutoryFigures(store, year, id, skipped)).ToList();

        // On a computed report, the figure rows and name guard are set here. A report built by
        // other code leaves both null.
        return new CorrectionReport
        {
            DefectId = string.Join(", ", defectIds),    // the single id for Run; the ids joined ", " for RunCombined
            DefectIds = defectIds,
            TaxYear = taxYear,
            Cells = cells,
            FigureRows = rows,
            NameGuard = nameGuard,
            Totals = totals,
            Company = company,
            Skipped = skipped,
            StatutoryRows = statutoryRows,
        };
    }

    /// <summary>Every figure row, followed by the statutory rows. On a constructed report, which
    /// has no figure rows, the PAYE rows are built from Cells in pay-date and employee-number
    /// order.</summary>
    public IReadOnlyList<CorrectionRow> Rows
    {
        get
        {
            // Computed reports keep the engine's order: pay date, then employee number, with three
            // kinds per pair. Constructed reports rebuild only PAYE rows, so KindTotals and the
            // CSV then show a single "Paye" kind plus any statutory rows.
            return FigureRows is not null
                ? [.. FigureRows, .. StatutoryRows]
                : [
                    .. Cells
                        .OrderBy(c => c.PayDate).ThenBy(c => c.EmployeeNumber, StringComparer.Ordinal).ThenBy(c => c.EmployeeId)
                        .Select(c => new CorrectionRow(c.EmployeeId, c.EmployeeNumber, c.PayDate, "Paye", c.PayeOff, c.PayeOn)),
                    .. StatutoryRows,
                ];
        }
    }

    /// <summary>The grand total of each figure kind over <see cref="Rows"/>, in ordinal kind
    /// order.</summary>
    public IReadOnlyList<CorrectionKindTotal> KindTotals =>
        Rows.GroupBy(r => r.Kind, StringComparer.Ordinal)
            .Select(g => new CorrectionKindTotal(g.Key, g.Sum(r => r.Off), g.Sum(r => r.On)))
            .OrderBy(t => t.Kind, StringComparer.Ordinal)
            .ToList();

    /// <summary>The pairs the engine could not recompute (bracket gap, no tables), each with its
    /// reason and its period.</summary>
    public required IReadOnlyList<CorrectionSkip> Skipped { get; init; }

    /// <summary>The defect id as written. For a combined report, the ids joined by ", ".</summary>
    public required string DefectId { get; init; }

    /// <summary>Every switched defect id, in ordinal order. It is empty on a constructed report,
    /// which the Markdown output treats as a report on DefectId alone.</summary>
    public IReadOnlyList<string> DefectIds { get; init; } = [];

    public required int TaxYear { get; init; }

    /// <summary>The PAYE recomputation, one cell per employee and pay date.</summary>
    public required IReadOnlyList<CorrectionCell> Cells { get; init; }

    /// <summary>The per-employee grand totals, one row per employee, in employee-number order.</summary>
    public required IReadOnlyList<CorrectionEmployeeTotal> Totals { get; init; }

    /// <summary>The PAYE grand total over the whole report.</summary>
    public required CorrectionCompanyTotal Company { get; init; }

    /// <summary>The statutory figure rows (SDL per month, certificate code lines) of the
    /// switched Statutory-area defects.</summary>
    internal IReadOnlyList<CorrectionRow> StatutoryRows { get; init; } = [];

    /// <summary>The Markdown report. It has a heading, the scope line, the switch note where
    /// there is one and the company total. Then come the tables per employee, per figure kind,
    /// per period and per figure, the statutory figures, and the pairs that were not
    /// recomputed.</summary>
    public string ToMarkdown()
    {
        var year = new TaxYear(TaxYear);
        var sb = new StringBuilder();
        sb.Append("# Correction report — ").Append(DefectId).Append(", tax year ")
            .Append(TaxYear.ToString(CultureInfo.InvariantCulture)).Append('\n');
        sb.Append('\n');
        sb.Append("Tax year ").Append(year.Start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append(" to ")
            .Append(year.End.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
            .Append(": every employee/pay-date pair with a tax run, recomputed with the ").Append(DefectId)
            .Append(DefectIds.Count > 1
                ? " rule changes **off** (the legacy arithmetic) and **on** (every one of them switched together, the corrected reading)"
                : " rule change **off** (the legacy arithmetic) and **on** (the corrected reading)")
            .Append(", in memory. Nothing was written.\n");

        // A constructed report has an empty DefectIds, so the note is worked out from DefectId
        // alone.
        var note = SwitchNote(DefectIds.Count > 0 ? DefectIds : new[] { DefectId });
        if (note is not null)
        {
            sb.Append('\n').Append("> ").Append(note).Append('\n');
        }

        sb.Append('\n');
        sb.Append("Company total: **").Append(Num(Company.PayeOff)).Append("** off, **").Append(Num(Company.PayeOn))
            .Append("** on — delta **").Append(Num(Company.Delta)).Append("**\n");
        sb.Append('\n');

        sb.Append("## Totals per employee\n\n");
        sb.Append("| employee | PAYE off | PAYE on | delta |\n|---|---:|---:|---:|\n");
        foreach (var total in Totals)
        {
            sb.Append("| ").Append(Printed(total.EmployeeId, total.EmployeeNumber))
                .Append(" | ").Append(Num(total.PayeOff))
                .Append(" | ").Append(Num(total.PayeOn))
                .Append(" | ").Append(Num(total.Delta)).Append(" |\n");
        }

        sb.Append("\n## Totals per figure kind\n\n");
        sb.Append("| kind | off | on | delta |\n|---|---:|---:|---:|\n");
        foreach (var kindTotal in KindTotals)
        {
            sb.Append("| ").Append(kindTotal.Kind)
                .Append(" | ").Append(Num(kindTotal.Off))
                .Append(" | ").Append(Num(kindTotal.On))
                .Append(" | ").Append(Num(kindTotal.Delta)).Append(" |\n");
        }

        sb.Append("\n## Per period (PAYE)\n\n");
        sb.Append("| employee | pay date | PAYE off | PAYE on | delta |\n|---|---|---:|---:|---:|\n");
        foreach (var cell in Cells)
        {
            sb.Append("| ").Append(Printed(cell.EmployeeId, cell.EmployeeNumber))
                .Append(" | ").Append(cell.PayDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
                .Append(" | ").Append(Num(cell.PayeOff))
                .Append(" | ").Append(Num(cell.PayeOn))
                .Append(" | ").Append(Num(cell.Delta)).Append(" |\n");
        }

        sb.Append("\n## Per figure\n\n");
        sb.Append("| employee | pay date | kind | off | on | delta |\n|---|---|---|---:|---:|---:|\n");
        // SDL and certificate rows have their own section below. They are filtered out here so
        // they are not listed twice.
        foreach (var row in Rows.Where(r => r.Kind != "Sdl" && r.Kind != "CertificateLine"))
        {
            sb.Append("| ").Append(Printed(row.EmployeeId, row.EmployeeNumber))
                .Append(" | ").Append(row.Period.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
                .Append(" | ").Append(row.Kind)
                .Append(" | ").Append(Num(row.Off))
                .Append(" | ").Append(Num(row.On))
                .Append(" | ").Append(Num(row.Delta)).Append(" |\n");
        }

        if (StatutoryRows.Count > 0)
        {
            sb.Append("\n## Statutory figures\n\n");
            sb.Append("The figures this defect moves are statutory, not PAYE: the SDL line of the EMP201 declaration for each calendar month (a **company** figure, so the employee column says so) and the IRP5 code lines of each employee's certificate for the year, at the tax-year end.\n\n");
            sb.Append("| kind | period | employee | code | off | on | delta |\n|---|---|---|---|---:|---:|---:|\n");
            foreach (var row in StatutoryRows)
            {
                sb.Append("| ").Append(row.Kind)
                    .Append(" | ").Append(row.Period.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
                    .Append(" | ").Append(row.EmployeeNumber is null ? "company" : Printed(row.EmployeeId, row.EmployeeNumber))
                    .Append(" | ").Append(row.Code?.ToString(CultureInfo.InvariantCulture) ?? "-")
                    .Append(" | ").Append(Num(row.Off))
                    .Append(" | ").Append(Num(row.On))
                    .Append(" | ").Append(Num(row.Delta)).Append(" |\n");
            }
        }

        if (Skipped.Count > 0)
        {
            sb.Append("\n## Not recomputed\n\n");
            sb.Append("| employee | pay date | reason |\n|---|---|---|\n");
            foreach (var skip in Skipped)
            {
                sb.Append("| ").Append(Printed(skip.EmployeeId, skip.EmployeeNumber))
                    .Append(" | ").Append(skip.PayDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
                    .Append(" | ").Append(skip.Reason.Replace("|", " ", StringComparison.Ordinal)).Append(" |\n");
            }
        }

        return sb.ToString();
    }

    /// <summary>The CSV projection of <see cref="Rows"/>: a header line, then one line per
    /// row.</summary>
    public string ToCsv()
    {
        var sb = new StringBuilder();
        // The header is fixed and the period goes in the pay_date column, so for statutory rows it
        // holds the month end or year end date.
        sb.Append("employee_number,pay_date,kind,off,on,delta\n");
        foreach (var row in Rows)
        {
            sb.Append(Csv(Printed(row.EmployeeId, row.EmployeeNumber))).Append(',')
                .Append(row.Period.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append(',')
                .Append(Csv(row.Kind)).Append(',')
                .Append(Num(row.Off)).Append(',')
                .Append(Num(row.On)).Append(',')
                .Append(Num(row.Delta)).Append('\n');
        }

        return sb.ToString();
    }

    /// <summary>Normalize and validate <paramref name="defectId"/>. The id is trimmed and
    /// upper-cased, and the missing hyphen of an "E07" spelling is inserted. An id that is not
    /// registered throws ArgumentException.</summary>
    public static string NormalizeDefectId(string defectId)
    {
        ArgumentNullException.ThrowIfNull(defectId);
        var id = defectId.Trim().ToUpperInvariant();
        // Any id beginning with 'E' but lacking the hyphen gets one, for example "e07" becomes
        // "E-07". The exact spelling must still be registered, so "E7" becomes "E-7" and is
        // rejected.
        if (id.StartsWith('E') && !id.StartsWith("E-", StringComparison.Ordinal))
        {
            id = "E-" + id[1..];
        }

        // Registration is checked after normalising, so the error message quotes the caller's
        // original text while the returned id is the canonical one.
        if (!RegisteredIds.Contains(id, StringComparer.Ordinal))
        {
            throw new ArgumentException(
                string.Format(CultureInfo.InvariantCulture, "'{0}' is not a known defect id (expected one of {1})", defectId, string.Join(", ", RegisteredIds)),
                nameof(defectId));
        }

        return id;
    }

    /// <summary>The single-defect engine configuration for a defect id, taken from
    /// CompanyCorrections.Only(defectId).</summary>
    public static Corrections CorrectionsFor(string defectId) => CompanyCorrections.Only(defectId).Engine;

    /// <summary>A pair's tax tables from the company file, cached per tax year (keyed by its
    /// ending year). A tax year without tax rules throws MissingTaxYearException.</summary>
    private static TaxTables Tables(CompanyStore store, TaxYear year, Dictionary<int, TaxTables> cache)
    {
        // The cache key is the tax year's ending year, which is the same value the
        // tax_rules.tax_year column is queried by.
        if (cache.TryGetValue(year.EndingYear, out var tables))
        {
            return tables;
        }

        using (var check = store.Connection.CreateCommand())
        {
            check.CommandText = "SELECT EXISTS(SELECT 1 FROM tax_rules WHERE tax_year = $year)";
            check.Parameters.AddWithValue("$year", year.EndingYear);
            // The existence check comes before loading, so a year with no rules raises
            // MissingTaxYearException with a readable reason instead of failing inside the loader.
            if (Convert.ToInt64(check.ExecuteScalar(), CultureInfo.InvariantCulture) == 0)
            {
                throw new MissingTaxYearException(
                    string.Format(CultureInfo.InvariantCulture, "the company file holds no tax rules for tax year {0:0000}", year.EndingYear));
            }
        }

        tables = TeldeFen.TaxRules.TaxTablesStore.Load(store, year);
        cache[year.EndingYear] = tables;
        return tables;
    }

    /// <summary>The note that says which figures the switched arithmetic moves. It is null when
    /// some switched defect has an engine rule change.</summary>
    private static string? SwitchNote(IReadOnlyList<string> defectIds)
    {
        // A single Statutory-area defect moves the statutory figures rather than PAYE. E-08's SDL
        // rule is written, so its month lines move only for a company that has declared the
        // exemption.
        if (defectIds.Count == 1 && CorrectionCatalogue.Find(defectIds[0])?.Area == CorrectionArea.Statutory)
        {
            var statutoryId = defectIds[0];
            // E-08 is the one Statutory id whose rule changes figures. For any other Statutory id,
            // both sides are stated to be today's arithmetic.
            var note = string.Equals(statutoryId, "E-08", StringComparison.Ordinal)
                ? "Its SDL rule IS written (E-08, docs/corrections/E-08.md): the SDL month lines move only for a company that has declared the exemption (company setup, company.sdl_exempt_from); a company that has not declared it shows the legacy 1 % on both sides and a 0.00 delta."
                : "Its corrected rule is not written yet, so both sides of this report are today's arithmetic and every delta is 0.00.";
            return statutoryId + " acts on statutory figures, not on PAYE: the SDL month lines and the certificate code lines under \"Statutory figures\" below. " + note;
        }

        // The note appears only when every switched id either has no engine configuration or maps
        // to Corrections.None. If any one id changes the engine, null is returned and no "every
        // delta is 0.00" claim is printed.
        if (!defectIds.All(id => !RegisteredIds.Contains(id, StringComparer.Ordinal) || CorrectionsFor(id) == Corrections.None))
        {
            return null;
        }

        return string.Join(", ", defectIds) + " " + (defectIds.Count == 1 ? "has" : "have")
            + " no engine rule change yet (see TeldeFen.Engine.Corrections), so both sides of this report are today's arithmetic and every delta is 0.00.";
    }

    /// <summary>A money figure with two decimals, in invariant culture.</summary>
    private static string Num(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>Builds a whole-word, case-insensitive alternation. It holds every employee's
    /// trimmed first and last name of 3 or more characters, and every run of 3 or more letters
    /// within those names. The result is null when no name yields one.</summary>
    private static Regex? BuildNameGuard(CompanyStore store)
    {
        // A set de-duplicates names shared by several employees. The ordinal ordering gives the
        // alternation a stable order from run to run.
        var words = new SortedSet<string>(StringComparer.Ordinal);
        using (var command = store.Connection.CreateCommand())
        {
            command.CommandText = "SELECT first_name, last_name FROM employee";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                for (var column = 0; column < 2; column++)
                {
                    if (reader.IsDBNull(column))
                    {
                        continue;
                    }

                    var name = reader.GetString(column).Trim();
                    if (name.Length >= 3)
                    {
                        words.Add(name);
                    }

                    // Every run of 3+ letters is added as well as the whole name. A name like
                    // "Mary-Ann" then also guards "Mary" and "Ann" on their own, and short runs
                    // such as "Al" are never added, which keeps the guard from firing on common
                    // fragments.
                    foreach (Match match in Regex.Matches(name, @"\p{L}{3,}", RegexOptions.CultureInvariant))
                    {
                        words.Add(match.Value);
                    }
                }
            }
        }

        // With no name of 3+ letters, the guard is null and Printed leaves every employee number
        // unchanged.
        return words.Count == 0
            ? null
            : new Regex(
                @"(?<!\p{L})(?:" + string.Join("|", words.Select(Regex.Escape)) + @")(?!\p{L})",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>The CSV form of one field. It is quoted only when it holds a comma or a double
    /// quote, with quotes doubled inside. Otherwise it is written as it is, and null is written
    /// as empty.</summary>
    private static string Csv(string? field) =>
        field is not null && (field.Contains(',', StringComparison.Ordinal) || field.Contains('"', StringComparison.Ordinal))
            ? "\"" + field.Replace("\"", "\"\"", StringComparison.Ordinal) + "\""
            : field ?? string.Empty;

    /// <summary>The statutory rows. First comes the EMP201 SDL line of each month of the year, a
    /// company figure with no employee. Then come the IRP5 code lines of every employee with
    /// detail rows in the year, dated at the tax-year end.</summary>
    private static IReadOnlyList<CorrectionRow> StatutoryFigures(
        CompanyStore store, TaxYear year, string defectId, List<CorrectionSkip> skipped)
    {
        var rows = new List<CorrectionRow>();
        rows.AddRange(SdlMonthRows(store, year, defectId));
        rows.AddRange(CertificateLineRows(store, year, defectId, skipped));
        return rows;
    }

    /// <summary>The SDL line of every month of the year, off and on, dated at the month's last
    /// day.</summary>
    private static IEnumerable<CorrectionRow> SdlMonthRows(CompanyStore store, TaxYear year, string defectId)
    {
        // There are always 12 SDL rows, even for months with no payroll.
        for (var m = 0; m < 12; m++)
        {
            // Months are counted from the tax-year start. For a year starting 1 March, m = 0 to 11
            // gives March through February.
            var month = year.Start.AddMonths(m);
            // Off uses CompanyCorrections.None and on uses Only(defectId) for each id separately,
            // even in a combined report. Statutory deltas are therefore per defect, not combined.
            var off = Core.Statutory.Emp201.ForMonth(store, month.Year, month.Month, corrections: CompanyCorrections.None).Sdl;
            var on = Core.Statutory.Emp201.ForMonth(store, month.Year, month.Month, corrections: CompanyCorrections.Only(defectId)).Sdl;
            // The row is dated at the month's last day: for March, adding one month and
            // subtracting one day gives 31 March. It has no employee, so it prints as a company
            // row.
            yield return new CorrectionRow(null, null, month.AddMonths(1).AddDays(-1), "Sdl", off, on);
        }
    }

    /// <summary>The IRP5 lines: every code of either side of each employee's certificate, so that
    /// an added, removed or moved code shows. An employee whose certificate cannot be
    /// projected is skipped with its reason.</summary>
    private static IEnumerable<CorrectionRow> CertificateLineRows(
        CompanyStore store, TaxYear year, string defectId, List<CorrectionSkip> skipped)
    {
        foreach (var (employeeId, employeeNumber) in EmployeesWithDetailRows(store, year))
        {
            Core.Statutory.CertificateTotals off;
            Core.Statutory.CertificateTotals on;
            try
            {
                // Both certificate sides are projected before any row is yielded. If either fails,
                // the employee is skipped as a whole and dated at the year end.
                off = Core.Statutory.TaxYearTotals.For(store, year.EndingYear, employeeId, Core.Statutory.CertificatePeriod.Annual, corrections: CompanyCorrections.None);
                on = Core.Statutory.TaxYearTotals.For(store, year.EndingYear, employeeId, Core.Statutory.CertificatePeriod.Annual, corrections: CompanyCorrections.Only(defectId));
            }
            catch (Exception exception) when (exception is NotSupportedException or InvalidOperationException)
            {
                skipped.Add(new CorrectionSkip(employeeId, employeeNumber, year.End, exception.Message));
                continue;
            }

            // The codes from both sides are merged, so a code present on only one side still gets
            // a row with 0 on the other.
            foreach (var code in off.Lines.Select(l => l.Code)
                         .Concat(on.Lines.Select(l => l.Code)).Distinct().OrderBy(c => c))
            {
                yield return new CorrectionRow(
                    employeeId,
                    employeeNumber,
                    year.End,
                    "CertificateLine",
                    off.Lines.Where(l => l.Code == code).Sum(l => l.Total),
                    on.Lines.Where(l => l.Code == code).Sum(l => l.Total),
                    code);
            }
        }
    }

    /// <summary>Every employee with an earning, deduction or tax detail row in the year, in
    /// employee-number order.</summary>
    private static IEnumerable<(long EmployeeId, string EmployeeNumber)> EmployeesWithDetailRows(
        CompanyStore store, TaxYear year)
    {
        var result = new List<(long, string)>();
        using var command = store.Connection.CreateCommand();
        // An employee counts if they have a row in any one of the three detail tables within the
        // year's inclusive date range.
        command.CommandText = """
                              SELECT e.id, e.employee_number
                              FROM employee AS e
                              WHERE EXISTS (SELECT 1 FROM payroll_detail_earning AS d WHERE d.employee_id = e.id AND d.pay_date >= $from AND d.pay_date <= $to)
                                 OR EXISTS (SELECT 1 FROM payroll_detail_deduction AS d WHERE d.employee_id = e.id AND d.pay_date >= $from AND d.pay_date <= $to)
                                 OR EXISTS (SELECT 1 FROM payroll_detail_tax AS d WHERE d.employee_id = e.id AND d.pay_date >= $from AND d.pay_date <= $to)
                              ORDER BY e.employee_number, e.id
                              """;
        command.Parameters.AddWithValue("$from", year.Start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$to", year.End.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            result.Add((reader.GetInt64(0), reader.GetString(1)));
        }

        return result;
    }
}
