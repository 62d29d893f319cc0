/*
 * Compares two formula evaluators, employee by employee, over every earning and deduction type
 * flagged as a formula, and reports each pair of values that differ. Scan reads the formula types,
 * finds the employees with a setup line of each type and builds one setup environment per
 * employee. It hands that same environment to FormulaEvaluator through SetupContext and to the
 * in-file LegacyStringExpression parser. A formula type is exercised once both evaluations succeed
 * for at least one employee, and the rest are counted as independent. Every store read goes
 * through Query, which materialises all rows before returning.
 */
using Microsoft.Data.Sqlite;
using TeldeFen.Engine;
using TeldeFen.Store;

namespace TeldeFen.Core;

public static class FormulaDivergence
{
    /// <summary>Every formula row whose two evaluators disagree on a cent, across the whole store. An
    /// empty list is the health state: no employee, and no pay element that narrows the sweep, left a
    /// single cent between the evaluator the engine runs and the delphi language it replaced.</summary>
    public static IReadOnlyList<FormulaDivergenceRow> For(CompanyStore store) => Scan(store).Rows;

    /// <summary>The same sweep, with its denominators: the formula-type count and how many formula types
    /// no employee's setup exercised.</summary>
    public static FormulaDivergenceScan Scan(CompanyStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        // ORDER BY 1, 2 sorts on kind and then on the trimmed description, so all deduction types
        // come before earning types. Formula text that is empty or only whitespace is filtered
        // out, and Code stays null when the column is null.
        var formulas = Query(
            store,
            """
            SELECT 'earning', TRIM(COALESCE(description, '')), code, COALESCE(formula, '')
            FROM earning_type WHERE is_formula = 1 AND COALESCE(TRIM(formula), '') <> ''
            UNION ALL
            SELECT 'deduction', TRIM(COALESCE(description, '')), code, COALESCE(formula, '')
            FROM deduction_type WHERE is_formula = 1 AND COALESCE(TRIM(formula), '') <> ''
            ORDER BY 1, 2
            """,
            reader => (Kind: reader.GetString(0), Name: reader.GetString(1),
                Code: reader.IsDBNull(2) ? (long?)null : reader.GetInt64(2), Text: reader.GetString(3)));

        // Keyed by employee id and shared across formula types, so an employee who carries several
        // formula types has their setup read only once per scan.
        var environments = new Dictionary<long, Dictionary<string, (decimal Unit, decimal Times)>>();
        var rows = new List<FormulaDivergenceRow>();
        // Counts the formula types for which no carrier produced a value from both evaluators.
        var independent = 0;
        foreach (var formula in formulas)
        {
            // Both identifiers come from fixed literals chosen by kind, and only the type name is
            // bound as a parameter.
            var table = formula.Kind == "earning" ? "employee_earning" : "employee_deduction";
            var typeColumn = formula.Kind == "earning" ? "earnings_type" : "deduction_type";
            // Matches each line's trimmed type against the formula type's trimmed description,
            // ignoring case. GROUP BY e.id yields each employee once however many lines of the
            // type they hold, and a missing employee number becomes an empty string.
            var carriers = Query(
                store,
                $"SELECT e.id, COALESCE(e.employee_number, '') FROM {table} x JOIN employee e ON e.id = x.employee_id " +
                $"WHERE TRIM(COALESCE(x.{typeColumn}, '')) = $t COLLATE NOCASE GROUP BY e.id ORDER BY e.id",
                reader => (Id: reader.GetInt64(0), Number: reader.GetString(1)),
                ("$t", formula.Name));
            var exercised = false;
            foreach (var carrier in carriers)
            {
                // The first formula type an employee carries builds and stores the environment,
                // and every later one reuses that dictionary instance.
                var environment = environments.TryGetValue(carrier.Id, out var cached) ? cached : environments[carrier.Id] = SetupEnvironment(store, carrier.Id);
                // A failure in either evaluator skips this employee without recording a row. The
                // short-circuit means the legacy parser runs only after the V9 evaluation
                // succeeded.
                if (!TryEvaluateV9(formula.Text, environment, out var v9) || !TryEvaluateLegacyString(formula.Text, environment, out var legacy))
                    continue;
                // Set only once both values exist, so a type whose text one grammar rejects for
                // every carrier stays independent even though it has carriers.
                exercised = true;
                // A row is recorded only when Money.SameCents reports that the two values differ.
                if (!Money.SameCents(v9, legacy))
                    rows.Add(new FormulaDivergenceRow(carrier.Number, formula.Kind, formula.Name, formula.Code, formula.Text, v9, legacy));
            }
            if (!exercised)
                independent++;
        }
        return new FormulaDivergenceScan(rows, formulas.Count, independent);
    }

    /// a frozen copy of the exact environment check 11 resolves through: the employee's setup lines,
    /// Unit and Times both present on each line (U01)
    private static Dictionary<string, (decimal Unit, decimal Times)> SetupEnvironment(CompanyStore store, long employeeId)
    {
        // Case-insensitive keys let an operand such as [ord hrs] find a line typed Ord Hrs. Unit
        // holds unit multiplied by times, not the raw unit: a line with e_unit 10 and e_times 40
        // is stored as (400, 40).
        var env = new Dictionary<string, (decimal, decimal)>(StringComparer.OrdinalIgnoreCase);
        static void Collect(CompanyStore s, Dictionary<string, (decimal, decimal)> into, string table, string typeColumn, string unitColumn, string timesColumn, long employeeId)
        {
            foreach (var line in Query(
                s,
                $"SELECT TRIM(COALESCE({typeColumn}, '')), COALESCE({unitColumn}, 0) * COALESCE({timesColumn}, 0), COALESCE({timesColumn}, 0) FROM {table} WHERE employee_id = $e ORDER BY id",
                reader => (Type: reader.GetString(0), Unit: reader.IsDBNull(1) ? 0m : reader.GetDecimal(1), Times: reader.IsDBNull(2) ? 0m : reader.GetDecimal(2)),
                ("$e", employeeId)))
            {
                // Blank types are skipped. TryAdd keeps the first line per type, so the lowest-id
                // line wins, and because earnings are collected first, an earning line shadows a
                // deduction line of the same type.
                if (line.Type.Length > 0)
                    into.TryAdd(line.Type, (line.Unit, line.Times));
            }
        }
        Collect(store, env, "employee_earning", "earnings_type", "e_unit", "e_times", employeeId);
        Collect(store, env, "employee_deduction", "deduction_type", "d_unit", "d_times", employeeId);
        return env;
    }

    private static bool TryEvaluateV9(string text, Dictionary<string, (decimal Unit, decimal Times)> env, out decimal value)
    {
        try
        {
            // Only FormulaException counts as a failed evaluation here; any other exception
            // propagates out of Scan.
            value = FormulaEvaluator.Parse(text).Evaluate(new SetupContext(env));
            return true;
        }
        catch (FormulaException)
        {
            value = 0m;
            return false;
        }
    }

    private static bool TryEvaluateLegacyString(string text, Dictionary<string, (decimal Unit, decimal Times)> env, out decimal value)
    {
        try
        {
            // FormatException covers grammar errors, DivideByZeroException a zero divisor and
            // KeyNotFoundException an operand absent from the environment. Each of these yields
            // false with value 0.
            value = new LegacyStringExpression(text, env).Parse();
            return true;
        }
        catch (FormatException)
        {
            value = 0m;
            return false;
        }
        catch (DivideByZeroException)
        {
            value = 0m;
            return false;
        }
        catch (KeyNotFoundException)
        {
            value = 0m;
            return false;
        }
    }

    private static List<T> Query<T>(CompanyStore store, string sql, Func<SqliteDataReader, T> map, params (string Name, object Value)[] bindings)
    {
        using var command = store.Connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in bindings)
            command.Parameters.AddWithValue(name, value);
        var rows = new List<T>();
        // Every row is read into the list before the reader and command are disposed, so callers
        // never hold an open reader and can run further queries while looping over the result.
        using var reader = command.ExecuteReader();
        while (reader.Read())
            rows.Add(map(reader));
        return rows;
    }

    /// Check 11's setup context: a category line and that line's quantity line over the snapshot's
    /// Unit x Times and bare Times (Times-only is not a quantity).
    private sealed class SetupContext(Dictionary<string, (decimal Unit, decimal Times)> env) : IFormulaContext
    {
        public bool RoundDown => false;

        public bool TryResolve(string type, bool quantity, out decimal value)
        {
            // An exact line match answers the category form with Unit (unit x times) and the
            // quantity form with Times.
            if (env.TryGetValue(type, out var pair))
            {
                value = quantity ? pair.Times : pair.Unit;
                return true;
            }
            // A quantity request with no line of that type falls back to a separate line named
            // type + "Q" and returns that line's Unit, its unit x times; its Times is not used.
            if (quantity && env.TryGetValue(type + "Q", out var quantityLine))
            {
                value = quantityLine.Unit;
                return true;
            }
            value = 0m;
            return false;
        }
    }

    /// the delphi bank's counterparty, reimplemented faithfully enough to sweep for divergence: each
    /// formula type's text is split on its line delimiter and the resulting expressions are evaluated
    /// in order, a {ResultN} line being referable from any later line (1-based); a line may be prefixed
    /// with {ResultN}=. The value is the last line's result.
    private sealed class LegacyStringExpression(string text, Dictionary<string, (decimal Unit, decimal Times)> env)
    {
        /// <summary>
        /// Line results keyed by their 1-based position or assigned number; a later line assigning
        /// the same number overwrites the earlier value.
        /// </summary>
        private readonly Dictionary<int, decimal> results = new();
        /// <summary>
        /// Cursor into the current line, reset to 0 before each line is parsed.
        /// </summary>
        private int pos;

        public decimal Parse()
        {
            var work = text.Trim();
            if (work.Length == 0)
                throw new FormatException("the formula type carries no formula text");
            string[] lines;
            if (work.EndsWith(':'))
            {
                // Text "[Basic] * 2:{Result1} + 10:" splits into two lines. Empty segments from
                // '::' are dropped, which shifts the default numbers of every later line.
                lines = work[..^1].Split(':', StringSplitOptions.RemoveEmptyEntries);
                if (lines.Length == 0)
                    throw new FormatException("the formula has no expression line");
            }
            else
            {
                if (work.Contains(':'))
                    throw new FormatException("only a line-ending ':' is understood");
                lines = [work];
            }
            var result = 0m;
            for (var i = 0; i < lines.Length; i++)
            {
                var line = lines[i].Trim();
                var target = i + 1;
                // The loose test tolerates whitespace between '}' and '=', but the strict test
                // below requires '=' immediately after '}', so '{Result1} = 5' throws instead of
                // being read as an expression.
                if (line.StartsWith('{') && line.IndexOf('}') >= 0 && line[(line.IndexOf('}') + 1)..].TrimStart().StartsWith('='))
                {
                    var close = line.IndexOf('}');
                    if (close < 0 || close + 1 >= line.Length || line[close + 1] != '=')
                        throw new FormatException("not a {ResultN}= assignment");
                    var reference = line[1..close].Trim();
                    // NumberStyles.None accepts digits only, so '{Result 2}=' and '{Result+2}='
                    // both throw. A parsed number replaces the default i + 1.
                    if (!reference.StartsWith("Result", StringComparison.OrdinalIgnoreCase) ||
                        !int.TryParse(reference["Result".Length..], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out target))
                        throw new FormatException("not a {ResultN}= assignment");
                    line = line[(close + 2)..];
                }
                pos = 0;
                // text is the captured constructor parameter, reused as mutable state; from here
                // on every parser method reads only the current line.
                text = line;
                result = ParseExpression();
                SkipSpaces();
                // Characters left after a complete expression fail the line, as in '[A] [B]'.
                if (pos != text.Length)
                    throw new FormatException($"unexpected '{text[pos]}'");
                results[target] = result;
            }
            // With Basic stored as Unit 100, the first line gives 200 under number 1, and the
            // second reads {Result1} and returns 210.
            return result;
        }

        /// The delphi material-if form: an expression may carry one comparison between two sums, a true
        /// comparison evaluating to 1 and a false one to 0 (the ParserString comparison links, as far as
        /// the sweep needs them), so '[Ord Hrs] > 40' resolves.
        private decimal ParseExpression()
        {
            var left = ParseAdditive();
            while (true)
            {
                SkipSpaces();
                string op;
                // Two-character operators are tried before their one-character prefixes, so '<='
                // is never read as '<' followed by '='.
                if (TryTwo('<', '>')) op = "<>";
                else if (TryTwo('<', '=')) op = "<=";
                else if (TryTwo('>', '=')) op = ">=";
                else if (Try('=')) op = "=";
                else if (Try('<')) op = "<";
                else if (Try('>')) op = ">";
                else break;
                var right = ParseAdditive();
                // Comparisons associate to the left and each yields 1 or 0: '1 < 2 < 0' becomes '1
                // < 0', which is 0.
                left = Compare(left, op, right) ? 1m : 0m;
            }
            return left;
        }

        // comparisons follow the source ordering (delphi strcmp semantics: the formatted values compared
        // as ordinal strings), not decimal tolerance
        private static bool Compare(decimal left, string op, decimal right)
        {
            string Text(decimal value) => value == 0 ? "0" : value.ToString("0.############################", System.Globalization.CultureInfo.InvariantCulture);
            // Values compare as formatted text, not as numbers. Trailing zeros vanish, so 40.00
            // equals 40, but 9 > 40 is true because '9' sorts after '4', and 100 < 40 is true
            // because '1' sorts before '4'.
            var comparison = string.CompareOrdinal(Text(left), Text(right));
            return op switch
            {
                "=" => comparison == 0,
                "<>" => comparison != 0,
                "<" => comparison < 0,
                "<=" => comparison <= 0,
                ">" => comparison > 0,
                _ => comparison >= 0
            };
        }

        private decimal ParseAdditive()
        {
            // Left-associative, so '10 - 3 - 2' is 5.
            var left = ParseTerm();
            while (true)
            {
                SkipSpaces();
                if (Try('+')) left += ParseTerm();
                else if (Try('-')) left -= ParseTerm();
                else break;
            }
            return left;
        }

        // '*' and 'X' as multiplication
        private decimal ParseTerm()
        {
            var left = ParseUnary();
            while (true)
            {
                SkipSpaces();
                // Only uppercase 'X' multiplies, since Try compares characters exactly. In '[A] x
                // 2' the 'x' is left unconsumed and the line fails as unexpected.
                if (Try('*') || Try('X')) left *= ParseUnary();
                else if (Try('/'))
                {
                    var divisor = ParseUnary();
                    if (divisor == 0m) throw new DivideByZeroException();
                    left /= divisor;
                }
                else break;
            }
            return left;
        }

        private decimal ParseUnary()
        {
            SkipSpaces();
            // Signs recurse, so '--5' is 5 and '-[A]' negates the operand.
            if (Try('-')) return -ParseUnary();
            if (Try('+')) return ParseUnary();
            return ParsePrimary();
        }

        private decimal ParsePrimary()
        {
            SkipSpaces();
            if (pos == text.Length)
                throw new FormatException("the expression ends too early");
            var ch = text[pos];
            if (ch == '(')
            {
                pos++;
                // Parentheses reach back to ParseExpression, so a comparison is allowed inside
                // them, as in IIf conditions.
                var nested = ParseExpression();
                SkipSpaces();
                if (!Try(')')) throw new FormatException("a '(' is never closed");
                return nested;
            }
            if (ch == '[')
            {
                pos++;
                var start = pos;
                while (pos < text.Length && text[pos] != ']') pos++;
                if (pos == text.Length) throw new FormatException("a '[' operand is never closed");
                // The name is trimmed, so '[ Ord Hrs ]' resolves like '[Ord Hrs]'.
                var name = text[start..pos].Trim();
                pos++;
                if (name.Length == 0) throw new FormatException("an empty [] operand");
                return Resolve(name);
            }
            if (ch == '{')
            {
                var close = text.IndexOf('}', pos);
                // Without a closing '}', inner keeps the '{' and the Result test below fails.
                var inner = close < 0 ? text[pos..] : text[(pos + 1)..close];
                pos = close < 0 ? text.Length : close + 1;
                // Only a number already stored by an earlier line resolves. The Trim here accepts
                // '{Result 2}' as a reference even though the assignment form rejects that
                // spelling.
                if (!inner.StartsWith("Result", StringComparison.OrdinalIgnoreCase) ||
                    !int.TryParse(inner["Result".Length..].Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var number) ||
                    !results.TryGetValue(number, out var referenced))
                    throw new FormatException("only an earlier {ResultN} line can be referenced");
                return referenced;
            }
            if (char.IsAsciiDigit(ch) || ch == '.')
            {
                var start = pos;
                while (pos < text.Length && (char.IsAsciiDigit(text[pos]) || text[pos] == '.')) pos++;
                if (!decimal.TryParse(text[start..pos], System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var number))
                    throw new FormatException($"'{text[start..pos]}' is not a number");
                return number;
            }
            if (char.IsLetter(ch))
                return ParseCall();
            throw new FormatException("only numbers, [Type] operands, {ResultN} references, ( ) and IF/IIf are understood");
        }

        private decimal ParseCall()
        {
            var start = pos;
            while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '_')) pos++;
            var name = text[start..pos];
            SkipSpaces();   // Delphi Param takes the bracketed argument list even with a gap after the name
            if (!string.Equals(name, "IIf", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(name, "IF", StringComparison.OrdinalIgnoreCase))
                throw new FormatException($"'{name}' is not a function of the legacy grammar");
            if (!Try('('))
                throw new FormatException("IIf needs a bracketed three-argument call");
            // All three arguments are parsed and evaluated before one is chosen, so an unknown
            // operand or zero divisor in the branch not taken still fails the line. Any nonzero
            // condition selects whenTrue.
            var condition = ParseExpression();
            SkipSpaces();
            if (!Try(','))
                throw new FormatException("IIf needs three arguments");
            var whenTrue = ParseExpression();
            SkipSpaces();
            if (!Try(','))
                throw new FormatException("IIf needs three arguments");
            var whenFalse = ParseExpression();
            SkipSpaces();
            if (!Try(')'))
                throw new FormatException("the IIf call is never closed");
            return condition != 0m ? whenTrue : whenFalse;
        }

        private decimal Resolve(string name)
        {
            // An exact match wins first, so a real line named 'OTQ' answers [OTQ] with its Unit.
            if (env.TryGetValue(name, out var pair))
                return pair.Unit;
            // Otherwise a trailing uppercase Q is stripped and the category's Times returned: with
            // Ord Hrs stored as (400, 40), [Ord Hrs] gives 400 and [Ord HrsQ] gives 40. This
            // fallback differs from SetupContext's, which looks for a separate 'typeQ' line.
            if (name.EndsWith("Q", StringComparison.Ordinal) && env.TryGetValue(name[..^1], out var category))
                return category.Times;
            throw new KeyNotFoundException("unknown operand [" + name + "]");
        }

        private bool TryTwo(char first, char second)
        {
            SkipSpaces();
            // The bound check covers the second character, so an operator at the very end of the
            // line cannot index past it.
            if (pos + 1 < text.Length && text[pos] == first && text[pos + 1] == second)
            {
                pos += 2;
                return true;
            }
            return false;
        }

        private bool Try(char expected)
        {
            // Both matching helpers skip whitespace first, so callers may test operators without
            // skipping spaces themselves.
            SkipSpaces();
            if (pos < text.Length && text[pos] == expected)
            {
                pos++;
                return true;
            }
            return false;
        }

        private void SkipSpaces()
        {
            while (pos < text.Length && char.IsWhiteSpace(text[pos]))
                pos++;
        }
    }
}
