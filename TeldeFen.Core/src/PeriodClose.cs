using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using TeldeFen.Store;

namespace TeldeFen.Core;

/// <summary>
/// Snapshots and restores the company file across a period close, per §6.5: opening a
/// closed period loads the snapshot written at close instead of reversing entries. The
/// backup rides the store's own backup/restore verbs, so the manifest and the ADR 0002
/// INTEGRITY_CHECK / integrity_check verification cover the snapshot exactly as they
/// cover any other backup.
/// </summary>
public static class PeriodClose
{
    /// <summary>The snapshot's file name under the close's backup directory.</summary>
    public static string SnapshotName(DateOnly payDate) =>
        string.Create(CultureInfo.InvariantCulture, $"{payDate:yyyy-MM-dd} Period Close.db");

    /// <summary>
    /// Writes a verified snapshot of the open company file into
    /// <paramref name="periodBackupDir"/>. A failure anywhere — the company file not
    /// being file-backed, the snapshot not taking, or the snapshot's manifest not
    /// verifying — throws <see cref="PeriodBackupException"/> rather than returning a
    /// value: per §6.5 a close that cannot be backed up must not go through. The
    /// snapshot is written to a staging directory first and moved into place only once
    /// its manifest verifies, so a failed close never leaves an unverified .db under the
    /// period's backup directory.
    /// </summary>
    public static (string SnapshotPath, string ManifestSha256) WriteSnapshot(
        CompanyStore store, DateOnly payDate, string periodBackupDir)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentException.ThrowIfNullOrWhiteSpace(periodBackupDir);

        string companyPath = CompanyFilePath(store);
        string snapshotPath = Path.GetFullPath(Path.Combine(periodBackupDir, SnapshotName(payDate)));
        // Each call gets a fresh directory named from a new GUID, so concurrent or leftover runs
        // never share staged files.
        string stagingDir = CreateStagingDir();
        string staged = Path.Combine(stagingDir, Path.GetFileName(companyPath));
        string actor = store.Actor;

        try
        {
            var stderr = new StringWriter(CultureInfo.InvariantCulture);
            int backupExit = Backup.Run(companyPath, stagingDir, TextWriter.Null, stderr);
            if (backupExit != ExitCodes.Success)
            {
                throw new PeriodBackupException(
                    string.Create(CultureInfo.InvariantCulture,
                        $"could not write the period snapshot for pay date {payDate:yyyy-MM-dd}: {LastLine(stderr)}"));
            }

            // Verified — now, and only now, move the snapshot (and its manifest) into
            // place, overwriting any earlier snapshot for this pay date.
            foreach (string stale in new[] { snapshotPath, Backup.ManifestPath(snapshotPath) })
            {
                // Any earlier snapshot and its manifest for the same pay date are deleted before
                // the move, so an old manifest can never sit beside a new snapshot.
                if (File.Exists(stale))
                {
                    File.Delete(stale);
                }
            }

            Directory.CreateDirectory(periodBackupDir);
            // The staged file keeps the company file's name, and it is renamed here to the
            // pay-date snapshot name; the manifest is moved after it so the two stay paired under
            // the new name.
            File.Move(staged, snapshotPath, overwrite: true);
            File.Move(Backup.ManifestPath(staged), Backup.ManifestPath(snapshotPath), overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SqliteException or WrongPassphraseException)
        {
            // Only I/O, access, SQLite and passphrase failures are rewrapped; any other exception
            // still propagates, and the staging directory is deleted in every case.
            throw new PeriodBackupException("could not write the period snapshot: " + exception.Message);
        }
        finally
        {
            DeleteStagingDir(stagingDir);
            // Backup.Run borrows the store — the caller's in-flight period-close audit
            // entry was written through it — so whatever actor it carried must survive
            // the round trip.
            store.Actor = actor;
        }

        string manifestPath = Backup.ManifestPath(snapshotPath);
        // The manifest is read back after the move, so the returned hash is the one stored beside
        // the final snapshot path.
        var manifest = JsonSerializer.Deserialize<Backup.Manifest>(File.ReadAllText(manifestPath))
            ?? throw new PeriodBackupException(
                string.Create(CultureInfo.InvariantCulture,
                    $"the snapshot manifest just written ({manifestPath}) is not a backup manifest"));
        return (snapshotPath, manifest.Sha256);
    }

    /// <summary>
    /// Restores the open company file from the period snapshot recorded on the
    /// pay-date row (<c>pay_date.reopen_backup</c>). The snapshot is verified through
    /// the backup manifest first; only a verified snapshot is ever applied, by an
    /// online backup into the open connection — the same restore-in-place a device-loss
    /// recovery does. A snapshot that is missing, unverifiable, or unreadable throws
    /// <see cref="PeriodBackupException"/> and the company file is left untouched.
    /// </summary>
    public static void RestoreSnapshot(CompanyStore store, long payDateId)
    {
        ArgumentNullException.ThrowIfNull(store);

        string? snapshotPath;
        using (SqliteCommand command = store.Connection.CreateCommand())
        {
            command.CommandText = "SELECT reopen_backup FROM pay_date WHERE id = $id";
            command.Parameters.AddWithValue("$id", payDateId);
            using SqliteDataReader reader = command.ExecuteReader();
            if (!reader.Read())
            {
                throw new PeriodBackupException(
                    "pay date row " + payDateId.ToString(CultureInfo.InvariantCulture) + " does not exist in this company file");
            }

            // A NULL column is treated the same as an empty or whitespace path by the check that
            // follows.
            snapshotPath = reader.IsDBNull(0) ? null : reader.GetString(0);
        }

        // This check and the two file checks below throw before any staging is created, so a
        // missing snapshot never touches the company file.
        if (string.IsNullOrWhiteSpace(snapshotPath))
        {
            throw new PeriodBackupException("this pay date has no period backup recorded (reopen_backup is empty); there is nothing to restore");
        }

        if (!File.Exists(snapshotPath))
        {
            throw new PeriodBackupException("the recorded period backup does not exist: " + snapshotPath + "; nothing was restored");
        }

        if (!File.Exists(Backup.ManifestPath(snapshotPath)))
        {
            throw new PeriodBackupException(
                "the period backup has no manifest beside it (" + Backup.ManifestPath(snapshotPath) +
                "); a snapshot that cannot be verified is not restored");
        }

        string stagingDir = CreateStagingDir();
        string staged = Path.Combine(stagingDir, Path.GetFileName(snapshotPath));
        string actor = store.Actor;
        try
        {
            // Verified "restore" into scratch: runs the backup's manifest and
            // SQLCipher-integrity verdict plus the store's own integrity check, so the
            // snapshot is opened and validated independently before it can touch the
            // open company file.
            var stderr = new StringWriter(CultureInfo.InvariantCulture);
            // The snapshot is restored into a scratch copy first, so a tampered or corrupt
            // snapshot fails here and never reaches the open connection.
            int verified = Backup.Restore(snapshotPath, staged, TextWriter.Null, stderr);
            if (verified != ExitCodes.Success)
            {
                throw new PeriodBackupException("the period backup failed verification; nothing was restored: " + LastLine(stderr));
            }

            // The open connection cannot swap files underneath itself — the store reads
            // its path once, at open — so the snapshot is applied as an online backup
            // INTO the open connection: the live company file becomes, byte for page, the
            // pre-close snapshot. The scratch copy is opened only to source those pages.
            using CompanyStore snapshot = CompanyStore.Open(staged);
            // Online backup copies every page of the snapshot over the live database through the
            // open connection, so the store keeps its path and handle while its contents become
            // the pre-close state.
            snapshot.Connection.BackupDatabase(store.Connection);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SqliteException or WrongPassphraseException)
        {
            throw new PeriodBackupException("could not restore the period backup; nothing was changed: " + exception.Message);
        }
        finally
        {
            DeleteStagingDir(stagingDir);
            store.Actor = actor;
        }
    }

    /// <summary>
    /// The full path of the open file-backed company file; a memory database has
    /// nothing on disk to snapshot, so the close cannot run there.
    /// </summary>
    private static string CompanyFilePath(CompanyStore store)
    {
        string dataSource = new SqliteConnectionStringBuilder(store.Connection.ConnectionString).DataSource;
        // An empty data source, or one starting with ':' such as ":memory:", means nothing is on
        // disk, so the close is refused. A path that does not exist is refused the same way.
        if (string.IsNullOrWhiteSpace(dataSource) || dataSource.StartsWith(":", StringComparison.Ordinal) || !File.Exists(dataSource))
        {
            throw new PeriodBackupException(
                string.Create(CultureInfo.InvariantCulture,
                    $"the period close needs a file-backed company database; this session runs on '{dataSource}', which has nothing on disk to snapshot"));
        }

        return Path.GetFullPath(dataSource);
    }

    private static string CreateStagingDir()
    {
        // The "N" format gives 32 hex digits with no dashes, for example "pa-period-close-3f2a…",
        // so the name is safe to use as a path segment.
        string dir = Path.Combine(Path.GetTempPath(), "pa-period-close-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static void DeleteStagingDir(string dir)
    {
        try
        {
            // The directory is deleted recursively because it may still hold a staged database and
            // its manifest after a failure.
            Directory.Delete(dir, recursive: true);
        }
        catch (IOException)
        {
            // Best effort — a leftover staging directory is harmless and the next run
            // gets a fresh one.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Only the last non-empty line of stderr is used in the exception message. For example,
    /// "opening\nmanifest mismatch\n" yields "manifest mismatch".
    /// </summary>
    private static string LastLine(StringWriter writer)
    {
        string text = writer.ToString().Trim();
        int newline = text.LastIndexOf('\n');
        return newline < 0 ? text : text[(newline + 1)..].Trim();
    }
}
