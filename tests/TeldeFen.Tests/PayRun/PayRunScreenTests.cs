/*
 * Headless UI tests that open each pay-run screen through the shell menu, drive its view model and
 * check the company file with SQL. The constructor points the crash log at the test's folder,
 * creates a company file with two employees and keeps their ids. Each test opens the shell on that
 * file before launching a screen, so the screen works on the same store the test queries. Some
 * tests first prepare a period directly through PayRun. Dispose closes the window, then the shell,
 * then the store.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using TeldeFen.App;
using TeldeFen.App.ViewModels;
using TeldeFen.Core;
using TeldeFen.Store;
using Xunit;
using static TeldeFen.Tests.Core.CompanyFiles;

// Not TeldeFen.Tests.PayRun: a namespace of that name would hide Core's PayRun class from the other test folders.
namespace TeldeFen.Tests.PayRunScreens;

/// <summary>
/// The pay-run screens, each opened from its menu entry on a company the shell has open (as the
/// menu's click does, through ScreenLauncher) and driven through its view model: E1 earns R30 000,
/// E2 R15 000 less a R1 000 pension before tax, on the monthly cycle.
/// </summary>
public sealed class PayRunScreenTests : IDisposable
{
    private readonly string _folder = NewFolder();
    private readonly CompanyStore _store;
    private readonly ShellViewModel _shell = new();
    private readonly long _e1;
    private readonly long _e2;
    /// <summary>
    /// Holds the window Open launched so Dispose can close it. It stays null when a test opens no
    /// screen.
    /// </summary>
    private Window? _window;

    public PayRunScreenTests()
    {
        // Set before anything else, so anything the app logs during a test is written inside this
        // test's folder.
        TeldeFen.App.Diagnostics.CrashLog.Folder = _folder;
        _store = Create(_folder);
        _e1 = Employee(_store, "E1", 30000m);
        _e2 = Employee(_store, "E2", 15000m, pension: 1000m);
    }

    public void Dispose()
    {
        // The window is closed first, while the shell and store it was opened on are still
        // undisposed.
        _window?.Close();
        _shell.Dispose();
        _store.Dispose();
    }

    /// <summary>Opens the shell on the company file, then the screen at the menu path.</summary>
    private T Open<T>(string menuPath)
    {
        // The company file is not encrypted, so the passphrase is null. The null-forgiving
        // operator only silences the nullable warning.
        _shell.OpenCompany(_store.FilePath, null!, readOnly: false);
        // Find gives null for a menu path that does not exist. IsType then fails the test at this
        // point instead of with a later null reference.
        var node = ShellMenu.Build().Find(menuPath);
        _window = ScreenLauncher.Open(Assert.IsType<ShellMenuNode>(node));
        // The window's DataContext must be a view model of the requested type, or the test fails
        // here.
        return Assert.IsType<T>(Assert.IsAssignableFrom<Window>(_window).DataContext);
    }

    /// <summary>
    /// Adds the 28 February 2026 pay date and returns its id. Tests call it before opening a
    /// screen, so the screen's lists include the date.
    /// </summary>
    private long February() => PayDate(_store, new DateOnly(2026, 2, 28));

    /// <summary>
    /// Sums every matching line, so a line written twice would show up as a doubled amount.
    /// </summary>
    private decimal Line(long employee, string description) =>
        Money(_store, "SELECT SUM(total) FROM payroll_line WHERE employee_id = $e AND description = $d",
            ("$e", employee), ("$d", description));

    [AvaloniaFact]
    public void Pay_Date_Setup_adds_a_date_and_refuses_it_twice()
    {
        var vm = Open<PayDateSelectionViewModel>("Company setup > Pay Date Setup");
        vm.DateText = "2026-02-28";
        vm.AddNext();
        Assert.Equal(new DateOnly(2026, 2, 28), Assert.Single(vm.Dates).Date);
        // After a successful add, the date box moves on to the next month end.
        Assert.Equal("2026-03-31", vm.DateText);

        // Adding the same date again is refused with a status message, and the list keeps its
        // single date.
        vm.DateText = "2026-02-28";
        vm.AddNext();
        Assert.Contains("already has a pay date on 2026-02-28", vm.Status);
        Assert.Single(vm.Dates);
    }

    [AvaloniaFact]
    public void Pay_Cycles_adds_renames_and_deletes_a_cycle_but_keeps_one_in_use()
    {
        var vm = Open<PayCyclesViewModel>("Company setup > Types > Pay Cycles");
        vm.Add("Weekly", "Casuals", 7, 52, 1);
        // Index 1 is the cycle just added. Index 0 is the cycle Create set up, which the employees
        // use.
        var added = vm.Cycles[1];
        vm.Rename(added, "Bi-Weekly", "Casuals", 14, 26, 1);
        Assert.Equal(("Bi-Weekly", 26), (vm.Cycles[1].Type, vm.Cycles[1].PeriodsPerAnnum));

        vm.Delete(vm.Cycles[1]);
        // The first delete removes the added cycle. Deleting the in-use cycle then fails with the
        // database's FOREIGN KEY error in the status, so one cycle remains.
        vm.Delete(vm.Cycles[0]);
        Assert.Contains("FOREIGN KEY", vm.StatusMessage);
        Assert.Equal(1L, Scalar(_store, "SELECT COUNT(*) FROM pay_cycle"));
    }

    [AvaloniaFact]
    public void Initialize_Payroll_writes_lines_for_the_ticked_employees_only()
    {
        February();
        var vm = Open<PaySelectionViewModel>("Pay run > Initialize Payroll");
        // Unticking E2 before Initialise leaves E2 with no payroll lines at all.
        vm.Employees.Single(e => e.Id == _e2).Ticked = false;
        vm.Initialise();

        Assert.Equal(30000m, Line(_e1, "BASIC SALARY"));
        Assert.Equal(0L, Scalar(_store, "SELECT COUNT(*) FROM payroll_line WHERE employee_id = $e", ("$e", _e2)));
        Assert.Equal(_e1, Assert.Single(vm.ReportRows).EmployeeId);
    }

    [AvaloniaFact]
    public void Edit_Payroll_saves_a_line_and_the_UIF_it_gives()
    {
        PayRun.Initialise(_store, February());
        var vm = Open<PayRollEditViewModel>("Pay run > Edit Payroll");
        vm.SelectedEmployee = vm.Employees.Single(e => e.Id == _e1);
        vm.Lines.Single(l => l.Description == "BASIC SALARY").Unit = 10000m;
        vm.Save();

        Assert.Equal(10000m, Line(_e1, "BASIC SALARY"));
        // Saving recomputes UIF from the new salary: 1 % of R10 000 is R100.00.
        Assert.Equal(100.00m, Line(_e1, "UIF"));
    }

    [AvaloniaFact]
    public void Edit_Payroll_saves_an_added_line_once_however_often_Save_is_pressed()
    {
        PayRun.Initialise(_store, February());
        var vm = Open<PayRollEditViewModel>("Pay run > Edit Payroll");
        vm.SelectedEmployee = vm.Employees.Single(e => e.Id == _e1);
        vm.SelectedSetupType = vm.SetupTypes.Single(t => t.Description == "PENSION");
        vm.AddLine();
        // ^1 is the line AddLine just appended.
        vm.Lines[^1].Unit = 500m;
        vm.Save();
        // Pressing Save a second time must not insert the pension again. This is checked both in
        // the table and in the view model's list.
        vm.Save();

        Assert.Equal(1L, Scalar(_store, "SELECT COUNT(*) FROM payroll_line WHERE employee_id = $e AND description = 'PENSION'", ("$e", _e1)));
        Assert.Single(vm.Lines, l => l.Description == "PENSION");
    }

    [AvaloniaFact]
    public void Edit_Payroll_lines_are_taxed_as_the_same_lines_through_Initialise()
    {
        var feb = February();
        // A fully taxable OVERTIME earning type, so that Edit Payroll can offer it as a line.
        Exec(_store, "INSERT INTO earning_type (description, code, type, pnt_taxable) VALUES ('OVERTIME', 3602, 'Overtime', '100')");
        PayRun.Initialise(_store, feb);
        var vm = Open<PayRollEditViewModel>("Pay run > Edit Payroll");
        vm.SelectedEmployee = vm.Employees.Single(e => e.Id == _e2);
        vm.Lines.Single(l => l.Description == "PENSION").Unit = 1500m;
        vm.SelectedSetupType = vm.SetupTypes.Single(t => t.Description == "OVERTIME");
        vm.AddLine();
        vm.Lines[^1].Unit = 2000m;
        vm.Save();
        // Records E2's PAYE and taxable income after the screen edits: pension raised to 1 500 and
        // overtime of 2 000 added.
        var edited = (PayRun.TaxRun(_store, feb, [_e2]).Employees.Single().Paye, Taxable());

        // The same lines as E2's template, through Initialise.
        Exec(_store, """
            UPDATE employee_deduction SET d_unit = 1500 WHERE employee_id = $e;
            INSERT INTO employee_earning (employee_id, earnings_type, e_unit, e_times, e_taxable, e_pnt_taxable, show_on_paysheet, irp5_code, frequency)
            VALUES ($e, 'OVERTIME', 2000, 1, 1, 100, 1, 3602, 'R');
            """, ("$e", _e2));
        // E2's template now carries the same changes, so Initialise rebuilds the same lines and
        // the second tax run must give an equal result.
        PayRun.Initialise(_store, feb, [_e2]);
        Assert.Equal((PayRun.TaxRun(_store, feb, [_e2]).Employees.Single().Paye, Taxable()), edited);
        // 15 000 salary + 2 000 overtime − 1 500 pension = 15 500 taxable.
        Assert.Equal(15500m, edited.Item2);

        decimal Taxable() => Money(_store, "SELECT taxable_income FROM tax_run WHERE employee_id = $e ORDER BY run_ordinal DESC LIMIT 1", ("$e", _e2));
    }

    [AvaloniaFact]
    public void Tax_Run_shows_each_employees_PAYE()
    {
        PayRun.Initialise(_store, February());
        var vm = Open<TaxRunViewModel>("Pay run > Tax Run");
        vm.SelectedCycle = vm.Cycles[0];
        vm.SelectedPayDate = vm.PayDates[0];
        vm.Run();

        // Rows are ordered by employee number: E1 taxed on R30 000 and E2 on R14 000 after the
        // pension. E1's figure is also written as a PAYE payroll line.
        Assert.Equal([4783.06m, 1083.75m], vm.Rows.OrderBy(r => r.EmployeeNumber).Select(r => r.Paye));
        Assert.Equal(4783.06m, Line(_e1, "PAYE"));
    }

    [AvaloniaFact]
    public void Accept_Pay_Period_refuses_before_the_tax_run_then_closes_with_a_snapshot()
    {
        var feb = February();
        PayRun.Initialise(_store, feb);
        var vm = Open<AcceptPeriodViewModel>("Pay run > Accept Pay Period");
        Assert.False(vm.AcceptEnabled);
        // Neither employee has a tax run yet. Accept is therefore disabled and throws if called
        // anyway.
        Assert.Equal(2, vm.SelectedPayDate!.MissingTaxRun);
        Assert.Throws<InvalidOperationException>(() => vm.Accept());

        PayRun.TaxRun(_store, feb);
        // Refresh lets the view model see the tax run done directly through PayRun.
        vm.Refresh();
        Assert.True(vm.AcceptEnabled);
        vm.Accept();

        Assert.True(File.Exists(vm.LastSnapshotFile));
        // Once accepted, the date leaves the open list and appears among the closed dates, with
        // its snapshot manifest verifying.
        Assert.Empty(vm.PayDates);
        Assert.True(Assert.Single(vm.ClosedDates).ManifestVerifies);
    }

    [AvaloniaFact]
    public void Re_Open_Closed_Period_restores_the_period_from_its_snapshot()
    {
        var feb = February();
        PayRun.Initialise(_store, feb);
        PayRun.TaxRun(_store, feb);
        PayRun.Accept(_store, feb, Path.Combine(_folder, "PeriodBackups"));
        // Deleting E2's lines after the close makes the snapshot restore visible.
        Exec(_store, "DELETE FROM payroll_line WHERE employee_id = $e", ("$e", _e2));

        var vm = Open<ReopenPeriodViewModel>("Pay run > Direct Processing > Re-Open Closed Period");
        Assert.True(vm.ReopenEnabled);
        // One ConfirmReopen leaves period_closed at 1. The second one reopens the period and
        // brings back E2's deleted salary line from the snapshot.
        vm.ConfirmReopen();
        Assert.Equal(1L, Scalar(_store, "SELECT period_closed FROM pay_date"));
        vm.ConfirmReopen();

        Assert.Equal(0L, Scalar(_store, "SELECT period_closed FROM pay_date"));
        Assert.True(vm.Restored);
        Assert.Equal(15000m, Line(_e2, "BASIC SALARY"));
    }
}
