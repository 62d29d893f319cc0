namespace TeldeFen.Importer;

/// <summary>
/// The seam between the importer and a Legacy database file, so the mapping logic can be exercised
/// with an in-memory fake instead of a real Legacy <c>.pay</c> file.
/// </summary>
public interface IAccessReader
{
    /// <summary>Lists the user tables in the file.</summary>
    IReadOnlyList<string> Tables(string accessFilePath);

    /// <summary>Counts the rows in a table.</summary>
    long RowCount(string accessFilePath, string table);

    /// <summary>
    /// Lists a table's column names in their declared left-to-right order. A source with no columns
    /// yields an empty list.
    /// </summary>
    IReadOnlyList<string> Columns(string accessFilePath, string table);

    /// <summary>Reads every row of a table as a column-name to raw-value dictionary.</summary>
    IEnumerable<IReadOnlyDictionary<string, string>> Rows(string accessFilePath, string table);
}
