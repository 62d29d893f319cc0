using System.Globalization;
using TeldeFen.Core.Statutory;
using TeldeFen.Engine;
using TeldeFen.Store;

namespace TeldeFen.App.Reports;

/// <summary>
/// The rptSDLRecon report: the consistency check across the three SDL figures — the tax
/// year's 1 % SDL, the sum of the twelve tax-year months' SDLs, and the certificates
/// issued on 4142. Needs the tax year.
/// </summary>
[ShellReport("Reports > SDL > SDL Reconciliation", "rptSDLRecon")]
public sealed class SdlReconReport : ReportDocument
{
    /// <summary>The report's row captions.</summary>
    public const string YearTotalCaption = "Year total (1 % of the year's taxable remuneration)";

    public const string MonthsCaption = "Sum of the months (March .. February)";
    public const string MonthsDifferenceCaption = "Difference (year total - sum of months)";
    public const string CertificatesCaption = "Certificates issued (IRP5 4142)";
    public const string CertificatesDifferenceCaption = "Difference (certificates - year total)";

    /// <summary>The certificates row's stand-in when the store has no certificates for the tax year.</summary>
    public const string NoCertificatesText = "certificates not compiled for this tax year";

    /// <inheritdoc />
    public override string Title => "SDL Reconciliation";

    /// <summary>The tax year the three figures reconcile.</summary>
    public override ReportSelections Needs => ReportSelections.TaxYear;

    /// <inheritdoc />
    public override ReportResult Build(ReportContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        if (ctx.TaxYear is not { } taxYear)
        {
            throw new InvalidOperationException(
                "rptSDLRecon needs a tax year selection (frmReports' tax year).");
        }

        TaxYear year = new(taxYear);
        // The year figure comes from one range query over the whole tax year, apart from the
        // twelve monthly ones, so rounding per month can make the two differ by cents.
        decimal yearSdl = Emp201.ForRange(ctx.Store, year.Start, year.End).Sdl;
        // MonthsSum already rounds, so the difference below compares a rounded sum with the year's
        // figure.
        decimal monthsSdl = MonthsSum(ctx.Store, taxYear);
        List<IReadOnlyList<object?>> rows = new()
        {
            new object?[] { YearTotalCaption, yearSdl },
            new object?[] { MonthsCaption, monthsSdl },
            new object?[] { MonthsDifferenceCaption, Money.Round2(yearSdl - monthsSdl) },
        };

        // These rows follow the three month rows, giving either one "not compiled" row or a
        // certificates row and a difference row.
        rows.AddRange(CertificateRows(ctx.Store, taxYear, yearSdl));
        return new ReportResult
        {
            Title = Title,
            CompanyName = Emp501Report.CompanyName(ctx.Store),
            Period = year.ToString(),
            GeneratedOn = ctx.GeneratedOn,
            Landscape = true,
            Columns =
            [
                new ReportColumn("Item", ReportColumnKind.Text),
                new ReportColumn("Amount", ReportColumnKind.Money),
            ],
            Rows = rows,
        };
    }

    /// <summary>The sum of the twelve tax-year months' SDLs, rounded.</summary>
    internal static decimal MonthsSum(CompanyStore store, int taxYear)
    {
        decimal total = 0m;
        foreach (int month in Emp501Report.TaxYearMonthOrder)
        {
            // Each month's calendar year is mapped the same way as in the analysis report, so both
            // reports sum the same twelve months.
            total += Emp201.ForMonth(store, SdlAnalysisReport.CalendarYearFor(taxYear, month), month).Sdl;
        }

        return Money.Round2(total);
    }

    /// <summary>The certificates rows; none compiled -> one "not compiled" row and no difference row (nothing to compare).</summary>
    private static IEnumerable<IReadOnlyList<object?>> CertificateRows(
        CompanyStore store, int taxYear, decimal yearSdl)
    {
        // Without a certificate for the year, the sum below would be 0 and the difference would
        // show the whole year SDL as a gap, so the comparison is skipped.
        if (!HasCertificates(store, taxYear))
        {
            // The null amount shows as 0.00 in CSV because the Amount column is Money.
            yield return new object?[] { NoCertificatesText, null };
            yield break;
        }

        decimal certificates;
        // COALESCE keeps the scalar at 0 rather than NULL when certificates exist but none has a
        // 4142 tax line, so Convert.ToDecimal gets a number.
        string sql = "SELECT COALESCE(SUM(l.total), 0)\n" +
                     "FROM irp5_certificate c JOIN irp5_certificate_line l ON l.certificate_id = c.id\n" +
                     "WHERE c.tax_year = $y AND l.irp5_code = 4142 AND l.section = 'tax';";
        using (Microsoft.Data.Sqlite.SqliteCommand cmd = store.Connection.CreateCommand())
        {
            cmd.CommandText = sql;
            Microsoft.Data.Sqlite.SqliteParameter p = cmd.CreateParameter();
            p.ParameterName = "$y";
            p.Value = taxYear;
            cmd.Parameters.Add(p);
            certificates = Money.Round2(Convert.ToDecimal(
                cmd.ExecuteScalar(),
                CultureInfo.InvariantCulture));
        }

        yield return new object?[] { CertificatesCaption, certificates };
        // The sign is certificates minus year total: positive means the certificates hold more
        // than the year's SDL.
        yield return new object?[] { CertificatesDifferenceCaption, Money.Round2(certificates - yearSdl) };
    }

    /// <summary>Whether any certificates have been compiled for the tax year.</summary>
    private static bool HasCertificates(CompanyStore store, int taxYear)
    {
        using Microsoft.Data.Sqlite.SqliteCommand cmd = store.Connection.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM irp5_certificate WHERE tax_year = $y";
        Microsoft.Data.Sqlite.SqliteParameter p = cmd.CreateParameter();
        p.ParameterName = "$y";
        p.Value = taxYear;
        cmd.Parameters.Add(p);
        // COUNT(*) comes back from SQLite as a 64-bit integer, hence ToInt64.
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
    }
}
