namespace TeldeFen.Importer;

/// <summary>The physical layouts a Legacy file set can arrive in.</summary>
public enum LegacyLayout
{
    /// <summary>The seven-file layout.</summary>
    SevenFile,

    /// <summary>The six-file layout, with <c>Tax.pay</c> inside <c>Classic/Data</c>.</summary>
    SixFile,

    /// <summary>A bare folder of <c>.pay</c> files.</summary>
    FolderArchive,
}
