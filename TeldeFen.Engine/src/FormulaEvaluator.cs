namespace TeldeFen.Engine;

/// <summary>Compiles administrative formulae.</summary>
public static class FormulaEvaluator
{
    /// <summary>Parse a formula using the standard library.</summary>
    public static Formula Parse(string text) => Parse(text, FormulaFunctions.Standard);

    /// <summary>Parse a formula using an explicit function library.</summary>
    public static Formula Parse(string text, FormulaFunctions functions)
        => FormulaParser.Parse(text, functions);
}
