namespace TeldeFen.App;

/// <summary>The shell's command line, read positionally.</summary>
public static class ShellArguments
{
    /// <summary>The first argument that is not a switch, the company file TeldeFen.exe is launched with.</summary>
    /// <remarks>
    /// A switch (no double dash ever names a company file) is skipped, and
    /// --passphrase-env takes its variable name from the argument after it.
    /// </remarks>
    public static string? CompanyFile(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);
        for (int i = 0; i < args.Count; i++)
        {
            string argument = args[i];
            // The value after --passphrase-env is skipped, so a variable name is never taken as
            // the company file.
            if (argument == "--passphrase-env")
                i++;
            else if (!argument.StartsWith("--", StringComparison.Ordinal))
                return argument;
        }
        // Null means the command line gives no company file.
        return null;
    }
}
