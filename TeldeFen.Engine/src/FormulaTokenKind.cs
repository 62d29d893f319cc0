namespace TeldeFen.Engine;

/// <summary>Token kinds — the numbered edges of the hand-rolled SLR(1) machine (modCommon.bas:7668-7677).</summary>
internal enum FormulaTokenKind
{
    Number, // wykpt_N
    Name, // wykpt_NAME — keyword, type token, or unrecognised text
    /// <summary>
    /// Only the Round Down and Round instance keywords lex as Operand; any other word becomes Name.
    /// </summary>
    Operand, // wykpt_OP — the instance keywords Round Down / Round
    /// <summary>
    /// A {n:m} reference to an earlier result.
    /// </summary>
    ResultRef, // wykpt_WYP — {n:m}
    Plus,
    Minus,
    Star,
    Slash,
    Caret,
    OpenParen,
    CloseParen,
    Comma,
    Equals,
    NotEqual,
    Less,
    LessEqual,
    Greater,
    GreaterEqual,
    Colon,
    /// <summary>
    /// Line breaks are tokens, so the grammar can see statement boundaries.
    /// </summary>
    NewLine, // wykpt_ENTER
    End,
}
