using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using TeldeFen.App.Reports;
using TeldeFen.Core;
using TeldeFen.Engine;
using TeldeFen.Store;

namespace TeldeFen.App.ViewModels;

/// <summary>
/// Drives the Reports > Corrections screen: one row per
/// engine defect E-01 through E-14 with its state this tax year, a per-company
/// switch for the defects that have one, and a before-and-after
/// document that still has to be signed before a switch is recorded.
/// </summary>
public sealed class CorrectionsViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly CompanyStore _store;
    private readonly UserRole? _explicitRole;
    private string _status = string.Empty;
    private CorrectionsRow? _selectedDefect;
    private (string Defect, int Year, string SignOff, string Note)? _pending;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The engine's own correction flags (Corrections.cs), E-01 to E-14.
    /// Not hardcoded: a register row labelled engine-owned must be a defect
    /// the engine really has a flag for, so a typo in the view-model can
    /// never silently mislabel a record flag as switchable.
    /// </summary>
    private static readonly IReadOnlySet<string> EngineFlagIds =
        typeof(Corrections).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                           .Where(p => p.PropertyType == typeof(bool) && p.Name.Length == 3 && p.Name[0] == 'E' && char.IsDigit(p.Name[1]))
                           .Select(p => "E-" + p.Name[1..])
                           .ToHashSet(StringComparer.Ordinal);

    /// <summary>Opens one company file's engine correction store.</summary>
    public static CorrectionsViewModel ForCompanyFile(string companyDbPath, string? passphrase = null)
    {
        var store = passphrase is null
            ? CompanyStore.Open(companyDbPath)
            : CompanyStore.Open(companyDbPath, passphrase);
        store.Actor = ShellSession.Actor;
        return new CorrectionsViewModel(store);
    }

    public CorrectionsViewModel(CompanyStore store, UserRole? role = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _explicitRole = role;
        Load();
    }

    /// <summary>
    /// The register: one row per engine defect, E-01 to E-14. Bound with
    /// <see cref="SelectedDefect"/> to the data grid.
    /// </summary>
    public ObservableCollection<CorrectionsRow> Rows { get; } = new();

    public CorrectionsRow? SelectedDefect
    {
        get => _selectedDefect;
        set => Set(ref _selectedDefect, value);
    }

    /// <summary>
    /// The plain-language outcome of the last action, shown on the screen.
    /// </summary>
    public string Status
    {
        get => _status;
        set => Set(ref _status, value);
    }

    public int NextSwitchYear
    {
        get
        {
            var current = TaxYear.ForDate(DateOnly.FromDateTime(DateTime.Today));
            return current.Next().EndingYear;
        }
    }

    public int CurrentReportYear =>
        TaxYear.ForDate(DateOnly.FromDateTime(DateTime.Today)).EndingYear;

    /// <summary>
    /// The role passed in, or else the one the open company file holds for
    /// the signed-in user; a user not on file counts as owner.
    /// </summary>
    public UserRole Role => _explicitRole ?? ResolveRole(_store);

    public bool IsOwner => Role == UserRole.Owner;

    public void Refresh() => Load();

    /// <summary>The per-company switch on for a defect.</summary>
    public void SwitchOn(string defectId, int fromTaxYearEndingYear,
                         string signOffBy, string note, bool confirmed)
        => Flip(on: true, defectId, fromTaxYearEndingYear, signOffBy, note, confirmed);

    /// <summary>
    /// The per-company switch off for a defect, from the given tax year onwards.
    /// </summary>
    public void SwitchOff(string defectId, int fromTaxYearEndingYear,
                          string signOffBy, string note, bool confirmed)
        => Flip(on: false, defectId, fromTaxYearEndingYear, signOffBy, note, confirmed);

    /// <summary>Drops a confirmation held over from a first attempt.</summary>
    public void CancelFlip()
    {
        _pending = null;
        Status = "Flip cancelled; nothing written.";
    }

    /// <summary>
    /// The corrections register as a markdown report: every defect's state
    /// for a tax year - legacy behaviour or corrected, and by whom - plus
    /// the before-and-after diff for one defect. This is the document that
    /// gets signed before a switch is recorded.
    /// </summary>
    public string BuildReport(int taxYearEndingYear, string? defectId = null)
    {
        Load();
        var year = new TaxYear(taxYearEndingYear);
        var builder = new System.Text.StringBuilder();
        builder.AppendLine($"# Corrections report — tax year {year} (1 March {year.EndingYear - 1} to {year.End.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)})");
        builder.AppendLine();
        builder.AppendLine("Legacy behaviour is the faithful port (ADR-0002, D-07); a corrected defect runs from its");
        builder.AppendLine("switch's tax year onwards. No company is switched on in phase 3 - a flip needs the");
        builder.AppendLine("phase 5 accountant sign-off (PDR decision D-07, dated 2026-10-25).");
        builder.AppendLine();
        builder.AppendLine("| Defect | State this year | Corrected from | Signed off by | When | Note |");
        builder.AppendLine("|---|---|---|---|---|---|");
        foreach (var row in Rows)
        {
            var corrected = row.CorrectedFromYear is { } y && y <= taxYearEndingYear;
            builder.AppendLine(
                $"| {row.DefectId} | {(corrected ? "corrected" : "legacy")} | " +
                $"{row.CorrectedFromYear?.ToString(CultureInfo.InvariantCulture) ?? "—"} | " +
                $"{(corrected ? row.SignOffBy ?? "—" : "—")} | " +
                $"{(corrected ? row.SignedUtc ?? "—" : "—")} | " +
                $"{(corrected ? row.SignOffNote ?? "—" : "—")} |");
        }

        builder.AppendLine();
        foreach (var row in Rows.Where(r => r.Locked))
        {
            var from = new TaxYear(row.CorrectedFromYear!.Value).Start;
            builder.AppendLine(
                $"- {row.DefectId} cannot be switched off: " +
                $"{TaxRunsFrom(from).ToString(CultureInfo.InvariantCulture)} tax run(s) exist for a pay date from " +
                $"{from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)} (tax year {new TaxYear(row.CorrectedFromYear!.Value)} onwards), so " +
                $"that year already runs the corrected behaviour (ADR-0002).");
        }

        var report = ResolveReportDefect(defectId);
        if (report is not null)
        {
            builder.AppendLine();
            builder.AppendLine($"## Before and after — what {report} does to this year");
            builder.AppendLine();
            builder.Append(CorrectionReport.Run(_store, report, taxYearEndingYear).ToMarkdown());
        }

        return builder.ToString();
    }

    private void Flip(bool on, string defectId, int fromTaxYearEndingYear,
                      string signOffBy, string note, bool confirmed)
    {
        Load();

        var row = Rows.FirstOrDefault(r => string.Equals(r.DefectId, defectId, StringComparison.Ordinal));
        if (row is null)
        {
            Status = $"{defectId} is not a known engine defect (E-01 to E-14); nothing written.";
            return;
        }
        if (!IsOwner)
        {
            Status = $"Only an owner may switch {defectId} ({Users.RoleText(Role)} signed in); nothing written.";
            return;
        }
        if (!row.Switchable)
        {
            Status = $"{defectId} has no per-company switch ({row.NotSwitchableReason}); nothing written.";
            return;
        }
        if (fromTaxYearEndingYear < NextSwitchYear)
        {
            Status = $"{defectId}: a flip must take effect from the next tax year ({new TaxYear(NextSwitchYear)}) or later - " +
                     $"tax year {new TaxYear(fromTaxYearEndingYear)} has already run its own arithmetic; nothing written.";
            return;
        }
        if (string.IsNullOrWhiteSpace(signOffBy) || string.IsNullOrWhiteSpace(note))
        {
            Status = $"{defectId}: the sign-off name and note are both required before a flip (phase 5 rule); nothing written.";
            return;
        }
        if (!on && row.CorrectedFromYear is null)
        {
            Status = $"{defectId} is not switched on; nothing to switch off.";
            return;
        }
        if (on && row.CorrectedFromYear is { } already)
        {
            Status = $"{defectId} is already switched on from tax year {new TaxYear(already)}; switch it off first.";
            return;
        }
        if (!on && row.Locked)
        {
            var locked = new TaxYear(row.CorrectedFromYear!.Value).Start;
            Status = $"{defectId} cannot be switched off: a tax run exists for a pay date from " +
                     $"{locked:yyyy-MM-dd} (Run report for the detail).";
            return;
        }

        var request = (defectId, fromTaxYearEndingYear, signOffBy: signOffBy.Trim(), note: note.Trim());
        if (_pending != request)
        {
            _pending = request;
            Status = $"Confirm: switch {(on ? "on" : "off")} {defectId} from tax year {new TaxYear(fromTaxYearEndingYear)}, " +
                     $"signed off by {request.signOffBy}. Repeat the action, confirmed, to write it.";
            return;
        }
        if (!confirmed)
        {
            Status = $"Confirm: switch {(on ? "on" : "off")} {defectId} from tax year {new TaxYear(fromTaxYearEndingYear)} - not confirmed yet; nothing written.";
            return;
        }
        _pending = null;

        try
        {
            // A switch needs a sign-off behind it; the older one is reused when
            // one is already on file for this defect/year, otherwise a fresh
            // sign-off is recorded from a before-and-after document saved now.
            var signOffId = ResolveSignOff(row.DefectId, fromTaxYearEndingYear) ?? RecordFlipSignOff(row.DefectId, fromTaxYearEndingYear, request.signOffBy, request.note);

            if (on)
                CorrectionsStore.Move(_store, row.DefectId, fromTaxYearEndingYear, signOffId, _store.Actor);
            else
                CorrectionsStore.Revert(_store, row.DefectId, fromTaxYearEndingYear, signOffId, _store.Actor);
        }
        catch (InvalidOperationException ex)
        {
            Status = ex.Message;
            return;
        }

        Load();
        Status = on
            ? $"{defectId} switched on from tax year {new TaxYear(fromTaxYearEndingYear)}, signed off by {request.signOffBy}."
            : $"{defectId}: the correction stops applying from tax year {new TaxYear(fromTaxYearEndingYear)} " +
              $"(a switch effective from an earlier year stays in force for those years), signed off by {request.signOffBy}.";
    }

    /// <summary>
    /// Records a sign-off over the saved before-and-after report: the SHA-256
    /// of the saved file, the signer, the signer's role, and the defects it
    /// covers.
    /// </summary>
    public long? RecordSignOff(string? reportPath, string signerName, string signerRole,
                               string? note, int taxYearEndingYear)
    {
        if (!IsOwner)
        {
            Status = $"Only an owner may record a correction sign-off (signed in as {Users.RoleText(Role)}); nothing written.";
            return null;
        }
        if (string.IsNullOrWhiteSpace(signerName) || string.IsNullOrWhiteSpace(signerRole))
        {
            Status = "The signer's name and role are both required before a sign-off is recorded; nothing written.";
            return null;
        }
        if (string.IsNullOrWhiteSpace(reportPath) || !File.Exists(reportPath))
        {
            Status = "Pick the saved before-and-after report first: a sign-off is recorded against a file that exists, so its hash is real.";
            return null;
        }

        var defects = Rows.Select(r => r.DefectId).ToList();
        if (SelectedDefect is not null) defects = [SelectedDefect.DefectId];

        try
        {
            var id = CorrectionSignOff.Record(_store, CorrectionSignOffLevel.Company,
                taxYearEndingYear, defects, reportPath,
                signerName.Trim(), signerRole.Trim(),
                string.IsNullOrWhiteSpace(note) ? null : note.Trim(), _store.Actor);
            Load();
            Status = $"Sign-off {id.ToString(CultureInfo.InvariantCulture)} recorded for tax year {new TaxYear(taxYearEndingYear)} " +
                     $"({string.Join(", ", defects)}), signed by {signerName.Trim()} ({signerRole.Trim()}); " +
                     $"a move against it still needs the two confirmations.";
            return id;
        }
        catch (Exception ex) when (ex is ArgumentException or FileNotFoundException or IOException)
        {
            Status = "The sign-off was not recorded: " + ex.Message;
            return null;
        }
    }

    /// <summary>The sign-offs already recorded for a tax year, for the screen to list.</summary>
    public IReadOnlyList<CorrectionSignOffRow> SignOffsFor(int taxYearEndingYear)
        => CorrectionSignOff.Find(_store, taxYearEndingYear);

    /// <summary>The markdown report for the next switch year and the selected defect.</summary>
    public string BeforeAndAfter()
        => BuildReport(NextSwitchYear, SelectedDefect?.DefectId);

    /// <summary>
    /// The PDF saved by the last <see cref="BeforeAndAfterReport"/>, for the screen's
    /// file picker to offer as the sign-off target.
    /// </summary>
    public string? BeforeAndAfterPath { get; private set; }

    /// <summary>
    /// Saves the before-and-after PDF to the report folder and returns
    /// its path, so a sign-off can be taken over the same file it was hashed
    /// from.
    /// </summary>
    public string? BeforeAndAfterReport()
    {
        var defectId = ResolveReportDefect(null);
        if (defectId is null)
        {
            Status = "Pick a defect in the list first: the before-and-after document is always the one of a single registered defect.";
            return null;
        }
        var taxYear = NextSwitchYear;
        try
        {
            var report = new CorrectionBeforeAfterReport { DefectId = defectId };
            var result = report.Build(new ReportContext
            {
                Store = _store,
                TaxYear = taxYear,
                GeneratedOn = DateTimeOffset.UtcNow,
            });
            var folder = ReportFolder;
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, $"{defectId}-{taxYear.ToString(CultureInfo.InvariantCulture)}.pdf");
            File.WriteAllBytes(path, result.ToPdf());
            BeforeAndAfterPath = path;
            Status =
                $"Before and after {defectId} for tax year {new TaxYear(taxYear)}: saved to {path} " +
                "(Reports > Corrections > Before and after). Have it signed, then record the sign-off against this file.";
            return path;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            Status = "The before-and-after report was not opened: " + ex.Message;
            return null;
        }
    }

    private long? ResolveSignOff(string defectId, int year)
        => CorrectionSignOff.Find(_store, year).LastOrDefault(s => s.DefectIds.Contains(defectId, StringComparer.Ordinal))?.Id;

    /// <summary>
    /// Saves the markdown report for one defect and year and records it as
    /// the company-level sign-off the switch is attributed to.
    /// </summary>
    private long RecordFlipSignOff(string defectId, int year, string signerName, string note)
    {
        var folder = ReportFolder;
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, $"{defectId}-{year.ToString(CultureInfo.InvariantCulture)}-{Path.GetFileNameWithoutExtension(_store.FilePath ?? "memory")}.md");
        File.WriteAllText(path, BuildReport(year, defectId));
        return CorrectionSignOff.Record(_store, CorrectionSignOffLevel.Company, year,
            [defectId], path, signerName, Users.RoleText(Role), note, _store.Actor);
    }

    internal static string ReportFolder
        => Path.Combine(Path.GetTempPath(), "pa-corrections");

    internal const int HashPrefixLength = 8;

    private void Load()
    {
        var switches = new Dictionary<string, (int Year, string By, string Note, string At, long? SignedId)>(StringComparer.Ordinal);
        using (var cmd = _store.Connection.CreateCommand())
        {
            cmd.CommandText = "SELECT defect_id, effective_tax_year, signed_off_by, signed_off_note, signed_off_utc, signoff_id " +
                              "FROM rule_switch ORDER BY defect_id, effective_tax_year";
            using var r = cmd.ExecuteReader();
            while (r.Read())
               switches.TryAdd(r.GetString(0), (r.GetInt32(1), r.GetString(2), r.GetString(3), r.GetString(4), r.IsDBNull(5) ? null : r.GetInt64(5)));
        }

        var signoffs = new Dictionary<long, (string By, string At, string Hash, string? Note)>();
        using (var cmd = _store.Connection.CreateCommand())
        {
            cmd.CommandText = "SELECT id, signer_name, note, signed_utc, report_sha256 FROM correction_signoff ORDER BY id";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var hash = r.GetString(4);
                signoffs[r.GetInt64(0)] = (r.GetString(1), r.GetString(3), hash[..Math.Min(HashPrefixLength, hash.Length)], r.IsDBNull(2) ? null : r.GetString(2));
            }
        }

        // Clearing the rows clears the list's selection, so the selected defect is found again after the refill.
        var selected = SelectedDefect?.DefectId;
        Rows.Clear();
        foreach (var defect in CorrectionCatalogue.All)
        {
            var has = switches.TryGetValue(defect.Id, out var sw);

            // A switch is locked once a tax run exists for a pay date from
            // the start of its tax year.
            var locked = has && TaxRunsFrom(new TaxYear(sw.Year).Start) > 0;
            var by = has ? sw.By : null;
            var note = has ? sw.Note : null;
            var at = has ? sw.At : null;
            string? hash = null;
            if (has && sw.SignedId is { } id && signoffs.TryGetValue(id, out var so))
            {
                by = so.By;
                at = so.At;
                hash = so.Hash;
                note ??= so.Note;
            }

            Rows.Add(new CorrectionsRow(
                defect.Id,
                defect.Meaning,
                EngineSwitchable: EngineFlagIds.Contains(defect.Id),
                Corrected: has,
                CorrectedFromYear: has ? sw.Year : null,
                SignOffBy: by,
                SignOffNote: note,
                SignedUtc: at,
                Locked: locked,
                Area: defect.Area,
                Switchable: defect.Switchable,
                NotSwitchableReason: defect.Switchable ? null : "corrected as a record, not by a switch (see " + defect.RecordPath + ")",
                SarsReference: defect.SarsReference,
                SignOffId: has ? sw.SignedId : null,
                SignOffHash: hash));
        }

        SelectedDefect = Rows.FirstOrDefault(r => r.DefectId == selected);
    }

    /// <summary>
    /// The defect the before-and-after report is built on: the explicit one,
    /// the row selected in the register, or - so a non-technical user is
    /// never left without a document - the first defect the engine still
    /// owns.
    /// </summary>
    private string? ResolveReportDefect(string? defectId)
    {
        var id = defectId ?? SelectedDefect?.DefectId ?? Rows.FirstOrDefault(r => r.EngineSwitchable)?.DefectId;
        return id is not null && Rows.Any(r => string.Equals(r.DefectId, id, StringComparison.Ordinal)) ? id : null;
    }

    /// <summary>
    /// How many tax runs exist for a pay date at or after a given start date.
    /// </summary>
    private long TaxRunsFrom(DateOnly fromDate)
    {
        using var cmd = _store.Connection.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM tax_run WHERE pay_date >= $d";
        cmd.Parameters.AddWithValue("$d", fromDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    private static UserRole ResolveRole(CompanyStore store)
    {
        using var cmd = store.Connection.CreateCommand();
        cmd.CommandText = "SELECT role FROM app_user WHERE user_name = $u COLLATE NOCASE AND disabled = 0";
        cmd.Parameters.AddWithValue("$u", store.Actor);
        // A disabled user row reads as a clerk, so it keeps no owner rights; no row reads as Owner.
        return cmd.ExecuteScalar() is string role ? Users.ParseRole(role)
            : Users.IsDisabled(store, store.Actor) ? UserRole.Clerk : UserRole.Owner;
    }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        PropertyChanged?.Invoke(this, new(name));
        return true;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _store.Dispose();
    }

    private bool _disposed;
}
