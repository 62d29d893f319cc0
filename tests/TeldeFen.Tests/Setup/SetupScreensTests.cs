/*
 * Each test instance gets its own folder and a company file with employee E1, built in the
 * constructor; Dispose releases pooled SQLite connections and deletes the folder. Open points
 * ShellSession at that file and launches a screen through its menu entry, as a click would, and
 * records that the session was set so Dispose clears it only then. The tests cover the menu
 * entries, the type screens, code tables, company details, backup and restore, corrections
 * sign-off and user administration.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Microsoft.Data.Sqlite;
using TeldeFen.App;
using TeldeFen.App.ViewModels;
using TeldeFen.App.Views;
using TeldeFen.Store;
using Xunit;
using static TeldeFen.Tests.Core.CompanyFiles;

namespace TeldeFen.Tests.Setup;

/// <summary>
/// The company setup and security screens on a company file each test builds: opened from their
/// menu entries, and each one's job through its view model.
/// </summary>
public sealed class SetupScreensTests : IDisposable
{
    /// <summary>
    /// Prefix shared by the menu paths under System.
    /// </summary>
    private const string System = "Company setup > System > ";
    private readonly string _folder = NewFolder();
    private readonly string _path;
    /// <summary>
    /// Set by Open; Dispose clears the shared ShellSession only when it is true.
    /// </summary>
    private bool _sessionSet;

    public SetupScreensTests()
    {
        // The crash log goes into this test's folder, which Dispose deletes.
        TeldeFen.App.Diagnostics.CrashLog.Folder = _folder;
        // The store is disposed at the end of the constructor; only its path is kept, and tests
        // reopen it.
        using var store = Create(_folder);
        Employee(store, "E1", 30000m);
        _path = store.FilePath;
    }

    public void Dispose()
    {
        // Only a test that opened the session clears it: the plain tests run beside other classes' screen tests.
        if (_sessionSet)
        {
            ShellSession.ClearCompany();
        }

        // Pooled connections keep the file open, so they are released before the folder is
        // deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }

    [AvaloniaFact]
    public void Each_menu_entry_opens_its_screen_on_the_open_company()
    {
        // Pairs each menu path with the exact window type it must open.
        foreach (var (path, screen) in new[]
        {
            (System + "Configuration", typeof(CompanyDetailsWindow)),
            (System + "Configuration > Backup", typeof(BackupWindow)),
            (System + "Types > Earnings", typeof(EarningTypesWindow)),
            (System + "Types > Deductions", typeof(DeductionTypesWindow)),
            (System + "Types > Company contributions", typeof(CompanyContributionTypesWindow)),
            (System + "Types > Code Tables", typeof(LookupCodeWindow)),
            (System + "Corrections", typeof(CorrectionsWindow)),
            ("Security > User Administration", typeof(UserAdministrationWindow)),
        })
        {
            var window = Open(path);
            Assert.IsType(screen, window);
            window.Close();
        }
    }

    [AvaloniaFact]
    public void Earning_and_deduction_types_are_listed_each_on_its_own_screen_only()
    {
        var window = Open(System + "Types > Earnings");
        var earnings = (SetupTypesViewModel)window.DataContext!;
        // A new earning type, OVERTIME, under code 3602.
        earnings.Add("OVERTIME", 3602);
        var basic = earnings.Types.Single(t => t.Description == "BASIC SALARY");
        // BASIC SALARY is used by an employee earning, so deleting it is refused with a status
        // saying so.
        Assert.Equal("in use", basic.UsageText);
        earnings.Delete(basic);
        Assert.Contains("still used by an employee earning", earnings.Status, StringComparison.Ordinal);
        // A renamed type is still in use under its new name.
        earnings.Rename(basic, "SALARY", 3601);
        earnings.Delete(earnings.Types.Single(t => t.Description == "SALARY"));
        Assert.Contains("still used by an employee earning", earnings.Status, StringComparison.Ordinal);
        window.Close();
        window = Open(System + "Types > Deductions");
        ((SetupTypesViewModel)window.DataContext!).Add("UNION", 4005);
        window.Close();

        // Opens a fresh screen each time, so each list is read as that screen loads it.
        string[] Listed(string screen)
        {
            var opened = Open(System + "Types > " + screen);
            var listed = ((SetupTypesViewModel)opened.DataContext!).Types.Select(t => t.Description).ToArray();
            opened.Close();
            return listed;
        }

        // Earnings show no deduction and deductions show no earning; company contributions start
        // empty.
        Assert.Equal(["SALARY", "OVERTIME"], Listed("Earnings"));
        Assert.Equal(["PENSION", "UNION"], Listed("Deductions"));
        Assert.Empty(Listed("Company contributions"));
    }

    [AvaloniaFact]
    public void Code_table_entry_is_added_to_the_chosen_list_once()
    {
        var window = Open(System + "Types > Code Tables");
        var model = (LookupCodeEditorViewModel)window.DataContext!;
        // Index 0 selects the department list, as SelectedKind shows below.
        window.FindControl<ListBox>("KindList")!.SelectedIndex = 0;
        window.FindControl<TextBox>("CodeBox")!.Text = "SALES";
        // Two clicks with the same code: the first adds it and the second is refused with a
        // message.
        for (var click = 0; click < 2; click++)
        {
            window.FindControl<Button>("AddButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }

        Assert.Equal("department", model.SelectedKind);
        Assert.Equal("SALES", Assert.Single(model.Codes).Code);
        Assert.StartsWith("That code is already in this list", model.Message, StringComparison.Ordinal);
        window.Close();
    }

    [Fact]
    public void Company_details_are_saved_and_read_back_and_a_bad_tax_reference_is_refused()
    {
        // The first view model is disposed before a second one reads the file back.
        using (var details = new CompanyDetailsViewModel(_path))
        {
            Assert.Equal("Fen Traders", details.Name);
            details.Name = "Fen Traders (Pty) Ltd";
            details.Display1 = "Thank you";
            details.Combine4102 = true;
            details.Save();
            Assert.Empty(details.SaveMessage);
            // A four-digit tax reference makes the whole save fail, so "Not saved" is never
            // written and the reference stays 7000000007.
            details.TaxReferenceNumber = "1234";
            details.Name = "Not saved";
            details.Save();
            Assert.Equal("The supplied TAX Reference number is incorrect.", details.SaveMessage);
        }

        using var again = new CompanyDetailsViewModel(_path);
        Assert.Equal(("Fen Traders (Pty) Ltd", "Thank you", true, "7000000007"),
            (again.Name, again.Display1, again.Combine4102, again.TaxReferenceNumber));
    }

    [AvaloniaFact]
    public void Configuration_window_shows_why_a_save_is_refused()
    {
        var window = Open(System + "Configuration");
        ((CompanyDetailsViewModel)window.DataContext!).Name = string.Empty;
        // The Save button is found by its content; RunJobs lets the refusal message reach the
        // window's text blocks.
        window.GetLogicalDescendants().OfType<Button>().Single(b => "Save".Equals(b.Content))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Assert.Contains(window.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "Company Name has not been supplied.");
        window.Close();
    }

    [Fact]
    public void Restore_brings_the_backed_up_data_back_and_refuses_a_tampered_backup()
    {
        // The recent-files record and the emergency folder both sit in the test folder.
        var recent = new RecentFilesStore(Path.Combine(_folder, "recent.json"));
        var emergency = Path.Combine(_folder, "emergency");
        string backup;
        using (var store = CompanyStore.Open(_path))
        {
            var screen = new BackupViewModel(store, _path, recent, emergency) { BackupFolder = Path.Combine(_folder, "backups") };
            screen.BackupNow();
            Assert.Empty(screen.Error);
            backup = screen.LastBackupFile!;
            // The name is changed after the backup, so a successful restore shows as the old name
            // returning.
            Exec(store, "UPDATE company SET name = 'Changed'");
            // The first call asks for confirmation and the second restores.
            screen.ConfirmRestore();
            screen.ConfirmRestore();
            Assert.True(screen.Restored, screen.Error);
        }

        // Appending one byte changes the backup's hash.
        File.AppendAllText(backup, "x");
        using (var store = CompanyStore.Open(_path))
        {
            // The earlier restore brought back the backed-up name.
            Assert.Equal("Fen Traders", Scalar(store, "SELECT name FROM company"));
            var screen = new BackupViewModel(store, _path, recent, emergency);
            // Restore is not offered for the altered backup, and a confirmed restore is refused
            // with a hash mismatch.
            Assert.False(screen.RestoreEnabled);
            screen.ConfirmRestore();
            screen.ConfirmRestore();
            Assert.StartsWith("restore refused: hash mismatch", screen.Error, StringComparison.Ordinal);
        }
    }

    [Fact]
    public void Correction_is_switched_on_with_a_sign_off_and_off_again()
    {
        using var corrections = new CorrectionsViewModel(CompanyStore.Open(_path));
        // The year a switch may take effect from, as the view model offers it.
        var year = corrections.NextSwitchYear;
        // Reads the E-04 row afresh on each call, so it sees the rows as refreshed after each
        // switch.
        CorrectionsRow E04() => corrections.Rows.Single(r => r.DefectId == "E-04");

        // Each switch is written on its second, confirmed request.
        corrections.SwitchOn("E-04", year, "A. Accountant", "before/after signed", confirmed: true);
        corrections.SwitchOn("E-04", year, "A. Accountant", "before/after signed", confirmed: true);
        Assert.Equal((year, "A. Accountant"), (E04().CorrectedFromYear, E04().SignOffBy));
        // Switching on records a sign-off hash together with the year and name.
        Assert.NotNull(E04().SignOffHash);

        // Switching off also needs two confirmed requests; Status is the assertion message.
        corrections.SwitchOff("E-04", year, "A. Accountant", "undone", confirmed: true);
        corrections.SwitchOff("E-04", year, "A. Accountant", "undone", confirmed: true);
        Assert.False(E04().Corrected, corrections.Status);
    }

    [AvaloniaFact]
    public void Corrections_second_press_switches_the_row_selected_before_the_first()
    {
        var window = Open(System + "Corrections");
        var corrections = (CorrectionsViewModel)window.DataContext!;
        // The row is selected before the first press, and the second press must still act on it.
        window.FindControl<ListBox>("DefectList")!.SelectedItem = corrections.Rows.Single(r => r.DefectId == "E-04");
        window.FindControl<TextBox>("SignOffByBox")!.Text = "A. Accountant";
        window.FindControl<TextBox>("NoteBox")!.Text = "before/after signed";
        window.FindControl<CheckBox>("ConfirmCheck")!.IsChecked = true;
        for (var click = 0; click < 2; click++)
        {
            window.FindControl<Button>("SwitchOnButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }

        Assert.StartsWith("E-04 switched on", corrections.Status, StringComparison.Ordinal);
        window.Close();
    }

    [Fact]
    public void Clerk_is_added_and_signs_in_and_a_weak_password_is_refused()
    {
        const string password = "Clerk-pass-42";
        using (var users = UserAdministrationViewModel.ForCompanyFile(_path))
        {
            users.NameText = "clerk";
            users.SelectedRole = users.Roles.Single(r => r.Role == UserRole.Clerk);
            // A five-character password is refused for being under ten characters, and no account
            // is added.
            users.PasswordText = "short";
            users.AddUser();
            Assert.StartsWith("the password must be at least 10 characters", users.Status, StringComparison.Ordinal);
            Assert.Empty(users.Accounts);
            users.PasswordText = password;
            users.AddUser();
            Assert.Equal(UserRole.Clerk, Assert.Single(users.Accounts).Role);
        }

        using var store = CompanyStore.Open(_path);
        // Signs in through a separate view model on a newly opened store, so the account was
        // written to the file.
        var signIn = new SignInViewModel(store) { UserName = "clerk", Password = password };
        Assert.True(signIn.TrySignIn(), signIn.Error);
        Assert.Equal(UserRole.Clerk, signIn.SignedInUser.Role);
    }

    [Fact]
    public void Disable_reports_the_user_that_was_disabled()
    {
        using (var store = CompanyStore.Open(_path))
        {
            // Two accounts are created directly through Users before the screen opens.
            Users.Create(store, "Anna Owner", UserRole.Owner, "Owner-pass-42");
            Users.Create(store, "sam", UserRole.Clerk, "Clerk-pass-42");
        }

        using var users = UserAdministrationViewModel.ForCompanyFile(_path);
        users.SelectedUser = users.Accounts.Single(a => a.UserName == "sam");
        users.DisableSelected();
        Assert.Equal("user 'sam' disabled.", users.Status);
    }

    /// <summary>Opens the screen the menu offers at <paramref name="path"/>, as a click on it does.</summary>
    private Window Open(string path)
    {
        // Every screen opened here gets the test file as the writable company.
        ShellSession.SetCompany(_path, null, writable: true);
        _sessionSet = true;
        // The entry found at the menu path is launched, and RunJobs lets the window finish
        // opening.
        var window = ScreenLauncher.Open(ShellMenu.Build().Find(path)!);
        Dispatcher.UIThread.RunJobs();
        return Assert.IsAssignableFrom<Window>(window);
    }
}
