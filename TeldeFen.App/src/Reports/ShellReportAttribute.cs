namespace TeldeFen.App.Reports;

/// <summary>
/// Pins a <see cref="ReportDocument"/> to its place in the report tree and to its
/// catalogue key (the report alias, e.g. <c>rptSDL</c>).
/// </summary>
/// <param name="path">The tree path with the segments separated by ">", e.g. "Reports > SDL > SDL Analysis".</param>
/// <param name="id">The report's alias, e.g. "rptSDLAnalysis".</param>
[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
public sealed class ShellReportAttribute(string path, string id) : Attribute
{
    /// <summary>The report's position in the report tree, segments joined by ">".</summary>
    public string Path { get; } = path;

    /// <summary>The report's catalogue key — the report alias.</summary>
    public string Id { get; } = id;
}
