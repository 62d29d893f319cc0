using TeldeFen.Store;

namespace TeldeFen.App.Reports;

/// <summary>What a report is asked to run against: a store, and whichever selections the shell gathered.</summary>
public sealed class ReportContext
{
	/// <summary>
	/// Every report reads from this store; the other selections are filled only when the report's
	/// Needs asks for them.
	/// </summary>
	public required CompanyStore Store { get; init; }

	/// <summary>One pay date -- viewers whose report takes a single date.</summary>
	public DateOnly? PayDate { get; init; }

	/// <summary>The pay dates the user picked.</summary>
	public IReadOnlyList<DateOnly>? SelectedPayDates { get; init; }

	/// <summary>The inclusive pay-date range for the date-range reports.</summary>
	public DateOnly? FromDate { get; init; }
	/// <summary>
	/// Inclusive upper end of the range; either end may be left null.
	/// </summary>
	public DateOnly? ToDate { get; init; }

	/// <summary>The tax year the filing reports ask for.</summary>
	public int? TaxYear { get; init; }

	/// <summary>The calendar month (1-12) a monthly report asks for.</summary>
	public int? Month { get; init; }

	/// <summary>Employee ids the user chose.</summary>
	public IReadOnlyList<long>? EmployeeIds { get; init; }

	/// <summary>Stamped onto the report header.</summary>
	public DateTimeOffset GeneratedOn { get; init; } = DateTimeOffset.Now;
}
