using System.Globalization;
using Microsoft.Data.Sqlite;
using TeldeFen.Store;

namespace TeldeFen.Core;

/// <summary>
/// A saved copy of a pay date cannot be made.
/// </summary>
public sealed class PeriodBackupException : Exception
{
    /// <summary>
    /// Every message carries the same "period backup:" prefix, so callers can recognise these
    /// failures from the text alone.
    /// </summary>
    public PeriodBackupException(string message)
        : base($"period backup: {message}")
    {
    }
}

/// <summary>
/// A pay date being written against is closed; the period must be re-opened
/// before it is run again.
/// </summary>
public sealed class PayDateClosedException : InvalidOperationException
{
    /// <summary>
    /// The date is always written as yyyy-MM-dd with the invariant culture. Deriving from
    /// InvalidOperationException means handlers for that type also catch this exception.
    /// </summary>
    public PayDateClosedException(long payDateId, DateOnly payDate)
        : base(string.Format(
            CultureInfo.InvariantCulture,
            "pay date {0:yyyy-MM-dd} (id {1}) is closed; re-open the period before running it again",
            payDate,
            payDateId))
    {
    }
}
