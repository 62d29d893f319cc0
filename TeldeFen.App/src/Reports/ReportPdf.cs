using System.Globalization;
using System.Text.RegularExpressions;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Svg.Skia;

namespace TeldeFen.App.Reports;

/// <summary>Lays out a <see cref="ReportResult"/> as one PDF.</summary>
/// <remarks>Columns set proportionally, header on every page; a result with
/// <see cref="ReportResult.Pages"/> runs one captioned table after another behind one header and footer.
/// The PDF is stamped its generation moment.</remarks>
internal static class ReportPdf
{
    /// <summary>The shape of a PDF date stamp (D:yyyyMMddHHmmss with its UTC offset), located by
    /// pattern rather than a fixed offset so it is masked in the bytes QuestPDF wrote.</summary>
    private static readonly Regex PdfTimestamp = new(
        @"D:\d{14}[+-]\d{2}'\d{2}'", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// PDF bytes are mapped one to one onto chars and back through Latin-1, so a stamp can be found
    /// and swapped without disturbing any other byte.
    /// </summary>
    private static readonly System.Text.Encoding Latin1 = System.Text.Encoding.GetEncoding("latin1");

    static ReportPdf()
    {
        // Set once before the first document is built; QuestPDF refuses to generate without a
        // license choice.
        QuestPDF.Settings.License = LicenseType.Community;
    }

    public static byte[] Render(ReportResult result)
    {
        var bytes = Document.Create(document =>
        {
            // Each captioned page becomes its own page definition, so every one repeats the same
            // header and footer and its page numbers run across the whole file.
            if (result.Pages is { Count: > 0 } pages)
            {
                foreach (var captioned in pages)
                    document.Page(page => Compose(page, result, captioned));
            }
            else
                document.Page(page => Compose(page, result, null));
        }).GeneratePdf();
        // QuestPDF stamps the document with the wall clock, so a report's bytes would differ run to run.
        // Every stamp of the same shape is replaced by the report's own generation time.
        var content = Latin1.GetString(bytes);
        // The replacement is always written in UTC with a zero offset, e.g. 14:05 at +01:00 on a
        // given day becomes that day's 130500 followed by +00'00'.
        var stamp = "D:" + result.GeneratedOn.ToUniversalTime().ToString(
            "yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "+00'00'";
        var matches = PdfTimestamp.Matches(content);
        if (matches is { Count: > 0 })
        {
            // Only a match of exactly the stamp's length is swapped, so the byte count, and with
            // it every cross-reference offset after it, stays the same.
            var masked = PdfTimestamp.Replace(
                content, m => m.Value.Length == stamp.Length ? stamp : m.Value);
            // Bytes are re-encoded only when something actually changed; otherwise QuestPDF's own
            // array is returned untouched.
            if (masked is not null && masked != content)
                bytes = Latin1.GetBytes(masked);
        }
        return bytes;
    }

    /// <summary>The text lines the laid-out PDF must carry, in emission order: company, title, header lines,
    /// period, the stamp, then for each page its caption, its column header and its rows — an
    /// unpaginated result is its rows alone, under no caption.</summary>
    public static IReadOnlyList<string> LayoutLines(ReportResult result)
    {
        // This order has to follow what Compose emits, or the lines will not line up with the
        // PDF's text.
        var lines = new List<string> { result.CompanyName, result.Title };
        if (result.HeaderLines is { Count: > 0 } header)
            lines.AddRange(header.Select(OneLine));
        if (!string.IsNullOrWhiteSpace(result.Period))
            lines.Add(OneLine("Period  " + result.Period));
        lines.Add(OneLine("Generated  " +
                          result.GeneratedOn.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)));
        foreach (var (caption, rows) in TableGroups(result))
        {
            if (caption is not null)
                lines.Add(OneLine(caption));
            // The column header line is kept raw, while Compose flattens each column name.
            lines.Add(string.Join('\t', result.Columns.Select(c => c.Name)));
            // A short row is padded with nulls up to the column count, so a missing money cell
            // prints as 0.00 and any other missing cell prints as empty.
            foreach (var row in rows)
                lines.Add(OneLine(string.Join('\t',
                    Enumerable.Range(0, result.Columns.Count).Select(i =>
                        CellText(result.Columns[i],
                            i < row.Count ? row[i] : null)))));
        }
        return lines;
    }

    /// <summary>Flattens a text to a single line by replacing carriage returns and line feeds with spaces.</summary>
    private static string OneLine(string text)
        => text.Replace('\r', ' ').Replace('\n', ' ');

    private static void Compose(PageDescriptor page, ReportResult result, ReportPage? reportPage)
    {
        // The page size is worked out again further down to size the columns, so both places must
        // agree.
        page.Size(result.Landscape ? PageSizes.A4.Landscape() : PageSizes.A4.Portrait());
        // 36 points on each side; the 72 taken from the page width further down is these two
        // margins together.
        page.Margin(36);
        page.Header().Column(header =>
        {
            header.Item().Width(180).Image(new MemoryStream(BrandPng()));
            header.Item().PaddingTop(4).Text(OneLine(result.CompanyName)).Bold().FontSize(13);
            header.Item().Text(text =>
            {
                text.DefaultTextStyle(s => s.FontSize(9).FontColor("#444444"));
                text.Span(OneLine(result.Title));
                if (!string.IsNullOrWhiteSpace(result.Period))
                    text.Span("   " + OneLine(result.Period));
            });
            if (result.HeaderLines is { Count: > 0 } headerLines)
                foreach (var line in headerLines)
                    header.Item().PaddingTop(1).Text(OneLine(line)).FontSize(8).FontColor("#444444");
        });
        page.Content().PaddingTop(8).Column(content =>
        {
            if (reportPage is not null)
                content.Item().PaddingBottom(4).Text(OneLine(reportPage.Caption)).Bold().FontSize(10);
            content.Item().Table(table =>
            {
                // When the money columns at their fixed width would not fit the page, every column
                // is set proportionally instead, the money columns weighing more.
                var moneyCount = result.Columns.Count(c => c.Kind == ReportColumnKind.Money);
                const float moneyWidth = 95;
                var pageW = (result.Landscape ? PageSizes.A4.Landscape() : PageSizes.A4.Portrait()).Width;
                // For example, portrait A4 is about 595 points wide, leaving 523 once margins are
                // removed; six money columns need 570, so the table switches to proportional
                // widths.
                var wide = moneyCount * moneyWidth > pageW - 72;
                table.ColumnsDefinition(columns =>
                {
                    for (var i = 0; i < result.Columns.Count; i++)
                    {
                        if (result.Columns[i].Kind == ReportColumnKind.Money)
                        {
                            if (wide) columns.RelativeColumn(3);
                            else columns.ConstantColumn(moneyWidth);
                        }
                        else columns.RelativeColumn(wide ? 2 : i == 0 ? 3 : 2);
                    }
                });
                table.Header(header =>
                {
                    foreach (var c in result.Columns)
                        header.Cell().Text(OneLine(c.Name)).Bold().FontSize(9);
                });
                var rows = reportPage?.Rows ?? result.Rows;
                foreach (var row in rows)
                for (var i = 0; i < result.Columns.Count; i++)
                {
                    // Rows may be shorter than the column list; missing cells print as for null.
                    var value = row.Count > i ? row[i] : null;
                    var text = CellText(result.Columns[i], value);
                    // Right-aligned text goes in as it is, with no line flattening, so a line
                    // break inside it stays.
                    if (result.Columns[i].Kind == ReportColumnKind.Money || result.Columns[i].RightAlign)
                        table.Cell().AlignRight().Text(text).FontSize(9);
                    else
                        table.Cell().Text(OneLine(text)).FontSize(9);
                }
            });
        });
        page.Footer().AlignCenter().Text(text =>
        {
            text.DefaultTextStyle(s => s.FontSize(8).FontColor("#666666"));
            text.Span("Generated " + result.GeneratedOn.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + "   Page ");
            text.CurrentPageNumber();
            text.Span(" of ");
            text.TotalPages();
        });
    }

    /// <summary>
    /// A money value must convert to decimal; a value that cannot be read as a number throws and
    /// stops the render.
    /// </summary>
    private static string CellText(ReportColumn column, object? value) => column.Kind switch
    {
        ReportColumnKind.Money => (value is null ? 0m : Convert.ToDecimal(value, CultureInfo.InvariantCulture))
            .ToString("0.00", CultureInfo.InvariantCulture),
        _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty,
    };

    /// <summary>The brand logo, read from the embedded full-logo-orange-black.svg, rendered to a PNG
    /// and cached. Failing here fails every report PDF.</summary>
    private static readonly Lazy<byte[]> BrandPngCache = new(BrandPngBytes);

    private static byte[] BrandPng() => BrandPngCache.Value;

    private static byte[] BrandPngBytes()
    {
        var assembly = typeof(ReportPdf).Assembly;
        // SingleOrDefault throws if more than one resource name ends with the logo file name.
        var name = assembly.GetManifestResourceNames()
                       .SingleOrDefault(n => n.EndsWith("full-logo-orange-black.svg", StringComparison.Ordinal))
                   ?? throw new InvalidOperationException(
                       "the brand mark full-logo-orange-black.svg is not embedded in " + assembly.GetName().Name);
        using var source = assembly.GetManifestResourceStream(name)
                         ?? throw new InvalidOperationException("the brand mark full-logo-orange-black.svg has no resource stream");
        using var svg = new SKSvg();
        svg.Load(source);
        var picture = svg.Picture ?? throw new InvalidOperationException("no drawable picture in full-logo-orange-black.svg");
        var bounds = picture.CullRect;
        const int Width = 790;
        // The height keeps the SVG's aspect ratio at 790 pixels wide and never drops below 1; a
        // cull rect with zero width would make this division meaningless.
        var height = (int)Math.Max(1, MathF.Round(Width * (bounds.Height / bounds.Width)));
        using var surface = SkiaSharp.SKSurface.Create(
                                new SkiaSharp.SKImageInfo(Width, height))
                            ?? throw new InvalidOperationException("SkiaSharp could not create a raster surface for the brand mark.");
        var canvas = surface.Canvas;
        canvas.Clear(SkiaSharp.SKColors.Transparent);
        // Scaling comes before the translate, so the cull rect's origin is moved in SVG units and
        // only then scaled.
        canvas.Scale(Width / bounds.Width);
        canvas.Translate(-bounds.Left, -bounds.Top);
        canvas.DrawPicture(picture);
        using var image = surface.Snapshot();
        using var png = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
        return png.ToArray();
    }

    /// <summary>The table groups of a result: the unpaginated result's own rows in one group carrying
    /// no caption, or each page's caption with its rows in turn.</summary>
    internal static IEnumerable<(string? Caption, IReadOnlyList<IReadOnlyList<object?>> Rows)> TableGroups(
        ReportResult result)
        => result.Pages is { Count: > 0 } pages
            ? pages.Select(p => (p.Caption, p.Rows))
            : new[] { ((string?)null, result.Rows) };
}
