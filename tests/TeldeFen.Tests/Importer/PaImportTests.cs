using System.IO.Compression;
using TeldeFen.Engine;
using TeldeFen.Importer;
using TeldeFen.Pa;
using TeldeFen.Store;
using TeldeFen.TaxRules;
using Xunit;

namespace TeldeFen.Tests.Importer;

/// <summary>`pa import` run in-process on the checked-in delivery, its .pay files read through the fixture cache.</summary>
public sealed class PaImportTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("pa-import-").FullName;

    public PaImportTests() => _ = ImporterFixtures.Cache;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private (int Exit, string Output, string Error) Pa(params string[] args)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        int exit = Program.Run(args, output, error);
        return (exit, output.ToString(), error.ToString());
    }

    /// <summary>
    /// A folder delivery gives a company file with its company and employees, the shipped rules for 2025
    /// and 2026, and from Tax.pay the year no shipped document covers (2024, its UIF ceiling in rand) while
    /// the year the loader refuses (2023, an inverted bracket) is reported.
    /// </summary>
    [Fact]
    public void ImportsAFolderDeliveryWithTaxRules()
    {
        string db = Path.Combine(_dir, "company.db");
        var (exit, output, error) = Pa("import", ImporterFixtures.Delivery, db);

        Assert.True(exit == 0, error);
        Assert.Contains("Tax rules years: 2024, 2025, 2026", output);
        Assert.Contains("2023: ", output);
        using var store = CompanyStore.OpenReadOnly(db);
        Assert.Equal(["Fen \"Tools\" Ltd"], Texts(store, "SELECT name FROM company"));
        Assert.Equal(["E001 Mokoena", "E002 van Wyk"], Texts(store, "SELECT employee_number || ' ' || last_name FROM employee ORDER BY employee_number"));
        Assert.Equal(["2024 ", "2025 ", "2026 "], Texts(store, "SELECT tax_year || ' ' || key_id FROM tax_rules ORDER BY tax_year"));
        var shipped = TaxTablesStore.Load(store, new TaxYear(2025));
        Assert.Equal(7, shipped.Brackets.Count);
        Assert.Equal(17_712m, shipped.UifMonthlyCeiling);
        Assert.Equal(17_712m, TaxTablesStore.Load(store, new TaxYear(2024)).UifMonthlyCeiling);
        Assert.Throws<MissingTaxYearException>(() => TaxTablesStore.Load(store, new TaxYear(2023)));
    }

    /// <summary>
    /// A pay run on the imported company: the imported template lines initialise, the shipped 2026 rules
    /// tax them, and the period is accepted. E001 earns R30 000 a month, so her PAYE is a twelfth of
    /// 42 678 + 26 % of (360 000 - 237 101) less the primary rebate; E002, 65 with R10 000, pays none.
    /// </summary>
    [Fact]
    public void AnImportedCompanyRunsItsPayPeriod()
    {
        string db = Path.Combine(_dir, "company.db");
        Assert.Equal(0, Pa("import", ImporterFixtures.Delivery, db).Exit);
        using var store = CompanyStore.Open(db);
        var payDate = (long)Convert.ToInt64(Texts(store, "SELECT id FROM pay_date")[0], System.Globalization.CultureInfo.InvariantCulture);

        TeldeFen.Core.PayRun.Initialise(store, payDate);
        TeldeFen.Core.PayRun.TaxRun(store, payDate);
        TeldeFen.Core.PayRun.Accept(store, payDate, Path.Combine(_dir, "periods"));
        Assert.Equal(["1"], Texts(store, "SELECT period_closed FROM pay_date"));

        Assert.Equal(["E001 4783.06", "E002 0"], Texts(store, """
            SELECT e.employee_number || ' ' || l.total FROM payroll_line l JOIN employee e ON e.id = l.employee_id
            WHERE l.description = 'PAYE' ORDER BY e.employee_number
            """));
    }

    /// <summary>The same delivery as a zip, into a company file encrypted with a passphrase from the environment.</summary>
    [Fact]
    public void ImportsAZipDeliveryIntoAnEncryptedFile()
    {
        string zip = Path.Combine(_dir, "backup.zip");
        ZipFile.CreateFromDirectory(ImporterFixtures.Delivery, zip);
        string db = Path.Combine(_dir, "company.db");
        Environment.SetEnvironmentVariable("PA_TEST_KEY", "fen-key");

        var (exit, _, error) = Pa("import", zip, db, "--passphrase-env", "PA_TEST_KEY");

        Assert.True(exit == 0, error);
        Assert.True(CompanyStore.IsEncryptedFile(db));
        using var store = CompanyStore.OpenReadOnly(db, "fen-key");
        Assert.Equal(["2"], Texts(store, "SELECT count(*) FROM employee"));
        Assert.Equal(["2024", "2025", "2026"], Texts(store, "SELECT tax_year FROM tax_rules ORDER BY tax_year"));
    }

    /// <summary>A backup path that does not exist is refused with a plain message, before any company file is made.</summary>
    [Fact]
    public void RefusesAMissingBackup()
    {
        string db = Path.Combine(_dir, "company.db");
        var (exit, _, error) = Pa("import", Path.Combine(_dir, "nowhere"), db);

        Assert.Equal(1, exit);
        Assert.StartsWith("pa import: Legacy backup not found.", error);
        Assert.False(File.Exists(db));
    }

    private static List<string> Texts(CompanyStore store, string sql)
    {
        using var command = store.Connection.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var texts = new List<string>();
        while (reader.Read())
        {
            texts.Add(Convert.ToString(reader.GetValue(0), System.Globalization.CultureInfo.InvariantCulture)!);
        }

        return texts;
    }
}
