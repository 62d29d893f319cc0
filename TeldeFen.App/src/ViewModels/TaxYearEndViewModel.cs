using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using TeldeFen.App.Reports;
using TeldeFen.Core.Statutory;
using TeldeFen.Store;

namespace TeldeFen.App.ViewModels;

/// <summary>
/// The Tax Year End checklist for one company. Every step is an action: it
/// either opens a screen, renders the step's PDF report for the chosen tax
/// year, or stays listed but disabled until it is built.
///
/// A step's done state is kept per tax year in the
/// year_end_step(tax_year, step, done_by, done_utc) table, upserted on a tick
/// and deleted on an un-tick.
/// </summary>
/// <remarks>
/// <para>
/// The ViewModel is headless and constructor-injected. It holds no UI: the
/// "open a window" decision is a <see cref="TaxYearEndOpen"/> returned to a
/// thin view that does the Avalonia navigation, and the lookups the "is this
/// step wired" decision needs (which <c>[ShellScreen]</c> window a path
/// resolves to, which report id is registered) are Func seams whose defaults
/// are <see cref="ScreenRegisteredAt"/> and ReportRegistry. The store is
/// injected (<see cref="ForCompanyFile"/> is the thin Open-then-hand-over
/// front), so a test runs on an in-memory store.
/// </para>
/// <para>
/// <see cref="Years"/> lists only the tax years the company's own pay dates
/// fall in, newest first; it does not grow to the current calendar year.
/// </para>
/// </remarks>
public sealed class TaxYearEndViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly CompanyStore _store;
    private readonly UserRole _role;
    private readonly Func<string, Type?> _screenLookup;
    private readonly Func<string, bool> _reportLookup;
    private bool _biAnnualMode;
    private TaxYearEndYearOption? _selectedYear;
    private bool _yearFinal;
    private bool _disposed;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The checklist rows, one per year end step.</summary>
    public ObservableCollection<TaxYearEndRow> Rows { get; } = new();

    /// <summary>The tax years the company has pay dates in, newest first.</summary>
    public ObservableCollection<TaxYearEndYearOption> Years { get; } = new();

    /// <param name="role">
    /// The signed in operator's role. Null resolves it from the store's actor
    /// the way the shell does (an actor with no enabled user row resolves to
    /// Owner); an explicit role lets a test drive the gate both ways.
    /// </param>
    public TaxYearEndViewModel(
        CompanyStore store,
        UserRole? role = null,
        Func<string, Type?>? screenLookup = null,
        Func<string, bool>? reportLookup = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        _store = store;
        _role = role ?? ResolveRole(store);
        // The mode is read once here from the store, not per year, so it reflects the lock as
        // stored when the screen opens; a year change does not re-read it.
        _biAnnualMode = Certificates.BiAnnualLocked(store);
        _screenLookup = screenLookup ?? ScreenRegisteredAt;
        _reportLookup = reportLookup ?? (id => ReportRegistry.Find(id) is not null);

        // Rows are built before the years so the row set is complete even when the company has no
        // pay dates and Years stays empty.
        foreach (var step in TaxYearEndSteps.All)
        {
            Rows.Add(new TaxYearEndRow(this, step));
        }

        foreach (var year in LoadYears())
        {
            Years.Add(year);
        }

        // Years is sorted newest first, so this picks the latest tax year; with no pay dates it
        // stays null and every year-bound action answers "Pick a tax year first."
        _selectedYear = Years.FirstOrDefault();
        ReloadTicks();
    }

    /// <summary>
    /// Open the company file and build the ViewModel on it, stamping the
    /// shell's actor on the store. The role is always derived from the store,
    /// never supplied.
    /// </summary>
    public static TaxYearEndViewModel ForCompanyFile(string companyDbPath, string? passphrase = null)
    {
        // A null passphrase takes the single-argument Open overload rather than passing null
        // through to the passphrase one.
        var store = passphrase is null
            ? CompanyStore.Open(companyDbPath)
            : CompanyStore.Open(companyDbPath, passphrase);
        // The actor is stamped before construction because the constructor resolves the role from
        // it and SetDone writes it as done_by.
        store.Actor = ShellSession.Actor;
        return new TaxYearEndViewModel(store);
    }

    /// <summary>The tax year the checklist is reading and driving toward.</summary>
    public TaxYearEndYearOption? SelectedYear
    {
        get => _selectedYear;
        set
        {
            // Set raises SelectedYear only when the value actually changes, so re-selecting the
            // same year re-reads nothing.
            if (Set(ref _selectedYear, value))
            {
                // Done state is per year: a year change re-reads every tick.
                foreach (var row in Rows)
                {
                    // Done has no backing field; its getter queries year_end_step, so raising it
                    // is what makes each row re-read for the new year.
                    row.RaiseDone();
                }
                ReloadTicks();
                RaiseYearFinal();
                // The period dates hang off the selected year's ending year, so the banner
                // bindings go stale without this.
                RaisePeriod();
            }
        }
    }

    /// <summary>
    /// Whether the chosen year has been certified final: any
    /// irp5_certificate row for the year has is_final = 1.
    /// </summary>
    public bool YearFinal
    {
        get => _yearFinal;
        private set => Set(ref _yearFinal, value);
    }

    /// <summary>The selected year's certificate state, in words.</summary>
    public string YearStatusText => SelectedYear is { } year
        ? YearFinal
            ? $"Tax year {year.EndingYear}: certificates are FINAL (signed off)."
            : $"Tax year {year.EndingYear}: certificates are not final yet."
        : "This company has no pay runs yet.";

    /// <summary>The outcome of the last step attempted, refusals included, for the view to show.</summary>
    public string Status
    {
        get => _status;
        set => Set(ref _status, value);
    }

    /// <summary>
    /// Whether the operator's role may see the Tax Year End checklist
    /// (docs/security/roles.md).
    /// </summary>
    public bool IsOwner => RoleGate.CanSee(_role, "SARS > Tax Year End");

    /// <summary>
    /// Re-read the year finality from the store and re-raise the gate: the
    /// screen calls this once it is worked on again, because the steps run as
    /// other screens while it sits behind them.
    /// </summary>
    public void Refresh()
    {
        ReloadTicks();
        RaiseYearFinal();
    }

    private string _status = string.Empty;

    /// <summary>
    /// The Bi Annual / Normal completion-period selection. Setting it writes
    /// the company's certificate lock for the selected tax year. Off is
    /// Normal: the full tax year. On is Bi Annual: 1 Mar to 31 Aug of the
    /// year before the tax year's ending year.
    /// </summary>
    public bool BiAnnualMode
    {
        get => _biAnnualMode;
        set
        {
            // An unchanged value returns before any store write, so a binding echo never relocks
            // the year.
            if (_biAnnualMode == value)
            {
                return;
            }

            // The lock is per tax year, so with no year there is nothing to write and the mode
            // stays unchanged.
            if (SelectedYear is null)
            {
                Status = "Pick a tax year first.";
                return;
            }

            // The store is written before the field changes, so if LockBiAnnual throws, the mode
            // and the banner keep their old value.
            Certificates.LockBiAnnual(_store, SelectedYear.EndingYear, value);
            _biAnnualMode = value;
            Status = value
                ? $"Bi Annual: tax year {SelectedYear.EndingYear} locked, the checklist works 1 Mar {SelectedYear.EndingYear - 1} to 31 Aug {SelectedYear.EndingYear - 1}."
                : $"Bi annual lock released; tax year {SelectedYear.EndingYear} is worked as the full year again.";
            RaisePeriod();
        }
    }

    /// <summary>
    /// The completion period this year end is being driven for, derived from
    /// <see cref="BiAnnualMode"/> rather than stored.
    /// </summary>
    public CertificatePeriod Period =>
        BiAnnualMode ? CertificatePeriod.Interim : CertificatePeriod.Annual;

    /// <summary>The first day of the selected year's selected completion
    /// period (<see cref="Period"/>), for the screen's period banner.</summary>
    public DateOnly PeriodStart => PeriodWindow().Start;

    /// <summary>The last day of the selected year's selected completion
    /// period (see <see cref="PeriodStart"/>), for the screen's period
    /// banner.</summary>
    public DateOnly PeriodEnd => PeriodWindow().End;

    /// <summary>The selected year's selected completion period, in words, for
    /// the screen's period banner.</summary>
    public string PeriodText => SelectedYear is { } year
        ? Period == CertificatePeriod.Annual
            ? $"Tax year {year.EndingYear}: full year, 1 Mar {year.EndingYear - 1} to {PeriodEnd:yyyy-MM-dd}."
            : $"Tax year {year.EndingYear}: interim (bi-annual) period, 1 Mar {year.EndingYear - 1} to 31 Aug {year.EndingYear - 1}."
        : "Pick a tax year to see the period its steps work.";

    /// <summary>
    /// With no year selected this returns default dates; the text properties check SelectedYear
    /// themselves rather than showing them.
    /// </summary>
    private (DateOnly Start, DateOnly End) PeriodWindow() =>
        SelectedYear is { } year
            ? CertificatePeriods.Window(new TeldeFen.Engine.TaxYear(year.EndingYear), Period)
            : default;

    /// <summary>Raise the five completion-period bindings together.</summary>
    internal void RaisePeriod()
    {
        // All five are raised together because Period, PeriodStart, PeriodEnd and PeriodText are
        // computed from BiAnnualMode and have no change events of their own.
        Raise(nameof(BiAnnualMode), nameof(Period), nameof(PeriodStart), nameof(PeriodEnd), nameof(PeriodText));
    }

    /// <summary>The persisted done state for one step of the selected year.</summary>
    public bool IsDone(TaxYearEndRow row)
    {
        if (SelectedYear is null)
        {
            return false;
        }

        using var command = _store.Connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM year_end_step WHERE tax_year = $y AND step = $s";
        command.Parameters.AddWithValue("$y", SelectedYear.EndingYear);
        command.Parameters.AddWithValue("$s", row.Number);
        // COUNT(*) comes back from SQLite as a long; converting with the invariant culture keeps
        // the read independent of the machine's locale.
        return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
    }

    /// <summary>
    /// Set or clear one step's done state for the selected year: an upsert into
    /// year_end_step, stamped with the store's actor and the UTC time, on a
    /// tick; a delete on an un-tick.
    /// </summary>
    public void SetDone(TaxYearEndRow row, bool done)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (SelectedYear is null)
        {
            Status = "Pick a tax year first.";
            return;
        }

        using var command = _store.Connection.CreateCommand();
        if (done)
        {
            command.CommandText =
                "INSERT INTO year_end_step (tax_year, step, done_by, done_utc) "
                + "VALUES ($y, $s, $who, $when) "
                + "ON CONFLICT (tax_year, step) DO UPDATE SET done_by = $who, done_utc = $when";
            command.Parameters.AddWithValue("$y", SelectedYear.EndingYear);
            command.Parameters.AddWithValue("$s", row.Number);
            command.Parameters.AddWithValue("$who", _store.Actor);
            command.Parameters.AddWithValue("$when", Audit.TimestampUtc(DateTime.UtcNow));
        }
        else
        {
            // Un-ticking a step that was never ticked deletes nothing and is not an error.
            command.CommandText = "DELETE FROM year_end_step WHERE tax_year = $y AND step = $s";
            command.Parameters.AddWithValue("$y", SelectedYear.EndingYear);
            command.Parameters.AddWithValue("$s", row.Number);
        }

        command.ExecuteNonQuery();
        // Only this row is raised; the getter re-reads the store, so the tick shows what was
        // written.
        row.RaiseDone();
    }

    /// <summary>
    /// Whether the step is actually built. Asked live rather than from a frozen
    /// flag: a step with a screen path is built when that screen is found; a
    /// step without one is built when its report id is registered.
    /// </summary>
    public bool IsBuilt(TaxYearEndRow row)
    {
        var definition = row.Definition;
        var screenPath = definition.ScreenPath;
        if (!string.IsNullOrEmpty(screenPath))
        {
            // A step with a screen path is judged on the screen alone; its report id is never
            // consulted, even when the screen is not found.
            return _screenLookup(screenPath) is not null;
        }

        var reportId = definition.ReportId;
        return !string.IsNullOrEmpty(reportId) && _reportLookup(reportId);
    }

    /// <summary>
    /// Whether this operator may open the step at all: true on any step that
    /// is not owner-only, and on every step when the operator may see the
    /// checklist. The VM refuses an owner-only step here rather than trusting
    /// the view to have hidden it.
    /// </summary>
    public bool IsAllowedByRole(TaxYearEndRow row) =>
        !row.Definition.OwnerOnly || IsOwner;

    /// <summary>
    /// Open whatever a step drives into, for the selected tax year. The result
    /// is data the view acts on: navigate to the screen, show the rendered
    /// report, or put the refusal in the status line. Never touches Avalonia.
    /// </summary>
    public TaxYearEndOpen Open(TaxYearEndRow row)
    {
        ArgumentNullException.ThrowIfNull(row);

        var definition = row.Definition;
        // The role check comes first, so an owner-only step is refused even when no year is
        // chosen.
        if (!IsAllowedByRole(row))
        {
            return Refuse(row, "Only an owner may run this step (docs/security/roles.md); nothing opened.");
        }

        if (SelectedYear is null)
        {
            return Refuse(row, "Pick a tax year first.");
        }

        var screenPath = definition.ScreenPath;
        // A screen path that resolves to no window falls through to the report id rather than
        // refusing outright.
        if (!string.IsNullOrEmpty(screenPath) && _screenLookup(screenPath) is { } screenType)
        {
            Status = $"Step {row.Number}: opened {definition.Title}.";
            return new TaxYearEndOpen("screen", screenType, null, Status);
        }

        var reportId = definition.ReportId;
        if (!string.IsNullOrEmpty(reportId) && _reportLookup(reportId))
        {
            // The registry is asked again because the injected lookup may say yes for an id the
            // registry does not hold; that case refuses instead of throwing.
            var descriptor = ReportRegistry.Find(reportId);
            if (descriptor is null)
            {
                return Refuse(row, $"No report class is registered under {reportId}; nothing opened.");
            }

            var report = descriptor.Create();
            var context = new ReportContext
            {
                Store = _store,
                TaxYear = SelectedYear.EndingYear,
                // The report renders for the chosen tax year only: Normal
                // passes no dates, Bi Annual passes the interim period's.
                FromDate = BiAnnualMode ? PeriodStart : null,
                ToDate = BiAnnualMode ? PeriodEnd : null,
                GeneratedOn = DateTimeOffset.UtcNow,
            };
            var result = report.Build(context);

            // The file name is fixed per report and year, so rendering the same step and year
            // again overwrites the earlier PDF.
            var pdfPath = Path.Combine(Path.GetTempPath(), $"{reportId}-{SelectedYear.EndingYear}.pdf");
            File.WriteAllBytes(pdfPath, ReportPdf.Render(result));
            Status = $"Step {row.Number}: rendered {descriptor.Title} for tax year {SelectedYear.EndingYear}, saved as {pdfPath}.";
            return new TaxYearEndOpen("report", null, pdfPath, Status);
        }

        return Refuse(row, $"Step {row.Number} ({definition.Title}) is not built yet; nothing opened.");
    }

    /// <summary>
    /// Close the store the VM was opened on. Idempotent, and the VM never
    /// calls it itself.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before the store is disposed, so a second call returns even if the first
        // one threw.
        _disposed = true;
        _store.Dispose();
    }

    private TaxYearEndOpen Refuse(TaxYearEndRow row, string message)
    {
        Status = message;
        return new TaxYearEndOpen("refused", null, null, message);
    }

    /// <summary>
    /// Every tax year the company has pay dates in (payroll lines and tax
    /// runs), newest first. A company with no pay dates yet gets no years
    /// rather than a made up current one.
    /// </summary>
    private List<TaxYearEndYearOption> LoadYears()
    {
        // The reversed comparer makes the set both de-duplicate ending years and yield them newest
        // first.
        var endings = new SortedSet<int>(Comparer<int>.Create((a, b) => b.CompareTo(a)));
        using (var command = _store.Connection.CreateCommand())
        {
            command.CommandText =
                "SELECT DISTINCT pay_date FROM payroll_line UNION SELECT DISTINCT pay_date FROM tax_run";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var text = reader.IsDBNull(0) ? null : reader.GetString(0);
                // Null, short or unparseable pay_date text is skipped silently, so one bad row
                // never hides the other years.
                if (text is not null
                    && text.Length >= 10
                    && DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var payDate))
                {
                    endings.Add(TeldeFen.Engine.TaxYear.ForDate(payDate).EndingYear);
                }
            }
        }

        return endings
            .Select(y => new TaxYearEndYearOption(
                y,
                new TeldeFen.Engine.TaxYear(y).Start,
                new TeldeFen.Engine.TaxYear(y).End))
            .ToList();
    }

    /// <summary>
    /// Read the selected year's finality from the store: on open, on a year
    /// change, and on <see cref="Refresh"/>.
    /// </summary>
    private void ReloadTicks()
    {
        // Despite the name, only year finality is reloaded here; row ticks re-read through Done
        // when RaiseDone is called.
        YearFinal = LoadYearFinal();
    }

    private bool LoadYearFinal()
    {
        if (SelectedYear is null)
        {
            return false;
        }

        using var command = _store.Connection.CreateCommand();
        command.CommandText = "SELECT EXISTS(SELECT 1 FROM irp5_certificate "
            + "WHERE tax_year = $y AND is_final = 1)";
        command.Parameters.AddWithValue("$y", SelectedYear.EndingYear);
        // EXISTS yields 0 or 1, so any final certificate for the year makes the whole year final.
        return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) != 0;
    }

    /// <summary>
    /// The production lookup: the non-abstract window class whose
    /// ShellScreenAttribute path matches this one, or null. A screen whose
    /// attribute path differs from the one the checklist drives into does not
    /// count.
    /// </summary>
    internal static Type? ScreenRegisteredAt(string path)
    {
        var target = ShellMenu.Normalize(path);
        Type[] types;
        try
        {
            types = typeof(TaxYearEndViewModel).Assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // When some types fail to load, the ones that did load are still searched; the null
            // slots in Types are dropped first.
            types = ex.Types.Where(t => t is not null).Select(t => t!).ToArray();
        }

        // The first match wins, so two windows sharing one normalized path resolve to whichever
        // GetTypes lists first.
        return types.FirstOrDefault(t =>
            !t.IsAbstract
            && typeof(Avalonia.Controls.Window).IsAssignableFrom(t)
            && t.GetCustomAttribute<ShellScreenAttribute>() is { } attribute
            && ShellMenu.Normalize(attribute.Path) == target);
    }

    private static UserRole ResolveRole(CompanyStore store)
    {
        using var command = store.Connection.CreateCommand();
        command.CommandText = "SELECT role FROM app_user WHERE user_name = $u COLLATE NOCASE AND disabled = 0";
        command.Parameters.AddWithValue("$u", store.Actor);
        // A missing user row falls back to Owner, a disabled one to a clerk.
        return command.ExecuteScalar() is string raw ? Users.ParseRole(raw)
            : Users.IsDisabled(store, store.Actor) ? UserRole.Clerk : UserRole.Owner;
    }

    /// <summary>
    /// IsOwner is raised with the year state so the gate is re-read when Refresh runs.
    /// </summary>
    internal void RaiseYearFinal() => Raise(nameof(YearFinal), nameof(YearStatusText), nameof(IsOwner));

    private void Raise(string names0, params string[] more)
    {
        PropertyChanged?.Invoke(
            this,
            new PropertyChangedEventArgs(names0));
        foreach (var name in more)
        {
            PropertyChanged?.Invoke(
            this,
            new PropertyChangedEventArgs(name));
        }
    }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Equal values return false without raising, and callers such as SelectedYear use that to
        // skip their reload work.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        PropertyChanged?.Invoke(
            this,
            new PropertyChangedEventArgs(name));
        return true;
    }
}

/// <summary>
/// One checklist line: the fixed definition plus its done state for the selected
/// tax year. The two live properties (<see cref="Done"/> and
/// <see cref="IsEnabled"/>) are the screen's binding surface; everything else is
/// the fixed wording of the step definition. Done and IsEnabled are
/// independent: a step not built yet can still be ticked.
/// </summary>
public sealed class TaxYearEndRow : INotifyPropertyChanged
{
    private readonly TaxYearEndViewModel _owner;

    internal TaxYearEndRow(TaxYearEndViewModel owner, TaxYearEndStepDefinition definition)
    {
        _owner = owner;
        Definition = definition;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    internal TaxYearEndStepDefinition Definition { get; }

    public int Number => Definition.Number;

    public string Title => Definition.Title;

    public string Caption => Definition.Caption;

    /// <summary>The tick. Binds TwoWay; the store write happens in the owner.</summary>
    public bool Done
    {
        // Each read of Done is a store query, so the tick always reflects the selected year's
        // persisted state.
        get => _owner.IsDone(this);
        // A write with no year selected leaves nothing stored; the getter then reads false.
        set => _owner.SetDone(this, value);
    }

    /// <summary>
    /// Whether the row's action exists yet and the operator's role may run it.
    /// Why a row is greyed: see <see cref="DisabledTooltip"/>.
    /// </summary>
    public bool IsEnabled => _owner.IsBuilt(this) && _owner.IsAllowedByRole(this);

    /// <summary>
    /// What to show over a greyed row: a step the operator's own role may not
    /// open says so rather than the built-not-yet wording it would otherwise
    /// read as. Null on an enabled row.
    /// </summary>
    public string? DisabledTooltip =>
        !_owner.IsAllowedByRole(this) ? "Owner only"
        : !_owner.IsBuilt(this) ? "Not built yet"
        : null;

    internal void RaiseDone() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Done)));

    internal void RaiseEnabled() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnabled)));
}
