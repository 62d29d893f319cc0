using System.Globalization;
using System.Text;

namespace TeldeFen.App.Reports;

/// <summary>
/// One sub-report page contributed by a report: a small <see cref="Caption"/>, then the
/// page's own table rows.
/// </summary>
public sealed record ReportPage(string Caption, IReadOnlyList<IReadOnlyList<object?>> Rows);

/// <summary>
/// What a report needs to draw: the heading, the caption lines under it, and the
/// columns and rows of the main table. A report with extra sub-reports contributes
/// <see cref="Pages"/> — one short caption line plus its own table each.
/// <para>
/// <see cref="Rows"/> is the report's data in the report's column order. Values are
/// <see cref="string"/>, <see cref="decimal"/>, <c>int</c> (or <c>null</c>) and are
/// matched to the column <see cref="ReportColumn.Kind"/> when rendering.
/// </para>
/// </summary>
public sealed class ReportResult
{
    /// <summary>The report heading.</summary>
    public required string Title { get; init; }

    /// <summary>The company name shown in the heading.</summary>
    public required string CompanyName { get; init; }

    /// <summary>The reporting period shown under the company name, or <c>null</c>.</summary>
    public string? Period { get; init; }

    /// <summary>The moment the report was generated, shown in the page footer.</summary>
    public DateTimeOffset GeneratedOn { get; init; } = DateTimeOffset.Now;

    /// <summary>
    /// Lay the PDF out in landscape rather than portrait. <c>false</c> is the default.
    /// </summary>
    public bool Landscape { get; init; }

    /// <summary>The report columns, in display order.</summary>
    public required IReadOnlyList<ReportColumn> Columns { get; init; }

    /// <summary>The rows of the main table, in <see cref="Columns"/> order; values: <see cref="string"/>, <see cref="decimal"/>, <c>int</c> or <c>null</c>.</summary>
    public required IReadOnlyList<IReadOnlyList<object?>> Rows { get; init; }

    /// <summary>
    /// The report's caption strip — the small lines under the heading that frame the
    /// table, or <c>null</c>.
    /// </summary>
    public IReadOnlyList<string>? HeaderLines { get; init; }

    /// <summary>
    /// The extra sub-report pages a paginated report contributes.
    /// <c>null</c> when there are no extra pages — the common case.
    /// </summary>
    public IReadOnlyList<ReportPage>? Pages { get; init; }

    /// <summary>How many pages the report has: <see cref="Pages"/>'s count, or 1 without any.</summary>
    public int PageCount => Pages?.Count ?? 1;

    /// <summary>Render this report to PDF bytes.</summary>
    public byte[] ToPdf() => ReportPdf.Render(this);

    /// <summary>
    /// The text lines <see cref="ToPdf"/> would draw. Exposed so tests can verify the
    /// report's content without parsing PDF bytes.
    /// </summary>
    public IReadOnlyList<string> LayoutLines() => ReportPdf.LayoutLines(this);

    /// <summary>
    /// The report's data as RFC 4180 CSV: a header row of the <see cref="Columns"/>
    /// names and then one line per row; <see cref="ReportColumnKind.Money"/> values
    /// are written with two decimal places and text containing a comma, a double
    /// quote or a line break is quoted.
    /// </summary>
    public string ToCsv()
    {
        StringBuilder builder = new();
        // The header row always comes from Columns, so an empty Rows list still yields a CSV with
        // just the header line.
        builder.Append(string.Join(',', Columns.Select(c => CsvField(c.Name))));
        // RFC 4180 line ends are CRLF, used for the header and every data row alike.
        builder.Append("\r\n");
        foreach (IReadOnlyList<object?> row in Rows)
        {
            // The loop runs over Columns, not the row, so a short row still writes a full set of
            // fields and extra row values are dropped.
            for (int column = 0; column < Columns.Count; column++)
            {
                if (column > 0)
                {
                    builder.Append(',');
                }

                // CellText formats the value and CsvField quotes it, in that order, so a formatted
                // value containing a comma is still quoted.
                builder.Append(CsvField(CellText(row, column)));
            }

            builder.Append("\r\n");
        }

        return builder.ToString();
    }

    /// <summary>The cell's unformatted text: Money with two decimal places, else the raw value.</summary>
    private string CellText(IReadOnlyList<object?> row, int index)
    {
        // A row shorter than Columns reads its missing cells as null instead of throwing.
        object? value = index < row.Count ? row[index] : null;
        return Columns[index].Kind == ReportColumnKind.Money
            ? (value is null ? 0m : Convert.ToDecimal(value, CultureInfo.InvariantCulture)).ToString(
                "0.00",
                CultureInfo.InvariantCulture)
            : Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
    }

    /// <summary>One CSV field, double-quoted (with doubled inner quotes) when needed.</summary>
    private static string CsvField(string value) =>
        value.Length > 0 && (value.Contains(',') || value.Contains('"') || value.Contains('\n') || value.Contains('\r'))
            ? "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\""
            : value;
}
