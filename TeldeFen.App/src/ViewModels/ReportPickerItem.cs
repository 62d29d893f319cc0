/*
 * Wraps one report descriptor for the picker, passing its id, title, menu path and needed
 * selections straight through; ToString shows the title.
 */
using TeldeFen.App.Reports;

namespace TeldeFen.App.ViewModels;

/// <summary>One report offered in the report picker.</summary>
public sealed class ReportPickerItem
{
    public required ReportDescriptor Descriptor { get; init; }
    public string Id => Descriptor.Id;
    public string Title => Descriptor.Title;
    public string MenuPath => Descriptor.MenuPath;
    public ReportSelections Needs => Descriptor.Needs;
    public override string ToString() => Title;
}
