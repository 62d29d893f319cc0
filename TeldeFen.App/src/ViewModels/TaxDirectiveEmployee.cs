/*
 * Holds an employee's database id, number and full name as a record that shows itself on one line.
 */
using System.Runtime.CompilerServices;
using TeldeFen.Store;
using TeldeFen.TaxRules;

namespace TeldeFen.App.ViewModels;

public sealed record TaxDirectiveEmployee(long Id, string EmployeeNumber, string FullName)
{
    /// <summary>
    /// Number "E12" with name "N" gives "E12  N" with two spaces between them; an empty or null
    /// number shows only the name.
    /// </summary>
    public override string ToString() =>
        string.IsNullOrEmpty(EmployeeNumber) ? FullName : $"{EmployeeNumber}  {FullName}";
}
