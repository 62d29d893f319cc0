namespace TeldeFen.Importer;

/// <summary>
/// Raised by the tax-table loader when the Tax.pay has no bracket rows for the requested tax year. Named so
/// the invariant cannot be lost in a generic exception: a missing tax year must be surfaced, never defaulted.
/// </summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage(
    "Design",
    "CA1032:Implement standard exception constructors",
    Justification = "The tax-table loader constructs this exception with a single message only.")]
public sealed class MissingTaxYearException : InvalidOperationException
{
    /// <summary>
    /// Deriving from InvalidOperationException lets existing handlers for that type still catch
    /// this, while callers can single out a missing year.
    /// </summary>
    public MissingTaxYearException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// Raised by the tax-table loader when a loaded bracket row has <c>IncomeTo &lt; IncomeFrom</c>. In the
/// per-bracket SARS shape that combination computes a silently wrong tax (the intended band contributes
/// nothing and every income lands in the next one); a Tax.pay carrying such a row is a data error to surface.
/// </summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage(
    "Design",
    "CA1032:Implement standard exception constructors",
    Justification = "The tax-table loader constructs this exception with a single message only.")]
public sealed class InvalidTaxBracketException : InvalidOperationException
{
    /// <summary>
    /// The message carries the inverted bounds and the full row so the bad data can be found in the
    /// file.
    /// </summary>
    public InvalidTaxBracketException(string message)
        : base(message)
    {
    }
}
