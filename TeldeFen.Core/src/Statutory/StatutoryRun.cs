using System.Text.Json;

namespace TeldeFen.Core.Statutory;

/// <summary>
/// One statutory build captured for retention, so the employer keeps the exact
/// file it submitted and a checksum of it.
/// </summary>
/// <param name="Kind">Which return was built.</param>
/// <param name="TaxYear">Tax year ending year, null when the return has none.</param>
/// <param name="Period">
/// The period itself rather than a label for it, so two builds of the same
/// return are distinguishable months later. Null when the return has none.
/// </param>
/// <param name="Live">True for a real submission, false for a test file.</param>
/// <param name="FileName">What was written, just the file name.</param>
/// <param name="Sha256">Hex SHA-256 of the submitted bytes.</param>
/// <param name="FilePath">Path of the built file, null when none was written.</param>
/// <param name="RecordCount">Records built into the file.</param>
/// <param name="TotalAmount">
/// The pay total of the file; null for the returns that carry no single
/// pay total.
/// </param>
public sealed record StatutoryRun(
    string Kind,
    bool Live,
    string FileName,
    int? TaxYear = null,
    string? Period = null,
    string? Sha256 = null,
    string? FilePath = null,
    int? RecordCount = null,
    decimal? TotalAmount = null);

/// <summary>One captured statutory build, as the history lists it.</summary>
public sealed record StatutoryRunRow(
    long Id,
    string Kind,
    int? TaxYear,
    string? Period,
    bool Live,
    string FileName,
    string Sha256,
    int? RecordCount,
    decimal? TotalAmount,
    string Actor,
    string AtUtc);
