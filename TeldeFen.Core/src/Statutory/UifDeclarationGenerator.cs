using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using TeldeFen.Importer;

namespace TeldeFen.Core.Statutory;

/// <summary>One result of a UI-19 generation.</summary>
public sealed record UifDeclarationResult(
    string FileName,
    string DeclarationNumber,
    bool CsvFallback,
    DateOnly LastPayDate,
    int EmployeeRecords,
    int TotalEmployees,
    decimal TotalGross,
    decimal TotalGrossSubjectToUif,
    decimal TotalUif)
{
    /// <summary>Excluded terminated employees (<see cref="UifFileOptions.LegacyLastCompanyTotals"/> only).</summary>
    public int TerminatedNotIncluded { get; init; }

    /// <summary>Per-company detail lines (sort 03 counts) — for the UI summary.</summary>
    public IReadOnlyList<int> CompanyLineCounts { get; init; } = Array.Empty<int>();
}

/// <summary>A user-facing UI-19 problem (bad month, DLL refused, crash).</summary>
public sealed class UifDeclarationException : Exception
{
    /// <summary>
    /// The message is shown to the user as is, so it should read as a plain explanation of why
    /// generation stopped, not as a technical trace.
    /// </summary>
    public UifDeclarationException(string message) : base(message) { }
}
