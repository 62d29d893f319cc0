using TeldeFen.Store;
using TeldeFen.App.Diagnostics;

namespace TeldeFen.App;

/// <summary>
/// Identifies a screen to mount inside the shell frame.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
public sealed class ShellScreenAttribute : Attribute
{
    public ShellScreenAttribute(string path) => Path = path;

    public string Path { get; }
}

/// <summary>
/// Process-wide session holding the currently open company file and passphrase.
/// </summary>
public static class ShellSession
{
    private static string? _companyDbPath;
    private static string? _passphrase;
    private static bool _writable;
    private static CompanyStore? _company;

    /// <summary>
    /// Path to the open company .db, or null when no company is loaded.
    /// Setting to a non-null value re-opens the session with the current passphrase and write state.
    /// </summary>
    public static string? CompanyPath
    {
        get => _companyDbPath;
        set
        {
            if (value is null)
            {
                // Assigning null closes the company and also drops the passphrase, write state and
                // ReloadEmployees callback.
                ClearCompany();
                return;
            }

            // Re-opening keeps the passphrase and write state already held, so set Passphrase
            // before CompanyPath when switching to an encrypted file.
            SetCompany(value, _passphrase, _writable);
        }
    }

    /// <summary>The open company database path (alias of <see cref="CompanyPath"/>).</summary>
    public static string? CompanyDbPath => _companyDbPath;

    /// <summary>The open company passphrase, or null when unencrypted.</summary>
    public static string? Passphrase
    {
        get => _passphrase;
        set => _passphrase = value;
    }

    /// <summary>True when the shell holds a writable handle to the company file.</summary>
    public static bool IsWritable => _writable;

    /// <summary>
    /// Records the open company's path, passphrase, and read/write state.
    /// </summary>
    public static void SetCompany(string companyDbPath, string? passphrase, bool writable)
    {
        _companyDbPath = companyDbPath;
        _passphrase = passphrase;
        _writable = writable;
        // Only the file name, not the full path, goes to the crash log and its events.
        CrashLog.CompanyFileName = Path.GetFileName(companyDbPath);
        CrashLog.Event($"company opened {Path.GetFileName(companyDbPath)} ({(writable ? "writable" : "read-only")})");
    }

    /// <summary>
    /// Raised when a screen wants to switch the open company, carrying the path to
    /// re-open after this one closes.
    /// </summary>
    public static event Action<string>? CompanyReopenRequested;

    /// <summary>
    /// Asks the shell to switch the open company to <paramref name="companyDbPath"/>.
    /// </summary>
    public static void RequestCompanyReopen(string companyDbPath)
    {
        // Null, empty or whitespace paths throw here before any handler sees them; with no
        // subscribers the request is silently dropped.
        ArgumentException.ThrowIfNullOrWhiteSpace(companyDbPath);
        CompanyReopenRequested?.Invoke(companyDbPath);
    }

    /// <summary>
    /// Clears the session paths, passphrase and write state when the company is closed.
    /// </summary>
    public static void ClearCompany()
    {
        // The callback belongs to the closing company's Employees grid, so it is dropped before
        // anything else.
        ReloadEmployees = null;
        // Only log a close when a company was actually open, so repeated clears write no event.
        if (_companyDbPath is not null)
        {
            CrashLog.Event($"company closed {Path.GetFileName(_companyDbPath)}");
        }

        CrashLog.CompanyFileName = null;
        _companyDbPath = null;
        _passphrase = null;
        _writable = false;
        _company = null;
    }

    /// <summary>
    /// Callback that refreshes the Employees grid after account or security changes.
    /// Cleared when the company is closed.
    /// </summary>
    public static Action? ReloadEmployees { get; internal set; }

    /// <summary>
    /// Re-opens a writable store on the current company file. Returns null when
    /// read-only or no company is loaded.
    /// </summary>
    public static CompanyStore? OpenStore()
    {
        // Callers get null rather than a store whenever writing is not allowed, so they must check
        // before saving.
        if (string.IsNullOrEmpty(_companyDbPath) || !_writable)
        {
            return null;
        }

        // A null passphrase means an unencrypted file and uses the overload without one.
        var store = _passphrase is not null
            ? CompanyStore.Open(_companyDbPath, _passphrase)
            : CompanyStore.Open(_companyDbPath);
        // Every open stamps the OS login on the file; the screen writes as the shell's actor.
        store.Actor = Actor;
        return store;
    }

    /// <summary>
    /// The audit actor of the signed-in user, or null while no one is signed in.
    /// </summary>
    internal static string? SignedInActor { get; set; }

    /// <summary>
    /// The actor the open company stamps its writes with: the signed-in user once someone signs in,
    /// otherwise the OS user running this shell. When the user name is empty or cannot be read,
    /// a fixed fallback is returned instead.
    /// </summary>
    public static string Actor
    {
        get
        {
            // Screens open their own store on the same file and stamp it with this actor, so they
            // act as the signed-in user, not as the OS login.
            if (SignedInActor is { } signedIn)
            {
                return signedIn;
            }

            try
            {
                // Both an empty name and a read failure fall back to the same fixed actor, so
                // records always carry a name.
                return string.IsNullOrWhiteSpace(Environment.UserName) ? "pa-loop" : Environment.UserName;
            }
            catch (InvalidOperationException)
            {
                return "pa-loop";
            }
        }
    }

    /// <summary>The open company, or null when no company is loaded.</summary>
    public static CompanyStore? Company => _company;

    /// <summary>
    /// Records the open company store for screens that write records.
    /// </summary>
    internal static void SetCompany(CompanyStore store) => _company = store;
}
