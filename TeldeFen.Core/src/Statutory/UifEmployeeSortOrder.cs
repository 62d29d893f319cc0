namespace TeldeFen.Core.Statutory;

/// <summary>
/// The order employees are listed in on a UIF return.
/// </summary>
public enum UifEmployeeSortOrder
{
    /// <summary>
    /// Surname is the zero value, so an unset order sorts by surname.
    /// </summary>
    Surname,
    FirstName,
    EmployeeNumber,
}
