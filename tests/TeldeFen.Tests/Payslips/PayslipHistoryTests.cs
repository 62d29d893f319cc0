/*
 * Tests the past-payslips view model and window on a company already paid for January and February
 * 2026. PaidCompany takes Core's paid store, sets the payslip layout, disposes the store and
 * returns its file path. Each test then opens a fresh store on that file inside a
 * PayslipHistoryViewModel. The PDFs it saves are read back with PdfPig, one string of words per
 * page, and checked for file names, amounts and year-to-date totals. The last test opens the
 * window from the shell menu on a session company and presses Preview.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using TeldeFen.App;
using TeldeFen.App.Diagnostics;
using TeldeFen.App.ViewModels;
using TeldeFen.App.Views;
using TeldeFen.Store;
using TeldeFen.Tests.Core;
using UglyToad.PdfPig;
using Xunit;
using static TeldeFen.Tests.Core.CompanyFiles;

namespace TeldeFen.Tests.Payslips;

/// <summary>
/// Pay run &gt; Print or View Past Payslips on the Core tests' pay run (January and February 2026,
/// E1 on R30 000, E2 on R15 000 less a R1 000 pension): both layouts' PDFs read back as text, and the
/// window opened from the menu previewing a page.
/// </summary>
public sealed class PayslipHistoryTests
{
    private static readonly DateOnly February = new(2026, 2, 28);

    /// <summary>The paid company with <c>company.default_payslip</c> set, as its file on disk.</summary>
    private static string PaidCompany(int? defaultPayslip)
    {
        // Only the store is kept; the ids and pay dates returned with it are not needed here.
        var (store, _, _, _, _) = PayRunTests.PaidFebruary();
        using (store)
        {
            // A null layout is stored as NULL, which the tests see as New Payslip. A value of 2
            // shows as Daily Entries.
            Exec(store, "UPDATE company SET default_payslip = $l WHERE id = 1", ("$l", defaultPayslip));
            // The path is read before the using block disposes the store, so each caller reopens
            // the file on its own connection.
            return store.Connection.DataSource;
        }
    }

    /// <summary>
    /// With no layout given, the company has a NULL default payslip. February is the pay date whose
    /// slips are printed.
    /// </summary>
    private static PayslipHistoryViewModel History(int? defaultPayslip = null) =>
        new(CompanyStore.Open(PaidCompany(defaultPayslip))) { SelectedPayDate = February };

    /// <summary>Each page's words in drawing order, one string per page.</summary>
    private static string[] Pages(string pdfPath)
    {
        using var pdf = PdfDocument.Open(pdfPath);
        // Words are joined by single spaces, so the asserts can match phrases such as "PAYE
        // 4,783.06" however the layout spaces them.
        return pdf.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))).ToArray();
    }

    [Fact]
    public void All_employees_print_one_new_payslip_page_each_with_lines_year_to_date_and_net_pay()
    {
        using var history = History();
        Assert.Equal("Payslip layout: New Payslip", history.LayoutText);

        // With all employees selected, every page goes into one file, so exactly one path comes
        // back.
        var path = Assert.Single(history.SavePdf(NewFolder()));

        Assert.Equal("2026-02-28 payslips.pdf", Path.GetFileName(path));
        var pages = Pages(path);
        Assert.Equal(2, pages.Length);
        Assert.Contains("E1", pages[0]);
        Assert.Contains("BASIC SALARY 30,000.00", pages[0]);
        Assert.Contains("PAYE 4,783.06", pages[0]);
        // Year-to-date taxable income is two months of R30 000.
        Assert.Contains("Taxable Income 60,000.00", pages[0]);
        // Net pay: 30 000 − 4 783.06 PAYE − 177.12 UIF = 25 039.82.
        Assert.Contains("Net Pay 25,039.82", pages[0]);
        Assert.Contains("PENSION 1,000.00", pages[1]);
        Assert.Contains("Taxable Income 28,000.00", pages[1]);
        // E2: 15 000 − 1 000 pension − 1 083.75 PAYE − 150 UIF = 12 766.25. The taxable income is
        // 2 × 14 000.
        Assert.Contains("Net Pay 12,766.25", pages[1]);
    }

    [Fact]
    public void One_employee_prints_a_file_of_its_own()
    {
        using var history = History();
        // With AllEmployees off, SavePdf prints only the selected employee, whose number leads the
        // file name.
        history.AllEmployees = false;
        history.SelectedEmployee = history.Employees.Single(e => e.EmployeeNumber == "E2");

        var path = Assert.Single(history.SavePdf(NewFolder()));

        Assert.Equal("E2 2026-02-28.pdf", Path.GetFileName(path));
        var page = Assert.Single(Pages(path));
        Assert.Contains("PENSION 1,000.00", page);
        Assert.Contains("Net Pay 12,766.25", page);
        // FenE1 is E1's surname, so its absence shows the page holds only E2.
        Assert.DoesNotContain("FenE1", page);
    }

    [Fact]
    public void A_company_on_daily_entries_prints_the_daily_entry_slip()
    {
        using var history = History(defaultPayslip: 2);
        Assert.Equal("Payslip layout: Daily Entries", history.LayoutText);

        var pages = Pages(Assert.Single(history.SavePdf(NewFolder())));

        Assert.Equal(2, pages.Length);
        Assert.Contains("Week 5", pages[0]);
        Assert.Contains("BASIC SALARY 30,000.00 PAYE 4,783.06 UIF 177.12", pages[0]);
        // Year to date: PAYE 2 x 4 783.06 and UIF 2 x 177.12; then the net pay.
        Assert.Contains("9,566.12 354.24", pages[0]);
        Assert.Contains("25,039.82", pages[0]);
        Assert.Contains("PENSION 1,000.00", pages[1]);
        Assert.Contains("12,766.25", pages[1]);
    }

    [Fact]
    public void A_pay_date_taxed_twice_counts_once_in_the_payslips_year_to_date()
    {
        var (store, _, _, _, feb) = PayRunTests.PaidFebruary();
        var path = store.Connection.DataSource;
        // A second February tax run is done. Year-to-date taxable income must stay 60 000, not
        // count February twice.
        using (store) TeldeFen.Core.PayRun.TaxRun(store, feb);
        using var history = new PayslipHistoryViewModel(CompanyStore.Open(path)) { SelectedPayDate = February };

        var pages = Pages(Assert.Single(history.SavePdf(NewFolder())));

        Assert.Contains("Taxable Income 60,000.00", pages[0]);
    }

    [Fact]
    public void The_first_payslip_of_a_tax_year_carries_no_earlier_year_in_its_year_to_date()
    {
        var (store, _, _, _, _) = PayRunTests.PaidFebruary();
        var path = store.Connection.DataSource;
        using (store)
        {
            // Rules for 2027 let the 31 March 2026 pay date be taxed. That slip's year to date
            // must then hold only March's R30 000.
            TeldeFen.TaxRules.TaxTablesStore.Save(store, Rules2026 with { TaxYear = 2027 });
            var march = PayDate(store, new DateOnly(2026, 3, 31));
            TeldeFen.Core.PayRun.Initialise(store, march);
            TeldeFen.Core.PayRun.TaxRun(store, march);
        }

        using var history = new PayslipHistoryViewModel(CompanyStore.Open(path)) { SelectedPayDate = new DateOnly(2026, 3, 31) };

        var pages = Pages(Assert.Single(history.SavePdf(NewFolder())));

        Assert.Contains("Taxable Income 30,000.00", pages[0]);
    }

    [AvaloniaFact]
    public void The_menu_opens_the_window_on_the_company_and_Preview_shows_a_page()
    {
        var path = PaidCompany(null);
        CrashLog.Folder = Path.GetDirectoryName(path)!;
        // The session company is what the launcher opens the window on. It is cleared in finally
        // so later tests start without it.
        ShellSession.SetCompany(path, null, writable: true);
        try
        {
            var node = ShellMenu.Build().Find("Pay run > Print or View Past Payslips")!;
            var window = Assert.IsType<PayslipHistoryWindow>(ScreenLauncher.Open(node));
            var history = Assert.IsType<PayslipHistoryViewModel>(window.DataContext);
            history.SelectedPayDate = February;

            window.FindControl<Button>("PreviewButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Draining the dispatcher lets the click's work finish before the preview image is
            // read.
            Dispatcher.UIThread.RunJobs();

            // A portrait A4 page, decoded by Avalonia from the PNG the view model renders.
            var page = Assert.IsType<Bitmap>(window.FindControl<Image>("PreviewImage")!.Source);
            Assert.True(page.PixelSize.Height > page.PixelSize.Width && page.PixelSize.Width > 500);
            Assert.Equal("Payslip layout: New Payslip", window.FindControl<TextBlock>("PayslipLayoutLabel")!.Text);
            window.Close();
        }
        finally
        {
            ShellSession.ClearCompany();
        }
    }
}
