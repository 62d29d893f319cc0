using System.Globalization;
using TeldeFen.Store;

namespace TeldeFen.Core.Statutory;

/// <summary>
/// Looks the membership figure a bargaining council demands up in its rate
/// table: the band in effect at a given date whose employee count the
/// employer's staff has reached.
/// </summary>
public static class BargainingFeeLadder
{
    /// <summary>
    /// The membership figure demanded, or <c>null</c> where no band applies
    /// at that date and count. Among matching bands the latest effective
    /// date wins, then the highest band, then the greatest legacy order, then
    /// the latest row.
    /// </summary>
    public static decimal? For(CompanyStore store, DateOnly effectiveOn, int employeeCount)
    {
        ArgumentNullException.ThrowIfNull(store);

        using var cmd = store.Connection.CreateCommand();
        // This picks the highest band whose employee count does not exceed the staff count. A null
        // legacy order sorts as -1, below any band that has one.
        cmd.CommandText =
            "SELECT membership_fee FROM bargaining_fee_band\n" +
            "WHERE effective_date <= $date AND number_of_employees <= $count\n" +
            "ORDER BY effective_date DESC, number_of_employees DESC, COALESCE(legacy_order, -1) DESC, id DESC\n" +
            "LIMIT 1";
        cmd.Parameters.AddWithValue("$date", effectiveOn.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("$count", employeeCount);

        object? value = cmd.ExecuteScalar();
        // No matching band, or a band with a null fee, gives null rather than 0.
        return value is null or DBNull
            ? null
            : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
    }
}
