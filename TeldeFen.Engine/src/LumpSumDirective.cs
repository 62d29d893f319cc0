/*
 * Holds one lump-sum directive: its kind, value and optional number.
 */
namespace TeldeFen.Engine;

public sealed record LumpSumDirective(
    LumpSumDirectiveKind Kind,
    decimal Value,
    string? DirectiveNumber = null);
