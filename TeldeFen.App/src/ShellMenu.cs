/*
 * Builds the shell menu tree and attaches screen windows to its entries. ScanScreens reflects over
 * an assembly for concrete Avalonia Window types carrying ShellScreenAttribute, keyed by canonical
 * path (the path normalised, then redirected through RegistrationAliases). Bind walks the
 * hand-written InventoryTree depth-first, giving each node its full " > "-joined path and
 * attaching the window registered there. If a role is given, PruneFor runs on the bound tree and
 * removes what RoleGate hides. PruneFor depends on the full paths that Bind sets, so pruning has
 * to come after binding.
 */
using System.Reflection;
using TeldeFen.Store;
using TeldeFen.TaxRules;

namespace TeldeFen.App;

/// <summary>
/// Builds the app menu: the hand-written menu tree, with each screen that carries a
/// <see cref="ShellScreenAttribute"/> bound to its path.
/// </summary>
public static class ShellMenu
{
    public const string NotBuiltTooltip = "Not built yet";

    /// <summary>
    /// Scans this app's own assembly and prunes nothing for roles.
    /// </summary>
    public static ShellMenuTree Build()
        => Build(typeof(ShellMenu).Assembly);

    /// <summary>
    /// Passes a null role, so every node is kept.
    /// </summary>
    public static ShellMenuTree Build(System.Reflection.Assembly screensAssembly)
        => Build(screensAssembly, null);

    /// <summary>The shell menu for the acting user's role; <c>null</c> prunes nothing.</summary>
    public static ShellMenuTree Build(System.Reflection.Assembly screensAssembly, UserRole? role)
    {
        // Scanned once per Build call, and all roots share the resulting lookup.
        var screens = ScanScreens(screensAssembly);

        // This sequence is lazy, so Bind and PruneFor only run when ToList below enumerates it.
        // Bind never returns null; the nullable element type is there so PruneFor's null results
        // can flow through the same sequence.
        IEnumerable<ShellMenuNode?> roots =
            InventoryTree().Select(root => Bind(root, parent: string.Empty, screens));
        // The role check is applied to top-level menus, and PruneFor recurses into their children.
        if (role is { } r)
            roots = roots.Select(root => PruneFor(root, r));

        // OfType drops the top-level menus that PruneFor returned as null.
        return new ShellMenuTree
        {
            Menus = roots.OfType<ShellMenuNode>().ToList(),
        };
    }

    /// <summary>Role gating: drop a node the role can't see, and prune the children of a
    /// folder it can.</summary>
    private static ShellMenuNode? PruneFor(ShellMenuNode node, UserRole role)
    {
        // node.Path is the full path that Bind set. A hidden folder is dropped along with
        // everything under it, without its children being checked.
        if (!RoleGate.CanSee(role, node.Path))
            return null;
        // Non-folder nodes have no children to prune, so they are returned unchanged.
        if (node.Kind != ShellMenuKind.Folder)
            return node;
        // A folder whose children are all hidden is kept, with an empty child list.
        var kids = node.Children.Select(c => PruneFor(c, role)).OfType<ShellMenuNode>().ToList();
        // The original instance is reused when nothing was removed. Otherwise a new node is built
        // from Name, Path, Kind and the surviving children.
        return kids.Count == node.Children.Count
            ? node
            : new ShellMenuNode { Name = node.Name, Path = node.Path, Kind = node.Kind, Children = kids };
    }

    /// <summary>Whitespace and empty pieces don't change where a screen lands, so paths are
    /// compared on their normalised form.</summary>
    public static string Normalize(string path)
        => string.Join(" > ", path.Split('>')
            .Select(s => s.Trim())
            .Where(s => s.Length > 0));

    /// <summary>The shell menu path a screen is filed under: normalised, then folded onto the
    /// shell's own path if an alias is declared.</summary>
    public static string Canonical(string path)
    {
        // For example, "Employees >  Tax directives " normalises to "Employees > Tax directives".
        var normalised = Normalize(path);
        // Continuing the example, the alias maps it to "Employee > Tax directives", which is the
        // path Bind builds for the Tax directives leaf under Employee. The alias lookup ignores
        // case.
        return RegistrationAliases.TryGetValue(normalised, out var shell) ? shell : normalised;
    }

    /// <summary>
    /// Registered screen paths that differ from the shell menu path they are filed under.
    /// Keys are normalised paths.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> RegistrationAliases =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Employees > Tax directives"] = "Employee > Tax directives",
        };

    /// <summary>
    /// Returns canonical path to window type, compared without regard to case so it matches the
    /// paths Bind builds.
    /// </summary>
    private static Dictionary<string, Type> ScanScreens(Assembly assembly)
    {
        // If two screens share a canonical path, the indexer assignment below keeps whichever one
        // the scan reaches later.
        var byPath = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        Type?[] all;
        try
        {
            // Any type that fails to load makes GetTypes throw for the whole assembly.
            all = assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            // The exception still lists the types that did load, with null in place of each
            // failure. Dropping the nulls lets the menu build from the screens that are left.
            all = e.Types.Where(t => t != null).ToArray();
        }

        foreach (var t in all)
        {
            // Only concrete Window subclasses count as screens. Other types carrying the attribute
            // are ignored.
            if (t == null || t.IsAbstract || !typeof(global::Avalonia.Controls.Window).IsAssignableFrom(t))
                continue;
            var attr = t.GetCustomAttribute<ShellScreenAttribute>();
            // The attribute's path is stored in canonical form, so spacing differences and aliased
            // paths land on the same key as the tree path.
            if (attr != null)
                byPath[Canonical(attr.Path)] = t;
        }

        return byPath;
    }

    /// <summary>
    /// Gives a node its full path and binds the screen registered there. A screen node with
    /// children becomes a folder; a screen registered at a folder's own path becomes that
    /// folder's first entry.
    /// </summary>
    private static ShellMenuNode Bind(ShellMenuNode node, string parent, Dictionary<string, Type> screens)
    {
        // For example, under parent "Company setup > System", the node "Types" gets the path
        // "Company setup > System > Types". This keeps it distinct from "Company setup > Types".
        var path = parent.Length == 0 ? node.Name : parent + " > " + node.Name;
        // Children are bound first, each with this node's full path as its parent.
        var kids = node.Children.Select(c => Bind(c, path, screens)).ToList();

        // A node declared as a Screen but given children is turned into a folder, so it opens as a
        // submenu.
        var kind = node.Kind == ShellMenuKind.Screen && node.Children.Count > 0
            ? ShellMenuKind.Folder
            : node.Kind;
        // bound stays null when nothing is registered at the path. A window is attached whatever
        // the node's kind, so Logout or Exit entries also get one if a screen is registered at
        // their path.
        screens.TryGetValue(path, out var bound);

        // For example, a screen registered at "Reports" would become the first child of the
        // Reports folder, with the same name and path. Because it shares the folder's path,
        // PruneFor gives it the same RoleGate answer as the folder.
        if (kind == ShellMenuKind.Folder && bound != null)
            kids = [new ShellMenuNode { Name = node.Name, Path = path, Kind = ShellMenuKind.Screen, Screen = bound }, .. kids];

        // LocalFile is copied from the declared node, which is how the User guide leaf keeps
        // UserGuideFile.
        return new ShellMenuNode { Name = node.Name, Path = path, Kind = kind, Children = kids, Screen = bound, LocalFile = node.LocalFile };
    }

    /// <summary>
    /// The hand-written menu tree. Where a screen registers under a different path,
    /// <see cref="RegistrationAliases"/> carries the pair.
    /// </summary>
    private static ShellMenuNode[] InventoryTree() =>
    [
            // ── File ──────────────────────────────────────────────────────────────────────
            Menu("File",
                Leaf("Logout Company", ShellMenuKind.Logout),
                Leaf("Exit", ShellMenuKind.Exit),
                Leaf("Background")),

            // ── Company setup ─────────────────────────────────────────────────────────────
            Menu("Company setup",
                Menu("System",
                    Menu("Configuration",
                        Leaf("Backup")),
                    Menu("Types",
                        Leaf("Earnings"),
                        Leaf("Deductions"),
                        Leaf("Company contributions"),
                        Leaf("Code Tables")),
                    Leaf("To Do List"),
                    Leaf("Corrections")),
                Leaf("Pay Date Setup"),
                Menu("Types",
                    Leaf("Pay Cycles")),
                Menu("Help",
                    Leaf("SetupWizard")),
                Leaf("Setup Helpers")),

            // ── Employees ─────────────────────────────────────────────────────────────────
            Menu("Employee",
                Leaf("Employee Data"),
                Leaf("Earnings"),
                Leaf("Loans"),
                Leaf("Tax directives")),

            // ── Pay run ───────────────────────────────────────────────────────────────────
            Menu("Pay run",
                Leaf("Initialize Payroll"),
                Leaf("Edit Payroll"),
                Leaf("Tax Run"),
                Leaf("Accept Pay Period"),
                Leaf("Print or View Past Payslips"),
                Leaf("Payslip Message"),
                Leaf("Display Options"),
                Leaf("Bulk Post"),
                Leaf("Quick Entries"),
                Leaf("Template Quantities"),
                Leaf("Coinage"),
                Leaf("Shifts"),
                Leaf("Sick Leave Taken"),
                Menu("Direct Processing",
                    Leaf("Close Period"),
                    Leaf("Re-Open Closed Period")),
                Leaf("Medical Aid"),
                Menu("Employee Tax Incentive",
                    Leaf("Process ETI")),
                Leaf("Daily Entries"),
                Leaf("Helpers")),

            // ── Leave ─────────────────────────────────────────────────────────────────────
            Menu("Leave",
                Menu("Leave",
                    Leaf("Setup"),
                    Leaf("Accumulation"),
                    Leaf("Reports")),
                Menu("Modules",
                    Leaf("Leave Module"))),

            // ── Loans ─────────────────────────────────────────────────────────────────────
            Menu("Loans",
                Leaf("Revolving Loans"),
                Leaf("Garnishee Register"),
                Leaf("Garnishee Module"),
                Leaf("Meel Register")),

            // ── Disciplinary ──────────────────────────────────────────────────────────────
            Menu("Disciplinary",
                Menu("Disciplinary",
                    Leaf("Setup"),
                    Leaf("View Documents")),
                Menu("Modules",
                    Leaf("Disciplinary Module"))),

            // ── Reports ───────────────────────────────────────────────────────────────────
            Menu("Reports",
                Leaf("Reports"),
                Leaf("Print Reports"),
                Leaf("Export Reports"),
                Menu("Bargaining Councils")),

            // ── SARS ──────────────────────────────────────────────────────────────────────
            Menu("SARS",
                Menu("Tax Year End",
                    Leaf("Update Information Codes"),
                    Leaf("Compile IRP5 / IT3(a) Data"),
                    Leaf("Generate IRP5 / IT3(a) Electronic Media"),
                    Leaf("Pre 2008"),
                    Leaf("2010+"),
                    Leaf("Bi Annual")),
                Menu("Tools",
                    Menu("Export",
                        Leaf("UIF Electronic File", ShellMenuKind.Reserved)),
                    Menu("Import",
                        Leaf("Employees from SARS file")))),

            Menu("Imports and exports",
                Menu("Import",
                    Leaf("SARS Employee File")),
                Menu("Export",
                    Leaf("Bank File"),
                    Leaf("UIF Electronic File"),
                    Leaf("Employees"),
                    Leaf("General ledger")),
                Menu("Modules",
                    Leaf("Crop Reaping"))),

            // ── Security ──────────────────────────────────────────────────────────────────
            Menu("Security",
                Menu("System",
                    Leaf("Security")),
                Leaf("User Administration"),
                Menu("Modules",
                    Leaf("Security Module")),
                Menu("Help",
                    Leaf("Request New License"))),

            // ── Backup ────────────────────────────────────────────────────────────────────
            Menu("Backup",
                Leaf("Backup and Restore")),

            // ── Utilities ─────────────────────────────────────────────────────────────────
            Menu("Utilities",
                Menu("Bargaining Councils",
                    Menu("Furniture",
                        Leaf("Setup")),
                    Menu("Textile",
                        Leaf("Setup")),
                    Menu("Metal Industries",
                        Leaf("Setup"),
                        Leaf("Report Export"))),
                Leaf("Database Utilities"),
                Leaf("Diary and Reminders"),
                Leaf("Postal Code Lookup"),
                Leaf("Email Options"),
                Leaf("Move Data"),
                Menu("Help",
                    Leaf("About"),
                    Leaf("User guide", ShellMenuKind.OpenDoc, UserGuideFile),
                    Leaf("Open log folder", ShellMenuKind.OpenFolder))),
    ];

    /// <summary>The user guide the Help menu opens.</summary>
    public const string UserGuideFile = "docs/guide/README.md";

    /// <summary>
    /// Path starts as the bare name, and Bind replaces it with the full path. Nodes from
    /// InventoryTree must therefore go through Bind before their paths can be used for lookups or
    /// role checks.
    /// </summary>
    private static ShellMenuNode Menu(string name, params ShellMenuNode[] children)
        => new() { Name = name, Path = name, Kind = ShellMenuKind.Folder, Children = children };

    /// <summary>
    /// Leaves default to Screen kind. Other kinds, such as Logout, Exit, Reserved, OpenDoc and
    /// OpenFolder, are passed explicitly, and only the OpenDoc leaf supplies a local file.
    /// </summary>
    private static ShellMenuNode Leaf(
        string name,
        ShellMenuKind kind = ShellMenuKind.Screen,
        string? localFile = null)
        => new() { Name = name, Path = name, Kind = kind, LocalFile = localFile };
}
