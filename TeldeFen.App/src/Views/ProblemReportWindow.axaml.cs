using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using TeldeFen.App.Diagnostics;

namespace TeldeFen.App.Views;

/// <summary>
/// What the user sees when a screen throws.
///
/// The wording is deliberately plain: "the program needs to close" beats an exception type they
/// cannot act on, and the one useful thing on the screen is the path of the report to send us.
/// </summary>
public sealed partial class ProblemReportWindow : Window
{
    public ProblemReportWindow() : this(crashFilePath: null, fatal: false) { }

    public ProblemReportWindow(string? crashFilePath, bool fatal)
    {
        InitializeComponent();

        // Registered on Opened, not in the constructor, so a window that is built but never shown
        // (Show throws in ShowFor) never enters the list; Closed removes it again.
        Opened += (_, _) => { lock (OpenGate) OpenWindows.Add(this); };
        Closed += (_, _) => { lock (OpenGate) OpenWindows.Remove(this); };

        CrashFilePath = crashFilePath;

        // With no report path the box shows the log folder instead, and Copy path then does
        // nothing.
        PathBox.Text = crashFilePath
            ?? $"(the report could not be written; the log folder is {CrashLog.Folder})";

        // Non-fatal keeps the XAML wording that only the screen closed.
        if (fatal)
        {
            Explanation.Text = "The program has to close.";
        }
    }

    public string? CrashFilePath { get; }

    /// <summary>Every report window open right now.</summary>
    private static readonly object OpenGate = new();
    private static readonly List<ProblemReportWindow> OpenWindows = new();

    public static IReadOnlyList<ProblemReportWindow> Open
    {
        // Returns a copy taken under the lock, so callers can iterate while windows open or close.
        get { lock (OpenGate) return OpenWindows.ToArray(); }
    }

    /// <summary>
    /// Shows a report dialog. If showing it fails, the failure is logged instead of thrown.
    /// </summary>
    public static void ShowFor(string? crashFilePath, bool fatal = false)
    {
        // A failure here is logged, not rethrown, so a broken dialog cannot raise a second error
        // on top of the crash it reports.
        try { new ProblemReportWindow(crashFilePath, fatal).Show(); }
        catch (Exception error) { CrashLog.Event($"problem dialog failed: {error.GetType().Name}: {error.Message}"); }
    }

    /// <summary>
    /// async void handler: the catch below must keep any clipboard failure from escaping onto the
    /// UI thread.
    /// </summary>
    private async void CopyPath_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is not null && CrashFilePath is not null)
            {
                await clipboard.SetTextAsync(CrashFilePath);
            }
        }
        catch (Exception error)
        {
            CrashLog.Event($"copy path failed: {error.GetType().Name}: {error.Message}");
        }
    }

    private void OpenFolder_Click(object? sender, RoutedEventArgs e) => CrashLog.OpenFolder();

    private void Close_Click(object? sender, RoutedEventArgs e) => Close();
}
