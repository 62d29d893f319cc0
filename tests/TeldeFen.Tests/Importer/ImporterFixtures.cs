using TeldeFen.Importer;

namespace TeldeFen.Tests.Importer;

/// <summary>
/// The checked-in delivery (placeholder .pay files) and the CSV that mdb-export would print for them,
/// seeded once per run into the fixture cache that <see cref="MdbExport"/> reads (PA_FIXTURE_CACHE),
/// since no program here writes Access files.
/// </summary>
internal static class ImporterFixtures
{
    private static readonly string Root = Path.Combine(AppContext.BaseDirectory, "Importer", "Fixtures");

    private static readonly Lazy<MdbExportCache> Seeded = new(Seed);

    public static string Delivery => Path.Combine(Root, "delivery");

    /// <summary>The seeded cache, also set as PA_FIXTURE_CACHE for the pa program.</summary>
    public static MdbExportCache Cache => Seeded.Value;

    /// <summary>csv/&lt;File&gt;.tables.txt is that file's table list, csv/&lt;File&gt;.&lt;table&gt;.csv a table's export.</summary>
    private static MdbExportCache Seed()
    {
        string dir = Path.Combine(AppContext.BaseDirectory, "importer-fixture-cache");
        if (Directory.Exists(dir))
        {
            Directory.Delete(dir, recursive: true);
        }

        var cache = new MdbExportCache(dir);
        foreach (string csv in Directory.GetFiles(Path.Combine(Root, "csv")))
        {
            string[] name = Path.GetFileName(csv).Split('.');
            string pay = Path.Combine(Delivery, name[0] + ".pay");
            string entry = name[1] == "tables" ? cache.EntryPath(pay, "tables") : cache.EntryPath(pay, "export", name[1]);
            Directory.CreateDirectory(Path.GetDirectoryName(entry)!);
            File.Copy(csv, entry);
        }

        Environment.SetEnvironmentVariable(MdbExportCache.EnvironmentVariable, dir);
        return cache;
    }
}
