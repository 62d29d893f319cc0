using System.Collections.Generic;

namespace TeldeFen.App.ViewModels;

/// <summary>
/// One grouped row of the report picker. <paramref name="MenuPath"/> is
/// the menu breadcrumb of the group and <paramref name="Items"/> are the
/// reports listed under it.
/// </summary>
public sealed record ReportPickerGroup(
    string MenuPath,
    IReadOnlyList<ReportPickerItem> Items);

/// <summary>
/// Month choice offered after a report needs a period.
/// </summary>
public sealed record ReportPickerMonth(int Number, string Name)
{
    /// <summary>
    /// Returning only Name replaces the record's generated ToString, which would print
    /// "ReportPickerMonth { Number = …, Name = … }". Avalonia controls showing this item without a
    /// data template use ToString, so the picker shows just the month name.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>
/// Outcome of a PDF preview request. <see cref="Message"/> carries a
/// human-facing diagnostic.
/// </summary>
public sealed record ReportsPickerPreview(
    bool Ok,
    byte[]? Pdf,
    string? PdfPath,
    string? Message);

/// <summary>
/// Outcome of a PDF save request. Mirrors <see cref="ReportsPickerPreview"/>
/// for the save-dialog round trip.
/// </summary>
public sealed record ReportsPickerSave(
    bool Ok,
    string? Path,
    string? Sha256,
    string? Message);
