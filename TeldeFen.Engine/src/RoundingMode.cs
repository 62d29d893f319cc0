/*
 * Rounding modes passed to Money helpers; UifCalculator defaults to Exact.
 */
namespace TeldeFen.Engine;

public enum RoundingMode
{
    Exact,
    Legacy,
}
