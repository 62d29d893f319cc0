/*
 * Computes the dates a certificate covers within a tax year, either up to an interim cutoff or the
 * whole year, and formats them as ISO strings.
 */
using System.Globalization;
using TeldeFen.Engine;

namespace TeldeFen.Core.Statutory;

public static class CertificatePeriods
{
    /// <summary>
    /// The cutoff is 31 August of the calendar year before the tax year's ending year.
    /// </summary>
    public static DateOnly InterimEnd(TaxYear year)
        => new(year.EndingYear - 1, 8, 31);

    /// <summary>
    /// Any period other than Interim gets the full tax year.
    /// </summary>
    public static (DateOnly from, DateOnly to) Window(TaxYear year, CertificatePeriod period)
        => period == CertificatePeriod.Interim
            ? (year.Start, InterimEnd(year))
            : (year.Start, year.End);

    public static (string from, string to) WindowIso(TaxYear year, CertificatePeriod period)
    {
        var (start, end) = Window(year, period);
        // The invariant culture keeps the output in Gregorian digits whatever the thread's culture
        // is.
        return (start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                end.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
    }
}
