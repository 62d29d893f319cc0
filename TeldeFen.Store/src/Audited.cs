using Microsoft.Data.Sqlite;

namespace TeldeFen.Store;

/// <summary>
/// Records one audit entry around a caller-owned master-data write, inside a SQLite savepoint so
/// both are all-or-nothing. Tables that carry audit triggers journal themselves, so no second
/// generic entry is written for them; every other table gets a generic <see cref="Audit.Record"/>.
/// </summary>
public static class Audited
{
    /// <summary>
    /// Execute <paramref name="command"/> and record an audit entry for it (the trigger's entry
    /// when the table is audit-triggered, otherwise a generic <see cref="Audit.Record"/>), inside
    /// a savepoint so both write and entry are all-or-nothing. <paramref name="rowKey"/> and the
    /// JSON document strings are recorded only on the generic path. The command is bound to
    /// <paramref name="connection"/>. Returns the command's rows-affected count.
    /// </summary>
    public static int Execute(
        SqliteConnection connection, string actor, string table, string rowKey, string action, SqliteCommand command,
        string? beforeJson, string? afterJson)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(command);
        // A command with no connection is adopted; one bound elsewhere is refused, because its
        // write would fall outside this savepoint.
        if (command.Connection is null)
        {
            command.Connection = connection;
        }
        else if (!ReferenceEquals(command.Connection, connection))
        {
            throw new ArgumentException("The command belongs to a different connection.", nameof(command));
        }

        // The decision is made by table name alone: a name missing from the triggered set gets a
        // generic entry even if the table has triggers.
        var triggerAudits = Migrations.AuditTriggeredTables.Contains(table);

        // A savepoint rather than a transaction, so this nests inside a transaction the caller may
        // already hold.
        Exec(connection, "SAVEPOINT pa_audited;");
        try
        {
            var affected = command.ExecuteNonQuery();
            // A table with audit triggers has already journaled the write; all others get the
            // generic entry here.
            if (!triggerAudits)
            {
                Audit.Record(connection, actor, table, rowKey, action, beforeJson, afterJson);
            }
            // RELEASE merges the write and its entry into any enclosing transaction; outside one,
            // it commits them.
            Exec(connection, "RELEASE pa_audited;");
            return affected;
        }
        catch
        {
            try
            {
                // ROLLBACK TO undoes the write and entry but leaves the savepoint open, so it is
                // released next to leave no frame on the stack.
                Exec(connection, "ROLLBACK TO pa_audited;");
                Exec(connection, "RELEASE pa_audited;");
            }
            catch (SqliteException)
            {
                // the savepoint may already be gone; rethrow the original failure below
            }
            // The original exception is rethrown, not any failure from the rollback attempt.
            throw;
        }
    }

    private static void Exec(SqliteConnection connection, string sql)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }
}
