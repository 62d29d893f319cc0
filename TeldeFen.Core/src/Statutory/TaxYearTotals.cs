/*
 * Builds the computed lines of one employee's tax certificate from the company's SQLite store for
 * a whole tax year or one period of it. The public entry point loads the employee's earning,
 * deduction and tax detail rows inside the period window. It then adds CertificateLine values to
 * one list, section by section: income, medical, gross totals, UIF and SDL, retrenchment,
 * deductions with provident-fund folding, then PAYE and total tax. Running totals carry from one
 * section to the next, and some lines are first added as zero placeholders and later swapped in
 * place, so the order of the steps matters. Company corrections switches choose the rounding and
 * the line layout in the small helpers.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using TeldeFen.Engine;
using TeldeFen.Store;
using TeldeFen.TaxRules;

namespace TeldeFen.Core.Statutory;

/// <summary>
/// Machine-computed block of the Tax Certificate: the EMP501's remuneration and tax lines, totalled from the
/// engine's stored payroll (and tax-run) rows for that employee and year.
/// </summary>
public static class TaxYearTotals
{
    // From 2017-18 the two provident-fund fold-ins apply: 4001 includes 4472, and 4003 is cleared per retirement fund.
    private const int FoldFromTaxYear = 2017;

    // Income codes grouped into single certificate lines.
    private static readonly (int[] Codes, string Label)[] IncomeGroups =
    [
        ([3601, 3607, 3603, 3610], "Taxable Income"),
        ([3602, 3604, 3609, 3612], "Non-Tax Income"),
        ([3713, 3706, 3710, 3711, 3712], "Taxable Allowances"),
        ([3714, 3705, 3709, 3716], "Non-Tax Allowances"),
        ([3801, 3803, 3804, 3805, 3806, 3807, 3808, 3809], "Fringe Benefits"),
    ];

    // Gross Non-Taxable Income: the non-taxable rows, summed on line 3696.
    private static readonly int[] NonTaxableCodes = [3602, 3604, 3609, 3612, 3703, 3705, 3709, 3714];

    // Gross Remuneration leaves out these codes, as well as the 1000-1099 and 9990-9996 ranges.
    private static readonly int[] GrossRemunerationExcluded =
    [
        4473, 4472, 4006, 4007, 3602, 3604, 3609, 3612, 3703, 3705, 3709, 3714,
    ];

    // SITE ceilings by the tax year's ending year; other years have none.
    private static readonly IReadOnlyDictionary<int, decimal> SiteCeilings = new Dictionary<int, decimal>
    {
        [1999] = 12334m, [2000] = 11159m, [2001] = 9899m, [2002] = 8720m, [2003] = 7340m, [2004] = 5400m, [2005] = 5000m,
        [2006] = 4500m, [2007] = 3600m, [2008] = 3060m, [2009] = 2520m, [2010] = 1044m, [2011] = 540m, [2012] = 45m,
    };
    /// <summary>
    /// Used only by Apportion: the travel split of PAYE is tried only when income lines other than
    /// 3701 add up to less than this amount.
    /// </summary>
    private const decimal SiteIncomeLimit = 60_000m;

    /// <summary>The annual certificate for one employee, with the company's corrections.</summary>
    public static CertificateTotals For(CompanyStore store, int taxYear, long employeeId) =>
        For(store, taxYear, employeeId, CertificatePeriod.Annual);

    /// <summary>A certificate for one employee over one <paramref name="period" /> of the tax year.</summary>
    public static CertificateTotals For(
        CompanyStore store, int taxYear, long employeeId, CertificatePeriod period, CompanyCorrections? corrections = null)
    {
        // A null corrections argument is allowed; the company's stored corrections are loaded for
        // the year in its place.
        ArgumentNullException.ThrowIfNull(store);
        var year = new TaxYear(taxYear);
        var switches = corrections ?? CorrectionsStore.ForCompany(store, year);
        // The window comes back as ISO date strings, and every query compares pay_date against
        // them with an inclusive BETWEEN.
        var (fromIso, toIso) = CertificatePeriods.WindowIso(year, period);
        var c = store.Connection;

        // Only earning rows that carry a code are read; the PntTaxable column is read only here,
        // and the other two queries pass NULL for it, which Detail turns into 0.
        var earnings = Detail(c, "SELECT irp5_code, description, pnt_taxable, total, pay_date FROM payroll_detail_earning " +
            "WHERE employee_id = $e AND pay_date BETWEEN $f AND $t AND irp5_code IS NOT NULL ORDER BY irp5_code, description, id",
            employeeId, fromIso, toIso);
        var deductions = Detail(c, "SELECT irp5_code, description, NULL, total, pay_date FROM payroll_detail_deduction " +
            "WHERE employee_id = $e AND pay_date BETWEEN $f AND $t AND irp5_code IS NOT NULL ORDER BY irp5_code, description, id",
            employeeId, fromIso, toIso);
        // Tax rows are not filtered by code, and a null code becomes 0 so that Detail can always
        // read column 0 as an integer; every tax row in the window counts towards SDL.
        var tax = Detail(c, "SELECT COALESCE(irp5_code, 0), description, NULL, total, pay_date FROM payroll_detail_tax " +
            "WHERE employee_id = $e AND pay_date BETWEEN $f AND $t ORDER BY irp5_code, id",
            employeeId, fromIso, toIso);

        // Throws InvalidOperationException when the employee row is missing, after the three
        // detail queries have already run.
        var employee = Employee(c, employeeId);
        var lines = new List<CertificateLine>();

        // Income (IRP5 total remuneration).
        var incomeRows = earnings.Where(r => r.Code is >= 3601 and <= 3615 or >= 3651 and <= 3665
                or >= 3701 and <= 3714 or >= 3751 and <= 3764
                or >= 3801 and <= 3810 or >= 3851 and <= 3860
                or >= 3901 and <= 3915 or >= 3951 and <= 3957)
            .GroupBy(r => (r.Code, r.Description, r.PntTaxable))
            .Select(g => (Code: g.Key.Code, g.Key.Description, g.Key.PntTaxable, Total: g.Sum(r => r.Total)))
            .OrderBy(r => r.Code).ThenBy(r => r.Description, StringComparer.Ordinal)
            .ToList();
        // Any 3901 income row later adds a zero Retrenchment Income (4115) placeholder line.
        var retrenchment = incomeRows.Any(r => r.Code == 3901);
        // Each group's total sums all its codes that are present. groupUsed marks groups that have
        // at least one row and is cleared after use, so each group yields exactly one line.
        var groupTotals = IncomeGroups.Select(g => incomeRows.Where(r => g.Codes.Contains(r.Code)).Sum(r => r.Total)).ToArray();
        var groupUsed = IncomeGroups.Select(g => incomeRows.Any(r => g.Codes.Contains(r.Code))).ToArray();
        foreach (var row in incomeRows)
        {
            // Rows are sorted by code, so a group's line takes the code and RF indicator of its
            // lowest code present. Example: 3601 at 1000 and 3603 at 500 give one line, code 3601,
            // "Taxable Income", 1500.
            var group = Array.FindIndex(IncomeGroups, g => g.Codes.Contains(row.Code));
            if (group < 0)
            {
                // Codes outside every group get one line per (code, description, PntTaxable) key,
                // so two rows with the same code but different PntTaxable values become two lines.
                lines.Add(new CertificateLine("income", row.Code, row.Description, row.Total, RfIndicator(c, employeeId, row.Code, row.Description), null));
            }
            else if (groupUsed[group])
            {
                lines.Add(new CertificateLine("income", row.Code, IncomeGroups[group].Label, groupTotals[group], RfIndicator(c, employeeId, row.Code, row.Description), null));
                groupUsed[group] = false;
            }
        }

        // Medical aid: the taxable fringe benefit (3810), the employer (4474) and employee (4005) contributions and,
        // from 2013, the 4116 / 4120 credit lines.
        decimal fringeAmount = 0m;
        decimal deductions4005 = 0m;
        var creditUsed = false;
        // Before 2013 the sums come from payroll_medical_total and the tax credit column is a
        // literal 0. Employee contributions are the total medical amount less the company
        // contribution.
        var medical = taxYear < 2013
            // Before 2013 there is no tax credit column.
            ? Medical(c, "SELECT COUNT(*), COALESCE(SUM(fringe_benefit), 0), " +
                "COALESCE(SUM(total_medical), 0) - COALESCE(SUM(company_contribution), 0), " +
                "COALESCE(SUM(company_contribution), 0), 0 FROM payroll_medical_total WHERE employee_id = $e AND pay_date BETWEEN $f AND $t",
                employeeId, fromIso, toIso)
            : Medical(c, "SELECT COUNT(*), COALESCE(SUM(fringe_benefit), 0), " +
                "COALESCE(SUM(total_medical), 0) - COALESCE(SUM(company_contribution), 0), " +
                "COALESCE(SUM(company_contribution), 0), COALESCE(SUM(tax_credit_used), 0) " +
                "FROM payroll_medical_tax_credit WHERE employee_id = $e AND pay_date BETWEEN $f AND $t",
                employeeId, fromIso, toIso);
        // With no medical rows no medical lines are added, fringeAmount stays 0 and no credit
        // lines follow.
        if (medical.Rows > 0)
        {
            if (medical.Fringe > 0m)
            {
                // fringeAmount is kept because Gross Remuneration (3699) may add it later.
                fringeAmount = Money.Round2(medical.Fringe);
                lines.Add(new CertificateLine("income", 3810, "TAXABLE FRINGE BENEFIT", fringeAmount, "F", null));
            }
            if (taxYear < 2013)
            {
                // Before 2013 the employee line includes the fringe benefit and comes before the
                // employer line. Example: EmployeeMc 300 and Fringe 200 give 4005 = 500.
                if (medical.EmployeeMc > 0m || medical.Fringe > 0m)
                {
                    var ee = Money.Round2(medical.EmployeeMc + (medical.Fringe > 0m ? medical.Fringe : 0m));
                    lines.Add(new CertificateLine("deduction", 4005, "EMPLOYEE MEDICAL", ee, null, "-"));
                    deductions4005 += ee;
                }
                if (medical.EmployerMc > 0m)
                {
                    var er = Money.Round2(medical.EmployerMc);
                    lines.Add(new CertificateLine("deduction", 4474, "EMPLOYER MEDICAL", er, null, "-"));
                    deductions4005 += er;
                }
            }
            else
            {
                // From 2013 the employer line comes first.
                if (medical.EmployerMc > 0m)
                {
                    var er = Money.Round2(medical.EmployerMc);
                    lines.Add(new CertificateLine("deduction", 4474, "EMPLOYER MEDICAL", er, null, "-"));
                    deductions4005 += er;
                }
                if (medical.EmployeeMc > 0m || medical.Fringe > 0m)
                {
                    // A positive EmployeeMc stands alone; otherwise the fringe is added to it.
                    // Example: EmployeeMc 0 and Fringe 200 give 200; EmployeeMc -50 and Fringe 200
                    // give 150.
                    var ee = medical.EmployeeMc > 0m
                        ? Money.Round2(medical.EmployeeMc)
                        : Money.Round2(medical.EmployeeMc + (medical.Fringe > 0m ? medical.Fringe : 0m));
                    lines.Add(new CertificateLine("deduction", 4005, "EMPLOYEE MEDICAL", ee, null, "-"));
                    deductions4005 += ee;
                    creditUsed = true;
                }
                // The 4116 credit line appears only when an employee medical line was written in
                // the 2013-onward branch.
                if (creditUsed)
                {
                    lines.Add(new CertificateLine("tax", 4116, "Medical Scheme Fees Tax Credit",
                        Money.Round2(medical.TaxCredit), null, null));
                    // An unparsable date of birth gives age 0, so no 4120 line; when it is added,
                    // its amount is always 0.
                    if (AgeAtYearEnd(employee.DateOfBirth, year) > 65)
                    {
                        lines.Add(new CertificateLine("tax", 4120, "Additional Medical Scheme Fees Tax Credit", 0m, null, null));
                    }
                }
            }
        }

        // True when no earning row carries code 4474, and only then is the fringe amount added
        // into 3699.
        var hasLine4474 = !earnings.Exists(r => r.Code == 4474);

        // Gross Annual Payments (3695): the 3605 / 3655 earning rows, rounded to whole rands.
        var gross = earnings.Where(r => r.Code is 3605 or 3655).ToList();
        if (gross.Count > 0)
        {
            lines.Add(new CertificateLine("gross", 3695, "Gross Annual Payments", Money.RoundTo(gross.Sum(r => r.Total), 0), null, null));
        }

        // Gross Non-Taxable Income (3696), then Gross Remuneration (3699), which adds the fringe benefit
        // unless an earning row carries code 4474.
        var nonTaxable = earnings.Where(r => NonTaxableCodes.Contains(r.Code)).ToList();
        if (nonTaxable.Count > 0)
        {
            lines.Add(new CertificateLine("gross", 3696, "Gross Non-Taxable Income", Money.RoundTo(nonTaxable.Sum(r => r.Total), 0), null, null));
        }
        // Every earning row counts except the listed codes and the two code ranges, including rows
        // whose codes fall outside the income ranges used above.
        var remComponents = earnings.Where(r => !GrossRemunerationExcluded.Contains(r.Code) && r.Code is not (>= 1000 and <= 1099 or >= 9990 and <= 9996)).ToList();
        if (remComponents.Count > 0)
        {
            var remuneration = remComponents.Sum(r => r.Total);
            // Example: remaining earnings of 10000 and a fringe amount of 200 with no 4474 earning
            // row give 10200.
            lines.Add(new CertificateLine("gross", 3699, "Gross Remuneration", Money.Round2(hasLine4474 ? remuneration + fringeAmount : remuneration), null, null));
        }

        // UIF (4141) and SDL (4142) start at zero and are filled in below; a 3901 income row adds an empty
        // Retrenchment Income line.
        var uif = new CertificateLine("tax", 4141, "Employee and Employer UIF Contribution", 0m, null, null);
        // Both lines must be in the list before the SDL and the 1000-row steps, which find them
        // and swap them in place.
        var sdl = new CertificateLine("tax", 4142, "Employer SDL Contribution", 0m, null, null);
        lines.Add(uif);
        lines.Add(sdl);
        if (retrenchment)
        {
            lines.Add(new CertificateLine("tax", 4115, "Retrenchment Income", 0m, null, null));
        }

        // Retrenchment Income (4115): the 4115 deduction rows.
        decimal retrenchmentTotal = 0m;
        // retrenchmentTotal is kept because it feeds the Total Tax figure.
        var retrenchmentRows = deductions.Where(r => r.Code == 4115).ToList();
        if (retrenchmentRows.Count > 0)
        {
            retrenchmentTotal = Money.Round2(retrenchmentRows.Sum(r => r.Total));
            // A placeholder added for a 3901 income row is replaced in place so it keeps its
            // position; without a placeholder a new line is appended.
            var existing = lines.FirstOrDefault(l => l.Section == "tax" && l.Code == 4115);
            if (existing is not null) Replace(lines, existing, existing with { Total = retrenchmentTotal });
            else lines.Add(new CertificateLine("tax", 4115, "Retrenchment Income", retrenchmentTotal, null, null));
        }

        // SDL is 1% of the tax rows. For the annual 2021 certificate the rows paid from May to August 2020 are
        // left out.
        decimal uifAndSdl = 0m;
        // The date test compares ISO yyyy-MM-dd strings ordinally, which matches date order.
        // Example: a row paid on 2020-06-15 is skipped for the annual 2021 certificate but kept
        // for an interim one.
        var uif2 = (period == CertificatePeriod.Interim || taxYear != 2021) ? tax :
            tax.Where(r => string.CompareOrdinal(r.PayDate, "2020-05-01") < 0 || string.CompareOrdinal(r.PayDate, "2020-08-31") > 0).ToList();
        if (uif2.Count > 0)
        {
            // The absolute value makes a negative tax sum give a positive SDL. Example: tax rows
            // summing to -2500 give SDL 25.
            var sdlAmount = Math.Abs(uif2.Sum(r => r.Total) * 0.01m);
            Replace(lines, sdl, sdl with { Total = sdlAmount });
            // uifAndSdl starts as the SDL amount, and the 1000 row below adds the UIF amount.
            uifAndSdl = sdlAmount;
        }

        // Deduction rows, with the retirement and medical earning rows, grouped by code and description. Provident
        // fund amounts are also summed per clearance number.
        var clearances = Clearances(c);
        // Loop state: figure4001 is the 4001 amount used for folding, foldSum and foldFunds
        // collect 4473 amounts, and total4003 is the running 4003 sum. pfLines records that a 4473
        // row was seen, and lastUnionRowClearance is the clearance of the last row processed.
        decimal figure4001 = 0m;
        decimal foldSum = 0m;
        decimal total4003 = 0m;
        bool pfLines = false;
        string lastUnionRowClearance = "-";
        var foldFunds = new Dictionary<string, decimal>();
        // Deduction and earning rows are grouped together by (code, description), so a 4006 or
        // 4007 deduction and earning with the same description merge into one total. Groups are
        // visited in code order, then ordinal description order.
        foreach (var (code, description, total) in (from r in deductions.Where(x => x.Code is 1000 or >= 4001 and <= 4004 or 4006 or 4007)
                                                        .Concat(earnings.Where(x => x.Code is 4006 or 4007 or 4472 or 4473 or 4475 or 4476 or 4493))
                                                    group r by (r.Code, r.Description) into g
                                                    select (g.Key.Code, g.Key.Description, Total: g.Sum(r => r.Total)))
                                                   .OrderBy(r => r.Code).ThenBy(r => r.Description, StringComparer.Ordinal)
                                                   .ToList())
        {
            // Codes without a deduction_type entry get the clearance "-".
            var clearance = clearances.GetValueOrDefault(code) ?? "-";
            lastUnionRowClearance = clearance;
            var magnitude = Math.Abs(total);
            // A positive 4001 group sets figure4001 rather than adding to it, so with two positive
            // 4001 descriptions the later one is what 4472 folds into. Non-positive 4001 groups go
            // to the 4001 case instead.
            if (code == 4001 && total > 0m)
            {
                figure4001 = magnitude;
                lines.Add(new CertificateLine("deduction", 4001, description, magnitude, null, clearance));
                deductions4005 += magnitude;
            }
            else switch (code)
            {
                // 4004 groups produce no line and add nothing to the deduction total.
                case 4004:
                    continue;
                case 4485 or 4486 or 4487:
                    continue;
                // The signed 4472 total is added to figure4001, and the first 4001 deduction line
                // is rewritten. Example: 1000 plus 250.40 gives 1250.40, or 1250 when E-18 is off.
                // If there is no 4001 line, the swap does nothing.
                case 4472 when taxYear >= FoldFromTaxYear:
                    figure4001 += total;
                    Replace(lines, lines.FirstOrDefault(l => l.Section == "deduction" && l.Code == 4001),
                        l => l with { Total = Folded4001Total(figure4001, switches) });
                    deductions4005 += magnitude;
                    lines.Add(new CertificateLine("deduction", 4472, description, total, null, "-"));
                    deductions4005 += magnitude;
                    break;
                // From 2017 each 4473 amount is also kept per clearance, so the 4003 lines can be
                // rebuilt after the loop.
                case 4473 when taxYear >= FoldFromTaxYear:
                    foldSum += magnitude;
                    AddFund(foldFunds, clearance, magnitude);
                    lines.Add(new CertificateLine("deduction", 4473, description, total, null, "-"));
                    deductions4005 += magnitude;
                    pfLines = true; // 4473 forces the 4003 lines out even when the 4003 sum is zero
                    break;
                // Each 4003 group replaces the earlier 4003 line with one holding the running sum
                // and the current clearance. Example: groups of 300 and 200 leave one line of 500
                // with the second group's clearance.
                case 4003:
                    total4003 += magnitude;
                    AddFund(foldFunds, clearance, magnitude);
                    lines.RemoveAll(l => l.Section == "deduction" && l.Code == 4003);
                    lines.Add(new CertificateLine("deduction", 4003, "Provident Fund", total4003, null, clearance));
                    deductions4005 += magnitude;
                    break;
                // Example: a 1000 row totalling -148.72 sets UIF to 297.44, and uifAndSdl grows by
                // 297.44. The lookup cannot fail because the 4141 line was added earlier.
                case 1000:
                    // The UIF line is twice the 1000 row; it also counts towards the UIF and SDL total.
                    Replace(lines, lines.First(l => l.Section == "tax" && l.Code == 4141),
                        l => l with { Total = Math.Abs(total * 2m) });
                    uifAndSdl += Math.Abs(total * 2m);
                    break;
                // Only 4001 groups whose total is zero or negative reach here; their line holds
                // the magnitude.
                case 4001:
                    lines.Add(new CertificateLine("deduction", 4001, description, magnitude, null, clearance));
                    deductions4005 += magnitude;
                    break;
                // Remaining codes such as 4002, 4006, 4007, 4475, 4476 and 4493 get their own
                // line; before 2017 the 4472 and 4473 groups land here and are dropped.
                default:
                    if (code is not (4472 or 4473))
                    {
                        lines.Add(new CertificateLine("deduction", code, description, magnitude, null, clearance));
                        deductions4005 += magnitude;
                    }
                    break;
            }
        }
        // Example: total4003 of 500 and 4473 amounts of 200 give one 4003 line of 700 with the
        // last row's clearance. With E-19 on, there is one line per clearance from foldFunds
        // instead.
        if (taxYear >= FoldFromTaxYear & pfLines)
        {
            // From 2017-18, once a 4473 row was folded, the 4003 lines are rebuilt from the fund totals.
            lines.RemoveAll(l => l.Section == "deduction" && l.Code == 4003);
            foreach (var fundLine in Folded4003Lines(foldFunds, total4003 + foldSum, lastUnionRowClearance, switches))
            {
                lines.Add(fundLine);
            }
            deductions4005 += foldSum;
        }

        // The 4497 total line appears only for a positive total and always carries "0" in its
        // clearance column.
        if (deductions4005 > 0m)
        {
            lines.Add(new CertificateLine("deduction", 4497, "Total Deductions/Contributions", deductions4005, null, "0"));
        }

        // PAYE (4102): before 2017-18 an employee who is not active gets a separate SITE (4101) line.
        var payeRows = deductions.Where(r => r.Code == 4102).ToList();
        // PAYE comes only from 4102 deduction rows; without them neither 4102 nor the 4149 Total
        // Tax line is written.
        if (payeRows.Count > 0)
        {
            var payeTotal = Money.Round2(payeRows.Sum(r => r.Total));
            // Apportion reads the income lines already in the list, so it must run after the
            // income and medical sections.
            var (payeNet, site) = Apportion(store, year, lines, payeTotal, employee, PeriodsWorked(c, employeeId, employee, fromIso, toIso), PeriodsInYear(c, employee, fromIso, toIso));
            // A null or any other status counts as not active.
            var active = employee.Status is "Active" or "LabourBroker";
            // From 2017, and for active employees before it, the two parts are rejoined into a
            // single 4102 line.
            if (taxYear >= FoldFromTaxYear)
            {
                lines.Add(new CertificateLine("tax", 4102, "PAYE - Pay As You Earn", Money.Round2(payeNet + site), null, null));
            }
            else if (!active)
            {
                lines.Add(new CertificateLine("tax", 4101, "SITE - Standard Income Tax on Employees", site, null, null));
                lines.Add(new CertificateLine("tax", 4102, "PAYE - Pay As You Earn", payeNet, null, null));
            }
            else
            {
                lines.Add(new CertificateLine("tax", 4102, "PAYE - Pay As You Earn", Money.Round2(payeNet + site), null, null));
            }
            // The unsplit PAYE total is used here. Example: PAYE 1000, SDL 25, UIF 297.44 and no
            // retrenchment give 1322.44 before the final rounding.
            lines.Add(new CertificateLine("tax", 4149, "Total Tax", TotalTaxFigure(payeTotal + uifAndSdl + retrenchmentTotal, active, switches), null, null));
        }

        // The period counts are queried again here for the returned totals.
        return new CertificateTotals(taxYear, employeeId, lines, PeriodsInYear(c, employee, fromIso, toIso), PeriodsWorked(c, employeeId, employee, fromIso, toIso));
    }

    // E-18 keeps the folded 4001 figure in cents; otherwise it is rounded to whole rands.
    private static decimal Folded4001Total(decimal figure4001, CompanyCorrections corrections)
    {
        ArgumentNullException.ThrowIfNull(corrections);
        // Example: 1250.40 stays 1250.40 with E-18 on and becomes 1250 with it off.
        return corrections.IsOn("E-18") ? Money.Round2(figure4001) : Money.RoundTo(figure4001, 0);
    }

    // E-19: one 4003 line per clearance number; otherwise a single line with the folded total and the last
    // row's clearance.
    private static IEnumerable<CertificateLine> Folded4003Lines(
        IReadOnlyDictionary<string, decimal> funds, decimal foldedTotal, string lastUnionRowClearance, CompanyCorrections corrections)
    {
        ArgumentNullException.ThrowIfNull(corrections);
        // With E-19 on, the lines follow the dictionary's enumeration order and each carries its
        // own fund total; otherwise one line carries foldedTotal.
        return corrections.IsOn("E-19")
            ? funds.Select(f => new CertificateLine("deduction", 4003, "Provident Fund", f.Value, null, f.Key)).ToList()
            : new[] { new CertificateLine("deduction", 4003, "Provident Fund", foldedTotal, null, lastUnionRowClearance) };
    }

    // Adds a magnitude to the running total of its clearance number.
    private static void AddFund(Dictionary<string, decimal> funds, string clearance, decimal magnitude) =>
        funds[clearance] = funds.GetValueOrDefault(clearance) + magnitude;

    // E-21 rounds the total tax to four decimals; otherwise active employees get three and others two.
    private static decimal TotalTaxFigure(decimal taxPlusUifAndSdl, bool active, CompanyCorrections corrections)
    {
        ArgumentNullException.ThrowIfNull(corrections);
        // E-21 takes precedence over the active flag.
        if (corrections.IsOn("E-21"))
        {
            return Money.Round4(taxPlusUifAndSdl);
        }
        return active ? Money.Round3(taxPlusUifAndSdl) : Money.Round2(taxPlusUifAndSdl);
    }

    // Splits the PAYE total. With a 3701 line and other income under R60,000, the travel share of 3701 at the
    // lowest bracket's percentage becomes the first part. Otherwise the year's SITE ceiling, apportioned by
    // periods worked, is the SITE part and the rest is net PAYE.
    private static (decimal PayeNet, decimal Site) Apportion(
        CompanyStore store, TaxYear year, List<CertificateLine> lines, decimal tax, EmployeeData employee, decimal periodsWorked, int periodsInYear)
    {
        // The travel split needs a 3701 income line; the other income lines are summed from the
        // certificate list, not from raw rows.
        var income = lines.FirstOrDefault(l => l.Section == "income" && l.Code == 3701);
        if (income is not null && lines.Where(l => l.Section == "income" && l.Code != 3701).Sum(l => l.Total) < SiteIncomeLimit)
        {
            var lowestRatePercent = LowestBracketPercent(store, year);
            if (lowestRatePercent is { } percent)
            {
                // Example: a 3701 total of 20000 at TravelTaxPercent 80 gives 16000, and a lowest
                // bracket of 18 percent gives 2880. With PAYE 5000 the result is (2880, 2120).
                var travelTax = Money.Round2(income.Total * employee.TravelTaxPercent / 100m);
                travelTax = Money.Round2(travelTax * percent / 100m);
                // In this branch the travel amount is returned as the first part and the remainder
                // as the second. When the travel amount reaches the whole PAYE, everything goes to
                // the second part.
                return travelTax >= tax ? (0m, tax) : (travelTax, Money.Round2(tax - travelTax));
            }
        }

        // Years missing from the table give a ceiling of 0, so SITE is 0 and the whole PAYE is
        // net.
        var ceiling = SiteCeilings.GetValueOrDefault(year.EndingYear);
        // Example: a ceiling of 540 with 6 of 12 periods worked gives SITE 270; PAYE 1000 then
        // splits as (730, 270).
        var site = periodsInYear == 0 ? 0m : Money.Round2(ceiling * periodsWorked / periodsInYear);
        return site >= tax ? (0m, tax) : (Money.Round2(tax - site), site);
    }

    // The fixed percentage of the bracket starting at zero income, or null when there is none or the year's
    // tax tables cannot be loaded.
    private static decimal? LowestBracketPercent(CompanyStore store, TaxYear year)
    {
        try
        {
            // Only InvalidOperationException is turned into null; any other failure propagates to
            // the caller.
            var brackets = TaxTablesStore.Load(store, year).Brackets;
            return brackets.FirstOrDefault(b => b.IncomeFrom == 0m)?.FixedPercentage;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    // Periods in the year given the pay date count, with the 13-to-12 monthly normalisation.
    private static int PeriodsInYear(SqliteConnection c, EmployeeData employee, string from, string to)
    {
        var computed = PayDateCount(c, employee, from, to);
        // A monthly employee whose window spans 13 pay dates is counted as 12 periods.
        return employee.Monthly && computed == 13 ? 12 : computed;
    }

    /// <summary>
    /// Distinct pay dates on the employee's pay cycle within the window; the employee's own pay
    /// history is not consulted.
    /// </summary>
    private static int PayDateCount(SqliteConnection c, EmployeeData employee, string from, string to) =>
        (int)Scalar(c, "SELECT COUNT(DISTINCT pay_date) FROM pay_date " +
            "WHERE pay_cycle_id = $cycle AND pay_date BETWEEN $f AND $t",
            ("$cycle", employee.PayCycleId), ("$f", from), ("$t", to));

    // Periods worked for the SITE apportioning: the largest tax-run period portion, with the
    // 13-to-12 monthly normalisation.
    private static decimal PeriodsWorked(SqliteConnection c, long employeeId, EmployeeData employee, string from, string to)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT MAX(period_portion) FROM tax_run WHERE employee_id = $e AND pay_date BETWEEN $f AND $t";
        cmd.Parameters.AddWithValue("$e", employeeId);
        cmd.Parameters.AddWithValue("$f", from);
        cmd.Parameters.AddWithValue("$t", to);
        var result = cmd.ExecuteScalar();
        // A missing, null or non-positive MAX gives 0, so SITE becomes 0.
        var worked = result is null or DBNull ? 0m : Convert.ToDecimal(result, CultureInfo.InvariantCulture);
        if (worked <= 0m)
        {
            worked = 0m;
        }
        // Only an exact 13 for a monthly employee whose window holds 13 pay dates becomes 12; any
        // other value is returned as it is.
        return employee.Monthly && PayDateCount(c, employee, from, to) == 13 && worked == 13m ? 12m : worked;
    }

    private static string? RfIndicator(SqliteConnection c, long employeeId, int code, string description)
    {
        using var cmd = c.CreateCommand();
        // The first matching earning setup row by id wins, and both sides of the description match
        // are trimmed.
        cmd.CommandText = "SELECT rf_indicator FROM employee_earning WHERE employee_id = $e AND irp5_code = $c AND TRIM(earnings_type) = $d ORDER BY id LIMIT 1";
        cmd.Parameters.AddWithValue("$e", employeeId);
        cmd.Parameters.AddWithValue("$c", code);
        cmd.Parameters.AddWithValue("$d", description.Trim());
        var result = cmd.ExecuteScalar();
        // "N" means no matching row or a null flag; a non-zero flag gives "T" and zero gives "F".
        return result is null or DBNull ? "N" : Convert.ToInt64(result, CultureInfo.InvariantCulture) != 0 ? "T" : "F";
    }

    private static Dictionary<int, string> Clearances(SqliteConnection c)
    {
        var map = new Dictionary<int, string>();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT code, clearance_no FROM deduction_type WHERE code IS NOT NULL ORDER BY id";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // TryAdd keeps the first row per code in id order; a null clearance becomes "-".
            map.TryAdd((int)reader.GetInt64(0), reader.IsDBNull(1) ? "-" : reader.GetString(1));
        }
        return map;
    }

    // Age in years, rounded from whole months, six months after the tax year end.
    private static int AgeAtYearEnd(string? dateOfBirth, TaxYear year)
    {
        if (!DateOnly.TryParseExact(dateOfBirth, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dob))
        {
            return 0;
        }
        // The day of the month is ignored, so only whole months count.
        var anniversary = year.End.AddMonths(6);
        // Example: born September 1958 with an August 2024 anniversary gives 791 months, 65.92, so
        // 66. Midpoints round to even, so 64.5 gives 64 and 65.5 gives 66.
        return (int)Math.Round(((anniversary.Year - dob.Year) * 12 + anniversary.Month - dob.Month) / 12m, MidpointRounding.ToEven);
    }

    private static void Replace(List<CertificateLine> lines, CertificateLine? existing, Func<CertificateLine, CertificateLine> change)
    {
        // The line is matched by reference, not by record value equality, so an equal-valued line
        // elsewhere in the list is never touched; a null or missing line leaves the list
        // unchanged.
        var index = existing is null ? -1 : lines.FindIndex(l => ReferenceEquals(l, existing));
        if (index >= 0)
        {
            lines[index] = change(existing!);
        }
    }

    private static void Replace(List<CertificateLine> lines, CertificateLine? existing, CertificateLine replacement) =>
        Replace(lines, existing, _ => replacement);

    private sealed record DetailRow(int Code, string Description, decimal PntTaxable, decimal Total, string PayDate);

    private static List<DetailRow> Detail(SqliteConnection c, string sql, long employeeId, string from, string to)
    {
        var rows = new List<DetailRow>();
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("$e", employeeId);
        cmd.Parameters.AddWithValue("$f", from);
        cmd.Parameters.AddWithValue("$t", to);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Descriptions are trimmed so grouping ignores surrounding spaces. Column 4 is read as
            // a string with no null check, so every query must return pay_date there.
            rows.Add(new DetailRow(
                (int)reader.GetInt64(0),
                reader.IsDBNull(1) ? string.Empty : reader.GetString(1).Trim(),
                reader.IsDBNull(2) ? 0m : Convert.ToDecimal(reader.GetValue(2), CultureInfo.InvariantCulture),
                reader.IsDBNull(3) ? 0m : Convert.ToDecimal(reader.GetValue(3), CultureInfo.InvariantCulture),
                reader.GetString(4)));
        }
        return rows;
    }

    private sealed record MedicalSums(long Rows, decimal Fringe, decimal EmployeeMc, decimal EmployerMc, decimal TaxCredit);

    private static MedicalSums Medical(SqliteConnection c, string sql, long employeeId, string from, string to)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("$e", employeeId);
        cmd.Parameters.AddWithValue("$f", from);
        cmd.Parameters.AddWithValue("$t", to);
        using var reader = cmd.ExecuteReader();
        // The aggregate query always returns exactly one row, even when nothing matches, so Read
        // is not checked.
        reader.Read();
        return new MedicalSums(reader.GetInt64(0), Dec(reader, 1), Dec(reader, 2), Dec(reader, 3), Dec(reader, 4));
    }

    private sealed record EmployeeData(long PayCycleId, bool Monthly, string? Status, string? DateOfBirth, decimal TravelTaxPercent);

    private static EmployeeData Employee(SqliteConnection c, long employeeId)
    {
        using var cmd = c.CreateCommand();
        // The 3701 PntTaxable value comes from the employee's earliest 3701 row across all dates,
        // not only the window, and becomes TravelTaxPercent.
        cmd.CommandText = "SELECT e.pay_cycle_id, pc.type, e.status, e.date_of_birth," +
            "\n       (SELECT pnt_taxable FROM payroll_detail_earning WHERE employee_id = e.id AND irp5_code = 3701 ORDER BY pay_date, id LIMIT 1)" +
            "\nFROM employee e LEFT JOIN pay_cycle pc ON pc.id = e.pay_cycle_id WHERE e.id = $e";
        cmd.Parameters.AddWithValue("$e", employeeId);
        using var reader = cmd.ExecuteReader();
        if (!reader.Read())
        {
            throw new InvalidOperationException($"employee {employeeId.ToString(CultureInfo.InvariantCulture)} is not in the company file");
        }
        // A missing pay cycle from the left join gives an empty type, so the employee is treated
        // as not monthly.
        var type = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
        return new EmployeeData(
            reader.GetInt64(0),
            type.Trim().Equals("Monthly", StringComparison.OrdinalIgnoreCase),
            reader.IsDBNull(2) ? null : reader.GetString(2),
            reader.IsDBNull(3) ? null : reader.GetString(3),
            Dec(reader, 4));
    }

    private static decimal Dec(Microsoft.Data.Sqlite.SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? 0m : Convert.ToDecimal(reader.GetValue(ordinal), CultureInfo.InvariantCulture);

    private static long Scalar(SqliteConnection c, string sql, params (string Name, object? Value)[] args)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args)
        {
            cmd.Parameters.AddWithValue(name, value);
        }
        // A null scalar result is treated as 0.
        return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L, CultureInfo.InvariantCulture);
    }
}
