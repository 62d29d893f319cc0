namespace TeldeFen.App.Reports;

/// <summary>How a column's values print: Money cells as 0.00, right-aligned, in the PDF and the CSV.</summary>
public enum ReportColumnKind
{
    Text,
    Money,
}
