/*
 * Drives the SARS and UIF view models, with their windows where a control is checked, over the
 * company file that CertificatesTests.PaidYear pays for tax year 2026. The tests cover the compile
 * screen's two-step mark-final, and the 4474 rewrite that needs a second Run when the last pay
 * date is closed. They also cover EasyFile generation read back through EasyFileReader, the SARS
 * file import of tax numbers and countries, and UIF declaration files with their running numbers.
 * The tax-year-end step list and the menu paths to each screen are checked as well.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using TeldeFen.App;
using TeldeFen.App.ViewModels;
using TeldeFen.App.Views;
using TeldeFen.Core;
using TeldeFen.Core.Statutory;
using TeldeFen.Store;
using Xunit;
using static TeldeFen.Tests.Core.CompanyFiles;
using static TeldeFen.Tests.Sars.CertificatesTests;

namespace TeldeFen.Tests.Sars;

/// <summary>The SARS and UIF screens of the tax year end, through their view models on a company
/// file paid for the whole of tax year 2026.</summary>
public sealed class SarsScreensTests
{
    [AvaloniaFact]
    public void CompileCertificates_compiles_the_year_and_refuses_it_once_marked_final()
    {
        var (store, _) = PaidYear();
        var vm = new CompileCertificatesViewModel(store);
        // The window is built but not shown; it is needed so its CertificateRows list can be
        // counted.
        var window = new CompileCertificatesWindow(vm);

        vm.Compile();

        // With no year chosen, the screen settles on 2026, the only paid year.
        Assert.Equal(2026, vm.SelectedTaxYear);
        // E2's gross is 12 × R15 000, and its PAYE is twelve times the monthly figure on R168 000
        // taxable; E3 pays none.
        Assert.Equal([("E1", 1L, 360000m, 57396.74m), ("E2", 2L, 180000m, MonthlyPaye2() * 12), ("E3", 3L, 60000m, 0m)],
            vm.Rows.Select(r => (r.EmployeeNumber, r.CertificateNumber, r.Gross, r.Paye)));
        Assert.Equal(3, window.FindControl<ListBox>("CertificateRows")!.ItemCount);
        Assert.Contains(vm.Warnings, w => w.StartsWith("E3: IT3(a)", StringComparison.Ordinal));

        // The first request only asks for confirmation, and the same request repeated marks the
        // year final.
        vm.RequestMarkFinal("EMP501 reconciled");
        Assert.False(vm.IsReadOnly);
        vm.RequestMarkFinal("EMP501 reconciled");
        Assert.True(vm.IsReadOnly);
        // Changing pay data after sign-off must not reach the rows: Compile shows the read-only
        // reason instead, and E1's gross stays R360 000.
        Exec(store, "UPDATE payroll_detail_earning SET total = 1 WHERE irp5_code = 3601");
        vm.Compile();
        Assert.Equal(vm.ReadOnlyReason, vm.Status);
        Assert.Equal(360000m, vm.Rows[0].Gross);
        window.Close();
    }

    // E2's PAYE on R168 000 taxable a year (R15 000 less the R1 000 pension), by month.
    private static decimal MonthlyPaye2() => Core.PayRunTests.MonthlyPaye(168000m, 0m, 0m, 18m);

    [AvaloniaFact]
    public void InformationCodes_rewrites_the_4474_rows_on_the_last_pay_date_once_a_closed_one_is_confirmed()
    {
        var (store, feb) = PaidYear();
        // Accepting February leaves the last pay date closed, which makes Run ask for confirmation
        // below.
        PayRun.Accept(store, feb, NewFolder());
        var e1 = (long)Scalar(store, "SELECT id FROM employee WHERE employee_number = 'E1'")!;
        // Gives E1 a R1 500 company-contribution earning under code 4474, and a February payroll
        // row of 999 under the same code for Run to replace.
        Exec(store, """
            INSERT INTO employee_earning (employee_id, earnings_type, e_unit, e_times, e_taxable, e_pnt_taxable,
                                          show_on_paysheet, irp5_code, frequency, company_contribution)
            VALUES ($e, 'CO MEDICAL', 1500, 1, 0, 0, 1, 4474, 'R', 1);
            INSERT INTO payroll_detail_earning (employee_id, pay_date, description, total, taxable, irp5_code)
            VALUES ($e, '2026-02-28', 'CO MEDICAL', 999, 0, 4474);
            """, ("$e", e1));
        using var vm = new InformationCodesViewModel(store);
        var window = new InformationCodesWindow(vm);
        // Years[0] is the 2025/26 tax year.
        vm.SelectedYear = vm.Years[0];
        Assert.StartsWith("2025/26 ", vm.SelectedYear.ToString(), StringComparison.Ordinal);
        Assert.True(window.FindControl<Button>("UpdateButton")!.IsEnabled);

        // The first Run only raises the closed-date confirmation and writes nothing; the second
        // Run does the rewrite.
        vm.Run();
        Assert.True(vm.ClosedConfirmationPending);
        Assert.Empty(vm.Rows);
        vm.Run();

        var row = Assert.Single(vm.Rows);
        // One old row was deleted and R1 500 was inserted, so the 999 is gone from the February
        // totals.
        Assert.Equal(("E1", 1, "1500.00"), (row.EmployeeNumber, row.RowsDeleted, row.InsertedTotalText));
        Assert.Equal(1500m, Money(store, "SELECT SUM(total) FROM payroll_detail_earning WHERE irp5_code = 4474"));
        window.Close();
    }

    [AvaloniaFact]
    public void InformationCodes_keeps_Update_enabled_after_Refresh()
    {
        // A company file with one pay date and nothing else is enough for the year list.
        var store = Create();
        PayDate(store, new DateOnly(2026, 2, 28));
        using var vm = new InformationCodesViewModel(store);
        var window = new InformationCodesWindow(vm);
        vm.SelectedYear = vm.Years[0];

        // After a refresh the selection is still 2026 and Update stays enabled.
        vm.Refresh();

        Assert.Equal(2026, vm.SelectedYear?.EndingYear);
        Assert.True(window.FindControl<Button>("UpdateButton")!.IsEnabled);
        window.Close();
    }

    [AvaloniaFact]
    public void ElectronicMedia_writes_the_compiled_year_as_an_easyfile_that_reads_back()
    {
        var (store, _) = PaidYear();
        // The generator writes a year that has already been compiled.
        Certificates.Compile(store, 2026);
        using var vm = new ElectronicMediaViewModel(store) { OutputFolder = NewFolder() };
        var window = new ElectronicMediaWindow(vm);

        vm.Generate();

        Assert.Equal([2026], vm.TaxYears);
        using var file = File.OpenRead(vm.GeneratedPath);
        var read = EasyFileReader.Read(file);
        // The reader reports no problems with the written file.
        Assert.Empty(read.Problems);
        var employees = read.Records.Where(r => r[0].Code == "3010").ToList();
        // Field 3160 carries each employee number.
        Assert.Equal(["E1", "E2", "E3"], employees.Select(r => EasyFileReader.Value(r, "3160")));
        // The certificate number is the same legacy number CertificatesTests reads from
        // irp5_certificate for E1.
        Assert.Equal("700000000720260210000000000001", EasyFileReader.Value(employees[0], "3010"));
        Assert.Equal("57396.74", EasyFileReader.Value(employees[0], "4102"));
        Assert.Single(vm.RecentRuns);
        Assert.EndsWith("records 4", window.FindControl<TextBlock>("ResultText")!.Text, StringComparison.Ordinal);
        window.Close();
    }

    [Fact]
    public void SarsImport_updates_the_tax_number_the_SARS_file_holds_for_an_employee()
    {
        var (store, _) = PaidYear();
        using var vm = new SarsImportViewModel(store);

        // The text is code and value pairs ending in 9999; 3100 gives E1 a new tax number against
        // the stored 0123456789.
        vm.LoadText("3010,\"700000000720260210000000000001\",3030,\"FenE1\",3160,\"E1\",3100,\"9876543210\",9999\r\n");
        var row = Assert.Single(vm.Rows);
        Assert.Equal(("0123456789", "9876543210"), (row.TaxNumberOld, row.TaxNumberNew));
        vm.Apply();

        Assert.Equal("9876543210", Scalar(store, "SELECT income_tax_number FROM employee WHERE employee_number = 'E1'"));
        Assert.Equal(1, vm.AppliedCount);
    }

    [Fact]
    public void SarsImport_takes_the_country_from_3075_and_not_the_3705_allowance()
    {
        var store = Create();
        Employee(store, "E1", 30000m);
        using var vm = new SarsImportViewModel(store);

        // Both 3075 and 3705 are present, so the import has to take the country from 3075 alone.
        vm.LoadText("3010,\"700000000720260210000000000001\",3030,\"FenE1\",3160,\"E1\",3075,\"NAM\",3705,1500,9999\r\n");
        vm.Apply();

        Assert.Equal("NAM", Scalar(store, "SELECT country_code FROM employee WHERE employee_number = 'E1'"));
    }

    [Fact]
    public void UifFile_writes_the_month_declaration_and_records_the_run()
    {
        var (store, _) = PaidYear();
        // The recent-files record is a file in a fresh folder.
        using var vm = new UifFileViewModel(store, role: UserRole.Owner, companies: new RecentFilesStore(Path.Combine(NewFolder(), "recent.json")));
        vm.SelectedMonth = vm.Months.Single(m => m.Year == 2026 && m.Month == 2);
        vm.OutputFolder = NewFolder();

        vm.Export();

        // Status is the assertion message, so a refused export shows its reason.
        Assert.True(File.Exists(vm.ExportedFile), vm.Status);
        // Employee and employer UIF: 1 % of each salary, E1 capped at 1 % of the R17 712 ceiling.
        Assert.Equal((3, 2 * (177.12m + 150m + 50m)), (vm.Total8150, vm.Total8140));
        // Each export is recorded as one recent run.
        Assert.Single(vm.RecentRuns);
    }

    [Fact]
    public void UifFile_gives_a_blank_declaration_number_the_month_s_and_each_month_its_own_file()
    {
        // Eleven employees, so the file takes the declaration-number extension rather than .csv.
        var store = Create();
        // Eleven employees at R10 000 each.
        for (var n = 1; n <= 11; n++) Employee(store, "E" + n, 10000m);
        foreach (var month in new[] { new DateOnly(2025, 3, 31), new DateOnly(2025, 4, 30) })
        {
            var payDate = PayDate(store, month);
            PayRun.Initialise(store, payDate);
            PayRun.TaxRun(store, payDate);
        }
        using var vm = new UifFileViewModel(store, role: UserRole.Owner, companies: new RecentFilesStore(Path.Combine(NewFolder(), "recent.json")));
        vm.OutputFolder = NewFolder();
        // March is exported first and its path is kept, because the next export replaces
        // ExportedFile.
        vm.SelectedMonth = vm.Months.Single(m => m.Month == 3);
        vm.Export();
        var march = vm.ExportedFile;

        vm.SelectedMonth = vm.Months.Single(m => m.Month == 4);
        vm.Export();

        // Each month takes the next declaration number as its extension, and March's file remains
        // after April's.
        Assert.Equal(("U12345678.001", "U12345678.002"), (Path.GetFileName(march), vm.ExportedFileName));
        Assert.True(File.Exists(march));
        Assert.Contains("declaration 002,", vm.Status, StringComparison.Ordinal);
        // The audit entry for 2025-04 records declaration 002 in its after_json.
        Assert.Equal("002", Scalar(store,
            "SELECT json_extract(after_json, '$.declarationNumber') FROM audit WHERE table_name = 'uif_declaration_event' AND row_key = '2025-04'"));
    }

    [AvaloniaFact]
    public void TaxYearEnd_lists_its_steps_and_opens_each_screen_or_report_for_the_year()
    {
        var (store, _) = PaidYear();
        using var vm = new TaxYearEndViewModel(store, UserRole.Owner);
        var window = new TaxYearEndWindow(vm);
        Assert.Equal(2026, vm.SelectedYear?.EndingYear);

        // Opens every step in row order, so opened[i] is the result for Rows[i].
        var opened = vm.Rows.Select(vm.Open).ToList();

        Assert.Equal(TaxYearEndSteps.All.Count, vm.Rows.Count(r => r.IsEnabled));
        // The indexed Where pairs each row with its result; steps 6, 9 and 10 open screens.
        Assert.Equal([6, 9, 10], vm.Rows.Where((_, i) => opened[i].Kind == "screen").Select(r => r.Number));
        Assert.All(opened.Where(o => o.Kind == "report"), o => Assert.True(new FileInfo(o.PdfPath!).Length > 0));
        // The other seven steps give reports, each as a non-empty PDF.
        Assert.Equal(7, opened.Count(o => o.Kind == "report"));
        window.Close();
    }

    [Fact]
    public void The_menu_opens_each_SARS_screen()
    {
        // Builds the menu from the app assembly for an owner; Find takes a " > " path and returns
        // the entry whose Screen is the window type.
        var menu = ShellMenu.Build(typeof(ShellMenu).Assembly, UserRole.Owner);
        Assert.Equal(typeof(TaxYearEndWindow), menu.Find("SARS > Tax Year End")?.Screen);

        Assert.Equal(typeof(InformationCodesWindow), menu.Find("SARS > Tax Year End > Update Information Codes")?.Screen);
        Assert.Equal(typeof(CompileCertificatesWindow), menu.Find("SARS > Tax Year End > Compile IRP5 / IT3(a) Data")?.Screen);
        Assert.Equal(typeof(ElectronicMediaWindow), menu.Find("SARS > Tax Year End > Generate IRP5 / IT3(a) Electronic Media")?.Screen);
        Assert.Equal(typeof(SarsImportWindow), menu.Find("Imports and exports > Import > SARS Employee File")?.Screen);
        Assert.Equal(typeof(UifFileWindow), menu.Find("Imports and exports > Export > UIF Electronic File")?.Screen);
    }
}
