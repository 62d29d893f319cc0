namespace TeldeFen.Engine;

public sealed class BracketGapException : InvalidOperationException
{
    public BracketGapException()
    {
    }

    public BracketGapException(decimal annualEquivalent)
        : base($"No tax bracket covers the annual equivalent {annualEquivalent.ToString(System.Globalization.CultureInfo.InvariantCulture)}.")
    {
        AnnualEquivalent = annualEquivalent;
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
    /// The annual equivalent that no bracket covers; 0 where the exception was built from a message.
    /// </summary>
    public decimal AnnualEquivalent { get; }
}
