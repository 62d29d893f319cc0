namespace TeldeFen.Engine;

/// <summary>
/// The function set offered by the formula engine: IF/IIF, ROUND, ROUNDDOWN,
/// ROUNDUP, MIN, MAX and ABS. Every argument and result is a
/// <see cref="Decimal"/>, never floating point.
/// </summary>
public sealed class FormulaFunctions
{
    /// <summary>Evaluates a function over its already-evaluated arguments.</summary>
    public sealed class Definition
    {
        /// <summary>
        /// Construction is internal so that definitions only come into being through Add or
        /// AddLazy.
        /// </summary>
        internal Definition(string name, int arity,
            Func<IReadOnlyList<Func<decimal>>, decimal> evaluate)
        {
            Name = name;
            Arity = arity;
            Evaluate = evaluate;
        }

        public string Name { get; }
        /// <summary><see cref="Variadic"/> (-1), or the exact argument count.</summary>
        public int Arity { get; }
        /// <summary>
        /// Takes thunks, not values, so a function such as IF can decide which arguments ever run.
        /// </summary>
        internal Func<IReadOnlyList<Func<decimal>>, decimal> Evaluate { get; }
    }

    /// <summary>Sentinel arity: the function takes one or more arguments.</summary>
    public const int Variadic = -1;

    private readonly Dictionary<string, Definition> _definitions;

    /// <summary>
    /// The standard set. IF is LAZY: IF(x, a/x, b) with x = 0 is b, not a.
    /// </summary>
    public static FormulaFunctions Standard { get; } = CreateStandard();

    /// <summary>
    /// Sorted ignoring case, so the listing does not depend on the order of registration.
    /// </summary>
    public IEnumerable<string> Names => System.Linq.Enumerable.Order(_definitions.Keys, StringComparer.OrdinalIgnoreCase);

    public FormulaFunctions(FormulaFunctions? prototype = null)
    {
        // A new dictionary is built from the prototype, so later additions to this set never
        // change the prototype.
        _definitions = prototype == null
            ? new Dictionary<string, Definition>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, Definition>(prototype._definitions, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Adds or replaces a function. Names are case-insensitive.</summary>
    public FormulaFunctions Add(string name, int arity, Func<IReadOnlyList<decimal>, decimal> evaluate)
        => AddLazy(name, arity, args => evaluate(EvaluateAll(args)));

    internal FormulaFunctions AddLazy(string name, int arity,
        Func<IReadOnlyList<Func<decimal>>, decimal> evaluate)
    {
        // The indexer replaces any existing entry, so registering "if" overrides IF.
        _definitions[name] = new Definition(name, arity, evaluate);
        return this;
    }

    internal bool TryGet(string name, out Definition definition)
        => _definitions.TryGetValue(name, out definition!);

    private static decimal[] EvaluateAll(IReadOnlyList<Func<decimal>> args)
    {
        var values = new decimal[args.Count];
        // Every argument runs in order, so an error in an argument that is never used still
        // surfaces.
        for (var index = 0; index < args.Count; index++) values[index] = args[index]();
        return values;
    }

    private static FormulaFunctions CreateStandard()
        => new FormulaFunctions()
            .AddLazy("IF", 3, If)
            .AddLazy("IIF", 3, If)
            .Add("ROUND", 2, a => Money.RoundTo(a[0], WholeDigits(a[1], "ROUND")))
            .Add("ROUNDDOWN", 2, a => Money.TruncateTo(a[0], WholeDigits(a[1], "ROUNDDOWN")))
            .Add("ROUNDUP", 2, a => Money.RoundUpTo(a[0], WholeDigits(a[1], "ROUNDUP")))
            .Add("MIN", Variadic, a => a.Min())
            .Add("MAX", Variadic, a => a.Max())
            .Add("ABS", 1, a => Math.Abs(a[0]));

    private static decimal If(IReadOnlyList<Func<decimal>> args)
        => args[0]() != 0 ? args[1]() : args[2]();

    /// <summary>
    /// The rounding functions take a NUMBER OF DIGITS. A fractional, negative or
    /// too large digit count is refused.
    /// </summary>
    private static int WholeDigits(decimal value, string function)
    {
        // 28 is the largest scale a decimal holds. A count such as 2.5 is refused.
        if (value != Math.Truncate(value) || value < 0 || value > 28)
            throw new FormulaException(function + " needs a whole number of digits from 0 to 28, got " + value, 0, 0);

        return (int)value;
    }
}
