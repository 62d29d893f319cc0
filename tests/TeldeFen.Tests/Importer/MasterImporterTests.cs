/*
 * Tests that the master importer maps a legacy backup's company, pay-cycle and employee rows into
 * a new company store and reports what it cannot map. The test writes a placeholder file for every
 * company file role into a temp folder and opens the folder as a legacy backup. An in-memory
 * reader supplies the table contents, so no Access file is parsed. The store is then checked with
 * raw SQL, and the report's warnings and unmapped lists are checked by substring.
 */
using Microsoft.Data.Sqlite;
using TeldeFen.Importer;
using TeldeFen.Store;
using Xunit;

namespace TeldeFen.Tests.Importer;

public sealed class MasterImporterTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder. Dispose deletes
    /// the folder with everything under it, company.db included.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("pa-masters-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>The seam IAccessReader.cs describes: legacy tables held in memory, keyed by file and table.</summary>
    private sealed class FakeReader(Dictionary<(string File, string Table), Dictionary<string, string>[]> tables) : IAccessReader
    {
        /// <summary>
        /// Only keys whose file matches the path exactly are listed. A path built with other casing
        /// or separators finds no tables.
        /// </summary>
        public IReadOnlyList<string> Tables(string accessFilePath) =>
            tables.Keys.Where(k => k.File == accessFilePath).Select(k => k.Table).ToList();

        /// <summary>
        /// A table not in the dictionary makes the indexer throw KeyNotFoundException rather than
        /// return zero.
        /// </summary>
        public long RowCount(string accessFilePath, string table) => tables[(accessFilePath, table)].Length;

        /// <summary>
        /// The columns are the union of every row's keys, in first-seen order. A table with no rows
        /// has no columns.
        /// </summary>
        public IReadOnlyList<string> Columns(string accessFilePath, string table) =>
            tables[(accessFilePath, table)].SelectMany(r => r.Keys).Distinct().ToList();

        public IEnumerable<IReadOnlyDictionary<string, string>> Rows(string accessFilePath, string table) =>
            tables[(accessFilePath, table)];
    }

    /// <summary>
    /// Legacy values are mapped, never guessed: a no-date sentinel becomes NULL with a warning, an
    /// unparseable date and a column the store lacks are reported unmapped, a TRUE word is a true flag, and
    /// a pay cycle the cycle table lacks is created from its text.
    /// </summary>
    [Fact]
    public void LoadMastersMapsLegacyRowsAndReportsWhatItCannot()
    {
        // Each role gets a file whose content is only the role name, so the backup finds its
        // files. The content is never parsed, because FakeReader serves the rows.
        foreach (string role in LegacyBackup.CompanyFileRoles)
        {
            File.WriteAllText(Path.Combine(_dir, role + ".pay"), role);
        }

        // The keys are built with the same Path.Combine as the files above, so FakeReader's
        // exact-match lookup finds them.
        string Pay(string role) => Path.Combine(_dir, role + ".pay");
        // The company row has a no-date sentinel and a TRUE flag. The cycle table holds only
        // Monthly, while the employee asks for Weekly, has a day-first birth date and has a Shoe
        // column the store lacks.
        var reader = new FakeReader(new()
        {
            [(Pay("Company"), "tblCompanies")] = [new() { ["ID"] = "1", ["CompanyName"] = "Acme", ["TaxYearStart"] = "0000-00-00 00:00:00", ["Combine4102"] = "TRUE" }],
            [(Pay("System"), "tblPayCycles")] = [new() { ["ID"] = "1", ["Type"] = "Monthly", ["PeriodPerAnnum"] = "12" }],
            [(Pay("Employee"), "tblEmployee")] = [new() { ["ID"] = "7", ["EmployeeNumber"] = "E7", ["PayPeriod"] = "Weekly", ["DateOfBirth"] = "31/12/1980", ["Shoe"] = "42" }],
        });

        using var backup = LegacyBackup.Open(_dir);
        using var store = CompanyStore.Open(Path.Combine(_dir, "company.db"));
        var report = MasterImporter.LoadMasters(backup, reader, store);

        Assert.Equal(LegacyLayout.CompanyFolder, report.Layout);
        // combine_4102 read back as 1 shows the TRUE word stored as an integer flag. The NULL
        // start date shows the sentinel was dropped.
        Assert.Equal((null as string, 1L), Scalar<(string?, long)>(store, "SELECT tax_year_start, combine_4102 FROM company", r => (r.IsDBNull(0) ? null : r.GetString(0), r.GetInt64(1))));
        // 52 periods shows a Weekly cycle was created rather than the employee being matched to
        // the Monthly row with 12. The JOIN also proves the employee is linked to the new cycle.
        Assert.Equal((null as string, 52L), Scalar<(string?, long)>(store,
            "SELECT e.date_of_birth, c.periods_per_annum FROM employee e JOIN pay_cycle c ON c.id = e.pay_cycle_id WHERE e.employee_number = 'E7'",
            r => (r.IsDBNull(0) ? null : r.GetString(0), r.GetInt64(1))));
        Assert.Contains(report.Warnings, w => w.Contains("no-date sentinel", StringComparison.Ordinal));
        Assert.Contains(report.Unmapped, u => u.Contains("unparseable date '31/12/1980'", StringComparison.Ordinal));
        Assert.Contains(report.Unmapped, u => u.Contains("column 'Shoe'", StringComparison.Ordinal));
    }

    /// <summary>
    /// Projects the first row of the query through the given function and fails the test if the
    /// query returns no row. The command and reader are disposed before returning.
    /// </summary>
    private static T Scalar<T>(CompanyStore store, string sql, Func<SqliteDataReader, T> read)
    {
        using var command = store.Connection.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        Assert.True(reader.Read());
        return read(reader);
    }
}
