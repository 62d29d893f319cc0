/*
 * Builds the furniture council deduction return. It takes the deduction types from the caller or
 * the setup table, reads the employees whose employment overlaps the period, and sums each
 * employee's deduction lines whose trimmed, upper-cased description matches a type. For joins the
 * two in memory. Each employee gets one rounded figure per type plus a total, and employees with
 * no positive total are dropped. Type matching ignores case and surrounding spaces, while the
 * returned keys keep the first spelling seen.
 */
using System.Data;
using Microsoft.Data.Sqlite;
using TeldeFen.Engine;
using TeldeFen.Store;

namespace TeldeFen.Core.Statutory.BargainingCouncils;

/// <summary>
/// The Furniture Bargaining Council (FBC) levy: provident-fund contributions collected by payroll deduction
/// and paid over to the council, summed per employee and per deduction type over the period.
/// </summary>
public static class FbcDeductions
{
    /// <summary>
    /// ReadSetupTypes tries these setup names in this order and uses only the first one that has
    /// types.
    /// </summary>
    private static readonly string[] FallbackKeys = { "DAD", "CL" };

    /// <param name="store">The company store.</param>
    /// <param name="from">Inclusive payroll start date.</param>
    /// <param name="to">Inclusive payroll end date.</param>
    /// <param name="deductionTypes">Optional; falls back to the types configured in the council setup table.</param>
    public static FbcDeductionFigures For(CompanyStore store, DateOnly from, DateOnly to, IReadOnlyList<string>? deductionTypes = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        // A non-empty caller list replaces the setup table entirely, but Distinct can still reduce
        // it to nothing, e.g. a list holding only "  ".
        var types = deductionTypes is { Count: > 0 } ? Distinct(deductionTypes) : ReadSetupTypes(store);
        // Because of this return, ReadSums is only reached with at least one type, so its IN list
        // always holds a placeholder.
        if (types.Count == 0) return new FbcDeductionFigures();

        var employees = ReadEmployees(store, from, to);
        if (employees.Count == 0)
            return new FbcDeductionFigures { DeductionTypes = types };

        var sums = ReadSums(store, from, to, types);
        var rows = new List<FbcDeductionRow>();
        decimal grand = 0m;
        foreach (var (id, last, first, number, identity) in employees)
        {
            // An employee with no matching deduction lines gets an empty map, so every type reads
            // as zero.
            var have = sums.TryGetValue(id, out var d) ? d : new Dictionary<string, decimal>();
            var perType = new Dictionary<string, decimal>();
            decimal total = 0m;
            foreach (var type in types)
            {
                // The lookup uses the same trimmed, upper-cased form that ReadSums keys by, while
                // perType keeps the type as resolved; e.g. "Dad Levy" is looked up as "DAD LEVY".
                decimal value = have.TryGetValue(type.Trim().ToUpperInvariant(), out var v) ? v : 0m;
                perType[type] = Money.Round2(value);
                // The total adds the unrounded values and is rounded once afterwards, not built
                // from the rounded per-type figures.
                total += value;
            }
            total = Money.Round2(total);
            // An employee whose rounded total is zero or negative is left out and adds nothing to
            // the grand total; e.g. a 5.00 levy offset by a -5.00 reversal drops the row.
            if (total <= 0)
                continue;
            rows.Add(new FbcDeductionRow
            {
                LastName = last,
                FirstName = first,
                EmployeeNumber = number,
                IdentityNumber = identity,
                PerType = perType,
                Total = total,
            });
            grand += total;
        }
        return new FbcDeductionFigures
        {
            DeductionTypes = types,
            Employees = rows,
            GrandTotal = Money.Round2(grand),
        };
    }

    /// <summary>The FBC deduction types configured in the setup table, tried in fallback key order, case-insensitive, ignoring blanks.</summary>
    private static List<string> ReadSetupTypes(CompanyStore store)
    {
        using var command = store.Connection.CreateCommand();
        // Null and blank types are filtered in SQL, and the setup order (legacy_order, then id)
        // becomes the order of the returned types.
        command.CommandText = "SELECT type FROM bargaining_council_setup WHERE upper(trim(name)) = $key AND type IS NOT NULL AND trim(type) <> '' ORDER BY legacy_order, id";
        var types = new List<string>();
        foreach (var key in FallbackKeys)
        {
            command.Parameters.Clear();
            command.Parameters.AddWithValue("$key", key);
            types.Clear();
            // The reader is declared inside the loop, so it is disposed at the end of each pass,
            // before the shared command runs again with the next key.
            using var reader = command.ExecuteReader();
            while (reader.Read() && !reader.IsDBNull(0))
            {
                var type = reader.GetString(0).Trim();
                if (type.Length > 0 && !types.Contains(type, StringComparer.OrdinalIgnoreCase))
                    types.Add(type);
            }
            if (types.Count > 0) break; // first configured key wins
        }
        return types;
    }

    private static List<(long Id, string Last, string First, string Number, string Identity)> ReadEmployees(
        CompanyStore store, DateOnly from, DateOnly to)
    {
        using var command = store.Connection.CreateCommand();
        // The overlap test compares ISO yyyy-MM-dd text, whose string order equals date order: the
        // employee joined on or before the end and was not terminated before the start.
        command.CommandText =
            "SELECT id, last_name, first_name, employee_number, identity_number " +
            "FROM employee " +
            "WHERE date_joined <= $to AND (date_terminated IS NULL OR date_terminated >= $from) " +
            "ORDER BY last_name, first_name, id";
        command.Parameters.AddWithValue("$from", Format(from));
        command.Parameters.AddWithValue("$to", Format(to));
        var employees = new List<(long, string, string, string, string)>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
            employees.Add((reader.GetInt64(0), Text(reader, 1), Text(reader, 2), Text(reader, 3), Text(reader, 4)));
        return employees;
    }

    /// <summary>
    /// Per-employee, per-type deduction totals for the period, keyed by the upper-cased, trimmed deduction
    /// description.
    /// </summary>
    private static Dictionary<long, Dictionary<string, decimal>> ReadSums(
        CompanyStore store, DateOnly from, DateOnly to, IReadOnlyList<string> types)
    {
        using var command = store.Connection.CreateCommand();
        // Builds one placeholder per type, e.g. three types give "$t0,$t1,$t2"; the values are
        // bound below rather than spliced into the SQL.
        var clause = string.Join(',', types.Select((_, i) => $"$t{i}"));
        command.CommandText =
            "SELECT d.employee_id, upper(trim(d.description)), SUM(d.total) " +
            "FROM payroll_detail_deduction d " +
            "WHERE d.pay_date >= $lo AND d.pay_date <= $hi " +
            $"AND upper(trim(d.description)) IN ({clause}) " +
            "GROUP BY d.employee_id, upper(trim(d.description))";
        command.Parameters.AddWithValue("$lo", Format(from));
        command.Parameters.AddWithValue("$hi", Format(to));
        for (int i = 0; i < types.Count; i++)
            command.Parameters.AddWithValue($"$t{i}", types[i].Trim().ToUpperInvariant());
        var totals = new Dictionary<long, Dictionary<string, decimal>>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            long id = reader.GetInt64(0);
            string type = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
            // SQLite's SUM yields an integer or a real depending on the stored values, so the
            // value is converted rather than read with a typed getter.
            decimal rand = Convert.ToDecimal(reader.GetValue(2), System.Globalization.CultureInfo.InvariantCulture);
            if (!totals.TryGetValue(id, out var inner))
                totals[id] = inner = new Dictionary<string, decimal>();
            inner[type] = (inner.TryGetValue(type, out var prior) ? prior : 0m) + rand;
        }
        return totals;
    }

    /// <summary>
    /// Trims each entry and drops blanks and case-insensitive repeats, keeping the first spelling:
    /// [" dad ", "DAD", ""] becomes ["dad"].
    /// </summary>
    private static List<string> Distinct(IReadOnlyList<string> types)
    {
        var list = new List<string>();
        foreach (var t in types)
        {
            string v = t.Trim();
            if (v.Length > 0 && !list.Contains(v, StringComparer.OrdinalIgnoreCase))
                list.Add(v);
        }
        return list;
    }

    /// <summary>
    /// A null column reads as empty, and any other value, numbers included, becomes its string
    /// form.
    /// </summary>
    private static string Text(IDataRecord reader, int index) => reader.IsDBNull(index) ? string.Empty : reader.GetValue(index)?.ToString() ?? string.Empty;
    /// <summary>
    /// Dates are bound in the same ISO text form that the stored pay and employment dates are
    /// compared in.
    /// </summary>
    private static string Format(DateOnly date) => date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
}
