/*
 * Immutable result record whose seven required properties must all be set in the object
 * initialiser. The optional amounts stay zero unless assigned, and Trace holds an ordered list of
 * text lines.
 */
using System.Collections.Generic;

namespace TeldeFen.Engine;

public sealed record PayeResult
{
	public required int EmployeeAge
	{
		get;
		init;
	}

	public required decimal PeriodPortion
	{
		get;
		init;
	}

	public required decimal AnnualEquivalent
	{
		get;
		init;
	}

	public required decimal AnnualTaxBeforeRebate
	{
		get;
		init;
	}

	public required decimal RebatesApplied
	{
		get;
		init;
	}

	public required decimal YtdTaxLiability
	{
		get;
		init;
	}

	public required decimal Paye
	{
		get;
		init;
	}

	/// <summary>
	/// Properties from here down are optional and read as zero when the initialiser omits them.
	/// </summary>
	public decimal LumpSumTax
	{
		get;
		init;
	}

	public decimal LumpSumExcluded
	{
		get;
		init;
	}

	public decimal BonusTax
	{
		get;
		init;
	}

	public decimal BonusTaxRaw
	{
		get;
		init;
	}

	public decimal BonusTaxBeforeMedicalCredit
	{
		get;
		init;
	}

	public decimal MedicalTaxCreditUsed
	{
		get;
		init;
	}

	public decimal MedicalTaxCreditAvailableAfter
	{
		get;
		init;
	}

	/// <summary>
	/// Reference-typed, so it stays null unless an initialiser assigns it.
	/// </summary>
	public TaxBracket Bracket
	{
		get;
		init;
	}

	/// <summary>
	/// Defaults to an empty list when not initialised.
	/// </summary>
	public IReadOnlyList<string> Trace
	{
		get;
		init;
	} = [];
}
