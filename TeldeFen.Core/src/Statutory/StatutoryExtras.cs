using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using TeldeFen.Store;

namespace TeldeFen.Core.Statutory;

/// <summary>
/// The per-employer statutory values a file carries that are not payroll tags.
/// The operator supplies them, and once entered they are stored with the
/// employer record, so the next export does not ask for them again.
///
/// They are genuinely per employer, so none of this is baked into a
/// calculation engine or an import library.
/// </summary>
public static class StatutoryExtras
{
    /// <summary>
    /// The kinds of value that can be collected. A kind names the object in the
    /// return that holds the value.
    /// </summary>
    public static IReadOnlyList<string> Kinds { get; } = new[] { KindMibc };

    /// <summary>The MIBC object.</summary>
    public const string KindMibc = "mibc";

    /// <summary>
    /// These key strings are what gets stored in the database, so renaming one orphans the values
    /// already saved under the old key.
    /// </summary>
    public const string KeyTechFundLevy = "TechFundLevy";
    public const string KeyApprentices = "Apprentices";
    public const string KeyNonScheduled = "NonScheduled";
    public const string KeyTechFundEmps = "TechFundEmps";
    public const string KeyTemporaryStaff = "TemporaryStaff";
    public const string KeyAdditionalAdminLevy = "AdditionalAdminLevy";

    /// <summary>Null when the operator has not collected it.</summary>
    public static string? Get(CompanyStore store, string kind, string key)
    {
        ArgumentNullException.ThrowIfNull(store);
        // The kind is checked before the query runs, so an unknown kind throws rather than quietly
        // returning null.
        RequireKind(kind);
        ArgumentNullException.ThrowIfNull(key);

        using var cmd = store.Connection.CreateCommand();
        cmd.CommandText = "SELECT value FROM statutory_extras WHERE kind = $kind AND key = $key";
        cmd.Parameters.AddWithValue("$kind", kind);
        cmd.Parameters.AddWithValue("$key", key);
        var value = cmd.ExecuteScalar();
        // A missing row and a NULL column both come back as null, so callers cannot tell "never
        // collected" from "stored as null".
        return value is DBNull or null ? null : (string)value;
    }

    /// <summary>The collected value as a decimal, or null when it is not set.</summary>
    public static decimal? GetDecimal(CompanyStore store, string kind, string key)
    {
        var text = Get(store, kind, key);
        // Invariant culture matches how Set checks and writes the text, so a stored "1.5" reads
        // back as 1.5 under any machine locale.
        return text is null ? null : decimal.Parse(text, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Stores a collected value. <paramref name="value"/> is rejected unless it
    /// parses as a decimal, because the figure it prints into has to be one.
    /// </summary>
    public static void Set(CompanyStore store, string kind, string key, string value)
    {
        ArgumentNullException.ThrowIfNull(store);
        RequireKind(kind);
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(value);
        // Parsed only to reject text that is not a decimal; the result is discarded and the
        // original text is stored unchanged, so "1.50" stays "1.50" rather than becoming "1.5".
        decimal.Parse(value, CultureInfo.InvariantCulture);

        using var cmd = store.Connection.CreateCommand();
        // Upsert on (kind, key): setting a value twice keeps one row, with the later value
        // replacing the earlier one.
        cmd.CommandText = "INSERT INTO statutory_extras (kind, key, value)\nVALUES ($kind, $key, $value)\nON CONFLICT (kind, key) DO UPDATE SET value = excluded.value;";
        cmd.Parameters.AddWithValue("$kind", kind);
        cmd.Parameters.AddWithValue("$key", key);
        cmd.Parameters.AddWithValue("$value", value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Stores a collected decimal, locale-invariant.</summary>
    public static void Set(CompanyStore store, string kind, string key, decimal value)
        => Set(store, kind, key, value.ToString(CultureInfo.InvariantCulture));

    /// <summary>The MIBC object as one read.</summary>
    public static MibcExtras ReadMibc(CompanyStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        return new MibcExtras(
            GetDecimal(store, KindMibc, KeyTechFundLevy),
            GetDecimal(store, KindMibc, KeyApprentices),
            GetDecimal(store, KindMibc, KeyNonScheduled),
            GetDecimal(store, KindMibc, KeyTechFundEmps),
            GetDecimal(store, KindMibc, KeyTemporaryStaff),
            GetDecimal(store, KindMibc, KeyAdditionalAdminLevy));
    }

    /// <summary>
    /// The collected MIBC values. Every one is null when it has not been
    /// collected.
    /// </summary>
    public sealed record MibcExtras(
        decimal? TechFundLevy,
        decimal? Apprentices,
        decimal? NonScheduled,
        decimal? TechFundEmps,
        decimal? TemporaryStaff,
        decimal? AdditionalAdminLevy);

    private static void RequireKind(string kind)
    {
        // Ordinal comparison, so "MIBC" is rejected even though "mibc" is a kind.
        if (!Kinds.Contains(kind, StringComparer.Ordinal))
            throw new ArgumentException(
                $"unknown statutory extra kind '{kind}'; expected one of {string.Join(", ", Kinds)}",
                nameof(kind));
    }
}
