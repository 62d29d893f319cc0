namespace TeldeFen.App.Payslips;

/// <summary>
/// Position and size are in twips, so 1440 means one inch.
/// </summary>
public sealed record NewPayslipCell(
    string Text,
    NewPayslipSection Section,
    int LeftTwips,
    int TopTwips,
    int WidthTwips,
    int HeightTwips,
    double FontSize,
    bool Bold = false,
    NewPayslipAlign Align = NewPayslipAlign.Left,
    string FontFamily = "Tahoma",
    bool Rule = false,
    bool Vertical = false)
{
    /// <summary>
    /// An empty Text counts as blank; whitespace does not.
    /// </summary>
    public bool IsBlank => Text.Length == 0;
}

/// <summary>The band of the new payslip a cell belongs to; each band has its own origin down the
/// page (PayslipPdf.SectionTop).</summary>
public enum NewPayslipSection
{
    GroupHeader,
    GroupFooter,
    PageFooter,
}

/// <summary>How a cell's text sits in its slot; Left is the cells' default.</summary>
public enum NewPayslipAlign
{
    Left,
    Center,
    Right,
}
