using System.IO;

using Microsoft.Data.Sqlite;
using TeldeFen.Engine;
using TeldeFen.Store;

namespace TeldeFen.Core.Statutory;

/// <summary>
/// A generated EasyFile: where it was written, its size and hash, its totals and the statutory run it was logged as.
/// </summary>
public sealed record EasyFileExportResult(string FilePath, long SizeBytes, string Sha256, int RecordCount, long TotalCodeValue, decimal TotalAmount, int Certificates, long StatutoryRunId)
{
    /// <summary>The warnings raised while writing the file.</summary>
    public IReadOnlyList<string> Warnings { get; init; } = [];
}

/// <summary>
/// Saves an EasyFile. The file is assembled in memory by <see cref="EasyFileWriter"/>, written out, and logged as a
/// statutory run together with its SHA-256 hash.
/// </summary>
public static class EasyFileExport
{
    /// <summary>
    /// True for a control character or one of the characters reserved in Windows file names.
    /// </summary>
    private static bool IsInvalidFileNameChar(char c) => char.IsControl(c) || "\\/:*?\"<>|".IndexOf(c) >= 0;

    /// <summary>
    /// The company's name as a default EasyFile file name, with invalid characters replaced and trailing dots removed.
    /// </summary>
    public static string DefaultFileName(string? companyName)
    {
        // Spaces are trimmed again after replacement, and trailing dots are removed because
        // Windows drops them from names. For example, " A/B Ltd. " becomes "A_B Ltd". A name made
        // only of dots or spaces becomes empty and falls back to TeldeFen.txt.
        var sanitised = new string((companyName ?? string.Empty).Trim().Select(c => IsInvalidFileNameChar(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        return sanitised.Length > 0 ? $"{sanitised}.txt" : "TeldeFen.txt";
    }

    /// <summary>The current company's name from the register, sanitised into a default EasyFile file name.</summary>
    public static string DefaultFileName(CompanyStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        using var command = store.Connection.CreateCommand();
        command.CommandText = "SELECT name FROM company WHERE id = 1";
        // A missing row or a NULL name is not a string, so it falls back to the default name.
        return DefaultFileName(command.ExecuteScalar() as string);
    }

    /// <summary>
    /// Writes the EasyFile to <paramref name="filePath"/>, or to the writer's file name in <paramref name="folder"/>,
    /// and records the run.
    /// </summary>
    public static EasyFileExportResult Save(CompanyStore store, int taxYear, EasyFileOptions options, string folder, string? filePath = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(options);

        // The file is buffered in memory so the hash covers exactly the bytes written. If the
        // writer throws, no file is created and no run is logged.
        using var stream = new MemoryStream();
        var result = EasyFileWriter.Write(store, taxYear, options, stream);
        var bytes = stream.ToArray();

        var path = filePath ?? Path.Combine(folder, result.FileName);
        // GetFullPath gives a bare relative file name a directory, so GetDirectoryName does not
        // return empty.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllBytes(path, bytes);

        var sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
        // The run is recorded only after the write succeeds. Only the file name is logged, not the
        // folder.
        var runId = StatutoryRuns.Record(store, new("easyfile", options.Live, Path.GetFileName(path), taxYear, null, sha256, null, result.RecordCount, result.TotalAmount));
        return new(path, bytes.LongLength, sha256, result.RecordCount, result.TotalCodeValue, result.TotalAmount, result.Certificates, runId) { Warnings = result.Warnings };
    }
}

/// <summary>Options for the EasyFile export. <c>Live</c> marks a live submission.</summary>
public sealed record EasyFileOptions
{
    public bool Live { get; init; }
}
