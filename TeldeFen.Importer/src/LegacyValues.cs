using System.Globalization;
using System.Text.RegularExpressions;
namespace TeldeFen.Importer;

/// <summary>
/// Turns raw legacy cell text into typed values, attributing every anomaly to
/// the name of the *target* column so the report can say exactly where each
/// odd value went. Two classes (§5):
///
/// • Unparseable → the column is dropped for that row (value NULL) and a note
///   names the target column and original text — never silently shifted into
///   a neighbour, never a dropped row.
/// • Zero-sentinel dates ("0000-00-00 …", month/day 00 etc. in Company
///   columns) → NULL plus one report line.
///
/// Mapping every legacy column or noting it explicitly is a build step (§6);
/// values follow the same rule, so the number and date paths are columns too:
/// <c>Context = row identity + column</c>, <c>Column = target column name</c>.
/// </summary>
/// <param name="warn">Receives one note per anomalous value position.</param>
/// <param name="unmapped">Receives the unparseable ones; the value becomes NULL.</param>
public sealed partial class LegacyValues(Action<string> warn, Action<string> unmapped)
{
    public const int MinPlausibleYear = 1900;
    public const int MaxPlausibleYear = 2100;

    /// <summary>
    /// Legacy doubles are written in scientific notation: <c>-2.0830766521903e-142</c>
    /// is not a parse failure, it is a payment that accumulated float error — an
    /// exact cent figure Access rounds to on display but the table carries as a
    /// double. Refusing it would drop a paid total or a YTD balance. Values under
    /// this bound are stored as zero and carried in the report file with their
    /// original text, column and context.
    /// </summary>
    public const decimal NumberDustLimit = 0.005m;

    private static readonly string[] DateFormats = ["yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss"];

    private enum NumberOutcome
    {
        Blank,
        Parsed,
        Dust,
        Junk
    }

    private readonly Action<string> _warn = warn ?? throw new ArgumentNullException(nameof(warn));
    private readonly Action<string> _unmapped = unmapped ?? throw new ArgumentNullException(nameof(unmapped));

    /// <summary>ISO date text, or <c>null</c> for the legacy no-date sentinels.</summary>
    public string? Date(string? raw, string context)
    {
        string? text = Text(raw);

        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        // Sentinels are checked before parsing so "0000-00-00" gets a warning line rather than an
        // unmapped-column note.
        if (IsSentinelDate(text))
        {
            _warn($"{context}: legacy no-date sentinel '{text}' stored as NULL");
            return null;
        }

        if (TryDate(text, out string? iso))
        {
            return iso;
        }

        _unmapped($"{context}: unparseable date '{text}'; column not mapped");
        return null;
    }

    /// <summary>
    /// The activity date of an employee function row (<c>Nminus</c>/<c>Printdate</c>/<c>PayType</c>,
    /// §5): always populated and always a real date. The legacy sentinels — blank,
    /// "0000-00-00 …" — are normalised at load, not stored (§6), so this returns
    /// null for them and for anything unparseable: empty dates do not live in the
    /// engine database. The caller decides whether the row is defective; this
    /// method does not.
    /// </summary>
    public string? RequiredDate(string? raw, string context, string column)
    {
        string? text = Text(raw);

        // Blank, sentinel and unparseable text all take the same path: one unmapped note naming
        // the row as not loaded.
        if (!string.IsNullOrEmpty(text) && IsSentinelDate(text) is false && TryDate(text, out string? iso))
        {
            return iso;
        }

        _unmapped($"{context}: no usable {column} '{text ?? string.Empty}'; row not loaded");
        return null;
    }

    private static bool TryDate(string text, out string iso)
    {
        iso = string.Empty;

        if (!DateTime.TryParseExact(text, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt))
        {
            return false;
        }

        // Any time part is discarded; only the calendar date is kept.
        iso = dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return true;
    }

    [GeneratedRegex(@"^(\d{4})-(\d{1,2})-(\d{1,2})", RegexOptions.CultureInvariant)]
    private static partial Regex DateShape();

    /// <summary>
    /// "0000-00-00 00:00:00" and year/month/day zero components — "zero month/day/year
    /// sentinels (e.g. * / 00 / 0000)" — plus any year outside the 1900–2100 the
    /// project recognises as plausible payroll data. .NET cannot parse the zero
    /// components, but a shape check is explicit about the intent and does not rely
    /// on a parser rejection. <see cref="MinPlausibleYear"/>/<see cref="MaxPlausibleYear"/>.
    /// </summary>
    public static bool IsSentinelDate(string text)
    {
        Match m = DateShape().Match(text);

        // Text not starting with yyyy-m-d is not a sentinel here; it is left to TryDate to accept
        // or reject.
        if (!m.Success)
        {
            return false;
        }

        int y = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        int mo = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
        int d = int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);

        // Example: "1899-12-30" and "0000-00-00 00:00:00" are sentinels; "2024-02-30" passes this
        // shape check and is rejected by TryDate instead.
        return y == 0 || mo == 0 || d == 0 || y is < MinPlausibleYear or > MaxPlausibleYear;
    }

    /// <summary>
    /// Accounting money/number fields. <c>Context</c> is row identity + column so
    /// the report pinpoints the row and the target column.
    /// </summary>
    public decimal? Number(string? raw, string column, string context)
    {
        string text = Text(raw) ?? string.Empty;

        switch (Classify(text, out decimal value))
        {
            case NumberOutcome.Blank:
                return null;
            case NumberOutcome.Junk:
                _unmapped($"{context}: unparseable number '{text}' in {column}; column not mapped");
                return null;
            case NumberOutcome.Dust:
                _warn(DustNote(context, column, text));
                // Dust becomes 0 instead of null, so a paid total or balance column still holds a
                // value.
                return 0m;
        }

        return value;
    }

    /// <summary>
    /// Same, for columns the build *needs* a value in (e.g. EmployeeSetup rates):
    /// unparseable falls back to <paramref name="fallback"/> with a note instead
    /// of NULL. Still surfaced, never hidden.
    /// </summary>
    public decimal NumberOrDefault(string? raw, string column, string context, decimal fallback)
    {
        string text = Text(raw) ?? string.Empty;

        switch (Classify(text, out decimal value))
        {
            case NumberOutcome.Blank:
                // Blank means the fallback silently, with no note; only unparseable text is
                // reported.
                return fallback;
            case NumberOutcome.Junk:
                _warn($"{context}: unparseable {column} '{text}'; defaulted to {fallback.ToString("0.00", CultureInfo.InvariantCulture)}");
                return fallback;
            case NumberOutcome.Dust:
                _warn(DustNote(context, column, text));
                // Dust becomes 0, not the fallback, because the text was a valid near-zero number.
                return 0m;
        }

        return value;
    }

    private static NumberOutcome Classify(string text, out decimal value)
    {
        value = default;

        if (text.Length == 0)
        {
            return NumberOutcome.Blank;
        }

        if (!decimal.TryParse(
                text,
                NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingWhite
                    | NumberStyles.AllowTrailingWhite | NumberStyles.AllowThousands | NumberStyles.AllowExponent,
                CultureInfo.InvariantCulture,
                out value))
        {
            return NumberOutcome.Junk;
        }

        return IsDust(value) ? NumberOutcome.Dust : NumberOutcome.Parsed;
    }

    private static string DustNote(string context, string column, string text) =>
        $"{context}: '{column}' carried {text}; floating-point dust from a DOUBLE column; stored as 0.00";

    private static bool IsDust(decimal value) => value != 0m && Math.Abs(value) < NumberDustLimit;

    /// <summary>
    /// Trims legacy text (which is space-padded to field width); null stays null.
    /// </summary>
    public static string? Text(string? raw) => raw?.Trim();
}
