/*
 * Lists and edits a lookup table of payroll types (earning types by default), where employee lines
 * in a second table refer to a type by its description text rather than its id. The type table,
 * the referencing table and column, and the word used in messages all come from the constructor,
 * so one view model serves several such tables. Every change reruns Load, which rebuilds Types
 * from the database and marks each row that is in use. Outcomes are reported through Status rather
 * than exceptions, and the view model owns and disposes its store.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using TeldeFen.Store;

namespace TeldeFen.App.ViewModels;

/// <summary>
/// One row of the type table; Code is null when the stored column is NULL.
/// </summary>
public sealed record SetupTypeRow(long Id, string Description, long? Code)
{
    /// <summary>"in use" while an employee line names the type, the case in which Delete refuses it.</summary>
    public string UsageText { get; init; } = string.Empty;

    /// <summary>
    /// Shows the description wherever the row is turned into text.
    /// </summary>
    public override string ToString() => Description;
}

public sealed class SetupTypesViewModel : INotifyPropertyChanged, IDisposable
{
    public ObservableCollection<SetupTypeRow> Types { get; } = new();
    public event PropertyChangedEventHandler? PropertyChanged;

    private readonly CompanyStore _store;
    private readonly string _table;
    private readonly string _referenceTable;
    private readonly string _referenceColumn;
    private readonly string _kind;
    private string _status = string.Empty;
    private SetupTypeRow? _selectedType;
    private bool _disposed;

    public SetupTypesViewModel(
        CompanyStore store,
        string table = "earning_type",
        string referenceTable = "employee_earning",
        string referenceColumn = "earnings_type",
        string kind = "earning")
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _table = table;
        _referenceTable = referenceTable;
        _referenceColumn = referenceColumn;
        _kind = kind;
        // Loaded at construction, so Types is filled as soon as the object exists.
        Load();
    }

    /// <summary>The active session's store, for the given type table and the table that references it.</summary>
    public static SetupTypesViewModel ForCompanyFile(string companyDbPath, string? passphrase = null,
        string table = "earning_type", string referenceTable = "employee_earning", string referenceColumn = "earnings_type",
        string kind = "earning")
    {
        var store = passphrase is null ? CompanyStore.Open(companyDbPath) : CompanyStore.Open(companyDbPath, passphrase);
        store.Actor = ShellSession.Actor;
        return new SetupTypesViewModel(store, table, referenceTable, referenceColumn, kind);
    }

    public SetupTypeRow? SelectedType
    {
        get => _selectedType;
        set => Set(ref _selectedType, value);
    }

    public string Status { get => _status; set => Set(ref _status, value); }

    public void Add(string description, long? code)
    {
        // Duplicates are found ignoring case, so adding 'bonus' when 'Bonus' exists is refused.
        if (IsDuplicate(description, null))
        {
            Status = $"Not added: {description} is a duplicate {_kind} type.";
            return;
        }

        using var cmd = _store.Connection.CreateCommand();
        cmd.CommandText = "INSERT INTO " + _table + " (description, code) VALUES ($d, $c)";
        cmd.Parameters.AddWithValue("$d", description);
        // A null code is stored as NULL.
        cmd.Parameters.AddWithValue("$c", (object?)code ?? DBNull.Value);
        cmd.ExecuteNonQuery();
        Load();
        Status = $"Added {description}.";
    }

    public void Rename(SetupTypeRow row, string description, long? code)
    {
        ArgumentNullException.ThrowIfNull(row);
        // The row's own id is excluded, so a type may keep its name or change only its case.
        if (IsDuplicate(description, row.Id))
        {
            Status = $"Not renamed: {description} is a duplicate {_kind} type.";
            return;
        }

        // The type update and the reference update share one transaction, and if either fails
        // before Commit, disposing the transaction rolls both back.
        using var tx = _store.Connection.BeginTransaction();
        using var cmd = _store.Connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "UPDATE " + _table + " SET description = $d, code = $c WHERE id = $i";
        cmd.Parameters.AddWithValue("$d", description);
        cmd.Parameters.AddWithValue("$c", (object?)code ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$i", row.Id);
        cmd.ExecuteNonQuery();
        // Employee lines reference the type by description text, so they follow the new name.
        using var refCmd = _store.Connection.CreateCommand();
        refCmd.Transaction = tx;
        // Employee lines holding the old description are moved to the new one.
        refCmd.CommandText = $"UPDATE {_referenceTable} SET {_referenceColumn} = $d WHERE {_referenceColumn} = $old";
        refCmd.Parameters.AddWithValue("$d", description);
        refCmd.Parameters.AddWithValue("$old", row.Description);
        refCmd.ExecuteNonQuery();
        tx.Commit();
        Load();
        Status = $"Renamed {row.Description} to {description}.";
    }

    public void Delete(SetupTypeRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Uses the same by-description reference test that Load shows as 'in use'.
        if (IsReferenced(row.Description))
        {
            Status = row.Description + " is still used by an employee " + _kind + " and was not deleted.";
            return;
        }

        using var cmd = _store.Connection.CreateCommand();
        cmd.CommandText = "DELETE FROM " + _table + " WHERE id = $i";
        cmd.Parameters.AddWithValue("$i", row.Id);
        cmd.ExecuteNonQuery();
        Load();
        Status = "Deleted " + row.Description + ".";
    }

    private bool IsDuplicate(string description, long? idToKeep)
    {
        using var cmd = _store.Connection.CreateCommand();
        // With $keep NULL the second test is true for every row, so all rows are counted; with an
        // id, that row is left out.
        cmd.CommandText = "SELECT COUNT(*) FROM " + _table + @"
WHERE description = $d COLLATE NOCASE AND ($keep IS NULL OR id <> $keep)";
        cmd.Parameters.AddWithValue("$d", description);
        cmd.Parameters.AddWithValue("$keep", (object?)idToKeep ?? DBNull.Value);
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
    }

    private bool IsReferenced(string description)
    {
        using var cmd = _store.Connection.CreateCommand();
        // Matches the description exactly, without IsDuplicate's NOCASE.
        cmd.CommandText = $"SELECT COUNT(*) FROM {_referenceTable} WHERE {_referenceColumn} = $d";
        cmd.Parameters.AddWithValue("$d", description);
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
    }

    private void Load()
    {
        Types.Clear();
        using var cmd = _store.Connection.CreateCommand();
        // Ordered by id, so new types appear last.
        cmd.CommandText = "SELECT id, description, code FROM " + _table + " ORDER BY id";
        using SqliteDataReader reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // A NULL description shows as empty text and is looked up as empty text in
            // IsReferenced.
            var description = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
            Types.Add(new SetupTypeRow(reader.GetInt64(0),
                                      description,
                                      reader.IsDBNull(2) ? null : reader.GetInt64(2))
                { UsageText = IsReferenced(description) ? "in use" : string.Empty });
        }
    }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Returns false and raises nothing when the value is unchanged; the name comes from the
        // calling property.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public void Dispose()
    {
        // A second Dispose does nothing, so the store is disposed once.
        if (_disposed) return;
        _disposed = true;
        _store.Dispose();
    }
}
