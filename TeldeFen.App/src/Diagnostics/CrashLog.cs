using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace TeldeFen.App.Diagnostics;

/// <summary>
/// Turns an unhandled exception from a silent end into a report the user can send.
///
/// Two handlers catch what the shell does not: the unhandled one is the process's last word on a fault
/// raised on a non-UI thread, and the task handler reports an exception no task awaited and marks it
/// observed.
///
/// Each writes a plain-text report to <c>%LocalAppData%\TeldeFen\logs</c>. The report names files,
/// screens and the error, never an employee name or a payroll figure, so it can be attached as-is.
/// </summary>
public static class CrashLog
{
    /// <summary>Beyond this the log is moved aside rather than grown.</summary>
    public const long RotateBytes = 1_000_000;

    /// <summary>The log lines carried inside a report, newest last.</summary>
    public const int TailLines = 20;

    private static readonly object Gate = new();
    private static string? _folder;
    private static bool _installed;

    /// <summary>%LocalAppData%\TeldeFen\logs unless set otherwise.</summary>
    public static string Folder
    {
        get => _folder ??= DefaultFolder();
        set => _folder = value;
    }

    /// <summary>The one-line-an-event log, rotated at <see cref="RotateBytes"/>.</summary>
    public static string AppLogPath => Path.Combine(Folder, "app.log");

    /// <summary>
    /// The open company file's name. A file name, never a path: the report is meant to be sent as it is.
    /// </summary>
    public static string? CompanyFileName { get; set; }

    /// <summary>
    /// The version the running build reports: the informational version as it stands when there is one,
    /// otherwise the three-part assembly version.
    /// </summary>
    public static string Version
    {
        get
        {
            Assembly assemblyInfo = typeof(CrashLog).Assembly;
            string? informational = assemblyInfo.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion;
            return !string.IsNullOrWhiteSpace(informational)
                ? informational!
                : assemblyInfo.GetName().Version?.ToString(3) ?? "0.0.0";
        }
    }

    /// <summary>%LocalAppData%\TeldeFen\logs.</summary>
    public static string DefaultFolder() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TeldeFen",
            "logs");

    /// <summary>Subscribe the two handlers, once.</summary>
    public static void Install()
    {
        lock (Gate)
        {
            // The flag is set under the lock and the handlers are added after it, so a second or
            // concurrent call subscribes nothing.
            if (_installed)
            {
                return;
            }

            _installed = true;
        }

        // The thrown object need not be an Exception. It is wrapped so WriteCrash always gets one.
        AppDomain.CurrentDomain.UnhandledException += static (_, e) =>
            WriteCrash(e.ExceptionObject as Exception
                       ?? new InvalidOperationException($"non-exception object thrown: {e.ExceptionObject}"),
                e.IsTerminating
                    ? "fatal: unhandled on a non-UI thread, the process is ending"
                    : "unhandled on a non-UI thread");
        TaskScheduler.UnobservedTaskException += static (_, e) =>
        {
            WriteCrash(e.Exception, "unobserved task exception (observed, the shell continues)");

            // Marked observed so the process carries on.
            e.SetObserved();
        };
    }

    /// <summary>
    /// One line into <see cref="AppLogPath"/>, rotating the log first. Never throws.
    /// </summary>
    public static void Event(string text)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Folder);
                Rotate();
                File.AppendAllText(AppLogPath, $"{Stamp()} {Version} {text}{Environment.NewLine}",
                    Encoding.UTF8);
            }
        }
        catch
        {
            // The log is the last place to fail loudly: nothing above it could catch this.
        }
    }

    /// <summary>
    /// The report, as a file in <see cref="Folder"/>, and the path of it - or null if the machine would not
    /// take the write. Never throws: it runs inside a handler whose own exception must not be the crash.
    /// Two reports in the same second get a numbered suffix rather than overwriting each other.
    /// </summary>
    public static string? WriteCrash(Exception exception, string? context)
    {
        try
        {
            // Event takes the same Gate, so rotation and appends never interleave with a report
            // being written.
            lock (Gate)
            {
                Directory.CreateDirectory(Folder);
                DateTime utcNow = DateTime.UtcNow;
                // The invariant culture keeps the name in Gregorian ASCII digits whatever the
                // user's culture, and the Z marks the time as UTC.
                string path = Path.Combine(Folder,
                    "crash-" + utcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "Z.txt");
                // The existence check and the write below both sit under Gate, so two threads
                // reporting in the same second cannot pick the same name. The second report
                // becomes ...Z-1.txt, the third ...Z-2.txt.
                for (int collision = 1; File.Exists(path); collision++)
                {
                    path = Path.Combine(Folder,
                        $"crash-{utcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}Z-{collision}.txt");
                }

                File.WriteAllText(path, Report(exception, context, utcNow), Encoding.UTF8);
                // This is appended only after the report is written, so the log never names a
                // report file that does not exist.
                File.AppendAllText(AppLogPath, $"{Stamp()} {Version} crash written {Path.GetFileName(path)}{Environment.NewLine}",
                    Encoding.UTF8);
                return path;
            }
        }
        catch
        {
            // Null tells the caller that there is no report to point the user at.
            return null;
        }
    }

    /// <summary>
    /// What a user is asked to attach: time, version, operating system, runtime, process, the open file's
    /// name, the context, the recent log lines and the exception with its whole inner chain.
    /// </summary>
    public static string Report(Exception exception, string? context, DateTime utcNow)
    {
        StringBuilder report = new();
        report.AppendLine("Pay Administrator V9 problem report");
        report.AppendLine("Send this file to support. It names files, screens and the error; it carries no"
                          + " employee or payroll data.");
        report.AppendLine();
        report.AppendLine($"time (UTC):   {utcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)}");
        report.AppendLine($"app version:  {Version}");
        report.AppendLine($"os:           {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})");
        report.AppendLine($"runtime:      {RuntimeInformation.FrameworkDescription}");
        report.AppendLine($"process:      {(Environment.Is64BitProcess ? "64-bit" : "32-bit")}, pid {Environment.ProcessId}");
        report.AppendLine($"company file: {CompanyFileName ?? "(none open)"}");
        report.AppendLine($"context:      {context ?? "(none)"}");
        report.AppendLine();
        report.AppendLine($"recent events (last {TailLines} lines of app.log):");
        // The tail is read before this report's own "crash written" line is appended, so that line
        // is never among the recent events.
        foreach (string line in Tail(TailLines))
        {
            report.Append("  ").AppendLine(line);
        }

        report.AppendLine();
        report.AppendLine("exception:");
        report.AppendLine(exception.ToString());
        return report.ToString();
    }

    /// <summary>The last <paramref name="count"/> lines of <see cref="AppLogPath"/>, or none.</summary>
    public static System.Collections.Generic.IReadOnlyList<string> Tail(int count)
    {
        try
        {
            if (!File.Exists(AppLogPath))
            {
                return Array.Empty<string>();
            }

            string[] all = File.ReadAllLines(AppLogPath);
            // With 25 lines and a count of 20, this keeps lines 5 to 24. A count of zero yields
            // none, and a negative count throws inside the try and also yields none.
            return all.Length <= count ? all : all[^count..];
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>Hand the folder to the shell's file manager.</summary>
    public static void OpenFolder()
    {
        try
        {
            Directory.CreateDirectory(Folder);
            using System.Diagnostics.Process? _ = System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo { FileName = Folder, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Event never throws, so a failure here stays out of the caller.
            Event("open log folder failed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>One generation kept: app.1.log replaces app.log.</summary>
    private static void Rotate()
    {
        FileInfo log = new(AppLogPath);
        // This is checked before every append, so app.log passes RotateBytes by at most one line
        // before the next event moves it aside.
        if (!log.Exists || log.Length < RotateBytes)
        {
            return;
        }

        string second = Path.Combine(Folder, "app.1.log");
        // File.Move fails when the destination exists, so the old generation is deleted first.
        // Deleting a missing file does not throw.
        File.Delete(second);
        File.Move(AppLogPath, second);
    }

    private static string Stamp() =>
        DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
}
