using System.Globalization;
using TeldeFen.Engine;
using TeldeFen.Importer;
using TeldeFen.Store;
using TeldeFen.TaxRules;

namespace TeldeFen.Pa;

/// <summary>
/// The console program CompanyStore's message names ("Run 'pa import'"): it builds a company file from a
/// legacy backup, the only way a company's data comes over from the legacy program.
/// </summary>
public static class Program
{
    private const string Usage = "usage: pa import <legacy backup folder or zip> <company.db> [--passphrase-env VAR]";

    /// <summary>The legacy install folder's statutory tables file (LegacyBackup reports it as ignored).</summary>
    private const string TaxPayName = "Tax";

    public static int Main(string[] args) => Run(args, Console.Out, Console.Error);

    /// <summary>Runs one command; the writers are parameters so a test can run it in-process.</summary>
    public static int Run(IReadOnlyList<string> args, TextWriter output, TextWriter error)
    {
        var passphrase = CompanyPassphrase.Resolve(args);
        // The flag and its variable name are no positional arguments.
        int flagAt = args.ToList().IndexOf(CompanyPassphrase.Flag);
        var positional = args.Where((_, i) => flagAt < 0 || (i != flagAt && i != flagAt + 1)).ToList();
        if (passphrase.IsUsageError || positional.Count != 3 || positional[0] != "import")
        {
            error.WriteLine(passphrase.Error ?? Usage);
            if (passphrase.IsUsageError)
            {
                error.WriteLine(Usage);
            }

            return 2;
        }

        try
        {
            output.Write(Import(positional[1], positional[2], passphrase.Passphrase));
            return 0;
        }
        catch (Exception ex)
        {
            string where = ex is FileNotFoundException { FileName: { } file } ? $" ({file})" : string.Empty;
            error.WriteLine($"pa import: {ex.Message}{where}");
            return 1;
        }
    }

    /// <summary>
    /// LegacyBackup.Open, MdbExport, CompanyStore.Open, MasterImporter.LoadMasters, then the tax rules:
    /// the shipped documents, and the years of the delivery's Tax.pay that no shipped document covers.
    /// </summary>
    private static string Import(string backupPath, string companyPath, string? passphrase)
    {
        using var backup = LegacyBackup.Open(backupPath);
        var reader = new MdbExport(MdbExportCache.FromEnvironment());
        using var store = passphrase is null ? CompanyStore.Open(companyPath) : CompanyStore.Open(companyPath, passphrase);
        var report = MasterImporter.LoadMasters(backup, reader, store);

        var years = TaxTablesStore.SaveShipped(store).ToList();
        var skips = new List<string>();
        var taxPay = backup.Ignored
            .Where(f => f.Reason == LegacyBackup.ReasonInstallFolder
                && string.Equals(Path.GetFileNameWithoutExtension(f.FileName), TaxPayName, StringComparison.OrdinalIgnoreCase))
            .OrderBy(f => f.RelativePath, StringComparer.Ordinal)
            .FirstOrDefault();
        if (taxPay is not null)
        {
            // Ignored paths are relative to what was delivered: the folder, or the zip's extraction.
            string path = Path.Combine(backup.TempDir ?? backup.Source, taxPay.RelativePath);
            foreach (int year in TaxPayYears(reader, path).Except(years).ToList())
            {
                try
                {
                    TaxTablesStore.Save(store, TaxRulesFile.From(TaxTablesLoader.Load(reader, path, new TaxYear(year))));
                    years.Add(year);
                }
                // A year the loader refuses (no brackets, an inverted bracket, a value that is no number).
                catch (InvalidOperationException ex)
                {
                    skips.Add(FormattableString.Invariant($"{year}: {ex.Message}"));
                }
            }
        }

        years.Sort();
        return Describe(report with { TaxRulesYears = years, TaxRulesSkips = skips }, companyPath);
    }

    /// <summary>The tax years Tax.pay's bracket table (<c>tblTax</c>) has rows for, in order.</summary>
    private static IEnumerable<int> TaxPayYears(IAccessReader reader, string taxPayPath) =>
        reader.ContentRows(taxPayPath, "tblTax")
            .Select(row => row.TryGetValue("TaxYear", out var text)
                && decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var year) ? (int?)(int)year : null)
            .OfType<int>()
            .Distinct()
            .Order();

    private static string Describe(ImportReport report, string companyPath)
    {
        var text = new StringWriter(CultureInfo.InvariantCulture);
        text.WriteLine($"Imported {report.Source} ({report.Layout}) into {Path.GetFullPath(companyPath)}");
        text.WriteLine("Rows read:");
        foreach (var (table, count) in report.RowsRead.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            text.WriteLine($"  {table}: {count}");
        }

        text.WriteLine("Rows loaded:");
        foreach (var (table, count) in report.RowsLoaded.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            text.WriteLine($"  {table}: {count}");
        }

        text.WriteLine($"Archived employees recreated: {report.ArchivedEmployees}");
        text.WriteLine($"IRP5 workspace years: {List(report.Irp5WorkspaceYears)}");
        text.WriteLine($"Tax rules years: {List(report.TaxRulesYears)}");
        Section(text, "Tax rules skipped", report.TaxRulesSkips);
        Section(text, "Unmapped", report.Unmapped);
        Section(text, "Warnings", report.Warnings);
        return text.ToString();
    }

    private static string List(IReadOnlyList<int> years) =>
        years.Count == 0 ? "none" : string.Join(", ", years.Select(y => y.ToString(CultureInfo.InvariantCulture)));

    private static void Section(TextWriter text, string title, IReadOnlyList<string> lines)
    {
        text.WriteLine($"{title}: {lines.Count}");
        foreach (string line in lines)
        {
            text.WriteLine("  " + line);
        }
    }
}
