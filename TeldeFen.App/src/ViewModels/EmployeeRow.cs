namespace TeldeFen.App.ViewModels;

/// <summary>
/// Left-pane row for one employee.
/// </summary>
public sealed record EmployeeRow(long Id, string EmployeeNumber, string FullName, string IdentityNumber)
{
    /// <summary>Employee is terminated. Painted muted.</summary>
    public bool Terminated { get; init; }

    /// <summary>Employee is archived; painted muted identically to terminated.</summary>
    public bool Archived { get; init; }

    /// <summary>Terminated or archived — both muted.</summary>
    public bool Muted => Terminated || Archived;

    /// <summary>The row's status line: empty for a current employee, which the list leaves blank.</summary>
    public string Status => Archived ? "Archived" : Terminated ? "Terminated" : string.Empty;
}
