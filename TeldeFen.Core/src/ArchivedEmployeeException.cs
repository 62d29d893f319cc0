namespace TeldeFen.Core;

/// <summary>
/// Thrown when an operation is aimed at an archived employee.
/// </summary>
public sealed class ArchivedEmployeeException : InvalidOperationException
{
    /// <summary>
    /// Carries only a message, with no inner exception.
    /// </summary>
    public ArchivedEmployeeException(string message)
        : base(message)
    {
    }
}
