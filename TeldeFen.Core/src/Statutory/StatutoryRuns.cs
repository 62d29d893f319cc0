using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using TeldeFen.Store;

namespace TeldeFen.Core.Statutory;

/// <summary>The statutory file kinds a run can record. EasyFile IRP5/IT3(a), UIF, EMP201, EMP501 and COIDA are
/// the SARS-facing submission files; the bank file is the pay-day instruction.</summary>
public static class StatutoryRuns
{
    /// <summary>Every kind the register knows.</summary>
    public static IReadOnlyList<string> Kinds { get; } = [KindEasyFile, KindUif, KindEmp201, KindEmp501, KindCoid, KindBankFile];

    /// <summary>An IRP5/IT3(a) EasyFile batch.</summary>
    public const string KindEasyFile = "easyfile";

    /// <summary>A UIF declaration file.</summary>
    public const string KindUif = "uif";

    /// <summary>An EMP201 monthly PAYE/UIF/SDL return.</summary>
    public const string KindEmp201 = "emp201";

    /// <summary>An EMP501 reconciliation.</summary>
    public const string KindEmp501 = "emp501";

    /// <summary>A COID annual return-of-earnings file.</summary>
    public const string KindCoid = "coid";

    /// <summary>A bank-file export — the pay-day instruction to the bank.</summary>
    public const string KindBankFile = "bankfile";

    /// <summary>Persists one statutory-file run (<c>statutory_run</c>) and returns its id. <paramref name="run"/>'s Kind must be one of
    /// <see cref="Kinds"/>; when <see cref="StatutoryRun.Sha256"/> is blank and the file exists on disk the hash is computed from the file itself.</summary>
    public static long Record(CompanyStore store, StatutoryRun run)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(run);
        // Kind is compared ordinally, so "EMP201" or "UIF" is rejected; only the exact lower-case
        // constants pass.
        if (!Kinds.Contains(run.Kind, StringComparer.Ordinal))
        {
            throw new ArgumentException($"unknown statutory file kind '{run.Kind}'; expected one of {string.Join(", ", Kinds)}", nameof(run));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(run.FileName);
        string sha256 = run.Sha256;
        if (string.IsNullOrWhiteSpace(sha256))
        {
            // Without a hash there must be a file to hash, so a blank path or a path that does not
            // exist is rejected rather than stored with an empty fingerprint.
            if (string.IsNullOrWhiteSpace(run.FilePath) || !File.Exists(run.FilePath))
            {
                throw new ArgumentException("a statutory run needs a Sha256 or an existing FilePath to hash", nameof(run));
            }

            // A supplied Sha256 is stored as given and the file is not read; the file is hashed
            // only when the hash is blank.
            sha256 = Backup.Sha256Of(run.FilePath);
        }

        using SqliteCommand cmd = store.Connection.CreateCommand();
        // The insert and last_insert_rowid run in the same command on the same connection, so the
        // id returned is the row just written.
        cmd.CommandText = "INSERT INTO statutory_run (kind, tax_year, period, live, file_name, sha256, record_count, total_amount, actor, at_utc)\n"
            + "VALUES ($kind, $year, $period, $live, $file, $sha, $count, $total, $actor, $at);\n"
            + "SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$kind", run.Kind);
        cmd.Parameters.AddWithValue("$year", (object?)run.TaxYear ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$period", (object?)run.Period ?? DBNull.Value);
        // Only an explicit false is stored as 0; true and null are both stored as 1, so an unset
        // Live counts as a live run.
        cmd.Parameters.AddWithValue("$live", run.Live == false ? 0 : 1);
        cmd.Parameters.AddWithValue("$file", run.FileName);
        cmd.Parameters.AddWithValue("$sha", sha256);
        cmd.Parameters.AddWithValue("$count", (object?)run.RecordCount ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$total", (object?)run.TotalAmount ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$actor", store.Actor);
        cmd.Parameters.AddWithValue("$at", Audit.TimestampUtc(DateTime.UtcNow));
        // ExecuteScalar returns the rowid as a boxed integer, which is converted to the long id
        // returned to the caller.
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>The company's statutory-file register — every run, oldest first (id ascending); <paramref name="kind"/> filters to one of
    /// <see cref="Kinds"/>.</summary>
    public static IReadOnlyList<StatutoryRunRow> List(CompanyStore store, string? kind = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        if (kind != null && !Kinds.Contains(kind, StringComparer.Ordinal))
        {
            throw new ArgumentException($"unknown statutory file kind '{kind}'; expected one of {string.Join(", ", Kinds)}", nameof(kind));
        }

        List<StatutoryRunRow> result = new();
        using SqliteCommand cmd = store.Connection.CreateCommand();
        cmd.CommandText = "SELECT id, kind, tax_year, period, live, file_name, sha256, record_count, total_amount, actor, at_utc\n"
            + "FROM statutory_run" + (kind == null ? string.Empty : " WHERE kind = $kind") + " ORDER BY id";
        if (kind != null)
        {
            cmd.Parameters.AddWithValue("$kind", kind);
        }

        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            result.Add(new StatutoryRunRow(
                r.GetInt64(0), r.GetString(1), r.IsDBNull(2) ? null : (int)r.GetInt64(2), r.IsDBNull(3) ? null : r.GetString(3),
                r.GetInt64(4) != 0, r.GetString(5), r.GetString(6),
                r.IsDBNull(7) ? null : (int)r.GetInt64(7), r.IsDBNull(8) ? null : r.GetDecimal(8), r.GetString(9), r.GetString(10)));
        }

        return result;
    }

    /// <summary>The most-recently-recorded runs, newest first, capped at <paramref name="limit"/> (default 5);
    /// <paramref name="kind"/> filters to one of <see cref="Kinds"/>.</summary>
    public static IReadOnlyList<StatutoryRunRow> Recent(CompanyStore store, string? kind = null, int limit = 5)
    {
        // Checked here, before List runs, so a bad limit fails even when the kind is also invalid;
        // a limit of 0 or below would only ever return nothing.
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);
        // Reverses the id-ascending list rather than querying newest first: with 8 runs and the
        // default limit of 5, ids 8, 7, 6, 5 and 4 come back in that order.
        return List(store, kind).Reverse().Take(limit).ToList();
    }

    public static string Sha256Of(ReadOnlySpan<byte> bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}
