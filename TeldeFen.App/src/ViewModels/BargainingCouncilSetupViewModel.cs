using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using TeldeFen.Store;

namespace TeldeFen.App.ViewModels;

/// <summary>A council field key the company's earning or deduction types are mapped to.</summary>
public sealed record CouncilKey(string Name, string Description);

/// <summary>One bargaining_council_setup row: the key, the mapped definition's code and its type
/// (the earning or deduction description the council returns sum).</summary>
public sealed record CouncilSetupRow(long Id, string Key, string Code, string Type);

/// <summary>
/// Utilities &gt; Bargaining Councils &gt; Furniture / Textile / Metal Industries &gt; Setup: maps
/// the company's earning and deduction types to a council's keys in bargaining_council_setup, the
/// table Core's council returns (FbcReturn, FbcDeductions, TbcReturn, MibcExportWriter) read. The
/// three councils share the table and differ only in their keys and their weekly-hours key.
/// </summary>
public sealed class BargainingCouncilSetupViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>A council: the key its weekly hours are saved under and the keys it maps.</summary>
    public sealed record Council(string HoursKey, IReadOnlyList<CouncilKey> Keys);

    /// <summary>The Furniture Bargaining Council: the keys FbcReturn and FbcDeductions read.</summary>
    public static Council Furniture { get; } = new("HOURS",
    [
        new("CL", "Council levy (deduction; the return shows it twice)"),
        new("AF", "Agency fee (deduction)"),
        new("LP", "Leave pay (earning)"),
        new("HBF", "Holiday bonus fund (earning)"),
        new("DAD", "Death and disability (deduction or earning)"),
        new("FSBS", "Furnmed sick benefit (earning)"),
        new("SLR", "Dispute levy (deduction or earning)"),
        new("PF", "Provident fund (deduction or earning)"),
        new("APF", "Additional provident fund (deduction or earning)"),
        new("HOL", "Extra return column (deduction or earning)"),
    ]);

    /// <summary>The Textile Bargaining Council: the keys TbcReturn reads.</summary>
    public static Council Textile { get; } = new("THOURS",
    [
        new("TCL", "Council levy (deduction)"),
        new("TAF", "Agency fee, employee (deduction)"),
        new("TCAF", "Agency fee, employer (earning)"),
        new("THIV", "HIV/Aids contribution (earning)"),
    ]);

    /// <summary>
    /// The Metal Industries Bargaining Council: the keys MibcExportWriter reads. Nothing reads its
    /// weekly hours, so they go under a key of their own, away from Furniture's HOURS.
    /// </summary>
    public static Council Metal { get; } = new("MHOURS",
    [
        new("EIPF", "EIPF: employee deduction, employer earning"),
        new("EIPFV", "EIPF voluntary (deduction or earning)"),
        new("MIPF", "MIPF: employee deduction, employer earning"),
        new("MIPFV", "MIPF voluntary (deduction or earning)"),
        new("SPA", "SPA: employee deduction, employer earning"),
        new("CAL", "CAL levy (deduction)"),
        new("CDRL", "CDRL levy (deduction)"),
        new("CCBL", "CCBL levy (deduction)"),
        new("CVLE", "CVLE levy (deduction)"),
    ]);

    private readonly CompanyStore _store;
    private readonly Council _council;
    private string? _selectedKey;
    private CouncilSetupRow? _selectedRow;
    private string _status = string.Empty;
    private bool _disposed;

    /// <summary>Furniture unless another council is given.</summary>
    public BargainingCouncilSetupViewModel(CompanyStore store, Council? council = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _council = council ?? Furniture;
        Keys = _council.Keys;
        Load();
    }

    /// <summary>Opens the company file for this screen; the store is the view model's to dispose.</summary>
    public static BargainingCouncilSetupViewModel ForCompanyFile(string companyDbPath, string? passphrase = null, Council? council = null)
    {
        var store = passphrase is null ? CompanyStore.Open(companyDbPath) : CompanyStore.Open(companyDbPath, passphrase);
        store.Actor = ShellSession.Actor;
        return new BargainingCouncilSetupViewModel(store, council);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public IReadOnlyList<CouncilKey> Keys { get; }

    /// <summary>This council's rows, the weekly-hours row among them, in setup order.</summary>
    public ObservableCollection<CouncilSetupRow> Rows { get; } = new();

    /// <summary>The key name picked in the key list; new mappings go under it.</summary>
    public string? SelectedKey { get => _selectedKey; set => Set(ref _selectedKey, value); }

    public CouncilSetupRow? SelectedRow { get => _selectedRow; set => Set(ref _selectedRow, value); }

    public string Status { get => _status; private set => Set(ref _status, value); }

    /// <summary>
    /// Saves the weekly hours into both the code and the type of the council's hours row, the
    /// legacy shape: FbcReturn reads the code, TbcReturn the type.
    /// </summary>
    public void SetWeeklyHours(string hours)
    {
        hours = hours.Trim();
        if (!decimal.TryParse(hours, NumberStyles.Number, CultureInfo.InvariantCulture, out _))
        {
            Status = "Weekly hours must be a number, e.g. 45 or 42.5.";
            return;
        }

        var existing = Rows.FirstOrDefault(r => string.Equals(r.Key, _council.HoursKey, StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            Insert(_council.HoursKey, hours, hours);
        }
        else
        {
            Exec("UPDATE bargaining_council_setup SET code = $code, type = $type WHERE id = $id",
                ("$code", hours), ("$type", hours), ("$id", existing.Id));
        }

        Load();
        Status = "Weekly hours saved: " + hours + ".";
    }

    /// <summary>Maps a definition (its code and type) to a council key.</summary>
    public void AddMapping(string key, string code, string type)
    {
        if (key.Length == 0 || type.Trim().Length == 0)
        {
            Status = "Pick a council key and type the definition's type to map it.";
            return;
        }

        Insert(key, code.Trim(), type.Trim());
        Load();
        Status = "Mapped " + type.Trim() + " to " + key + ".";
    }

    /// <summary>
    /// Maps a definition picked as a list entry, "code type": the code is the entry's first four
    /// characters (the legacy Left(item, 4)), the type the rest.
    /// </summary>
    public void MapFromListEntry(string key, string listEntry)
    {
        var entry = listEntry.Trim();
        var code = entry.Length > 4 ? entry[..4] : entry;
        AddMapping(key, code, entry[code.Length..].Trim().TrimStart('-').Trim());
    }

    public void UpdateMapping(CouncilSetupRow row, string code, string type)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (type.Trim().Length == 0)
        {
            Status = "Type the definition's type to map it.";
            return;
        }

        Exec("UPDATE bargaining_council_setup SET code = $code, type = $type WHERE id = $id",
            ("$code", code.Trim()), ("$type", type.Trim()), ("$id", row.Id));
        Load();
        Status = "Updated the " + row.Key + " mapping to " + type.Trim() + ".";
    }

    /// <summary>
    /// Takes the mapping out of the setup, so the council returns stop counting its type. The
    /// table has no active flag, so the row goes (the audit trigger keeps what it held).
    /// </summary>
    public void Deactivate(CouncilSetupRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        Exec("DELETE FROM bargaining_council_setup WHERE id = $id", ("$id", row.Id));
        Load();
        Status = "Deactivated the " + row.Key + " mapping of " + row.Type + ".";
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _store.Dispose();
    }

    /// <summary>A new row goes last in setup order, where the returns read it after the older ones.</summary>
    private void Insert(string key, string code, string type) =>
        Exec("""
            INSERT INTO bargaining_council_setup (name, code, type, legacy_order)
            VALUES ($name, $code, $type, (SELECT IFNULL(MAX(legacy_order), -1) + 1 FROM bargaining_council_setup))
            """, ("$name", key), ("$code", code), ("$type", type));

    private void Load()
    {
        Rows.Clear();
        var names = Keys.Select(k => k.Name).Append(_council.HoursKey).ToList();
        using var cmd = _store.Connection.CreateCommand();
        cmd.CommandText = "SELECT id, name, IFNULL(code, ''), IFNULL(type, '') FROM bargaining_council_setup WHERE upper(trim(name)) IN ("
            + string.Join(", ", names.Select((_, i) => "$k" + i.ToString(CultureInfo.InvariantCulture)))
            + ") ORDER BY legacy_order, id";
        for (var i = 0; i < names.Count; i++)
        {
            cmd.Parameters.AddWithValue("$k" + i.ToString(CultureInfo.InvariantCulture), names[i]);
        }

        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            Rows.Add(new CouncilSetupRow(reader.GetInt64(0), reader.GetString(1).Trim(), reader.GetString(2), reader.GetString(3)));
        }

        SelectedRow = null;
    }

    private void Exec(string sql, params (string Name, object Value)[] args)
    {
        using var cmd = _store.Connection.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args)
        {
            cmd.Parameters.AddWithValue(name, value);
        }

        cmd.ExecuteNonQuery();
    }

    private void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }
}
