using Microsoft.Data.Sqlite;
using TeldeFen.Importer;
using TeldeFen.Store;

namespace TeldeFen.Core.Statutory.BargainingCouncils;

/// <summary>Bargaining Council deduction reports FBCSK (Free State Building Industries) and
/// SBCKC (Building Industries, Fort Beaufort) — one employee per row, one column per
/// deduction type (vacation fund, medical aid, group insurance, sick fund, bargaining
/// council, union fees).</summary>
public sealed record FbcDeductionFigures
{
    /// <summary>The deduction columns, in order (those with any non-zero figure).</summary>
    public IReadOnlyList<string> DeductionTypes { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Empty by default, so a report with no employees still serializes and enumerates without a
    /// null check.
    /// </summary>
    public IReadOnlyList<FbcDeductionRow> Employees { get; init; } = [];
    /// <summary>
    /// Expected to equal the sum of every row's Total; a report with no rows totals zero.
    /// </summary>
    public decimal GrandTotal { get; init; }
}

/// <summary>One employee of an FBC deduction report.</summary>
public sealed record FbcDeductionRow
{
    public required string LastName { get; init; }
    public required string FirstName { get; init; }
    public required string EmployeeNumber { get; init; }
    /// <summary>
    /// Required with the names and employee number, so no row can be built without all four
    /// identifying fields.
    /// </summary>
    public required string IdentityNumber { get; init; }
    /// <summary>Deduction amount per column (zero when not applicable).</summary>
    public IReadOnlyDictionary<string, decimal> PerType { get; init; } = new Dictionary<string, decimal>();
    /// <summary>
    /// Expected to equal the sum of PerType values for this row, so a row's columns and its total
    /// agree.
    /// </summary>
    public decimal Total { get; init; }
}
