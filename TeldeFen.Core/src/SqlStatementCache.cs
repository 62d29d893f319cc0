using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using TeldeFen.Store;

namespace TeldeFen.Core;

/// <summary>
/// Per-connection prepared-statement cache, keyed by the SQL text itself.
/// </summary>
/// <remarks>
/// Each statement is prepared once, the first time its text is seen;
/// later calls with the same text only rebind the parameter values.
/// </remarks>
internal sealed class SqlStatementCache : IDisposable
{
    private readonly CompanyStore _store;
    private readonly Dictionary<string, SqliteCommand> _prepared =
        new(StringComparer.Ordinal);

    public SqlStatementCache(CompanyStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        _store = store;
    }

    /// <summary>
    /// Returns the prepared command for <paramref name="sql"/>, rebinding
    /// each of <paramref name="bindings"/>' parameters to its value --
    /// preparing the statement the first time this cache sees its text
    /// and reusing the prepared one on every call after. A binding whose
    /// parameter was not known when the statement was first prepared is
    /// a programming error -- it throws rather than silently running the
    /// older, unbound statement.
    /// </summary>
    public SqliteCommand Command(string sql, params (string Param, object? Value)[] bindings)
    {
        // Keyed on the exact SQL text with ordinal comparison, so two texts differing only in
        // whitespace or case are prepared as separate statements.
        if (!_prepared.TryGetValue(sql, out var cmd))
        {
            cmd = _store.Connection.CreateCommand();
            cmd.CommandText = sql;
            // The set of parameters a statement needs is known at the
            // call site from the first binding list it was tried with;
            // later bindings must use the same set.
            foreach (var (param, _) in bindings)
            {
                // Placeholders start as DBNull; the real values are set by the rebinding loop
                // below on every call, including this first one.
                cmd.Parameters.AddWithValue(param, DBNull.Value);
            }
            // The parameter set is fixed from here on: a later call naming a parameter not added
            // above fails the IndexOf check rather than adding it.
            cmd.Prepare();
            _prepared[sql] = cmd;
        }

        foreach (var (param, value) in bindings)
        {
            var index = cmd.Parameters.IndexOf(param);
            if (index < 0)
            {
                throw new InvalidOperationException(
                    $"parameter {param} is not part of the prepared statement");
            }
            // A null value is stored as DBNull, so the statement binds SQL NULL.
            cmd.Parameters[index].Value = value ?? DBNull.Value;
        }
        return cmd;
    }

    /// <summary>
    /// <see cref="Command"/> plus <c>ExecuteScalar</c>, converting the
    /// result to a <c>decimal</c>; a null or <c>DBNull</c> result is zero.
    /// </summary>
    public decimal Scalar(string sql, params (string Param, object? Value)[] bindings)
    {
        var value = Command(sql, bindings).ExecuteScalar();
        // Conversion uses the invariant culture, so a text result such as "12.50" parses the same
        // on every machine locale.
        return value is null or DBNull ? 0m : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
    }

    public void Dispose()
    {
        // The cache owns every command it prepared; callers must not dispose a returned command
        // themselves.
        foreach (var cmd in _prepared.Values)
        {
            cmd.Dispose();
        }
        _prepared.Clear();
    }
}
