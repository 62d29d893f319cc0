using TeldeFen.Store;

namespace TeldeFen.Core.Statutory;

/// <summary>
/// The external-submission file: a comma-delimited text file, one line per record,
/// CRLF-terminated.
///
/// Each line is a sequence of four-digit field codes, a comma and the value — and an
/// odd number of fields, the last being a terminator code with no value. Values may be
/// quoted, and a reader must take the quotes off.
/// </summary>
public sealed record EasyFileResult(
    string FileName,
    int RecordCount,
    long TotalCodeValue,
    decimal TotalAmount,
    int Certificates)
{
    /// <summary>
    /// Defaults to an empty list, so a result with no warnings never carries null.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}
