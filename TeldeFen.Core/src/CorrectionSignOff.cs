/*
 * Stores and reads sign-offs of correction reports in the correction_signoff table of a company
 * store. Record checks its arguments and cleans the defect ids, checking each against the
 * catalogue or the fixed E-01 to E-22 set. It then hashes the report file with Backup.Sha256Of,
 * inserts one row and returns the new id. Find and FindById both go through Read, which adds a
 * fixed filter and one parameter to a shared SELECT and turns each row back into a
 * CorrectionSignOffRow. Defect ids are stored as one comma-joined string, and the level is stored
 * as the text "product" or "company".
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using TeldeFen.Store;

namespace TeldeFen.Core;

/// <summary>Who signed a corrections report off, and which defects it covered.</summary>
public sealed record CorrectionSignOffRow(
    long Id,
    CorrectionSignOffLevel Level,
    int TaxYear,
    IReadOnlyList<string> DefectIds,
    string ReportSha256,
    string? ReportFileName,
    string SignerName,
    string SignerRole,
    string? Note,
    string SignedUtc,
    string RecordedBy);

/// <summary>Reads and writes <c>correction_signoff</c>.</summary>
public static class CorrectionSignOff
{
    /// <summary>
    /// Defect codes a signature may cover besides those in the catalogue: E-01 to E-22.
    /// </summary>
    private static readonly IReadOnlySet<string> RegisteredDefects = Enumerable
        .Range(1, 22)
        .Select(n => string.Format(CultureInfo.InvariantCulture, "E-{0:00}", n))
        .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Records a sign-off of a report file for the given level, year and defects, and returns its id.
    /// </summary>
    public static long Record(
        CompanyStore store,
        CorrectionSignOffLevel level,
        int taxYear,
        IReadOnlyList<string> defectIds,
        string reportPath,
        string signerName,
        string signerRole,
        string? note,
        string recordedBy)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(defectIds);
        ArgumentException.ThrowIfNullOrWhiteSpace(signerName);
        ArgumentException.ThrowIfNullOrWhiteSpace(signerRole);
        ArgumentException.ThrowIfNullOrWhiteSpace(recordedBy);
        // An empty list is rejected here, before any id is checked or the file is looked at.
        if (defectIds.Count == 0)
        {
            throw new ArgumentException("a sign-off covers at least one defect", nameof(defectIds));
        }

        // Ids are normalised, duplicates are dropped and the rest are sorted ordinally, so the
        // stored string does not depend on input order. For example, E-03, E-01, E-03 is stored as
        // "E-01,E-03", if Normalize leaves those codes unchanged.
        var ids = defectIds.Select(CompanyCorrections.Normalize).Distinct(StringComparer.Ordinal)
            .OrderBy(x => x, StringComparer.Ordinal).ToList();
        foreach (var id in ids)
        {
            // An id is accepted if either the catalogue or the E-01 to E-22 set knows it. The
            // first unknown id throws before the file or the database is touched.
            if (CorrectionCatalogue.Find(id) is null && !RegisteredDefects.Contains(id))
            {
                throw new ArgumentException($"'{id}' is not a registered defect (CorrectionCatalogue / docs/corrections/README.md)", nameof(defectIds));
            }
        }

        // A missing report throws FileNotFoundException, whose message names only the file name,
        // and nothing is inserted.
        if (!File.Exists(reportPath))
        {
            throw new FileNotFoundException($"the signed report file '{Path.GetFileName(reportPath)}' does not exist", reportPath);
        }
        var sha = Backup.Sha256Of(reportPath);

        using var cmd = store.Connection.CreateCommand();
        // The insert and the id query run as one command on the same connection. ExecuteScalar
        // then yields last_insert_rowid() from the SELECT, which is the id of this row.
        cmd.CommandText = """
            INSERT INTO correction_signoff
                (level, tax_year, defect_ids, report_sha256, report_file_name, signer_name, signer_role, note, signed_utc, recorded_by)
            VALUES
                ($level, $year, $ids, $sha, $file, $name, $role, $note, $at, $by);
            SELECT last_insert_rowid();
            """;
        // Any level other than Product is stored as "company". Read maps any text other than
        // "product" back to Company.
        cmd.Parameters.AddWithValue("$level", level == CorrectionSignOffLevel.Product ? "product" : "company");
        cmd.Parameters.AddWithValue("$year", taxYear);
        // Read splits this on commas and drops empty entries, so the ids come back intact only if
        // no normalised id contains a comma.
        cmd.Parameters.AddWithValue("$ids", string.Join(",", ids));
        cmd.Parameters.AddWithValue("$sha", sha);
        // Only the file name is kept, not the directory it was read from.
        cmd.Parameters.AddWithValue("$file", Path.GetFileName(reportPath));
        cmd.Parameters.AddWithValue("$name", signerName);
        cmd.Parameters.AddWithValue("$role", signerRole);
        // A null note is written as SQL NULL, and Read turns it back into null.
        cmd.Parameters.AddWithValue("$note", (object?)note ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$at", Audit.TimestampUtc(DateTime.UtcNow));
        cmd.Parameters.AddWithValue("$by", recordedBy);
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>Every sign-off recorded for a year, oldest first.</summary>
    public static IReadOnlyList<CorrectionSignOffRow> Find(CompanyStore store, int taxYear)
    {
        ArgumentNullException.ThrowIfNull(store);
        // Read orders rows by id, which is the insert order.
        return Read(store, "tax_year = $year", ("$year", taxYear));
    }

    public static CorrectionSignOffRow? FindById(CompanyStore store, long id)
    {
        ArgumentNullException.ThrowIfNull(store);
        // Returns null when no row has this id.
        return Read(store, "id = $id", ("$id", id)).SingleOrDefault();
    }

    /// <summary>
    /// The filter text is placed into the SQL as written, while its single value is bound as a
    /// parameter. Find and FindById pass only fixed clauses.
    /// </summary>
    private static IReadOnlyList<CorrectionSignOffRow> Read(CompanyStore store, string where, (string Name, object Value) arg)
    {
        var rows = new List<CorrectionSignOffRow>();
        using (var cmd = store.Connection.CreateCommand())
        {
            cmd.CommandText = $"""
                SELECT id, level, tax_year, defect_ids, report_sha256, report_file_name, signer_name, signer_role, note, signed_utc, recorded_by
                FROM correction_signoff WHERE {where} ORDER BY id
                """;
            cmd.Parameters.AddWithValue(arg.Name, arg.Value);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                rows.Add(new CorrectionSignOffRow(
                    Id: reader.GetInt64(0),
                    Level: reader.GetString(1) == "product" ? CorrectionSignOffLevel.Product : CorrectionSignOffLevel.Company,
                    TaxYear: (int)reader.GetInt64(2),
                    DefectIds: reader.GetString(3).Split(',', StringSplitOptions.RemoveEmptyEntries),
                    ReportSha256: reader.GetString(4),
                    ReportFileName: reader.IsDBNull(5) ? null : reader.GetString(5),
                    SignerName: reader.GetString(6),
                    SignerRole: reader.GetString(7),
                    Note: reader.IsDBNull(8) ? null : reader.GetString(8),
                    SignedUtc: reader.GetString(9),
                    RecordedBy: reader.GetString(10)));
            }
        }
        return rows;
    }
}
