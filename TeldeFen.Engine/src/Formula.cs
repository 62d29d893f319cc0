namespace TeldeFen.Engine;

using System.Collections.Generic;

/// <summary>A parsed administrative formula, ready to evaluate repeatedly.</summary>
public sealed class Formula
{
    private readonly IReadOnlyList<FormulaParser.Statement> _statements;

    internal Formula(IReadOnlyList<FormulaParser.Statement> statements,
        IReadOnlyList<string> operands, IReadOnlyList<string> functions)
    {
        _statements = statements;
        Operands = operands;
        Functions = functions;
    }

    /// <summary>The operands the formula reads (the dependencies).</summary>
    public IReadOnlyList<string> Operands { get; }

    /// <summary>The functions the formula calls.</summary>
    public IReadOnlyList<string> Functions { get; }

    /// <summary>Evaluate against an operand source; the result of the last statement is the answer.</summary>
    public decimal Evaluate(IFormulaContext context)
    {
        // A fresh results map per call keeps evaluations independent, so one Formula can be
        // evaluated repeatedly without earlier runs leaking in.
        var scope = new FormulaParser.EvalScope(context, new Dictionary<int, decimal>());
        decimal last = 0;
        for (var i = 0; i < _statements.Count; i++)
        {
            last = _statements[i].Body.Eval(scope);
            // Positions are one-based: the first statement is stored as 1, the second as 2.
            scope.Results[i + 1] = last;                // by position
            if (_statements[i].Label is { } number)
            {
                // A label can equal a position number, and then whichever statement is written
                // later overwrites the earlier value.
                scope.Results[number] = last;           // by (?nn) label
            }
        }

        // An empty formula yields 0.
        return context.RoundDown ? Money.RoundDown2(last) : last;
    }
}
