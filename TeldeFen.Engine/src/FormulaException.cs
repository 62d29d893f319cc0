namespace TeldeFen.Engine;

/// <summary>
/// A formula that does not evaluate: a missing operand, an unknown or
/// malformed function, or a parse error, carrying the line and column of the
/// formula where they are known.
/// </summary>
public sealed class FormulaException : Exception
{
    /// <summary>
    /// A line of 0 means no position is known. The message then stays bare, and CallNode relies on
    /// that to attach the call site.
    /// </summary>
    public FormulaException(string message, int line = 0, int column = 0)
        : base(line == 0 ? message : $"{message} (line {line}, column {column})")
    {
        Line = line;
        Column = column;
    }

    public int Line { get; }

    public int Column { get; }
}
