using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using TeldeFen.Engine;
using TeldeFen.Importer;
using TeldeFen.Store;
using TeldeFen.TaxRules;

namespace TeldeFen.Core;

/// <summary>
/// Builds the <see cref="UifInput"/> the engine's UIF calculation needs: the
/// year-to-date figure, the employee's exemption and the pay cycle, each read
/// from the company file.
/// <para>
/// The backup's <c>IsUIF</c> flags are copied into the company file by
/// <see cref="LoadSetupFlags"/>; the UIF queries join them to the stored
/// detail lines.
/// </para>
/// </summary>
public static class UifInputBuilder
{
    public static UifInput ForPayDate(CompanyStore store, long employeeId,
        DateOnly payDate)
    {
        ArgumentNullException.ThrowIfNull(store);
        using var queries = new UifInputQueries(store);
        return queries.ForPayDate(employeeId, payDate);
    }

    /// <summary>Per-row form that reuses the caller's query object rather
    /// than building one per call.</summary>
    public static UifInput ForPayDate(UifInputQueries queries, long employeeId,
        DateOnly payDate)
    {
        ArgumentNullException.ThrowIfNull(queries);
        return queries.ForPayDate(employeeId, payDate);
    }

    /// <param name="cocFlags">When non-null, the run's effective UIF switches
    /// are consulted: their adjustment is added to the year-to-date figure,
    /// and their contribution switch is folded into the exemption flag.
    /// <c>null</c> adds neither.</param>
    public static UifInput ForPayDate(CompanyStore store, long employeeId,
        DateOnly payDate, UifRunEffectiveFlags? cocFlags)
    {
        ArgumentNullException.ThrowIfNull(store);
        using var queries = new UifInputQueries(store);
        return ForPayDate(queries, employeeId, payDate, cocFlags);
    }

    public static UifInput ForPayDate(UifInputQueries queries, long employeeId,
        DateOnly payDate, UifRunEffectiveFlags? cocFlags)
    {
        ArgumentNullException.ThrowIfNull(queries);
        return queries.ForPayDate(employeeId, payDate, cocFlags);
    }

    /// <param name="cocFlags">The run's effective UIF switches to consult,
    /// or <c>null</c> to add neither term (see the public overload).</param>
    internal static UifInput Build(SqlStatementCache cache, long employeeId, DateOnly payDate,
        UifRunEffectiveFlags? cocFlags = null)
    {
        // Dates are bound as ISO text, so pay_date must be stored in the same yyyy-MM-dd form or
        // no detail line matches and every sum is zero.
        string dateText = payDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        var (exemption, payCycleType) = ReadEmployeeMaster(cache, employeeId);
        // Only a reason of "-" (trailing spaces or tabs ignored) marks the employee exempt; null,
        // empty or any other reason leaves them contributing.
        bool employeeUifExempt = exemption is not null
            && exemption.TrimEnd(' ', '\t') == "-";
        var cycle = PayCycleInfo.Parse(payCycleType);

        // Earnings flagged for UIF, excluding IRP5 code 9994, plus flagged company contributions
        // (also stored as earning lines) and unmatched manual lines, less flagged deductions.
        // Example: 10000 earnings + 500 contributions + 200 manual - 300 deductions gives 10400.
        decimal year = SumFlagged(cache, "payroll_detail_earning", "earning_type",
                employeeId, dateText, excludeIrp5Code: 9994)
            + SumFlagged(cache, "payroll_detail_earning", "company_contribution_type",
                employeeId, dateText, excludeIrp5Code: null)
            // Manual taxable earnings lines that match no catalogue row.
            + SumManualGridLines(cache, employeeId, dateText)
            - SumFlagged(cache, "payroll_detail_deduction", "deduction_type",
                employeeId, dateText, excludeIrp5Code: null);

        // With null flags neither the adjustment nor the contribution switch is applied, so the
        // result rests on the stored lines and the employee record alone.
        if (cocFlags is not null)
        {
            year += cocFlags.Adjustment(cache, employeeId, dateText);
            // The switch can only clear the exemption flag (forcing a contribution), never set
            // one the employee record does not carry.
            employeeUifExempt &= !cocFlags.ForcesContribution(employeeId, dateText);
        }

        // UifInput takes "contributes", the opposite of the exemption flag.
        return new UifInput(year, !employeeUifExempt, cycle);
    }

    private static (string? Exemption, string Type) ReadEmployeeMaster(
        SqlStatementCache cache, long employeeId)
    {
        using var reader = cache.Command("""
            SELECT e.reason_for_non_contribution, c.type
            FROM employee e
            JOIN pay_cycle c ON c.id = e.pay_cycle_id
            WHERE e.id = $emp
            """,
            ("$emp", employeeId)).ExecuteReader();
        // An employee with no row, or whose pay_cycle_id matches no pay cycle (inner join), fails
        // here rather than yielding a zero input.
        if (!reader.Read())
            throw new InvalidOperationException(
                $"employee {employeeId} is not in the company file");
        return (reader.IsDBNull(0) ? null : reader.GetString(0), reader.GetString(1));
    }

    /// <summary>
    /// Values of a detail table whose description matches a UIF-flagged
    /// catalogue row by its <c>Type</c> or its <c>Description</c>, compared
    /// trimmed and case-insensitively.
    /// </summary>
    private static decimal SumFlagged(SqlStatementCache cache, string detailTable,
        string typeTable, long employeeId, string dateText, long? excludeIrp5Code)
    {
        // The code is formatted with invariant culture because it is spliced into the SQL text; a
        // null irp5_code counts as 0 so such lines are never excluded by it.
        string excludeClause = excludeIrp5Code is null
            ? string.Empty
            : $" AND COALESCE(d.irp5_code, 0) <> {excludeIrp5Code.Value.ToString(CultureInfo.InvariantCulture)}";
        // Table names are interpolated, so callers must pass only fixed table names. SUM over no
        // rows is null, hence COALESCE to 0.
        return cache.Scalar(
            $"""
            SELECT COALESCE(SUM(d.total), 0)
            FROM {detailTable} d
            WHERE d.employee_id = $emp AND d.pay_date = $date{excludeClause} AND EXISTS (
                SELECT 1 FROM {typeTable} t
                WHERE t.is_uif = 1
                  AND (upper(trim(t.type)) = upper(trim(d.description))
                    OR upper(trim(t.description)) = upper(trim(d.description))))
            """,
            ("$emp", employeeId), ("$date", dateText));
    }

    /// <summary>
    /// Manual earnings lines (IRP5 code 1) whose description matches no
    /// earning or company contribution catalogue row, by type or description.
    /// Lines that are catalogue rows are left to the flagged sums.
    /// </summary>
    private static decimal SumManualGridLines(SqlStatementCache cache, long employeeId, string dateText)
    {
        // Only lines matching no catalogue row of either table are summed, so a line is never
        // counted both here and in a flagged sum, whatever its is_uif value.
        string sql = """
            SELECT COALESCE(SUM(d.total), 0)
            FROM payroll_detail_earning d
            WHERE d.employee_id = $emp AND d.pay_date = $date
              AND d.irp5_code = 1
              AND NOT EXISTS (
                SELECT 1 FROM earning_type t
                WHERE upper(trim(t.type)) = upper(trim(d.description))
                   OR upper(trim(t.description)) = upper(trim(d.description)))
              AND NOT EXISTS (
                SELECT 1 FROM company_contribution_type c
                WHERE upper(trim(c.type)) = upper(trim(d.description))
                   OR upper(trim(c.description)) = upper(trim(d.description)))
            """;
        return cache.Scalar(sql, ("$emp", employeeId), ("$date", dateText));
    }

    /// <summary>
    /// Copies the UIF setup flags of <c>tblEarnings</c> / <c>tblDeductions</c> /
    /// <c>tblCompanyContributions</c> from the backup's <c>System</c> file into
    /// the company file, where the UIF queries join them to the stored detail
    /// lines. Returns <c>false</c> when the flags are absent: no <c>System</c>
    /// file, or no source table with an <c>IsUIF</c> column.
    /// </summary>
    public static bool LoadSetupFlags(LegacyBackup backup, IAccessReader reader, CompanyStore store)
    {
        ArgumentNullException.ThrowIfNull(backup);
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(store);

        // Without a System file nothing is written and false is returned.
        var system = backup.Files.FirstOrDefault(f =>
            f.Role.Equals("System", StringComparison.OrdinalIgnoreCase));
        if (system is null)
            return false;

        bool present = false;
        foreach (var (sourceTable, idColumn) in new[]
        {
            ("tblEarnings", "earning_type"),
            ("tblDeductions", "deduction_type"),
            ("tblCompanyContributions", "company_contribution_type"),
        })
        {
            // Table lookup is case-insensitive, and the name found is the one used to read rows,
            // so the source's own casing is kept.
            string? table = reader.Tables(system.ExtractedPath)
                .FirstOrDefault(t => t.Equals(sourceTable, StringComparison.OrdinalIgnoreCase));
            if (table is null)
                continue;
            // A table without an IsUIF column is still copied; each of its rows gets flag 0, but
            // it does not make the result true.
            if (reader.Columns(system.ExtractedPath, table)
                .Any(c => c.Equals("IsUIF", StringComparison.OrdinalIgnoreCase)))
            {
                present = true;
            }
            // Each row is inserted once; INSERT OR IGNORE makes rerunning leave existing rows
            // unchanged, so a changed flag in the backup is not picked up for a row already
            // present.
            foreach (var row in reader.ContentRows(system.ExtractedPath, table))
            {
                // An ID that is missing or not an integer is stored as NULL rather than skipping
                // the row.
                long? id = long.TryParse(row.GetValueOrDefault("ID")?.Trim(),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsed)
                    ? parsed
                    : null;
                long flag = Flag(row.GetValueOrDefault("IsUIF"));
                using var command = store.Connection.CreateCommand();
                command.CommandText = $"""
                    INSERT OR IGNORE INTO {idColumn} (legacy_id, description, type, is_uif)
                    VALUES ($lid, $desc, $type, $flag)
                    """;
                command.Parameters.AddWithValue("$lid", (object?)id ?? DBNull.Value);
                command.Parameters.AddWithValue("$desc",
                    TextParam(row.GetValueOrDefault("Description")));
                command.Parameters.AddWithValue("$type",
                    TextParam(row.GetValueOrDefault("Type")));
                command.Parameters.AddWithValue("$flag", flag);
                command.ExecuteNonQuery();
            }
        }
        return present;
    }

    /// <summary>
    /// Accepts the text forms TRUE, -1 and 1 after trimming; anything else, including null, is
    /// stored as 0.
    /// </summary>
    private static long Flag(string? value) =>
        value is not null && (value.Trim().Equals("TRUE", StringComparison.OrdinalIgnoreCase)
            || value.Trim() == "-1" || value.Trim() == "1")
            ? 1 : 0;

    /// <summary>
    /// Blank or whitespace text is stored as NULL, so such a field can never match a detail line's
    /// description in the UIF queries.
    /// </summary>
    private static object TextParam(string? value) =>
        string.IsNullOrWhiteSpace(value) ? DBNull.Value : value;
}
