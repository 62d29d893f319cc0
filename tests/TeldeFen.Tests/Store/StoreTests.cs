/*
 * Tests CompanyStore on files in a per-test temporary folder: schema version on create and
 * migration, passphrase encryption of files and backups, user accounts and password rules, audit
 * entries under the actor, and passphrase resolution from command-line arguments. Scalar runs a
 * query on the store's connection and returns the first value as a long.
 */
using Microsoft.Data.Sqlite;
using TeldeFen.Store;
using Xunit;

namespace TeldeFen.Tests.Store;

public sealed class StoreTests : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory gives each test instance its own uniquely named folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("teldefen-store-").FullName;

    public void Dispose()
    {
        // Pooled connections would keep files open, so they are released before the folder is
        // deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }

    private string PathOf(string name) => Path.Combine(_folder, name);

    private static long Scalar(CompanyStore store, string sql)
    {
        using var command = store.Connection.CreateCommand();
        command.CommandText = sql;
        // Converts the single result with invariant culture, whatever type the provider returns it
        // as.
        return Convert.ToInt64(command.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
    }

    [Fact]
    public void NewFileIsCreatedAtTheCurrentSchemaAndReadOnlyRefusesAnOlderOne()
    {
        var path = PathOf("plain.db");
        using (var store = CompanyStore.Open(path))
        {
            Assert.Equal(CompanyStore.CurrentSchemaVersion, Scalar(store, "SELECT MAX(version) FROM schema_version"));
            using var old = store.Connection.CreateCommand();
            // Removing the current version row makes the file look one schema older.
            old.CommandText = "DELETE FROM schema_version WHERE version = $v";
            old.Parameters.AddWithValue("$v", CompanyStore.CurrentSchemaVersion);
            old.ExecuteNonQuery();
        }

        // A read-only open will not migrate an older file, and its message mentions "pa import".
        var refused = Assert.Throws<InvalidOperationException>(() => CompanyStore.OpenReadOnly(path));
        Assert.Contains("pa import", refused.Message);
        // A writable open migrates it forward again.
        using var reopened = CompanyStore.Open(path);
        Assert.Equal(CompanyStore.CurrentSchemaVersion, Scalar(reopened, "SELECT MAX(version) FROM schema_version"));
    }

    [Fact]
    public void PassphraseEncryptsTheFileAndTheBackupAndAWrongOneIsRefused()
    {
        var path = PathOf("secret.db");
        var backup = PathOf("secret-copy.db");
        // Opening with a passphrase creates the file encrypted, and BackupTo writes the copy
        // encrypted too.
        using (var store = CompanyStore.Open(path, "correct horse 7"))
        {
            store.BackupTo(backup);
        }

        Assert.True(CompanyStore.IsEncryptedFile(path));
        Assert.True(CompanyStore.IsEncryptedFile(backup));
        // The plain SQLite header text does not appear in the file.
        Assert.DoesNotContain("SQLite format 3", File.ReadAllText(path));
        Assert.Throws<WrongPassphraseException>(() => CompanyStore.Open(path, "wrong horse 7"));
        // Opening with no passphrase is refused the same way as opening with a wrong one.
        Assert.Throws<WrongPassphraseException>(() => CompanyStore.Open(path));
        using var copy = CompanyStore.OpenReadOnly(backup, "correct horse 7");
        Assert.Equal(CompanyStore.CurrentSchemaVersion, Scalar(copy, "SELECT MAX(version) FROM schema_version"));

        // A copy taken through a read-only open is keyed too.
        var second = PathOf("secret-copy-2.db");
        // A backup taken through a read-only open is encrypted as well.
        copy.BackupTo(second);
        Assert.True(CompanyStore.IsEncryptedFile(second));
    }

    [Fact]
    public void FirstOwnerSignsInAndWrongPasswordsWeakPasswordsAndDisabledAccountsDoNot()
    {
        using var store = CompanyStore.Open(PathOf("users.db"));
        // IsFirstOpen is true until the first user is created.
        Assert.True(Users.IsFirstOpen(store));

        Users.Create(store, "owner", UserRole.Owner, "Payroll-2026");
        Users.Create(store, "clerk", UserRole.Clerk, "clerkpass99");

        Assert.False(Users.IsFirstOpen(store));
        Assert.Equal(UserRole.Owner, Users.Verify(store, "owner", "Payroll-2026")?.Role);
        // Passwords are case sensitive.
        Assert.Null(Users.Verify(store, "owner", "payroll-2026"));
        // Ten letters are refused, while nine letters and a digit are accepted; Create rejects the
        // weak one with an ArgumentException.
        Assert.False(Users.IsAcceptablePassword("abcdefghij"));
        Assert.True(Users.IsAcceptablePassword("abcdefghi1"));
        Assert.ThrowsAny<ArgumentException>(() => Users.Create(store, "weak", UserRole.Clerk, "abcdefghij"));
        // A disabled account cannot sign in and is left out of List.
        Users.Disable(store, "clerk");
        Assert.Null(Users.Verify(store, "clerk", "clerkpass99"));
        Assert.Equal(["owner"], Users.List(store).Select(u => u.UserName));
    }

    [Fact]
    public void AuditedWritesLeaveTheirEntryUnderTheActor()
    {
        using var store = CompanyStore.Open(PathOf("audit.db"));
        store.Actor = "clerk";
        using var company = store.Connection.CreateCommand();
        company.CommandText = "INSERT INTO company (id, name) VALUES (1, 'Acme Pty Ltd')";
        using var earning = store.Connection.CreateCommand();
        earning.CommandText = "INSERT INTO earning_type (description) VALUES ('Overtime')";

        // company has no audit trigger and gets the generic entry; earning_type's trigger writes its own.
        Audited.Execute(store.Connection, "clerk", "company", "1", Audit.ActionInsert, company, null, "{\"name\":\"Acme Pty Ltd\"}");
        // earning_type gets no after_json here; its trigger's own entry must still name Overtime.
        Audited.Execute(store.Connection, "clerk", "earning_type", "1", Audit.ActionInsert, earning, null, null);

        using var read = store.Connection.CreateCommand();
        read.CommandText = "SELECT table_name, actor, action, after_json FROM audit WHERE table_name IN ('company', 'earning_type') ORDER BY id";
        using var row = read.ExecuteReader();
        var entries = new List<string>();
        while (row.Read())
        {
            // Each entry is reduced to table, actor, action and whether its after_json names the
            // inserted value.
            entries.Add($"{row.GetString(0)} {row.GetString(1)} {row.GetString(2)} {row.GetString(3).Contains("Acme") || row.GetString(3).Contains("Overtime")}");
        }

        Assert.Equal(["company clerk insert True", "earning_type clerk insert True"], entries);
    }

    [Fact]
    public void PassphraseComesFromTheNamedEnvironmentVariable()
    {
        // The flag is followed by the name of an environment variable that holds the passphrase.
        Environment.SetEnvironmentVariable("TELDEFEN_TEST_KEY", "from the environment");

        Assert.Equal("from the environment",
            CompanyPassphrase.Resolve(["x.db", CompanyPassphrase.Flag, "TELDEFEN_TEST_KEY"]).Passphrase);
        // With no flag there is no passphrase.
        Assert.Null(CompanyPassphrase.Resolve(["x.db"]).Passphrase);
        // A flag with no variable name after it is a usage error.
        Assert.True(CompanyPassphrase.Resolve(["x.db", CompanyPassphrase.Flag]).IsUsageError);
        // A flag naming an unset variable, with no file argument, is also a usage error.
        Assert.True(CompanyPassphrase.Resolve([CompanyPassphrase.Flag, "TELDEFEN_TEST_UNSET"]).IsUsageError);
    }
}
