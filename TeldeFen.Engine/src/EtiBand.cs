/*
 * Immutable record of an effective date, an income range and a fixed amount.
 */
using System;

namespace TeldeFen.Engine;

public sealed record EtiBand(DateOnly EffectiveDate, decimal IncomeFrom, decimal IncomeTo, decimal FixedAmount);
