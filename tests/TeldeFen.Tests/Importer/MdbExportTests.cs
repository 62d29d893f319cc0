using TeldeFen.Importer;
using Xunit;

namespace TeldeFen.Tests.Importer;

public sealed class MdbExportTests
{
    /// <summary>
    /// A warm cache serves mdb-export's bytes for a placeholder file mdbtools cannot open; the CSV is read
    /// as RFC 4180 (quoted text, doubled quotes, a line break inside quotes).
    /// </summary>
    [Fact]
    public void ReadsTablesColumnsAndRowsThroughTheFixtureCache()
    {
        var reader = new MdbExport(ImporterFixtures.Cache);
        string company = Path.Combine(ImporterFixtures.Delivery, "Company.pay");

        Assert.Equal(["tblCompanies"], reader.Tables(company));
        Assert.Equal(["ID", "CompanyName", "PhycicalAddress", "TaxYearStart", "TaxYearEnd", "PeriodMonth"], reader.Columns(company, "tblCompanies"));
        var row = Assert.Single(reader.ContentRows(company, "tblCompanies"));
        Assert.Equal("Fen \"Tools\" Ltd", row["CompanyName"]);
        Assert.Equal("1 Dyke Road\nFenton", row["PhycicalAddress"]);
        Assert.Equal("2025-03-01 00:00:00", row["TaxYearStart"]);
        Assert.Equal("1", row["PeriodMonth"]);
    }

    /// <summary>Without a cache entry the tool runs live; a file it cannot open is an error, not an empty table.</summary>
    [Fact]
    public void LiveReadOfAFileMdbtoolsCannotOpenFails()
    {
        string dir = Directory.CreateTempSubdirectory("pa-mdb-").FullName;
        try
        {
            string pay = Path.Combine(dir, "Company.pay");
            File.WriteAllText(pay, "not an Access file");
            var ex = Assert.ThrowsAny<Exception>(() => new MdbExport().Tables(pay));
            Assert.True(ex is IOException or InvalidOperationException);
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }
}
