namespace TeldeFen.Importer;

/// <summary>The physical layouts a Legacy file set can arrive in.</summary>
public enum LegacyLayout
{
    /// <summary>A company folder: the seven company files with VintageDB among them.</summary>
    CompanyFolder,

    /// <summary>The company files without VintageDB, flat in one folder.</summary>
    FlatArchive,

    /// <summary>A bare folder of <c>.pay</c> files.</summary>
    FolderArchive,
}
