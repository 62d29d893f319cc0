namespace TeldeFen.Store;

using System.Globalization;
using System.Security.Cryptography;

/// <summary>
/// Who a signed-in user is for this open of a company file, and the role that
/// decides what they may do.
/// </summary>
/// <param name="Id">The user's row in <c>app_user</c>.</param>
/// <param name="UserName">How the user signs in.</param>
/// <param name="DisplayName">How the user is shown.</param>
/// <param name="Role">What the user may do in this company file.</param>
public sealed record UserSession(long Id, string UserName, string DisplayName, UserRole Role)
{
    /// <summary>The display name followed by the stored role.</summary>
    public string Label => $"{DisplayName} ({Users.RoleText(Role)})";
}

/// <summary>Raised when a company file is opened with the wrong passphrase.</summary>
public sealed class WrongPassphraseException : InvalidOperationException
{
    /// <inheritdoc />
    public WrongPassphraseException()
    {
    }

    /// <inheritdoc />
    public WrongPassphraseException(string message)
        : base(message)
    {
    }

    /// <inheritdoc />
    public WrongPassphraseException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// The accounts in one company file.
/// </summary>
/// <remarks>
/// The password is never written anywhere: it is stretched with PBKDF2 and kept
/// as an iteration count, a random per-account salt and the derived key.
/// </remarks>
public static partial class Users
{
    /// <summary>The PBKDF2 cost asked for when an account is made, recorded with it.</summary>
    /// <remarks>
    /// The count is read off the row, so raising this later strengthens every
    /// account made or re-passworded after that change without a migration.
    /// </remarks>
    public const int Iterations = 600_000;

    /// <summary>The shortest password an account may have: ten characters of at least two kinds.</summary>
    public const int MinimumPasswordLength = 10;

    /// <summary>
    /// The per-account salt length, in bytes.
    /// </summary>
    private const int SaltBytes = 32;
    /// <summary>
    /// The length of the derived key, in bytes. It is equal to the SHA-512 output, so PBKDF2 runs a
    /// single block.
    /// </summary>
    private const int KeyBytes = 64;

    /// <summary>True before any account has been made, which is when the first one is offered.</summary>
    public static bool IsFirstOpen(CompanyStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        return Scalar(store, "SELECT COUNT(*) FROM app_user") == 0;
    }

    /// <summary>Every enabled account, for the screen that manages them.</summary>
    public static IReadOnlyList<UserSession> List(CompanyStore store)
    {
        ArgumentNullException.ThrowIfNull(store);

        using var command = store.Connection.CreateCommand();
        // Only enabled accounts are listed, sorted without regard to case.
        command.CommandText = "SELECT id, user_name, display_name, role FROM app_user WHERE disabled = 0 ORDER BY user_name COLLATE NOCASE";
        using var reader = command.ExecuteReader();
        var accounts = new List<UserSession>();
        while (reader.Read())
        {
            // An unknown stored role throws FormatException here and stops the whole list.
            accounts.Add(new UserSession(reader.GetInt64(0), reader.GetString(1), reader.GetString(2), ParseRole(reader.GetString(3))));
        }

        return accounts;
    }

    /// <summary>Makes an account.</summary>
    public static UserSession Create(CompanyStore store, string name, UserRole role, string password, string? displayName = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        RequireAcceptable(password);

        var trimmed = name.Trim();
        // Names are unique without regard to case, so "Ann" blocks "ann". Verify, ChangePassword
        // and Disable all match the same way.
        if (Scalar(store, "SELECT COUNT(*) FROM app_user WHERE user_name = $u COLLATE NOCASE", ("$u", trimmed)) > 0)
        {
            throw new InvalidOperationException($"a user named '{trimmed}' already exists in this company file");
        }

        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        using var command = store.Connection.CreateCommand();
        command.CommandText = """
            INSERT INTO app_user (user_name, display_name, role, password_hash, password_salt, iterations, created_utc, disabled)
            VALUES ($u, $d, $r, $h, $s, $i, $at, 0)
            RETURNING id
            """;
        command.Parameters.AddWithValue("$u", trimmed);
        // A blank display name falls back to the trimmed user name. The same rule is repeated for
        // the returned session, so the two must be changed together.
        command.Parameters.AddWithValue("$d", string.IsNullOrWhiteSpace(displayName) ? trimmed : displayName.Trim());
        command.Parameters.AddWithValue("$r", RoleText(role));
        command.Parameters.AddWithValue("$h", Derive(password, salt, Iterations));
        command.Parameters.AddWithValue("$s", salt);
        command.Parameters.AddWithValue("$i", Iterations);
        command.Parameters.AddWithValue("$at", Audit.TimestampUtc(DateTime.UtcNow));

        // RETURNING id gives the new rowid in the same statement, so no second query is needed.
        var id = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
        return new UserSession(id, trimmed, string.IsNullOrWhiteSpace(displayName) ? trimmed : displayName.Trim(), role);
    }

    /// <summary>Checks a password and returns who it is for, or nothing. Nothing says nothing about the cause.</summary>
    public static UserSession? Verify(CompanyStore store, string name, string password)
    {
        ArgumentNullException.ThrowIfNull(store);

        // A null or blank name is answered with null and is not audited, because there is no name
        // to record.
        var trimmed = (name ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            return null;
        }

        using var command = store.Connection.CreateCommand();
        command.CommandText = "SELECT id, user_name, display_name, role, password_hash, password_salt, iterations, disabled FROM app_user WHERE user_name = $u COLLATE NOCASE";
        command.Parameters.AddWithValue("$u", trimmed);

        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            // An unknown name returns as soon as the lookup misses, without deriving a key.
            RecordFailure(store, trimmed, "no-such-user");
            return null;
        }

        var session = new UserSession(reader.GetInt64(0), reader.GetString(1), reader.GetString(2), ParseRole(reader.GetString(3)));
        var hash = (byte[])reader.GetValue(4);
        var salt = (byte[])reader.GetValue(5);
        // The count is stored as a SQLite integer and narrowed to int. It was written from
        // Iterations, which fits.
        var iterations = (int)reader.GetInt64(6);
        var disabled = reader.GetInt64(7) != 0;
        // The reader is closed before any audit write, because RecordFailure runs its own command
        // on this same connection.
        reader.Close();

        // A disabled account is refused before the password is derived, so the reason it gives
        // differs from a wrong password only in the audit row, never to the caller.
        if (disabled)
        {
            RecordFailure(store, trimmed, "disabled");
            return null;
        }

        // The stored iteration count and salt are used, not the current constant, so rows made
        // under an older cost still verify. FixedTimeEquals takes the same time wherever the bytes
        // differ, and it returns false when the lengths differ.
        if (!CryptographicOperations.FixedTimeEquals(Derive(password ?? string.Empty, salt, iterations), hash))
        {
            RecordFailure(store, trimmed, "wrong-password");
            return null;
        }

        return session;
    }

    /// <summary>Sets a new password for an account. The old one is replaced, not kept.</summary>
    public static void ChangePassword(CompanyStore store, string name, string newPassword)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        RequireAcceptable(newPassword);

        // A fresh salt and the current Iterations are written on every change, which moves the
        // account onto the current cost.
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        using var command = store.Connection.CreateCommand();
        command.CommandText = "UPDATE app_user SET password_hash = $h, password_salt = $s, iterations = $i WHERE user_name = $u COLLATE NOCASE";
        command.Parameters.AddWithValue("$h", Derive(newPassword, salt, Iterations));
        command.Parameters.AddWithValue("$s", salt);
        command.Parameters.AddWithValue("$i", Iterations);
        command.Parameters.AddWithValue("$u", name.Trim());

        // Any count other than one is treated as a missing user. With case-insensitive unique
        // names, a count of zero means no match.
        if (command.ExecuteNonQuery() != 1)
        {
            throw new InvalidOperationException($"no user named '{name.Trim()}' in this company file");
        }
    }

    /// <summary>Disables an account; accounts are never deleted.</summary>
    /// <remarks>
    /// Refuses to disable the last enabled owner of the file, so that someone is
    /// always left who may administer it.
    /// </remarks>
    public static void Disable(CompanyStore store, string name)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        var trimmed = name.Trim();
        // The last-owner check applies only when the named account is itself an enabled owner. For
        // example, with two enabled owners the second count is 2 and either may be disabled, but
        // once one is gone the other is refused.
        if (Scalar(store, "SELECT COUNT(*) FROM app_user WHERE user_name = $u COLLATE NOCASE AND role = 'owner' AND disabled = 0", ("$u", trimmed)) > 0
            && Scalar(store, "SELECT COUNT(*) FROM app_user WHERE role = 'owner' AND disabled = 0") == 1)
        {
            throw new InvalidOperationException($"'{trimmed}' is the last enabled owner of this company file and cannot be disabled");
        }

        using var command = store.Connection.CreateCommand();
        command.CommandText = "UPDATE app_user SET disabled = 1 WHERE user_name = $u COLLATE NOCASE";
        command.Parameters.AddWithValue("$u", trimmed);
        if (command.ExecuteNonQuery() != 1)
        {
            throw new InvalidOperationException($"no user named '{trimmed}' in this company file");
        }
    }

    /// <summary>Whether a password meets the floor a new account must clear.</summary>
    /// <param name="password">The candidate.</param>
    /// <returns><see langword="true" /> if it is long enough and has two kinds of character.</returns>
    public static bool IsAcceptablePassword(string? password)
    {
        // Length is counted in UTF-16 chars, not in characters as the user sees them.
        if (string.IsNullOrEmpty(password) || password.Length < MinimumPasswordLength)
        {
            return false;
        }

        // Two kinds are needed in addition to the length. For example, "abcdefghij" fails, but
        // "abcdefghi1" passes.
        return CountCharacterClasses(password) >= 2;
    }

    private static void RequireAcceptable(string? password)
    {
        if (!IsAcceptablePassword(password))
        {
            throw new ArgumentException($"the password must be at least {MinimumPasswordLength.ToString(CultureInfo.InvariantCulture)} characters with two kinds of character", nameof(password));
        }
    }

    /// <summary>A role as it is stored in the file.</summary>
    public static string RoleText(UserRole role)
        => role switch
        {
            UserRole.Owner => "owner",
            UserRole.Clerk => "clerk",
            UserRole.Support => "support",
            _ => throw new ArgumentOutOfRangeException(nameof(role), role, "unknown role"),
        };

    /// <summary>Reads a stored role back, failing closed on anything it does not recognise.</summary>
    public static UserRole ParseRole(string text)
        => text switch
        {
            "owner" => UserRole.Owner,
            "clerk" => UserRole.Clerk,
            "support" => UserRole.Support,
            _ => throw new FormatException($"unknown role '{text}'"),
        };

    /// <summary>
    /// Changing the algorithm or KeyBytes would make every stored hash fail to verify, because only
    /// the iteration count is kept per row.
    /// </summary>
    private static byte[] Derive(string password, byte[] salt, int iterations)
        => Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA512, KeyBytes);

    /// <summary>
    /// Records a failed sign-in. A file opened read-only cannot be written to and
    /// is skipped.
    /// </summary>
    private static void RecordFailure(CompanyStore store, string userName, string outcome)
    {
        // The open mode is read back from the connection string, so a read-only open skips the
        // audit write instead of failing the sign-in with a write error.
        var builder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder(store.Connection.ConnectionString);
        if (builder.Mode == Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly)
        {
            return;
        }

        // The user name is recorded as typed and trimmed, even when no such account exists.
        Audit.Record(store.Connection, store.Actor, "signin", userName, "insert", null,
            System.Text.Json.JsonSerializer.Serialize(new { userName, outcome }));
    }

    /// <summary>True when <paramref name="name"/> has a user row that is disabled.</summary>
    public static bool IsDisabled(CompanyStore store, string? name)
        => Scalar(store, "SELECT COUNT(*) FROM app_user WHERE user_name = $u COLLATE NOCASE AND disabled <> 0", ("$u", name ?? string.Empty)) > 0;

    private static long Scalar(CompanyStore store, string sql, params (string Name, object Value)[] bindings)
    {
        using var command = store.Connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in bindings)
        {
            command.Parameters.AddWithValue(name, value);
        }

        // COUNT(*) always returns a row, so ExecuteScalar is not null for the counting queries
        // that use this.
        return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }
}

/// <summary>What a user may do in a company file.</summary>
public enum UserRole
{
    /// <summary>Administers the file and its accounts.</summary>
    Owner = 0,

    /// <summary>Does the day-to-day work.</summary>
    Clerk = 1,

    /// <summary>Gives support.</summary>
    Support = 2,
}
