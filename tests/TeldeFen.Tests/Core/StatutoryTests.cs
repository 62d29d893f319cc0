/*
 * Checks the statutory returns and export files against the two-employee company file that
 * PayRunTests.PaidFebruary builds, or against an IRP5 certificate inserted straight into the
 * tables. The EMP201 figures and the COID, FBC and TBC returns are read back as objects. The
 * EasyFile export and the UIF declaration are read as text, and the statutory_run row each writer
 * logs is checked.
 */
using System.Text;
using TeldeFen.Core.Statutory;
using TeldeFen.Core.Statutory.BargainingCouncils;
using Xunit;
using static TeldeFen.Tests.Core.CompanyFiles;

namespace TeldeFen.Tests.Core;

/// <summary>The statutory figures and files, on a company file paid for January and February 2026.</summary>
public sealed class StatutoryTests
{
    [Fact]
    public void Emp201_declares_the_month_PAYE_UIF_and_SDL()
    {
        var (store, _, _, _, _) = PayRunTests.PaidFebruary();
        using var _store = store;

        var figures = Emp201.ForMonth(store, 2026, 2);

        // E1's 4 783.06 plus E2's 1 083.75; taxable income is 30 000 + 14 000 = 44 000.
        Assert.Equal(4783.06m + 1083.75m, figures.Paye);
        Assert.Equal(44000m, figures.TaxableIncome);
        // Employee UIF is 177.12 + 150.00 = 327.12, and the total is twice that, so the employer
        // share matches the employee share.
        Assert.Equal((327.12m, 654.24m), (figures.UifEmployee, figures.UifTotal));
        // 440 equals 1 % of the 44 000 taxable figure.
        Assert.Equal(440.00m, figures.Sdl);
        Assert.Equal(new DateOnly(2026, 2, 28), Assert.Single(figures.PayDates).Date);
    }

    [Fact]
    public void EasyFile_writes_the_certificates_in_the_file_and_logs_the_run()
    {
        using var store = Create();
        var e1 = Employee(store, "E1", 30000m);
        Exec(store, """
            INSERT INTO irp5_certificate (id, tax_year, employee_id, certificate_number, kind, source, nature_of_person,
                first_name, last_name, initials, id_number, date_of_birth, date_joined, income_tax_number, employee_number,
                periods_in_tax_year, periods_worked)
            VALUES (1, 2026, $e, 1, 'irp5', 'compiled', 'A', 'Sam', 'FenE1', 'S', '8506155000083', '1985-06-15',
                '2025-03-01', '0123456789', 'E1', 12, 12);
            INSERT INTO irp5_certificate_line (certificate_id, section, irp5_code, description, rfi, total) VALUES
                (1, 'income', 3601, 'Income', 1, 360000), (1, 'tax', 4102, 'PAYE', NULL, 57396.72),
                (1, 'tax', 4141, 'UIF', NULL, 4250.88), (1, 'tax', 4142, 'SDL', NULL, 3600);
            """, ("$e", e1));
        var folder = NewFolder();

        // Save writes into the folder and returns the file path, the counts and the file's SHA-256
        // hash.
        var saved = EasyFileExport.Save(store, 2026, new EasyFileOptions(), folder);

        // Latin-1 maps each byte to one character, so the Contains checks see the file's bytes as
        // written.
        var text = File.ReadAllText(saved.FilePath, Encoding.Latin1);
        Assert.Equal((1, 2), (saved.Certificates, saved.RecordCount));
        Assert.Contains(",3601,360000,", text, StringComparison.Ordinal);
        Assert.Contains(",4102,57396.72,", text, StringComparison.Ordinal);
        Assert.Contains("6010,2,", text, StringComparison.Ordinal);
        // The same hash is logged in the statutory_run row of kind easyfile.
        Assert.Equal(saved.Sha256, Scalar(store, "SELECT sha256 FROM statutory_run WHERE kind = 'easyfile'"));
    }

    [Fact]
    public void Uif_declaration_lists_each_paid_employee_with_gross_and_contributions()
    {
        var (store, _, _, _, _) = PayRunTests.PaidFebruary();
        using var _store = store;
        using var output = new MemoryStream();

        // An empty first list and a null EmployeeIds are passed, yet both employees still come
        // out: 2 records of 2.
        var result = UifDeclarationWriter.WriteCombined(store, [], 2026, 2, new UifFileOptions { EmployeeIds = null! }, output);

        var text = Encoding.UTF8.GetString(output.ToArray());
        Assert.Equal((2, 2, "U12345678.csv"), (result.EmployeeRecords, result.TotalEmployees, result.FileName));
        // For E1: gross 30 000, remuneration capped at the 17 712 ceiling, and contributions of 2
        // x 177.12 = 354.24.
        Assert.Contains("8300,30000.00,8310,17712.00,8320,354.24", text, StringComparison.Ordinal);
        // 2 x (177.12 + 150.00) = 654.24 across both employees.
        Assert.Equal(654.24m, result.TotalUif);
        Assert.Contains(UifDeclarationWriter.Months(store), m => m.Month == 2 && m.Year == 2026);
        Assert.Equal(1L, Scalar(store, "SELECT COUNT(*) FROM statutory_run WHERE kind = 'uif'"));
    }

    [Fact]
    public void Coid_Fbc_and_Tbc_figures_come_from_the_paid_lines()
    {
        var (store, _, _, _, _) = PayRunTests.PaidFebruary(levy: true);
        using var _store = store;
        var february = (new DateOnly(2026, 2, 1), new DateOnly(2026, 2, 28));

        var coid = CoidReturn.ForTaxYear(store, 2026);
        var fbc = FbcReturn.For(store, february.Item1, february.Item2);
        var tbc = TbcReturn.For(store, february.Item1, february.Item2);

        // COID: the earnings per month, January and February being the last two columns.
        Assert.Equal(90000m, coid.GrandTotal);
        // Index 11 is the last month column, February, which holds 45 000.
        Assert.Equal(45000m, coid.Groups.Single().MonthTotals[11]);
        // The council levy is matched by its setup type and counted twice (employee and employer).
        Assert.Equal((25.00m, 25.00m), (fbc.CouncilLeviesTotal, fbc.GrandTotal));
        Assert.Equal(2, fbc.Employees.Count);
        // TBC counts the single 12.50 levy once and doubles it in the grand total.
        Assert.Equal((12.50m, 25.00m, 2), (tbc.CouncilLevy, tbc.GrandTotal, tbc.EmployeeCount));
    }
}
