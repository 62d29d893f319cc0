using System.Reflection;

namespace TeldeFen.App.Reports;

/// <summary>
/// One piece of reporting.
/// </summary>
public abstract class ReportDocument
{
	/// <summary>
	/// Falls back to the class name when no ShellReport attribute is present.
	/// </summary>
	public string Id => Attribute?.Id ?? GetType().Name;

	public virtual string Title => Id;

	/// <summary>What the shell must gather before <see cref="Build"/> is called; the default asks for nothing.</summary>
	public virtual ReportSelections Needs => ReportSelections.None;

	public abstract ReportResult Build(ReportContext ctx);

	/// <summary>
	/// Read by reflection on every access, not cached.
	/// </summary>
	internal ShellReportAttribute? Attribute => GetType().GetCustomAttribute<ShellReportAttribute>();
}
