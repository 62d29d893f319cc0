using System.Text.RegularExpressions;

namespace TeldeFen.Importer;

/// <summary>
/// Declares which accountant table-groups map to which persistence surface.
/// </summary>
public static class ImportPolicy
{
    /// <summary>The persisted table-groups of the accountant layout and the tables each one holds.</summary>
    public static readonly IReadOnlyDictionary<string, string[]> AccountantTables = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
    {
        ["Company"] = ["tblCompanies"],
        ["System"] = ["tblPayCycles", "tblEarnings", "tblDeductions", "tblCompanyContributions"],
        ["Employee"] = ["tblEmployee", "tblEmployeeEarnings", "tblEmployeeDeductions"],
        ["Payroll"] = ["tblPayDates", "tblPayRoll", "tblPayRollDetailEarnings", "tblPayRollDetailDeductions", "tblPayRollDetailTAX", "tblPayrollTaxRun", "tblTTLS", "tblPayRollMedicalTaxCredit"],
    };

    /// <summary>
    /// Returns the report's unmapped entries that name one of the
    /// accountant tables listed in <see cref="AccountantTables"/>.
    /// </summary>
    public static IReadOnlyList<string> AccountantUnmapped(ImportReport report)
    {
        // A null report throws here. The pattern is then rebuilt and compiled on every call, since
        // AccountantTables is read again each time.
        ArgumentNullException.ThrowIfNull(report);
        // Word-boundary per-table matching so an exact-name probe
        // ("tblCompanyContributions" vs "tblCompanyContribution")
        // can't silently drop the table from the unmapped list.
        var any = new System.Text.RegularExpressions.Regex(
            @"\b(" + string.Join("|", AccountantTables.Values.SelectMany(t => t).Select(System.Text.RegularExpressions.Regex.Escape)) + @")\b",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase
                | System.Text.RegularExpressions.RegexOptions.Compiled
                | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        // Keeps only unmapped entries that contain an accountant table name as a whole word,
        // ignoring case. An entry naming a table from another layout, or only a longer name that
        // starts with one of these, is left out. An empty Unmapped list yields an empty result.
        return report.Unmapped.Where(u => any.IsMatch(u)).ToList();
    }
}
