using Avalonia;
using TeldeFen.App.Diagnostics;
using TeldeFen.App.Views;

namespace TeldeFen.App;

/// <summary>The desktop shell's entry point.</summary>
internal static class Program
{
    /// <summary>The entry point: install the crash log, then let Avalonia start the application.</summary>
    /// <remarks>
    /// Installing the log first means a fault anywhere after this first statement leaves a
    /// report behind it.
    /// <para>
    /// The catch here is the outer one, around <see cref="BuildAvaloniaApp"/> and the
    /// application loop: it writes a crash report, tells where it went on the error output,
    /// and rethrows, so the exit code still says what happened.
    /// </para>
    /// </remarks>
    [STAThread]
    public static void Main(string[] args)
    {
        // Installed before anything else, so the events and crash writes below have a log to go
        // to.
        CrashLog.Install();
        CrashLog.Event("shell started");
        try
        {
            // This call blocks for the life of the application loop, so the exit event is logged
            // only on a normal return.
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
            CrashLog.Event("shell exited");
        }
        catch (System.Exception error)
        {
            // A null file name means no report could be written; the message then names the folder
            // instead.
            string? crashFile = CrashLog.WriteCrash(error, "fatal: the application loop threw, the process is ending");
            System.Console.Error.WriteLine(
                "Pay Administrator: a problem report was written to " + (crashFile ?? CrashLog.Folder));
            // The exception is rethrown so the process still ends as failed.
            throw;
        }
    }

    /// <summary>Avalonia's configuration.</summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace(Avalonia.Logging.LogEventLevel.Warning);
}
