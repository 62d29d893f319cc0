/*
 * Works out formula-driven earning and deduction amounts for one employee on one pay date and
 * writes them back into the stored pay lines. Apply reads the pay date's text and rounding mode,
 * then lists the employee's detail rows whose type is marked as a formula: earnings first, then
 * deductions, each in ascending id order. For each row it rebuilds the operand table from the
 * database, evaluates the formula with a small recursive-descent parser, rounds the result, and
 * updates both payroll_line and the matching detail table. Because operands are re-read for every
 * row, a later formula sees amounts written by earlier ones in the same call. A formula that
 * cannot be evaluated becomes a note rather than an exception, and every statement runs on the
 * store's connection inside the caller's transaction.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using TeldeFen.Engine;
using TeldeFen.Store;

namespace TeldeFen.Core;

/// <summary>
/// This profile's formulaic pay lines.
///
/// A line-ending colon means the cell's value is worked out rather than
/// typed; each expression line is a sub-sum named <c>{Result1}=</c>,
/// <c>{Result2}=</c>, … and the last computed line is the cell's value.
/// Working out an employee on a pay date evaluates every formulaic detail
/// row of that employee on that date and writes the worked amount back into
/// the line the calculation wrote from it: <c>payroll_line.total</c>
/// (unit = total, times = 1 — the totals stay exact and the rate×quantity
/// invariant holds) and the detail row (rate = total, quantity = 1).
/// </summary>
public static class PayRunFormulas
{
    /// <summary>
    /// Id is the detail row's id. Description is trimmed, and Formula is empty when the type's
    /// formula column is NULL, which Evaluate then reports as having no formula text.
    /// </summary>
    private sealed record FormulaRow(long Id, string Description, string Formula);

    /// <summary>
    /// Works out the formulaic lines of one employee on one pay date and
    /// writes them back, the pay date's rounding applied. Returns the types
    /// that carry a formula but could not be evaluated with a reason — the
    /// line keeps its imported amount, and the calculation notes what it
    /// could not work out; it never fails for that. Run inside the caller's
    /// open transaction, like the rest of a calculation.
    /// </summary>
    public static IReadOnlyList<string> Apply(
        CompanyStore store, long payDateId, long employeeId)
    {
        ArgumentNullException.ThrowIfNull(store);
        // The pay date id must exist, because ReadPayDate indexes the first result row and an
        // empty result throws there.
        var (dateText, rounding) = ReadPayDate(store, payDateId);

        var notes = new List<string>();
        // Earnings are applied before deductions, so a deduction formula reading an earning
        // operand sees the earning's freshly computed rate and quantity of 1.
        foreach (var row in ReadFormulaRows(store, employeeId, dateText, earning: true))
        {
            ApplyRow(store, employeeId, dateText, "earning", row, rounding, notes);
        }
        foreach (var row in ReadFormulaRows(store, employeeId, dateText, earning: false))
        {
            ApplyRow(store, employeeId, dateText, "deduction", row, rounding, notes);
        }
        return notes;
    }

    private static void ApplyRow(
        CompanyStore store,
        long employeeId,
        string dateText,
        string kind,
        FormulaRow row,
        RoundingMode rounding,
        List<string> notes)
    {
        // Only FormulaException is turned into a note; any other exception, such as a decimal
        // overflow during evaluation, propagates to the caller and its transaction.
        decimal value;
        try
        {
            value = Money.Round2(
                Evaluate(row.Formula, () => Operands(store, employeeId, dateText)),
                rounding);
        }
        catch (FormulaException error)
        {
            // The note carries the kind, the trimmed description, the detail row id in invariant
            // digits and the parser's message, which already includes line and column.
            notes.Add($"formula-not-evaluated: {kind} '{row.Description}' "
                + $"(detail row {row.Id.ToString(CultureInfo.InvariantCulture)}): "
                + error.Message);
            return;
        }

        // Matched by kind and trimmed description rather than by id. Setting unit to the value and
        // times to 1 keeps unit × times equal to total.
        Exec(store, "UPDATE payroll_line SET unit = $v, times = 1, total = $v "
            + "WHERE employee_id = $e AND pay_date = $d AND kind = $k "
            + "AND TRIM(description) = $t",
            ("$v", value), ("$e", employeeId), ("$d", dateText),
            ("$k", kind), ("$t", row.Description));
        // The table name is one of two fixed strings, chosen by the kind passed in from Apply.
        var detail = kind == "earning"
            ? "payroll_detail_earning"
            : "payroll_detail_deduction";
        // Rate becomes the worked amount and quantity 1, so the next row's Operands reads this
        // value as the line's Unit and 1 as its Quantity.
        Exec(store, $"UPDATE {detail} SET rate = $v, quantity = 1, total = $v "
            + "WHERE employee_id = $e AND pay_date = $d "
            + "AND TRIM(description) = $t",
            ("$v", value), ("$e", employeeId), ("$d", dateText),
            ("$t", row.Description));
    }

    private static List<FormulaRow> ReadFormulaRows(
        CompanyStore store,
        long employeeId,
        string dateText,
        bool earning)
    {
        // Each pair of names selects the earning or deduction side of the same three-table chain:
        // detail row, employee master line, type definition.
        var table = earning ? "earning_type" : "deduction_type";
        var kindTable = earning ? "payroll_detail_earning" : "payroll_detail_deduction";
        var master = earning ? "employee_earning" : "employee_deduction";
        var column = earning ? "earnings_type" : "deduction_type";
        var link = earning ? "earning_id" : "deduction_id";
        // The detail row joins its master line by id, and the master joins its type by trimmed
        // description. Only types with is_formula = 1 are returned, and ORDER BY d.id fixes the
        // evaluation order.
        var sql = $"SELECT d.id, TRIM(COALESCE(d.description, '')), COALESCE(t.formula, '') "
            + $"FROM {kindTable} d "
            + $"JOIN {master} x ON x.id = d.{link} "
            + $"JOIN {table} t ON TRIM(t.description) = TRIM(x.{column}) "
            + "WHERE d.employee_id = $e AND d.pay_date = $d AND t.is_formula = 1 "
            + "ORDER BY d.id";
        using var cmd = store.Connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("$e", employeeId);
        cmd.Parameters.AddWithValue("$d", dateText);
        using var reader = cmd.ExecuteReader();
        var rows = new List<FormulaRow>();
        while (reader.Read())
        {
            rows.Add(new FormulaRow(
                reader.GetInt64(0), reader.GetString(1), reader.GetString(2)));
        }
        return rows;
    }

    // The employee's concrete lines on this pay date, then the master lines
    // kept off the paysheet; the first line of a name wins.
    private static Dictionary<string, (decimal Unit, decimal Quantity)>
        Operands(CompanyStore store, long employeeId, string dateText)
    {
        // Case-insensitive keys let [basic] and [Basic] resolve to the same line.
        var env = new Dictionary<string, (decimal, decimal)>(
            StringComparer.OrdinalIgnoreCase);
        // Insertion order matters because AddOperand keeps the first entry for a name. The order
        // is earning detail rows, off-paysheet earning masters, deduction detail rows, then
        // off-paysheet deduction masters, so an earning shadows a deduction of the same name.
        foreach (var (detail, master, typeCol, unit, times) in new[]
        {
            ("payroll_detail_earning", "employee_earning",
                "earnings_type", "e_unit", "e_times"),
            ("payroll_detail_deduction", "employee_deduction",
                "deduction_type", "d_unit", "d_times"),
        })
        {
            var fromDetail = Query(store,
                $"SELECT TRIM(COALESCE(description, '')), rate, quantity "
                + $"FROM {detail} WHERE employee_id = $e AND pay_date = $d",
                r => (r.GetString(0), D(r, 1), D(r, 2)),
                ("$e", employeeId), ("$d", dateText));
            // AddOperand returns the same dictionary it was given, so Aggregate simply fills env
            // in row order.
            fromDetail.Aggregate(env, AddOperand);
            // One-off lines never reach the pay date's detail rows — the
            // operand reads the master's unit and times at once.
            var oneOff = Query(store,
                $"SELECT TRIM(COALESCE({typeCol}, '')), {unit}, {times} "
                + $"FROM {master} WHERE employee_id = $e "
                + "AND show_on_paysheet = 0",
                r => (r.GetString(0), D(r, 1), D(r, 2)),
                ("$e", employeeId));
            oneOff.Aggregate(env, AddOperand);
        }
        return env;
    }

    // ---------------------------------------------------------------
    // The expression grammar: bracketed names and numbers, parentheses,
    // + - * /, a multiplication written as X, and ':' expression
    // separators.
    // ---------------------------------------------------------------

    // Evaluates a formula body: one or more "{ResultN}= <expression>"
    // lines separated by ':', the last one's value being the cell's.
    private static decimal Evaluate(
        string formula,
        Func<Dictionary<string, (decimal Unit, decimal Quantity)>> operands)
    {
        // Surrounding whitespace is dropped first, so a formula of only spaces counts as empty.
        var body = formula.Trim();
        if (body.Length == 0)
        {
            throw new FormulaException("the formula type carries no formula text");
        }
        // line-ending EXPRESSION separator(s)
        string[] expressions;
        // The colon-terminated form, for example "{Result1}= [Basic] X 2:{Result2}= {Result1} +
        // 10:", yields two lines. With Basic's unit at 100 these give 200 and then 210, and 210 is
        // returned.
        if (body.EndsWith(":", StringComparison.Ordinal))
        {
            var stripped = body[..^1];
            // RemoveEmptyEntries drops blanks between separators, so "a::b:" gives two lines and
            // ":" alone gives none.
            expressions = stripped.Split(
                ':', StringSplitOptions.RemoveEmptyEntries);
            if (expressions.Length == 0)
            {
                throw new FormulaException("the formula has no expression line");
            }
        }
        else
        {
            // Text without a trailing colon may be a single expression only; a colon anywhere
            // inside it is rejected.
            if (body.Contains(':', StringComparison.Ordinal))
            {
                throw new FormulaException(
                    "only a line-ending ':' is understood; the formula was kept as a fixed amount");
            }
            expressions = new[] { body };
        }

        var results = new Dictionary<int, decimal>();
        decimal last = 0;
        // Operands are queried once per formula, only after the separator checks pass, and shared
        // by every line of that formula.
        var resolver = new OperandResolver(operands());
        for (var i = 0; i < expressions.Length; i++)
        {
            // at most one assignment may lead each line
            var line = expressions[i].Trim();
            // An unlabelled line is stored under its 1-based position, so a plain second line can
            // later be referenced as {Result2}.
            var number = i + 1;
            var expression = line;
            // A leading '{' counts as a label only when '=' directly follows the first '}'.
            // Otherwise, as in "{Result1} + 5", the line is parsed as an expression that starts
            // with a reference.
            if (line.StartsWith("{", StringComparison.Ordinal))
            {
                var close = line.IndexOf('}', StringComparison.Ordinal);
                if (close >= 0 && close + 1 < line.Length && line[close + 1] == '=')
                {
                    var index = line[1..close].Trim();
                    const string key = "Result";
                    // NumberStyles.None accepts digits only, so "{Result 1}=" or "{Result-1}=" is
                    // rejected as a label, although the reference form in ParsePrimary trims the
                    // space.
                    if (!index.StartsWith(key, StringComparison.OrdinalIgnoreCase)
                        || !int.TryParse(index[key.Length..], NumberStyles.None,
                            CultureInfo.InvariantCulture, out number))
                    {
                        throw new FormulaException(
                            $"line {i + 1}: '{line[..(close + 1)]}' is not a {{ResultN}}= assignment");
                    }
                    // The expression starts just after "}=".
                    expression = line[(close + 2)..];
                }
            }
            if (expression.Trim().Length == 0)
            {
                throw new FormulaException($"line {i + 1} assigns nothing");
            }
            // Each line gets its own parser over the shared results, so it can reference only
            // numbers already stored by earlier lines. Storing by number lets a later label
            // overwrite an earlier result.
            last = new Expression(expression, resolver, results, i + 1).Parse();
            results[number] = last;
        }
        return last;
    }

    // The operand environment: name -> (Unit, Quantity). A name reads the
    // Unit; the same name with a trailing Q reads the Quantity.
    private sealed class OperandResolver
    {
        private readonly Dictionary<string, (decimal Unit, decimal Quantity)> _env;

        public OperandResolver(Dictionary<string, (decimal Unit, decimal Quantity)> env)
        {
            _env = env;
        }

        public decimal Resolve(string name)
        {
            // An exact name wins over the Q form: if a line is itself named "BasicQ", [BasicQ]
            // reads that line's Unit.
            if (_env.TryGetValue(name, out var line))
            {
                return line.Unit;
            }
            // the Q form reads the Quantity
            if (name.EndsWith("Q", StringComparison.OrdinalIgnoreCase)
                && _env.TryGetValue(name[..^1], out var line2))
            {
                return line2.Quantity;
            }
            throw new FormulaException(
                "unknown operand [" + name + "]: the employee has no such line on this pay date or on the template");
        }
    }

    // Recursive descent over  expr := term (('+'|'-') term)* ;
    // term := factor (('*'|'X'|'/') factor)* ; factor := '-' factor |
    // '(' expr ')' | '[' name ']' | '{ResultN}' | number.
    private sealed class Expression
    {
        private readonly string _text;
        private readonly OperandResolver _resolver;
        private readonly IReadOnlyDictionary<int, decimal> _results;
        private readonly int _lineNo;
        /// <summary>
        /// Current read offset into _text; every parse method advances it past what it consumed.
        /// </summary>
        private int pos;

        public Expression(
            string text,
            OperandResolver resolver,
            IReadOnlyDictionary<int, decimal> results,
            int lineNo)
        {
            _text = text;
            _resolver = resolver;
            _results = results;
            _lineNo = lineNo;
        }

        public decimal Parse()
        {
            var value = ParseSum();
            SkipSpaces();
            // Anything left after a complete sum is rejected; for "2 3" the parser stops at '3'
            // and reports it as unexpected.
            if (pos != _text.Length)
            {
                throw Fail($"unexpected '{_text[pos]}'");
            }
            return value;
        }

        private decimal ParseSum()
        {
            var value = ParseTerm();
            for (;;)
            {
                SkipSpaces();
                // The loop gives left-to-right evaluation of the same precedence level, so "10 - 3
                // - 2" is 5, not 9.
                if (Try('+'))
                {
                    value += ParseTerm();
                }
                else if (Try('-'))
                {
                    value -= ParseTerm();
                }
                else
                {
                    return value;
                }
            }
        }

        private decimal ParseTerm()
        {
            var value = ParseFactor();
            for (;;)
            {
                SkipSpaces();
                // Only an uppercase 'X' multiplies; a lowercase 'x' reaches ParsePrimary and
                // fails.
                if (Try('*') || Try('X'))
                {
                    value *= ParseFactor();
                }
                else if (Try('/'))
                {
                    var divisor = ParseFactor();
                    // A zero divisor is reported as a formula error instead of letting decimal
                    // division throw.
                    if (divisor == 0)
                    {
                        throw Fail("division by zero");
                    }
                    value /= divisor;
                }
                else
                {
                    return value;
                }
            }
        }

        private decimal ParseFactor()
        {
            SkipSpaces();
            // Unary signs recurse, so "--5" is 5 and "-(2+3)" is -5. Because they bind tighter
            // than '*', "2 * -3" is -6.
            if (Try('-'))
            {
                return -ParseFactor();
            }
            if (Try('+'))
            {
                return ParseFactor();
            }
            return ParsePrimary();
        }

        private decimal ParsePrimary()
        {
            SkipSpaces();
            if (pos == _text.Length)
            {
                throw Fail("the expression ends too early");
            }
            var ch = _text[pos];
            if (ch == '(')
            {
                pos++;
                var value = ParseSum();
                SkipSpaces();
                if (!Try(')'))
                {
                    throw Fail("a '(' is never closed");
                }
                return value;
            }
            if (ch == '[')
            {
                pos++;
                var start = pos;
                while (pos < _text.Length && _text[pos] != ']')
                {
                    pos++;
                }
                if (pos == _text.Length)
                {
                    throw Fail("a '[' operand is never closed");
                }
                var name = _text[start..pos].Trim();
                pos++; // the closing ']'
                if (name.Length == 0)
                {
                    throw Fail("an empty [] operand");
                }
                return _resolver.Resolve(name);
            }
            if (ch == '{')
            {
                // Without a closing '}', the text from '{' to the end is taken, which cannot start
                // with "Result", so the reference fails after pos moves to the end.
                var close = _text.IndexOf('}', pos);
                var reference = (close < 0 ? _text[pos..] : _text[(pos + 1)..close]);
                pos = close < 0 ? _text.Length : close + 1;
                const string key = "Result";
                // Only numbers stored by earlier lines resolve, so a line cannot reference itself
                // or a later line.
                if (reference.StartsWith(key, StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(reference[key.Length..].Trim(), NumberStyles.None,
                        CultureInfo.InvariantCulture, out var index)
                    && _results.TryGetValue(index, out var value))
                {
                    return value;
                }
                throw Fail("only an earlier {ResultN} line can be referenced");
            }
            // Digits and dots are collected greedily; "1.2.3" is collected whole and then fails
            // TryParse. Invariant culture makes '.' the only decimal point.
            if (char.IsAsciiDigit(ch) || ch == '.')
            {
                var start = pos;
                while (pos < _text.Length && (char.IsAsciiDigit(_text[pos]) || _text[pos] == '.'))
                {
                    pos++;
                }
                var literal = _text[start..pos];
                if (!decimal.TryParse(literal, NumberStyles.AllowDecimalPoint,
                        CultureInfo.InvariantCulture, out var number))
                {
                    throw Fail($"'{_text[start..pos]}' is not a number");
                }
                return number;
            }
            throw Fail(
                "only numbers, [Type] operands, {ResultN} references and ( ) are understood");
        }

        private bool Try(char expected)
        {
            // Skipping spaces here lets every caller test the next significant character.
            SkipSpaces();
            if (pos < _text.Length && _text[pos] == expected)
            {
                pos++;
                return true;
            }
            return false;
        }

        private void SkipSpaces()
        {
            while (pos < _text.Length && char.IsWhiteSpace(_text[pos]))
            {
                pos++;
            }
        }

        private FormulaException Fail(string what)
        {
            // The column is pos + 1, making it 1-based at the point where parsing stopped; the
            // line is the formula line, not the database row.
            return new FormulaException(
                $"line {_lineNo.ToString(CultureInfo.InvariantCulture)}, column "
                + $"{(pos + 1).ToString(CultureInfo.InvariantCulture)}: {what}");
        }
    }

    // ---------------------------------------------------------------
    // SQLite plumbing, kept local.
    // ---------------------------------------------------------------
    private static (string DateText, RoundingMode Rounding) ReadPayDate(
        CompanyStore store, long payDateId)
    {
        // Rounding is Legacy only for the exact text "legacy"; NULL or any other value means
        // Exact.
        return Query(store,
            "SELECT pay_date, rounding_mode FROM pay_date WHERE id = $id",
            r => (r.GetString(0),
                !r.IsDBNull(1) && string.Equals(
                    r.GetString(1), "legacy", StringComparison.Ordinal)
                    ? RoundingMode.Legacy
                    : RoundingMode.Exact),
            ("$id", payDateId))[0];
    }

    private static void Exec(
        CompanyStore store,
        string sql,
        params (string Name, object Value)[] bindings)
    {
        // No transaction is opened here; the statement joins whatever transaction the store's
        // connection already has.
        using var cmd = store.Connection.CreateCommand();
        cmd.CommandText = sql;
        Bind(cmd, bindings);
        cmd.ExecuteNonQuery();
    }

    private static List<T> Query<T>(
        CompanyStore store,
        string sql,
        Func<SqliteDataReader, T> map,
        params (string Name, object Value)[] bindings)
    {
        using var cmd = store.Connection.CreateCommand();
        cmd.CommandText = sql;
        Bind(cmd, bindings);
        var rows = new List<T>();
        // Rows are mapped while the reader is open and returned as a list, so the reader is
        // disposed before the caller uses them.
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(map(reader));
        }
        return rows;
    }

    private static void Bind(
        SqliteCommand cmd, (string Name, object Value)[] bindings)
    {
        foreach (var (name, value) in bindings)
        {
            cmd.Parameters.AddWithValue(name, value);
        }
    }

    // NULL maps to zero, the operand environment's reading of an absent
    // quantity.
    internal static decimal D(SqliteDataReader r, int ord)
    {
        // A NULL rate or quantity becomes 0, so a formula reading it sees zero rather than
        // failing.
        return r.IsDBNull(ord) ? 0 : r.GetDecimal(ord);
    }

    internal static Dictionary<string, (decimal, decimal)> AddOperand(
        Dictionary<string, (decimal, decimal)> env,
        (string, decimal, decimal) row)
    {
        // Rows with an empty name are skipped, and TryAdd keeps the first occurrence of a name,
        // ignoring later duplicates.
        if (row.Item1.Length > 0)
        {
            env.TryAdd(row.Item1, (row.Item2, row.Item3));
        }
        return env;
    }
}

/// <summary>Thrown for an unsupported or malformed formula.</summary>
public sealed class FormulaException : Exception
{
    public FormulaException(string message) : base(message)
    {
    }
}
