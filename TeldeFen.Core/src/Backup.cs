using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using TeldeFen.Store;

namespace TeldeFen.Core;

/// <summary>
/// The backup / restore payroll command (<c>pa backup</c> / <c>pa restore</c>). A backup is a
/// snapshot of a company SQLite file taken through the store's <c>BackupTo</c>, written beside a
/// manifest (schema version, producing app version, SHA-256, creation time); a restore refuses on
/// a hash mismatch, on a backup written by a *newer* app, and never silently overwrites an
/// existing data file.
/// </summary>
/// <remarks>
/// <para>Exit codes (both verbs alike): <c>0</c> the snapshot is written (backup) / the company
/// file is written and verified (restore). <c>1</c> a payroll refusal &#x2014; a missing company file
/// or an encrypted file with no <c>--passphrase-env</c> (backup), a backup that already exists
/// (backup), a hash-mismatched backup, a backup written by a newer application, a missing
/// manifest, or an existing company file (restore) &#x2014; or the snapshot / copy failed (an IO or
/// SQLite error).
/// </para>
/// </remarks>
public static class Backup
{
    private const int Ok = 0;
    private const int Failed = 1;

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>The operator-readable manifest written beside a backup snapshot: the file's schema
    /// version, the producing app version, its SHA-256, and when it was taken.</summary>
    public sealed record Manifest(
        [property: System.Text.Json.Serialization.JsonPropertyName("schemaVersion")] int SchemaVersion,
        [property: System.Text.Json.Serialization.JsonPropertyName("appVersion")] string AppVersion,
        [property: System.Text.Json.Serialization.JsonPropertyName("sha256")] string Sha256,
        [property: System.Text.Json.Serialization.JsonPropertyName("createdUtc")] string CreatedUtc);

    /// <summary>
    /// The manifest path for a backup file: the same path with the extension replaced by
    /// <c>.manifest.json</c>.
    /// </summary>
    public static string ManifestPath(string backupFile)
        => Path.ChangeExtension(backupFile, ".manifest.json");

    /// <summary>The application version the manifest records &#x2014; the assembly's informational version
    /// with any source-revision suffix (<c>+sha</c>) trimmed, falling back to the assembly version.</summary>
    public static string AppVersion
    {
        get
        {
            var informational = typeof(Backup).Assembly
                .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), inherit: false)
                .OfType<AssemblyInformationalVersionAttribute>()
                .FirstOrDefault()?.InformationalVersion;
            if (string.IsNullOrEmpty(informational))
            {
                // ToString(3) keeps major.minor.build. It throws if the assembly version has fewer
                // than three parts, which the "0.0.0" fallback does not cover.
                return typeof(Backup).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
            }
            // The suffix after the first '+' is dropped, so "1.4.2+abc123" records "1.4.2".
            var plus = informational.IndexOf('+', StringComparison.Ordinal);
            return plus < 0 ? informational : informational[..plus];
        }
    }

    /// <summary>
    /// Take a snapshot of a company file to a new file in <paramref name="outDir"/> (named
    /// after the file, extension preserved). An encrypted file is opened with the passphrase. A
    /// manifest (<see cref="Manifest"/>) is written beside the file.
    /// </summary>
    public static int Run(string companyDbPath, string outDir, TextWriter stdout, TextWriter stderr,
        string? passphrase = null)
    {
        ArgumentNullException.ThrowIfNull(stdout);
        ArgumentNullException.ThrowIfNull(stderr);

        if (!File.Exists(companyDbPath))
        {
            stderr.WriteLine("pa backup failed: company file not found: " + companyDbPath);
            return Failed;
        }
        // Only an encrypted file with no passphrase is refused here. A wrong passphrase surfaces
        // later as WrongPassphraseException, which the catch below reports.
        if (passphrase is null && CompanyStore.IsEncryptedFile(companyDbPath))
        {
            stderr.WriteLine("pa backup failed: the company file is encrypted; pass --passphrase-env <VAR> "
                + "so the snapshot can be taken (the copy stays encrypted).");
            return Failed;
        }
        // The snapshot keeps the source file name. Two company files with the same name backed up
        // to one outDir therefore collide, and the second is refused.
        var backupFile = Path.Combine(outDir, Path.GetFileName(companyDbPath));
        var manifestFile = ManifestPath(backupFile);
        int schemaVersion;
        Manifest manifest;
        try
        {
            Directory.CreateDirectory(outDir);
            // The check comes after CreateDirectory so that an existing backup or a stray manifest
            // alone both refuse. Either one would otherwise pair a new snapshot with a stale
            // manifest.
            if (File.Exists(backupFile) || File.Exists(manifestFile))
            {
                stderr.WriteLine("pa backup failed: " + backupFile + " (or its manifest) already exists; "
                    + "a backup never overwrites one");
                return Failed;
            }
            // The store is disposed before hashing so the snapshot is complete and no handle from
            // this store holds the file while it is read.
            using (var company = passphrase is null
                ? CompanyStore.Open(companyDbPath)
                : CompanyStore.Open(companyDbPath, passphrase))
            {
                schemaVersion = company.SchemaVersion;
                company.BackupTo(backupFile);
            }
            // Clear the process-wide connection pool so no pooled handle keeps the source file open.
            SqliteConnection.ClearAllPools();
            var app = AppVersion;
            // The hash is taken from the written snapshot, not the source, so it matches what
            // Restore and TryVerify later read back.
            var hash = Sha256Of(backupFile);
            var created = DateTime.UtcNow;
            manifest = new Manifest(
                SchemaVersion: schemaVersion,
                AppVersion: app,
                Sha256: hash,
                CreatedUtc: created.ToString("O", CultureInfo.InvariantCulture));
            // The manifest is written last, so an IO failure before this line leaves a snapshot
            // with no manifest. Restore refuses such a backup, and a rerun of backup refuses
            // because the snapshot exists.
            File.WriteAllText(manifestFile,
                JsonSerializer.Serialize(manifest, JsonOptions));
            stdout.WriteLine("pa backup: " + backupFile);
            stdout.WriteLine($"  schema {schemaVersion.ToString(CultureInfo.InvariantCulture)}, app {manifest.AppVersion}, "
                + $"sha256 {manifest.Sha256}");
            stdout.WriteLine("  manifest: " + manifestFile);
            return Ok;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or SqliteException or WrongPassphraseException)
        {
            stderr.WriteLine("pa backup failed: " + ex.Message);
            return Failed;
        }
    }

    /// <summary>
    /// Restore a backup snapshot to a company data file &#x2014; a verified copy, not a migration.
    /// Refuses (returns 1, nothing written beyond what was already there) when: no manifest sits
    /// beside the backup &#x2014; a backup without its manifest cannot be verified; the backup's
    /// SHA-256 disagrees with the manifest's &#x2014; it is not the file the manifest describes; the
    /// manifest's schema version is newer than this engine reads &#x2014; an older app must never
    /// silently downgrade a newer database; or the target file already exists &#x2014; a restore never
    /// overwrites a company data file. A missing intermediate directory is created.
    /// </summary>
    public static int Restore(string backupFile, string companyDbPath, TextWriter stdout, TextWriter stderr)
    {
        ArgumentNullException.ThrowIfNull(stdout);
        ArgumentNullException.ThrowIfNull(stderr);

        var manifestFile = ManifestPath(backupFile);
        if (!File.Exists(backupFile))
        {
            stderr.WriteLine("pa restore failed: backup not found: " + backupFile);
            return Failed;
        }
        if (!File.Exists(manifestFile))
        {
            stderr.WriteLine("pa restore failed: no manifest beside the backup (" + manifestFile + "); "
                + "a backup without its manifest cannot be verified");
            return Failed;
        }
        try
        {
            // A manifest file holding the JSON literal null deserializes to null rather than
            // throwing, so the null check below is needed as well as the JsonException filter.
            var manifest = JsonSerializer.Deserialize<Manifest>(File.ReadAllText(manifestFile));
            if (manifest is null || string.IsNullOrWhiteSpace(manifest.Sha256))
            {
                stderr.WriteLine("pa restore failed: manifest " + manifestFile + " is not a backup manifest");
                return Failed;
            }
            // The hash is checked before the schema version because a manifest that doesn't
            // describe this file can't be trusted for its version either.
            var actual = Sha256Of(backupFile);
            // Case is ignored because Sha256Of writes lower-case hex, while a manifest edited by
            // hand or made by another tool may hold upper-case.
            if (!actual.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                stderr.WriteLine($"pa restore failed: hash mismatch - the backup file is not the one its "
                    + $"manifest describes (manifest {manifest.Sha256}, file {actual}); refusing to "
                    + "restore it");
                return Failed;
            }
            // The restore ceiling is 41, the same literal as in TryVerify; if the engine's schema
            // moves, both checks have to move together or restore and verify will disagree.
            if (manifest.SchemaVersion > 41)
            {
                stderr.WriteLine($"pa restore failed: the backup was written by a newer application "
                    + $"(schema {manifest.SchemaVersion.ToString(CultureInfo.InvariantCulture)}, app "
                    + $"{manifest.AppVersion}); this version reads schema "
                    + "41 at most - "
                    + "upgrade Pay Administrator before restoring");
                return Failed;
            }
            // The target check sits after every check on the backup, so a bad backup is reported
            // as such even when the target also exists.
            if (File.Exists(companyDbPath))
            {
                stderr.WriteLine("pa restore failed: " + companyDbPath + " already exists; a restore "
                    + "never overwrites a company file");
                return Failed;
            }
            // The path is made full first because GetDirectoryName of a bare file name returns
            // empty. A null or empty parent means the copy lands in the current directory or a
            // root, so nothing is created.
            var parent = Path.GetDirectoryName(Path.GetFullPath(companyDbPath));
            if (!string.IsNullOrEmpty(parent))
            {
                Directory.CreateDirectory(parent);
            }
            // File.Copy without overwrite throws IOException if the target appeared after the
            // existence check, and the filter turns that into exit 1.
            File.Copy(backupFile, companyDbPath);
            stdout.WriteLine("pa restore: " + companyDbPath);
            stdout.WriteLine($"  verified sha256 {actual}, schema "
                + $"{manifest.SchemaVersion.ToString(CultureInfo.InvariantCulture)} (written by app "
                + $"{manifest.AppVersion} at {manifest.CreatedUtc})");
            return Ok;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            stderr.WriteLine("pa restore failed: " + ex.Message);
            return Failed;
        }
    }

    /// <summary>
    /// Probe a company-file path against the manifest beside it, without opening a store. Returns
    /// <c>null</c> when its bytes match the manifest's SHA-256 and the manifest is not from a newer
    /// app; otherwise the reason as the operator-facing message &#x2014; a missing file, a missing or
    /// unparseable manifest, a hash mismatch, or a manifest written by a *newer* app.
    /// </summary>
    public static string? TryVerify(string backupFile)
    {
        if (!File.Exists(backupFile))
        {
            return "snapshot not found: " + backupFile;
        }
        // Unlike Restore, a missing manifest and an unparseable one give the same message here,
        // because ReadManifest returns null for both.
        var manifest = ReadManifest(backupFile);
        if (manifest is null || string.IsNullOrWhiteSpace(manifest.Sha256))
        {
            return "no manifest beside the backup (" + ManifestPath(backupFile) + "); "
                + "a backup without its manifest cannot be verified";
        }
        var actual = Sha256Of(backupFile);
        if (!actual.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            return $"hash mismatch - the backup file is not the one its manifest describes "
                + $"(manifest {manifest.Sha256}, file {actual})";
        }
        // This is the same ceiling of 41 as in Restore, so a backup verified here is accepted
        // there unless the target file exists.
        if (manifest.SchemaVersion > 41)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "the backup was written by a newer application (schema {0}, app {1}); "
                + "this version reads schema {2} at most",
                manifest.SchemaVersion, manifest.AppVersion, 41);
        }
        return null;
    }

    /// <summary>Reads the operator manifest beside a backup snapshot; <c>null</c> when the
    /// manifest is missing or does not parse.</summary>
    public static Manifest? ReadManifest(string backupFile)
    {
        var manifestFile = ManifestPath(backupFile);
        if (!File.Exists(manifestFile))
        {
            return null;
        }
        try
        {
            return JsonSerializer.Deserialize<Manifest>(File.ReadAllText(manifestFile));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Lower-case hex SHA-256 of a file, streamed.</summary>
    public static string Sha256Of(string path)
    {
        // Sharing read, write and delete lets the hash be taken while another handle still has the
        // file open. It also means a concurrent writer can change the bytes during hashing.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read
            | FileShare.Write | FileShare.Delete);
        // The hash is 64 lower-case hex characters, the form both manifest comparisons expect.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
}
