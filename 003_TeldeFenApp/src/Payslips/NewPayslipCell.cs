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
