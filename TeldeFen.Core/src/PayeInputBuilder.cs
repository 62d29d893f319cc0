using Microsoft.Data.Sqlite;
using TeldeFen.Engine;
using TeldeFen.Store;

namespace TeldeFen.Core;

/// <summary>Cumulative taxable earnings packed into <see cref="PayeInput.TaxableEarnings"/>, computed before the current period is persisted (the bind step).</summary>
public sealed record PayeTaxableAggregates(decimal TaxableThisPeriod, decimal TaxableYtd);

/// <summary>PAYE already deducted, packed into <see cref="PayeInput.PayePaid"/> — earlier periods' tax for YTD plus the bonus/commission component taxed at the recorded rate (IT3(b)).</summary>
public sealed record PayePaidAggregates(decimal PayePaidYtd, decimal BonusThisPeriod, decimal BonusYtd, decimal BonusTaxPaidYtd);

/// <summary>Section B medical-aid credits for the period, plus the amount carried forward.</summary>
public sealed record PayeMedicalCredits(decimal PeriodCredit, decimal CarriedForward);

/// <summary>Retirement-funding-income-exempt period-start balances (§10(1)(n)/(o)(aa), §11F) packed into <see cref="PayeInput.RetirementAggregates"/>.</summary>
public sealed record PayeRetirementAggregates(decimal ContributionsThisPeriod, decimal ContributionsYtd, decimal RemunerationBeforeThisPeriod, decimal RemunerationBeforeYtd);

/// <summary>Shared options for the query/aggregation methods — mirrors <see cref="TeldeFen.Engine.PayeInput"/>'s non-aggregate fields.</summary>
public sealed record PayeInputOptions(YtdBound YtdBound = YtdBound.TaxYearStart, RoundingMode RoundingMode = RoundingMode.Exact, Corrections? Corrections = null)
{
    /// <summary>
    /// A single shared instance is safe to reuse because records built with positional parameters
    /// expose init-only properties.
    /// </summary>
    public static PayeInputOptions Default { get; } = new();
}

public static class PayeInputBuilder
{
    /// <summary>
    /// A null options argument is passed through to PayeInputQueries unchanged.
    /// </summary>
    public static PayeTaxableAggregates TaxableAggregates(CompanyStore store, long employeeId, DateOnly payDate, PayeInputOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        using var queries = new PayeInputQueries(store, options);
        return queries.TaxableAggregates(employeeId, payDate);
    }

    public static PayePaidAggregates PaidAggregates(CompanyStore store, long employeeId, DateOnly payDate, PayeInputOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        using var queries = new PayeInputQueries(store, options);
        return queries.PaidAggregates(employeeId, payDate);
    }

    public static PayeMedicalCredits MedicalCredits(CompanyStore store, long employeeId, DateOnly payDate)
    {
        ArgumentNullException.ThrowIfNull(store);
        // Medical credits take no options, so YTD bound, rounding and corrections never affect
        // them.
        using var queries = new PayeInputQueries(store, null);
        return queries.MedicalCredits(employeeId, payDate);
    }

    /// <summary>Assembles the period's <see cref="PayeInput"/>. <c>payDate</c> is a <c>DateOnly</c>; callers holding a full <c>DateTime</c> pass <c>DateOnly.FromDateTime(...)</c>.</summary>
    public static PayeInput ForPayDate(CompanyStore store, long employeeId, DateOnly payDate, PayeInputOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        // Each call opens its own query object and disposes it on return, so building many
        // employees this way repeats that setup; the overload taking PayeInputQueries avoids it.
        using var queries = new PayeInputQueries(store, options);
        return queries.ForPayDate(employeeId, payDate);
    }

    /// <summary>Overload reusing an existing <see cref="PayeInputQueries"/>. Caller owns <c>queries</c>'s lifetime.</summary>
    public static PayeInput ForPayDate(PayeInputQueries queries, long employeeId, DateOnly payDate)
    {
        // Only the queries object is checked here; its store was fixed when it was constructed.
        ArgumentNullException.ThrowIfNull(queries);
        return queries.ForPayDate(employeeId, payDate);
    }

    /// <summary>Employees opted in to per-period PAYE over-deduction — one query so a caller building many employees' inputs in a loop doesn't hit the DB once per employee.</summary>
    public static IReadOnlySet<long> VoluntaryOverDeductionEmployees(CompanyStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        using var cmd = store.Connection.CreateCommand();
        // Only rows storing exactly 1 count as opted in; any other stored value, including NULL,
        // leaves the employee out of the set.
        cmd.CommandText = "SELECT id FROM employee WHERE voluntary_tax_over_deduction = 1";
        // A HashSet gives constant-time membership checks when a caller tests each employee in a
        // loop; an empty company yields an empty set, not null.
        var ids = new HashSet<long>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            ids.Add(reader.GetInt64(0));
        return ids;
    }
}
