/*
 * Tests the bank file, bargaining council setup and MIBC export screens by driving their view
 * models against a company file that PaidFebruary builds and tax-runs for 28 February 2026. Each
 * test builds its own file, then checks the exported text or the returned council figures. The
 * MIBC tests accept the pay run first so that February appears as a closed month. The last test
 * reaches every screen through the shell menu on a session company and restores the static session
 * in a finally block.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using TeldeFen.App;
using TeldeFen.App.ViewModels;
using TeldeFen.Core;
using TeldeFen.Core.Statutory;
using TeldeFen.Core.Statutory.BargainingCouncils;
using TeldeFen.Store;
using Xunit;
using static TeldeFen.Tests.Core.CompanyFiles;

namespace TeldeFen.Tests.Bank;

/// <summary>The bank file, council setup and MIBC export screens, through their view models on a
/// company file with a February 2026 pay run.</summary>
public sealed class BankAndCouncilTests
{
    /// <summary>
    /// E1 earns R30 000 and carries a R12.50 COUNCIL LEVY; E2 earns R15 000 less a R1 000 pension;
    /// E3 earns R1 000 less a R5 000 pension, so nets below zero. All are paid by bank transfer.
    /// </summary>
    private static (CompanyStore Store, long Feb) PaidFebruary()
    {
        // E1's id is kept so the levy line below can be attached to it alone.
        var store = Create();
        var e1 = Employee(store, "E1", 30000m);
        Employee(store, "E2", 15000m, pension: 1000m);
        Employee(store, "E3", 1000m, pension: 5000m);
        // The account number appends the employee number without its leading E, so E1 banks into
        // 6200000001 and E3 into 6200000003, all at branch 250655.
        Exec(store, """
            INSERT INTO employee_deduction (employee_id, deduction_type, d_unit, d_times, show_on_paysheet, frequency)
            VALUES ($e, 'COUNCIL LEVY', 12.50, 1, 1, 'R');
            UPDATE employee SET payment_method = 'Bank Transfer', bank_branch_code = '250655',
                                bank_account_number = '620000000' || substr(employee_number, 2);
            UPDATE company SET company_bank_account_number = '4050000001', company_branch_code = '632005';
            """, ("$e", e1));
        // Initialise creates the period's lines from the templates and TaxRun then taxes them; the
        // period is left open here.
        var feb = PayDate(store, new DateOnly(2026, 2, 28));
        PayRun.Initialise(store, feb);
        PayRun.TaxRun(store, feb);
        return (store, feb);
    }

    [Fact]
    public void Bank_file_in_every_format_pays_each_net_to_its_account_and_leaves_a_negative_net_out_unless_asked()
    {
        var (store, _) = PaidFebruary();
        var folder = NewFolder();
        using var vm = new BankFileViewModel(store);
        Assert.Equal("2026-02-28", vm.SelectedPayDate!.ToString());
        Assert.Equal(3, vm.Employees.Count);
        Assert.Equal(string.Empty, vm.TaxRunBanner);
        // Seven writers in all, with ABSA and Capitec each offering two formats.
        Assert.Equal(["Nedbank", "ABSA", "ABSA", "Capitec", "Capitec", "FNB", "Standard Bank"], vm.Writers.Select(w => w.Bank));

        foreach (var writer in vm.Writers)
        {
            vm.SelectedWriter = writer;
            var path = Path.Combine(folder, vm.SuggestedFileName);
            // Every writer exports to the same folder under its own suggested name.
            vm.Export(path);
            var file = File.ReadAllText(path);
            // Net pay: R30 000 less PAYE 4 783.06, UIF 177.12 and the levy; R15 000 less the
            // pension, PAYE 1 083.75 and UIF 150. Fixed-width files write cents without a point.
            Assert.Contains("2502732", file.Replace(".", ""));
            Assert.Contains("1276625", file.Replace(".", ""));
            Assert.Contains("6200000001", file);
            Assert.Contains("6200000002", file);
            Assert.Contains("250655", file);
            // E3's net is negative, so by default its account is missing from every format.
            Assert.DoesNotContain("6200000003", file);
        }

        // The latest run is listed first and holds only the two positive nets: 25027.32 + 12766.25
        // = 37793.57.
        Assert.StartsWith("2026-02-28  " + vm.SuggestedFileName + "  2 employee(s)  37793.57", vm.RecentRuns[0]);
        vm.IncludeNegativeNetPay = true;
        var withNegative = Path.Combine(folder, "negative.txt");
        vm.Export(withNegative);
        Assert.Contains("6200000003", File.ReadAllText(withNegative));
        // The total falls to 33783.57 once E3 is included, so E3's net works out to -4010.00.
        Assert.Equal("3 employee(s) in the file, total 33783.57", vm.TotalsLine);
    }

    [Fact]
    public void Fnb_file_writes_each_employees_account_type()
    {
        var (store, _) = PaidFebruary();
        Exec(store, """
            UPDATE employee SET bank_contact_fax = 'Cheque/Current Account' WHERE employee_number = 'E1';
            UPDATE employee SET bank_contact_fax = 'Savings Account' WHERE employee_number = 'E2';
            """);
        using var vm = new BankFileViewModel(store);
        vm.SelectedWriter = vm.Writers.Single(w => w.Bank == "FNB");
        var path = Path.Combine(NewFolder(), vm.SuggestedFileName);
        vm.Export(path);
        var lines = File.ReadAllLines(path);
        // The assertions show the FNB account type code: 1 for a cheque or current account and 2
        // for savings.
        Assert.StartsWith("FenE1 S,6200000001,1,", lines.Single(l => l.StartsWith("FenE1")));
        Assert.StartsWith("FenE2 S,6200000002,2,", lines.Single(l => l.StartsWith("FenE2")));
    }

    [Fact]
    public void Council_mapping_added_changed_and_deactivated_drives_the_textile_return()
    {
        var (store, _) = PaidFebruary();
        using var vm = new BargainingCouncilSetupViewModel(store, BargainingCouncilSetupViewModel.Textile);
        TbcFigures Return() => TbcReturn.For(store, new DateOnly(2026, 2, 1), new DateOnly(2026, 2, 28));

        vm.SetWeeklyHours("42.5");
        vm.SelectedKey = vm.Keys.Single(k => k.Name == "TCL").Name;
        // Mapping TCL to COUNCIL LEVY makes the return pick up E1's 12.50.
        vm.AddMapping(vm.SelectedKey, "4101", "COUNCIL LEVY");
        Assert.Equal((42.5m, 12.50m), (Return().WeeklyHours, Return().CouncilLevy));

        var row = vm.Rows.Single(r => r.Key == "TCL");
        vm.UpdateMapping(row, "4001", "PENSION");
        // Remapping to PENSION sums both pension lines: E2's 1000 plus E3's 5000 gives 6000.
        Assert.Equal(6000m, Return().CouncilLevy);

        vm.Deactivate(vm.Rows.Single(r => r.Key == "TCL"));
        Assert.Equal(0m, Return().CouncilLevy);
        // After deactivation only the weekly hours row is left, and it shows 42.5 as both its code
        // and its type.
        Assert.Equal(("THOURS", "42.5", "42.5"), vm.Rows.Select(r => (r.Key, r.Code, r.Type)).Single());
    }

    [Fact]
    public void Mibc_export_writes_the_closed_month_with_the_mapped_fund_the_grid_and_the_saved_levy()
    {
        var (store, feb) = PaidFebruary();
        PayRun.Accept(store, feb, NewFolder());
        // E1's details edit in February moved it from union 011 to 022.
        Exec(store, "INSERT INTO legacy_audit (event, event_at) VALUES ($ev, '2026-02-10T09:00:00')",
            ("$ev", "EDIT EMP - E1:E1-E1,1-1,Sam FenE1-Sam FenE1,15/06/1985-15/06/1985,01/01/2020-01/01/2020,011-022"));
        var path = store.FilePath;
        // The setup view model is disposed before the export reopens the company file by path.
        using (var setup = new BargainingCouncilSetupViewModel(store, BargainingCouncilSetupViewModel.Metal))
        {
            setup.AddMapping("EIPF", "4001", "PENSION");
        }

        using var vm = MibcExportViewModel.ForCompanyFile(path);
        Assert.Equal("February 2026", Assert.Single(vm.Months).ToString());
        Assert.Equal("2026-02-01 to 2026-02-28", vm.RangeText);
        vm.TechFundLevy = "114";
        vm.ApplyShiftsToAll("20");
        vm.Export();

        var lines = File.ReadAllLines(vm.OutputPath);
        // One 01 header, one 02 per employee, then a single 03, 04, 05 and 06 record.
        Assert.Equal(["01", "02", "02", "02", "03", "04", "05", "06"], lines.Select(l => l[..2]));
        // E2's R1 000 pension is its EIPF employee contribution; every worker shows 20 shifts.
        var e2 = lines.Single(l => l.StartsWith("02") && l.Contains("Sam FenE2"));
        // E2's 1000 pension appears in this field as 01000000000000.
        Assert.Contains("01000000000000", e2);
        Assert.Contains("0000020", e2);
        Assert.Contains("011022", lines.Single(l => l.Contains("Emp Details Changed")));
        Assert.StartsWith("06Feb2026", lines[^1]);
        Assert.EndsWith("000000100000000000140000000011400", lines[^1]);
        using var reopened = CompanyStore.Open(path);
        // The levy typed into the screen is saved in the company file, so a fresh open reads it
        // back.
        Assert.Equal("114", StatutoryExtras.Get(reopened, StatutoryExtras.KindMibc, StatutoryExtras.KeyTechFundLevy));
    }

    [Fact]
    public void Mibc_record_03_counts_each_workers_shifts_once()
    {
        var (store, feb) = PaidFebruary();
        PayRun.Accept(store, feb, NewFolder());
        using var vm = MibcExportViewModel.ForCompanyFile(store.FilePath);
        // Zip pairs the three rows with 21, 20 and 18 shifts in list order.
        foreach (var (row, shifts) in vm.Employees.Zip(new[] { "21", "20", "18" }))
        {
            row.ShiftsWorked = shifts;
        }

        vm.Export();
        var record03 = File.ReadAllLines(vm.OutputPath).Single(l => l.StartsWith("03"));
        // The workers' shifts stand just before the 13-digit grand total: 59.00 as cents.
        Assert.Equal("0000000005900", record03[^26..^13]);
    }

    [AvaloniaFact]
    public void Each_screen_opens_from_its_menu_entry_on_the_session_company()
    {
        var (store, _) = PaidFebruary();
        var path = store.FilePath;
        // The store is closed so that the session can open the file itself.
        store.Dispose();
        ShellSession.SetCompany(path, null, writable: true);
        try
        {
            var menu = ShellMenu.Build();
            foreach (var entry in new[]
            {
                "Imports and exports > Export > Bank File",
                "Utilities > Bargaining Councils > Furniture > Setup",
                "Utilities > Bargaining Councils > Textile > Setup",
                "Utilities > Bargaining Councils > Metal Industries > Setup",
                "Utilities > Bargaining Councils > Metal Industries > Report Export",
            })
            {
                // Find returns null for an entry that is not on the menu, and the ! hands that
                // null straight to Open.
                var window = ScreenLauncher.Open(menu.Find(entry)!);
                Assert.NotNull(window);
                Assert.NotNull(window.DataContext);
                window.Close();
            }
        }
        finally
        {
            // The session is static and shared with the other test classes, so it is cleared even
            // when an assertion fails.
            ShellSession.ClearCompany();
        }
    }
}
