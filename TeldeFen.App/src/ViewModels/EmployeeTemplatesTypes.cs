/*
 * Holds the pickable template types and the editable per-employee template rows.
 * EmployeeTemplateTypeOption displays as its Description wherever ToString is used. Each
 * EmployeeTemplateRow change goes through Set, which ignores unchanged values and otherwise marks
 * the row dirty and raises PropertyChanged.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TeldeFen.App.ViewModels;

public sealed record EmployeeTemplateTypeOption(
    long Id,
    string Description,
    int Code,
    bool IsFormula,
    string? FormulaText)
{
    public override string ToString() => Description;
}

/// <summary>
/// One editable employee-template row.
/// </summary>
public sealed class EmployeeTemplateRow : INotifyPropertyChanged
{
    private decimal _unit;
    private decimal _times;
    private decimal _pntTaxable;
    private bool _taxable;
    private bool _beforeTax;
    private bool _showOnPaysheet;
    /// <summary>
    /// Starts null despite its non-nullable type, so Frequency reads null until something assigns
    /// it.
    /// </summary>
    private string _frequency = null!;
    private DateOnly? _startDate;
    private DateOnly? _endDate;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// These identity values bypass Set, so assigning them neither marks the row dirty nor raises
    /// PropertyChanged.
    /// </summary>
    public long Id { get; internal set; }
    public required string Type { get; init; }
    public int Irp5Code { get; internal set; }
    public bool IsFormula { get; internal set; }
    public string? FormulaText { get; internal set; }

    public bool IsNew { get; internal set; }
    public bool IsDeleted { get; internal set; }
    internal bool IsDirty { get; private set; }

    public decimal Unit { get => _unit; set => Set(ref _unit, value); }
    public decimal Times { get => _times; set => Set(ref _times, value); }
    public decimal PntTaxable { get => _pntTaxable; set => Set(ref _pntTaxable, value); }
    public bool Taxable { get => _taxable; set => Set(ref _taxable, value); }
    public bool BeforeTax { get => _beforeTax; set => Set(ref _beforeTax, value); }
    public bool ShowOnPaysheet { get => _showOnPaysheet; set => Set(ref _showOnPaysheet, value); }
    public string Frequency { get => _frequency; set => Set(ref _frequency, value); }
    public DateOnly? StartDate { get => _startDate; set => Set(ref _startDate, value); }
    public DateOnly? EndDate { get => _endDate; set => Set(ref _endDate, value); }

    private void Set<T>(ref T field, T value,
        [CallerMemberName] string? name = null)
    {
        // Assigning an equal value, such as Unit 10 to 10, leaves IsDirty unchanged and raises no
        // event.
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        // The row is flagged before the event is raised, so PropertyChanged handlers already see
        // IsDirty as true.
        IsDirty = true;
        PropertyChanged?.Invoke(this, new(name));
    }
}
