using QuestPDF.Drawing;

namespace TeldeFen.App.Payslips;

/// <summary>
/// One positioned text cell of the daily-entry slip: absolute Arial
/// text at a (left, top) position measured in twips.
/// </summary>
/// <param name="Text">The cell's literal text; empty for a cell that
/// draws nothing.</param>
/// <param name="Section">The slip section the cell belongs to.</param>
/// <param name="LeftTwips">Absolute left position in twips.</param>
/// <param name="TopTwips">Absolute top position in twips.</param>
/// <param name="WidthTwips">Cell width in twips.</param>
/// <param name="HeightTwips">Cell height in twips.</param>
/// <param name="FontSize">Font size in points.</param>
/// <param name="Bold">True for a bold cell.</param>
/// <param name="AlignRight">True for a right-aligned cell.</param>
public sealed record DailyEntryCell(
    string Text,
    DailyEntrySection Section,
    int LeftTwips,
    int TopTwips,
    int WidthTwips,
    int HeightTwips,
    double FontSize,
    bool Bold = false,
    bool AlignRight = false)
{
    /// <summary>Always Arial.</summary>
    public const string FontFamilyName = "Arial";

    /// <summary>The twips-to-mm conversion.</summary>
    private const double MmPerTwip = 0.017638888888888888;

    /// <summary>Left position in mm.</summary>
    public double LeftMm => LeftTwips * MmPerTwip;

    /// <summary>Top position in mm.</summary>
    public double TopMm => TopTwips * MmPerTwip;

    /// <summary>Width in mm.</summary>
    public double WidthMm => WidthTwips * MmPerTwip;

    /// <summary>True when the cell's text is empty.</summary>
    public bool IsBlank => Text.Length == 0;
}

/// <summary>The section of the daily-entry slip a cell belongs to: the header at the top, the
/// detail rows below it, the footer below the detail rows (DailyEntryPayslipPdf.PageTop).</summary>
public enum DailyEntrySection
{
    GroupHeader,
    Detail,
    GroupFooter,
}
