/*
 * Carries one formula token's kind, text, value, result number and source line and column.
 */
namespace TeldeFen.Engine;

/// <summary>
/// As a record, two tokens are equal when all six fields match.
/// </summary>
internal sealed record FormulaToken(
    FormulaTokenKind Kind,
    string Text,
    decimal Value,
    int ResultNumber,
    int Line,
    int Column);
