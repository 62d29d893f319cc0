/*
 * Builds a payslip as a flat list of positioned cells and lays them out with QuestPDF as PDF pages
 * or page images. Cells collects text cells and rules in twips for each payslip. Each cell belongs
 * to one of three bands: group header, group footer or page footer. ComposePage adds each band's
 * offset to get a page position, turns every distinct position down the page into a fixed-height
 * row, and places that row's cells left to right at their offsets. RenderForEmployees and
 * PreviewPages run the same per-page composition, and LayoutLines returns the text from the same
 * list. The brand mark is rasterised once from an embedded SVG into a PNG that BrandPng hands out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeldeFen.App.ViewModels;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SkiaSharp;
using Svg.Skia;

namespace TeldeFen.App.Payslips;

public static class PayslipPdf
{
    /// <summary>
    /// Matched with an ordinal EndsWith against the assembly's manifest resource names. Exactly one
    /// resource must match: none throws below, and more than one makes SingleOrDefault throw.
    /// </summary>
    public const string BrandResourceSuffix = "full-logo-orange-black.svg";

    public const float BrandWidthPoints = 180;

    /// <summary>
    /// A point is 20 twips, so A4's width in points times 20 gives its width in twips, truncated by
    /// the cast. ComposePage uses this as the right edge of every row.
    /// </summary>
    private static readonly int PageWidthTwips = (int)(PageSizes.A4.Width * 20f);

    /// <summary>Each band is drawn from its own origin; these are the bands' offsets down the page,
    /// in twips.</summary>
    internal const int GroupFooterTopTwips = 4395;

    /// <summary>
    /// Added by SectionTop to every page-footer cell. For example, the page footer's first rule at
    /// 2835 lands at 9705 + 2835 = 12540 twips down the page.
    /// </summary>
    internal const int PageFooterTopTwips = 9705;

    /// <summary>
    /// Caps earnings and deductions at 15 each. Row n is placed at 90 + 270n in the group footer,
    /// so the last row sits at 3870, above the totals rule at 4230.
    /// </summary>
    internal const int GridRows = 15;

    /// <summary>
    /// PrintCell sets this family on every text cell it draws.
    /// </summary>
    public const string RenderFontFamily = "Lato";

    /// <summary>
    /// Rasterises the SVG on the first BrandPng call only. The default Lazy mode is thread-safe,
    /// and an exception thrown by the factory is cached and rethrown on every later access.
    /// </summary>
    private static readonly Lazy<byte[]> BrandPngCache = new(() =>
    {
        var assembly = typeof(PayslipPdf).Assembly;
        var resource = assembly.GetManifestResourceNames().SingleOrDefault(n => n.EndsWith(BrandResourceSuffix, StringComparison.Ordinal))
            ?? throw new InvalidOperationException($"the brand mark {BrandResourceSuffix} is not embedded in {assembly.GetName().Name}");
        using var stream = assembly.GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException($"the brand mark {BrandResourceSuffix} has no resource stream");
        using var svg = new SKSvg();
        svg.Load(stream);
        var picture = svg.Picture ?? throw new InvalidOperationException($"no drawable picture in {BrandResourceSuffix}");
        // CullRect gives the picture's drawn bounds, which may not start at the origin.
        var canvasSize = picture.CullRect;
        // Keeps the aspect ratio at a fixed width of 790 pixels. For example, a 400 by 200 picture
        // gives round(790 × 0.5) = 395 pixels high. Max keeps very flat pictures at least one
        // pixel tall.
        var renderHeight = (int)Math.Max(1, MathF.Round(790f * (canvasSize.Height / canvasSize.Width)));
        using var surface = SKSurface.Create(new SKImageInfo(790, renderHeight))
            ?? throw new InvalidOperationException("SkiaSharp could not create a raster surface for the brand mark.");
        var canvas = surface.Canvas;
        // Clearing to transparent leaves everything outside the drawing transparent in the PNG.
        canvas.Clear(SKColors.Transparent);
        // The scale is set before the translate, so the translate is measured in picture units. A
        // point p is drawn at scale × (p − top-left), which moves the bounds' corner to the pixel
        // origin.
        canvas.Scale(790f / canvasSize.Width);
        canvas.Translate(-canvasSize.Left, -canvasSize.Top);
        canvas.DrawPicture(picture);
        using var image = surface.Snapshot();
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    });

    /// <summary>
    /// Sets the QuestPDF licence. The static constructor runs before any member of this class is
    /// used, so no document is generated before the licence is set.
    /// </summary>
    static PayslipPdf()
    {
        QuestPDF.Settings.License = LicenseType.Community;
    }

    /// <summary>
    /// Wraps one payslip as a single page. Cells fills in an empty employee and detail when either
    /// is null.
    /// </summary>
    public static byte[] Render(PayslipViewModel payslip, CompanyHeader header,
        PayslipEmployee? employee = null, NewPayslipDetail? detail = null)
        => RenderForEmployees([new PayslipPage(payslip, employee, detail)], header);

    /// <summary>
    /// Every page gets no employee or detail, so the identity, rate and hours fields on each page
    /// come out as those defaults.
    /// </summary>
    public static byte[] RenderAll(IReadOnlyList<PayslipViewModel> payslips, CompanyHeader header)
        => RenderForEmployees(payslips.Select(p => new PayslipPage(p, null, null)).ToList(), header);

    /// <summary>Renders a pay run's pages — one payslip per page — in order.</summary>
    public static byte[] RenderForEmployees(IReadOnlyList<PayslipPage> pages, CompanyHeader header)
    {
        ArgumentNullException.ThrowIfNull(pages);
        ArgumentNullException.ThrowIfNull(header);
        return Document.Create(document =>
        {
            // Builds one PDF page per entry, in list order, and computes each page's cells
            // independently of the others.
            foreach (var page in pages)
                document.Page(pdfPage => ComposePage(pdfPage, Cells(page.Payslip, header, page.Employee, page.Detail)));
        }).GeneratePdf();
    }

    /// <summary>The pages as images, rendered from the same layout <see cref="RenderForEmployees"/>
    /// prints.</summary>
    public static IReadOnlyList<byte[]> PreviewPages(IReadOnlyList<PayslipPage> pages, CompanyHeader header)
    {
        // Runs the same loop as RenderForEmployees, so any change to page composition has to be
        // made in both places to keep previews and PDFs alike. GenerateImages yields one image per
        // page.
        ArgumentNullException.ThrowIfNull(pages);
        ArgumentNullException.ThrowIfNull(header);
        return Document.Create(document =>
        {
            foreach (var page in pages)
                document.Page(pdfPage => ComposePage(pdfPage, Cells(page.Payslip, header, page.Employee, page.Detail)));
        }).GenerateImages().ToArray();
    }

    /// <summary>Text of every non-blank cell in draw order.</summary>
    public static IReadOnlyList<string> LayoutLines(PayslipViewModel payslip, CompanyHeader header, PayslipEmployee? employee = null, NewPayslipDetail? detail = null)
        => Cells(payslip, header, employee, detail).Where(c => !c.IsBlank).Select(c => c.Text).ToArray();

    /// <summary>
    /// Returns the cells in draw order: header, grid, totals, then page footer. ComposePage sorts
    /// by position anyway, but its sorts are stable, so this order still decides which cell comes
    /// first when two share a top and a left.
    /// </summary>
    public static IReadOnlyList<NewPayslipCell> Cells(PayslipViewModel payslip, CompanyHeader header, PayslipEmployee? employee = null, NewPayslipDetail? detail = null)
    {
        ArgumentNullException.ThrowIfNull(payslip);
        ArgumentNullException.ThrowIfNull(header);
        // An employee with two empty strings, so identity cells print empty instead of failing.
        employee ??= new PayslipEmployee(string.Empty, string.Empty);
        // A detail of nulls, empty strings, false flags and zero amounts, so nullable rates and
        // hours print empty and no optional block is switched on.
        detail ??= new NewPayslipDetail(null, null, null, null, null, null, "", "", "", "", false, false, false,
            0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m);
        var cells = new List<NewPayslipCell>();
        HeaderBlock(cells, payslip, header, employee, detail);
        LineGrid(cells, payslip);
        TotalsBlock(cells, payslip);
        PageFooterBlock(cells, payslip, header, employee, detail);
        return cells;
    }

    /// <summary>Group header: title, rules, company details, employee identity, rates, hours and the
    /// grid captions.</summary>
    private static void HeaderBlock(List<NewPayslipCell> cells, PayslipViewModel payslip, CompanyHeader header, PayslipEmployee employee, NewPayslipDetail detail)
    {
        // Rule takes start x, top and end x, so this rule is 10140 − 360 = 9780 twips long at top
        // 915.
        Rule(cells, NewPayslipSection.GroupHeader, 360, 915, 10140);
        Rule(cells, NewPayslipSection.GroupHeader, 0, 4320, 10440);
        // A vertical rule at x 7610 from top 378 to 850, in the header band.
        VerticalRule(cells, NewPayslipSection.GroupHeader, 7610, 378, 850);
        Add(cells, "PAY ADVICE", NewPayslipSection.GroupHeader, 390, 60, 1905, 270, 9, bold: true, align: NewPayslipAlign.Center, fontFamily: "Tahoma");
        // Carries no text, so PrintCell draws it as a blank that still occupies its slot at the
        // top-right of the page.
        Add(cells, string.Empty, NewPayslipSection.GroupHeader, 9264, 0, 1181, 850, 9, fontFamily: "Tahoma");
        Add(cells, "Pay Administrator", NewPayslipSection.GroupHeader, 7140, 60, 2124, 270, 9, bold: true, fontFamily: "Tahoma");
        Add(cells, "Processed by", NewPayslipSection.GroupHeader, 6015, 60, 1125, 270, 8.5, fontFamily: "Tahoma");
        // A null name still concatenates, producing a cell of just the space.
        Add(cells, " " + header.Name, NewPayslipSection.GroupHeader, 4170, 1080, 6270, 270, 9, bold: true, align: NewPayslipAlign.Right, fontFamily: "Tahoma");
        Add(cells, header.PhysicalAddress ?? string.Empty, NewPayslipSection.GroupHeader, 6570, 1410, 3870, 930, 9, align: NewPayslipAlign.Left, fontFamily: "Tahoma");
        // The label appears only when a registration number is present; otherwise an empty cell
        // holds the spot.
        Add(cells, header.UifRegistrationNumber is { Length: > 0 } uifRef ? "UIF Reg : " + uifRef : string.Empty, NewPayslipSection.GroupHeader, 4170, 1410, 1905, 270, 9, align: NewPayslipAlign.Right, fontFamily: "Tahoma");
        Add(cells, header.PayCycle ?? string.Empty, NewPayslipSection.GroupHeader, 6360, 615, 1155, 225, 10, align: NewPayslipAlign.Right, fontFamily: "Arial");
        // Invariant culture keeps the date format independent of the machine's locale.
        Add(cells, payslip.PayDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), NewPayslipSection.GroupHeader, 7830, 615, 1410, 225, 10, bold: true, align: NewPayslipAlign.Right, fontFamily: "Tahoma");
        Add(cells, employee.FullName, NewPayslipSection.GroupHeader, 480, 615, 5835, 225, 9, bold: true, align: NewPayslipAlign.Right, fontFamily: "Tahoma");
        // Employee rows step down 330 twips, from 1080 to 2070. The first two use the default
        // value width of 1905; occupation and payment method get 3870.
        EmployeeRow(cells, NewPayslipSection.GroupHeader, 1080, "& Employee Number :", employee.EmployeeNumber, 1905);
        EmployeeRow(cells, NewPayslipSection.GroupHeader, 1410, "ID Number :", employee.IdentityNumber, 1905);
        EmployeeRow(cells, NewPayslipSection.GroupHeader, 1740, "Occupation :", employee.Occupation, 3870);
        EmployeeRow(cells, NewPayslipSection.GroupHeader, 2070, "Payment Method :", employee.PaymentMethod, 3870);
        // The three rate and hours columns start at 240, 2205 and 4170: a 1905-twip cell plus a
        // 60-twip gap. Captions sit at 2415 and 3075, and RateValue and HoursValue put their
        // values at 2745 and 3405.
        RateCaption(cells, NewPayslipSection.GroupHeader, 240, 2415, "Hourly Rate");
        RateCaption(cells, NewPayslipSection.GroupHeader, 2205, 2415, "Overtime Rate");
        RateCaption(cells, NewPayslipSection.GroupHeader, 4170, 2415, "Sunday Rate");
        RateValue(cells, NewPayslipSection.GroupHeader, 240, detail.HourlyRate);
        RateValue(cells, NewPayslipSection.GroupHeader, 2205, detail.OvertimeRate);
        RateValue(cells, NewPayslipSection.GroupHeader, 4170, detail.SundayRate);
        RateCaption(cells, NewPayslipSection.GroupHeader, 240, 3075, "Normal Hours");
        RateCaption(cells, NewPayslipSection.GroupHeader, 2205, 3075, "Overtime Hours");
        RateCaption(cells, NewPayslipSection.GroupHeader, 4170, 3075, "Sunday Hours");
        HoursValue(cells, NewPayslipSection.GroupHeader, 240, detail.NormalHours);
        HoursValue(cells, NewPayslipSection.GroupHeader, 2205, detail.OvertimeHours);
        HoursValue(cells, NewPayslipSection.GroupHeader, 4170, detail.SundayHours);
        // The right-hand column repeats the caption-then-value pattern for payment period and date
        // joined, at the same tops as the rate and hours rows.
        Add(cells, "Payment Period", NewPayslipSection.GroupHeader, 6570, 2415, 3870, 270, 9, bold: true, align: NewPayslipAlign.Center, fontFamily: "Tahoma");
        Add(cells, detail.PaymentPeriod, NewPayslipSection.GroupHeader, 6570, 2745, 3870, 270, 9, align: NewPayslipAlign.Right, fontFamily: "Tahoma");
        Add(cells, "Date Joined", NewPayslipSection.GroupHeader, 6570, 3075, 3870, 270, 9, bold: true, align: NewPayslipAlign.Center, fontFamily: "Tahoma");
        Add(cells, employee.DateJoined, NewPayslipSection.GroupHeader, 6570, 3405, 3870, 270, 9, align: NewPayslipAlign.Right, fontFamily: "Tahoma");
        Add(cells, "Earnings", NewPayslipSection.GroupHeader, 105, 3810, 5145, 225, 10, bold: true, align: NewPayslipAlign.Center, fontFamily: "Tahoma");
        Add(cells, "Deductions", NewPayslipSection.GroupHeader, 5280, 3810, 5145, 225, 10, bold: true, align: NewPayslipAlign.Center, fontFamily: "Tahoma");
        // Loops over the captions, so the Earnings and Deductions column arrays must have at least
        // as many entries as Captions.
        for (var column = 0; column < NewPayslipColumns.Captions.Length; column++)
        {
            var (left, width) = NewPayslipColumns.Earnings[column];
            var (dLeft, dWidth) = NewPayslipColumns.Deductions[column];
            Add(cells, NewPayslipColumns.Captions[column], NewPayslipSection.GroupHeader, left, 4080, width, 225, 9, bold: true, fontFamily: "Tahoma");
            Add(cells, NewPayslipColumns.Captions[column], NewPayslipSection.GroupHeader, dLeft, 4080, dWidth, 225, 9, bold: true, fontFamily: "Tahoma");
        }
    }

    /// <summary>Fixed grid of 15 rows for earnings beside 15 for deductions; lines past the fifteenth
    /// of a kind are not shown. Columns are the header's.</summary>
    private static void LineGrid(List<NewPayslipCell> cells, PayslipViewModel payslip)
    {
        // Only lines whose Kind is exactly "earning" or "deduction" (ordinal, case-sensitive)
        // enter the grid. Each kind keeps its original order and stops at 15.
        var earnings = payslip.Lines.Where(l => IsKind(l, "earning")).Take(GridRows).ToArray();
        var deductions = payslip.Lines.Where(l => IsKind(l, "deduction")).Take(GridRows).ToArray();
        for (var row = 0; row < GridRows; row++)
        {
            // Row 0 sits at 90 and row 14 at 3870 within the group footer. For example, row 0
            // lands at 4395 + 90 = 4485 on the page.
            var top = 90 + 270 * row;
            // Rows beyond the lines present pass null, so they add no cells and no row tops, and
            // earnings and deductions share tops row by row.
            GridRow(cells, NewPayslipSection.GroupFooter, NewPayslipColumns.Earnings, top, row < earnings.Length ? earnings[row] : null);
            GridRow(cells, NewPayslipSection.GroupFooter, NewPayslipColumns.Deductions, top, row < deductions.Length ? deductions[row] : null);
        }
    }

    /// <summary>
    /// Writes one line across five columns, so the columns array needs at least five entries.
    /// </summary>
    private static void GridRow(List<NewPayslipCell> cells, NewPayslipSection section, (int Left, int Width)[] columns, int top, PayslipLine? line)
    {
        if (line is null)
            return; // a blank row draws nothing
        // A line with no code gets an empty code cell.
        Add(cells, line.Code?.ToString(CultureInfo.InvariantCulture) ?? string.Empty, section, columns[0].Left, top, columns[0].Width, 225, 8.5, align: NewPayslipAlign.Right, fontFamily: "Tahoma");
        Add(cells, line.Description, section, columns[1].Left, top, columns[1].Width, 225, 8.5, fontFamily: "Tahoma");
        // Columns 2 and 3 are always empty, but they still take their slots so the total lands in
        // its own column.
        Add(cells, string.Empty, section, columns[2].Left, top, columns[2].Width, 225, 8.5, align: NewPayslipAlign.Right, fontFamily: "Tahoma");
        Add(cells, string.Empty, section, columns[3].Left, top, columns[3].Width, 225, 8.5, align: NewPayslipAlign.Right, fontFamily: "Tahoma");
        // The total uses thousands separators; for example, 12345.5 prints as "12,345.50".
        Add(cells, Grouped(line.Total), section, columns[4].Left, top, columns[4].Width, 225, 8.5, align: NewPayslipAlign.Right, fontFamily: "Tahoma");
    }

    /// <summary>Group footer: the earnings and deductions totals and the net pay between their
    /// rules.</summary>
    private static void TotalsBlock(List<NewPayslipCell> cells, PayslipViewModel payslip)
    {
        // These rules sit at 4230, 4740 and 5250 in the group footer. The third spans only the
        // right half, from 7035, under the net pay.
        Rule(cells, NewPayslipSection.GroupFooter, 45, 4230, 10485);
        Rule(cells, NewPayslipSection.GroupFooter, 45, 4740, 10485);
        Rule(cells, NewPayslipSection.GroupFooter, 7035, 5250, 10485);
        // The totals sum every line of the kind, not just the first 15 shown in the grid. With
        // more than 15 lines of a kind, the total includes amounts that have no visible row.
        var earningsTotal = payslip.Lines.Where(l => IsKind(l, "earning")).Sum(l => l.Total);
        var deductionsTotal = payslip.Lines.Where(l => IsKind(l, "deduction")).Sum(l => l.Total);
        Add(cells, "Gross Earnings", NewPayslipSection.GroupFooter, 1725, 4350, 1785, 270, 9, bold: true, align: NewPayslipAlign.Center, fontFamily: "Tahoma");
        Add(cells, Plain(earningsTotal), NewPayslipSection.GroupFooter, 3585, 4350, 1575, 270, 9, align: NewPayslipAlign.Right, fontFamily: "Tahoma");
        Add(cells, "Gross Deductions", NewPayslipSection.GroupFooter, 7035, 4350, 1785, 270, 9, bold: true, align: NewPayslipAlign.Center, fontFamily: "Tahoma");
        Add(cells, Plain(deductionsTotal), NewPayslipSection.GroupFooter, 8895, 4350, 1575, 270, 9, align: NewPayslipAlign.Right, fontFamily: "Tahoma");
        Add(cells, "Nett Pay", NewPayslipSection.GroupFooter, 7035, 4860, 1785, 270, 9, bold: true, align: NewPayslipAlign.Center, fontFamily: "Tahoma");
        // Net pay comes straight from the payslip and is not derived from the two totals above.
        // Plain drops separators, so 12345.5 prints as "12345.50".
        Add(cells, Plain(payslip.NetPay), NewPayslipSection.GroupFooter, 8895, 4860, 1575, 270, 9, bold: true, align: NewPayslipAlign.Right, fontFamily: "Tahoma");
    }

    /// <summary>Page footer: shifts, year-to-date totals, the optional loan, savings and medical
    /// blocks, and the employee's identity and payment details.</summary>
    private static void PageFooterBlock(List<NewPayslipCell> cells, PayslipViewModel payslip, CompanyHeader header, PayslipEmployee employee, NewPayslipDetail detail)
    {
        Rule(cells, NewPayslipSection.PageFooter, 0, 2835, 10500);
        Rule(cells, NewPayslipSection.PageFooter, 3990, 4965, 7455);
        Add(cells, "Shifts", NewPayslipSection.PageFooter, 45, 30, 10455, 270, 9, bold: true, align: NewPayslipAlign.Center, fontFamily: "Tahoma");
        Add(cells, "This PayDate", NewPayslipSection.PageFooter, 45, 390, 1860, 270, 9, bold: true, align: NewPayslipAlign.Center, fontFamily: "Tahoma");
        Add(cells, detail.ShiftsThis, NewPayslipSection.PageFooter, 1905, 390, 1575, 270, 9, align: NewPayslipAlign.Left, fontFamily: "Tahoma");
        Add(cells, "MTD", NewPayslipSection.PageFooter, 3555, 390, 1860, 270, 9, bold: true, align: NewPayslipAlign.Center, fontFamily: "Tahoma");
        Add(cells, detail.ShiftsMtd, NewPayslipSection.PageFooter, 5415, 390, 1575, 270, 9, align: NewPayslipAlign.Left, fontFamily: "Tahoma");
        Add(cells, "YTD", NewPayslipSection.PageFooter, 7065, 390, 1860, 270, 9, bold: true, align: NewPayslipAlign.Center, fontFamily: "Tahoma");
        Add(cells, detail.ShiftsYtd, NewPayslipSection.PageFooter, 8925, 390, 1575, 270, 9, align: NewPayslipAlign.Left, fontFamily: "Tahoma");
        Add(cells, "(Year To Date Totals", NewPayslipSection.PageFooter, 45, 750, 10455, 270, 9, bold: true, align: NewPayslipAlign.Center, fontFamily: "Tahoma");
        Add(cells, "Taxable Income", NewPayslipSection.PageFooter, 45, 1110, 1860, 270, 9, bold: true, align: NewPayslipAlign.Center, fontFamily: "Tahoma");
        Add(cells, "Normal Tax Paid", NewPayslipSection.PageFooter, 45, 1462, 1860, 270, 9, bold: true, align: NewPayslipAlign.Center, fontFamily: "Tahoma");
        Add(cells, "LumpSum Income", NewPayslipSection.PageFooter, 3555, 1110, 1860, 270, 9, bold: true, align: NewPayslipAlign.Center, fontFamily: "Tahoma");
        Add(cells, "LumpSum Tax Paid", NewPayslipSection.PageFooter, 3555, 1462, 1860, 270, 9, bold: true, align: NewPayslipAlign.Center, fontFamily: "Tahoma");
        Add(cells, "UIF Remuneration", NewPayslipSection.PageFooter, 7065, 1110, 1860, 270, 9, bold: true, align: NewPayslipAlign.Center, fontFamily: "Tahoma");
        Add(cells, "UIF Paid", NewPayslipSection.PageFooter, 7065, 1462, 1860, 270, 9, bold: true, align: NewPayslipAlign.Center, fontFamily: "Tahoma");
        // Missing year totals print as zeros. Every year-to-date value uses separators except UIF
        // paid, which uses Plain.
        var year = payslip.YearTotals;
        Add(cells, Grouped(year?.TaxableIncome ?? 0), NewPayslipSection.PageFooter, 1905, 1110, 1575, 270, 9, align: NewPayslipAlign.Left, fontFamily: "Tahoma");
        Add(cells, Grouped(year?.TaxPaid ?? 0), NewPayslipSection.PageFooter, 1905, 1462, 1575, 270, 9, align: NewPayslipAlign.Left, fontFamily: "Tahoma");
        Add(cells, Grouped(year?.LumpSumIncome ?? 0), NewPayslipSection.PageFooter, 5415, 1110, 1575, 270, 9, align: NewPayslipAlign.Left, fontFamily: "Tahoma");
        Add(cells, Grouped(year?.LumpSumTaxPaid ?? 0), NewPayslipSection.PageFooter, 5415, 1462, 1575, 270, 9, align: NewPayslipAlign.Left, fontFamily: "Tahoma");
        Add(cells, Grouped(year?.Remuneration ?? 0), NewPayslipSection.PageFooter, 8925, 1110, 1575, 270, 9, align: NewPayslipAlign.Left, fontFamily: "Tahoma");
        Add(cells, Plain(year?.UifPaid ?? 0), NewPayslipSection.PageFooter, 8925, 1462, 1575, 270, 9, align: NewPayslipAlign.Left, fontFamily: "Tahoma");
        // Each optional block has its own fixed top (1814, 2166 and 2518, 352 apart). A block
        // switched off leaves a gap; the blocks below it do not move up.
        if (detail.ShowLoans)
        {
            Add(cells, "Loan Amount", NewPayslipSection.PageFooter, 45, 1814, 1860, 270, 9, bold: true, align: NewPayslipAlign.Center, fontFamily: "Tahoma");
            Add(cells, Grouped(detail.LoanAmount), NewPayslipSection.PageFooter, 1905, 1814, 1575, 270, 9, align: NewPayslipAlign.Left, fontFamily: "Tahoma");
            Add(cells, "Paid", NewPayslipSection.PageFooter, 3555, 1814, 1860, 270, 9, bold: true, align: NewPayslipAlign.Center, fontFamily: "Tahoma");
            Add(cells, Grouped(detail.LoanPaid), NewPayslipSection.PageFooter, 5415, 1814, 1575, 270, 9, align: NewPayslipAlign.Left, fontFamily: "Tahoma");
            Add(cells, "Balance", NewPayslipSection.PageFooter, 7065, 1814, 1860, 270, 9, bold: true, align: NewPayslipAlign.Center, fontFamily: "Tahoma");
            Add(cells, Grouped(detail.LoanBalance), NewPayslipSection.PageFooter, 8925, 1814, 1575, 270, 9, align: NewPayslipAlign.Left, fontFamily: "Tahoma");
        }

        if (detail.ShowSavings)
        {
            Add(cells, "Savings", NewPayslipSection.PageFooter, 45, 2166, 1860, 270, 9, bold: true, align: NewPayslipAlign.Center, fontFamily: "Tahoma");
            Add(cells, Grouped(detail.SavingsAmount), NewPayslipSection.PageFooter, 1905, 2166, 1575, 270, 9, align: NewPayslipAlign.Left, fontFamily: "Tahoma");
            Add(cells, "Withdrawn", NewPayslipSection.PageFooter, 3555, 2166, 1860, 270, 9, bold: true, align: NewPayslipAlign.Center, fontFamily: "Tahoma");
            Add(cells, Grouped(detail.SavingsWithdrawn), NewPayslipSection.PageFooter, 5415, 2166, 1575, 270, 9, align: NewPayslipAlign.Left, fontFamily: "Tahoma");
            Add(cells, "Balance", NewPayslipSection.PageFooter, 7065, 2166, 1860, 270, 9, bold: true, align: NewPayslipAlign.Center, fontFamily: "Tahoma");
            Add(cells, Grouped(detail.SavingsBalance), NewPayslipSection.PageFooter, 8925, 2166, 1575, 270, 9, align: NewPayslipAlign.Left, fontFamily: "Tahoma");
        }

        if (detail.ShowMedical)
        {
            Add(cells, "Company Medical", NewPayslipSection.PageFooter, 45, 2518, 1860, 270, 9, bold: true, align: NewPayslipAlign.Center, fontFamily: "Tahoma");
            Add(cells, Grouped(detail.CompanyMedical), NewPayslipSection.PageFooter, 1905, 2518, 1575, 270, 9, align: NewPayslipAlign.Left, fontFamily: "Tahoma");
            Add(cells, "Taxable Amount", NewPayslipSection.PageFooter, 3555, 2518, 1860, 270, 9, bold: true, align: NewPayslipAlign.Center, fontFamily: "Tahoma");
            Add(cells, Grouped(detail.MedicalTaxableAmount), NewPayslipSection.PageFooter, 5415, 2518, 1575, 270, 9, align: NewPayslipAlign.Left, fontFamily: "Tahoma");
            Add(cells, "Medical Paid", NewPayslipSection.PageFooter, 7065, 2518, 1860, 270, 9, bold: true, align: NewPayslipAlign.Center, fontFamily: "Tahoma");
            Add(cells, Grouped(detail.MedicalPaid), NewPayslipSection.PageFooter, 8925, 2518, 1575, 270, 9, align: NewPayslipAlign.Left, fontFamily: "Tahoma");
        }

        // Identity and payment details start at 3705 and step down 330 twips, below the full-width
        // rule at 2835.
        Add(cells, "Employee Name :", NewPayslipSection.PageFooter, 45, 3705, 1905, 270, 9, bold: true, align: NewPayslipAlign.Center, fontFamily: "Tahoma");
        Add(cells, employee.FullName, NewPayslipSection.PageFooter, 2010, 3705, 5440, 270, 9, align: NewPayslipAlign.Left, fontFamily: "Tahoma");
        Add(cells, "Employee Number :", NewPayslipSection.PageFooter, 45, 4035, 1905, 270, 9, bold: true, align: NewPayslipAlign.Center, fontFamily: "Tahoma");
        Add(cells, employee.EmployeeNumber, NewPayslipSection.PageFooter, 2010, 4035, 1905, 270, 9, align: NewPayslipAlign.Left, fontFamily: "Tahoma");
        Add(cells, "Net Pay", NewPayslipSection.PageFooter, 45, 4695, 1905, 270, 9, bold: true, align: NewPayslipAlign.Center, fontFamily: "Tahoma");
        Add(cells, Grouped(payslip.NetPay), NewPayslipSection.PageFooter, 2010, 4695, 1905, 270, 9, align: NewPayslipAlign.Left, fontFamily: "Tahoma");
        Add(cells, "Payment Method", NewPayslipSection.PageFooter, 7530, 3705, 2970, 270, 9, bold: true, align: NewPayslipAlign.Center, fontFamily: "Tahoma");
        Add(cells, employee.PaymentMethod, NewPayslipSection.PageFooter, 7530, 4035, 2970, 270, 9, align: NewPayslipAlign.Left, fontFamily: "Tahoma");
        Add(cells, "Payment Period", NewPayslipSection.PageFooter, 7530, 4365, 2970, 270, 9, bold: true, align: NewPayslipAlign.Center, fontFamily: "Tahoma");
        Add(cells, detail.PaymentPeriod, NewPayslipSection.PageFooter, 7530, 4695, 2970, 270, 9, align: NewPayslipAlign.Left, fontFamily: "Tahoma");
        // Repeats the header's company-name cell in the page footer at 3375.
        Add(cells, " " + header.Name, NewPayslipSection.PageFooter, 4170, 3375, 6270, 270, 9, bold: true, align: NewPayslipAlign.Right, fontFamily: "Tahoma");
    }

    /// <summary>
    /// The caption always sits at 240 with width 1905, centred. The value starts at 2205,
    /// right-aligned, with the width given.
    /// </summary>
    private static void EmployeeRow(List<NewPayslipCell> cells, NewPayslipSection section, int top, string caption, string value, int width = 1905)
    {
        Add(cells, caption, section, 240, top, 1905, 270, 9, bold: true, align: NewPayslipAlign.Center, fontFamily: "Tahoma");
        Add(cells, value, section, 2205, top, width, 270, 9, align: NewPayslipAlign.Right, fontFamily: "Tahoma");
    }

    private static void RateCaption(List<NewPayslipCell> cells, NewPayslipSection section, int left, int top, string caption)
    {
        Add(cells, caption, section, left, top, 1905, 270, 9, bold: true, align: NewPayslipAlign.Center, fontFamily: "Tahoma");
    }

    private static void RateValue(List<NewPayslipCell> cells, NewPayslipSection section, int left, decimal? rate)
    {
        // A null rate prints an empty cell in its place rather than 0.00.
        Add(cells, rate is { } value ? Plain(value) : string.Empty, section, left, 2745, 1905, 270, 9, align: NewPayslipAlign.Right, fontFamily: "Tahoma");
    }

    private static void HoursValue(List<NewPayslipCell> cells, NewPayslipSection section, int left, decimal? hours)
    {
        Add(cells, hours is { } value ? Plain(value) : string.Empty, section, left, 3405, 1905, 270, 9, align: NewPayslipAlign.Right, fontFamily: "Tahoma");
    }

    /// <summary>
    /// Null text becomes an empty string, so every cell carries non-null text.
    /// </summary>
    private static void Add(List<NewPayslipCell> cells, string? text, NewPayslipSection section, int left, int top, int width, int height, double fontSize, bool bold = false, NewPayslipAlign align = NewPayslipAlign.Left, string fontFamily = "Tahoma")
        => cells.Add(new NewPayslipCell(text ?? string.Empty, section, left, top, width, height, fontSize, bold, align, fontFamily));

    /// <summary>
    /// A horizontal rule is a 1-twip-high cell with the Rule flag set, running from x1 to x2.
    /// ComposePage treats widths below 1 as 1.
    /// </summary>
    private static void Rule(List<NewPayslipCell> cells, NewPayslipSection section, int x1, int top, int x2)
        => cells.Add(new NewPayslipCell(string.Empty, section, x1, top, x2 - x1, 1, 1, false, Rule: true));

    private static void VerticalRule(List<NewPayslipCell> cells, NewPayslipSection section, int x, int top, int bottom)
    {
        // Gives the vertical rule a 16-twip slot centred on x, starting at top and as tall as
        // bottom − top.
        cells.Add(new NewPayslipCell(string.Empty, section, x - 8, top, 16, bottom - top, 1, false, Rule: true, Vertical: true));
        // An empty 1 by 1 cell at the rule's bottom. This adds a distinct top there, and
        // ComposePage ends each row at the next distinct top.
        cells.Add(new NewPayslipCell(string.Empty, section, x + 2, bottom, 1, 1, 1, false));
    }

    /// <summary>
    /// Ordinal comparison, so "Earning" or "earnings" match neither kind, and a null Kind matches
    /// nothing.
    /// </summary>
    private static bool IsKind(PayslipLine line, string kind) => string.Equals(line.Kind, kind, StringComparison.Ordinal);

    /// <summary>
    /// Two decimals, no separators, invariant culture; for example, 1234.5 prints as "1234.50".
    /// </summary>
    private static string Plain(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Adds invariant thousands separators; for example, −1234.5 prints as "-1,234.50".
    /// </summary>
    private static string Grouped(decimal value) => value.ToString("#,##0.00", CultureInfo.InvariantCulture);

    // Vertical position helpers.

    private static int SectionTop(NewPayslipSection section) => section switch
    {
        NewPayslipSection.GroupHeader => 0,
        NewPayslipSection.GroupFooter => GroupFooterTopTwips,
        _ => PageFooterTopTwips,
    };

    /// <summary>
    /// Turns a band-relative top into a page top. For example, a group-footer cell at 4350 lands at
    /// 4395 + 4350 = 8745.
    /// </summary>
    private static int PageTop(NewPayslipCell cell) => SectionTop(cell.Section) + cell.TopTwips;

    // Page composition.

    /// <summary>Lays the cells out as rows, one per distinct top on the page, each row's cells placed
    /// left to right at their twip offsets.</summary>
    private static void ComposePage(PageDescriptor pdfPage, IReadOnlyList<NewPayslipCell> cells)
    {
        // Computes each cell's page position once, so rows can be grouped by it.
        var placed = cells.Select(c => (Cell: c, Top: PageTop(c))).ToList();
        // Each distinct page top becomes one row of the column, in ascending order.
        var tops = placed.Select(p => p.Top).Distinct().OrderBy(t => t).ToArray();
        // Zero margin makes twip offsets measure from the page edge itself.
        pdfPage.Size(PageSizes.A4);
        pdfPage.Margin(0);
        pdfPage.Content().Column(column =>
        {
            column.Spacing(0);
            for (var i = 0; i < tops.Length; i++)
            {
                var top = tops[i];
                // The sort is stable, so cells with equal lefts keep their order from Cells.
                var rowCells = placed.Where(p => p.Top == top).OrderBy(p => p.Cell.LeftTwips).Select(p => p.Cell).ToList();
                // A row's height is the gap to the next distinct top, at least 1 twip, so a cell's
                // own height matters only in the last row, which gets at least 288 twips. For
                // example, tops 0 and 60 give the first row 60 twips, or 3 points.
                var height = i + 1 < tops.Length
                    ? Math.Max(tops[i + 1] - top, 1)
                    : Math.Max(288, rowCells.Max(c => c.HeightTwips));
                column.Item().Height(Twips(height)).Row(row =>
                {
                    var ordered = rowCells.OrderBy(c => c.LeftTwips).ToList();
                    // Cells are placed as constant-width items in sequence, so this running end
                    // decides how much blank space precedes the next cell.
                    var printed = 0; // end of what the row has drawn so far, in twips
                    for (var index = 0; index < ordered.Count; index++)
                    {
                        var cell = ordered[index];
                        // A cell with zero or negative width is treated as 1 twip wide.
                        var cellEnd = cell.LeftTwips + Math.Max(cell.WidthTwips, 1);
                        var next = index + 1 < ordered.Count ? ordered[index + 1].LeftTwips : PageWidthTwips;
                        var slotStart = cell.LeftTwips;
                        // Left-aligned and centred cells stretch to where the next cell begins, or
                        // to the page edge for the last one. For example, a cell at 240 that is
                        // 1905 wide, followed by a cell at 2205, gets the slot 240 to 2205.
                        // Centring then happens over that whole slot.
                        var slotEnd = Math.Max(cellEnd, next); // extend to where the next cell begins
                        if (cell.Align is NewPayslipAlign.Right)
                        {
                            // A right-aligned cell ends at its own extent and may reach back to the
                            // end of the cell before it.
                            slotEnd = cellEnd;
                            // For example, if the previous cell ends at 2145 and this cell runs
                            // from 2205 to 4110, the slot becomes 2145 to 4110. For the first cell
                            // in a row, the minimum with 0 starts the slot at the page's left
                            // edge.
                            slotStart = Math.Min(cell.LeftTwips, index > 0 ? RightOf(ordered[index - 1]) : 0);
                        }

                        // Rules keep their exact extent, so a horizontal line is drawn only from
                        // x1 to x2.
                        if (cell.Rule)
                            slotEnd = cellEnd;
                        // A slot never starts before what the row has already drawn. A cell that
                        // overlaps the one before it is pushed right and gets narrower.
                        slotStart = Math.Max(slotStart, printed);
                        // Keeps every slot at least 1 twip wide and ending no further right than
                        // the page.
                        slotEnd = Math.Clamp(slotEnd, slotStart + 1, PageWidthTwips);
                        // Fills any gap with a blank item of that width, so the cell lands at its
                        // twip offset.
                        if (slotStart > printed)
                            Blank(row.ConstantItem(Twips(slotStart - printed)));
                        // The 0.1-point floor keeps every constant item a positive width.
                        PrintCell(Slot(row.ConstantItem(Math.Max(Twips(slotEnd - slotStart), 0.1f)), cell.Align), cell, height);
                        printed = Math.Max(printed, slotEnd);
                    }

                    // Whatever width is left after the last cell goes to a relative blank item.
                    if (printed < PageWidthTwips)
                        Blank(row.RelativeItem());
                });
            }
        });
    }

    /// <summary>
    /// Left alignment needs no wrapper, because text starts at the left of its slot by default.
    /// </summary>
    private static IContainer Slot(IContainer slot, NewPayslipAlign align) => align switch
    {
        NewPayslipAlign.Center => slot.AlignCenter(),
        NewPayslipAlign.Right => slot.AlignRight(),
        _ => slot,
    };

    /// <summary>
    /// There are 20 twips to a point; for example, 270 twips is 13.5 points.
    /// </summary>
    private static float Twips(int twips) => twips / 20f;

    /// <summary>
    /// Uses the same end rule as ComposePage's cellEnd: widths below 1 count as 1.
    /// </summary>
    private static int RightOf(NewPayslipCell cell) => cell.LeftTwips + Math.Max(cell.WidthTwips, 1);

    private static void Blank(IContainer slot)
        => slot.Text(t =>
        {
            // A 1-point empty span keeps the blank's line as small as possible, so it fits rows
            // only a few points high.
            t.DefaultTextStyle(QuestPDF.Infrastructure.TextStyle.Default.FontSize(1));
            t.Span(string.Empty);
        });

    private static void PrintCell(IContainer slot, NewPayslipCell cell, int rowHeightTwips)
    {
        // Rules draw a line in place of text: 0.6 points thick when vertical, 0.5 when horizontal.
        // They return before any text handling.
        if (cell.Rule)
        {
            if (cell.Vertical)
                slot.LineVertical(0.6f);
            else
                slot.LineHorizontal(0.5f);
            return;
        }

        if (cell.IsBlank)
        {
            Blank(slot);
            return;
        }

        // The line height keeps the text inside its row, clamped to a sane range.
        var lineHeight = Math.Clamp(rowHeightTwips / 20f * 0.92f / (float)cell.FontSize, 0.35f, 1.1f);
        var block = slot.Text(cell.Text).FontSize((float)cell.FontSize).FontFamily(RenderFontFamily).LineHeight(lineHeight);
        if (cell.Bold)
            block.Bold();
    }

    /// <summary>
    /// The first call runs the rasterisation, and every call returns the same array instance from
    /// the cache, so a caller that writes into it changes the cached PNG.
    /// </summary>
    internal static byte[] BrandPng() => BrandPngCache.Value;
}
