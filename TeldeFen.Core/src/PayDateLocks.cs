using System.Globalization;
using Microsoft.Data.Sqlite;
using TeldeFen.Core.Statutory;
using TeldeFen.Engine;
using TeldeFen.Store;

namespace TeldeFen.Core;

/// <summary>
/// Thrown by <see cref="PayDateLocks.EnsureBiAnnualOpen"/> when a write
/// is aimed at a pay date that falls in the bi-annual certificate window
/// while that window is locked.
/// </summary>
public sealed class BiAnnualLockedException : InvalidOperationException
{
    public BiAnnualLockedException(long payDateId, DateOnly payDate)
        : base(string.Format(CultureInfo.InvariantCulture,
               "pay date {0:yyyy-MM-dd} (id {1}) falls in the bi-annual (mid-year) "
               + "submission window, which is locked; unlock it before writing it", payDate, payDateId))
    {
    }

}

/// <summary>
/// Date-level certificate locks: the bi-annual lock on the calendar
/// window a pay date falls in.
/// </summary>
public static class PayDateLocks
{
    /// <summary>
    /// The bi-annual (mid-year, <see cref="CertificatePeriod.Interim"/>)
    /// window lock: a flag read off the company row
    /// (<c>company.biannual_lock</c>), checked against the pay date
    /// itself. Returns <see langword="false"/> when no company row exists
    /// yet or the flag is not set.
    /// </summary>
    public static bool BiAnnualLocked(CompanyStore store, DateOnly payDate, SqliteTransaction? tx = null)
    {
        ArgumentNullException.ThrowIfNull(store);

        using var cmd = store.Connection.CreateCommand();
        // Passing the caller's transaction lets the check run inside an open write transaction on
        // the same connection.
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT biannual_lock FROM company WHERE id = 1";

        var scalar = cmd.ExecuteScalar();
        // Any non-integer result, including null when the company row is missing, counts as
        // unlocked, as does zero.
        if (scalar is not long v || v == 0L)
        {
            return false;
        }

        // The interim window is found for the tax year the pay date itself falls in; both ends are
        // inclusive.
        var fy = TaxYear.ForDate(payDate);
        var (start, end) = CertificatePeriods.Window(fy, CertificatePeriod.Interim);
        return payDate >= start && payDate <= end;
    }

    /// <summary>
    /// The write-gate helper: throws <see cref="BiAnnualLockedException"/>
    /// when <paramref name="payDate"/> falls in the bi-annual window while
    /// that window is locked.
    /// </summary>
    public static void EnsureBiAnnualOpen(CompanyStore store, long payDateId, DateOnly payDate, SqliteTransaction? tx = null)
    {
        // Checks only; it neither sets nor clears the lock.
        if (BiAnnualLocked(store, payDate, tx))
        {
            throw new BiAnnualLockedException(payDateId, payDate);
        }
    }
}
