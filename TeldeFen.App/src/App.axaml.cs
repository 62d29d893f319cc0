using System;

using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using TeldeFen.App.Diagnostics;
using TeldeFen.App.ViewModels;
using TeldeFen.App.Views;
using TeldeFen.Store;

namespace TeldeFen.App
{
    /// <summary>
    /// Application bootstrap. It owns the shell-level flow: open the company file, then sign in,
    /// then open the shell.
    ///
    /// <para>One <c>ShellViewModel</c> spans the whole flow: the company is opened on it, the user
    /// signs in against its store, and the same view model becomes the main window's data context.</para>
    /// </summary>
    public sealed class App : Application
    {
        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
            // The brand brushes and the card, accent-bar, primary, accent and danger classes the
            // windows use are built in code by hs.epp; added after the Fluent theme so they win.
            var brand = new Styles();
            CompiledAvaloniaXaml.hs.epp(null!, brand);
            Styles.Add(brand);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            // Before anything else can open a window, so no crash on the UI thread goes unrecorded.
            Dispatcher.UIThread.UnhandledException += OnDispatcherUnhandledException;

            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                // Desktop Args can be null when the lifetime was built without arguments, so an
                // empty array stands in for it and the parsers never see null.
                var args = desktop.Args ?? System.Array.Empty<string>();

                // A usage error is reported on stderr; start-up still goes on.
                var passphrase = CompanyPassphrase.Resolve(args);
                if (passphrase.IsUsageError)
                {
                    Console.Error.WriteLine($"Pay Administrator: {passphrase.Error}");
                }

                // No company file on the command line means start with the picker; the passphrase
                // resolved above is then not used.
                var file = ShellArguments.CompanyFile(args);
                if (file is not null)
                {
                    // An explicit company file on the command line: open it, or report and fall
                    // back to the picker. There is no picker window yet, so the failure also goes
                    // to stderr.
                    OpenCompany(desktop, picker: null, new CompanyOpenRequest(file, passphrase.Passphrase));
                }
                else
                {
                    StartPicker(desktop, failure: null);
                }
            }

            // The base call runs only after the first main window is assigned.
            base.OnFrameworkInitializationCompleted();
        }

        /// <summary>
        /// Last resort for an exception that reached Avalonia's own dispatcher loop: the crash is
        /// written to the crash log, <c>Handled = true</c> keeps the event loop alive, and the
        /// operator gets a problem report window.
        /// </summary>
        internal static void OnDispatcherUnhandledException(
            object? sender, DispatcherUnhandledExceptionEventArgs e)
        {
            var crashPath = CrashLog.WriteCrash(e.Exception,
                "UI thread: unhandled in a dispatcher job or event handler");
            // Marking the exception handled stops Avalonia from ending the process, so the report
            // window can open on a still-running event loop.
            e.Handled = true;
            ProblemReportWindow.ShowFor(crashPath, fatal: false);
        }

        /// <summary>
        /// Opens the company picker as the main window. <paramref name="failure"/>, when given, is
        /// the reason the previous open failed and is shown in the picker's status line.
        /// </summary>
        private static void StartPicker(IClassicDesktopStyleApplicationLifetime desktop, Exception? failure)
        {
            var picker = new CompanyPickerWindow();
            if (failure is not null)
            {
                picker.Picker.ReportOpenFailure(failure);
            }
            picker.CompanyChosen += request => OpenCompany(desktop, picker, request);
            // Cancelling the picker is the only path here that shuts the application down.
            picker.Cancelled += () => desktop.Shutdown();
            // Shown before it becomes the main window and the one it replaces (sign-in or the main
            // window after a logout) closes, as StartSignIn does; at start-up there is none yet.
            var previous = desktop.MainWindow;
            picker.Show();
            desktop.MainWindow = picker;
            previous?.Close();
        }

        /// <summary>
        /// Opens the requested company; on success the picker records it and sign-in follows.
        ///
        /// <para><paramref name="picker"/> is null for the explicit-file command-line start-up: the
        /// failure then goes to <c>stderr</c> and into a fresh picker.</para>
        /// </summary>
        private static void OpenCompany(
            IClassicDesktopStyleApplicationLifetime desktop, CompanyPickerWindow? picker, CompanyOpenRequest request)
        {
            ShellViewModel shell;
            try
            {
                // The view model is created inside the try so a failed open leaves no shell behind
                // to dispose or show.
                shell = new ShellViewModel(null);
                shell.OpenCompany(request.Path, request.Passphrase, false);
            }
            catch (Exception exception) when (exception is WrongPassphraseException or
                Microsoft.Data.Sqlite.SqliteException or System.IO.IOException or
                UnauthorizedAccessException)
            {
                // Shown where the operator is: the picker's status line when one is open, stderr
                // and a new picker when this is the command-line start.
                if (picker is null)
                {
                    Console.Error.WriteLine($"Pay Administrator: {exception.Message}");
                    StartPicker(desktop, exception);
                }
                else
                {
                    picker.Picker.ReportOpenFailure(exception);
                }
                return;
            }

            // The path is recorded only after a successful open; a failed path never enters the
            // picker's list.
            picker?.Picker.RecordOpened(request.Path);
            StartSignIn(desktop, picker, shell);
        }

        /// <summary>
        /// Shows the sign-in window in place of the current main window. Signing in opens the shell;
        /// cancelling or closing it disposes the company and goes back to the picker.
        /// </summary>
        private static void StartSignIn(
            IClassicDesktopStyleApplicationLifetime desktop, CompanyPickerWindow? picker, ShellViewModel shell)
        {
            var signIn = new SignInWindow(shell.Store
                ?? throw new InvalidOperationException("The company file closed before sign-in."));
            // The SignedIn and Cancelled handlers replace the main window, which closes this one
            // and raises Closed afterwards. Without this flag, Closed would dispose the shell a
            // second time and open an extra picker, or dispose a shell that is already shown.
            bool decided = false;

            signIn.SignedIn += user =>
            {
                decided = true;
                shell.SignInAs(user);
                ShowShell(desktop, picker, shell);
            };
            signIn.Cancelled += () =>
            {
                decided = true;
                shell.Dispose();
                StartPicker(desktop, null);
            };
            // Closing the window counts as cancelling.
            signIn.Closed += (_, _) =>
            {
                if (!decided)
                {
                    decided = true;
                    shell.Dispose();
                    StartPicker(desktop, null);
                }
            };

            // The new window is shown and made the main window before the old one closes. Closing
            // first could leave no open window, and the lifetime might then shut the application
            // down.
            var previous = desktop.MainWindow;
            signIn.Show();
            desktop.MainWindow = signIn;
            previous?.Close();
        }

        /// <summary>
        /// Opens the main window over the signed-in company and closes whatever was the main window
        /// before; closing the main window disposes the company.
        /// </summary>
        private static void ShowShell(
            IClassicDesktopStyleApplicationLifetime desktop, CompanyPickerWindow? picker, ShellViewModel shell)
        {
            var window = new MainWindow { DataContext = shell };
            // The shell owns the open company file, so its lifetime ends with the main window's.
            window.Closed += (_, _) => shell.Dispose();
            // Logging out hands the desktop back to the picker, which closes this window.
            shell.LoggedOut += () => StartPicker(desktop, null);

            var previous = desktop.MainWindow;
            window.Show();
            desktop.MainWindow = window;
            previous?.Close();
        }
    }
}
