/*
 * Holds one backup file's path, creation time, size and manifest check, and turns them into the
 * text a backup menu row shows.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using TeldeFen.Core;
using TeldeFen.Store;

namespace TeldeFen.App.ViewModels;

/// <summary>One backup point a Backup and Restore screen menu offers (spec §4.1, Manual §9.1).</summary>
public sealed class BackupRow
{
    public required string Path { get; init; }

    public DateTime CreatedUtc { get; init; }

    public long Bytes { get; init; }

    public bool ManifestVerifies { get; init; }

    public string? Problem { get; init; }

    public string Name => System.IO.Path.GetFileName(Path);

    public string CreatedText => CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// Below 1 MiB the size is shown in KB with at most one decimal, so 1536 bytes gives "1.5 KB";
    /// from 1 MiB up, 2097152 bytes gives "2.0 MB".
    /// </summary>
    public string SizeText => Bytes < 1024L * 1024
        ? string.Format(CultureInfo.InvariantCulture, "{0:0.#} KB", Bytes / 1024.0)
        : string.Format(CultureInfo.InvariantCulture, "{0:0.0} MB", Bytes / 1048576.0);

    /// <summary>
    /// A failed check shows Problem, or a generic text when none was recorded.
    /// </summary>
    public string ManifestText => ManifestVerifies ? "verifies" : Problem ?? "does not verify";
}
