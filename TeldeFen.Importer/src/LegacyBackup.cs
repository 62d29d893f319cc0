using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;
namespace TeldeFen.Importer;

/// <summary>
/// A legacy backup opened for reading.
///
/// Source is either a *backup folder* or its *zip* (§3: backups are delivered
/// as zip). A zip is extracted to a managed temporary directory; the directory
/// staying open for the life of this value is what lets the CSV streams
/// <see cref="MdbExport"/> reads outlive the open. Dispose it once the import
/// has run.
/// </summary>
/// <remarks>
/// "there is a backup of every single file, even the ones that do not get used in
/// production" — the build loads exactly the seven company files and nothing else.
/// </remarks>
public sealed class LegacyBackup : IDisposable
{
    public static readonly IReadOnlyList<string> CompanyFileRoles =
        ["Company", "Employee", "Payroll", "System", "Remind", "TASpec", "VintageDB"];

    /// <summary>The install-folder module files that belong to no company.</summary>
    private static readonly string[] InstallFileNames = ["db", "s", "c", "Link", "Tax", "TaxSpec", "PASSS"];

    private static readonly Regex DuplicateSuffix = new(@"\(\d+\)$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public const string ReasonInstallFolder = "install-folder file shared by all companies";
    public const string ReasonYearWorkspaceCopy = "IRP5 year workspace outside the company folder (period backup or sibling copy)";
    public const string ReasonCopy = "duplicate copy left by the legacy compact/backup step";
    public const string ReasonOutsideCompanyFolder = "company-named file outside the company folder (period backup or sibling copy)";
    public const string ReasonNotACompanyFile = "not one of the seven company files";

    private LegacyBackup(
        string source,
        LegacyLayout layout,
        IReadOnlyList<LegacyFile> files,
        IReadOnlyList<LegacyWorkspace> workspaces,
        IReadOnlyList<IgnoredFile> ignored,
        string? tempDir,
        string? sharedCodesFile = null)
    {
        Source = source;
        Layout = layout;
        Files = files;
        Workspaces = workspaces;
        Ignored = ignored;
        TempDir = tempDir;
        SharedCodesFile = sharedCodesFile;
    }

    /// <summary>The path that was opened — a backup folder or the archive it was zipped into.</summary>
    public string Source { get; }

    /// <summary>How <see cref="Files"/> relates to the company folder; see <see cref="LegacyLayout"/>.</summary>
    public LegacyLayout Layout { get; }

    public IReadOnlyList<LegacyFile> Files { get; }

    public IReadOnlyList<LegacyWorkspace> Workspaces { get; }

    public IReadOnlyList<IgnoredFile> Ignored { get; }

    /// <summary>
    /// The install folder's shared codes file (<c>c</c>), wherever it lies in the delivery,
    /// or <c>null</c>. The report names it.
    /// </summary>
    public string? SharedCodesFile { get; }

    /// <summary>Extraction directory for a zip source; <c>null</c> for a folder source.</summary>
    public string? TempDir { get; }

    public static LegacyBackup Open(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        string? tempDir = null;
        string dir;

        if (Directory.Exists(path))
        {
            dir = Path.GetFullPath(path);
        }
        else if (File.Exists(path))
        {
            // A fresh GUID-named directory per open, so two imports of the same zip never share or
            // clobber an extraction.
            tempDir = Path.Combine(Path.GetTempPath(), "pa-importer-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);

            try
            {
                ZipFile.ExtractToDirectory(path, tempDir);
            }
            catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or IOException)
            {
                // Removes the half-filled directory before rethrowing; no LegacyBackup exists yet
                // whose Dispose could clean it up.
                Directory.Delete(tempDir, recursive: true);
                throw new IOException($"'{path}' is not a readable legacy backup (zip) or company folder.", ex);
            }

            dir = tempDir;
        }
        else
        {
            throw new FileNotFoundException("Legacy backup not found.", path);
        }

        // The original path is passed on so Source names what the caller gave, not the temporary
        // extraction directory.
        return Open(path, dir, tempDir);
    }

    private static LegacyBackup Open(string path, string dir, string? tempDir)
    {
        // §3: a backup is the company folder itself, so its seven live at the top level of
        // what was delivered. Only when the folder lacks them do we look deeper — for exactly
        // one subfolder that has them. Two candidates means a delivery holds several
        // companies, which nobody imports as one company; choosing one would silently drop rows.
        string companyDir = CompanyDirectory(dir);

        // Directly held files and the whole tree are listed separately; a tree count above the
        // top-level count means the delivery has subfolders.
        IReadOnlyList<string> direct = PayFiles(dir, SearchOption.TopDirectoryOnly);
        IReadOnlyList<string> everything = PayFiles(dir, SearchOption.AllDirectories);
        // When the company folder is the root, the top-level listing is reused instead of
        // enumerating the same folder twice.
        IReadOnlyList<string> inCompany = companyDir == dir ? direct : PayFiles(companyDir, SearchOption.TopDirectoryOnly);

        List<LegacyFile> files = inCompany
            .Where(IsCompanyFile)
            .Select(p => new LegacyFile(Path.GetFileNameWithoutExtension(p), Path.GetFileName(p), p))
            .ToList();

        // Files in subfolders, or an install-folder database or numbered file at the top,
        // make the delivery a folder archive.
        bool hit = everything.Count > direct.Count;
        // A top-level "db" file or an all-digit name such as "2026" only appears when a whole
        // folder archive was delivered, not a bare company folder.
        bool installOrYearFile = direct.Any(p =>
            string.Equals(Path.GetFileNameWithoutExtension(p), "db", StringComparison.OrdinalIgnoreCase)
            || Path.GetFileNameWithoutExtension(p).All(char.IsDigit));
        // FolderArchive wins over everything; otherwise VintageDB among the company files marks a
        // real company folder, and without it the delivery is flat.
        var layout = hit || installOrYearFile
            ? LegacyLayout.FolderArchive
            : inCompany.Any(p => string.Equals(Path.GetFileNameWithoutExtension(p), "VintageDB", StringComparison.OrdinalIgnoreCase))
                ? LegacyLayout.CompanyFolder
                : LegacyLayout.FlatArchive;

        IReadOnlyList<string> workspaceCandidates = inCompany;
        // When the company folder is a subfolder, top-level files are still searched for
        // workspaces, so a year file left at the root is not lost.
        IReadOnlyList<string> orphan = companyDir == dir ? [] : direct;

        // Grouping by year keeps one workspace per tax year; since the lists are ordinally sorted,
        // First() is deterministic, and the company folder's copy comes before a root orphan.
        List<LegacyWorkspace> workspaces = workspaceCandidates.Concat(orphan)
            .Select(p => new { Path = p, Year = WorkspaceYear(p) })
            .Where(x => x.Year is not null)
            .GroupBy(x => x.Year!.Value)
            .Select(g => new LegacyWorkspace(g.Key, Path.GetFileName(g.First().Path), g.First().Path))
            .OrderBy(w => w.TaxYear)
            .ToList();

        // Ordinal set of everything loaded; any delivered file not in it is reported below as
        // ignored.
        var kept = new HashSet<string>(
            files.Select(f => f.ExtractedPath).Concat(workspaces.Select(w => w.ExtractedPath)),
            StringComparer.Ordinal);

        // Reported, never a silent drop: the build loads the seven company files and
        // nothing else (§5).
        var ignored = everything
            .Where(p => !kept.Contains(p))
            .Select(p => new IgnoredFile(Path.GetFileName(p), Path.GetRelativePath(dir, p), IgnoreReason(p)))
            .ToList();

        // The shared codes file of the install folder, wherever it lies in the delivery.
        string? sharedCodesFile = everything
            .Order(StringComparer.Ordinal)
            .FirstOrDefault(p => string.Equals(Path.GetFileNameWithoutExtension(p), "c", StringComparison.OrdinalIgnoreCase));

        return new LegacyBackup(Path.GetFullPath(path), layout, files, workspaces, ignored, tempDir, sharedCodesFile);
    }

    /// <summary>
    /// A year workspace is named by its 4-digit tax year (<c>2026.pay</c>), 1990–2100;
    /// any other name is no workspace.
    /// </summary>
    private static int? WorkspaceYear(string path)
    {
        string name = Path.GetFileNameWithoutExtension(path);
        // Length and ASCII-digit checks guard int.Parse from throwing; "0999" or "2101" fail the
        // range and are not workspaces.
        return name.Length == 4 && name.All(char.IsAsciiDigit) && int.Parse(name, CultureInfo.InvariantCulture) is >= 1990 and <= 2100
            ? int.Parse(name, CultureInfo.InvariantCulture)
            : null;
    }

    /// <summary>
    /// Names why a file is outside the seven: a company-named file outside the
    /// company folder first, then duplicate copies, then year workspaces outside
    /// the company folder, then the install folder shared by all companies, then
    /// anything else.
    /// </summary>
    private static string IgnoreReason(string path)
    {
        string name = Path.GetFileNameWithoutExtension(path);

        // Checked first: a file named like one of the seven that reached here was found outside
        // the company folder, whatever else its name says.
        if (IsCompanyFile(path))
        {
            return ReasonOutsideCompanyFolder;
        }

        // Names like "Payroll copy" or "Employee(2)" are caught here; the regex needs the
        // parenthesised number at the very end of the name.
        if (name.Contains("copy", StringComparison.OrdinalIgnoreCase) || DuplicateSuffix.IsMatch(name))
        {
            return ReasonCopy;
        }

        // Follows the copy check so "2026(1)" is reported as a copy, not as a workspace.
        if (WorkspaceYear(path) is not null)
        {
            return ReasonYearWorkspaceCopy;
        }

        if (InstallFileNames.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)))
        {
            return ReasonInstallFolder;
        }

        return ReasonNotACompanyFile;
    }

    private static bool IsCompanyFile(string path) =>
        CompanyFileRoles.Any(r => string.Equals(r, Path.GetFileNameWithoutExtension(path), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// How deep the search for the company folder goes. Bounded, so a pathological
    /// tree cannot stall the import.
    /// </summary>
    private const int MaxCompanySearchDepth = 8;

    private static string CompanyDirectory(string root)
    {
        if (HasCompanyFiles(root))
        {
            return root;
        }

        IReadOnlyList<string> candidates = FoldersWithCompanyFiles(root);
        // Zero or several candidates fall back to the root; then the company file list stays empty
        // rather than one company being chosen arbitrarily.
        return candidates.Count == 1 ? candidates[0] : root;
    }

    /// <summary>
    /// Breadth-first; stops as soon as a second folder holding company files turns up,
    /// since two mean there is no single company folder. Bounded by depth, not just by
    /// matches: a pathological tree of empty folders cannot stall the import.
    /// </summary>
    private static IReadOnlyList<string> FoldersWithCompanyFiles(string root)
    {
        var found = new List<string>();
        var pending = new Queue<(string Path, int Depth)>();
        pending.Enqueue((root, 0));

        while (pending.Count > 0)
        {
            var (current, depth) = pending.Dequeue();

            // Folders at the depth limit are not expanded, so at most 8 levels below the root are
            // inspected.
            if (depth >= MaxCompanySearchDepth)
            {
                continue;
            }

            foreach (string sub in Directory.GetDirectories(current))
            {
                if (HasCompanyFiles(sub))
                {
                    found.Add(sub);
                }

                pending.Enqueue((sub, depth + 1));
            }

            // Checked after each whole folder's children, so several siblings holding company
            // files can all be returned at once.
            if (found.Count > 1)
            {
                return found;
            }
        }

        return found;
    }

    private static bool HasCompanyFiles(string dir) => PayFiles(dir, SearchOption.TopDirectoryOnly).Any(IsCompanyFile);

    private static IReadOnlyList<string> PayFiles(string dir, SearchOption option) =>
        new[] { "*.pay", "*.Pay", "*.PAY" }
            .SelectMany(pattern => Directory.EnumerateFiles(dir, pattern, option))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(p => p, StringComparer.Ordinal)
            .ToList();

    public void Dispose()
    {
        // Only a zip source owns a temporary directory; a folder source is never deleted. Calling
        // Dispose twice is harmless.
        if (TempDir is not null && Directory.Exists(TempDir))
        {
            Directory.Delete(TempDir, recursive: true);
        }
    }
}
