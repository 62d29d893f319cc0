/*
 * Tests the reports picker, the report registry and selected reports on a company paid for January
 * and February 2026. PaidWithCertificates builds that company from Core's pay run with a council
 * levy, compiles the 2026 certificates and inserts a January medical credit for E1. One test runs
 * every registered report through the picker's preview and CSV save, and checks that each CSV row
 * appears in order in the PDF's text. Others build single reports through ReportContext and check
 * exact CSV lines, and the last opens the picker from the shell menu.
 */
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using TeldeFen.App;
using TeldeFen.App.Reports;
using TeldeFen.App.ViewModels;
using TeldeFen.App.Views;
using TeldeFen.Core.Statutory;
using TeldeFen.Store;
using TeldeFen.Tests.Core;
using UglyToad.PdfPig;
using Xunit;
using static TeldeFen.Tests.Core.CompanyFiles;

namespace TeldeFen.Tests.Reports;

/// <summary>
/// Reports &gt; Reports on a company file paid for January and February 2026 (E1 R30 000, E2 R15 000 less a
/// R1 000 pension, E1 a R12.50 council levy) with the 2026 certificates compiled and a January medical credit for E1.
/// </summary>
public sealed class ReportsTests
{
    private static readonly DateOnly February = new(2026, 2, 28);

    /// <summary>Core's paid company file, the 2026 certificates compiled, and E1's January medical credit.</summary>
    private static CompanyStore PaidWithCertificates()
    {
        // levy: true gives E1 the R12.50 council levy that the register's net pay reflects.
        var (store, e1, _, _, _) = PayRunTests.PaidFebruary(levy: true);
        Certificates.Compile(store, 2026);
        // The credit is 728, of which 700 was used, leaving 28 available.
        Exec(store, """
            INSERT INTO payroll_medical_tax_credit (employee_id, pay_date, tax_year, beneficiaries, total_medical,
                company_contribution, tax_credit, tax_credit_used, tax_credit_available)
            VALUES ($e1, '2026-01-31', 2026, 2, 3000, 0, 728, 700, 28);
            """, ("$e1", e1));
        return store;
    }

    [Fact]
    public void Every_registered_report_previews_its_rows_as_PDF_and_saves_them_as_CSV()
    {
        var folder = NewFolder();
        using var picker = new ReportsPickerViewModel(PaidWithCertificates());

        // The count is fixed at 27, so adding or removing a report fails here until this number
        // changes.
        Assert.Equal(27, ReportRegistry.All.Count);
        foreach (var report in ReportRegistry.All)
        {
            Assert.True(picker.Select(report.Id));
            var preview = picker.Preview();
            Assert.True(preview.Ok, preview.Message);
            // The preview file on disk must hold exactly the returned bytes, and the status must
            // end with its path.
            Assert.Equal(preview.Pdf, File.ReadAllBytes(preview.PdfPath!));
            Assert.EndsWith(preview.PdfPath!, picker.Status, StringComparison.Ordinal);
            var csvPath = Path.Combine(folder, report.Id + ".csv");
            Assert.True(picker.SaveCsv(csvPath).Ok, picker.Status);

            // Every CSV row, its cells run together, stands in the PDF's text in row order.
            var records = Records(File.ReadAllText(csvPath, Encoding.UTF8));
            // Record 0 is the header, so at least one data row is required.
            Assert.True(records.Count > 1, report.Id + " gave no rows");
            var text = PdfText(preview.Pdf!);
            // Each search starts after the previous match, so the rows must appear in CSV order
            // and not just anywhere.
            var at = 0;
            foreach (var record in records.Skip(1))
            {
                // The cells are run together and stripped of whitespace to match PdfText. For
                // example, the cells E1, "FenE1, Sam" and 177.12 become E1FenE1,Sam177.12.
                var row = Squeeze(string.Concat(record));
                var found = text.IndexOf(row, at, StringComparison.Ordinal);
                Assert.True(found >= 0, $"{report.Id}: row '{row}' is not in the PDF");
                at = found + row.Length;
            }

            // Each preview file is deleted on its pass; the CSVs go when the folder is deleted at
            // the end.
            File.Delete(preview.PdfPath!);
        }

        // Save PDF writes the last preview, UIF Listing's (the registry's last report).
        var pdfPath = Path.Combine(folder, "uif.pdf");
        Assert.True(picker.SavePdf(pdfPath).Ok);
        Assert.Contains("UIFListing", PdfText(File.ReadAllBytes(pdfPath)), StringComparison.Ordinal);
        Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public void Register_EMP201_UIF_listing_and_tax_calculation_carry_the_pay_run_figures()
    {
        using var store = PaidWithCertificates();
        // A given pay date also becomes the only selected pay date. A month is passed on as it
        // stands.
        string Csv(string id, int? month = null, DateOnly? payDate = null) =>
            ReportRegistry.Find(id)!.Create().Build(new ReportContext
            {
                Store = store, Month = month, PayDate = payDate, SelectedPayDates = payDate is { } d ? [d] : null,
            }).ToCsv();

        // PAYE from the 2026 tables: R4 783.06 on R360 000 a year, R1 083.75 on R168 000; UIF 1 % capped at R177.12.
        var register = Csv("rptPayrollRegister", payDate: February);
        Assert.Contains(",E1,,deduction,4102,PAYE,4783.06,1,4783.06,0.00\r\n", register, StringComparison.Ordinal);
        // Net pay: 30 000 − 4 783.06 PAYE − 177.12 UIF − 12.50 levy = 25 027.32.
        Assert.Contains("28-Feb-2026,E1,\"FenE1, Sam\",,,Net pay,0.00,,0.00,25027.32\r\n", register, StringComparison.Ordinal);
        Assert.Contains("28-Feb-2026,E2,\"FenE2, Sam\",,,Net pay,0.00,,0.00,12766.25\r\n", register, StringComparison.Ordinal);
        // The company total is 25 027.32 + 12 766.25 = 37 793.57.
        Assert.Contains(",Company totals,,,,Net pay,0.00,,37793.57,0.00\r\n", register, StringComparison.Ordinal);

        var emp201 = Csv("rptEmp2012010", month: 2);
        // 30 000 for E1 + 14 000 for E2 after the pension = 44 000.
        Assert.Contains("Taxable remuneration,44000.00,", emp201, StringComparison.Ordinal);
        // 4 783.06 + 1 083.75 = 5 866.81.
        Assert.Contains("PAYE payable,0.00,5866.81,", emp201, StringComparison.Ordinal);
        // 654.24 is twice 327.12, the sum of both UIF columns in the listing below.
        Assert.Contains("UIF total,0.00,0.00,654.24,", emp201, StringComparison.Ordinal);
        // 5 866.81 PAYE + 654.24 UIF + 440.00 SDL = 6 961.05.
        Assert.Contains("Total payable,0.00,0.00,0.00,0.00,0.00,6961.05\r\n", emp201, StringComparison.Ordinal);

        var uif = Csv("rptUIF", month: 2);
        // E1's remuneration is capped at 17 712, and 1 % of that is 177.12. Totals: 17 712 + 14
        // 000 = 31 712 and 177.12 + 150 = 327.12.
        Assert.Contains("E1,\"FenE1, Sam\",17712.00,177.12,177.12\r\nE2,\"FenE2, Sam\",14000.00,150.00,150.00\r\n" +
                        "TOTAL,2 employees,31712.00,327.12,327.12\r\n", uif, StringComparison.Ordinal);

        var taxCalc = Csv("rptTaxCalc", payDate: February);
        // The monthly 30 000 is annualised to 360 000, and the R14 000 below to 168 000.
        Assert.Contains("\"FenE1, Sam\",30000.00,360000.00,4783.06,17235.00,0.00,4783.06,\r\n", taxCalc, StringComparison.Ordinal);
        Assert.Contains("\"FenE2, Sam\",14000.00,168000.00,1083.75,17235.00,0.00,1083.75,\r\n", taxCalc, StringComparison.Ordinal);
    }

    [Fact]
    public void EMP501_counts_a_pay_date_taxed_twice_once()
    {
        var (store, _, _, _, feb) = PayRunTests.PaidFebruary();
        using var _store = store;
        TeldeFen.Core.PayRun.TaxRun(store, feb);

        var csv = ReportRegistry.Find("rptERD")!.Create().Build(new ReportContext { Store = store, TaxYear = 2026 }).ToCsv();

        // February: PAYE 4 783.06 + 1 083.75; SDL 1 % of 30 000 + 14 000.
        Assert.Contains("Feb,5866.81,440.00,", csv, StringComparison.Ordinal);
    }

    [Fact]
    public void A_report_refuses_to_run_without_the_period_it_needs()
    {
        using var store = PaidWithCertificates();
        // Without a month, pay date or tax year, each of these reports throws rather than building
        // an empty report.
        foreach (var id in new[] { "rptEmp2012010", "rptUIF", "rptTaxCalc", "rptIRP501" })
            Assert.Throws<InvalidOperationException>(() => ReportRegistry.Find(id)!.Create().Build(new ReportContext { Store = store }));
    }

    [AvaloniaFact]
    public void Reports_menu_entry_opens_the_picker_on_the_session_company()
    {
        TeldeFen.App.Diagnostics.CrashLog.Folder = NewFolder();
        string path;
        using (var store = PaidWithCertificates()) path = store.FilePath;
        ShellSession.SetCompany(path, null, true);
        try
        {
            var window = Assert.IsType<ReportsWindow>(ScreenLauncher.Open(ShellMenu.Build().Find("Reports > Reports")!));
            var picker = Assert.IsType<ReportsPickerViewModel>(window.DataContext);
            Assert.True(picker.Select("rptEmp2012010"));
            Assert.Equal("EMP201 Monthly Declaration", window.FindControl<TextBlock>("ReportTitle")!.Text);
            // EMP201 needs a month, so the month row is shown and the employee row is hidden.
            Assert.True(window.FindControl<StackPanel>("MonthRow")!.IsVisible);
            Assert.False(window.FindControl<StackPanel>("EmployeeRow")!.IsVisible);
            // The picker lands on February, the company's last pay date.
            Assert.Equal(February, picker.SelectedPayDate);
            window.Close();
        }
        finally
        {
            // Clearing the path keeps later tests from opening this company.
            ShellSession.CompanyPath = null;
        }
    }

    /// <summary>The PDF's text in drawing order, whitespace removed.</summary>
    private static string PdfText(byte[] pdf)
    {
        using var document = PdfDocument.Open(pdf);
        // Page texts are joined with no separator before whitespace is removed.
        return Squeeze(string.Concat(document.GetPages().Select(p => p.Text)));
    }

    private static string Squeeze(string text) => string.Concat(text.Where(c => !char.IsWhiteSpace(c)));

    /// <summary>RFC 4180 records: quoted fields may hold commas, doubled quotes and line breaks.</summary>
    private static List<List<string>> Records(string csv)
    {
        var records = new List<List<string>>();
        var record = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        // Parses RFC 4180 CSV one character at a time, tracking whether the cursor is inside
        // quotes.
        for (var i = 0; i < csv.Length; i++)
        {
            var c = csv[i];
            // Inside quotes, a doubled quote adds one literal quote, and the index skips the
            // second one.
            if (quoted && c == '"' && i + 1 < csv.Length && csv[i + 1] == '"') { field.Append('"'); i++; }
            else if (c == '"') quoted = !quoted;
            else if (!quoted && c == ',') { record.Add(field.ToString()); field.Clear(); }
            else if (!quoted && c == '\r' && csv[i + 1] == '\n')
            {
                // A CRLF outside quotes ends the field and the record. A lone LF, or a CRLF inside
                // quotes, stays in the field.
                record.Add(field.ToString()); field.Clear();
                records.Add(record); record = [];
                i++;
            }
            else field.Append(c);
        }

        // A record is only added at a CRLF, so a last line with no closing CRLF is not returned.
        return records;
    }
}
