namespace TeldeFen.Importer;

/// <summary>
/// An optional streaming seam beside <see cref="IAccessReader"/> for exporting a table's rows.
/// </summary>
public interface IAccessRowStreamer
{
    /// <summary>Returns the rows of <paramref name="table"/> as column-name to raw-value dictionaries.</summary>
    IEnumerable<IReadOnlyDictionary<string, string>> ExportRows(string accessFilePath, string table);
}
