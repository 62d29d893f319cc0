/*
 * Loads and edits the single company row (id = 1) of a company database through a bindable view
 * model. Construction runs Load, which fills the tax-year dates, the two flags and every column
 * listed in Fields. Save checks Name and the tax reference, snapshots the stored row, writes all
 * Fields columns and both flags in a transaction and records an audit entry of the old and new
 * values. Load, ReadRow and UpdateRow all walk the same Fields array, so its order sets the reader
 * positions. Dispose releases the store only when the view model owns it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Linq;
using System.Runtime.CompilerServices;
using TeldeFen.Engine;
using Microsoft.Data.Sqlite;
using TeldeFen.Store;

namespace TeldeFen.App.ViewModels;

/// <summary>
/// The editable "Company details" view model. Every field is loaded from the
/// <c>company</c> table's single row (id = 1) on open. The tax year start/end
/// are shown read-only and are never written back by <see cref="Save"/>.
/// </summary>
public sealed class CompanyDetailsViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly CompanyStore? _store;
    private readonly bool _ownsStore;

    /// <summary>
    /// Set only by Load from the stored text; a missing row or text that does not parse leaves them
    /// null.
    /// </summary>
    public DateOnly? TaxYearStart { get; private set; }
    public DateOnly? TaxYearEnd { get; private set; }
    public string TaxYearNote => "The tax year dates are read-only here. Only \"Start New Tax Year\" changes them.";

    /// <summary>
    /// Plain auto-properties that raise no PropertyChanged, so a change made from code is not
    /// announced to a bound view; Save writes them as 1 or 0.
    /// </summary>
    public bool DiplomaticIndemnity { get; set; }
    public bool Combine4102 { get; set; }

    private string? _name;
    /// <summary>
    /// Company name. The value is stored exactly as typed.
    /// </summary>
    public string? Name { get => _name; set => Set(ref _name, value); }
    public string? RegistrationNumber { get; set; }
    private string? _taxReferenceNumber;
    public string? TaxReferenceNumber
    {
        get => _taxReferenceNumber;
        // Set returns true only when the value actually changed, so the dependent warning is
        // re-announced only then.
        set { if (Set(ref _taxReferenceNumber, value)) Raise(nameof(TaxReferenceWarning)); }
    }
    /// <summary>
    /// Non-blocking reference hint based on <see cref="SarsReference.IsValid"/>.
    /// </summary>
    public string TaxReferenceWarning => ReferenceWarning(TaxReferenceNumber, "Tax Reference number");
    public string? Vat403 { get; set; }
    public string? TelephoneNumber { get; set; }
    public string? FaxNumber { get; set; }
    /// <summary>
    /// Longer e-mail addresses are truncated to this length.
    /// </summary>
    public const int EmailMaxLength = 120;

    private string? _email;
    public string? Email
    {
        get => _email;
        set
        {
            // A value longer than the limit is cut to its first 120 characters, e.g. 130 typed
            // characters keep the first 120. Load goes through this setter too, so a longer stored
            // value is shortened in memory and written back shortened on the next Save.
            var capped = value is { Length: > EmailMaxLength } ? value[..EmailMaxLength] : value;
            Set(ref _email, capped);
        }
    }
    public string? Website { get; set; }
    public string? Contact1 { get; set; }
    public string? Contact2 { get; set; }
    public string? CountryCode { get; set; }
    public string? IndustryType { get; set; }

    public string? PhysicalAddress { get; set; }
    public string? PhysicalPostalCode { get; set; }
    public string? PostalAddress { get; set; }
    public string? PostalAddressCode { get; set; }

    public string? NameOfSeta { get; set; }
    public string? SetaCode { get; set; }
    public string? SicCode { get; set; }
    public string? EmployerOrganisation { get; set; }
    private string? _uifRegistrationNo;
    public string? UifRegistrationNo
    {
        get => _uifRegistrationNo;
        set { if (Set(ref _uifRegistrationNo, value)) Raise(nameof(UifReferenceWarning)); }
    }
    public string UifReferenceWarning => ReferenceWarning(UifRegistrationNo, "UIF Registration number");
    public string? SkillDevelopmentLevyPct { get; set; }
    private string? _skillDevelopmentReferenceNo;
    public string? SkillDevelopmentReferenceNo
    {
        get => _skillDevelopmentReferenceNo;
        set { if (Set(ref _skillDevelopmentReferenceNo, value)) Raise(nameof(SkillDevelopmentWarning)); }
    }
    public string SkillDevelopmentWarning => ReferenceWarning(SkillDevelopmentReferenceNo, "Skill Development Reference number");

    /// <summary>
    /// Reference check for the three reference fields: blank or "-" is not
    /// judged; anything else must pass the shared reference check. The warning
    /// is non-blocking; Save proceeds regardless.
    /// </summary>
    private static string ReferenceWarning(string? reference, string label) =>
        string.IsNullOrWhiteSpace(reference) || reference == "-" || SarsReference.IsValid(reference)
            ? string.Empty
            : "Please check that you entered your " + label + " correctly!";
    public string? CompanyBankAccountNumber { get; set; }
    public string? CompanyBranchCode { get; set; }
    public string? TransactionDescription { get; set; }
    public string? Display1 { get; set; }
    public string? Display2 { get; set; }
    public string? Display3 { get; set; }
    public string? Display4 { get; set; }
    public string? Display5 { get; set; }
    public string? ShowMedical { get; set; }
    public string? ShowLoans { get; set; }
    public string? ShowSavings { get; set; }

    private string? _backupPath;
    /// <summary>
    /// Not one of the Fields columns, so Load and Save never touch it; only its warning is
    /// re-announced on change.
    /// </summary>
    public string? BackupPath { get => _backupPath; set { if (Set(ref _backupPath, value)) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BackupWarning))); } }
    /// <summary>Warning when a backup path contains "Program" but not "Users", i.e. likely sits under a restricted Windows program folder.</summary>
    public string BackupWarning => WarningFor(BackupPath);
    /// <summary>
    /// Both checks are ordinal and case-sensitive: "C:\Program Files\Backup" warns, while
    /// "C:\Users\x\Program Data" and "c:\program files" do not. Null or empty never warns.
    /// </summary>
    internal static string WarningFor(string? path) =>
        string.IsNullOrEmpty(path) || !path.Contains("Program", StringComparison.Ordinal) || path.Contains("Users", StringComparison.Ordinal)
            ? string.Empty
            : "Newer versions of Windows(eg. Win 10) have restrictions on some folder access." + Environment.NewLine +
              "This could cause problems with the backup process." + Environment.NewLine +
              "Please contact Pay Administrator support for assistence if you are having problems (010 555 0100)";

    /// <summary>
    /// Set only by Save; empty until a save is attempted.
    /// </summary>
    private string _saveMessage = string.Empty;
    /// <summary>
    /// Error from the last save attempt; empty when the last save succeeded.
    /// </summary>
    public string SaveMessage => _saveMessage;

    /// <summary>
    /// A null store turns Load and Save into no-ops; ownsStore decides whether Dispose closes the
    /// store.
    /// </summary>
    public CompanyDetailsViewModel(CompanyStore? store = null, bool ownsStore = true)
    {
        _store = store;
        _ownsStore = ownsStore;
        Load();
    }

    /// <summary>
    /// The store opened from the path always belongs to this view model and is disposed with it.
    /// </summary>
    public CompanyDetailsViewModel(string companyDbPath, string? passphrase = null)
        : this(OpenWritable(companyDbPath, passphrase), ownsStore: true)
    {
    }

    /// <summary>
    /// With no passphrase the single-argument Open overload is used rather than passing null
    /// through.
    /// </summary>
    private static CompanyStore OpenWritable(string companyDbPath, string? passphrase)
    {
        var store = passphrase is null ? CompanyStore.Open(companyDbPath) : CompanyStore.Open(companyDbPath, passphrase);
        // Stamp the active admin user on the store so audit rows carry who.
        store.Actor = ShellSession.Actor;
        return store;
    }

    // The database column backing every editable text property above, in one
    // place, so Load and Save cannot drift apart. tax_year_start/end are
    // deliberately absent: they are read for display but never written back.
    private static readonly (string Column, Func<CompanyDetailsViewModel, string?> Get, Action<CompanyDetailsViewModel, string?> Set)[] Fields =
    {
        ("name", v => v.Name, (v, x) => v.Name = x),
        ("tax_reference_number", v => v.TaxReferenceNumber, (v, x) => v.TaxReferenceNumber = x),
        ("registration_number", v => v.RegistrationNumber, (v, x) => v.RegistrationNumber = x),
        ("physical_address", v => v.PhysicalAddress, (v, x) => v.PhysicalAddress = x),
        ("postal_address", v => v.PostalAddress, (v, x) => v.PostalAddress = x),
        ("telephone_number", v => v.TelephoneNumber, (v, x) => v.TelephoneNumber = x),
        ("fax_number", v => v.FaxNumber, (v, x) => v.FaxNumber = x),
        ("email", v => v.Email, (v, x) => v.Email = x),
        ("website", v => v.Website, (v, x) => v.Website = x),
        ("contact1", v => v.Contact1, (v, x) => v.Contact1 = x),
        ("contact2", v => v.Contact2, (v, x) => v.Contact2 = x),
        ("country_code", v => v.CountryCode, (v, x) => v.CountryCode = x),
        ("physical_postal_code", v => v.PhysicalPostalCode, (v, x) => v.PhysicalPostalCode = x),
        ("postal_address_code", v => v.PostalAddressCode, (v, x) => v.PostalAddressCode = x),
        ("name_of_seta", v => v.NameOfSeta, (v, x) => v.NameOfSeta = x),
        ("seta_code", v => v.SetaCode, (v, x) => v.SetaCode = x),
        ("sic_code", v => v.SicCode, (v, x) => v.SicCode = x),
        ("employer_organisation", v => v.EmployerOrganisation, (v, x) => v.EmployerOrganisation = x),
        ("uif_registration_no", v => v.UifRegistrationNo, (v, x) => v.UifRegistrationNo = x),
        ("skill_development_levy_pct", v => v.SkillDevelopmentLevyPct, (v, x) => v.SkillDevelopmentLevyPct = x),
        ("skill_development_reference_no", v => v.SkillDevelopmentReferenceNo, (v, x) => v.SkillDevelopmentReferenceNo = x),
        ("vat_403", v => v.Vat403, (v, x) => v.Vat403 = x),
        ("industry_type", v => v.IndustryType, (v, x) => v.IndustryType = x),
        ("display1", v => v.Display1, (v, x) => v.Display1 = x),
        ("display2", v => v.Display2, (v, x) => v.Display2 = x),
        ("display3", v => v.Display3, (v, x) => v.Display3 = x),
        ("display4", v => v.Display4, (v, x) => v.Display4 = x),
        ("display5", v => v.Display5, (v, x) => v.Display5 = x),
        ("show_medical", v => v.ShowMedical, (v, x) => v.ShowMedical = x),
        ("show_loans", v => v.ShowLoans, (v, x) => v.ShowLoans = x),
        ("show_savings", v => v.ShowSavings, (v, x) => v.ShowSavings = x),
        ("company_bank_account_number", v => v.CompanyBankAccountNumber, (v, x) => v.CompanyBankAccountNumber = x),
        ("company_branch_code", v => v.CompanyBranchCode, (v, x) => v.CompanyBranchCode = x),
        ("transaction_description", v => v.TransactionDescription, (v, x) => v.TransactionDescription = x),
    };

    /// <summary>
    /// Runs once from the constructor; if there is no store or no row with id 1, every property
    /// keeps its default.
    /// </summary>
    private void Load()
    {
        var store = _store;
        if (store is null) return;

        using var command = store.Connection.CreateCommand();
        // The five fixed columns come first, so the first Fields column sits at reader position 5.
        command.CommandText =
            "SELECT id, tax_year_start, tax_year_end, diplomatic_indemnity, combine_4102" +
            (Fields.Length > 0 ? ", " + string.Join(", ", Fields.Select(f => f.Column)) : string.Empty) +
            " FROM company WHERE id = 1";
        using var reader = command.ExecuteReader();
        if (!reader.Read()) return;

        // The "as string" cast yields null for a non-text or NULL column, which ParseDate turns
        // into a null date.
        TaxYearStart = ParseDate(reader["tax_year_start"] as string);
        TaxYearEnd = ParseDate(reader["tax_year_end"] as string);
        // Flags are stored as integers; any non-zero value reads as true.
        DiplomaticIndemnity = reader.GetInt64(reader.GetOrdinal("diplomatic_indemnity")) != 0;
        Combine4102 = reader.GetInt64(reader.GetOrdinal("combine_4102")) != 0;

        // Field i is read from position i + 5, skipping id, the two dates and the two flags; NULL
        // becomes a null property. Setting through the properties raises PropertyChanged and the
        // warning updates.
        for (var i = 0; i < Fields.Length; i++)
            Fields[i].Set(this, reader.IsDBNull(i + 5) ? null : reader.GetString(i + 5));
    }

    /// <summary>
    /// Persist the form onto the company row (id = 1) in ONE transaction, with
    /// the before/after values recorded against the row. Returns without
    /// writing — leaving <see cref="SaveMessage"/> set — if the required Name is
    /// missing or the tax reference number is malformed.
    /// </summary>
    public void Save()
    {
        // Without a store nothing is validated or written and SaveMessage is left unchanged.
        var store = _store;
        if (store is null) return;

        if (string.IsNullOrWhiteSpace(Name))
        {
            _saveMessage = "Company Name has not been supplied.";
            Raise(nameof(SaveMessage));
            return;
        }

        // Any tax reference number other than none or "-" must be 10
        // characters long and start with 7.
        var taxReference = TaxReferenceNumber;
        // Stricter than the non-blocking warning: null or "-" passes, anything else needs exactly
        // 10 characters starting with '7'. "7123456789" passes; "1234567890" and "712345" fail and
        // block the save.
        if (taxReference is not null && taxReference != "-" && (taxReference.Length != 10 || taxReference[0] != '7'))
        {
            _saveMessage = "The supplied TAX Reference number is incorrect.";
            Raise(nameof(SaveMessage));
            return;
        }

        // The before snapshot is read from the database, ahead of the transaction, so it holds the
        // values as last stored.
        var before = ReadRow(store, after: false);
        using (var transaction = store.Connection.BeginTransaction())
        {
            // The update runs first and the audit row second; both belong to the same transaction,
            // so an exception before Commit leaves neither applied.
            UpdateRow(store, transaction);
            // The after snapshot comes from the in-memory properties rather than a re-read of the
            // row.
            Audit.Record(store.Connection, store.Actor, "company", "1", "update", before, ReadRow(store, after: true));
            transaction.Commit();
        }

        // Only reached after Commit, so an empty message means the row was written.
        _saveMessage = string.Empty;
        Raise(nameof(SaveMessage));
    }

    /// <summary>JSON snapshot of every column this form owns, for the audit log.</summary>
    private string ReadRow(CompanyStore store, bool after)
    {
        // Both branches fill the same keys, every Fields column plus the two flags, so the before
        // and after JSON can be compared key by key.
        var snapshot = new Dictionary<string, object?>();
        // The Fields columns come first in this SELECT, so column i of Fields is read at position
        // i, unlike Load's offset of 5.
        if (!after)
        {
            using var command = store.Connection.CreateCommand();
            command.CommandText =
                "SELECT " + string.Join(", ", Fields.Select(f => f.Column)) +
                ", diplomatic_indemnity, combine_4102 FROM company WHERE id = 1";
            using var reader = command.ExecuteReader();
            // No stored row gives an empty snapshot, serialised as {}.
            if (reader.Read())
            {
                for (var i = 0; i < Fields.Length; i++)
                    snapshot[Fields[i].Column] = reader.IsDBNull(i) ? null : reader.GetString(i);
                snapshot["diplomatic_indemnity"] = reader.GetInt64(reader.GetOrdinal("diplomatic_indemnity"));
                snapshot["combine_4102"] = reader.GetInt64(reader.GetOrdinal("combine_4102"));
            }
        }
        else
        {
            foreach (var (column, get, _) in Fields) snapshot[column] = get(this);
            // Flags are written as long 1 or 0 to match the Int64 values the before branch reads
            // from the database.
            snapshot["diplomatic_indemnity"] = DiplomaticIndemnity ? 1L : 0L;
            snapshot["combine_4102"] = Combine4102 ? 1L : 0L;
        }
        return System.Text.Json.JsonSerializer.Serialize(snapshot);
    }

    /// <summary>
    /// Writes every Fields column and both flags on row id 1, whether or not they changed.
    /// </summary>
    private void UpdateRow(CompanyStore store, SqliteTransaction tx)
    {
        using var command = store.Connection.CreateCommand();
        // Microsoft.Data.Sqlite requires a command run while a transaction is open on its
        // connection to be enlisted in that transaction.
        command.Transaction = tx;
        // Parameter names follow the Fields index, e.g. "name = $p0, tax_reference_number = $p1",
        // then the two flag parameters.
        var assignments = Fields.Select((f, i) => $"{f.Column} = $p{i}")
            .Append("diplomatic_indemnity = $di")
            .Append("combine_4102 = $c4");
        command.CommandText = $"UPDATE company SET {string.Join(", ", assignments)} WHERE id = 1";

        // A null property is bound as DBNull so the column is set to SQL NULL.
        for (var i = 0; i < Fields.Length; i++) command.Parameters.AddWithValue($"$p{i}", Fields[i].Get(this) ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$di", DiplomaticIndemnity ? 1L : 0L);
        command.Parameters.AddWithValue("$c4", Combine4102 ? 1L : 0L);

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Uses the invariant culture so stored dates parse the same under any user locale; null or
    /// unparseable text gives null.
    /// </summary>
    private static DateOnly? ParseDate(string? text) =>
        DateOnly.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) ? d : (DateOnly?)null;

    /// <summary>
    /// CallerMemberName fills in the calling property's name. Returns false and raises nothing when
    /// the value equals the current one, which the setters use to decide whether to raise their
    /// warning too.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }

    /// <summary>
    /// Raises one PropertyChanged per name, in order.
    /// </summary>
    private void Raise(params string?[] names)
    {
        foreach (var name in names)
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void Dispose()
    {
        // A store passed in with ownsStore false is left open for its owner; a null store is
        // skipped.
        if (_ownsStore) _store?.Dispose();
    }
}
