/*
 * Exception for a run that lacks a lump-sum directive. Only the amount constructor fills LumpSum,
 * and it formats the amount with the invariant culture, so the message reads the same under any
 * locale.
 */
namespace TeldeFen.Engine;

/// <summary>
/// Raised when a run cannot continue until a lump-sum directive is entered.
/// </summary>
public sealed class LumpSumDirectiveRequiredException : InvalidOperationException
{
    public LumpSumDirectiveRequiredException()
    {
    }

    public LumpSumDirectiveRequiredException(decimal lumpSum)
        : base($"A lump sum of {lumpSum.ToString(System.Globalization.CultureInfo.InvariantCulture)} was paid this period without a lump-sum directive.")
    {
        LumpSum = lumpSum;
    }

    public LumpSumDirectiveRequiredException(string message)
        : base(message)
    {
    }

    public LumpSumDirectiveRequiredException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    /// <summary>
    /// Stays zero unless the amount constructor was used.
    /// </summary>
    public decimal LumpSum { get; }
}
