using System.Reflection;
using Avalonia.Controls;
using TeldeFen.App.Diagnostics;
using TeldeFen.App.Views;

namespace TeldeFen.App;

/// <summary>
/// The shell's single place that opens a built screen. A screen that cannot be constructed (a
/// resource, a style or a store problem that only shows at construction) must not throw through
/// the command binding and leave the host with nothing: the menu surface around it would keep
/// working while the item clicked does nothing silent, so each one here is caught, recorded with
/// its path and presented as the same problem report a startup fault is.
/// </summary>
public static class ScreenLauncher
{
    /// <summary>
    /// Constructs and shows the node's screen, owned by <paramref name="owner"/> when given: the
    /// main window passes itself, so its screens close with it on logout and on exit.
    /// </summary>
    /// <returns>
    /// The window that opened, or null when there was nothing to open (a folder or a reserved
    /// row) or when construction threw (the report window has been shown in its place).
    /// </returns>
    public static Window? Open(ShellMenuNode node, Window? owner = null)
    {
        ArgumentNullException.ThrowIfNull(node);
        // Folders and reserved rows have no screen and open nothing.
        if (node.Screen is null)
            return null;
        Window? opened = null;
        try
        {
            // A type that is not a Window gives null and nothing is shown, but the open is still
            // logged.
            opened = Activator.CreateInstance(node.Screen) as Window;
            if (owner is null) opened?.Show(); else opened?.Show(owner);
            CrashLog.Event("screen opened " + node.Screen.Name);
            return opened;
        }
        // A constructor throwing surfaces as TargetInvocationException with the real one inside.
        catch (TargetInvocationException error) when (error.InnerException is { } thrown)
        {
            string? crashFile = CrashLog.WriteCrash(thrown, "menu " + node.Path + ": opening " + node.Screen.Name);
            // Close may throw on a half-built window; that failure is ignored so the report still
            // appears.
            try { opened?.Close(); } catch { /* a window that never came up has nothing to close */ }
            ProblemReportWindow.ShowFor(crashFile, false);
            return null;
        }
        catch (Exception error)
        {
            // Other faults, such as a missing parameterless constructor or a throw from Show, are
            // reported the same way.
            string? crashFile = CrashLog.WriteCrash(error, "menu " + node.Path + ": opening " + node.Screen.Name);
            try { opened?.Close(); } catch { /* see above */ }
            ProblemReportWindow.ShowFor(crashFile, false);
            return null;
        }
    }
}
