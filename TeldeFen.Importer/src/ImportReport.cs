namespace TeldeFen.Importer;

/// <summary>
/// Summary of one import run: what was read, what was declared
/// out of scope rather than silently discarded.
/// </summary>
/// <param name="Source">Path that was imported.</param>
/// <param name="Layout">Layout of the imported data.</param>
/// <param name="RowsRead">Rows read per source table-group.</param>
/// <param name="RowsLoaded">Rows loaded per source table-group (0 when nothing importable).</param>
/// <param name="Unmapped">Rows declared unmapped rather than loaded — nothing silently discarded.</param>
/// <param name="Warnings">Warnings raised during the import.</param>
/// <param name="ArchivedEmployees">Number of employees flagged inactive.</param>
public sealed record ImportReport(
    string Source,
    LegacyLayout Layout,
    IReadOnlyDictionary<string, long> RowsRead,
    IReadOnlyDictionary<string, long> RowsLoaded,
    IReadOnlyList<string> Unmapped,
    IReadOnlyList<string> Warnings,
    long ArchivedEmployees = 0)
{
    /// <summary>Tax years the run produced tax rules for; empty when none.</summary>
    public IReadOnlyList<int> TaxRulesYears { get; init; } = [];

    /// <summary>Tax-rule entries that were skipped; empty when none.</summary>
    public IReadOnlyList<string> TaxRulesSkips { get; init; } = [];

    /// <summary>Tax years of the workspaces found; empty when none.</summary>
    public IReadOnlyList<int> Irp5WorkspaceYears { get; init; } = [];
}
