using System.Globalization;
using TeldeFen.Engine;
using TeldeFen.Importer;
using TeldeFen.Store;

namespace TeldeFen.TaxRules;

/// <summary>
/// The tax rules held in a company file's <c>tax_rules</c> table (Migrations v15), one document per
/// tax year.
/// </summary>
public static class TaxTablesStore
{
    /// <summary>The tables of one tax year.</summary>
    /// <exception cref="MissingTaxYearException">The file holds no rules for that year.</exception>
    public static TaxTables Load(CompanyStore store, TaxYear year)
    {
        ArgumentNullException.ThrowIfNull(store);
        using var command = store.Connection.CreateCommand();
        command.CommandText = "SELECT document FROM tax_rules WHERE tax_year = $year";
        command.Parameters.AddWithValue("$year", year.EndingYear);
        if (command.ExecuteScalar() is not string document)
        {
            throw new MissingTaxYearException(FormattableString.Invariant(
                $"The company file has no tax rules for tax year {year} (TaxYear = {year.EndingYear})."));
        }

        return TaxRulesFile.Parse(document).ToTaxTables();
    }

    /// <summary>
    /// Where the documents the program ships lie: docs/taxrules beside the program, copied to the output
    /// by the build.
    /// </summary>
    public static string ShippedDirectory => Path.Combine(AppContext.BaseDirectory, "docs", "taxrules");

    /// <summary>
    /// Writes every shipped document (<c>*.taxrules.json</c>) into the file, unsigned (key id ''), so a
    /// pay run finds the rules of those years; returns the years written, in order.
    /// </summary>
    public static IReadOnlyList<int> SaveShipped(CompanyStore store)
    {
        var years = new List<int>();
        foreach (string path in Directory.EnumerateFiles(ShippedDirectory, "*.taxrules.json").Order(StringComparer.Ordinal))
        {
            var rules = TaxRulesFile.Parse(File.ReadAllText(path));
            Save(store, rules);
            years.Add(rules.TaxYear);
        }

        return years;
    }

    /// <summary>
    /// Writes one year's document, replacing the row of that year. <paramref name="keyId"/> is the
    /// signing key id, or '' for a document loaded without a signature.
    /// </summary>
    public static void Save(CompanyStore store, TaxRulesFile rules, string keyId = "")
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(rules);
        using var command = store.Connection.CreateCommand();
        command.CommandText = """
            INSERT INTO tax_rules (tax_year, schema_version, key_id, document, loaded_utc)
            VALUES ($year, $schema, $key, $document, $loaded)
            ON CONFLICT (tax_year) DO UPDATE SET schema_version = excluded.schema_version,
                key_id = excluded.key_id, document = excluded.document, loaded_utc = excluded.loaded_utc
            """;
        command.Parameters.AddWithValue("$year", rules.TaxYear);
        command.Parameters.AddWithValue("$schema", rules.SchemaVersion);
        command.Parameters.AddWithValue("$key", keyId);
        command.Parameters.AddWithValue("$document", rules.ToJson());
        command.Parameters.AddWithValue("$loaded", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        command.ExecuteNonQuery();
    }
}
