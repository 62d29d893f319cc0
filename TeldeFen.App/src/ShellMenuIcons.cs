namespace TeldeFen.App;

/// <summary>
/// Icons for the top-level menus.
/// </summary>
public static class ShellMenuIcons
{
    /// <summary>
    /// Avalonia resource URI prefix; each file name below is appended to it.
    /// </summary>
    public const string ResourceFolder = "avares://TeldeFen/Assets/brand/";

    /// <summary>Resource for a top-level menu's icon, or null if it has no icon yet.</summary>
    public static string? ResourceUri(string menuName)
        => ByMenu.TryGetValue(menuName, out var file) ? ResourceFolder + file : null;

    /// <summary>Keys are the top-level menu names.</summary>
    public static readonly IReadOnlyDictionary<string, string> ByMenu =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["File"] = "menu-file.svg",
            ["Company setup"] = "menu-company.svg",
            ["Employee"] = "menu-employees.svg",
            ["Pay run"] = "menu-payrun.svg",
            ["Leave"] = "menu-leave.svg",
            ["Loans"] = "menu-loans.svg",
            ["Disciplinary"] = "menu-disciplinary.svg",
            ["Reports"] = "menu-reports.svg",
            ["SARS"] = "menu-sars.svg",
            ["Imports and exports"] = "menu-import-exports.svg",
            ["Security"] = "menu-security.svg",
            ["Backup"] = "menu-backups.svg",
            ["Utilities"] = "menu-utilities.svg",
        };
}
