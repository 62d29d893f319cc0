/*
 * Models a tax year by the calendar year it ends in, running 1 March to end of February, ordered
 * by that year.
 */
namespace TeldeFen.Engine;

/// <summary>
/// A South African tax year: 1 March of one calendar year through the last day of February of the next.
/// </summary>
public readonly record struct TaxYear(int EndingYear)
    : IComparable<TaxYear>
{
    public DateOnly Start => new(EndingYear - 1, 3, 1);

    /// <summary>
    /// The day before 1 March gives 28 or 29 February without a leap-year check.
    /// </summary>
    public DateOnly End => new DateOnly(EndingYear, 3, 1).AddDays(-1);

    /// <summary>
    /// March onward belongs to the year ending next calendar year.
    /// </summary>
    public static TaxYear ForDate(DateOnly date) =>
        date.Month >= 3 ? new TaxYear(date.Year + 1) : new TaxYear(date.Year);

    public bool Contains(DateOnly date) => date >= Start && date <= End;

    public TaxYear Next() => new(EndingYear + 1);

    public TaxYear Previous() => new(EndingYear - 1);

    public int CompareTo(TaxYear other) => EndingYear.CompareTo(other.EndingYear);

    /// <summary>
    /// EndingYear 2025 formats as 2024/25.
    /// </summary>
    public override string ToString() => $"{EndingYear - 1}/{EndingYear % 100:00}";

    public static bool operator <(TaxYear left, TaxYear right) => left.CompareTo(right) < 0;

    public static bool operator >(TaxYear left, TaxYear right) => left.CompareTo(right) > 0;

    public static bool operator <=(TaxYear left, TaxYear right) => left.CompareTo(right) <= 0;

    public static bool operator >=(TaxYear left, TaxYear right) => left.CompareTo(right) >= 0;
}
