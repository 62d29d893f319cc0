using System.Globalization;

using TeldeFen.Engine;
using TeldeFen.TaxRules;

namespace TeldeFen.Importer;

/// <summary>
/// Loads the statutory tax tables from a <c>Tax.pay</c> file and adapts them to <see cref="TaxTables"/>.
/// The UIF ceiling lives in the separate <c>tblUIFThreshold</c> table and is loaded by
/// <see cref="LoadUifCeilings"/> / applied by <see cref="Load(IAccessReader, string, TaxYear, DateOnly)"/>.
/// </summary>
public static class TaxTablesLoader
{
    /// <summary>The Tax.pay content-file table holding the tax brackets — <c>tblTax</c>.</summary>
    private const string TaxTable = "tblTax";

    private const string PrimaryRebateTable = "tblPrimaryRebate";
    private const string AdditionalRebateTable = "tblAdditionalRebate";
    private const string TertiaryRebateTable = "tblTertiaryRebate";
    private const string ThresholdTable = "tblThreshold";
    private const string MedicalTaxTable = "tblMedicalTax";
    private const string UifThresholdTable = "tblUIFThreshold";
    private const string EtiIncentiveTable = "tblEmployeeTaxIncentive";

    /// <summary>
    /// Loads the tax tables Tax.pay holds for one SARS tax year, applying the UIF ceiling at
    /// <see cref="TaxYear.End"/>.
    /// </summary>
    /// <param name="reader">The table source reader.</param>
    /// <param name="taxPayPath">The path of the Tax.pay file.</param>
    /// <param name="year">The SARS tax year the statutory values apply to.</param>
    /// <exception cref="InvalidOperationException">A value the tables need is missing or not a decimal.</exception>
    /// <exception cref="MissingTaxYearException">The requested tax year has no bracket rows in
    /// <c>tblTax</c> — the missing year is surfaced rather than silently defaulted.</exception>
    /// <exception cref="InvalidTaxBracketException">A loaded bracket row has
    /// <c>IncomeTo &lt; IncomeFrom</c>.</exception>
    public static TaxTables Load(IAccessReader reader, string taxPayPath, TaxYear year) =>
        Load(reader, taxPayPath, year, year.End);

    /// <summary>
    /// Loads the tax tables as above but applies the UIF monthly-earnings ceiling in <see cref="TaxTables"/>
    /// against <paramref name="payDate"/>: among the dated ceiling rows valid at that date, the latest effective date
    /// (ties broken by the higher tax year). The ceiling is loaded from the same Tax.pay via
    /// <see cref="LoadUifCeilings"/>; to reuse a pre-loaded ceiling, see the overload taking a
    /// <see cref="UifCeilingLookup"/>.
    /// </summary>
    public static TaxTables Load(IAccessReader reader, string taxPayPath, TaxYear year, DateOnly payDate)
    {
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentException.ThrowIfNullOrWhiteSpace(taxPayPath);

        // The ceiling is passed as a deferred call, so tblUIFThreshold is read only after LoadCore
        // has confirmed the year has brackets. A missing year therefore fails as
        // MissingTaxYearException before any threshold row is parsed.
        return LoadCore(reader, taxPayPath, year, () => LoadUifCeilings(reader, taxPayPath).MonthlyCeiling(year, payDate));
    }

    /// <summary>
    /// Loads the tax tables as above with a pre-loaded <see cref="UifCeilingLookup"/>, so a batch reuses one
    /// ceiling lookup instead of re-reading the threshold table. Identical result to the path-taking overload
    /// for the same tax year and pay date.
    /// </summary>
    public static TaxTables Load(IAccessReader reader, string taxPayPath, TaxYear year, UifCeilingLookup uif, DateOnly payDate)
    {
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentException.ThrowIfNullOrWhiteSpace(taxPayPath);
        ArgumentNullException.ThrowIfNull(uif);

        // The shared lookup is also resolved inside LoadCore, after the bracket check, so both
        // overloads fail the same way for a missing year.
        return LoadCore(reader, taxPayPath, year, () => uif.MonthlyCeiling(year, payDate));
    }

    private static TaxTables LoadCore(IAccessReader reader, string taxPayPath, TaxYear year, Func<decimal> uifMonthlyCeiling)
    {
        // The brackets are the only table that detects a missing year. Rebates, thresholds and
        // medical credits all fall back to 0 when their year has no row.
        var brackets = LoadBrackets(reader, taxPayPath, year);
        if (brackets.Count == 0)
        {
            throw new MissingTaxYearException(
                FormattableString.Invariant($"Tax.pay '{taxPayPath}' has no tax brackets for tax year {year} (TaxYear = {year.EndingYear}) in table '{TaxTable}'."));
        }

        // Each helper below re-enumerates its table from the start, so one Tax.pay is read once
        // per table and column. The UIF delegate runs last, when its argument is evaluated.
        return new TaxTables(
            Year: year,
            Brackets: brackets,
            PrimaryRebate: SingleAmount(reader, taxPayPath, PrimaryRebateTable, year, "Amount"),
            AdditionalRebate: SingleAmount(reader, taxPayPath, AdditionalRebateTable, year, "Amount"),
            TertiaryRebate: SingleAmount(reader, taxPayPath, TertiaryRebateTable, year, "Amount"),
            // The tax-threshold row's three columns are the three age-band thresholds: Under65 (below 65) is
            // free-pay, Over65 (65 up to 75) and Over75 (75 and over) the band thresholds.
            ThresholdUnder65: ThresholdAmount(reader, taxPayPath, year, "AmountUnder65"),
            ThresholdOver65: ThresholdAmount(reader, taxPayPath, year, "AmountOver65"),
            ThresholdOver75: ThresholdAmount(reader, taxPayPath, year, "AmountOver75"),
            MedicalPrimaryBeneficiary: MedicalAmount(reader, taxPayPath, year, "PrimaryBen"),
            MedicalAdditionalBeneficiary: MedicalAmount(reader, taxPayPath, year, "AdditionalBen"),
            UifMonthlyCeiling: uifMonthlyCeiling(),
            RetirementPercent: RetirementLimits.Percent,
            RetirementAnnualCap: RetirementLimits.For(year));
    }

    /// <summary>
    /// Loads the employment-tax-incentive (ETI) banding rows Tax.pay's <c>tblEmployeeTaxIncentive</c>
    /// holds up to the end of one SARS tax year. Rows without a parseable effective date, or dated after
    /// <see cref="TaxYear.End"/>, are skipped; identical rows are returned once; the result is ordered by
    /// effective date, then by <c>IncomeFrom</c>. The rows are returned verbatim — nothing is scaled.
    /// </summary>
    /// <exception cref="InvalidOperationException">An ETI row has a missing or non-numeric
    /// income-from / income-to / fixed-amount value.</exception>
    public static IReadOnlyList<EtiBand> LoadEtiBands(IAccessReader reader, string taxPayPath, TaxYear year)
    {
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentException.ThrowIfNullOrWhiteSpace(taxPayPath);

        // Dedupe on the parsed shape; the records compare by value.
        var seen = new HashSet<EtiBand>();
        var bands = new List<EtiBand>();
        // Rows are filtered by date before their amounts are parsed, so a malformed amount in a
        // band dated after the year end never throws.
        foreach (var row in reader.ContentRows(taxPayPath, EtiIncentiveTable))
        {
            // A band on or before the year end: a later incentive must not leak into an earlier year.
            if (DateOf(row, "EffectiveDate") is not { } effectiveDate || effectiveDate > year.End)
            {
                continue;
            }

            // An equal band repeated with another effective date is kept, because EffectiveDate is
            // part of the record's equality.
            var band = new EtiBand(effectiveDate, DecimalOf(row, "IncomeFrom"), DecimalOf(row, "IncomeTo"), DecimalOf(row, "FixedAmount"));
            if (seen.Add(band))
            {
                bands.Add(band);
            }
        }

        // For example, every band dated 2019-03-01 sorts before any dated 2020-03-01, and within
        // one date the bands run in ascending IncomeFrom order.
        bands.Sort(static (left, right) => left.EffectiveDate == right.EffectiveDate
            ? left.IncomeFrom.CompareTo(right.IncomeFrom)
            : left.EffectiveDate.CompareTo(right.EffectiveDate));
        return bands;
    }

    /// <summary><c>tblTax</c> (columns <c>TaxYear</c>, <c>IncomeFrom</c>, <c>IncomeTo</c>,
    /// <c>Fixed_Amount</c>, <c>FixedPercentage</c>): one row per tax band per tax year. Keeps the rows whose
    /// <c>TaxYear</c> equals <see cref="TaxYear.EndingYear"/>, parses the four decimal columns, drops identical
    /// rows and lays the bands out in <c>IncomeFrom</c> order. Rows with an absent or non-numeric
    /// <c>TaxYear</c> are ignored.</summary>
    private static IReadOnlyList<TaxBracket> LoadBrackets(IAccessReader reader, string taxPayPath, TaxYear year)
    {
        // De-duplicate (preserving order): the first occurrence of an identical row wins.
        var seen = new HashSet<TaxBracket>();
        var brackets = new List<TaxBracket>();
        foreach (var row in reader.ContentRows(taxPayPath, TaxTable))
        {
            // A row with a blank or non-numeric TaxYear yields null, which never equals
            // EndingYear, so the row is skipped instead of failing.
            if (YearOf(row) != year.EndingYear)
            {
                continue;
            }

            var bracket = new TaxBracket(
                IncomeFrom: DecimalOf(row, "IncomeFrom"),
                IncomeTo: DecimalOf(row, "IncomeTo"),
                FixedAmount: DecimalOf(row, "Fixed_Amount"),
                FixedPercentage: DecimalOf(row, "FixedPercentage"));
            // IncomeTo < IncomeFrom is a data error that the per-bracket SARS shape would silently treat as
            // an inert band (every income lands in the next bracket); surface it rather than produce a
            // quietly wrong figure. Checked before the dedup so a bad shared row is not swallowed by an
            // equal copy elsewhere.
            if (bracket.IncomeTo < bracket.IncomeFrom)
            {
                throw new InvalidTaxBracketException(string.Create(CultureInfo.InvariantCulture,
                    $"Tax.pay '{taxPayPath}' has an inverted tax bracket for tax year {year} " +
                    $"in table '{TaxTable}' " +
                    $"(IncomeTo {bracket.IncomeTo:0.00} is before IncomeFrom {bracket.IncomeFrom:0.00}): {Describe(row)}."));
            }

            // TaxBracket equality covers all four parsed columns. Rows differing only in
            // formatting, such as "1000" and "1000.00", parse equal and collapse to one.
            if (seen.Add(bracket))
            {
                brackets.Add(bracket);
            }
        }

        // This sorts only by the lower bound. Overlaps or gaps between neighbouring bands are not
        // checked here.
        brackets.Sort(static (left, right) => left.IncomeFrom.CompareTo(right.IncomeFrom));
        return brackets;
    }

    /// <summary>Tax.pay content-file rows single-amount tables (rebates): the row whose <c>TaxYear</c> equals the
    /// year, read its <paramref name="column"/>. 0 when the year has no row.</summary>
    private static decimal SingleAmount(IAccessReader reader, string taxPayPath, string table, TaxYear year, string column)
    {
        // The first row for the year wins, and later rows for the same year are never read or
        // parsed.
        foreach (var row in reader.ContentRows(taxPayPath, table))
        {
            if (YearOf(row) == year.EndingYear)
            {
                return DecimalOf(row, column);
            }
        }

        // A missing rebate yields 0 rather than an exception, so a short table silently gives a
        // zero rebate.
        return 0m;
    }

    /// <summary>Tax.pay content-file row threshold tables: the row whose <c>TaxYear</c> equals the year, read its
    /// <paramref name="column"/> (<c>AmountUnder65</c> / <c>AmountOver65</c> / <c>AmountOver75</c>). 0 when the
    /// year has no row.</summary>
    private static decimal ThresholdAmount(IAccessReader reader, string taxPayPath, TaxYear year, string column)
    {
        foreach (var row in reader.ContentRows(taxPayPath, ThresholdTable))
        {
            if (YearOf(row) == year.EndingYear)
            {
                return DecimalOf(row, column);
            }
        }

        return 0m;
    }

    /// <summary>Tax.pay content-file row medical-credit table: the row whose <c>TaxYear</c> equals the year, read
    /// its <paramref name="column"/> (<c>PrimaryBen</c> / <c>AdditionalBen</c>). 0 when the year has no row.</summary>
    private static decimal MedicalAmount(IAccessReader reader, string taxPayPath, TaxYear year, string column)
    {
        foreach (var row in reader.ContentRows(taxPayPath, MedicalTaxTable))
        {
            if (YearOf(row) == year.EndingYear)
            {
                return DecimalOf(row, column);
            }
        }

        return 0m;
    }

    /// <summary>Reads Tax.pay's <c>tblUIFThreshold</c>: every row with a numeric <c>TaxYear</c> becomes an entry
    /// carrying that year, its <c>EffectiveDate</c> (when parseable) and its <c>Amount</c>.</summary>
    /// <returns>The ceiling lookup over the rows' years and effective dates.</returns>
    /// <exception cref="InvalidOperationException">An Amount value is missing or not a decimal.</exception>
    public static UifCeilingLookup LoadUifCeilings(IAccessReader reader, string taxPayPath)
    {
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentException.ThrowIfNullOrWhiteSpace(taxPayPath);

        var entries = new List<UifCeilingLookup.Entry>();
        foreach (var row in reader.ContentRows(taxPayPath, UifThresholdTable))
        {
            // Rows without a numeric TaxYear are dropped. Rows without a parseable EffectiveDate
            // are kept in Entries but can never be chosen by MonthlyCeiling.
            if (YearOf(row) is { } taxYear)
            {
                entries.Add(new UifCeilingLookup.Entry(taxYear, DateOf(row, "EffectiveDate"), DecimalOf(row, "Amount")));
            }
        }

        return new UifCeilingLookup(entries);
    }

    /// <summary>
    /// A UIF monthly-earnings ceiling lookup: one <see cref="Entry"/> per threshold row, resolved against the
    /// requested tax year and pay date on demand, and shareable across a batch
    /// (<see cref="Load(IAccessReader, string, TaxYear, UifCeilingLookup, DateOnly)"/>).
    /// </summary>
    public sealed class UifCeilingLookup
    {
        private readonly List<Entry> _entries;

        /// <summary>
        /// The lookup keeps the list it is given, not a copy of it.
        /// </summary>
        internal UifCeilingLookup(List<Entry> entries) => _entries = entries;

        /// <summary>The entries loaded from <c>tblUIFThreshold</c>.</summary>
        public IReadOnlyList<Entry> Entries => _entries;

        /// <summary>
        /// Returns the monthly earnings ceiling for <paramref name="year"/> in rand, or <c>0</c>
        /// when no entry applies. Among the applicable rows (tax year ≤ the requested year, and an effective
        /// date not after <paramref name="payDate"/>) the resolution is the <b>latest</b> effective-dated row,
        /// ties broken by the higher tax year. Rows without an effective date are never selected.
        /// </summary>
        public decimal MonthlyCeiling(TaxYear year, DateOnly payDate)
        {
            // Effective-dated selection: among the applicable rows (tax year ≤ the requested
            // year, and an effective date not after payDate), pick the latest effective date,
            // with the higher tax year as the tie-breaker.
            bool haveCandidate = false;
            DateOnly bestDate = default;
            // The sentinel is never compared on its own: haveCandidate makes the first dated entry
            // win outright.
            int bestTaxYear = int.MinValue;
            decimal bestRandAmount = 0m;
            foreach (var entry in _entries)
            {
                // For a year ending 2025, a 2026 row is skipped even when its effective date falls
                // before payDate.
                if (entry.TaxYear > year.EndingYear)
                {
                    continue;
                }

                // The monthly ceiling is stored in rand, the unit TaxTables carries.
                if (entry.EffectiveDate is { } effectiveDate)
                {
                    if (effectiveDate > payDate)
                    {
                        continue;
                    }

                    if (!haveCandidate || TakesPriority(effectiveDate, entry.TaxYear, bestDate, bestTaxYear))
                    {
                        bestDate = effectiveDate;
                        bestTaxYear = entry.TaxYear;
                        bestRandAmount = entry.Amount;
                        haveCandidate = true;
                    }
                }
            }

            // With no dated entry on or before payDate the result is 0, not an exception.
            return haveCandidate ? bestRandAmount : 0m;
        }

        /// <summary>
        /// One row of <c>tblUIFThreshold</c>: a tax year, the date it took effect (absent for undated rows),
        /// and the monthly ceiling it stated in that year, in rand.
        /// </summary>
        public sealed record Entry(int TaxYear, DateOnly? EffectiveDate, decimal Amount);
    }

    /// <summary>
    /// The date-resolution precedence: an entry whose effective date is strictly later takes priority;
    /// with the same effective date, the entry from the higher tax year wins.
    /// </summary>
    private static bool TakesPriority(DateOnly candidate, int candidateYear, DateOnly current, int currentYear) =>
        candidate != current ? candidate > current : candidateYear > currentYear;

    /// <summary>The <c>TaxYear</c> column parsed to its integer year (any fraction truncated), or <c>null</c> if
    /// the value is absent or non-numeric.</summary>
    private static int? YearOf(IReadOnlyDictionary<string, string> row)
    {
        var value = Value(row, "TaxYear");
        if (value is null)
        {
            return null;
        }

        // The year is parsed as a decimal first, so "2025.00" and "2025.7" both become 2025.
        return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var year)
            ? (int)year
            : null;
    }

    /// <summary>The row's <paramref name="column"/> value parsed with the invariant culture, never using the
    /// ambient culture: a row whose value is missing or not a decimal in that culture is named rather than
    /// misread under whatever decimal separator the host runs.</summary>
    private static decimal DecimalOf(IReadOnlyDictionary<string, string> row, string column)
    {
        var value = Value(row, column)
            ?? throw new InvalidOperationException($"tax table row has no '{column}' value: {Describe(row)}");
        // NumberStyles.Number accepts a sign, surrounding whitespace and invariant group
        // separators, so "1,234.50" reads as 1234.50.
        return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var decimalValue)
            ? decimalValue
            : throw new InvalidOperationException(
                $"tax table '{column}' value '{value}' is not a decimal ({Describe(row)}).");
    }

    /// <summary>Parses an effective-date value into its date part, trying <c>yyyy-MM-dd HH:mm:ss</c>,
    /// <c>yyyy-MM-dd</c>, <c>yyyy-MM-ddTHH:mm:ss</c>, <c>MM/dd/yy HH:mm:ss</c> and <c>MM/dd/yy</c> under the
    /// invariant culture. <c>null</c> when the value is absent or matches none of them.</summary>
    private static DateOnly? DateOf(IReadOnlyDictionary<string, string> row, string column)
    {
        if (Value(row, column) is not { } value)
        {
            return null;
        }

        // The first format that matches wins. The two-digit-year formats come last, so ISO values
        // are always tried first.
        foreach (var format in DateFormats)
        {
            if (DateOnly.TryParseExact(value, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            {
                return date;
            }
        }

        return null;
    }

    /// <summary>
    /// The time part of the formats that carry one is parsed and then discarded, because DateOnly
    /// keeps only the date.
    /// </summary>
    private static readonly string[] DateFormats = ["yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "MM/dd/yy HH:mm:ss", "MM/dd/yy"];

    private static string? Value(IReadOnlyDictionary<string, string> row, string column)
    {
        // An exact key match is tried before the case-insensitive, trimmed scan. A blank or
        // whitespace value counts as absent, so callers see null, not "".
        if (row.TryGetValue(column, out var exact))
        {
            return string.IsNullOrWhiteSpace(exact) ? null : exact.Trim();
        }

        foreach (var pair in row)
        {
            if (string.Equals(pair.Key.Trim(), column, StringComparison.OrdinalIgnoreCase))
            {
                return string.IsNullOrWhiteSpace(pair.Value) ? null : pair.Value.Trim();
            }
        }

        return null;
    }

    /// <summary>
    /// Every column is echoed so an error message identifies the offending row without re-reading
    /// the file.
    /// </summary>
    private static string Describe(IReadOnlyDictionary<string, string> row) =>
        string.Join(", ", row.Select(static pair => $"{pair.Key}={pair.Value}"));
}
