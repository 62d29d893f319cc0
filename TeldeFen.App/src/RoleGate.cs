using TeldeFen.Store;

namespace TeldeFen.App;

/// <summary>
/// The shell's role enforcement (repdocs/security/roles.md): refuse short, name the
/// screen and the role, and change nothing behind the refusal. This class is the
/// single decision of which menu items a role may open.
/// </summary>
public static class RoleGate
{
    /// <summary>
    /// The repdoc's "made in support" marker (repdocs/security/roles.md), added to the
    /// audit actor.
    /// </summary>
    public const string SupportMarker = "made in support";

    /// <summary>
    /// The menu items, and everything under them, a clerk may not see
    /// (docs/security/roles.md).
    /// </summary>
    private static readonly string[] ClerkDeniedPaths =
    [
        "Pay run > Tax Run",
        "Pay run > Accept Pay Period",
        "Pay run > Direct Processing > Close Period",
        "Pay run > Direct Processing > Re-Open Closed Period",
        "Company setup",
        "Backup",
        "Utilities",
        "Company setup > System > Types",
        "Security",
        "Reports",
        "SARS > Tax Year End",
    ];

    /// <summary>
    /// Whether the role may see this menu item. Owner and Support see
    /// everything; a clerk sees everything but the denied items.
    /// </summary>
    public static bool CanSee(UserRole role, string path)
        => role switch
        {
            UserRole.Owner => true,
            UserRole.Support => true,
            UserRole.Clerk => !ClerkDeniedPaths.Any(d => DeniedBy(path, d)),
            // An unknown role is refused outright rather than shown.
            _ => false,
        };

    /// <summary>Throws short when the role may not open the menu item at <paramref name="path"/>.</summary>
    /// <exception cref="RoleDeniedException">The role is denied this screen.</exception>
    public static void Enforce(UserRole role, string path)
    {
        // A blank path is rejected before the role check, so a bad path is never reported as a
        // denial.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (!CanSee(role, path))
            throw new RoleDeniedException(
                $"a {Users.RoleText(role)} user may not open '{ShellMenu.Normalize(path)}' "
                + "(docs/security/roles.md)");
    }

    /// <summary>
    /// Who "did this" in the audit stamp: the user name, with the support marker added
    /// for a Support user (repdocs/security/roles.md).
    /// </summary>
    public static string AuditActor(UserSession user)
    {
        ArgumentNullException.ThrowIfNull(user);
        // Only Support actions carry the support marker; the marker text is part of the
        // stored actor.
        return user.Role == UserRole.Support
            ? user.UserName + " (" + SupportMarker + ")"
            : user.UserName;
    }

    /// <summary>Whether the menu item at <paramref name="path"/> is the screen, or sits under the folder, the role may not see.</summary>
    private static bool DeniedBy(string path, string denied)
    {
        // Both sides are normalised so spacing or case differences cannot get past a denied entry.
        string p = ShellMenu.Normalize(path);
        string d = ShellMenu.Normalize(denied);
        return p.Equals(d, StringComparison.OrdinalIgnoreCase)
            || p.StartsWith(d + " > ", StringComparison.OrdinalIgnoreCase);
    }
}
