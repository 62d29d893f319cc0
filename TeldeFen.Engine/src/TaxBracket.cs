/*
 * Immutable record of an income range with a fixed amount and percentage.
 */
namespace TeldeFen.Engine;

public sealed record TaxBracket(decimal IncomeFrom, decimal IncomeTo, decimal FixedAmount, decimal FixedPercentage);
