/*
 * Drives the desktop program's start and its main window under the headless Avalonia platform. The
 * tests cover signing in a first owner, a refused passphrase, role-based menus, and secondary
 * windows closing on logout and on exit. Each test builds its own company file in a temp folder
 * through CompanyFile. It then either runs the App's real start through Start with a command line,
 * or builds a ShellViewModel and MainWindow by hand. Clicks are raised as routed events and
 * followed by draining the UI dispatcher, so assertions see the effect of queued work.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TeldeFen.App;
using TeldeFen.App.ViewModels;
using TeldeFen.App.Views;
using TeldeFen.Store;
using Xunit;

namespace TeldeFen.Tests.App;

/// <summary>
/// The start path as the program runs it: App.OnFrameworkInitializationCompleted with the command
/// line, the sign-in window, the main window and its role-gated menu.
/// </summary>
public sealed class ShellStartTests : IDisposable
{
    /// <summary>
    /// One password serves both the owner created at sign-in and the users created directly in the
    /// store.
    /// </summary>
    private const string OwnerPassword = "Correct-Horse-9";
    /// <summary>
    /// xUnit builds a fresh instance for every test, so each test gets its own empty folder,
    /// removed again by Dispose.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("teldefen-app-").FullName;

    /// <summary>
    /// Crash logs written during a test land in the temp folder and are deleted with it.
    /// </summary>
    public ShellStartTests() => TeldeFen.App.Diagnostics.CrashLog.Folder = _folder;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [AvaloniaFact]
    public void Command_line_file_signs_in_the_first_owner_and_shows_a_payslip()
    {
        var path = CompanyFile(passphrase: null);
        var desktop = Start(path);

        var signIn = Assert.IsType<SignInWindow>(desktop.MainWindow);
        // CompanyFile adds no user rows, so the sign-in window is expected to offer creating the
        // owner.
        Assert.True(signIn.SignIn.CreatingOwner);
        signIn.SignIn.OwnerName = "Thandi Owner";
        signIn.SignIn.OwnerPassword = OwnerPassword;
        Click(signIn, "CreateButton");

        var main = Assert.IsType<MainWindow>(desktop.MainWindow);
        var shell = Assert.IsType<ShellViewModel>(main.DataContext);
        Assert.Equal("Karoo Bakery", main.Title);
        // Two entries, one per employee row inserted by CompanyFile.
        Assert.Equal(2, main.FindControl<ListBox>("EmployeeList")!.ItemCount);

        shell.SelectedEmployee = shell.FilteredEmployees[0];
        // Selecting an employee queues work on the UI thread, which must run before the pay date
        // and payslip are read.
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(new DateOnly(2025, 3, 25), shell.SelectedPayDate);
        // Net pay from the three payroll lines: 18500.00 − 2210.50 − 177.12 = 16112.38.
        Assert.Equal("16112.38", main.FindControl<TextBlock>("PayslipNetPay")!.Text);
        Assert.Equal(3, main.FindControl<ItemsControl>("PayslipLines")!.ItemCount);
        // A screen opened from the menu acts as the signed-in owner, not as the OS login.
        using (var media = ElectronicMediaViewModel.ForCompanyFile(path))
        {
            Assert.True(media.IsOwner);
        }

        main.Close();
    }

    [AvaloniaFact]
    public void Wrong_passphrase_goes_back_to_the_picker_with_its_message()
    {
        var path = CompanyFile(passphrase: "the right one");
        // The passphrase reaches the program only through the environment variable named after
        // --passphrase-env.
        Environment.SetEnvironmentVariable("TELDEFEN_TEST_PASS", "a wrong one");
        var desktop = Start(path, "--passphrase-env", "TELDEFEN_TEST_PASS");

        // A failed open leaves the company picker as the main window, with the error in its
        // ErrorText.
        var picker = Assert.IsType<CompanyPickerWindow>(desktop.MainWindow);
        Assert.True(picker.IsVisible);
        Assert.StartsWith("That company file could not be opened: ",
            picker.FindControl<TextBlock>("ErrorText")!.Text);
        picker.Close();
    }

    [AvaloniaFact]
    public void Clerk_menu_hides_what_RoleGate_hides()
    {
        var path = CompanyFile(passphrase: null);
        UserSession clerk;
        // The store is disposed before the shell opens the same file.
        using (var store = CompanyStore.Open(path))
        {
            Users.Create(store, "owner", UserRole.Owner, OwnerPassword);
            clerk = Users.Create(store, "clerk", UserRole.Clerk, OwnerPassword);
        }

        // Building the shell by hand skips the sign-in window, so SignInAs can put the clerk in
        // the session directly.
        using var shell = new ShellViewModel();
        shell.OpenCompany(path, null, readOnly: false);
        shell.SignInAs(clerk);
        var main = new MainWindow { DataContext = shell };
        main.Show();

        var menus = main.FindControl<Menu>("MainMenu")!.Items.Cast<MenuItem>().ToList();
        var names = menus.Select(m => (string)m.Header!).ToList();
        Assert.Contains("Employee", names);
        Assert.DoesNotContain("Company setup", names);
        Assert.DoesNotContain("Utilities", names);
        // Single fails the test if the Pay run menu is missing or appears twice.
        var payRun = menus.Single(m => (string)m.Header! == "Pay run").Items.Cast<MenuItem>()
            .Select(m => (string)m.Header!).ToList();
        Assert.Contains("Initialize Payroll", payRun);
        Assert.DoesNotContain("Tax Run", payRun);
        main.Close();
    }

    [AvaloniaFact]
    public void Menu_screens_close_on_logout_and_on_exit()
    {
        var screens = new List<Window>();
        // Every UserAdministrationWindow opened during the test is collected; disposing the handle
        // removes the class handler.
        using var watch = Window.WindowOpenedEvent.AddClassHandler(typeof(UserAdministrationWindow), (w, _) => screens.Add((Window)w!));
        var path = CompanyFile(passphrase: null);
        var desktop = Start(path);
        var signIn = Assert.IsType<SignInWindow>(desktop.MainWindow);
        signIn.SignIn.OwnerName = "Thandi Owner";
        signIn.SignIn.OwnerPassword = OwnerPassword;
        Click(signIn, "CreateButton");
        MenuClick(desktop.MainWindow!, "Security", "User Administration");
        MenuClick(desktop.MainWindow!, "File", "Logout Company");
        // Exactly one admin screen was opened before logout, and logout has hidden it.
        Assert.False(Assert.Single(screens).IsVisible);
        desktop.MainWindow!.Close();

        using var shell = new ShellViewModel();
        shell.OpenCompany(path, null, readOnly: false);
        var main = new MainWindow { DataContext = shell };
        main.Show();
        MenuClick(main, "Security", "User Administration");
        MenuClick(main, "File", "Exit");
        // screens[1] is the second admin screen, opened from the hand-built main window and closed
        // by Exit.
        Assert.False(screens[1].IsVisible);
    }

    [AvaloniaFact]
    public void Windows_opened_from_a_window_close_on_logout()
    {
        var opened = new List<Window>();
        // Collects every window of any type, so windows opened from other windows are caught as
        // well.
        using var watch = Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (w, _) => opened.Add((Window)w!));
        var desktop = Start(CompanyFile(passphrase: null));
        var signIn = Assert.IsType<SignInWindow>(desktop.MainWindow);
        signIn.SignIn.OwnerName = "Thandi Owner";
        signIn.SignIn.OwnerPassword = OwnerPassword;
        Click(signIn, "CreateButton");
        var main = desktop.MainWindow!;

        Click(main, "AboutButton");
        var yearEnd = ScreenLauncher.Open(ShellMenu.Build().Find("SARS > Tax Year End")!, main)!;
        yearEnd.GetVisualDescendants().OfType<Button>()
            .Single(b => b.Name == "OpenButton" && b.DataContext is TaxYearEndRow { Title: "Update Information Codes" })
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var employees = (EmployeeEditorWindow)ScreenLauncher.Open(ShellMenu.Build().Find("Employee > Employee Data")!, main)!;
        var editor = (EmployeeEditorViewModel)employees.DataContext!;
        editor.SelectedEmployee = editor.Employees[0];
        employees.Loans_Click(null, new RoutedEventArgs());
        Dispatcher.UIThread.RunJobs();
        var fromWindows = opened.Where(w => w is AboutWindow or InformationCodesWindow or EmployeeLoanWindow).ToList();
        // About, Information Codes and Employee Loan each opened exactly once.
        Assert.Equal(3, fromWindows.Count);

        MenuClick(main, "File", "Logout Company");

        Assert.All(fromWindows, w => Assert.False(w.IsVisible));
        desktop.MainWindow!.Close();
    }

    /// <summary>
    /// Runs the application's start with this command line, as Program.Main would. The headless
    /// session has set the application up without a lifetime and Avalonia allows none to be set
    /// afterwards, so the desktop lifetime goes into its field.
    /// </summary>
    private static ClassicDesktopStyleApplicationLifetime Start(params string[] args)
    {
        // With explicit shutdown, closing the sign-in window or a main window does not end the
        // lifetime between steps.
        var desktop = new ClassicDesktopStyleApplicationLifetime { Args = args, ShutdownMode = ShutdownMode.OnExplicitShutdown };
        typeof(Application).GetField("_applicationLifetime", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(Application.Current, desktop);
        Application.Current!.OnFrameworkInitializationCompleted();
        // Drains work queued during start, so MainWindow is settled when the caller inspects it.
        Dispatcher.UIThread.RunJobs();
        return desktop;
    }

    private static void Click(Window window, string button)
    {
        window.FindControl<Button>(button)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    private static void MenuClick(Window main, string menu, string item)
    {
        var top = main.FindControl<Menu>("MainMenu")!.Items.Cast<MenuItem>().Single(m => (string)m.Header! == menu);
        // A hidden or renamed menu item makes Single throw, which fails the calling test.
        top.Items.Cast<MenuItem>().Single(m => (string)m.Header! == item).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>A company file with one row per table the main window reads: two employees, one paid.</summary>
    private string CompanyFile(string? passphrase)
    {
        var path = Path.Combine(_folder, "company.db");
        // A file created with a passphrase must be reopened with the same one.
        using var store = passphrase is null ? CompanyStore.Open(path) : CompanyStore.Open(path, passphrase);
        store.Actor = "test";
        using var command = store.Connection.CreateCommand();
        command.CommandText =
            """
            INSERT INTO company (id, name) VALUES (1, 'Karoo Bakery');
            INSERT INTO pay_cycle (id, type, description, periods_per_annum) VALUES (1, 'Monthly', 'Monthly', 12);
            INSERT INTO employee (id, employee_number, first_name, last_name, pay_cycle_id)
            VALUES (1, 'E001', 'Sipho', 'Dlamini', 1), (2, 'E002', 'Anna', 'Botha', 1);
            INSERT INTO payroll_line (employee_id, pay_date, kind, code, description, total)
            VALUES (1, '2025-03-25', 'earning', 3601, 'Basic salary', 18500.00),
                   (1, '2025-03-25', 'deduction', 4102, 'PAYE', 2210.50),
                   (1, '2025-03-25', 'deduction', 4141, 'UIF', 177.12);
            """;
        // One command runs all the inserts in the text.
        command.ExecuteNonQuery();
        return path;
    }
}
