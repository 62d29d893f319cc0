using System.ComponentModel;

namespace TeldeFen.App.ViewModels;

/// <summary>
/// One SARS eFiling employee-master field's old value versus the new value.
/// </summary>
public sealed record SarsFieldDiff(string Field, string Old, string New);

/// <summary>
/// One existing employee the latest SARS eFiling import would change, carrying the
/// field-level diffs and an <see cref="Included"/> tick.
/// </summary>
public sealed class SarsEmployeeRow : INotifyPropertyChanged
{
    /// <summary>
    /// New rows start included, so an import applies every change unless the user clears the tick.
    /// </summary>
    private bool _included = true;

    public event PropertyChangedEventHandler? PropertyChanged;

    public SarsEmployeeRow(long employeeId, string? employeeNumber)
    {
        EmployeeId = employeeId;
        EmployeeNumber = employeeNumber;
    }

    public long EmployeeId { get; }

    public string? EmployeeNumber { get; }

    /// <summary>Diffs in field order: surname, first name, initials, id number, passport, country, date of birth, tax number.</summary>
    public List<SarsFieldDiff> Diffs { get; } = new();

    public bool Included
    {
        get => _included;
        set
        {
            // Notifies only on a real change, avoiding loops with two-way bindings.
            if (_included != value)
            {
                _included = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Included)));
            }
        }
    }

    /// <summary>The changed field names joined for a summary column.</summary>
    public string DiffsText => string.Join(", ", Diffs.Select(d => d.Field));

    public string SurnameOld => OldOf("surname");

    public string SurnameNew => NewOf("surname");

    public string FirstNameOld => OldOf("first name");

    public string FirstNameNew => NewOf("first name");

    public string InitialsOld => OldOf("initials");

    public string InitialsNew => NewOf("initials");

    public string IdOld => OldOf("id number");

    public string IdNew => NewOf("id number");

    public string PassportOld => OldOf("passport");

    public string PassportNew => NewOf("passport");

    public string CountryOld => OldOf("country");

    public string CountryNew => NewOf("country");

    public string DobOld => OldOf("date of birth");

    public string DobNew => NewOf("date of birth");

    public string TaxNumberOld => OldOf("tax number");

    public string TaxNumberNew => NewOf("tax number");

    /// <summary>
    /// Field names must match these literals exactly (ordinal, case-sensitive); a missing field
    /// shows as an empty string, and with duplicate entries the first wins.
    /// </summary>
    private string OldOf(string field) => Diffs.FirstOrDefault(d => d.Field == field)?.Old ?? string.Empty;

    private string NewOf(string field) => Diffs.FirstOrDefault(d => d.Field == field)?.New ?? string.Empty;
}
