/*
 * Edits one lookup-code list in the company store. Setting SelectedKind loads that kind's rows
 * into Codes, and AddCode, RenameCode and MoveCode each write inside a transaction, then commit
 * and reload Codes. Each write statement passes through Runs, which picks the audit row key and
 * hands the command to Audited.Execute. A SQLite constraint failure becomes a rollback plus a
 * Message, not an exception. A successful write clears Message. With no store, every write returns
 * false and sets Message.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using TeldeFen.Store;
using Microsoft.Data.Sqlite;

namespace TeldeFen.App.ViewModels;

/// <summary>Behind the lookup-code editors (reference §4.4): Database > Information > X and Database >
/// Pay Structure > Pay Points.</summary>
public sealed class LookupCodeEditorViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// The store is opened only when the session is writable; otherwise it stays null and every
    /// edit reports an error. The view model owns whatever store it opens here.
    /// </summary>
    public LookupCodeEditorViewModel()
        : this(ShellSession.IsWritable ? ShellSession.OpenStore() : null)
    {
    }

    // The one place a lookup code is written (§4.4): every add/rename/reorder is a
    // transaction under an audit row.
    public LookupCodeEditorViewModel(CompanyStore? store = null, bool ownsStore = true)
    {
        _store = store;
        _ownsStore = ownsStore;
    }

    /// <summary>
    /// Null means there is nothing to write to; each public write checks this first.
    /// </summary>
    private readonly CompanyStore? _store;
    private readonly bool _ownsStore;
    /// <summary>
    /// Empty means no list is chosen; AddCode and LoadCodes both treat that as nothing to act on.
    /// </summary>
    private string _selectedKind = string.Empty;
    private string _message = string.Empty;

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<LookupCodeRow> Codes { get; } = new();

    /// <summary>
    /// Kind is the value stored in lookup_code.kind and Label is the text shown. SelectedKind must
    /// hold the Kind, not the Label, because LoadCodes and AddCode compare it with the kind column.
    /// </summary>
    public static IReadOnlyList<(string Kind, string Label)> Kinds { get; } = new[]
    {
        ("department", "Departments"),
        ("sub_department", "Sub-directories"),
        ("pay_point", "Pay Points"),
        ("cost_centre", "Cost Centres"),
        ("area", "Areas"),
        ("category", "Categories"),
        ("grade", "Grades"),
        ("job_grade", "Job Grading"),
        ("job_title", "Job Titles"),
        ("status", "Status"),
        ("payment_type", "Payment Types"),
    };

    /// <summary>
    /// Labels in the same order as Kinds, so an index into one matches the other.
    /// </summary>
    public static IReadOnlyList<string> KindNames { get; } = (from k in Kinds select k.Label).ToList();

    public string SelectedKind
    {
        get => _selectedKind;
        set
        {
            // Set returns true only on a real change, so assigning the same kind again does not
            // reload.
            if (Set(ref _selectedKind, value))
                LoadCodes();
        }
    }

    public string Message { get => _message; private set => Set(ref _message, value); }

    /// <summary>Add one code at the bottom of the list (reference §4.4: new codes are added
    /// in place while a screen is open).</summary>
    public bool AddCode(string code)
    {
        var store = _store;
        if (store is null || SelectedKind.Length == 0)
        {
            Message = "No lookup list selected.";
            return false;
        }

        // Trimmed before the blank check, so input of only spaces is rejected.
        var clean = code.Trim();
        if (clean.Length == 0) { Message = "A code cannot be blank."; return false; }

        using var transaction = store.Connection.BeginTransaction();
        var after = Json(SelectedKind, clean, null);
        using var insert = store.Connection.CreateCommand();
        insert.Transaction = transaction;
        // The new row goes after the current last one within its kind: with a highest sort_order
        // of 4 it gets 5, and an empty list starts at 1.
        insert.CommandText = """
            INSERT INTO lookup_code (kind, code, description, sort_order)
            VALUES ($kind, $code, NULL, (SELECT COALESCE(MAX(sort_order), 0) + 1 FROM lookup_code WHERE kind = $kind))
            """;
        insert.Parameters.AddWithValue("$kind", SelectedKind);
        insert.Parameters.AddWithValue("$code", clean);
        // This fails on a constraint error such as a duplicate code; the rollback discards the
        // insert and its audit row together.
        if (!Runs(store, transaction, "insert", null, after, insert, out var problem))
        {
            transaction.Rollback();
            Message = problem;
            return false;
        }

        transaction.Commit();
        LoadCodes();
        Message = string.Empty;
        return true;
    }

    public bool RenameCode(long id, string newCode)
    {
        var store = _store;
        if (store is null) { Message = "No company open."; return false; }
        var clean = newCode.Trim();
        if (clean.Length == 0) { Message = "A code cannot be blank."; return false; }

        // Read before the transaction to capture the audit "before" image and the row's kind; null
        // means the id no longer exists.
        var before = RowJson(store, id, out var kind);
        if (before is null) { Message = "That code is no longer in the list."; return false; }

        using var transaction = store.Connection.BeginTransaction();
        using var update = store.Connection.CreateCommand();
        update.Transaction = transaction;
        update.CommandText = "UPDATE lookup_code SET code = $code WHERE id = $id";
        update.Parameters.AddWithValue("$code", clean);
        update.Parameters.AddWithValue("$id", id);
        // The "after" image uses a null description, the same shape as the one RowJson builds.
        if (!Runs(store, transaction, "update", before, Json(kind, clean, null), update, out var problem))
        {
            transaction.Rollback();
            Message = problem;
            return false;
        }

        transaction.Commit();
        LoadCodes();
        Message = string.Empty;
        return true;
    }

    /// <summary>Move one code up or down within the list (positive <paramref name="delta"/>
    /// moves it down). Reorganise, not the master-detail "reorder at capture" retired in §0.4.</summary>
    public bool MoveCode(long id, int delta)
    {
        var store = _store;
        if (store is null) { Message = "No company open."; return false; }
        // A zero move is a no-op and leaves Message unchanged.
        if (delta == 0) return false;

        var rows = AllRows(store, id, out var kind);
        var index = rows.FindIndex(r => r.Id == id);
        if (index < 0) { Message = "That code is no longer in the list."; return false; }
        // Only the sign of delta counts, so any move is one step: delta 3 at index 2 targets index
        // 3.
        var neighbour = index + Math.Sign(delta);
        if (neighbour < 0 || neighbour >= rows.Count) { Message = "The code is already at that end of the list."; return false; }

        var mine = rows[index];
        var other = rows[neighbour];
        using var transaction = store.Connection.BeginTransaction();
        // The two rows swap sort orders inside one transaction, so if the second update fails the
        // first is undone as well.
        if (!SetSort(store, transaction, kind, mine, other.SortOrder, out var problem)
            || !SetSort(store, transaction, kind, other, mine.SortOrder, out problem))
        {
            transaction.Rollback();
            Message = problem;
            return false;
        }

        transaction.Commit();
        LoadCodes();
        Message = string.Empty;
        return true;
    }

    private void LoadCodes()
    {
        // Cleared first, so with no store or no kind the list shows empty.
        Codes.Clear();
        var store = _store;
        if (store is null || SelectedKind.Length == 0)
            return;
        using var cmd = store.Connection.CreateCommand();
        // Rows with no sort_order fall back to their id as position, and id breaks ties.
        cmd.CommandText = """
            SELECT id, code, description FROM lookup_code
            WHERE kind = $kind ORDER BY COALESCE(sort_order, id), id
            """;
        cmd.Parameters.AddWithValue("$kind", SelectedKind);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            Codes.Add(new LookupCodeRow(reader.GetInt64(0), reader.GetString(1),
                reader.IsDBNull(2) ? null : reader.GetString(2)));
    }

    private List<(long Id, string Code, long SortOrder)> AllRows(CompanyStore store, long id, out string kind)
    {
        kind = string.Empty;
        var rows = new List<(long, string, long)>();
        using var cmd = store.Connection.CreateCommand();
        // The subquery takes the kind from the given id, so a missing id yields no rows and kind
        // stays empty.
        cmd.CommandText = "SELECT id, code, COALESCE(sort_order, id), kind FROM lookup_code WHERE kind = (SELECT kind FROM lookup_code WHERE id = $id) ORDER BY COALESCE(sort_order, id), id";
        cmd.Parameters.AddWithValue("$id", id);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            rows.Add((reader.GetInt64(0), reader.GetString(1), reader.GetInt64(2)));
            // Every row shares the same kind, so overwriting it on each row is harmless.
            kind = reader.GetString(3);
        }

        return rows;
    }

    private string? RowJson(CompanyStore store, long id, out string kind)
    {
        kind = string.Empty;
        using var cmd = store.Connection.CreateCommand();
        cmd.CommandText = "SELECT kind, code FROM lookup_code WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id);
        using var reader = cmd.ExecuteReader();
        if (!reader.Read()) return null;
        kind = reader.GetString(0);
        return Json(kind, reader.GetString(1), null);
    }

    /// <summary>
    /// Audited with sort_order before and after images; the row id is passed as rowKey because Runs
    /// would otherwise read it from the command.
    /// </summary>
    private static bool SetSort(CompanyStore store, SqliteTransaction transaction, string kind, (long Id, string Code, long SortOrder) row, long sortOrder, out string problem)
    {
        using var sort = store.Connection.CreateCommand();
        sort.Transaction = transaction;
        sort.CommandText = "UPDATE lookup_code SET sort_order = $s WHERE id = $id";
        sort.Parameters.AddWithValue("$s", sortOrder);
        sort.Parameters.AddWithValue("$id", row.Id);
        return Runs(store, transaction, "update",
            SortJson(kind, row.Code, row.SortOrder),
            SortJson(kind, row.Code, sortOrder), sort, out problem, rowKey: row.Id);
    }

    /// <summary>Run one lookup_code statement through the audited executor (one action writes
    /// one audit row). A constraint failure — notably the UNIQUE(kind, code) duplicate —
    /// becomes the screen's sentence.</summary>
    private static bool Runs(CompanyStore store, SqliteTransaction transaction, string action, string? before, string after, SqliteCommand cmd, out string problem, long? rowKey = null)
    {
        // An insert has no $id parameter, so its key is the next id, read inside the same
        // transaction: with a highest id of 41 the key is 42. Updates use the $id parameter.
        var key = rowKey ?? (action == "insert"
            ? NextId(store, transaction)
            : Convert.ToInt64(cmd.Parameters["$id"].Value, CultureInfo.InvariantCulture));
        try
        {
            Audited.Execute(store.Connection, store.Actor, "lookup_code",
                key.ToString(CultureInfo.InvariantCulture), action, cmd, before, after);
            problem = string.Empty;
            return true;
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 19) // SQLITE_CONSTRAINT
        {
            problem = "That code is already in this list (" + ex.Message + ").";
            return false;
        }
    }

    private static long NextId(CompanyStore store, SqliteTransaction transaction)
    {
        using var cmd = store.Connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = "SELECT COALESCE(MAX(id), 0) + 1 FROM lookup_code";
        return (long)cmd.ExecuteScalar()!;
    }

    /// <summary>
    /// Audit image for adds and renames, with keys kind, code and description.
    /// </summary>
    private static string Json(string kind, string code, string? description) =>
        JsonSerializer.Serialize(new { kind, code, description });

    /// <summary>
    /// Audit image for moves; it records sort_order instead of description.
    /// </summary>
    private static string SortJson(string kind, string code, long sortOrder) =>
        JsonSerializer.Serialize(new { kind, code, sort_order = sortOrder });

    public void Dispose()
    {
        // A store passed in with ownsStore false belongs to the caller and is left open.
        if (_ownsStore)
            _store?.Dispose();
    }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Equal values raise no event and return false, which callers use to skip reloading.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }
}
