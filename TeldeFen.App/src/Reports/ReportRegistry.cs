using System.Reflection;

namespace TeldeFen.App.Reports;

/// <summary>One shipped report the shell can list, open, and render.</summary>
public sealed record ReportDescriptor
{
    /// <summary>The report's catalogue id (UK.PAYROLL.CLASSES, UK.PAYE.DEPARTMENTS).</summary>
    public required string Id { get; init; }

    /// <summary>
    /// Taken from a throwaway instance made during the scan, not from the attribute.
    /// </summary>
    public required string Title { get; init; }
    /// <summary>
    /// Already passed through ShellMenu.Normalize when the registry builds it.
    /// </summary>
    public required string MenuPath { get; init; }
    public required ReportSelections Needs { get; init; }
    public required Type ReportType { get; init; }

    /// <summary>Constructs a fresh report instance.</summary>
    public ReportDocument Create() => (ReportDocument)Activator.CreateInstance(ReportType)!;
}

/// <summary>The install's reports, discovered by reflection — one descriptor per concrete
/// <see cref="ReportDocument"/> that carries <see cref="ShellReportAttribute"/>.</summary>
public static class ReportRegistry
{
    /// <summary>
    /// Scanning runs once, on first access, and the result is cached for the life of the process.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<ReportDescriptor>> Built = new(() => Scan(typeof(ReportRegistry).Assembly));

    public static IReadOnlyList<ReportDescriptor> All => Built.Value;

    /// <summary>The report exposed at the named catalogue id, or null.</summary>
    public static ReportDescriptor? Find(string id)
        => All.FirstOrDefault(d => string.Equals(d.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Every matching type is instantiated here just to read its Title and Needs, so each report
    /// needs a public parameterless constructor whose construction does not throw.
    /// </summary>
    public static IReadOnlyList<ReportDescriptor> Scan(Assembly assembly)
    {
        // A type that fails to load must not blank the whole catalogue; load what loads.
        Type[] types;
        // When loading partly fails, the types that did load are still scanned and the null
        // entries are dropped.
        try { types = assembly.GetTypes(); }
        catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).Cast<Type>().ToArray(); }
        return types
            .Where(type => !type.IsAbstract && typeof(ReportDocument).IsAssignableFrom(type))
            .Select(type => new { type, attribute = type.GetCustomAttribute<ShellReportAttribute>() })
            .Where(a => a.attribute is not null)    // reports without the attribute register no menu item
            .Select(a => new { a.type, attribute = a.attribute!, instance = (ReportDocument)Activator.CreateInstance(a.type)! })
            .Select(a => new ReportDescriptor
            {
                Id = a.attribute.Id,
                Title = a.instance.Title,
                MenuPath = ShellMenu.Normalize(a.attribute.Path),
                Needs = a.instance.Needs,
                ReportType = a.type,
            })
            .OrderBy(d => d.MenuPath, StringComparer.OrdinalIgnoreCase)
            .ThenBy(d => d.Id, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}

/// <summary>One laid-out report column: its header and how a row's value prints in it.</summary>
public sealed record ReportColumn(string Name, ReportColumnKind Kind, bool RightAlign = false);
