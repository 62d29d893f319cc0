using Microsoft.Data.Sqlite;
using TeldeFen.Core.Statutory;
using TeldeFen.Store;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace TeldeFen.App.ViewModels;

/// <summary>
/// Recent UIF runs row. <c>FileName</c> holds whatever was recorded, which may be a full path.
/// </summary>
public sealed record UifRunRow(
    long Id, string Period, bool Live, string FileName, string Sha256,
    string Actor, string AtUtc, int? RecordCount)
{
    /// <summary>Test | Live.</summary>
    public string LiveText => Live ? "LIVE" : "TEST";

    /// <summary>The short name shown in the list (the stored value may be a full path).</summary>
    public string ShortFileName => Path.GetFileName(FileName);
}

/// <summary>
/// The UIF e-Filing screen: pick a calendar month, choose Test or Live (Owner only), optionally
/// exclude employees, tick other companies to include, and write one aggregated declaration
/// over the signed-in company and every included company.
/// </summary>
public sealed class UifFileViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>The statutory_run Kind for this screen.</summary>
    public const string Kind = "uif";

    private readonly CompanyStore _store;   // always the SIGNED-IN company: runs and the month options
    private readonly UserRole _role;
    private readonly string? _companyDbPath;
    private readonly RecentFilesStore _companies;
    private readonly string _currentCompanyName;
    /// <summary>
    /// The other companies ticked on this screen, open read-only while the declaration is built.
    /// </summary>
    private readonly List<CompanyStore> _includedStores = new();
    private UifMonthOption? _selectedMonth;
    private bool _isLive;
    private bool _livePending;
    private string _outputFolder;
    private bool _canExport;
    private bool _allEmployees = true;
    private string _status = string.Empty;
    private string _exportedFile = string.Empty;
    private string _exportedSha = string.Empty;
    private string _blockedReason = "Select a payroll month first.";
    private bool _disposed;

    /// <summary>The signed-in company's payroll months.</summary>
    public ObservableCollection<UifMonthOption> Months { get; } = new();
    public ObservableCollection<UifEmployeeRow> Employees { get; } = new();
    public ObservableCollection<UifRunRow> RecentRuns { get; } = new();

    /// <summary>
    /// The other company files, each of which can be ticked to be included in the declaration.
    /// </summary>
    public ObservableCollection<UifCompanyRow> Companies { get; } = new();
    /// <summary>
    /// How the last declaration's company lines split, printed beside the TOTALS line.
    /// Empty until a declaration is written.
    /// </summary>
    public string CompanyBreakdownText { get; private set; } = string.Empty;

    public UifFileViewModel(CompanyStore store, string? companyDbPath = null, UserRole? role = null,
        RecentFilesStore? companies = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _role = role ?? ResolveRole(store);
        _companyDbPath = companyDbPath ?? CompanyPathOf(store);
        _companies = companies ?? new RecentFilesStore(null);
        _currentCompanyName = ReadCompanyName(store, _companyDbPath);
        _outputFolder = OutputFolderFor(_companyDbPath);
        LoadMonths();
        LoadEmployees();
        LoadCompanies();
        LoadRuns();
        UpdateExportState();
        // On opening, the status line shows why export is blocked. With no month selected that is
        // "Select a payroll month first."
        _status = _blockedReason;
    }

    /// <summary>
    /// Open the UIF screen for a company file chosen in the picker.
    /// </summary>
    public static UifFileViewModel ForCompanyFile(string companyDbPath, string? passphrase = null)
    {
        // Without a passphrase the single-argument Open overload is used.
        CompanyStore store = passphrase is null ? CompanyStore.Open(companyDbPath) : CompanyStore.Open(companyDbPath, passphrase);
        store.Actor = ShellSession.Actor;
        return new UifFileViewModel(store, companyDbPath);
    }

    /// <summary>The payroll month to declare (the calendar month containing these pay dates).</summary>
    public UifMonthOption? SelectedMonth
    {
        get => _selectedMonth;
        set { if (Set(ref _selectedMonth, value)) UpdateExportState(); }
    }

    /// <summary>
    /// The declaration type. Not a user-settable toggle: <see cref="RequestLive"/> /
    /// <see cref="RequestTest"/> are the only writers, and <see cref="LiveConfirmationPending"/>
    /// is the confirmation step before LIVE takes effect.
    /// </summary>
    public bool IsLive { get => _isLive; private set { if (Set(ref _isLive, value)) Raise(nameof(DeclarationTypeText)); } }

    /// <summary>True while TEST is selected and the first click on LIVE is waiting for confirmation.</summary>
    public bool LiveConfirmationPending { get => _livePending; private set => Set(ref _livePending, value); }

    /// <summary>"TEST" | "LIVE" - drives the TEST/LIVE toggle and the run history label.</summary>
    public string DeclarationTypeText => IsLive ? "LIVE" : "TEST";

    /// <summary>
    /// May this session choose LIVE at all. LIVE is an Owner decision; on any other role
    /// <see cref="RequestLive"/> keeps the declaration as TEST.
    /// </summary>
    public bool CanChooseLive => _role == UserRole.Owner;

    /// <summary>
    /// When set, every employee is included; changing it ticks or unticks every employee row.
    /// </summary>
    public bool AllEmployees
    {
        get => _allEmployees;
        set
        {
            if (Set(ref _allEmployees, value))
            {
                foreach (UifEmployeeRow e in Employees)
                {
                    e.Included = value;
                }
            }
        }
    }

    /// <summary>Where the declaration file is written (defaults to the company file's folder).</summary>
    public string OutputFolder { get => _outputFolder; set => Set(ref _outputFolder, string.IsNullOrWhiteSpace(value) ? _outputFolder : value); }
    public string Status { get => _status; private set => Set(ref _status, value); }
    public bool CanExport { get => _canExport; private set => Set(ref _canExport, value); }

    /// <summary>The reason the export button is disabled (empty when it is enabled).</summary>
    public string BlockedReason { get => _blockedReason; private set => Set(ref _blockedReason, value); }

    /// <summary>Filled after an export: the path of the written file.</summary>
    public string ExportedFile { get => _exportedFile; private set { Set(ref _exportedFile, value); Raise(nameof(HasResult)); Raise(nameof(ExportedFileName)); } }
    /// <summary>Just the file name, for the result card.</summary>
    public string ExportedFileName => Path.GetFileName(_exportedFile);
    /// <summary>Filled after an export: the SHA-256 of the file.</summary>
    public string ExportedSha256 { get => _exportedSha; private set { Set(ref _exportedSha, value); Raise(nameof(HasResult)); } }
    public bool HasResult => _exportedFile.Length > 0;

    public decimal Total8130 { get; private set; }
    /// <summary>Gross subject to UIF.</summary>
    public decimal Total8135 { get; private set; }
    public decimal Total8140 { get; private set; }
    public int Total8150 { get; private set; }
    /// <summary>Terminated employees not included in the declaration.</summary>
    public int TerminatedNotIncluded { get; private set; }
    /// <summary>True when the declaration was written as .csv (under 11 employees).</summary>
    public bool CsvFallback { get; private set; }

    /// <summary>"8130 ...   8135 ...   8140 ...   8150 N   not included N".</summary>
    public string TotalsText
        => string.Format(CultureInfo.InvariantCulture, "8130 {0:0.00}   8135 {1:0.00}   8140 {2:0.00}   8150 {3}   not included {4}",
            Total8130, Total8135, Total8140, Total8150, TerminatedNotIncluded);

    /// <summary>Switch to LIVE: Owner only, and only on a second, confirming request.</summary>
    public void RequestLive()
    {
        // Non-Owner sessions are always forced back to TEST and any pending confirmation is
        // cleared, so LIVE can never be reached from that role.
        if (!CanChooseLive)
        {
            Status = "A LIVE UIF declaration needs an Owner session (this session is "
                + Users.RoleText(_role) + "); the file was written as TEST.";
            IsLive = false;
            LiveConfirmationPending = false;
            return;
        }
        // Once LIVE is already set, another request changes nothing and leaves the pending flag
        // false.
        if (IsLive)
        {
            return;
        }
        // The first request only arms the confirmation. The second request switches to LIVE.
        // RequestTest in between disarms it.
        if (!LiveConfirmationPending)
        {
            LiveConfirmationPending = true;
            Status = "LIVE declaration: the file will be the one sent to the Department of Labour. Press 'LIVE' again to confirm.";
            return;
        }
        LiveConfirmationPending = false;
        IsLive = true;
        Status = "Declaration type is LIVE.";
    }

    /// <summary>
    /// Switch back to TEST. Always accepted; no confirmation.
    /// </summary>
    public void RequestTest()
    {
        LiveConfirmationPending = false;
        IsLive = false;
        Status = "Declaration type is TEST.";
    }

    /// <summary>Generate the month's declaration file.</summary>
    public void Export()
    {
        if (!CanExport || _selectedMonth is null)
        {
            Status = BlockedReason;
            return;
        }

        var options = new UifFileOptions
        {
            Live = IsLive,
            // null = every employee.
            EmployeeIds = AllEmployees ? null
                : Employees.Where(e => e.Included).Select(e => e.EmployeeId).ToList()
        };
        List<string> skipped = OpenIncludedStores(_selectedMonth, out List<string> companyNames,
            out List<UifCompanyRow> rows);
        // The declaration is built in memory first, so nothing is written to disk if WriteCombined
        // throws. The included stores are still closed by the finally block in that case.
        using var ms = new MemoryStream();
        UifDeclarationResult result;
        try
        {
            // The whole declaration in one file: the signed-in company and every included company.
            result = UifDeclarationWriter.WriteCombined(_store, _includedStores,
                _selectedMonth.Year, _selectedMonth.Month, options, ms);
        }
        finally
        {
            // The stores opened for this export only - never the session's own.
            CloseIncludedStores();
        }
        // The hash is taken over exactly the bytes written to disk, so the SHA-256 shown matches
        // the file's contents.
        byte[] bytes = ms.ToArray();
        string sha = StatutoryRuns.Sha256Of(bytes);
        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(_outputFolder);
        string dest = Path.Combine(_outputFolder, result.FileName);
        // A file of the same name already in the folder is overwritten.
        File.WriteAllBytes(dest, bytes);

        Total8130 = result.TotalGross;
        Total8135 = result.TotalGrossSubjectToUif;
        Total8140 = result.TotalUif;
        Total8150 = result.TotalEmployees;
        TerminatedNotIncluded = result.TerminatedNotIncluded;
        CsvFallback = result.CsvFallback;
        ExportedFile = dest;
        ExportedSha256 = sha;
        CompanyBreakdownText = BreakdownOf(result, companyNames);
        // Each included company's row shows its own line count; the counts start with the
        // signed-in company, so the included rows begin at the second count.
        for (int i = 0; i < rows.Count && i + 1 < result.CompanyLineCounts.Count; i++)
        {
            rows[i].Lines = result.CompanyLineCounts[i + 1].ToString(CultureInfo.InvariantCulture);
        }
        // The run list is reloaded from the signed-in company's store after the file is written.
        LoadRuns();
        RaiseTotals();
        Status = string.Format(CultureInfo.InvariantCulture,
            "UIF file {0} written ({1}, declaration {2}, {3} record{4}){5}.{6}",
            result.FileName, IsLive ? "LIVE" : "TEST", result.DeclarationNumber, result.EmployeeRecords,
            result.EmployeeRecords == 1 ? string.Empty : "s",
            CsvFallback ? " - as .csv, the legacy's under-11-employee form" : string.Empty,
            skipped.Count == 0 ? string.Empty : "  Skipped: " + string.Join("; ", skipped));
    }

    /// <summary>
    /// Opens each ticked company read-only. A file that will not open, or whose month cannot be
    /// exported, is skipped with the reason noted on its row; the reasons are returned.
    /// </summary>
    private List<string> OpenIncludedStores(UifMonthOption month, out List<string> names, out List<UifCompanyRow> rows)
    {
        var skipped = new List<string>();
        // Names start with the signed-in company so that names[i] lines up with
        // CompanyLineCounts[i] in BreakdownOf. Only companies that opened and passed the month
        // check are appended after it.
        names = new List<string> { _currentCompanyName };
        rows = new List<UifCompanyRow>();
        // Releases any stores left from an earlier export before reopening the ticked ones, so a
        // company is never held open twice.
        CloseIncludedStores();
        foreach (UifCompanyRow row in Companies)
        {
            // Every row's line count and note are cleared first, so an unticked or newly skipped
            // company does not keep figures from the previous export.
            row.Lines = string.Empty;
            row.Note = string.Empty;
            if (!row.Included)
            {
                continue;
            }
            CompanyStore opened;
            try
            {
                opened = CompanyStore.OpenReadOnly(row.Path, null);
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or SqliteException)
            {
                row.Note = "skipped: " + ex.Message;
                skipped.Add(row.Name + " - " + ex.Message);
                continue; // the other companies still go in
            }
            // The month must be exportable in that company's file too.
            UifMonth? ticked = UifDeclarationWriter.Months(opened)
                .FirstOrDefault(m => m.Year == month.Year && m.Month == month.Month);
            // A company is included only when it has the same calendar month and that month is
            // exportable in its own file. For example, 2024-03 ticked here with no March pay dates
            // over there skips that company.
            if (ticked is null || !ticked.CanExport)
            {
                // A skipped store never reaches _includedStores, so CloseIncludedStores would not
                // see it. It has to be disposed here.
                opened.Dispose();
                string why = ticked?.BlockedReason ?? "the company file has no pay dates in that month";
                row.Note = "skipped: " + why;
                skipped.Add(row.Name + " - " + why);
                continue;
            }
            _includedStores.Add(opened);
            names.Add(row.Name);
            rows.Add(row);
        }

        return skipped;
    }

    private void CloseIncludedStores()
    {
        foreach (CompanyStore store in _includedStores)
        {
            store.Dispose();
        }
        _includedStores.Clear();
    }

    /// <summary>
    /// "Company A 7, Company B 5 = 12 lines". The counts run primary company first.
    /// </summary>
    private static string BreakdownOf(UifDeclarationResult result, List<string> names)
    {
        IReadOnlyList<int> counts = result.CompanyLineCounts;
        // The shorter of the two lists sets the limit, so a count without a name, or a name
        // without a count, is dropped rather than indexed.
        int n = Math.Min(counts.Count, names.Count);
        var parts = new List<string>(n);
        for (int i = 0; i < n; i++)
        {
            parts.Add(names[i] + " " + counts[i].ToString(CultureInfo.InvariantCulture));
        }

        // The total comes from EmployeeRecords, not from summing the parts. Example: "Alpha 7,
        // Beta 5 = 12 lines".
        return string.Join(", ", parts) + " = "
            + result.EmployeeRecords.ToString(CultureInfo.InvariantCulture)
            + (result.EmployeeRecords == 1 ? " line" : " lines");
    }

    /// <summary>Reload months, companies and runs, keeping the selected month where it still exists.</summary>
    public void Refresh()
    {
        (int Year, int Month)? keep = _selectedMonth is null ? null : (_selectedMonth.Year, _selectedMonth.Month);
        LoadMonths();
        if (keep is { } idx)
        {
            // When the kept month no longer exists, the selection becomes null. UpdateExportState
            // then blocks export with "Select a payroll month first."
            _selectedMonth = Months.FirstOrDefault(m => m.Year == idx.Year && m.Month == idx.Month);
            Raise(nameof(SelectedMonth));
        }
        LoadCompanies();
        LoadRuns();
        UpdateExportState();
    }

    public void Dispose()
    {
        // Dispose can be called more than once. Only the first call releases anything.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        CloseIncludedStores();
        // This view model owns the store it was given and closes it here, including a store passed
        // in by the caller.
        _store.Dispose();
    }

    // ----- loading helpers ------------------------------------------------------------------

    private void LoadMonths()
    {
        Months.Clear();
        foreach (UifMonth m in UifDeclarationWriter.Months(_store))
        {
            Months.Add(new UifMonthOption(m.Year, m.Month, m.LastPayDate, m.CanExport, m.BlockedReason));
        }
    }

    /// <summary>
    /// Every employee, ordered by surname, then first name, then employee number.
    /// </summary>
    private void LoadEmployees()
    {
        Employees.Clear();
        using SqliteCommand cmd = _store.Connection.CreateCommand();
        cmd.CommandText = """
SELECT id, COALESCE(employee_number, ''),
       TRIM(COALESCE(first_name, '') || ' ' || COALESCE(last_name, ''))
FROM employee
ORDER BY COALESCE(last_name, ''), COALESCE(first_name, ''), COALESCE(employee_number, '')
""";
        using SqliteDataReader r = cmd.ExecuteReader();
        while (r.Read())
        {
            Employees.Add(new UifEmployeeRow(r.GetInt64(0), r.GetString(1), r.GetString(2)));
        }
    }

    /// <summary>
    /// Every OTHER recent company file, minus any file that no longer exists, ordered by name.
    /// Never includes <see cref="_companyDbPath"/>.
    /// </summary>
    private void LoadCompanies()
    {
        // Seeding the set with the signed-in company's full path keeps it out of Companies. The
        // same set also drops duplicate recent entries that resolve to one path. Comparison is
        // ordinal, so paths that differ only in letter case count as different.
        string? currentFull = _companyDbPath is { Length: > 0 } p ? Path.GetFullPath(p) : null;
        var seen = currentFull is null
            ? new HashSet<string>(StringComparer.Ordinal)
            : new HashSet<string>(StringComparer.Ordinal) { currentFull };
        var list = new List<UifCompanyRow>();
        foreach (string file in _companies.Load())
        {
            string full;
            try
            {
                full = Path.GetFullPath(file);
            }
            catch (ArgumentException)
            {
                // Path.GetFullPath throws ArgumentException for malformed paths. Such an entry is
                // skipped and the remaining files still load.
                continue; // a corrupt recent-files entry - ignored, not fatal
            }
            // Files that no longer exist are left out, so a ticked row always pointed at an
            // existing file when the list was loaded.
            if (seen.Add(full) && File.Exists(full))
            {
                list.Add(new UifCompanyRow(full, ReadCompanyName(full)));
            }
        }

        Companies.Clear();
        foreach (UifCompanyRow row in list.OrderBy(r => r.Name, StringComparer.Ordinal))
        {
            Companies.Add(row);
        }
    }

    private static string ReadCompanyName(CompanyStore store, string? companyDbPath)
    {
        using SqliteCommand cmd = store.Connection.CreateCommand();
        cmd.CommandText = "SELECT name FROM company ORDER BY id LIMIT 1";
        // When there is no company row, or the name is null, non-text or empty, the label falls
        // back to the file name without its extension, or "this company" when there is no path.
        return cmd.ExecuteScalar() is string name && name.Length > 0 ? name : FileOf(companyDbPath);
    }

    /// <summary>
    /// Another company's name off its own file. Failing to open it must never break this
    /// screen - the row still exists, labelled with its file name so it can be seen.
    /// </summary>
    private static string ReadCompanyName(string companyDbPath)
    {
        try
        {
            using CompanyStore store = CompanyStore.OpenReadOnly(companyDbPath, null);
            return ReadCompanyName(store, companyDbPath);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or SqliteException)
        {
            return FileOf(companyDbPath);
        }
    }

    private static string FileOf(string? path)
        => path is { Length: > 0 } p ? Path.GetFileNameWithoutExtension(p) : "this company";

    private void LoadRuns()
    {
        RecentRuns.Clear();
        // Only the five most recent runs of this Kind are listed.
        foreach (StatutoryRunRow r in StatutoryRuns.Recent(_store, Kind, 5))
        {
            RecentRuns.Add(new UifRunRow(r.Id, r.Period ?? string.Empty, r.Live, r.FileName, r.Sha256, r.Actor, r.AtUtc, r.RecordCount));
        }
    }

    /// <summary>Enable export iff a month is selected and that month can be exported.</summary>
    private void UpdateExportState()
    {
        if (_selectedMonth is null)
        {
            CanExport = false;
            BlockedReason = "Select a payroll month first.";
            return;
        }
        string? blocked = _selectedMonth.CanExport
            ? null
            : _selectedMonth.BlockedReason ?? "The UIF e-File can only be generated on the last Paydate of the month.";
        CanExport = blocked is null;
        BlockedReason = blocked ?? string.Empty;
    }

    /// <summary>The company file's folder - where the declaration lands. Falls back to the temp folder when no file is open.</summary>
    private static string OutputFolderFor(string? companyDbPath)
        => companyDbPath is { Length: > 0 } p
            ? Path.GetDirectoryName(Path.GetFullPath(p)) ?? Path.GetTempPath()
            : Path.GetTempPath();

    /// <summary>The signed-in user's role; an actor with no user row counts as Owner, a disabled one as a clerk.</summary>
    private static UserRole ResolveRole(CompanyStore store)
    {
        using SqliteCommand cmd = store.Connection.CreateCommand();
        cmd.CommandText = "SELECT role FROM app_user WHERE user_name = $u COLLATE NOCASE AND disabled = 0";
        cmd.Parameters.AddWithValue("$u", store.Actor);
        // When no user matches the actor (case-insensitive), the session counts as Owner and may
        // choose LIVE; a disabled user counts as a clerk and may not.
        return cmd.ExecuteScalar() is string role ? Users.ParseRole(role)
            : Users.IsDisabled(store, store.Actor) ? UserRole.Clerk : UserRole.Owner;
    }

    private static string? CompanyPathOf(CompanyStore store)
    {
        var path = store.FilePath;
        // ":memory:" is SQLite's in-memory database and has no folder. Returning null sends output
        // to the temp folder.
        return path is { Length: > 0 } p && p != ":memory:" ? p : null;
    }

    private void RaiseTotals()
    {
        foreach (var p in new[] { nameof(Total8130), nameof(Total8135), nameof(Total8140), nameof(Total8150), nameof(TerminatedNotIncluded), nameof(CsvFallback), nameof(TotalsText), nameof(CompanyBreakdownText) })
        {
            Raise(p);
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // An unchanged value raises no event and returns false. Setting AllEmployees to its
        // current value therefore leaves individually ticked rows alone.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }
}
