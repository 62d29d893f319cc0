using Microsoft.Data.Sqlite;
using System.Globalization;

namespace TeldeFen.Store;

/// <summary>
/// Append-only audit log of master-data mutations: who changed what, when, and the
/// before/after of the row as a JSON-document string. No UPDATE or DELETE is offered here.
/// </summary>
public static class Audit
{
    /// <summary>The row was inserted; there is no before-image.</summary>
    public const string ActionInsert = "insert";

    /// <summary>The row was updated; both images may be present.</summary>
    public const string ActionUpdate = "update";

    /// <summary>The row was deleted; there is no after-image.</summary>
    public const string ActionDelete = "delete";

    /// <summary>Round-trippable UTC format every audit timestamp uses.</summary>
    public const string TimestampFormat = "yyyy-MM-ddTHH:mm:ss.fff'Z'";

    /// <summary>Format a UTC instant the way audit timestamps are stored.</summary>
    public static string TimestampUtc(DateTime utcInstant) =>
        utcInstant.ToString(TimestampFormat, CultureInfo.InvariantCulture);

    /// <summary>Record one mutation.</summary>
    public static void Record(
        SqliteConnection connection, string actor, string table, string rowKey,
        string action, string? beforeJson, string? afterJson)
    {
        // actor, table and action must carry text, but rowKey may be empty; only null is refused
        // there.
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentException.ThrowIfNullOrWhiteSpace(actor);
        ArgumentException.ThrowIfNullOrWhiteSpace(table);
        ArgumentNullException.ThrowIfNull(rowKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(action);

        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            "INSERT INTO audit (at_utc, actor, table_name, row_key, action, before_json, after_json)\n" +
            "VALUES ($at, $actor, $table, $key, $action, $before, $after)";
        // The timestamp is taken here, at write time, not from the caller, so entries order by
        // when they reached the journal.
        cmd.Parameters.AddWithValue("$at", TimestampUtc(DateTime.UtcNow));
        cmd.Parameters.AddWithValue("$actor", actor);
        cmd.Parameters.AddWithValue("$table", table);
        cmd.Parameters.AddWithValue("$key", rowKey);
        cmd.Parameters.AddWithValue("$action", action);
        // A null image is stored as SQL NULL rather than as an empty string, so "no before-image"
        // stays distinct from an empty document.
        cmd.Parameters.AddWithValue("$before", beforeJson is null ? DBNull.Value : beforeJson);
        cmd.Parameters.AddWithValue("$after", afterJson is null ? DBNull.Value : afterJson);
        cmd.ExecuteNonQuery();
    }
}
