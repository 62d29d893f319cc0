namespace TeldeFen.App.ViewModels;

/// <summary>
/// One line in the employee pay slip.
/// </summary>
public sealed record PayslipLine(string Kind, int? Code, string Description, decimal Total)
{
    /// <summary>
    /// Total formatted with two decimals.
    /// </summary>
    public string TotalText => Total.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Title line for group-header rows. Empty otherwise.
    /// </summary>
    public string SectionHeader { get; init; } = string.Empty;

    /// <summary>
    /// Only exact emptiness is tested; a header of spaces still marks the row as a group header.
    /// </summary>
    public bool HasSectionHeader => SectionHeader.Length > 0;
}
