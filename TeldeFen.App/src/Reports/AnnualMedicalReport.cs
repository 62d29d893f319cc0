using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using TeldeFen.Engine;
using TeldeFen.Store;

namespace TeldeFen.App.Reports;

/// <summary>
/// <c>rptAnnualMedicalTaxationReport</c> — the Reports-menu entry "Reports > SARS >
/// Annual Medical Calculation". One row per employee plus a grand-total line.<br/>
/// <b>Tax-year-conditional source and columns</b>: from <see cref="CreditRegimeFirstYear"/>
/// on, the tax year's rows come from <c>payroll_medical_tax_credit</c> (beneficiaries = the
/// highest count; contribution, company contribution, tax credit accrued, credit used,
/// credit available, fringe benefit). Before it, the values come from
/// <c>payroll_medical_total</c> for records carrying at least one beneficiary, with a pay
/// date inside the tax year; the credit accrued and available columns stay blank and the
/// pre-tax deduction is reported instead. Rows are ordered by last name, first name and
/// employee number; a missing tax year selection raises rather than silently reporting.
/// </summary>
[ShellReport("Reports > SARS > Annual Medical Calculation", "rptAnnualMedicalTaxationReport")]
public sealed class AnnualMedicalReport : ReportDocument
{
    /// <summary>First tax year keyed off the medical-tax-credit regime.</summary>
    internal const int CreditRegimeFirstYear = 2013;

    /// <inheritdoc />
    public override string Title => "Annual Medical Taxation Calculation";

    /// <inheritdoc />
    public override ReportSelections Needs => ReportSelections.TaxYear | ReportSelections.Employees;

    /// <inheritdoc />
    public override ReportResult Build(ReportContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        // A tax year is required because it decides both the source table and which columns are
        // filled.
        if (ctx.TaxYear is not { } taxYear)
        {
            throw new InvalidOperationException(
                "rptAnnualMedicalTaxationReport needs a tax year selection (frmReports' tax year).");
        }

        // The regime switch is inclusive, so the 2013 tax year and later read the credit table.
        var entries = taxYear >= CreditRegimeFirstYear
            ? CreditRows(ctx.Store, taxYear, ctx.EmployeeIds)
            : Pre2013Rows(ctx.Store, taxYear, ctx.EmployeeIds);
        var rows = new List<IReadOnlyList<object?>>();
        var totals = new MedicalTotals();
        foreach (var entry in entries)
        {
            // The totals are accumulated from the unrounded decimals, so the grand total can
            // differ by cents from the sum of the rounded row figures.
            totals.Add(entry);
            rows.Add([
                $"{entry.LastName}, {entry.FirstName}",
                entry.Months.ToString(CultureInfo.InvariantCulture),
                entry.Beneficiaries.ToString(CultureInfo.InvariantCulture),
                Money.Round2(entry.Contribution),
                Money.Round2(entry.CompanyContribution),
                entry.CreditAccrued is { } creditAccrued ? Money.Round2(creditAccrued) : null,
                Money.Round2(entry.CreditUsed),
                entry.CreditAvailable is { } creditAvailable ? Money.Round2(creditAvailable) : null,
                Money.Round2(entry.FringeBenefit),
                entry.PreTaxDeduction is { } preTax ? Money.Round2(preTax) : null,
            ]);
        }

        // The grand-total line leaves beneficiaries blank, since a highest-per-employee count has
        // no meaningful sum. Its nullable columns stay blank when no row carried a value.
        rows.Add([
            "Grand total", totals.Months.ToString(CultureInfo.InvariantCulture), null,
            Money.Round2(totals.Contribution), Money.Round2(totals.CompanyContribution),
            totals.CreditAccrued is { } accrued ? Money.Round2(accrued) : null,
            Money.Round2(totals.CreditUsed),
            totals.CreditAvailable is { } available ? Money.Round2(available) : null,
            Money.Round2(totals.FringeBenefit),
            totals.PreTaxDeduction is { } grandPreTax ? Money.Round2(grandPreTax) : null,
        ]);

        return new ReportResult
        {
            Title = Title,
            CompanyName = Emp501Report.CompanyName(ctx.Store),
            Period = new TaxYear(taxYear).ToString(),
            GeneratedOn = ctx.GeneratedOn,
            Landscape = true,
            Columns = LayoutColumns,
            Rows = rows,
        };
    }

    /// <summary>
    /// The column order here must match the cell order in each row built in Build; the two are
    /// matched by position only.
    /// </summary>
    internal static readonly ReportColumn[] LayoutColumns =
    [
        new("Employee", ReportColumnKind.Text, false),
        new("Months", ReportColumnKind.Text, false),
        new("Beneficiaries", ReportColumnKind.Text, false),
        new("Contribution", ReportColumnKind.Money, false),
        new("Company contribution", ReportColumnKind.Money, false),
        new("Credit accrued", ReportColumnKind.Money, false),
        new("Credit used", ReportColumnKind.Money, false),
        new("Credit available", ReportColumnKind.Money, false),
        new("Fringe benefit", ReportColumnKind.Money, false),
        new("Pre-tax deduction", ReportColumnKind.Money, false),
    ];

    /// <summary>One employee's row — decimal sums of the amount columns, with
    /// <c>NULL</c> amounts counting as zero. The nullable columns are <c>null</c> where the
    /// year's regime doesn't report them.</summary>
    internal sealed record MedicalRow(
        long EmployeeId,
        string LastName,
        string FirstName,
        int Months,
        int Beneficiaries,
        decimal Contribution,
        decimal CompanyContribution,
        decimal? CreditAccrued,
        decimal CreditUsed,
        decimal? CreditAvailable,
        decimal FringeBenefit,
        decimal? PreTaxDeduction);

    /// <summary>Credit regime: the tax year's <c>payroll_medical_tax_credit</c> rows,
    /// summed per employee.</summary>
    private static List<MedicalRow> CreditRows(
        CompanyStore store,
        int taxYear,
        IReadOnlyList<long>? employeeIds)
    {
        using var cmd = store.Connection.CreateCommand();
        cmd.CommandText = """
            SELECT emp.id, emp.last_name, emp.first_name,
                   COUNT(DISTINCT c.pay_date), MAX(c.beneficiaries),
                   SUM(COALESCE(c.total_medical, 0)), SUM(COALESCE(c.company_contribution, 0)),
                   SUM(COALESCE(c.tax_credit, 0)), SUM(COALESCE(c.tax_credit_used, 0)),
                   SUM(COALESCE(c.tax_credit_available, 0)), SUM(COALESCE(c.fringe_benefit, 0))
            FROM payroll_medical_tax_credit c
            JOIN employee emp ON emp.id = c.employee_id
            WHERE c.tax_year = $y
            """ + EmployeeFilter(employeeIds) + """

            GROUP BY c.employee_id, emp.last_name, emp.first_name, emp.employee_number
            ORDER BY emp.last_name, emp.first_name, emp.employee_number
            """;
        // The tax year is matched directly against the stored tax_year column rather than against
        // a date range.
        cmd.Parameters.AddWithValue("$y", taxYear);
        AddEmployeeParams(cmd, employeeIds);
        return ReadRows(cmd, credit: true);
    }

    /// <summary>Pre-2013 regime: <c>payroll_medical_total</c> rows with a pay date within
    /// the tax year and at least one beneficiary, summed per employee; the credit accrued
    /// and available columns are blank.</summary>
    private static List<MedicalRow> Pre2013Rows(
        CompanyStore store,
        int taxYear,
        IReadOnlyList<long>? employeeIds)
    {
        // The tax year is turned into an inclusive from/to pair of pay dates, which is compared
        // with >= and <=.
        var (from, to) = Emp501Report.YearRange(taxYear);
        using var cmd = store.Connection.CreateCommand();
        cmd.CommandText = """
            SELECT emp.id, emp.last_name, emp.first_name,
                   COUNT(DISTINCT t.pay_date), MAX(t.beneficiaries),
                   SUM(COALESCE(t.total_medical, 0)), SUM(COALESCE(t.company_contribution, 0)),
                   NULL, 0, NULL, SUM(COALESCE(t.fringe_benefit, 0)),
                   SUM(COALESCE(t.pre_tax_deduction, 0))
            FROM payroll_medical_total t
            JOIN employee emp ON emp.id = t.employee_id
            WHERE t.pay_date >= $from AND t.pay_date <= $to AND t.beneficiaries > 0
            """ + EmployeeFilter(employeeIds) + """

            GROUP BY t.employee_id, emp.last_name, emp.first_name, emp.employee_number
            ORDER BY emp.last_name, emp.first_name, emp.employee_number
            """;
        Emp501Report.Param(cmd, "$from", from);
        Emp501Report.Param(cmd, "$to", to);
        AddEmployeeParams(cmd, employeeIds);
        return ReadRows(cmd, credit: false);
    }

    /// <summary>
    /// The optional "selected employees only" restriction.
    /// </summary>
    private static string EmployeeFilter(IReadOnlyList<long>? employeeIds)
    {
        // A null or empty selection means every employee, so the query gets no extra condition
        // rather than an empty IN list.
        if (employeeIds is not { Count: > 0 })
        {
            return string.Empty;
        }

        // Placeholders are numbered by position ($e0, $e1, ...) so that AddEmployeeParams, which
        // walks the same list in the same order, binds each id to its matching name. For three ids
        // this yields " AND employee_id IN ($e0,$e1,$e2)".
        return " AND employee_id IN (" + string.Join(",", employeeIds.Select((_, i) => $"$e{i}")) + ")";
    }

    private static void AddEmployeeParams(DbCommand cmd, IReadOnlyList<long>? employeeIds)
    {
        // This must mirror the check in EmployeeFilter; binding parameters the SQL never names, or
        // naming ones never bound, would make the two drift apart.
        if (employeeIds is not { Count: > 0 })
        {
            return;
        }

        for (var i = 0; i < employeeIds.Count; i++)
        {
            var parameter = cmd.CreateParameter();
            parameter.ParameterName = $"$e{i}";
            parameter.Value = employeeIds[i];
            cmd.Parameters.Add(parameter);
        }
    }

    private static List<MedicalRow> ReadRows(DbCommand cmd, bool credit)
    {
        var rows = new List<MedicalRow>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(new MedicalRow(
                Convert.ToInt64(reader.GetValue(0), CultureInfo.InvariantCulture),
                Text(reader, 1),
                Text(reader, 2),
                Convert.ToInt32(reader.GetValue(3), CultureInfo.InvariantCulture),
                Convert.ToInt32(reader.GetValue(4), CultureInfo.InvariantCulture),
                Decimal(reader, 5),
                Decimal(reader, 6),
                credit ? NullDecimal(reader, 7) : null,
                Decimal(reader, 8),
                NullDecimal(reader, 9),
                Decimal(reader, 10),
                credit ? null : NullDecimal(reader, 11)));
        }

        return rows;
    }

    /// <summary>
    /// SQL NULL reads as zero for amounts that always print. The SUM(COALESCE(...)) calls already
    /// prevent most NULLs, but a group can still yield them.
    /// </summary>
    private static decimal Decimal(DbDataReader reader, int index) =>
        reader.IsDBNull(index) ? 0m : Convert.ToDecimal(reader.GetValue(index), CultureInfo.InvariantCulture);

    /// <summary>
    /// Unlike Decimal, this keeps NULL as null, so a column the regime does not report stays blank
    /// rather than showing zero.
    /// </summary>
    private static decimal? NullDecimal(DbDataReader reader, int index) =>
        reader.IsDBNull(index) ? null : Convert.ToDecimal(reader.GetValue(index), CultureInfo.InvariantCulture);

    private static string? Text(DbDataReader reader, int index) =>
        reader.IsDBNull(index) ? null : reader.GetValue(index)?.ToString();

    /// <summary>Grand-total accumulator: counts and amounts sum; the nullable columns stay
    /// <c>null</c> until a row carries a value.</summary>
    private sealed class MedicalTotals
    {
        public int Months;
        public decimal Contribution;
        public decimal CompanyContribution;
        public decimal? CreditAccrued;
        public decimal CreditUsed;
        public decimal? CreditAvailable;
        public decimal FringeBenefit;
        public decimal? PreTaxDeduction;

        public void Add(MedicalRow row)
        {
            Months += row.Months;
            Contribution += row.Contribution;
            CompanyContribution += row.CompanyContribution;
            // A nullable total becomes a number only once some row supplies one. A regime that
            // never reports the column therefore shows blank rather than 0.00 in the grand total.
            if (row.CreditAccrued is { } accrued)
            {
                CreditAccrued = (CreditAccrued ?? 0m) + accrued;
            }

            CreditUsed += row.CreditUsed;
            if (row.CreditAvailable is { } available)
            {
                CreditAvailable = (CreditAvailable ?? 0m) + available;
            }

            FringeBenefit += row.FringeBenefit;
            if (row.PreTaxDeduction is { } preTax)
            {
                PreTaxDeduction = (PreTaxDeduction ?? 0m) + preTax;
            }
        }
    }
}
