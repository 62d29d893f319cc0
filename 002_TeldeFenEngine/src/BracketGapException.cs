namespace TeldeFen.Engine;

public sealed class BracketGapException : InvalidOperationException
{
    public BracketGapException()
    {
    }

    public BracketGapException(string message)
        : base(message)
    {
    }

    public BracketGapException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    /// <summary>
    /// Never assigned by any constructor here, so it always reads 0.
    /// </summary>
    public decimal AnnualEquivalent { get; }
}
