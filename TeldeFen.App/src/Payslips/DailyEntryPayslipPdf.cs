using System.Globalization;
using TeldeFen.App.ViewModels;
using TeldeFen.TaxRules;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace TeldeFen.App.Payslips;

/// The daily-entries payslip. Every item on the page is a cell at its own rectangle, in twips,
/// placed by its section: the header at the top, the detail rows below it, and everything else
/// below the detail rows. The page is A4 and the text is set in Lato.
public static class DailyEntryPayslipPdf
{
    /// Height of the header section; the detail rows start below it.
    internal const int GroupHeaderHeightTwips = 2415;

    /// The pitch of one detail row.
    internal const int DetailRowHeightTwips = 300;

    /// The pitch of the day rows in the daily grid.
    internal const int DayRowPitchTwips = 425;

    /// Days in a week, one row each.
    private const int DayRows = 7;

    /// Five-week grids are two bands for width: three blocks, then two.
    private static readonly IReadOnlyList<int> Band1Rows =
        [992, 1417, 1843, 2268, 2693, 3118, 3543];

    private static readonly IReadOnlyList<int> Band2Rows =
        [4819, 5244, 5669, 6094, 6520, 6945, 7370];

    private static readonly IReadOnlyList<(int Date, int Hours, int Contract)> Band1Columns =
        [(1417, 2409, 3118), (4394, 5386, 6094), (7370, 8362, 9071)];

    private static readonly IReadOnlyList<(int Date, int Hours, int Contract)> Band2Columns =
        [(1417, 2409, 3118), (4394, 5386, 6094)];

    private static readonly IReadOnlyList<(int Start, int End, int Contract)> Band1Headers =
        [(1417, 2409, 3260), (4535, 5386, 6236), (7370, 8362, 9213)];

    private static readonly IReadOnlyList<(int Start, int End, int Contract)> Band2Headers =
        [(1417, 2409, 3260), (4394, 5386, 6236)];

    private static readonly string[] DayNames =
        ["Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday"];

    /// <summary>
    /// The page width in twips, from the A4 width in points times 20.
    /// </summary>
    private static readonly int PageWidthTwips = (int)(PageSizes.A4.Width * 20f);

    /// <summary>
    /// The QuestPDF license has to be set before any document is generated, and the static
    /// constructor does that on first use.
    /// </summary>
    static DailyEntryPayslipPdf() => QuestPDF.Settings.License = LicenseType.Community;

    public static byte[] Render(DailyEntryPayslipPage page, CompanyHeader header) =>
        RenderForEmployees([page], header);

    public static byte[] RenderForEmployees(IReadOnlyList<DailyEntryPayslipPage> pages, CompanyHeader header)
    {
        ArgumentNullException.ThrowIfNull(pages);
        ArgumentNullException.ThrowIfNull(header);
        return Document.Create(document =>
        {
            foreach (var page in pages)
            {
                document.Page(pdfPage => ComposePage(pdfPage, Cells(page, header)));
            }
        }).GeneratePdf();
    }

    public static IReadOnlyList<byte[]> PreviewPages(
        IReadOnlyList<DailyEntryPayslipPage> pages, CompanyHeader header) =>
        Document.Create(document =>
        {
            foreach (var page in pages)
            {
                document.Page(pdfPage => ComposePage(pdfPage, Cells(page, header)));
            }
        }).GenerateImages().ToArray();

    /// The layout's own text: the text of every cell that is not blank.
    public static IReadOnlyList<string> LayoutLines(DailyEntryPayslipPage page, CompanyHeader header) =>
        Cells(page, header).Where(c => !c.IsBlank).Select(c => c.Text).ToArray();

    /// Everything the page is printed from, each cell with its section and its rectangle.
    public static IReadOnlyList<DailyEntryCell> Cells(
        DailyEntryPayslipPage page, CompanyHeader header)
    {
        ArgumentNullException.ThrowIfNull(page);
        ArgumentNullException.ThrowIfNull(header);

        var cells = new List<DailyEntryCell>();
        var earnings = page.Payslip.Lines.Where(l => IsKind(l, "earning")).ToArray();
        var deductions = page.Payslip.Lines.Where(l => IsKind(l, "deduction")).ToArray();
        // At least one detail row is kept even with no lines, so the footer sections always start
        // below a row's pitch. With 3 earnings and 5 deductions this is 5 rows, placing the footer
        // at 2415 + 5 * 300 = 3915 twips.
        var detailRows = Math.Max(Math.Max(earnings.Length, deductions.Length), 1);

        HeaderBlock(cells, page, header);
        LineRows(cells, earnings, deductions, detailRows);
        DailyGrid(cells, page.Daily);
        TotalsColumn(cells, earnings, deductions, page.Payslip.NetPay);
        YearToDate(cells, page.Daily);
        HoursRow(cells, page.Daily);

        return cells;
    }

    private static void HeaderBlock(
        List<DailyEntryCell> cells, DailyEntryPayslipPage page, CompanyHeader header)
    {
        // The top band: the title, the company, the pay point, and the employee's details and pay date.
        Add(cells, "Pay Advice",
            DailyEntrySection.GroupHeader, 567, 142, 2693, 567, 12, bold: true);
        Add(cells, header.Name,
            DailyEntrySection.GroupHeader, 3260, 142, 3968, 567, 12, bold: true);
        Add(cells, "Pay Point",
            DailyEntrySection.GroupHeader, 7228, 142, 2693, 283, 12, bold: true);
        Add(cells, page.Daily.PayPoint,
            DailyEntrySection.GroupHeader, 7228, 425, 2693, 284, 9);
        Add(cells, "Employee Name",
            DailyEntrySection.GroupHeader, 850, 709, 1985, 283, 12, bold: true);
        Add(cells, "Identity No",
            DailyEntrySection.GroupHeader, 3260, 709, 1984, 283, 12, bold: true);
        Add(cells, "EmployeeNo",
            DailyEntrySection.GroupHeader, 5244, 709, 1984, 283, 12, bold: true);
        Add(cells, "Pay Date",
            DailyEntrySection.GroupHeader, 7228, 709, 2693, 283, 12, bold: true);
        Add(cells, page.Employee.FullName,
            DailyEntrySection.GroupHeader, 850, 992, 1985, 284, 10);
        Add(cells, page.Daily.IdentityNumber,
            DailyEntrySection.GroupHeader, 3260, 992, 1984, 284, 10);
        Add(cells, page.Employee.EmployeeNumber,
            DailyEntrySection.GroupHeader, 5244, 992, 1984, 284, 10);
        Add(cells,
            page.Payslip.PayDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            DailyEntrySection.GroupHeader, 7228, 992, 2693, 284, 10);

        // The earnings and deductions bands and their title row, straight off the form.
        Add(cells, "Earnings", DailyEntrySection.GroupHeader, 425, 1417, 4677, 284, 10, bold: true);
        Add(cells, "Deductions", DailyEntrySection.GroupHeader, 5386, 1417, 4394, 284, 10, bold: true);
        Add(cells, "Description", DailyEntrySection.GroupHeader, 425, 1843, 1418, 283, 9, bold: true);
        Add(cells, "Rate", DailyEntrySection.GroupHeader, 2126, 1843, 709, 283, 9, bold: true);
        Add(cells, "Qty", DailyEntrySection.GroupHeader, 3118, 1843, 425, 283, 9, bold: true);
        Add(cells, "Total", DailyEntrySection.GroupHeader, 3685, 1843, 1134, 283, 9, bold: true);
        Add(cells, "Description", DailyEntrySection.GroupHeader, 5386, 1843, 1417, 283, 9, bold: true);
        Add(cells, "Rate", DailyEntrySection.GroupHeader, 6945, 1843, 850, 283, 9, bold: true);
        Add(cells, "QTY", DailyEntrySection.GroupHeader, 8079, 1843, 425, 283, 9, bold: true);
        Add(cells, "Total", DailyEntrySection.GroupHeader, 8787, 1843, 1134, 283, 9, bold: true);
    }

    /// Earnings and deductions down the rows, one pair of cells per line, each on its own row.
    private static void LineRows(List<DailyEntryCell> cells,
        PayslipLine[] earnings, PayslipLine[] deductions, int rows)
    {
        for (var i = 0; i < rows; i++)
        {
            // Detail tops are relative to the detail section; PageTop adds the header height to
            // them.
            var rule = i * DetailRowHeightTwips;
            if (i < earnings.Length)
            {
                Add(cells, earnings[i].Description, DailyEntrySection.Detail, 425, rule, 1418, 283, 9);
                Add(cells, Money(earnings[i].Total), DailyEntrySection.Detail, 3685, rule, 1134, 283, 9,
                    alignRight: true);
            }
            if (i < deductions.Length)
            {
                Add(cells, deductions[i].Description, DailyEntrySection.Detail, 5386, rule, 1417, 283, 9);
                Add(cells, Money(deductions[i].Total), DailyEntrySection.Detail, 8787, rule, 1134, 283, 9,
                    alignRight: true);
            }
        }
    }

    /// The daily grid: five week blocks in two bands, a row per day, then the amount blocks.
    private static void DailyGrid(List<DailyEntryCell> cells, DailyEntryInfo daily)
    {
        // Week numbers run across the top of each band, those of the first band coming first.
        Add(cells, "Week 1", DailyEntrySection.GroupFooter, 1559, 142, 2268, 283, 9, bold: true);
        Add(cells, "Week 2", DailyEntrySection.GroupFooter, 4535, 142, 2268, 283, 9, bold: true);
        Add(cells, "Week 3", DailyEntrySection.GroupFooter, 7512, 142, 2268, 283, 9, bold: true);
        Add(cells, "Week 4", DailyEntrySection.GroupFooter, 1559, 3969, 2126, 283, 9, bold: true);
        Add(cells, "Week 5", DailyEntrySection.GroupFooter, 4535, 3969, 2268, 283, 9, bold: true);

        // Each band's own rows, at the form's pitch: the column letters, then the day names.
        for (var block = 0; block < 3; block++)
        {
            WeekBlockHeaders(cells, Band1Headers[block], 425);
        }
        for (var block = 0; block < 2; block++)
        {
            WeekBlockHeaders(cells, Band2Headers[block], 4252);
        }
        DayNamesColumn(cells, Band1Rows);
        DayNamesColumn(cells, Band2Rows);

        var entries = daily.Entries;
        for (var day = 0; day < entries.Count; day++)
        {
            var week = day / DayRows;
            // Only five weeks, 35 days, have places on the grid; later entries are not printed.
            if (week >= 5)
            {
                break;
            }

            // Weeks 0 to 2 go in the first band, 3 and 4 in the second. Day 24, for instance, is
            // week 3 and weekday 3, so it lands in Band2Columns[0] at Band2Rows[3].
            var columns = week < 3 ? Band1Columns[week] : Band2Columns[week - 3];
            var row = (week < 3 ? Band1Rows : Band2Rows)[day % DayRows];
            Add(cells, entries[day].DateText, DailyEntrySection.GroupFooter,
                columns.Date, row, 850, 284, 8.5);
            // Zero hours print as blank rather than 0.00.
            Add(cells, entries[day].Hours == 0m ? string.Empty : Hours(entries[day].Hours),
                DailyEntrySection.GroupFooter, columns.Hours, row, 567, 284, 8.5);
            Add(cells, entries[day].Contract, DailyEntrySection.GroupFooter,
                columns.Contract, row, 851, 284, 8.5);
        }

        AmountBlock(cells, "Normal ", daily.NormalAmount, 4110, 4394);
        AmountBlock(cells, "Over Time ", daily.OvertimeAmount, 4677, 4961);
        AmountBlock(cells, "Sunday ", daily.SundayAmount, 5244, 5528);
        AmountBlock(cells, " Public Holiday ", daily.PublicHolidayAmount, 5811, 6094);
    }

    /// The totals column: gross earnings, total deductions and net pay.
    private static void TotalsColumn(List<DailyEntryCell> cells,
        PayslipLine[] earnings, PayslipLine[] deductions, decimal netPay)
    {
        Add(cells, "Gross Earnings", DailyEntrySection.GroupFooter, 7512, 7087, 2268, 283, 9, bold: true);
        Add(cells, Money(earnings.Sum(l => l.Total)),
            DailyEntrySection.GroupFooter, 7512, 7370, 2268, 284, 9, alignRight: true);
        Add(cells, "Total Deductions", DailyEntrySection.GroupFooter, 7512, 7795, 2268, 284, 9, bold: true);
        Add(cells, Money(deductions.Sum(l => l.Total)),
            DailyEntrySection.GroupFooter, 7512, 8079, 2268, 283, 9, alignRight: true);
        Add(cells, "NetEarnings", DailyEntrySection.GroupFooter, 7512, 8646, 2268, 425, 9, bold: true);
        Add(cells, Money(netPay),
            DailyEntrySection.GroupFooter, 7512, 9071, 2268, 283, 9, alignRight: true);
    }

    /// The employee's year-to-date block: taxable earnings, tax paid and UIF.
    private static void YearToDate(List<DailyEntryCell> cells, DailyEntryInfo daily)
    {
        Add(cells, "Year to Date", DailyEntrySection.GroupFooter, 1417, 7795, 5528, 284, 9, bold: true);
        Add(cells, "Taxable Earnings", DailyEntrySection.GroupFooter, 1417, 8079, 1701, 283, 9, bold: true);
        Add(cells, "Tax Paid", DailyEntrySection.GroupFooter, 3543, 8079, 1276, 283, 9, bold: true);
        Add(cells, "UIF", DailyEntrySection.GroupFooter, 5244, 8079, 1559, 283, 9, bold: true);
        Add(cells, R(daily.TaxableEarnings), DailyEntrySection.GroupFooter, 1417, 8362, 1701, 284, 9,
            alignRight: true);
        Add(cells, Money(daily.TaxPaid), DailyEntrySection.GroupFooter, 3543, 8362, 1276, 284, 9,
            alignRight: true);
        Add(cells, Money(daily.Uif), DailyEntrySection.GroupFooter, 5244, 8362, 1559, 284, 9,
            alignRight: true);
    }

    /// The worked hours by kind, with their rates on the row below.
    private static void HoursRow(List<DailyEntryCell> cells, DailyEntryInfo daily)
    {
        Add(cells, "Normal Hours", DailyEntrySection.GroupFooter, 1417, 8929, 1418, 284, 9, bold: true);
        Add(cells, "Over Time", DailyEntrySection.GroupFooter, 2835, 8929, 1417, 284, 9, bold: true);
        Add(cells, "Sunday Hours", DailyEntrySection.GroupFooter, 4252, 8929, 1417, 284, 9, bold: true);
        Add(cells, "Public Holiday", DailyEntrySection.GroupFooter, 5669, 8929, 1276, 284, 9, bold: true);
        Add(cells, Hours(daily.NormalHours), DailyEntrySection.GroupFooter, 1417, 9213, 1418, 283, 9,
            alignRight: true);
        Add(cells, Hours(daily.OvertimeHours), DailyEntrySection.GroupFooter, 2835, 9213, 1417, 283, 9,
            alignRight: true);
        Add(cells, Hours(daily.SundayHours), DailyEntrySection.GroupFooter, 4252, 9213, 1417, 283, 9,
            alignRight: true);
        Add(cells, Hours(daily.PublicHolidayHours), DailyEntrySection.GroupFooter, 5669, 9213, 1276, 283, 9,
            alignRight: true);
        // Rates are printed with the hours format, with two decimals and no currency sign.
        Add(cells, Hours(daily.NormalRate), DailyEntrySection.GroupFooter, 1417, 9496, 1418, 283, 9,
            alignRight: true);
        Add(cells, Hours(daily.OvertimeRate), DailyEntrySection.GroupFooter, 2835, 9496, 1417, 283, 9,
            alignRight: true);
        Add(cells, Hours(daily.SundayRate), DailyEntrySection.GroupFooter, 4252, 9496, 1417, 283, 9,
            alignRight: true);
        Add(cells, Hours(daily.PublicHolidayRate), DailyEntrySection.GroupFooter, 5669, 9496, 1276, 283, 9,
            alignRight: true);
    }

    /// A block's Date/Hrs/Contr column letters, at their columns, on the band's own first row.
    private static void WeekBlockHeaders(
        List<DailyEntryCell> cells, (int Start, int End, int Contract) columns, int top)
    {
        Add(cells, "Date", DailyEntrySection.GroupFooter, columns.Start, top, 709, 283, 9, bold: true);
        Add(cells, "Hrs", DailyEntrySection.GroupFooter, columns.End, top, 567, 283, 9, bold: true);
        Add(cells, "Contr", DailyEntrySection.GroupFooter, columns.Contract, top, 709, 283, 9, bold: true);
    }

    private static void DayNamesColumn(List<DailyEntryCell> cells, IReadOnlyList<int> rows)
    {
        for (var day = 0; day < DayRows; day++)
        {
            Add(cells, DayNames[day], DailyEntrySection.GroupFooter, 425, rows[day], 992, 284, 8.5);
        }
    }

    /// An amount block: its title, and below it the amount, left blank when it is zero.
    private static void AmountBlock(
        List<DailyEntryCell> cells, string title, decimal amount, int titleTop, int valueTop)
    {
        Add(cells, title, DailyEntrySection.GroupFooter, 7795, titleTop, 1843, 284, 9, bold: true);
        Add(cells, amount == 0m ? string.Empty : R(amount),
            DailyEntrySection.GroupFooter, 7795, valueTop, 1843, 283, 9);
    }

    /// <summary>
    /// A null text is stored as an empty string, so later code can read Text without null checks.
    /// </summary>
    private static void Add(
        List<DailyEntryCell> cells, string text, DailyEntrySection section,
        int left, int top, int width, int height, double fontSize,
        bool bold = false, bool alignRight = false) =>
        cells.Add(new DailyEntryCell(
            text ?? string.Empty, section, left, top, width, height, fontSize, bold, alignRight));

    /// <summary>
    /// The match is ordinal and case-sensitive; lines of any other kind are left off the earnings
    /// and deductions.
    /// </summary>
    private static bool IsKind(PayslipLine line, string kind) =>
        string.Equals(line.Kind, kind, StringComparison.Ordinal);

    private static string Money(decimal value) => value.ToString("#,##0.00", CultureInfo.InvariantCulture);

    private static string R(decimal value) => "R" + value.ToString("#,##0.00", CultureInfo.InvariantCulture);

    private static string Hours(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);

    /// Where a cell sits on the page: header cells at their own top, detail cells below the
    /// header, and all other cells below the detail rows.
    private static int PageTop(DailyEntryCell cell, int detailRows) => cell.Section switch
    {
        DailyEntrySection.GroupHeader => cell.TopTwips,
        DailyEntrySection.Detail => GroupHeaderHeightTwips + cell.TopTwips,
        _ => GroupHeaderHeightTwips + detailRows * DetailRowHeightTwips + cell.TopTwips,
    };

    /// The page, row by row. A row is the cells at one top, laid left to right, and it reaches
    /// down to where the next row starts; the last row is as tall as its tallest cell.
    ///
    /// Each cell spans from its own left edge to the next cell's, or further when it is wider.
    /// A right-aligned cell spans from the previous cell's right edge to its own right edge, so
    /// its amount is right-aligned to its block's right edge.
    private static void ComposePage(
        PageDescriptor pdfPage, IReadOnlyList<DailyEntryCell> cells)
    {
        // The detail-row count is read back off the cells rather than passed in, so this must
        // agree with how LineRows sets detail tops at multiples of DetailRowHeightTwips.
        var detailRows = DetailRowCount(cells);
        var placed = cells.Select(c => (Cell: c, Top: PageTop(c, detailRows))).ToList();
        var tops = placed.Select(p => p.Top).Distinct().OrderBy(t => t).ToArray();

        pdfPage.Size(PageSizes.A4);
        pdfPage.Margin(0, Unit.Point);
        pdfPage.Content().Column(column =>
        {
            column.Spacing(0, Unit.Point);
            for (var i = 0; i < tops.Length; i++)
            {
                var top = tops[i];
                var rowCells = placed
                    .Where(p => p.Top == top)
                    .OrderBy(p => p.Cell.LeftTwips)
                    .Select(p => p.Cell)
                    .ToList();
                var nextTop = i + 1 < tops.Length
                    ? tops[i + 1]
                    : top + rowCells.Max(c => c.HeightTwips);
                // Rows are stacked in a column, so a row's height is the gap to the next distinct
                // top; a cell taller than that gap is cut to it. The minimum of 1 keeps a
                // zero-height item out of the column.
                var height = Math.Max(nextTop - top, 1);

                column.Item().Height(Twips(height)).Row(row =>
                {
                    var rowCells2 = rowCells
                        .OrderBy(c => c.LeftTwips)
                        .ToList();
                    var painted = 0;
                    for (var ci = 0; ci < rowCells2.Count; ci++)
                    {
                        var c = rowCells2[ci];
                        var rowLeft = c.LeftTwips;
                        var rowRight = c.LeftTwips + Math.Max(c.WidthTwips, 1);
                        var next = ci + 1 < rowCells2.Count
                            ? rowCells2[ci + 1].LeftTwips
                            : PageWidthTwips;
                        var right = Math.Max(rowRight, next);

                        var left = rowLeft;
                        if (c.AlignRight)
                        {
                            right = rowRight;
                            // A right-aligned amount widens leftward to the previous cell's right
                            // edge, so its text lines up on its own right edge whatever the cell's
                            // width.
                            left = Math.Min(rowLeft, ci > 0 ? RightOf(rowCells2[ci - 1]) : 0);
                        }
                        // Cells in a row never overlap: each starts no earlier than where the
                        // previous one ended, so a wide cell pushes the next one right.
                        left = Math.Max(left, painted);
                        // The span is kept at least one twip wide and never past the page edge, so
                        // a cell placed at or beyond the right edge still gets a valid, if tiny,
                        // slot.
                        right = Math.Clamp(right, left + 1, PageWidthTwips);

                        if (left > painted)
                            Blank(row.ConstantItem(Twips(left - painted)));
                        if (c.AlignRight)
                            PrintCell(row.ConstantItem(Math.Max(Twips(right - left), 0.1f)).AlignRight(), c, height);
                        else
                            PrintCell(row.ConstantItem(Math.Max(Twips(right - left), 0.1f)), c, height);
                        painted = Math.Max(painted, right);
                    }
                    // Any width left after the last cell is filled so the row takes the full page
                    // width.
                    if (painted < PageWidthTwips)
                        Blank(row.RelativeItem());
                });
            }
        });
    }

    /// Twips to points, as a float for the page's constants.
    private static float Twips(int twips) => twips / 20f;

    private static int RightOf(DailyEntryCell cell) => cell.LeftTwips + Math.Max(cell.WidthTwips, 1);

    /// Empty space between cells along the row.
    private static void Blank(IContainer slot) =>
        slot.Text(t =>
        {
            // The tiny font stops a blank slot from forcing its row taller than its set height.
            t.DefaultTextStyle(TextStyle.Default.FontSize(1));
            t.Span(string.Empty);
        });

    /// A cell's print, at its own size and weight, in Lato, its line height set from the row's
    /// height and the font size.
    private static void PrintCell(IContainer slot, DailyEntryCell cell, int rowHeightTwips)
    {
        // The line height is a multiple of the font size, set so that one line fills about 92% of
        // the row. For a 300-twip row in 9 pt this is 15 * 0.92 / 9 ≈ 1.53, clamped to 1.1.
        var lineHeight = rowHeightTwips / 20f * 0.92f / (float)cell.FontSize;
        var block = slot.Text(cell.Text)
            .FontSize((float)cell.FontSize)
            .FontFamily("Lato")
            .LineHeight(Math.Clamp(lineHeight, 0.35f, 1.1f));
        if (cell.Bold)
        {
            block.Bold();
        }
    }

    /// The detail-row count of a layout's own cells, read back off their tops; one when the
    /// layout has no detail cells.
    private static int DetailRowCount(IReadOnlyList<DailyEntryCell> cells)
    {
        var details = cells.Where(c => c.Section == DailyEntrySection.Detail).ToList();
        return details.Count == 0
            ? 1
            : details.Max(c => c.TopTwips) / DetailRowHeightTwips + 1;
    }
}
