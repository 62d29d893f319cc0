namespace TeldeFen.Core;

/// <summary>
/// The process-style results <see cref="Backup"/>'s verbs return, named so callers such as
/// <see cref="PeriodClose"/> compare against a name rather than a bare 0.
/// </summary>
public static class ExitCodes
{
    /// <summary>The verb completed: the snapshot is written, or the file is restored and verified.</summary>
    public const int Success = 0;
}
