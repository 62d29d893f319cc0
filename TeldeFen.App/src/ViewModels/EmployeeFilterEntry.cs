namespace TeldeFen.App.ViewModels;

/// <summary>
/// One employee in the compliance flow's named scope: the check-box list the
/// scope picker renders next to the All toggle.
/// </summary>
/// <remarks>
/// The shape mirrors the tax workspaces' employee list: a <c>Selected</c>
/// flag two-way bound to a per-row check box, and a <c>Label</c> carrying the
/// number and the name so the row reads on its own.
/// </remarks>
public sealed class EmployeeFilterEntry : System.ComponentModel.INotifyPropertyChanged
{
    private bool _selected;

    /// <summary>Builds the entry for one employee, worded with their number.</summary>
    public EmployeeFilterEntry(long id, string employeeNumber, string fullName)
    {
        Id = id;
        EmployeeNumber = employeeNumber;
        FullName = fullName;
        // Built once from the constructor arguments with two spaces between number and name; it
        // never changes afterwards.
        Label = employeeNumber + "  " + fullName;
    }

    /// <summary>Raised when <see cref="Selected"/> changes.</summary>
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The employee's master-table rowid, handed to the compliance call.</summary>
    public long Id { get; }

    /// <summary>The employee number, as worded.</summary>
    public string EmployeeNumber { get; }

    /// <summary>The employee's full name, as worded.</summary>
    public string FullName { get; }

    /// <summary>The employee's own number beside their full name, for the scope picker.</summary>
    public string Label { get; }

    /// <summary>Whether this employee is in the named scope. Two-way bound to the row's check box.</summary>
    public bool Selected
    {
        get => _selected;
        set
        {
            // Raising only on a real change stops the two-way check-box binding from echoing the
            // same value back in a loop.
            if (_selected != value)
            {
                _selected = value;
                // Selected is the only mutable member, so it is the only property that ever raises
                // a change.
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Selected)));
            }
        }
    }

    /// <summary>The label is the whole row's text.</summary>
    public override string ToString() => Label;
}
