using System.Text.Json;

namespace TeldeFen.App;

/// <summary>
/// The shell's recent list and the backup and export folders remembered against each file —
/// a per-user, all-companies record under %APPDATA%\TeldeFen.
/// </summary>
public sealed class RecentFilesStore
{
    /// <summary>The most files the recent list keeps.</summary>
    public const int MaxEntries = 10;

    /// <summary>
    /// One file holds the recent list and both folder maps, so every write must carry all three
    /// parts.
    /// </summary>
    private readonly string _path;

    /// <param name="path">Overridden by tests; defaults to %APPDATA%\TeldeFen\recent.json.</param>
    public RecentFilesStore(string? path = null) => _path = path ?? DefaultPath();

    /// <summary>The per-user, all-companies place the recent record lives at.</summary>
    public static string DefaultPath()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "TeldeFen", "recent.json");

    /// <summary>Most recent first; empty when nothing has been recorded yet.</summary>
    public IReadOnlyList<string> Load()
    {
        string json;
        // An unreadable file reads as an empty list, so the shell still starts.
        try
        {
            if (!File.Exists(_path))
                return Array.Empty<string>();
            json = File.ReadAllText(_path);
        }
        catch (IOException) { return Array.Empty<string>(); }
        catch (UnauthorizedAccessException) { return Array.Empty<string>(); }

        try
        {
            var found = JsonSerializer.Deserialize<RecentFilesFile>(json)?.Recent;
            // Blank entries are dropped, so a hand-edited file cannot put empty paths in the list.
            return found is null ? Array.Empty<string>() : found.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        }
        catch (JsonException) { return Array.Empty<string>(); }
    }

    /// <summary>The backup folder remembered for the company file, or null.</summary>
    /// <remarks>
    /// A remembered folder may no longer exist, and that is judged by the caller, not here:
    /// the lookup does not test the disk.
    /// </remarks>
    public string? BackupFolderFor(string companyDbPath)
    {
        // GetFullPath throws on a blank path, so the argument is checked first with a clearer
        // error.
        ArgumentException.ThrowIfNullOrWhiteSpace(companyDbPath);
        string full = Path.GetFullPath(companyDbPath);
        // A missing key gives the default pair, whose Value is null.
        return Folders(static f => f.BackupFolders)
            .FirstOrDefault(kvp => KeyEquals(kvp.Key, full)).Value;
    }

    /// <summary>Remembers the backup folder against the company file, so each company keeps its own.</summary>
    public void SetBackupFolder(string companyDbPath, string folder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(companyDbPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        // Only the backup map is loaded here; Write takes the recent list and the export map from
        // disk.
        var folders = Folders(static p => p.BackupFolders);
        string full = Path.GetFullPath(companyDbPath);
        // The folder is stored as a full path, so a relative one is fixed against the current
        // directory now.
        folders[full] = Path.GetFullPath(folder.Trim());
        Write(folders: folders);
    }

    /// <summary>The folder the company's exports last went to; remembered apart from the backup one.</summary>
    public string? ExportFolderFor(string companyDbPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(companyDbPath);
        string full = Path.GetFullPath(companyDbPath);
        return Folders(static f => f.ExportFolders).FirstOrDefault(f => KeyEquals(f.Key, full)).Value;
    }

    /// <summary>Remembers the export folder, keeping whatever backup folder the company is already using.</summary>
    public void SetExportFolder(string companyDbPath, string folder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(companyDbPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        // Only the export map is passed on, so the backup map on disk stays as it is.
        var folders = Folders(static p => p.ExportFolders);
        string full = Path.GetFullPath(companyDbPath);
        folders[full] = Path.GetFullPath(folder.Trim());
        Write(exports: folders);
    }

    /// <summary>
    /// Either of the two folder lists from disk, an empty one when there is nothing to read.
    /// The comparer is ordinal.
    /// </summary>
    private Dictionary<string, string> Folders(Func<RecentFilesFile, Dictionary<string, string>?> pick)
    {
        // Ordinal keys mean paths that differ only in letter case are stored as separate entries.
        Dictionary<string, string> Empty() => new(StringComparer.Ordinal);
        try
        {
            if (!File.Exists(_path))
                return Empty();
            var file = JsonSerializer.Deserialize<RecentFilesFile>(File.ReadAllText(_path));
            // A file without this map, or with JSON null, gives an empty map rather than null.
            return file is null ? Empty() : pick(file) ?? Empty();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return Empty();
        }
    }

    /// <summary>
    /// Whether a stored key names the company file, either as written or after
    /// <see cref="Path.GetFullPath"/>.
    /// </summary>
    private static bool KeyEquals(string stored, string full)
        => string.Equals(stored, full, StringComparison.Ordinal)
            || string.Equals(Path.GetFullPath(stored), full, StringComparison.Ordinal);

    /// <summary>Most recent first, no duplicates (compared after <see cref="Path.GetFullPath"/>), capped at ten.</summary>
    public void Add(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        string full = Path.GetFullPath(path);
        var next = new List<string> { full };
        // Duplicates are compared as full paths, so "a.db" and its full path count as one entry.
        next.AddRange(Load().Where(p => !string.Equals(Path.GetFullPath(p), full, StringComparison.Ordinal)));
        // The new file is first, so trimming drops the oldest: 11 entries become 10.
        if (next.Count > MaxEntries)
            next.RemoveRange(MaxEntries, next.Count - MaxEntries);
        Write(recent: next);
    }

    /// <summary>
    /// Writes the record, taking from disk whichever part is not given; an empty folder list
    /// is left out.
    /// </summary>
    private void Write(List<string>? recent = null,
        Dictionary<string, string>? folders = null, Dictionary<string, string>? exports = null)
    {
        // Each part not given is read again from disk, so a caller changing one part keeps the
        // other two.
        recent ??= Load().ToList();
        folders ??= Folders(static p => p.BackupFolders);
        exports ??= Folders(static p => p.ExportFolders);
        // The folder is created on first write; a bare file name has no directory part.
        string? dir = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        File.WriteAllText(_path, JsonSerializer.Serialize(
            new RecentFilesFile(recent, folders.Count > 0 ? folders : null, exports.Count > 0 ? exports : null), WriteOptions));
    }

    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    private sealed record RecentFilesFile(
        List<string>? Recent,
        Dictionary<string, string>? BackupFolders,
        Dictionary<string, string>? ExportFolders);
}
