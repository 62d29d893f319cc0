namespace TeldeFen.Store;

/// <summary>
/// Resolution of the SQLCipher company passphrase from the command line.
/// The passphrase itself is never a command-line argument - it is read from an environment
/// variable the flag names - so it cannot leak through the process list or the shell history.
/// </summary>
public static class CompanyPassphrase
{
    /// <summary>The flag that names the environment variable holding the passphrase.</summary>
    public const string Flag = "--passphrase-env";

    /// <summary>
    /// Find <c>--passphrase-env &lt;VAR&gt;</c> in the command-line tokens (in any position) and
    /// read the named environment variable.
    /// <para>
    /// <see cref="Resolution.Passphrase"/> is null when the flag is absent (the caller then uses an
    /// unencrypted store), null with <see cref="Resolution.Error"/> when the flag is present but unusable,
    /// otherwise the passphrase. <see cref="Resolution.IsUsageError"/> is true when the caller should stop
    /// and print its usage text.
    /// </para>
    /// </summary>
    public static Resolution Resolve(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);
        // Only the first occurrence of the flag counts; later repeats are ignored.
        var flagAt = -1;
        for (var i = 0; i < args.Count; i++)
        {
            if (args[i] == Flag)
            {
                flagAt = i;
                break;
            }
        }
        if (flagAt < 0)
        {
            // No flag is not an error: both fields are null and the caller opens a plain store.
            return new Resolution(null, null);
        }
        // A following token that starts with "--" is taken as another flag, not a variable name,
        // so "--passphrase-env --x" is a usage error.
        if (flagAt + 1 >= args.Count || args[flagAt + 1].StartsWith("--", StringComparison.Ordinal))
        {
            return new Resolution(null, Flag + " needs the name of an environment variable, for example '" + Flag + " PA_COMPANY_KEY'.");
        }

        var variable = args[flagAt + 1];
        // Only the variable name appears in messages; the value is never echoed back.
        var value = Environment.GetEnvironmentVariable(variable);
        // Whitespace-only counts as unset, so an empty passphrase never reaches the keyed open
        // path.
        if (string.IsNullOrWhiteSpace(value))
        {
            return new Resolution(null, Flag + " reads environment variable '" + variable + "', which is not set or is empty.");
        }

        return new Resolution(value, null);
    }

    /// <summary>What <see cref="Resolve"/> found: a passphrase, no flag at all, or an error.</summary>
    public sealed record Resolution(string? Passphrase, string? Error)
    {
        /// <summary>True when the caller should stop and print its usage text.</summary>
        public bool IsUsageError => Error is not null;
    }
}
