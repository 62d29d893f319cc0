namespace TeldeFen.Engine;

/// <summary>
/// The single pay-context seam the evaluator needs: one resolution of
/// a formula token, by type and by which column the instance keyword picked
/// (modCommon.bas:7894-7922, 7962-7982, 8325-8335).
/// </summary>
public interface IFormulaContext
{
    /// <summary>
    /// True when <c>type</c> resolves in this context; <c>value</c> is the amount,
    /// quantity when <c>quantity</c> (modCommon.bas:8330-8335).
    /// </summary>
    bool TryResolve(string type, bool quantity, out decimal value);

    /// <summary>
    /// The <c>Round Down</c> instance keyword's truth (modCommon.bas:7849-7868).
    /// </summary>
    bool RoundDown { get; }
}
