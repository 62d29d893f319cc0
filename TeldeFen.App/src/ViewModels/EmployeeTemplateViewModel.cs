/*
 * Edits one employee's recurring earnings, deductions or company-contribution lines against a
 * company database. The constructor loads the type catalogue for the kind into Types, then the
 * employee's saved lines into Rows, and matches each line to a type by description to pick up its
 * formula details. AddFromType and RemoveSelected change only the in-memory collections, and
 * removed saved rows are parked in a pending-delete list. Save then writes the deletes, inserts
 * and updates in one transaction. Company contributions share the earnings table and are told
 * apart by a flag column.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using TeldeFen.Engine;
using TeldeFen.Store;
using TeldeFen.TaxRules;

namespace TeldeFen.App.ViewModels;

public sealed class EmployeeTemplateViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly CompanyStore _store;
    private readonly long _employeeId;
    private readonly EmployeeTemplateKind _kind;
    /// <summary>
    /// When false, Dispose leaves the store open for whoever passed it in.
    /// </summary>
    private readonly bool _ownsStore;
    private string _status = string.Empty;
    private EmployeeTemplateRow _selectedRow;
    private EmployeeTemplateTypeOption _selectedType;
    private bool _disposed;
    /// <summary>
    /// Saved rows removed since the last successful Save; the list is emptied only after a commit,
    /// so a failed Save keeps them for the next attempt.
    /// </summary>
    private readonly List<EmployeeTemplateRow> _deleted = new();

    public event PropertyChangedEventHandler PropertyChanged;

    public ObservableCollection<EmployeeTemplateRow> Rows { get; } = new();
    public ObservableCollection<EmployeeTemplateTypeOption> Types { get; } = new();

    public EmployeeTemplateViewModel(CompanyStore store, long employeeId, EmployeeTemplateKind kind, TaxYear taxYear, bool ownsStore = true)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _employeeId = employeeId;
        _kind = kind;
        _ownsStore = ownsStore;
        TaxYear = taxYear;
        // Types must be filled before rows load, because LoadRows looks up each row's type in
        // Types.
        foreach (var type in LoadTypes()) Types.Add(type);
        foreach (var row in LoadRows()) Rows.Add(row);
    }

    public TaxYear TaxYear { get; }
    public string Status { get => _status; private set => Set(ref _status, value); }

    public EmployeeTemplateRow SelectedRow
    {
        get => _selectedRow;
        set
        {
            // FormulaText is computed from SelectedRow, so it is announced too, but only when the
            // selection actually changes.
            if (Set(ref _selectedRow, value)) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FormulaText)));
        }
    }

    public EmployeeTemplateTypeOption SelectedType { get => _selectedType; set => Set(ref _selectedType, value); }
    /// <summary>
    /// A formula row's own text wins over the selected type's; for example, a non-formula row with
    /// a formula type selected shows the type's text, and when neither is a formula the result is
    /// empty.
    /// </summary>
    public string FormulaText => SelectedRow?.IsFormula == true ? SelectedRow.FormulaText ?? string.Empty : SelectedType?.IsFormula == true ? SelectedType.FormulaText ?? string.Empty : string.Empty;

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_ownsStore) _store.Dispose();
    }

    public void AddFromType()
    {
        var type = _selectedType;
        if (type == null) return;
        // The duplicate check compares descriptions case-insensitively and skips rows flagged as
        // deleted.
        if (Rows.Any(r => !r.IsDeleted && string.Equals(r.Type, type.Description, StringComparison.OrdinalIgnoreCase)))
        {
            Status = type.Description + " is already on the list.";
            return;
        }
        // Id 0 and IsNew mark the row for insertion at Save; unit 0 and times 1 are the starting
        // amounts, and BeforeTax can be true only for deductions.
        var row = new EmployeeTemplateRow
        {
            Id = 0,
            Type = type.Description,
            Irp5Code = type.Code,
            IsFormula = type.IsFormula,
            FormulaText = type.FormulaText,
            IsNew = true,
            Unit = 0m,
            Times = 1m,
            PntTaxable = DefaultPntTaxable(type.Code),
            Taxable = true,
            BeforeTax = _kind == EmployeeTemplateKind.Deductions && DefaultBeforeTax(type.Code),
            ShowOnPaysheet = true,
        };
        Rows.Add(row);
        SelectedRow = row;
        Status = type.Description + " added - edit unit and times, then Save.";
    }

    /// <summary>
    /// Earnings codes in the first list give 0, 3701 gives 80 and any other code gives 100; for
    /// contributions, 3802 gives 2.5 when the tax year ends before 2013 (for example 2012) and 3.5
    /// otherwise. Deductions always get 100.
    /// </summary>
    public decimal DefaultPntTaxable(int code) => _kind switch
    {
        EmployeeTemplateKind.Earnings => code switch
        {
            3602 or 3604 or 3609 or 3612 or 3705 or 3709 or 3714 => 0m,
            3701 => 80m,
            _ => 100m,
        },
        EmployeeTemplateKind.CompanyContributions => code switch
        {
            3802 => TaxYear.EndingYear < 2013 ? 2.5m : 3.5m,
            4003 or 4473 or 4474 => 0m,
            _ => 100m,
        },
        _ => 100m,
    };

    /// <summary>
    /// True only for codes 4001, 4002 and 4018; AddFromType applies it only to deductions.
    /// </summary>
    public static bool DefaultBeforeTax(int code) => code is (>= 4001 and <= 4002) or 4018;

    public void RemoveSelected()
    {
        var row = _selectedRow;
        if (row == null) return;
        // A new row has never been written, so dropping it from Rows is enough; a saved row is
        // flagged and queued so Save can delete it.
        Rows.Remove(row);
        if (!row.IsNew)
        {
            row.IsDeleted = true;
            _deleted.Add(row);
        }
        SelectedRow = null;
        Status = row.Type + " removed - Save applies it.";
    }

    public void Save()
    {
        var table = TemplateTable;
        var inserted = new List<EmployeeTemplateRow>();
        // Every delete, insert and update shares this transaction, so a failure part-way leaves
        // the database as it was.
        using var transaction = _store.Connection.BeginTransaction();
        try
        {
            // Deletes run first, before the remaining rows are written.
            foreach (var row in _deleted)
            {
                using var command = _store.Connection.CreateCommand();
                command.CommandText = "DELETE FROM " + table + " WHERE id = $id";
                command.Parameters.AddWithValue("$id", row.Id);
                // The delete runs through Audited.Execute, which is given the table name, the id
                // as invariant text and the action name.
                Audited.Execute(_store.Connection, _store.Actor, table, Id(row.Id), "delete", command, null, null);
            }
            foreach (var row in Rows)
            {
                // New rows are inserted and remembered for a possible rollback; saved rows are
                // written only when IsDirty is set.
                if (row.IsNew) { Insert(row); inserted.Add(row); }
                else if (row.IsDirty) Update(row);
            }
            transaction.Commit();
            // Pending deletes are forgotten only once the commit has succeeded.
            _deleted.Clear();
            Status = "Saved.";
        }
        catch
        {
            // Insert has already stored the new id and cleared IsNew; undoing both means rows
            // whose insert was rolled back are inserted again on the next Save.
            foreach (var row in inserted) { row.Id = 0; row.IsNew = true; }
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Company contributions use the earnings table as well and are separated there by
    /// company_contribution.
    /// </summary>
    private string TemplateTable => _kind == EmployeeTemplateKind.Deductions
        ? "employee_deduction"
        : "employee_earning";

    private void Insert(EmployeeTemplateRow row)
    {
        using var command = _store.Connection.CreateCommand();
        if (_kind == EmployeeTemplateKind.Deductions)
        {
            // RETURNING id lets ExecuteScalar hand back the new key in the same statement.
            command.CommandText = "INSERT INTO employee_deduction (employee_id, deduction_type, d_unit, d_times, before_tax, show_on_paysheet, irp5_code, frequency, start_date, end_date) VALUES ($emp, $type, $unit, $times, $before, $show, $irp5, $freq, $start, $end) RETURNING id";
            AddCommonParameters(command, row);
            command.Parameters.AddWithValue("$before", row.BeforeTax == true ? 1 : 0);
        }
        else
        {
            command.CommandText = "INSERT INTO employee_earning (employee_id, earnings_type, e_unit, e_times, e_pnt_taxable, e_taxable, show_on_paysheet, irp5_code, frequency, start_date, end_date, company_contribution) VALUES ($emp, $type, $unit, $times, $pnt, $taxable, $show, $irp5, $freq, $start, $end, $cc) RETURNING id";
            AddCommonParameters(command, row);
            command.Parameters.AddWithValue("$pnt", row.PntTaxable);
            command.Parameters.AddWithValue("$taxable", row.Taxable == true ? 1 : 0);
            // 1 marks the earning row as a company contribution, matching the $cc filter used in
            // LoadRows.
            command.Parameters.AddWithValue("$cc", _kind == EmployeeTemplateKind.CompanyContributions ? 1 : 0);
        }
        // The returned key becomes the row's Id, so later Saves update this row instead of
        // inserting it again.
        row.Id = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
        row.IsNew = false;
    }

    private void Update(EmployeeTemplateRow row)
    {
        using var command = _store.Connection.CreateCommand();
        if (_kind == EmployeeTemplateKind.Deductions)
        {
            // The type and employee are not rewritten; only amounts, flags, the IRP5 code,
            // frequency and dates change.
            command.CommandText = "UPDATE employee_deduction SET d_unit = $unit, d_times = $times, before_tax = $before, show_on_paysheet = $show, irp5_code = $irp5, frequency = $freq, start_date = $start, end_date = $end WHERE id = $id";
            AddCommonParameters(command, row);
            command.Parameters.AddWithValue("$before", row.BeforeTax == true ? 1 : 0);
        }
        else
        {
            command.CommandText = "UPDATE employee_earning SET e_unit = $unit, e_times = $times, e_pnt_taxable = $pnt, e_taxable = $taxable, show_on_paysheet = $show, irp5_code = $irp5, frequency = $freq, start_date = $start, end_date = $end WHERE id = $id";
            AddCommonParameters(command, row);
            command.Parameters.AddWithValue("$pnt", row.PntTaxable);
            command.Parameters.AddWithValue("$taxable", row.Taxable == true ? 1 : 0);
        }
        command.Parameters.AddWithValue("$id", row.Id);
        // Updates go through Audited.Execute with the same table name as deletes and the action
        // name "update".
        Audited.Execute(_store.Connection, _store.Actor, TemplateTable, Id(row.Id), "update", command, null, null);
    }

    private void AddCommonParameters(SqliteCommand cmd, EmployeeTemplateRow row)
    {
        cmd.Parameters.AddWithValue("$emp", _employeeId);
        cmd.Parameters.AddWithValue("$type", row.Type);
        cmd.Parameters.AddWithValue("$unit", row.Unit);
        cmd.Parameters.AddWithValue("$times", row.Times);
        cmd.Parameters.AddWithValue("$show", row.ShowOnPaysheet == true ? 1 : 0);
        cmd.Parameters.AddWithValue("$irp5", row.Irp5Code);
        // A null frequency or date is bound as DBNull so the column is stored as NULL.
        cmd.Parameters.AddWithValue("$freq", (object?)row.Frequency ?? DBNull.Value);
        // Dates are stored as yyyy-MM-dd text, the exact format LoadRows parses back.
        cmd.Parameters.AddWithValue("$start", (object?)row.StartDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$end", (object?)row.EndDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? DBNull.Value);
    }

    private static string Id(long id) => id.ToString(CultureInfo.InvariantCulture);

    private List<EmployeeTemplateTypeOption> LoadTypes()
    {
        // Any kind other than earnings or deductions reads the company_contribution_type
        // catalogue.
        var (table, formula) = _kind switch
        {
            EmployeeTemplateKind.Earnings => ("earning_type", "formula"),
            EmployeeTemplateKind.Deductions => ("deduction_type", "formula"),
            _ => ("company_contribution_type", "formula"),
        };
        var values = new List<EmployeeTemplateTypeOption>();
        using var command = _store.Connection.CreateCommand();
        // A null description becomes '', a null code becomes 0, and a null display_priority sorts
        // as 0, with ties broken by description.
        command.CommandText = $"SELECT id, COALESCE(description, ''), COALESCE(code, 0), is_formula, {formula} FROM {table} ORDER BY COALESCE(display_priority, 0), description";
        using var reader = command.ExecuteReader();
        while (reader.Read())
            values.Add(new EmployeeTemplateTypeOption(
                reader.GetInt64(0),
                reader.GetString(1),
                Convert.ToInt32(reader.GetValue(2)),
                reader.GetInt64(3) != 0,
                reader.IsDBNull(4) ? null : reader.GetString(4)));
        return values;
    }

    private List<EmployeeTemplateRow> LoadRows()
    {
        // TryAdd keeps the first type when two descriptions differ only by case.
        var types = new Dictionary<string, EmployeeTemplateTypeOption>(StringComparer.OrdinalIgnoreCase);
        foreach (var type in Types)
            types.TryAdd(type.Description, type);
        var values = new List<EmployeeTemplateRow>();
        using var command = _store.Connection.CreateCommand();
        if (_kind == EmployeeTemplateKind.Deductions)
        {
            // The deduction query puts constant 0 placeholders at positions 4 and 5, so both
            // queries share the same column positions; the earnings query does the same at
            // position 6.
            command.CommandText = "SELECT id, COALESCE(deduction_type, ''), d_unit, d_times, 0, 0, before_tax, show_on_paysheet, irp5_code, frequency, start_date, end_date FROM employee_deduction WHERE employee_id = $emp ORDER BY id";
        }
        else
        {
            command.CommandText = "SELECT id, COALESCE(earnings_type, ''), e_unit, e_times, e_pnt_taxable, e_taxable, 0, show_on_paysheet, irp5_code, frequency, start_date, end_date FROM employee_earning WHERE employee_id = $emp AND company_contribution = $cc ORDER BY id";
            command.Parameters.AddWithValue("$cc", _kind == EmployeeTemplateKind.CompanyContributions ? 1 : 0);
        }
        command.Parameters.AddWithValue("$emp", _employeeId);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var description = reader.GetString(1);
            // A description with no matching type leaves type null, so the row is not treated as a
            // formula.
            types.TryGetValue(description, out var type);
            var row = new EmployeeTemplateRow
            {
                Id = reader.GetInt64(0),
                Type = description,
                Unit = Dec(reader, 2),
                Times = Dec(reader, 3),
                PntTaxable = _kind == EmployeeTemplateKind.Deductions ? 100m : Dec(reader, 4),
                Taxable = _kind == EmployeeTemplateKind.Deductions || reader.GetInt64(5) != 0,
                BeforeTax = _kind == EmployeeTemplateKind.Deductions && reader.GetInt64(6) != 0,
                ShowOnPaysheet = reader.GetInt64(7) != 0,
                Irp5Code = reader.IsDBNull(8) ? 0 : Convert.ToInt32(reader.GetValue(8)),
                Frequency = reader.IsDBNull(9) ? null : reader.GetString(9),
                StartDate = reader.IsDBNull(10) ? null : DateOnly.ParseExact(reader.GetString(10), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None),
                EndDate = reader.IsDBNull(11) ? null : DateOnly.ParseExact(reader.GetString(11), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None),
                IsFormula = type != null && type.IsFormula,
                FormulaText = type?.IsFormula == true ? type.FormulaText : null,
            };
            values.Add(row);
        }
        return values;
    }

    /// <summary>
    /// A NULL numeric column reads as 0.
    /// </summary>
    private static decimal Dec(SqliteDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? 0m : Convert.ToDecimal(reader.GetValue(ordinal), CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns true only when the value changed, and then raises PropertyChanged with the calling
    /// property's name.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }
}
