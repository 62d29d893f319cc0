using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using TeldeFen.Core.Statutory;
using TeldeFen.Engine;
using TeldeFen.Store;

namespace TeldeFen.App.ViewModels;

/// <summary>
/// One IRP5/IT3(a) code on the certificate-vs-detail total compare: the summed certificate
/// line value for the tax year against what the pay-run details sum to (the generator reads
/// the detail at pay-run close — a difference means the two disagree).
/// Codes present on only one side still show, with the other side as zero.
/// </summary>
public sealed record CodeCompareRow(
    int Code,
    string? Description,
    decimal CertificateTotal,
    decimal DetailTotal)
{
    /// <summary>Certificate total less detail total.</summary>
    public decimal Difference => CertificateTotal - DetailTotal;

    /// <summary>True when the two totals disagree.</summary>
    public bool Differs => Difference != 0m;

    /// <summary>
    /// Invariant culture with two decimals gives, for example, 1234.5 as "1234.50" whatever the
    /// desktop locale.
    /// </summary>
    public string CertificateText => CertificateTotal.ToString("0.00", CultureInfo.InvariantCulture);

    public string DetailText => DetailTotal.ToString("0.00", CultureInfo.InvariantCulture);

    public string DifferenceText => Difference.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>"differs" when the two totals disagree, else empty.</summary>
    public string Flag => Differs ? "differs" : string.Empty;
}

/// <summary>
/// A recent Easy File generation, for the drill-in list: the audited `statutory_run` row
/// that recorded it (made on every save).
/// </summary>
public sealed record EasyFileRunRow(
    long Id,
    string FileName,
    bool Live,
    int? RecordCount,
    string? Actor,
    string? AtUtc)
{
    /// <summary>"LIVE" for a live submission, "TEST" otherwise.</summary>
    public string LiveText => Live ? "LIVE" : "TEST";

    /// <summary>One line for the list.</summary>
    public string Label =>
        string.Format(CultureInfo.InvariantCulture, "{0}  {1}  {2}  records {3}  by {4}",
            AtUtc, FileName, LiveText, RecordCount?.ToString(CultureInfo.InvariantCulture) ?? "?", Actor);
}

/// <summary>
/// The Electronic Media screen: pick the SARS output encoding —
/// e@syFile, or IRP5/IT3(a) XML (SARS W-01-003 §5) — pick the tax year, and generate.
///
/// The tax-year picker is fed from the certificates actually compiled (`irp5_certificate`),
/// and a year with historic certificate rows but no current compile is named plainly instead
/// of being silently dropped — same gap the branch-reconciliation view (`PayrollRecord`)
/// guards.
///
/// The test/live choice (§4.3 flag 6020; §14.1 TEST audit/119) is an explicit, re-settable
/// desktop-user action: it is not swept with the other flags by the §7 Status=LIVE
/// defaulting rule (W-01-003 §4.2/§10.1), and only an owner may
/// choose LIVE (docs/security/roles.md). A LIVE save asks for confirmation first (the
/// Generate button confirms on a second press, since the desktop renews its session on
/// interaction; a single modal dialog is deferred).
///
/// The live code-by-code total compare is against the same branch's pay-run details
/// (`payroll_detail_earning/deduction/tax`), totalled for the tax-year [1 Mar, 29 Feb] —
/// the range the generator reads; `k9-bridge postings` remains the
/// cross-check against the reference extract.
///
/// Saving writes the file under its SARS-assigned filename into the chosen output folder,
/// records a `statutory_run` row, and logs the save. Certificates are never bound into the
/// file — they stay interim until SARS assigns the good-practice numbers (91001-59999).
///
/// Binds to the company store (`ShellSession.Company`) — how the shell hosts it.
/// </summary>
public sealed class ElectronicMediaViewModel : INotifyPropertyChanged, System.IDisposable
{
    private readonly CompanyStore _store;
    private readonly UserRole _role;
    private readonly RecentFilesStore? _recent;
    private readonly string? _companyDbPath;

    /// <summary>The pay-run path label used in the product's certificate screens.</summary>
    public const string ScreenPath = "SARS > Tax Year End > Generate IRP5 / IT3(a) Electronic Media";

    /// <summary>Raised when any displayed value changes (Avalonia binding contract).</summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    public ElectronicMediaViewModel(CompanyStore store, UserRole? role = null,
        RecentFilesStore? recent = null, string? companyDbPath = null)
    {
        _store = store ?? throw new System.ArgumentNullException(nameof(store));
        _role = role ?? ResolveRole(store);
        _recent = recent;
        _companyDbPath = companyDbPath;
        // The picker is fed from the certificates actually compiled: a year with historic
        // rows but no current compile is reprint-only, named rather than silently dropped.
        foreach (int year in CompiledTaxYears())
        {
            TaxYears.Add(year);
        }
        // The field is set directly, not through the setter, so the constructor does not raise
        // change events or load the compare twice; the LoadCompare below runs once.
        _selectedTaxYear = DefaultYear();
        _outputFolder = RecentFolder() ?? string.Empty;
        LoadCompare();
        LoadRuns();
    }

    /// <summary>
    /// Optional one-click entry (§5.6 item 1, as AgaCalcViewModel/Irp5VerificationViewModel):
    /// bind straight to a company file. Passing a passphrase for an encrypted file skips the
    /// interactive open.
    /// </summary>
    public static ElectronicMediaViewModel ForCompanyFile(string companyDbPath, string? passphrase = null)
    {
        // A null passphrase opens the file without one; any passphrase, even an empty one, takes
        // the encrypted open.
        CompanyStore store = passphrase == null
            ? CompanyStore.Open(companyDbPath)
            : CompanyStore.Open(companyDbPath, passphrase);
        store.Actor = ShellSession.Actor;
        RecentFilesStore recent = new RecentFilesStore(null);
        string? recentKey = companyDbPath;
        return new ElectronicMediaViewModel(store, null, recent, recentKey);
    }

    /// <summary>
    /// The compiled years the generator presents: a reprint-only legacy year (a 2014 extract
    /// after the 2015 upload) cannot have a live/test run generated against it, so the true
    /// compile buttons never offer one.
    /// </summary>
    public IReadOnlyList<int> GeneratableYears =>
        TaxYears.Where(year => Certificates.CompilesTaxYear(year)).ToList();

    /// <summary>The selected year is a reprint-only legacy year — compiled, but not generatable.</summary>
    public bool YearIsReprintOnly =>
        SelectedTaxYear is not 0 && !Certificates.CompilesTaxYear(SelectedTaxYear);

    private int _selectedTaxYear;

    /// <summary>The tax year to generate for — offered only if certificates were compiled for it.</summary>
    public int SelectedTaxYear
    {
        get => _selectedTaxYear;
        set
        {
            if (Set(ref _selectedTaxYear, value))
            {
                // A new year cancels any armed LIVE confirmation, so the second press cannot write
                // a year the user never confirmed.
                _liveConfirmed = false;
                LoadCompare();
                RaiseAll();
            }
        }
    }

    private bool _live;
    private bool _liveConfirmed;

    /// <summary>True for a LIVE submission; owner only.</summary>
    public bool Live
    {
        get => _live;
        set => RequestLive(value);
    }

    /// <summary>True for a TEST submission — the default.</summary>
    public bool Test
    {
        get => !_live;
        set => RequestLive(!value);
    }

    /// <summary>
    /// Sets the flag through the owner gate. A blocked LIVE request leaves TEST in effect
    /// and says so on the status line.
    /// </summary>
    public void RequestLive(bool live)
    {
        // A refused LIVE request leaves _live unchanged, so TEST stays in effect; the status line
        // explains why.
        if (live && !IsOwner)
        {
            Status = "Only an owner may submit a LIVE file (signed in as "
                + _roleText + "); the run stays TEST.";
            return;
        }
        // Re-selecting the current mode returns early and keeps an armed confirmation.
        if (_live == live)
        {
            return;
        }
        _live = live;
        _liveConfirmed = false;
        Raise(nameof(Live));
        Raise(nameof(Test));
        RaiseAll();
    }

    private string _outputFolder = string.Empty;

    /// <summary>
    /// The folder the SARS-named file is written into — the same location handling as the
    /// payslip/benefit export folders: seeded from this file's
    /// recent-files record; setting it remembers it, and an unusable folder surfaces as a
    /// Status message at save time.
    /// </summary>
    public string OutputFolder
    {
        get => _outputFolder;
        set
        {
            // Blank input clears the folder. Anything else is trimmed and made absolute, so a
            // relative path is resolved against the current directory at the time it is set.
            string normalised = string.IsNullOrWhiteSpace(value) ? string.Empty : Path.GetFullPath(value.Trim());
            if (Set(ref _outputFolder, normalised))
            {
                // Only a non-empty folder is remembered, and only when there is a recent-files
                // store and a company path to key it by; clearing the folder leaves the remembered
                // one as it was.
                if (normalised.Length > 0 && _recent != null && _companyDbPath is { Length: > 0 })
                {
                    _recent.SetExportFolder(_companyDbPath, normalised);
                }
                Raise(nameof(CanGenerate));
                Raise(nameof(GenerateBlockedReason));
            }
        }
    }

    /// <summary>True when a year and an output folder are both chosen and the year is generatable.</summary>
    public bool CanGenerate => SelectedTaxYear != 0 && !YearIsReprintOnly && OutputFolder.Length > 0;

    /// <summary>
    /// Why generation is blocked, in plain words: the no-compiled-data case (the year picker
    /// is empty), the missing output folder, or a reprint-only legacy year — which has historic
    /// certificates but no current compile, so it never offers a live/test run (there
    /// is no certificate PDF export, so the pointer is to the reprint route).
    /// </summary>
    public string GenerateBlockedReason
    {
        get
        {
            if (SelectedTaxYear == 0)
            {
                return "Nothing to generate: compile the certificates for a tax year first "
                    + "(SARS > Tax Year End > Compile IRP5 / IT3(a) Data).";
            }
            if (YearIsReprintOnly)
            {
                return Certificates.HistoricYearNote(SelectedTaxYear)
                    + ". Reprint them through the certificate report (R-12).";
            }
            return OutputFolder.Length == 0 ? "Choose the output folder first." : string.Empty;
        }
    }

    /// <summary>Owners may submit a LIVE file (roles.md).</summary>
    public bool IsOwner => _role == UserRole.Owner;

    /// <summary>Whether the LIVE choice is offered at all — owners only; employees see TEST fixed.</summary>
    public bool CanChooseLive => IsOwner;

    private string _roleText => Users.RoleText(_role).ToLowerInvariant();

    /// <summary>The selected year as text.</summary>
    public string YearText => SelectedTaxYear == 0
        ? string.Empty
        : new TaxYear(SelectedTaxYear).ToString() ?? SelectedTaxYear.ToString(CultureInfo.InvariantCulture);

    /// <summary>The file the SARS-assigned filename will give — current only (M-09).</summary>
    public string FileName => EasyFileExport.DefaultFileName(_store);

    private string _generatedPath = string.Empty;

    /// <summary>The path of the last file written this session, else empty.</summary>
    public string GeneratedPath
    {
        get => _generatedPath;
        private set
        {
            if (Set(ref _generatedPath, value))
            {
                Raise(nameof(ResultLine));
            }
        }
    }

    /// <summary>Size in bytes of the last file written this session.</summary>
    public long GeneratedSizeBytes { get; private set; }

    /// <summary>SHA-256 of the last file written this session (the saved-file checksum).</summary>
    public string GeneratedSha256 { get; private set; } = string.Empty;

    /// <summary>Number of data records in the last file written this session.</summary>
    public int RecordCount { get; private set; }

    /// <summary>Field 6020 — total code value.</summary>
    public long CodeValueTotal { get; private set; }

    /// <summary>Field 6030 — total amount of the "source" IRP5 codes (SARS spec p.7).</summary>
    public decimal AmountTotal { get; private set; }

    /// <summary>One line describing the last written file, else empty.</summary>
    public string ResultLine => GeneratedPath.Length != 0
        ? string.Format(CultureInfo.InvariantCulture,
            "{0}  {1:N0} bytes  SHA-256 {2}  records {3}",
            GeneratedPath, GeneratedSizeBytes, GeneratedSha256, RecordCount)
        : string.Empty;

    /// <summary>The totals line: field 6020, field 6030, the compare summary.</summary>
    public string TotalsText =>
        string.Format(CultureInfo.InvariantCulture, "6020 {0}   6030 {1:0.00}   codes {2}   differing {3}   net {4:0.00}",
            CodeValueTotal, AmountTotal, CompareRows.Count, DifferingCodes, NetDifference);

    /// <summary>How many codes disagree between the two totals.</summary>
    public int DifferingCodes => CompareRows.Count(row => row.Differs);

    /// <summary>Sum of the per-code differences (certificate less detail).</summary>
    public decimal NetDifference => CompareRows.Sum(row => row.Difference);

    /// <summary>Tax years that have compiled certificates, newest first — the picker's source.</summary>
    public ObservableCollection<int> TaxYears { get; } = new();

    /// <summary>The code-by-code compare for the selected tax year.</summary>
    public ObservableCollection<CodeCompareRow> CompareRows { get; } = new();

    /// <summary>The most recent audited Easy File generations for this company file (newest first).</summary>
    public IReadOnlyList<EasyFileRunRow> RecentRuns { get; private set; } = System.Array.Empty<EasyFileRunRow>();

    private string _status = string.Empty;

    /// <summary>Last generation message — blocked state, confirmation request, or result.</summary>
    public string Status
    {
        get => _status;
        private set => Set(ref _status, value);
    }

    /// <summary>
    /// Generates the electronic-media file for the chosen tax year: renders the file under its
    /// SARS-assigned filename into <see cref="OutputFolder"/>, records a `statutory_run` row,
    /// and logs the save. A LIVE save asks for confirmation first: the first
    /// press arms it, the second writes.
    /// </summary>
    public void Generate()
    {
        // A clerk is refused before any other check, so they get the role message rather than
        // a blocked-year or folder message.
        if (_role == UserRole.Clerk)
        {
            Status = "role denied: a " + Users.RoleText(UserRole.Clerk).ToLowerInvariant()
                + " may not generate electronic media (docs/security/roles.md); nothing written.";
            return;
        }
        if (!CanGenerate)
        {
            // A non-owner with LIVE set, a LIVE request that changed nothing, or an unchanged year
            // already returned before reaching here; this message covers an empty picker, a
            // reprint-only year or no folder, in that order.
            Status = GenerateBlockedReason;
            return;
        }
        // RequestLive already refuses LIVE to non-owners, so this is a second gate at write time;
        // it is checked before arming, so a non-owner never sees the confirmation prompt.
        if (Live && !IsOwner)
        {
            Status = "Only an owner may submit a LIVE file (signed in as "
                + _roleText + "); nothing written.";
            return;
        }
        // The first LIVE press only arms the confirmation and writes nothing; the second press
        // writes. Changing the year or the test/live choice disarms it, so a confirmation never
        // carries over to a different year or mode.
        if (Live && !_liveConfirmed)
        {
            _liveConfirmed = true;
            Status = string.Format(CultureInfo.InvariantCulture,
                "Generate a LIVE e@syFile for tax year {0} into {1}? This is a SARS submission. Click Generate again to confirm.",
                YearText, OutputFolder);
            return;
        }

        EasyFileExportResult saved;
        try
        {
            saved = EasyFileExport.Save(_store, SelectedTaxYear,
                new EasyFileOptions { Live = Live }, OutputFolder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Status = "The output folder cannot be written (" + ex.Message + "); nothing written.";
            return;
        }
        GeneratedPath = saved.FilePath;
        GeneratedSizeBytes = saved.SizeBytes;
        GeneratedSha256 = saved.Sha256;
        RecordCount = saved.RecordCount;
        CodeValueTotal = saved.TotalCodeValue;
        AmountTotal = saved.TotalAmount;
        // Disarm after a successful write, so the next LIVE save needs its own two presses. If
        // Save throws, this is skipped and the armed state stays set.
        _liveConfirmed = false;
        // Reload after writing so the compare and the recent-runs list include the run just
        // recorded.
        LoadCompare();
        LoadRuns();
        Status = string.Format(CultureInfo.InvariantCulture,
            "{0} file written for tax year {1}: {2}, {3} record(s), 6020 {4}, 6030 {5:0.00} (statutory_run #{6}).",
            Live ? "LIVE" : "TEST", YearText, Path.GetFileName(saved.FilePath),
            saved.RecordCount, saved.TotalCodeValue, saved.TotalAmount, saved.StatutoryRunId);
        RaiseAll();
    }

    /// <summary>
    /// Re-reads the compiled years and the selected year's code totals — on screen open and
    /// on demand (the compile screen's own Refresh;
    /// no background polling of a live store connection).
    /// </summary>
    public void Refresh()
    {
        List<int> years = CompiledTaxYears();
        TaxYears.Clear();
        foreach (int year in years)
        {
            TaxYears.Add(year);
        }
        // If the selected year is no longer compiled, fall back to the default year. The backing
        // field is set directly, so the setter's reload is skipped and the armed confirmation is
        // cleared here; LoadCompare below does the reload.
        if (!years.Contains(_selectedTaxYear))
        {
            _selectedTaxYear = DefaultYear();
            _liveConfirmed = false;
            Raise(nameof(SelectedTaxYear));
        }
        LoadCompare();
        LoadRuns();
        RaiseAll();
    }

    private bool _disposed;

    /// <summary>
    /// Closes the bound store — on shell close or company switch — so the file handle is
    /// released without waiting on the garbage collector.
    /// </summary>
    public void Dispose()
    {
        // A second Dispose does nothing, so the store is never disposed twice.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _store.Dispose();
    }

    private string? RecentFolder()
    {
        return _recent != null && _companyDbPath is { Length: > 0 }
            ? _recent.ExportFolderFor(_companyDbPath)
            : null;
    }

    /// <summary>The latest generatable year with certificates compiled; falls back to the
    /// newest reprint-only year (which selects empty — the legacy year is shown plainly).</summary>
    private int DefaultYear()
    {
        // GeneratableYears keeps the newest-first order of TaxYears, so index 0 is the latest
        // generatable year. With no compiled years at all this returns 0, which every check here
        // treats as no selection.
        return GeneratableYears.Count > 0 ? GeneratableYears[0] : TaxYears.FirstOrDefault();
    }

    /// <summary>Reads the tax years present in the certificate compile (newest first).</summary>
    private List<int> CompiledTaxYears()
    {
        List<int> years = new List<int>();
        using (SqliteCommand cmd = _store.Connection.CreateCommand())
        {
            cmd.CommandText = "SELECT DISTINCT tax_year FROM irp5_certificate ORDER BY tax_year DESC";
            using SqliteDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                years.Add(System.Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture));
            }
        }
        return years;
    }

    /// <summary>Sums certificate line values and detail totals per IRP5 code for the selected year.</summary>
    private void LoadCompare()
    {
        CompareRows.Clear();
        if (SelectedTaxYear == 0)
        {
            return;
        }
        TaxYear year = new TaxYear(SelectedTaxYear);
        // The dates are formatted as ISO yyyy-MM-dd, so BETWEEN compares the pay_date text in date
        // order. Both ends are inclusive, so a pay on the last day of the tax year counts.
        string start = year.Start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        string end = year.End.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        Dictionary<int, decimal> certificateTotals = new Dictionary<int, decimal>();
        Dictionary<int, string?> descriptions = new Dictionary<int, string?>();
        using (SqliteCommand cmd = _store.Connection.CreateCommand())
        {
            // The tax year is matched in the JOIN, so only lines whose certificate belongs to that
            // year are summed. MAX picks one description for each code when lines disagree.
            cmd.CommandText = @"SELECT l.irp5_code, SUM(l.total), MAX(l.description)
  FROM irp5_certificate_line l
  JOIN irp5_certificate c ON c.id = l.certificate_id AND c.tax_year = $y
 GROUP BY l.irp5_code";
            cmd.Parameters.AddWithValue("$y", SelectedTaxYear);
            using SqliteDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                int code = System.Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture);
                certificateTotals[code] = System.Convert.ToDecimal(reader.GetValue(1), CultureInfo.InvariantCulture);
                descriptions[code] = reader.IsDBNull(2) ? null : reader.GetString(2);
            }
        }

        Dictionary<int, decimal> detailTotals = new Dictionary<int, decimal>();
        using (SqliteCommand cmd = _store.Connection.CreateCommand())
        {
            // UNION ALL keeps duplicate rows, which SUM needs; plain UNION would merge identical
            // lines and under-count. Rows with no IRP5 code are dropped, so they never reach the
            // compare.
            cmd.CommandText = @"SELECT irp5_code, SUM(total), MAX(description) FROM (
    SELECT irp5_code, total, description FROM payroll_detail_earning    WHERE pay_date BETWEEN $s AND $e
    UNION ALL
    SELECT irp5_code, total, description FROM payroll_detail_deduction  WHERE pay_date BETWEEN $s AND $e
    UNION ALL
    SELECT irp5_code, total, description FROM payroll_detail_tax        WHERE pay_date BETWEEN $s AND $e
) WHERE irp5_code IS NOT NULL GROUP BY irp5_code";
            cmd.Parameters.AddWithValue("$s", start);
            cmd.Parameters.AddWithValue("$e", end);
            using SqliteDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                int code = System.Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture);
                detailTotals[code] = System.Convert.ToDecimal(reader.GetValue(1), CultureInfo.InvariantCulture);
                // TryAdd lets a description taken from the certificate lines win over the pay-run
                // detail one for the same code.
                descriptions.TryAdd(code, reader.IsDBNull(2) ? null : reader.GetString(2));
            }
        }

        // The union of both key sets keeps codes found on only one side, shown with zero on the
        // other. Sorting by code gives a stable row order.
        foreach (int code in certificateTotals.Keys.Union(detailTotals.Keys).OrderBy(c => c))
        {
            CompareRows.Add(new CodeCompareRow(
                code,
                descriptions.GetValueOrDefault(code),
                certificateTotals.GetValueOrDefault(code),
                detailTotals.GetValueOrDefault(code)));
        }
    }

    /// <summary>Reads the five most recent e@syFile saves for this company file, newest first.</summary>
    private void LoadRuns()
    {
        // Sorting by descending Id before Take(5) gives the five newest runs, assuming Id rises
        // with each save.
        RecentRuns = StatutoryRuns.List(_store, "easyfile")
            .OrderByDescending(run => run.Id)
            .Take(5)
            .Select(run => new EasyFileRunRow(run.Id, run.FileName, run.Live, run.RecordCount,
                run.Actor, run.AtUtc))
            .ToList();
        Raise(nameof(RecentRuns));
    }

    private void RaiseAll()
    {
        foreach (string name in new[] {
            nameof(CanGenerate), nameof(GenerateBlockedReason), nameof(YearText), nameof(TotalsText),
            nameof(DifferingCodes), nameof(NetDifference), nameof(CanChooseLive), nameof(Live),
            nameof(Test), nameof(FileName), nameof(YearIsReprintOnly), nameof(GeneratableYears), nameof(ResultLine) })
        {
            Raise(name);
        }
    }

    private static UserRole ResolveRole(CompanyStore store)
    {
        using (SqliteCommand cmd = store.Connection.CreateCommand())
        {
            // The user name is matched case-insensitively, and only enabled accounts count.
            cmd.CommandText = "SELECT role FROM app_user WHERE user_name = $u COLLATE NOCASE AND disabled = 0";
            cmd.Parameters.AddWithValue("$u", store.Actor);
            string? role = cmd.ExecuteScalar() as string;
            if (role != null)
            {
                return Users.ParseRole(role);
            }
        }
        // A file with no user accounts at all is run by its owner; a named actor that is
        // unknown or disabled gets the least-privileged role.
        using (SqliteCommand count = store.Connection.CreateCommand())
        {
            count.CommandText = "SELECT COUNT(*) FROM app_user";
            long users = System.Convert.ToInt64(count.ExecuteScalar(), CultureInfo.InvariantCulture);
            // With no accounts at all the file is run as owner; otherwise an unmatched actor is
            // treated as a clerk.
            return users == 0 ? UserRole.Owner : UserRole.Clerk;
        }
    }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Only a real change raises PropertyChanged and returns true; callers use that result to
        // skip reloads when the value is the same.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }

    private void Raise([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
