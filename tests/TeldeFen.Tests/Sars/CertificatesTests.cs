/*
 * Tests the tax-year-end certificate jobs against a company file that PaidYear builds by running
 * twelve monthly pay runs, March 2025 to February 2026. PaidYear and Line are internal so that
 * SarsScreensTests can reuse them through a using static. Compile is checked for its numbering and
 * totals, and for how it treats a year that is marked final and then reopened. Two headless
 * Avalonia tests drive the compile and tax-year-end windows, and one test reads the EasyFile
 * export back.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TeldeFen.App.ViewModels;
using TeldeFen.App.Views;
using TeldeFen.Core;
using TeldeFen.Core.Statutory;
using TeldeFen.Store;
using Xunit;
using static TeldeFen.Tests.Core.CompanyFiles;

namespace TeldeFen.Tests.Sars;

/// <summary>The Core certificate jobs of the tax year end, on a company file paid for the whole of tax year 2026.</summary>
public sealed class CertificatesTests
{
    /// <summary>E1 earns R30 000, E2 R15 000 less a R1 000 pension, E3 R5 000 (under the tax threshold);
    /// March 2025 to February 2026 are initialised and taxed. Returns the store and the February pay date.</summary>
    internal static (CompanyStore Store, long Feb) PaidYear()
    {
        // Three employees on one new company file, so twelve months give E1 R360 000, E2 R180 000
        // and E3 R60 000 of salary.
        var store = Create();
        Employee(store, "E1", 30000m);
        Employee(store, "E2", 15000m, pension: 1000m);
        Employee(store, "E3", 5000m);
        // Holds the last pay date the loop created, which is returned as the February date.
        long payDate = 0;
        // Runs from 31 March 2025 through 28 February 2026, which is twelve pay dates, each one
        // initialised and then taxed before the next is created.
        for (var month = new DateOnly(2025, 3, 31); month <= new DateOnly(2026, 2, 28); month = EndOfNext(month))
        {
            payDate = PayDate(store, month);
            PayRun.Initialise(store, payDate);
            PayRun.TaxRun(store, payDate);
        }

        return (store, payDate);
    }

    /// <summary>
    /// Returns the last day of the next month by going to the 1st, adding two months and stepping
    /// back a day: 2026-01-31 gives 2026-01-01, then 2026-03-01, then 2026-02-28. Calling
    /// AddMonths(1) on a month end would clamp and drift, for example 31 March to 30 April and then
    /// to 30 May.
    /// </summary>
    private static DateOnly EndOfNext(DateOnly month) =>
        new DateOnly(month.Year, month.Month, 1).AddMonths(2).AddDays(-1);

    /// <summary>
    /// Sums line totals across the join, so several certificate lines with the same section and
    /// code for one employee add into a single figure for tax year 2026.
    /// </summary>
    internal static decimal Line(CompanyStore store, string employee, string section, int code) =>
        Money(store, """
            SELECT SUM(l.total) FROM irp5_certificate_line l JOIN irp5_certificate c ON c.id = l.certificate_id
            WHERE c.tax_year = 2026 AND c.employee_number = $n AND l.section = $s AND l.irp5_code = $c
            """, ("$n", employee), ("$s", section), ("$c", code));

    [Fact]
    public void Compile_numbers_and_totals_each_paid_employee_and_leaves_a_final_year_as_it_is()
    {
        var (store, _) = PaidYear();
        using var _store = store;

        var report = Certificates.Compile(store, 2026);

        // Certificate numbers run 1 to 3 in employee order, and E3, whose pay is under the
        // threshold, gets the it3a kind.
        Assert.Equal([(1L, "irp5"), (2L, "irp5"), (3L, "it3a")], report.Entries.Select(e => (e.CertificateNumber, e.Kind)));
        Assert.Contains(report.Entries[2].Warnings, w => w.Contains("reason code", StringComparison.Ordinal));
        // The legacy number joins the company tax reference, the year 2026, "02", "1" and the
        // certificate number padded to thirteen digits.
        Assert.Equal("7000000007" + "2026" + "02" + "1" + "0000000000001",
            Scalar(store, "SELECT legacy_number FROM irp5_certificate WHERE employee_number = 'E1'"));
        // PAYE: the year's liability on R360 000 under the 2026 tables, 42 678 + 26 % over 237 100 less the rebate.
        Assert.Equal((360000m, 57396.74m), (Line(store, "E1", "gross", 3699), Line(store, "E1", "tax", 4102)));
        // E2's code 4001 is twelve R1 000 pension deductions; E3 has no PAYE.
        Assert.Equal((12000m, 0m), (Line(store, "E2", "deduction", 4001), Line(store, "E3", "tax", 4102)));
        // Compile keeps one allocated number for each of the three certificates.
        Assert.Equal(3L, Scalar(store, "SELECT COUNT(*) FROM irp5_allocated_number WHERE tax_year = 2026"));

        // A final year is not compiled again: the certificates keep what was signed off.
        Assert.Equal(3, Certificates.MarkFinal(store, 2026, "signed off"));
        // Changes the underlying pay data after sign-off, so a recompile would show whether final
        // certificates were rebuilt.
        Exec(store, "UPDATE payroll_detail_earning SET total = 1 WHERE irp5_code = 3601");
        var again = Certificates.Compile(store, 2026);
        Assert.All(again.Entries, e => Assert.True(e.LeftFinal));
        // Gross stays at the pre-change R360 000, so the final certificate was not rebuilt.
        Assert.Equal(360000m, Line(store, "E1", "gross", 3699));

        // Re-opened, the year compiles again and keeps its numbers.
        Assert.Equal(3, Certificates.ReopenYear(store, 2026, "correction"));
        var reopened = Certificates.Compile(store, 2026);
        Assert.Equal([1L, 2L, 3L], reopened.Entries.Select(e => e.CertificateNumber));
        // Gross is now 12, which is twelve monthly rows of 1, so the reopened year was rebuilt
        // from the changed pay data.
        Assert.Equal(12m, Line(store, "E1", "gross", 3699));
    }

    [AvaloniaFact]
    public void CompileCertificates_compiles_the_employee_ticked_in_the_list()
    {
        var (store, _) = PaidYear();
        // With AllEmployees off, only employees ticked in the list are compiled.
        var vm = new CompileCertificatesViewModel(store) { AllEmployees = false };
        var window = new CompileCertificatesWindow(vm);
        window.Show();
        // Lets the window lay out so that the employee list's rows and check boxes exist before
        // they are searched.
        Dispatcher.UIThread.RunJobs();

        // E2's row in the employee list is ticked.
        window.FindControl<ListBox>("EmployeeList")!.GetVisualDescendants().OfType<CheckBox>().ElementAt(1).IsChecked = true;
        // The second check box belongs to E2's row.
        vm.Compile();

        Assert.Equal(["E2"], vm.Rows.Select(r => r.EmployeeNumber));
        window.Close();
    }

    [Fact]
    public void Compile_writes_the_bank_account_type_the_easyfile_carries_with_the_bank_fields()
    {
        var (store, _) = PaidYear();
        using var _store = store;
        // Gives E2 alone bank-transfer details, with the account type held in bank_contact_fax.
        Exec(store, """
            UPDATE employee SET payment_method = 'Bank Transfer', bank_contact_fax = 'Savings Account', bank_name = 'FNB',
                bank_account_number = '62123456789', bank_branch_code = '250655', bank_account_holder_name = 'S FenE2'
            WHERE employee_number = 'E2'
            """);

        Certificates.Compile(store, 2026);
        // Saves into a fresh folder and reads the written file back through EasyFileReader.
        using var file = File.OpenRead(EasyFileExport.Save(store, 2026, new EasyFileOptions(), NewFolder()).FilePath);

        // Records whose first field is code 3010 are the per-employee records, in the order E1,
        // E2, E3.
        var employees = EasyFileReader.Read(file).Records.Where(r => r[0].Code == "3010").ToList();
        Assert.Equal(["0", "2", "0"], employees.Select(r => EasyFileReader.Value(r, "3240")));
        Assert.Equal(["62123456789", "250655", "FNB", "-", "S FenE2", "1"],
            new[] { "3241", "3242", "3243", "3244", "3245", "3246" }.Select(c => EasyFileReader.Value(employees[1], c)));
        // E1 has no bank details, so its record carries no 3241 field.
        Assert.Null(EasyFileReader.Value(employees[0], "3241"));
    }

    [AvaloniaFact]
    [System.Runtime.Versioning.SupportedOSPlatform("linux")]
    public void TaxYearEnd_hands_a_report_step_PDF_to_the_desktop_opener_and_names_it()
    {
        var (store, _) = PaidYear();
        var window = new TaxYearEndWindow(new TaxYearEndViewModel(store, UserRole.Owner));
        window.Show();
        // The desktop's opener (xdg-open, which Help > User guide reaches too) is a script noting the file it is given.
        var bin = NewFolder();
        var opened = Path.Combine(bin, "opened");
        // The script writes its argument to a temporary file and then renames it, so that the poll
        // below never reads a half-written path.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" > '{opened}.tmp' && mv '{opened}.tmp' '{opened}'\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Puts the script's folder first on PATH, so the lookup for the opener finds the script.
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
        try
        {
            // Step 4, Print EMP501, is a report step.
            window.GetVisualDescendants().OfType<Button>().First(b => b is { Name: "OpenButton", DataContext: TaxYearEndRow { Number: 4 } })
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }
        finally
        {
            // PATH is restored even if the click throws, so later tests see the real opener.
            Environment.SetEnvironmentVariable("PATH", path);
        }

        // Waits up to ten seconds, because the opener runs as a separate process.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(opened), 10000));
        var pdf = File.ReadAllText(opened).Trim();
        Assert.True(new FileInfo(pdf).Length > 0);
        // The status text names the PDF path that was handed to the opener.
        Assert.Contains(pdf, window.FindControl<TextBlock>("StatusText")!.Text, StringComparison.Ordinal);
        window.Close();
    }
}
