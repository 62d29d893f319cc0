using System;
using System.Collections.Generic;

namespace TeldeFen.Engine;

/// <summary>
/// Resolves the tax-year fraction <c>N</c>: the number of pay periods, or
/// parts of them, the employee was paid for up to the pay date.
/// </summary>
public static class PeriodPortionCalculator
{
	/// <summary>
	/// Returned instead of a period count when both this period's and the year-to-date taxable
	/// income are zero; callers must test for it before using N.
	/// </summary>
	public const decimal NoTaxableIncomeSentinel = 1.321m;

	public static decimal Calculate(PayeInput input)
	{
		ArgumentNullException.ThrowIfNull(input);

		// Checked before the zero-income test, so a daily-paid employee with no income still
		// throws.
		if (input.Cycle == PayCycle.Daily)
		{
			throw new NotSupportedException(
				"the legacy engine never implemented the daily pay cycle " +
				"(frmTaxRun.frm:519, 821); daily-paid employees cannot be taxed (E-09)");
		}

		if (input.TaxableIncomeThisPeriod == decimal.Zero
			&& input.TaxableIncomeYtd == decimal.Zero)
		{
			return NoTaxableIncomeSentinel;
		}

		var payDates = PayDates(input);
		// Joining on the tax-year start counts as joined this year, so the fractional path runs
		// even for a full year.
		bool joinedThisYear = input.DateJoined >= input.TaxYear.Start;
		// Termination on or after the pay date is ignored; only an earlier one changes N.
		bool terminatedThisYear = input.DateTerminated is { } terminated && terminated < input.PayDate;

		decimal nPortions = (joinedThisYear || terminatedThisYear)
			? input.Cycle switch
			{
				PayCycle.Monthly => Monthly(input, payDates, joinedThisYear, terminatedThisYear),
				PayCycle.Weekly => WeeklyFamily(input, payDates, joinedThisYear, terminatedThisYear,
					joinWindowDays: 6, joinTermWindowDays: 6, joinTermDiffDays: 6,
					termOnlyWindowDays: 6, termOnlyDiffDays: 6, periodDays: 7),
				PayCycle.BiWeekly => WeeklyFamily(input, payDates, joinedThisYear, terminatedThisYear,
					joinWindowDays: 13, joinTermWindowDays: 6, joinTermDiffDays: 13,
					termOnlyWindowDays: 13, termOnlyDiffDays: 13, periodDays: 14),
				PayCycle.Daily => throw new NotSupportedException("daily pay cycle is not supported (E-09)"),
				_ => throw new ArgumentOutOfRangeException(nameof(input), input.Cycle, "unknown pay cycle"),
			}
			: (decimal)payDates.Count;

		// A monthly year with thirteen pay dates drops one portion once N reaches 12.
		if (input.Cycle == PayCycle.Monthly && payDates.Count == 13
			&& payDates[^1] == input.PayDate && nPortions > decimal.One && nPortions >= 12)
		{
			nPortions -= decimal.One;
		}

		return nPortions;
	}

	/// <summary>
	/// The pay date of each pay period up to and including <see cref="PayeInput.PayDate"/>,
	/// oldest first, with <see cref="PayeInput.PayDate"/> in the last slot.
	/// </summary>
	private static IReadOnlyList<DateOnly> PayDates(PayeInput input)
	{
		var supplied = input.PayDates;
		// Supplied dates win over PayDatesToDate and are used as given, so they must already end
		// on the pay date.
		if (supplied is { Count: > 0 })
		{
			return supplied;
		}

		int count = input.PayDatesToDate;
		if (count < 1)
		{
			throw new ArgumentException(
				$"there is no pay date in the tax year up to {input.PayDate:yyyy-MM-dd}; " +
				"PayDatesToDate must be at least 1", nameof(input));
		}

		var dates = new DateOnly[count];
		// Fills from the last slot backwards so the pay date itself lands at the end.
		for (int periodsBack = 0, slot = count - 1; periodsBack < count; periodsBack++, slot--)
		{
			dates[slot] = input.Cycle switch
			{
				PayCycle.Monthly => MonthBefore(input.PayDate, periodsBack),
				PayCycle.Weekly => input.PayDate.AddDays(-7 * periodsBack),
				PayCycle.BiWeekly => input.PayDate.AddDays(-14 * periodsBack),
				_ => throw new ArgumentOutOfRangeException(nameof(input), input.Cycle, "unknown pay cycle"),
			};
		}

		return dates;
	}

	/// <summary>
	/// The pay date <paramref name="monthsBack"/> months before <paramref name="payDate"/>.
	/// A month-end pay date stays on the month end; any other day is clamped to
	/// the length of the target month.
	/// </summary>
	private static DateOnly MonthBefore(DateOnly payDate, int monthsBack)
	{
		var step = payDate.AddMonths(-monthsBack);
		int lastDay = DateTime.DaysInMonth(step.Year, step.Month);
		// Example: a pay date of 31 January stepped back to February gives 28 or 29; a pay date of
		// 30 April stepped to March gives 31.
		int day = IsMonthEnd(payDate) ? lastDay : Math.Min(payDate.Day, lastDay);
		return new DateOnly(step.Year, step.Month, day);
	}

	private static bool IsMonthEnd(DateOnly date) => date.Day == DateTime.DaysInMonth(date.Year, date.Month);

	// Monthly: joining and termination months are worked out on day fractions.
	private static decimal Monthly(
		PayeInput input,
		IReadOnlyList<DateOnly> payDates,
		bool joinedThisYear,
		bool terminatedThisYear)
	{
		var round = input.RoundingMode;
		decimal n = 0;
		var joined = input.DateJoined;
		var terminated = input.DateTerminated;

		if (joinedThisYear)
		{
			foreach (var date in payDates)
			{
				// The pay date's day number is used as the month length, which only equals the
				// days in the month for month-end pay dates.
				int daysInMonth = date.Day;
				var monthStart = new DateOnly(date.Year, date.Month, 1);
				if (joined >= monthStart && joined <= date)
				{
					// Each match overwrites n rather than adding, so any periods counted before
					// the joining month are discarded.
					n = joined.Day == 1
						? (terminated is { } t1 && t1 <= date
							? Money.Snap(Money.Round4(t1.Day / (decimal)daysInMonth), round)
							: Money.Round4(decimal.One))
						: (terminated is { } t2 && t2 <= date
							? Money.Snap(Money.Round4(((t2.Day - joined.Day) + decimal.One) / daysInMonth), round)
							: Money.Snap(Money.Round4(((daysInMonth - joined.Day) + decimal.One) / daysInMonth), round));
				}
				else if (joined < date)
				{
					if (terminated is { } t3 && t3 <= date)
					{
						// Terminated on the pay date itself counts a whole period;
						// earlier, only the fraction of the month worked.
						n = t3 == date
							? Money.Snap(Money.Round4(n + decimal.One, round), round)
							: Money.Snap(n + Money.Round4(t3.Day / (decimal)daysInMonth), round);
					}
					else
					{
						n = Money.Snap(Money.Round4(n + decimal.One, round), round);
					}
				}
			}
		}
		else if (terminatedThisYear)
		{
			var termDate = input.DateTerminated!.Value;
			foreach (var date in payDates)
			{
				int daysInMonth = date.Day;
				// A pay date after the termination date counts only the
				// fraction of the month worked.
				if (termDate < date)
				{
					n = Money.Snap(n + Money.Round4(termDate.Day / (decimal)daysInMonth), round);
				}
				else
				{
					n = Money.Snap(Money.Round4(n + decimal.One, round), round);
				}
			}
		}

		return n;
	}

	// Weekly/biweekly: joined and terminated in the same year stacks a joining
	// fraction with a termination fraction.
	private static decimal WeeklyFamily(
		PayeInput input,
		IReadOnlyList<DateOnly> payDates,
		bool joinedThisYear,
		bool terminatedThisYear,
		int joinWindowDays,
		int joinTermWindowDays,
		int joinTermDiffDays,
		int termOnlyWindowDays,
		int termOnlyDiffDays,
		int periodDays)
	{
		var round = input.RoundingMode;
		decimal n = 0;
		var joined = input.DateJoined;

		foreach (var date in payDates)
		{
			if (joinedThisYear && !terminatedThisYear)
			{
				// The window is the joinWindowDays days ending on the pay date; a join there sets
				// n to the fraction of the period worked, e.g. joined two days before a weekly pay
				// date gives 3/7.
				if (joined > date.AddDays(-joinWindowDays) && joined <= date)
				{
					n = Money.Snap(DaysInclusive(joined, date) / (decimal)periodDays, round);
				}
				else if (joined < date)
				{
					n = Money.Snap(n + decimal.One, round);
				}
			}
			else if (joinedThisYear && terminatedThisYear)
			{
				var term = input.DateTerminated!.Value;
				// Joining exactly on the pay date fails this strict test and falls to the later
				// branches.
				if (joined > date.AddDays(-joinWindowDays) && joined < date)
				{
					// joined and left within the same period
					n = term > date.AddDays(-joinWindowDays) && term < date
						? Money.Snap(DaysInclusive(joined, term) / (decimal)periodDays, round)
						: Money.Snap(DaysInclusive(joined, date) / (decimal)periodDays, round);
				}
				else if (term < date && term > date.AddDays(-joinTermWindowDays))
				{
					// Counts from joinTermDiffDays days before the pay date to the termination
					// date, both inclusive.
					n = Money.Snap(
						n + DaysInclusive(date.AddDays(-joinTermDiffDays), term) / (decimal)periodDays, round);
				}
				else if (joined < date)
				{
					n = Money.Snap(n + decimal.One, round);
				}
			}
			else if (terminatedThisYear)
			{
				var term = input.DateTerminated!.Value;
				if (term < date && term > date.AddDays(-termOnlyWindowDays))
				{
					n = Money.Snap(n + DaysInclusive(date.AddDays(-termOnlyDiffDays), term) / (decimal)periodDays, round);
				}
				else
				{
					n = Money.Snap(n + decimal.One, round);
				}
			}
		}

		return n;
	}

	// Days between the two dates, counting both ends.
	private static int DaysInclusive(DateOnly from, DateOnly to) => to.DayNumber - from.DayNumber + 1;
}
