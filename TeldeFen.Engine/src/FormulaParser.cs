/*
 * Turns formula text into a tree of evaluable nodes in two passes. Lex splits the whole text into
 * tokens with 1-based line and column. A recursive-descent parser then walks those tokens with one
 * token of lookahead, or two for a {ResultN}= label, using one method per precedence level from
 * comparison down to primary. Each statement, ended by a newline or colon, becomes a Statement
 * with an optional result label, and Parse returns them in a Formula with the distinct upper-cased
 * operand and function names met. Function names and argument counts are checked while parsing, so
 * those errors never wait until evaluation. Evaluation passes an EvalScope down the tree, and
 * nodes raise FormulaException at the position of the token that built them.
 */
namespace TeldeFen.Engine;

using System.Globalization;

/// <summary>Parses and evaluates one formula against one reader.</summary>
/// <remarks>The grammar:
/// Program = *(["{Result" Integer "}" "="] Expression (NewLine / ":" / end)),
/// where a {ResultN}= line ends with ":".
/// Expression = Additive *(("=" / "&lt;&gt;" / "&lt;" / "&lt;=" / "&gt;" / "&gt;=") Additive);
/// Additive = Term *(("+" / "-") Term); Term = Unary *(("*" / "/" / "X") Unary);
/// Unary = ("-" / "+") Unary / Power; Power = Primary [ "^" Unary ];
/// Primary = Number / OperandReference / "{Result" Integer "}" / "(" Expression ")" /
/// Name "(" [Expression *("," Expression)] ")".</remarks>
internal sealed class FormulaParser
{
    /// <summary>
    /// The lexed tokens, whose last entry is always the one End token. No parse step consumes End,
    /// so Peek never indexes past the list.
    /// </summary>
    private readonly List<FormulaToken> _tokens;
    private readonly FormulaFunctions _functions;
    /// <summary>
    /// Operand names, upper-cased in the order they are met, with repeats kept until Distinct
    /// removes them when the Formula is built.
    /// </summary>
    private readonly List<string> _operands = new();
    /// <summary>
    /// Function names that resolved, upper-cased, collected the same way as the operands.
    /// </summary>
    private readonly List<string> _functionNames = new();
    /// <summary>
    /// Index of the current token; only Take and the label skip in ParseFormula advance it.
    /// </summary>
    private int _at;

    private FormulaParser(string text, FormulaFunctions functions)
    {
        // Lexing runs in full here, so a lexical error such as an unclosed bracket throws before
        // any parsing starts.
        _tokens = Lex(text);
        _functions = functions;
    }

    /// <summary>The lexer: every special character is its own token; a name is
    /// letters, digits and underscore, and an X followed only by digits splits
    /// off as the multiply star.</summary>
    private static List<FormulaToken> Lex(string text)
    {
        var tokens = new List<FormulaToken>();
        // Line and column are 1-based and count characters, so a tab advances the column by one
        // like a space.
        int at = 0, line = 1, column = 1;

        // Appends a token whose text is the written slice, counted in the same columns.
        void Append(FormulaTokenKind kind, string slice, int atLine, int atColumn) =>
            tokens.Add(new FormulaToken(kind, slice, 0, 0, atLine, atColumn));

        while (at < text.Length)
        {
            char c = text[at];
            int startColumn = column;
            if (c == '\n')
            {
                Append(FormulaTokenKind.NewLine, "\n", line, startColumn);
                at++; line++; column = 1;
            }
            else if (c == '\r')
            {
                // "\r\n" collapses into one NewLine token, and a lone "\r" also ends a line; both
                // store "\n" as their text.
                if (at + 1 < text.Length && text[at + 1] == '\n')
                    at++;
                Append(FormulaTokenKind.NewLine, "\n", line, startColumn);
                line++; column = 1; at++;
            }
            else if (c == '\t' || c == ' ')
            {
                // Spaces and tabs separate tokens but produce none, so "2 * 3" and "2*3" lex
                // alike.
                at++; column++;
            }
            else if (c == '[')
            {
                // The operand runs to the first ']' after the '[', and the column advances over
                // the whole bracketed span.
                int end = text.IndexOf(']', at + 1);
                if (end < 0)
                    throw new FormulaException("an operand [Type] is missing its closing ]", line, startColumn);
                // Surrounding blanks are trimmed, so "[ Wall ]" yields the name "Wall"; a bracket
                // holding only blanks is rejected below.
                string name = text[(at + 1)..end].Trim();
                if (name.Length == 0)
                    throw new FormulaException("an operand [] names no type", line, startColumn);
                Append(FormulaTokenKind.Operand, name, line, startColumn);
                column += end + 1 - at;
                at = end + 1;
            }
            else if (c == '{')
            {
                int end = text.IndexOf('}', at + 1);
                if (end < 0)
                    throw new FormulaException("a {ResultN} reference is missing its closing }", line, startColumn);
                string inner = text[(at + 1)..end].Trim();
                // The inner text must be longer than "Result", start with it in any letter case,
                // and end in digits alone. NumberStyles.None allows no sign or blank, so
                // "{Result2}" gives 2, while "{Result 2}", "{Result-1}" and a number too large for
                // int fail.
                if (inner.Length <= "Result".Length
                    || !inner.StartsWith("Result", StringComparison.OrdinalIgnoreCase)
                    || !int.TryParse(inner[("Result".Length)..], NumberStyles.None,
                        CultureInfo.InvariantCulture, out int number))
                {
                    throw new FormulaException("{" + inner + "} is not a result reference; only {ResultN} exists",
                        line, startColumn);
                }
                // The token keeps the inner text and carries the parsed number in ResultNumber.
                tokens.Add(new FormulaToken(FormulaTokenKind.ResultRef, inner, 0, number, line, startColumn));
                column += end + 1 - at;
                at = end + 1;
            }
            else if (char.IsDigit(c) || (c == '.' && at + 1 < text.Length && char.IsDigit(text[at + 1])))
            {
                int start = at;
                bool seenDot = false;
                // Only one dot joins a number. "1.2.3" lexes as 1.2 and then .3, which the parser
                // rejects as an unexpected token after the expression.
                while (at < text.Length && (char.IsDigit(text[at]) || (text[at] == '.' && !seenDot)))
                {
                    seenDot |= text[at] == '.';
                    at++;
                }
                string slice = text[start..at];
                column += at - start;
                // Invariant culture keeps '.' as the decimal point whatever the machine's culture
                // is.
                tokens.Add(new FormulaToken(FormulaTokenKind.Number, slice,
                    decimal.Parse(slice, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture),
                    0, line, startColumn));
            }
            else if (char.IsLetter(c) || c == '_')
            {
                // A name is a letter or underscore followed by letters, digits and underscores.
                int start = at;
                while (at < text.Length && (char.IsLetterOrDigit(text[at]) || text[at] == '_'))
                    at++;
                // X followed only by digits is the multiply star before a number:
                // 9.5X0.5 and 4X3 still multiply.
                if (text[start] == 'X' && at > start + 1
                    && text[(start + 1)..at].All(char.IsDigit))
                {
                    at = start + 1;
                }
                Append(FormulaTokenKind.Name, text[start..at], line, startColumn);
                column += at - start;
            }
            else if (c == '<')
            {
                // "<>" is checked first, so it becomes one NotEqual token instead of Less followed
                // by Greater.
                if (at + 1 < text.Length && text[at + 1] == '>')
                {
                    tokens.Add(new FormulaToken(FormulaTokenKind.NotEqual, "<>", 0, 0, line, startColumn));
                    at += 2; column += 2;
                }
                else
                {
                    var kind = at + 1 < text.Length && text[at + 1] == '='
                        ? FormulaTokenKind.LessEqual : FormulaTokenKind.Less;
                    int start = at;
                    at += kind == FormulaTokenKind.LessEqual ? 2 : 1;
                    column += kind == FormulaTokenKind.LessEqual ? 2 : 1;
                    tokens.Add(new FormulaToken(kind, text[start..at], 0, 0, line, startColumn));
                }
            }
            else if (c == '>')
            {
                // ">=" takes two characters and ">" takes one, with the column advanced to match.
                var kind = at + 1 < text.Length && text[at + 1] == '='
                    ? FormulaTokenKind.GreaterEqual : FormulaTokenKind.Greater;
                int start = at;
                at += kind == FormulaTokenKind.GreaterEqual ? 2 : 1;
                column += kind == FormulaTokenKind.GreaterEqual ? 2 : 1;
                tokens.Add(new FormulaToken(kind, text[start..at], 0, 0, line, startColumn));
            }
            else
            {
                // Each remaining character is a one-character token. "=" serves both as the
                // comparison and as the {ResultN}= marker, and any other character throws at its
                // position.
                FormulaTokenKind kind = c switch
                {
                    '+' => FormulaTokenKind.Plus,
                    '-' => FormulaTokenKind.Minus,
                    '*' => FormulaTokenKind.Star,
                    '/' => FormulaTokenKind.Slash,
                    '^' => FormulaTokenKind.Caret,
                    '(' => FormulaTokenKind.OpenParen,
                    ')' => FormulaTokenKind.CloseParen,
                    ',' => FormulaTokenKind.Comma,
                    ':' => FormulaTokenKind.Colon,
                    '=' => FormulaTokenKind.Equals,
                    _ => throw new FormulaException($"unexpected character '{c}' in the formula", line, startColumn)
                };
                tokens.Add(new FormulaToken(kind, c.ToString(), 0, 0, line, startColumn));
                at++; column++;
            }
        }
        // End sits just past the last character, so an error at the end of the text points there.
        tokens.Add(new FormulaToken(FormulaTokenKind.End, string.Empty, 0, 0, line, column));
        return tokens;
    }

    private FormulaToken Peek => _tokens[_at];

    private FormulaToken Take() => _tokens[_at++];

    /// <summary>
    /// Clamped to the last index, so looking ahead from End reads End again instead of running off
    /// the list.
    /// </summary>
    private FormulaToken PeekNext() => _tokens[Math.Min(_at + 1, _tokens.Count - 1)];

    /// <summary>
    /// Parses text into a reusable formula. Function arity is checked here.
    /// </summary>
    internal static Formula Parse(string text, FormulaFunctions functions)
    {
        // Null is treated as empty text, which parses to a Formula with no statements.
        var parser = new FormulaParser(text ?? string.Empty, functions);
        return parser.ParseFormula();
    }

    private Formula ParseFormula()
    {
        var statements = new List<Statement>();
        // Leading blank lines and colons are skipped, so they create no empty statements.
        SkipSeparators();
        while (Peek.Kind != FormulaTokenKind.End)
        {
            // {ResultN}= reads before the expression so the reference parses as
            // an assignment target, never as a read of an earlier result.
            int? label = null;
            // A ResultRef directly followed by '=' at the start of a statement is always a label.
            // A statement that should compare a result with a value must be written as
            // ({Result1})=3.
            if (Peek.Kind == FormulaTokenKind.ResultRef && PeekNext().Kind == FormulaTokenKind.Equals)
            {
                label = Peek.ResultNumber;
                // Skips both the reference and the '=' that the lookahead has already checked.
                _at += 2;
            }
            Node expression = ParseExpression();
            // Two expressions side by side, such as "2 3", stop here, because only a line end, a
            // colon or End may follow an expression.
            if (Peek.Kind is not (FormulaTokenKind.NewLine or FormulaTokenKind.Colon or FormulaTokenKind.End))
            {
                throw new FormulaException("unexpected " + describe(Peek) + " after the expression",
                    Peek.Line, Peek.Column);
            }
            // A labelled statement needs ':' in particular; a newline or the end of the text after
            // it is an error.
            if (label is not null && Peek.Kind != FormulaTokenKind.Colon)
                throw new FormulaException("a {ResultN}= line must end with ':'", Peek.Line, Peek.Column);
            if (label is not null)
                Take();
            // A plain statement gets a null label. Labels are not checked for repeats here.
            statements.Add(new Statement(label, expression));
            SkipSeparators();
        }
        return new Formula(statements, Distinct(_operands), Distinct(_functionNames));
    }

    /// <summary>A line separator is a newline or a colon (the statement end);
    /// several together count once, so formulas do not need to be one long line.</summary>
    private void SkipSeparators()
    {
        while (Peek.Kind is FormulaTokenKind.NewLine or FormulaTokenKind.Colon)
            Take();
    }

    /// <summary>
    /// Removes repeats without regard to letter case and keeps the first occurrence's place, so
    /// ["A", "B", "A"] becomes ["A", "B"].
    /// </summary>
    private static IReadOnlyList<string> Distinct(List<string> names)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ordered = new List<string>();
        foreach (string name in names)
        {
            if (seen.Add(name))
                ordered.Add(name);
        }
        return ordered;
    }

    /// <summary>
    /// Comparison binds loosest and groups to the left. "1&lt;2&lt;3" reads as (1&lt;2)&lt;3, which
    /// is 1&lt;3 and gives 1.
    /// </summary>
    private Node ParseExpression()
    {
        Node left = ParseAdditive();
        while (Peek.Kind is FormulaTokenKind.Equals or FormulaTokenKind.Less or FormulaTokenKind.LessEqual
               or FormulaTokenKind.Greater or FormulaTokenKind.GreaterEqual or FormulaTokenKind.NotEqual)
        {
            FormulaToken comparison = Take();
            left = new ComparisonNode(Comparison(comparison), left, ParseAdditive(),
                comparison.Line, comparison.Column);
        }
        return left;
    }

    /// <summary>
    /// Groups to the left, so 8-3-2 is (8-3)-2 = 3.
    /// </summary>
    private Node ParseAdditive()
    {
        Node left = ParseTerm();
        while (Peek.Kind is FormulaTokenKind.Plus or FormulaTokenKind.Minus)
        {
            FormulaToken op = Take();
            left = new BinaryNode(op.Kind == FormulaTokenKind.Plus ? BinaryNode.Op.Add : BinaryNode.Op.Subtract,
                left, ParseTerm(), op.Line, op.Column);
        }
        return left;
    }

    /// <summary>
    /// The default arm can only be GreaterEqual, because ParseExpression calls this only for the
    /// six comparison kinds.
    /// </summary>
    private static ComparisonNode.Op Comparison(FormulaToken token) => token.Kind switch
    {
        FormulaTokenKind.Equals => ComparisonNode.Op.Equal,
        FormulaTokenKind.NotEqual => ComparisonNode.Op.NotEqual,
        FormulaTokenKind.Less => ComparisonNode.Op.Less,
        FormulaTokenKind.LessEqual => ComparisonNode.Op.LessEqual,
        FormulaTokenKind.Greater => ComparisonNode.Op.Greater,
        _ => ComparisonNode.Op.GreaterEqual,
    };

    /// <summary>
    /// Groups to the left, so 12/4/3 is (12/4)/3 = 1. A name token spelled exactly "X" counts as a
    /// multiply.
    /// </summary>
    private Node ParseTerm()
    {
        Node left = ParseUnary();
        while (true)
        {
            // The multiply star is the "*" mark or a lone X name.
            var op = Peek.Kind is FormulaTokenKind.Star or FormulaTokenKind.Slash
                ? Peek.Kind
                : (Peek.Kind == FormulaTokenKind.Name && Peek.Text == "X" ? FormulaTokenKind.Star : FormulaTokenKind.End);
            // End here stands for "no multiplying operator follows", and the term ends.
            if (op == FormulaTokenKind.End)
                return left;
            FormulaToken token = Take();
            left = new BinaryNode(op == FormulaTokenKind.Star ? BinaryNode.Op.Multiply : BinaryNode.Op.Divide,
                left, ParseUnary(), token.Line, token.Column);
        }
    }

    /// <summary>
    /// Signs stack and bind looser than '^'. "--2" gives 2, and "-2^2" parses as -(2^2) = -4.
    /// </summary>
    private Node ParseUnary()
    {
        if (Peek.Kind == FormulaTokenKind.Minus)
        {
            FormulaToken token = Take();
            return new NegateNode(ParseUnary(), token.Line, token.Column);
        }
        if (Peek.Kind == FormulaTokenKind.Plus)
        {
            Take();
            return ParseUnary();
        }
        return ParsePower();
    }

    /// <summary>
    /// The exponent is parsed as a Unary, so 2^-1 is accepted and powers group to the right: 2^3^2
    /// is 2^(3^2) = 512.
    /// </summary>
    private Node ParsePower()
    {
        Node baseNode = ParsePrimary();
        if (Peek.Kind == FormulaTokenKind.Caret)
        {
            FormulaToken token = Take();
            return new BinaryNode(BinaryNode.Op.Power, baseNode, ParseUnary(), token.Line, token.Column);
        }
        return baseNode;
    }

    private Node ParsePrimary()
    {
        FormulaToken token = Peek;
        switch (token.Kind)
        {
            case FormulaTokenKind.Number:
                Take();
                return new NumberNode(token.Value, token.Line, token.Column);

            case FormulaTokenKind.Operand:
                Take();
                return MakeOperand(token);

            case FormulaTokenKind.ResultRef:
                Take();
                return new ResultRefNode(token.ResultNumber, token.Line, token.Column);

            // Parentheses only group; they add no node of their own.
            case FormulaTokenKind.OpenParen:
                Take();
                Node inner = ParseExpression();
                Expect(FormulaTokenKind.CloseParen, "a closing )");
                return inner;

            // A name in operand position must start a function call; ParseCall rejects it
            // otherwise.
            case FormulaTokenKind.Name:
                return ParseCall();

            default:
                throw new FormulaException("unexpected " + describe(token) + " in the formula", token.Line, token.Column);
        }
    }

    private Node MakeOperand(FormulaToken token)
    {
        // An upper-case Q at the end of a name longer than one letter marks the quantity form and
        // is stripped. "[WallQ]" gives Wall with the flag set, while "[Q]" and "[Wallq]" stay
        // plain names.
        bool quantity = token.Text.Length > 1 && token.Text.EndsWith("Q", StringComparison.Ordinal);
        string name = quantity ? token.Text[..^1] : token.Text;
        // The upper-cased name feeds the Formula's operand list, while the node keeps the written
        // case for resolving.
        _operands.Add(name.ToUpperInvariant());
        return new OperandNode(name, quantity, token.Line, token.Column);
    }

    private Node ParseCall()
    {
        FormulaToken name = Take();
        if (Peek.Kind != FormulaTokenKind.OpenParen)
        {
            // A lone X here is a misplaced multiply star; say so rather than
            // reporting an unknown name.
            throw new FormulaException(
                name.Text == "X" ? "X must sit between two operands" : "unexpected name '" + name.Text + "' in the formula",
                name.Line, name.Column);
        }
        // The lookup happens at parse time, so an unknown function fails before any evaluation.
        if (!_functions.TryGet(name.Text, out FormulaFunctions.Definition definition))
            throw new FormulaException("unknown function '" + name.Text + "'", name.Line, name.Column);

        // Recorded only after the name resolves, so the list holds only known functions.
        _functionNames.Add(name.Text.ToUpperInvariant());
        Take();
        var args = new List<Node>();
        if (Peek.Kind != FormulaTokenKind.CloseParen)
        {
            do
            {
                args.Add(ParseExpression());
            }
            while (Peek.Kind == FormulaTokenKind.Comma && Take().Kind == FormulaTokenKind.Comma);
        }
        Expect(FormulaTokenKind.CloseParen, "a closing ) of a function call");

        // An Arity of -1 means one or more arguments; any other value must match exactly. With
        // Arity 2 and three arguments, the message reads "takes 2 arguments, got 3" at the
        // function name.
        if (definition.Arity == -1 ? args.Count < 1 : args.Count != definition.Arity)
        {
            string expected = definition.Arity == -1
                ? "at least 1"
                : definition.Arity.ToString(CultureInfo.InvariantCulture);
            throw new FormulaException(
                $"{definition.Name} takes {expected} arguments, got {args.Count}",
                name.Line, name.Column);
        }
        return new CallNode(definition, args, name.Line, name.Column);
    }

    /// <summary>
    /// Consumes the expected token, or throws at the token that stands in its place.
    /// </summary>
    private void Expect(FormulaTokenKind kind, string what)
    {
        if (Peek.Kind != kind)
            throw new FormulaException("the formula is missing " + what, Peek.Line, Peek.Column);
        Take();
    }

    /// <summary>
    /// Names get their text quoted with a label, End is described in words, and any other token
    /// shows its text in quotes.
    /// </summary>
    private static string describe(FormulaToken token) => token.Kind switch
    {
        FormulaTokenKind.Name => "the name '" + token.Text + "'",
        FormulaTokenKind.End => "the end of the formula",
        _ => "'" + token.Text + "'"
    };

    /// <summary>One parsed formula statement: the plain expression, or a
    /// <c>{ResultN}=</c> assignment that names the result register.</summary>
    internal sealed record Statement(int? Label, Node Body);

    /// <summary>
    /// The evaluation context of one statement: the reader and the results
    /// already assigned.
    /// </summary>
    internal sealed record EvalScope(IFormulaContext Context, Dictionary<int, decimal> Results);

    /// <summary>One node of the parsed tree, kept evaluable for any reader.</summary>
    internal abstract class Node
    {
        /// <summary>
        /// Evaluates the subtree against one reader and the results already in the scope, and may
        /// run any number of times over the same parsed tree.
        /// </summary>
        public abstract decimal Eval(EvalScope scope);

        protected Node(int line, int column) { Line = line; Column = column; }

        protected int Line { get; }

        protected int Column { get; }

        /// <summary>
        /// Builds an exception placed at this node's token. Callers throw it, because this method
        /// does not.
        /// </summary>
        protected FormulaException Error(string message) => new(message, Line, Column);
    }

    internal sealed class NumberNode : Node
    {
        public NumberNode(decimal Value, int line, int column) : base(line, column)
        {
            value = Value;
        }

        private decimal value { get; }

        /// <summary>
        /// Returns the constant parsed from the text.
        /// </summary>
        public override decimal Eval(EvalScope scope) => value;
    }

    internal sealed class OperandNode : Node
    {
        public OperandNode(string Name, bool Quantity, int line, int column) : base(line, column)
        {
            this.name = Name;
            rate = Quantity;
        }

        private string name { get; }

        private bool rate { get; }

        public override decimal Eval(EvalScope scope)
        {
            // Passes the reader the name with its brackets and trailing Q stripped, together with
            // the quantity flag.
            if (scope.Context.TryResolve(name, rate, out decimal value))
                return value;
            // Rebuilds the written operand, adding Q back, so the message matches the formula
            // text.
            throw Error("unknown operand [" + name + (rate ? "Q" : string.Empty) + "]");
        }
    }

    /// <summary>Reads a register a statement already assigned.</summary>
    internal sealed class ResultRefNode : Node
    {
        public ResultRefNode(int Number, int line, int column) : base(line, column)
        {
            number = Number;
        }

        private int number { get; }

        public override decimal Eval(EvalScope scope)
        {
            // A number that is missing from the scope's results is an error at the reference.
            if (!scope.Results.TryGetValue(number, out decimal value))
                throw Error($"{{Result{number}}} names no earlier line");
            return value;
        }
    }

    internal sealed class NegateNode : Node
    {
        public NegateNode(Node Inner, int line, int column) : base(line, column)
        {
            inner = Inner;
        }

        private Node inner { get; }

        public override decimal Eval(EvalScope scope) => -inner.Eval(scope);
    }

    internal sealed class BinaryNode : Node
    {
        public enum Op { Add, Subtract, Multiply, Divide, Power }

        public BinaryNode(Op Operation, Node Left, Node Right, int line, int column) : base(line, column)
        {
            operation = Operation;
            left = Left;
            right = Right;
        }

        private Op operation { get; }

        private Node left { get; }

        private Node right { get; }

        public override decimal Eval(EvalScope scope)
        {
            // Both sides are always evaluated, left first, before the operator is applied.
            decimal a = left.Eval(scope), b = right.Eval(scope);
            return operation switch
            {
                Op.Add => a + b,
                Op.Subtract => a - b,
                Op.Multiply => a * b,
                Op.Divide => b == 0m ? throw Error("division by zero in the formula") : a / b,
                _ => Power(a, b)
            };
        }

        /// <summary>Powers by a whole-number exponent between -100 and 100.</summary>
        private decimal Power(decimal baseValue, decimal exponent)
        {
            // The exponent must be whole and between -100 and 100. 2^2.5 and 2^101 are rejected,
            // and x^0 gives 1 because the loop runs zero times.
            if (exponent != Math.Truncate(exponent) || exponent is < -100 or > 100)
                throw Error("the power ^ needs a whole-number exponent");
            decimal result = 1m;
            // The cast cannot overflow because the range check above bounds the exponent.
            int times = (int)Math.Truncate(Math.Abs(exponent));
            for (int i = 0; i < times; i++)
                result *= baseValue;
            // A negative exponent inverts the product: 2^-2 multiplies 2 twice to get 4 and
            // returns 0.25.
            return exponent < 0 ? 1m / result : result;
        }
    }

    internal sealed class ComparisonNode : Node
    {
        public enum Op { Equal, NotEqual, Less, LessEqual, Greater, GreaterEqual }

        public ComparisonNode(Op Operation, Node Left, Node Right, int line, int column) : base(line, column)
        {
            operation = Operation;
            left = Left;
            right = Right;
        }

        private Op operation { get; }

        private Node left { get; }

        private Node right { get; }

        /// <summary>1 when the comparison holds, 0 when it does not, so a
        /// comparison multiplies and adds beside its neighbours.</summary>
        public override decimal Eval(EvalScope scope)
        {
            // Both sides are evaluated, left first, and compared as decimals.
            int order = decimal.Compare(left.Eval(scope), right.Eval(scope));
            bool holds = operation switch
            {
                Op.Equal => order == 0,
                Op.NotEqual => order != 0,
                Op.Less => order < 0,
                Op.LessEqual => order <= 0,
                Op.Greater => order > 0,
                _ => order >= 0
            };
            // (3>2)*5 evaluates to 5, and (3<2)*5 to 0.
            return holds ? 1m : 0m;
        }
    }

    internal sealed class CallNode : Node
    {
        private readonly FormulaFunctions.Definition _definition;
        /// <summary>
        /// The argument subtrees, in the order they were written; their count was already checked
        /// against the arity.
        /// </summary>
        private readonly IReadOnlyList<Node> _args;

        public CallNode(FormulaFunctions.Definition Definition, IReadOnlyList<Node> Args, int line, int column) : base(line, column)
        {
            _definition = Definition;
            _args = Args;
        }

        public override decimal Eval(EvalScope scope)
        {
            // Arguments evaluate lazily, only when the function asks for them.
            var thunks = new List<Func<decimal>>(_args.Count);
            foreach (Node arg in _args)
            {
                // Each thunk evaluates its subtree again every time it is invoked, so a function
                // that reads an argument twice evaluates it twice.
                Node captured = arg;
                thunks.Add(() => captured.Eval(scope));
            }
            try
            {
                return _definition.Evaluate(thunks);
            }
            catch (FormulaException exception) when (exception.Line == 0)
            {
                throw Error(exception.Message);   // a function errors at the call site
            }
        }
    }
}
