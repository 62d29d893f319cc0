using System.Globalization;
using System.Text;
using TeldeFen.Engine;
using TeldeFen.Store;

namespace TeldeFen.Core;

/// <summary>
/// The multi-correction pilot harness. For every switchable correction of the registry
/// (<see cref="CorrectionCatalogue.All"/>) and for the combined set of all of them, it runs
/// <see cref="CorrectionReport.Run(CompanyStore,string,int)"/> or
/// <see cref="CorrectionReport.RunCombined"/> over each fixture of a pilot set. It
/// produces a report showing, per fixture and per correction, how many employees had
/// figures move, in how many pay periods, the sum of the deltas on each figure, and the
/// largest single delta.
///
/// The fixtures are taken as open stores, so the caller decides how they are built or
/// opened. The aggregation and the byte-identical rendering live here, once.
///
/// Every row is one kind of figure a correction moved. The rows are not additive with one
/// another, so a fixture yields one line per kind it moved.
///
/// The per-fixture tables carry counts, period counts, money and fixture labels only,
/// never an employee identifier or payroll number.
/// </summary>
public static class CorrectionPilot
{
    /// <summary>The report key of the set of every switchable correction, on top of the individual ones.</summary>
    public const string CombinedKey = "combined";

    /// <summary>
    /// The switchable correction identifiers, sorted ordinally. These are the catalogue's
    /// switchable entries (<see cref="CorrectionEntry.Switchable"/>), read once and fixed for
    /// the process.
    /// </summary>
    public static IReadOnlyList<string> SwitchableDefectIds { get; } = CorrectionCatalogue.All
        .Where(e => e.Switchable)
        .Select(e => e.Id)
        .OrderBy(id => id, StringComparer.Ordinal)
        .ToArray();

    /// <summary>
    /// Run every switchable correction of the registry over one client's register,
    /// individually and as the combined set, and measure what each moved in
    /// <paramref name="taxYear"/>. Each correction gets its own before-and-after, so a
    /// correction's rows never mix with another's. The combined set is one pass with every
    /// correction on (<see cref="CorrectionReport.RunCombined"/>).
    /// </summary>
    public static CorrectionPilotFixture OfFixture(string name, CompanyStore store, int taxYear)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(store);

        // Both the individual passes and the combined pass use this same process-wide list, so the
        // set of switched corrections never differs between them.
        IReadOnlyList<string> ids = SwitchableDefectIds;
        // The dictionary uses ordinal keys to match the ordinal sort of the identifiers. The
        // combined key sits in the same map as the identifiers.
        Dictionary<string, IReadOnlyList<CorrectionPilotStats>> byCorrection = new(StringComparer.Ordinal);
        bool hasPayRuns = false;
        foreach (string id in ids)
        {
            CorrectionReport report = CorrectionReport.Run(store, id, taxYear);
            // One correction having pay runs is enough to mark the fixture as having pay runs. The
            // flag is OR-ed across every individual pass and the combined pass.
            hasPayRuns |= HasPayRuns(report);
            byCorrection[id] = Stats(report);
        }

        // The combined pass is a separate run with every identifier on together. Its rows are not
        // the sum of the individual passes.
        CorrectionReport combined = CorrectionReport.RunCombined(store, ids, taxYear);
        hasPayRuns |= HasPayRuns(combined);
        byCorrection[CombinedKey] = Stats(combined);
        return new CorrectionPilotFixture(name, hasPayRuns, Error: null, byCorrection);
    }

    /// <summary>
    /// Collect the per-fixture measurements into one result. The correction identifiers are
    /// the ones run (<see cref="SwitchableDefectIds"/> for a runner pass).
    /// <paramref name="fixtures"/> are reported in the order given. The tax year is the year
    /// every fixture was measured in, carried into the report's header.
    /// </summary>
    public static CorrectionPilotResult Of(
        int taxYear,
        IReadOnlyList<string> defectIds,
        IReadOnlyList<CorrectionPilotFixture> fixtures)
    {
        ArgumentNullException.ThrowIfNull(defectIds);
        ArgumentNullException.ThrowIfNull(fixtures);

        return new CorrectionPilotResult
        {
            TaxYear = taxYear,
            CorrectionIds = [.. defectIds],
            Fixtures = [.. fixtures],
        };
    }

    /// <summary>
    /// Run the switchable corpus (<see cref="SwitchableDefectIds"/> plus their combined set)
    /// over every fixture, one fixture at a time. It is pure over fixed stores: no clock and
    /// no randomness, so the rendered report (<see cref="RenderMarkdown"/> and
    /// <see cref="RenderCsv"/>) is byte-identical across repeated runs.
    /// </summary>
    public static CorrectionPilotResult Run(
        IReadOnlyList<(string Name, CompanyStore Store)> fixtures,
        int taxYear)
    {
        ArgumentNullException.ThrowIfNull(fixtures);

        IReadOnlyList<string> ids = SwitchableDefectIds;
        List<CorrectionPilotFixture> perFixture = [];
        // Fixtures are measured in the order given, and that order carries through to every table
        // and to the CSV rows.
        perFixture.AddRange(fixtures.Select(f => OfFixture(f.Name, f.Store, taxYear)));
        return Of(taxYear, ids, perFixture);
    }

    /// <summary>True when a report holds at least one measured or skipped pay run.</summary>
    private static bool HasPayRuns(CorrectionReport report) =>
        report.Cells.Count > 0 || report.Skipped.Count > 0;

    /// <summary>The per-kind totals of one report's rows, ordered by kind.</summary>
    private static IReadOnlyList<CorrectionPilotStats> Stats(CorrectionReport report)
    {
        // Grouping and ordering by kind use ordinal comparison, so the row order is stable and
        // independent of culture.
        List<CorrectionPilotStats> c = [];
        c.AddRange(report.Rows
            .GroupBy(r => r.Kind, StringComparer.Ordinal)
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g =>
            {
                // Only rows with a nonzero delta count towards affected employees and periods. The
                // sum on the next line still runs over every row of the kind, and zero rows add
                // nothing to it.
                List<CorrectionRow> moved = g.Where(r => r.Delta != 0m).ToList();
                // The largest single delta is chosen by magnitude but keeps its sign, so a drop of
                // 12.50 beats a rise of 8.00 and is reported as -12.50. When nothing moved it is
                // 0.00, and MaxBy is never called on an empty list.
                return new CorrectionPilotStats(
                    g.Key,
                    moved.Select(r => r.EmployeeId).Distinct().Count(),
                    moved.Select(r => r.Period).Distinct().Count(),
                    g.Sum(r => r.Delta),
                    moved.Count == 0 ? 0m : moved.MaxBy(r => Math.Abs(r.Delta))!.Delta);
            }));
        return c;
    }

    /// <summary>
    /// The markdown report over a run's result. It is a pure function of that result, so it
    /// is byte-identical across repeated runs over fixed stores.
    /// </summary>
    internal static string RenderMarkdown(CorrectionPilotResult result)
    {
        // Invariant culture keeps decimal points and digits the same on every machine, which the
        // byte-identical output depends on.
        CultureInfo ci = CultureInfo.InvariantCulture;
        TaxYear y = new(result.TaxYear);
        StringBuilder md = new();
        // The header uses only the tax year and the correction identifiers. It has no timestamp,
        // so repeated renders of the same result match byte for byte.
        md.Append("# Correction pilot summary — tax year ").Append(result.TaxYear.ToString(ci)).Append('\n');
        md.Append('\n');
        md.Append("Tax year ").Append(y.Start.ToString("yyyy-MM-dd", ci)).Append(" to ")
          .Append(y.End.ToString("yyyy-MM-dd", ci))
          .Append(": every switchable correction of the register (")
          .Append(string.Join(", ", result.CorrectionIds))
          .Append(") and the combined set, run as its own ")
          .Append("before-and-after over each fixture of the pilot set. The fixture corpus stands in for the ")
          .Append("pilot companies until phase 6 names them (PDR phase 2 / phase 5).\n");
        md.Append('\n');
        md.Append("Counts and cent totals only — no employee identifiers (CONSTRAINTS.md C-11). ")
          .Append("One line per figure that moved (PAYE, bonus tax, annual equivalent, SDL, certificate line - never added together); ")
          .Append("*affected* counts rows whose delta is not 0.00, *periods* are pay dates (SDL: months, certificate lines: the tax-year end); ")
          .Append("a readable fixture where nothing moved shows `no change`, an honest zero.\n");

        // The combined set is appended after the individual corrections, so its table always comes
        // last.
        foreach (string key in result.CorrectionIds.Append(CombinedKey))
        {
            md.Append("\n## ").Append(key).Append(" — per fixture\n\n");
            md.Append("| fixture | figure | employees affected | periods affected | sum of deltas | largest single delta |\n");
            md.Append("|---|---|---:|---:|---:|---:|\n");
            bool rows = false;
            foreach (CorrectionPilotFixture f in result.Fixtures)
            {
                // A fixture with no pay runs, or one that has no entry for this key, adds no line
                // here. It appears in the no-pay-runs or unreadable section below instead.
                if (!f.HasPayRuns || !f.ByCorrection.TryGetValue(key, out IReadOnlyList<CorrectionPilotStats>? s))
                {
                    continue;
                }
                rows = true;
                // A kind whose rows all have zero delta is dropped, so "no change" means the
                // fixture was read and had pay runs but no figure moved under this correction.
                List<CorrectionPilotStats> moves = s.Where(k => k.Moved).ToList();
                if (moves.Count == 0)
                {
                    // The zero columns are written as literals so the "no change" line has the
                    // same shape as a real row.
                    md.Append("| ").Append(Cell(f.Name)).Append(" | no change | 0 | 0 | 0.00 | 0.00 |\n");
                }
                else
                {
                    foreach (CorrectionPilotStats c in moves)
                    {
                        md.Append("| ").Append(Cell(f.Name)).Append(" | ").Append(c.Kind).Append(" | ")
                          .Append(c.EmployeesAffected.ToString(ci)).Append(" | ")
                          .Append(c.PeriodsAffected.ToString(ci)).Append(" | ")
                          .Append(c.SumOfDeltas.ToString("0.00", ci)).Append(" | ")
                          .Append(c.LargestSingleDelta.ToString("0.00", ci)).Append(" |\n");
                    }
                }
            }
            // This placeholder keeps every correction's table non-empty when no fixture in the
            // result contributed a row.
            if (!rows)
            {
                md.Append("| (none readable) | | | | | |\n");
            }
        }

        // Fixtures that failed to read are left out here, so each fixture lands in at most one of
        // these two trailing sections.
        List<CorrectionPilotFixture> noPayRuns = result.Fixtures
            .Where(f => f.Error is null && !f.HasPayRuns)
            .ToList();
        md.Append("\n## Fixtures with no pay runs in tax year ").Append(result.TaxYear.ToString(ci)).Append("\n\n");
        if (noPayRuns.Count == 0)
        {
            md.Append("(none)\n");
        }
        else
        {
            foreach (CorrectionPilotFixture f in noPayRuns)
            {
                md.Append("- ").Append(Cell(f.Name)).Append(" — no pay run of this tax year in the file\n");
            }
        }

        List<CorrectionPilotFixture> unreadable = result.Fixtures.Where(f => f.Error is not null).ToList();
        md.Append("\n## Fixtures that could not be read\n\n");
        if (unreadable.Count == 0)
        {
            md.Append("(none)\n");
        }
        else
        {
            foreach (CorrectionPilotFixture f in unreadable)
            {
                md.Append("- ").Append(Cell(f.Name)).Append(" — ").Append(Cell(f.Error!)).Append('\n');
            }
        }

        return md.ToString();
    }

    /// <summary>
    /// The CSV report over a run's result: one row per correction (and the combined set),
    /// per fixture and per figure, byte-identical across repeated runs.
    /// </summary>
    internal static string RenderCsv(CorrectionPilotResult result)
    {
        CultureInfo ci = CultureInfo.InvariantCulture;
        StringBuilder csv = new();
        csv.Append("correction,fixture,pay_runs,figure,employees_affected,periods_affected,sum_of_deltas,largest_single_delta\n");
        // The key order matches the markdown: the correction identifiers as given, then the
        // combined set last.
        foreach (string key in result.CorrectionIds.Append(CombinedKey))
        {
            foreach (CorrectionPilotFixture f in result.Fixtures)
            {
                // Every fixture gets at least one line per key. The pay_runs column reads failed,
                // none or yes in that order of precedence, and the remaining five fields are left
                // blank when there is nothing measured.
                csv.Append(key).Append(',').Append(Csv(f.Name)).Append(',');
                if (f.Error is not null)
                {
                    // A failed fixture reports failed for every key, because no stats were
                    // collected for it.
                    csv.Append("failed,,,,,\n");
                    continue;
                }

                if (!f.HasPayRuns)
                {
                    csv.Append("none,,,,,\n");
                    continue;
                }

                // A missing entry or an empty stats list still reports yes, meaning pay runs
                // existed but no kind produced rows.
                if (!f.ByCorrection.TryGetValue(key, out IReadOnlyList<CorrectionPilotStats>? s) || s.Count == 0)
                {
                    csv.Append("yes,,,,,\n");
                    continue;
                }

                for (int i = 0; i < s.Count; i++)
                {
                    CorrectionPilotStats c = s[i];
                    // The first row of a fixture already has its key and fixture prefix written
                    // above the branches, so only the later rows of the same fixture repeat it.
                    if (i > 0)
                    {
                        csv.Append(key).Append(',').Append(Csv(f.Name)).Append(',');
                    }

                    csv.Append("yes,")
                       .Append(c.Kind).Append(',')
                       .Append(Num(c.EmployeesAffected, ci)).Append(',')
                       .Append(Num(c.PeriodsAffected, ci)).Append(',')
                       .Append(c.SumOfDeltas.ToString("0.00", ci)).Append(',')
                       .Append(c.LargestSingleDelta.ToString("0.00", ci)).Append('\n');
                }
            }
        }

        return csv.ToString();
    }

    /// <summary>
    /// Counts go through invariant culture for the same reason as the money columns.
    /// </summary>
    private static string Num(int value, CultureInfo ci) => value.ToString(ci);

    /// <summary>
    /// Pipes and line breaks in a name or an error message would break the Markdown table row or
    /// list item, so they are replaced before output.
    /// </summary>
    private static string Cell(string value) => value
        .Replace('|', '/')
        .Replace("\r", " ", StringComparison.Ordinal)
        .Replace("\n", " ", StringComparison.Ordinal);

    /// <summary>CSV field quoting: a comma or a double quote in a value is RFC 4180-escaped.</summary>
    private static string Csv(string field) => field.Contains(',', StringComparison.Ordinal) || field.Contains('"', StringComparison.Ordinal)
        ? "\"" + field.Replace("\"", "\"\"", StringComparison.Ordinal) + "\""
        : field;
}

/// <summary>One pay-line row a correction moved, for one employee in one pay run.</summary>
public sealed record CorrectionRow(
    long? EmployeeId,
    string EmployeeNumber,
    DateOnly Period,
    string Kind,
    decimal Off,
    decimal On,
    int? Code = null)
{
    /// <summary>The figure a correction moved: the value with it on, minus the value with it off.</summary>
    public decimal Delta => On - Off;
}

/// <summary>The total on one kind of pay line a correction moved across all pay runs.</summary>
public sealed record CorrectionKindTotal(string Kind, decimal Off, decimal On)
{
    /// <summary>Total on minus total off for this kind.</summary>
    public decimal Delta => On - Off;
}
