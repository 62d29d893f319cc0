namespace TeldeFen.Core.Statutory;

/// <summary>
/// The outcome of compiling returns for one tax year: one entry per compiled return.
/// </summary>
public sealed record CompileReport(int TaxYear, IReadOnlyList<CompileReportEntry> Entries);

/// <summary>One compiled return.</summary>
/// <param name="TotalsCount">How many totals the return carries.</param>
/// <param name="LeftFinal">True when the return is flagged as left final.</param>
public sealed record CompileReportEntry(long EmployeeId, string Kind, long CertificateNumber, int TotalsCount, IReadOnlyList<string> Warnings, bool LeftFinal = false);
