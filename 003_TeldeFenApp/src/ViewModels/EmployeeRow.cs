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
}
