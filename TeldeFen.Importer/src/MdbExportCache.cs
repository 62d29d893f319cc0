using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace TeldeFen.Importer;

/// <summary>
/// A shared, read-once cache of the bytes <see cref="MdbExport"/> captures from
/// the export tool — the CSV of one table, or a file's table list. Meant for test
/// fixtures: production reads are live, because cached payroll data would be a
/// liability and never a speedup where reads happen once.
///
/// Enabled by the <see cref="EnvironmentVariable"/> environment variable: set
/// that to a directory and the import tests persist each stream there, keyed by
/// the tool's version, the file's SHA-256 and the table name; a warm run reads
/// the bytes back and passes them through instead of running the export. Warm
/// is not free — SHA-256 of every opened file still stands in for *where the
/// bytes came from*: a changed file is a miss with a new key.
/// </summary>
/// <remarks>
/// Only what the tool printed is cached, never what the build decided from it:
/// column mapping, row validation, duplicate and orphan handling re-run on every
/// warm read.
/// </remarks>
public sealed class MdbExportCache
{
    /// <summary>The fixture switch: a directory path enables the cache.</summary>
    public const string EnvironmentVariable = "PA_FIXTURE_CACHE";

    /// <summary>
    /// The entry layout is part of the key. Bumping this orphans every existing
    /// entry instead of reading a stream written a different way — the tool's
    /// version cannot supply this, because a rebuilt <c>mdb-export</c> behind the
    /// same version string must not keep serving old bytes.
    /// </summary>
    private const string Format = "v1";

    /// <summary>File SHA-256 by path and (length, write time): unchanged ⇒ same digest.</summary>
    private static readonly ConcurrentDictionary<string, (long Length, DateTime WriteUtc, string Digest)> HashMemo = new(StringComparer.Ordinal);

    /// <summary>
    /// Spawned at most once and kept for the process lifetime.
    /// </summary>
    private static readonly Lazy<string> ToolVersion = new(ReadToolVersion);

    public MdbExportCache(string rootDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootDirectory);
        // Made absolute once so entry paths stay fixed if the working directory changes later.
        RootDirectory = Path.GetFullPath(rootDirectory);
    }

    public string RootDirectory { get; }

    /// <summary>The cache configured by <see cref="EnvironmentVariable"/>, or null.</summary>
    public static MdbExportCache? FromEnvironment()
    {
        string? value = Environment.GetEnvironmentVariable(EnvironmentVariable);
        // Unset, empty or whitespace-only leaves the cache off and reads stay live.
        return string.IsNullOrWhiteSpace(value) ? null : new MdbExportCache(value);
    }

    /// <summary>
    /// The directory that holds a given file's entries: the tool's version and the
    /// file's digest are literally part of the path, so every write lands under
    /// "this exact version × this exact file".
    /// </summary>
    public string EntryDirectory(string accessFilePath) =>
        Path.Combine(RootDirectory, $"{Format}-{ToolVersion.Value}", FileSha256(accessFilePath));

    /// <summary>
    /// The full path of one capture: <c>export-&lt;safe table&gt;.csv</c> or
    /// <c>tables.txt</c> inside <see cref="EntryDirectory"/>. Exposed so tests can
    /// seed a warm run byte for byte in the exact shape a real capture wrote.
    /// </summary>
    public string EntryPath(string accessFilePath, string kind, string? table = null)
    {
        string name = table is null ? kind : $"{kind}-{SafeTableName(table)}";
        // Only the "export" kind gets ".csv"; any other kind, such as "tables", is written as
        // ".txt".
        return Path.Combine(EntryDirectory(accessFilePath), name + (kind == "export" ? ".csv" : ".txt"));
    }

    /// <summary>
    /// Returns the entry's path, producing it first when absent — the one place an
    /// entry is ever <i>written</i>, so the layout is the class's business and not
    /// the caller's. <paramref name="produce"/> is a stream consumer rather than a
    /// buffer so that capture never has to hold a whole table in memory (T-PERF6).
    /// </summary>
    /// <remarks>
    /// Writes go to a temporary sibling, then <see cref="File.Move(string, string, bool)"/>
    /// into place: a concurrent reader — including a parallel test — sees the old
    /// state or the finished file, never a torn one. The move is not overwrite-allowed:
    /// the only way its target can appear between our check and the move is a *peer
    /// capture of the same key* having won the race, and that winner's bytes are the
    /// same bytes — the key carries their digest. Overwriting would instead race a
    /// reader that has just opened that very path.
    /// </remarks>
    public string GetOrAdd(string accessFilePath, string kind, string? table, Action<Stream> produce)
    {
        ArgumentNullException.ThrowIfNull(produce);

        string target = EntryPath(accessFilePath, kind, table);

        // An existing entry is returned without being reread or checked; its key already ties it
        // to the file's content.
        if (File.Exists(target))
        {
            return target;
        }

        string directory = Path.GetDirectoryName(target)!;
        Directory.CreateDirectory(directory);

        // Dot-prefixed and unique: never enumerated, never parseable as an entry name.
        string temp = Path.Combine(directory, "." + Path.GetFileName(target) + "." + Guid.NewGuid().ToString("N") + ".tmp");

        try
        {
            // CreateNew with a GUID name guarantees this writer owns the temp file alone.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                produce(stream);
            }

            // Sealed read-only before it appears under its final name.
            MakeReadOnly(temp);
            try
            {
                // Move is within one directory, so the entry appears under its final name all at
                // once.
                File.Move(temp, target, overwrite: false);
            }
            // A peer won the race with the same bytes (see the remarks): use its file.
            catch (IOException) when (File.Exists(target))
            {
            }
        }
        finally
        {
            // Cleans up if produce throws or a peer won; after a successful move the temp name no
            // longer exists.
            if (File.Exists(temp))
            {
                File.SetAttributes(temp, FileAttributes.Normal);
                File.Delete(temp);
            }
        }

        return target;
    }

    /// <summary>
    /// Marks an entry read-only: the read-only attribute on Windows, read-only
    /// permission bits for user, group and others elsewhere.
    /// </summary>
    private static void MakeReadOnly(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.ReadOnly);
        }
        else
        {
            // Replaces the whole mode, so every write bit is removed and entries become read-only
            // for all.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.GroupRead | UnixFileMode.OtherRead);
        }
    }

    /// <summary>
    /// SHA-256 of an Access file's bytes, memoised by path and (length, write time):
    /// an unchanged file is not rehashed. The hash names the bytes by their content.
    /// </summary>
    public static string FileSha256(string accessFilePath)
    {
        string full = Path.GetFullPath(accessFilePath);

        var info = new FileInfo(full);

        if (!info.Exists)
        {
            throw new FileNotFoundException("Access file not found.", full);
        }

        // Length and write time must both match; a file rewritten in place with the same size and
        // timestamp would still give its old digest.
        if (HashMemo.TryGetValue(full, out var memo) && memo.Length == info.Length && memo.WriteUtc == info.LastWriteTimeUtc)
        {
            return memo.Digest;
        }

        using var stream = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read);

        // Lower-case hex, 64 characters, used as a directory name.
        string digest = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();

        HashMemo[full] = (info.Length, info.LastWriteTimeUtc, digest);
        return digest;
    }

    /// <summary>
    /// A table name made path-safe ('_' per disallowed char) + a digest of
    /// the <i>original</i> name, so <c>Foo.Bar</c> and <c>Foo_Bar</c> are different
    /// entries.
    /// </summary>
    public static string SafeTableName(string table)
    {
        ArgumentNullException.ThrowIfNull(table);

        var safe = new StringBuilder(table.Length);
        foreach (char c in table)
        {
            safe.Append(char.IsAsciiLetterOrDigit(c) || c == '_' ? c : '_');
        }

        // Eight hex digits of the original name's hash keep names distinct after every disallowed
        // character collapses to '_'.
        string digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(table))).Substring(0, 8).ToLowerInvariant();
        return safe + "-" + digest;
    }

    private static string ReadToolVersion()
    {
        try
        {
            using Process? p = Process.Start(new ProcessStartInfo("mdb-export")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                ArgumentList = { "--version" }
            });

            if (p is null)
            {
                return "unknown";
            }

            // Both streams are read to the end before waiting so a full pipe cannot block the
            // child; stderr is included because some builds print the version there.
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();

            // "mdb-export version 1.0.0": the last whitespace token is the version;
            // only its letters, digits and dots are kept, and a leading 'v' is dropped.
            string token = output.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "unknown";
            string id = new string(token.Where(c => char.IsAsciiLetterOrDigit(c) || c == '.').ToArray()).TrimStart('v', 'V');
            // Any failure or empty token yields "unknown", so all such runs share one cache
            // namespace.
            return id.Length == 0 ? "unknown" : id;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            return "unknown";
        }
    }
}
