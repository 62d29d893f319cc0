/*
 * Exercises the Employee menu's Avalonia screens and view models in headless mode, against a
 * company file the constructor builds with one employee, E001 on 20 000. Each test opens the file
 * again through CompanyStore.Open, drives a window or a view model and disposes it, then reopens
 * the file to read the saved rows with SQL. Window tests set fields and raise clicks through the
 * Named and Click helpers, running the dispatcher queue after each step so bindings and handlers
 * finish before the asserts. The menu test needs ShellSession to hold the company while the
 * launcher opens screens.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using TeldeFen.App;
using TeldeFen.App.ViewModels;
using TeldeFen.App.Views;
using TeldeFen.Core;
using TeldeFen.Store;
using TeldeFen.Tests.Core;
using Xunit;

namespace TeldeFen.Tests.Employees;

/// <summary>
/// The Employee menu's screens on a company file each test builds; every edit is read back from the
/// file after the screen has closed it.
/// </summary>
public sealed class EmployeeScreensTests
{
    private readonly string _path;
    private readonly long _employee;

    public EmployeeScreensTests()
    {
        var folder = CompanyFiles.NewFolder();
        // The builder's store is disposed when the constructor ends; only its path and the
        // employee id are kept.
        using var store = CompanyFiles.Create(folder);
        _employee = CompanyFiles.Employee(store, "E001", 20000m);
        // The builder's identity number fails the Luhn check; this one passes it.
        CompanyFiles.Exec(store, "UPDATE employee SET identity_number = '8506155000084'");
        _path = store.FilePath;
    }

    [AvaloniaFact]
    public void Each_screen_opens_from_its_menu_entry()
    {
        var menu = ShellMenu.Build();
        // The launcher opens screens on the session's company, so the company is set first and
        // cleared in finally, so that later tests start without it.
        ShellSession.SetCompany(_path, null, writable: true);
        try
        {
            foreach (var (path, type) in new[]
            {
                ("Employee > Employee Data", typeof(EmployeeEditorWindow)),
                ("Employee > Earnings", typeof(EmployeeTemplatesWindow)),
                ("Employee > Loans", typeof(EmployeeLoanWindow)),
                ("Employee > Tax directives", typeof(TaxDirectivesWindow)),
            })
            {
                // Each entry must open its own window type with a view model already attached, and
                // that window is closed before the next entry is tried.
                var window = ScreenLauncher.Open(menu.Find(path)!);
                Assert.IsType(type, window);
                Assert.NotNull(window.DataContext);
                window.Close();
            }
        }
        finally
        {
            ShellSession.ClearCompany();
        }
    }

    [AvaloniaFact]
    public void Editor_saves_changed_details_and_the_audit_trail_records_them()
    {
        // The window works on a store opened through its view model, and the test reopens the file
        // separately to check what was saved.
        var window = new EmployeeEditorWindow(new EmployeeEditorViewModel(CompanyStore.Open(_path)));
        window.Show();
        var editor = (EmployeeEditorViewModel)window.DataContext!;
        editor.SelectedEmployee = editor.Employees.Single();
        // Running the queued jobs lets the selected employee's details reach the bound text boxes.
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("8506155000084", Named<TextBox>(window, "IdentityNumber").Text);

        Named<TextBox>(window, "BankName").Text = "Fen Bank";
        Click(window, "SaveButton");

        using var store = CompanyStore.Open(_path);
        Assert.Equal("Fen Bank", CompanyFiles.Scalar(store, "SELECT bank_name FROM employee"));
        // The latest audit update for the employee table must carry the new bank name in its
        // after_json.
        Assert.Contains("\"bank_name\":\"Fen Bank\"", (string)CompanyFiles.Scalar(store,
            "SELECT after_json FROM audit WHERE table_name = 'employee' AND action = 'update' ORDER BY id DESC")!);
    }

    [AvaloniaFact]
    public void Editor_saves_a_payment_method_picked_in_its_lookup_box()
    {
        using (var store = CompanyStore.Open(_path))
        {
            // The held 'EFT' has no code behind it, so the box lists it as an extra the pick drops.
            CompanyFiles.Exec(store, """
                INSERT INTO lookup_code (kind, code) VALUES ('payment_type', 'Cash'), ('payment_type', 'Cheque');
                UPDATE employee SET payment_method = 'EFT';
                """);
        }
        var window = new EmployeeEditorWindow(new EmployeeEditorViewModel(CompanyStore.Open(_path)));
        window.Show();
        var editor = (EmployeeEditorViewModel)window.DataContext!;
        editor.SelectedEmployee = editor.Employees.Single();
        Dispatcher.UIThread.RunJobs();

        // The assert below shows that index 1 lands on Cheque.
        Named<ComboBox>(window, "PaymentMethod").SelectedIndex = 1;
        Dispatcher.UIThread.RunJobs();
        // The box still shows the pick once the list has dropped the extra.
        Assert.Equal("Cheque", Named<ComboBox>(window, "PaymentMethod").SelectedItem);
        Click(window, "SaveButton");

        using var check = CompanyStore.Open(_path);
        // Cheque replaces the held EFT in the saved row.
        Assert.Equal("Cheque", CompanyFiles.Scalar(check, "SELECT payment_method FROM employee"));
    }

    [AvaloniaFact]
    public void Editor_refuses_an_identity_number_that_fails_the_check()
    {
        var window = new EmployeeEditorWindow(new EmployeeEditorViewModel(CompanyStore.Open(_path)));
        window.Show();
        var editor = (EmployeeEditorViewModel)window.DataContext!;
        editor.SelectedEmployee = editor.Employees.Single();
        Dispatcher.UIThread.RunJobs();
        // This number differs from the valid one only in its final digit, and it fails the check.
        Named<TextBox>(window, "IdentityNumber").Text = "8506155000083";
        Click(window, "SaveButton");
        // A refused save keeps the window open and lists a single problem, against the identity
        // field.
        Assert.True(window.IsVisible);
        Assert.Equal("Identity number", Assert.Single(editor.Problems).Field);
        Assert.StartsWith("Identity number is invalid", Named<TextBlock>(window, "SaveMessage").Text);
        window.Close();

        using var store = CompanyStore.Open(_path);
        // The file still holds the valid number the constructor set.
        Assert.Equal("8506155000084", CompanyFiles.Scalar(store, "SELECT identity_number FROM employee"));
    }

    [AvaloniaFact]
    public void Editor_adds_a_new_employee_from_its_bar()
    {
        var window = new EmployeeEditorWindow(new EmployeeEditorViewModel(CompanyStore.Open(_path)));
        window.Show();
        var editor = (EmployeeEditorViewModel)window.DataContext!;
        Click(window, "NewEmployeeButton");
        // E001 already exists, so the first add is refused with a status message.
        Named<TextBox>(window, "NewEmployeeNumber").Text = "E001";
        Click(window, "NewEmployeeAddButton");
        Assert.Contains("already exists", editor.NewEmployeeForm!.Status);

        Named<TextBox>(window, "NewEmployeeNumber").Text = "E002";
        Named<TextBox>(window, "NewEmployeeLast").Text = "Nkosi";
        Click(window, "NewEmployeeAddButton");
        // A successful add hides the new-employee section and selects the new employee.
        Assert.False(Named<Border>(window, "NewEmployeeSection").IsVisible);
        Assert.Equal("E002", editor.SelectedEmployee!.EmployeeNumber);
        window.Close();

        using var store = CompanyStore.Open(_path);
        // The check also requires the new row to be on pay cycle 1.
        Assert.Equal("Nkosi", CompanyFiles.Scalar(store, "SELECT last_name FROM employee WHERE employee_number = 'E002' AND pay_cycle_id = 1"));
    }

    /// <summary>
    /// No window is shown here, so a plain xUnit fact is enough.
    /// </summary>
    [Fact]
    public void Earnings_template_line_is_added_to_the_employee()
    {
        using (var store = CompanyStore.Open(_path))
        {
            CompanyFiles.Exec(store, "INSERT INTO earning_type (description, code, type) VALUES ('COMMISSION', 3606, 'Commission')");
        }

        // Disposing the screen at the end of the block releases its store before the file is
        // reopened.
        using (var screen = EmployeeTemplatesViewModel.ForCompanyFile(_path))
        {
            screen.SelectedEmployee = screen.Employees.Single();
            var earnings = screen.Earnings;
            // The COMMISSION type inserted above must be listed among the earning types.
            earnings.SelectedType = earnings.Types.Single(t => t.Description == "COMMISSION");
            earnings.AddFromType();
            earnings.SelectedRow.Unit = 1500m;
            earnings.Save();
        }

        using var check = CompanyStore.Open(_path);
        // The saved line carries the type's description and its 3606 code, with
        // company_contribution 0.
        Assert.Equal(1500m, CompanyFiles.Money(check, """
            SELECT e_unit FROM employee_earning
            WHERE employee_id = $e AND earnings_type = 'COMMISSION' AND irp5_code = 3606 AND company_contribution = 0
            """, ("$e", _employee)));
    }

    [Fact]
    public void Loan_shows_its_instalment_and_status()
    {
        // Loan statuses are judged against 30 June 2025, not against today's date.
        var asOf = new DateOnly(2025, 6, 30);
        using (var loans = new EmployeeLoanViewModel(CompanyStore.Open(_path), _employee, asOf))
        {
            // The staff loan runs to December and is still active on 30 June; the bicycle loan
            // ended on 31 May and shows as closed.
            loans.Add("Staff loan", 1000m, 400m, new DateOnly(2025, 6, 1), new DateOnly(2025, 12, 31));
            loans.Add("Bicycle", 300m, 100m, new DateOnly(2025, 1, 1), new DateOnly(2025, 5, 31));
        }

        using var reopened = new EmployeeLoanViewModel(CompanyStore.Open(_path), _employee, asOf);
        Assert.Equal(
            [("Staff loan", 400m, LoanStatus.Active), ("Bicycle", 100m, LoanStatus.Closed)],
            reopened.Loans.Select(l => (l.LoanType, l.InstalmentDue, l.Status)));

        // Closing an owing loan waits for confirmation; the loan highlighted meanwhile is not the
        // one closed.
        Assert.False(reopened.Close(reopened.Loans[0]));
        // Selecting another loan while the close is pending does not change which loan gets
        // closed.
        reopened.SelectedLoan = reopened.Loans[1];
        reopened.ConfirmClose();
        // The closed staff loan now ends on the as-of date, while the bicycle loan keeps its 31
        // May end.
        Assert.Equal([asOf, new DateOnly(2025, 5, 31)], reopened.Loans.Select(l => l.EndDate));
    }

    [Fact]
    public void Tax_directive_is_recorded_by_a_clerk_and_refused_to_support()
    {
        // The Support role cannot write, so Add leaves the list empty.
        using (var support = new TaxDirectivesViewModel(CompanyStore.Open(_path), _employee, 2026, UserRole.Support))
        {
            support.Add("D-1", "IRP3a", "percentage", 25m, null, null);
            Assert.False(support.CanWrite);
            Assert.Empty(support.Directives);
        }

        using (var clerk = new TaxDirectivesViewModel(CompanyStore.Open(_path), _employee, 2026, UserRole.Clerk))
        {
            // The clerk's add is saved and then read back through a third view model opened as
            // Owner.
            clerk.Add("D-1", "IRP3a", "percentage", 25m, null, new DateOnly(2025, 4, 1));
        }

        using var reopened = new TaxDirectivesViewModel(CompanyStore.Open(_path), _employee, 2026, UserRole.Owner);
        var directive = Assert.Single(reopened.Directives);
        Assert.Equal(("D-1", "IRP3a", "percentage", 25m), (directive.DirectiveNumber, directive.Form, directive.Kind, directive.Value));
    }

    /// <summary>
    /// Single throws if no control, or more than one, carries the name, so a renamed control fails
    /// the test here.
    /// </summary>
    private static T Named<T>(Window window, string name) where T : Control =>
        window.GetLogicalDescendants().OfType<T>().Single(c => c.Name == name);

    private static void Click(Window window, string button)
    {
        // Raising ClickEvent directly runs the button's handlers without pointer input, and
        // RunJobs then drains any work they queued.
        Named<Button>(window, button).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }
}
