using System;
using System.Collections.Generic;

namespace TeldeFen.Core.Statutory;

/// <summary>
/// The FBC employee-row attributes. Only <see cref="LastName"/> and <see cref="FirstName"/> are
/// required; every other attribute has a default.
/// </summary>
public sealed record FbcEmployeeRow
{
    /// <summary>"Last Name" (<c>LASTNAME</c>) — base upper <b>B</b>.</summary>
    public required string LastName { get; init; }

    /// <summary>"First Name(s)" (<c>FIRSTNAME</c>) — base upper <b>C</b>.</summary>
    public required string FirstName { get; init; }

    /// <summary>"Male/Female" letter (<c>GENDER</c>, <c>M</c>/<c>F</c>) — base upper <b>D</b>.</summary>
    public string Gender { get; init; } = string.Empty;

    /// <summary>"Grade" (<c>GRADE</c>) — base upper <b>E</b>.</summary>
    public string Grade { get; init; } = string.Empty;

    /// <summary>"Identity Number" — base upper <b>H</b>.</summary>
    public string IdentityNumber { get; init; } = string.Empty;

    /// <summary>Number of dependants.</summary>
    public int Dependants { get; init; }

    /// <summary>
    /// "Date of Join" — optional for the Unemployment Insurance column **R**'s "new employees are
    /// highlighted" marker (the sheet's manual "UI/ IP New Employee" entry; it does **not** feed
    /// the claim totals): base upper <b>I</b>, at and after the formula start row. This row model's
    /// date is held as the wall-clock (SAST) calendar date.
    /// </summary>
    public DateOnly? DateJoined { get; init; }

    /// <summary>"Date of Termination" — optional; base upper <b>J</b>.</summary>
    public DateOnly? DateTerminated { get; init; }

    /// <summary>"Overtime Hours" (<c>OVERTIME_HOURS5</c>, one value per week) — base upper <b>K</b>.</summary>
    public IReadOnlyList<decimal> OvertimeHours { get; init; } = new decimal[5];

    /// <summary>"Normal Hours" (<c>NORMAL_HOURS5</c>, one value per week) — base upper <b>L</b>.</summary>
    public IReadOnlyList<decimal> NormalHours { get; init; } = new decimal[5];

    /// <summary>"Highest Hours" (<c>HIGHEST_HOURS</c>) — per-week overtime cap; base upper <b>M</b>.</summary>
    public decimal MaxHours { get; init; }

    /// <summary>"Sunday Hours" (<c>SUNDAY_HOURS</c>) — base upper <b>N</b>.</summary>
    public decimal SundayHours { get; init; }

    /// <summary>"Hourly Rate" / "Rate" header (<c>RATE</c>) — base upper <b>P</b>.</summary>
    public decimal HourlyRate { get; init; }

    /// <summary>"Council Levies" (<c>COUNCIL_LEVIES</c>, R 24 gross) — base upper <b>Q</b>.</summary>
    public decimal CouncilLevies { get; init; }

    /// <summary>"Agency Fees" (<c>AGENCY_FEES</c>, R 6/week) — base upper <b>S</b>.</summary>
    public decimal AgencyFees { get; init; }

    /// <summary>"Leave Pay" Fund (<c>LEAVEPAY_FUND</c>, R 1.75/hour) — base upper <b>T</b>.</summary>
    public decimal LeavePayFund { get; init; }

    /// <summary>"Holiday Bonus" Fund (<c>HOLIDAY_FUND</c>, R 2.50/hour) — base upper <b>U</b>.</summary>
    public decimal HolidayBonusFund { get; init; }

    /// <summary>"Death &amp; Disability" (<c>DEATH_AND_DISABILITY</c>, R 0.47/hour) — base upper <b>V</b>.</summary>
    public decimal DeathAndDisability { get; init; }

    /// <summary>"Furnmed Sick" Other Industries National (<c>FURNMED_SICK</c>, 0.95 of a day's wage) — base upper <b>W</b>.</summary>
    public decimal FurnmedSick { get; init; }

    /// <summary>"Dispute Levy" (<c>DISPUTE_LEVY</c>, R 0.35/hour) — base upper <b>X</b>.</summary>
    public decimal DisputeLevy { get; init; }

    /// <summary>"Provident Fund" value (<c>PROVIDENT_FUND10</c>) — base upper <b>Y</b>.</summary>
    public decimal ProvidentFund { get; init; }

    /// <summary>"Additional Provident" (<c>ADDITIONAL_PROVIDENT11</c>) — base upper <b>Z</b>.</summary>
    public decimal AdditionalProvident { get; init; }

    /// <summary>Whether the bargaining-council "Bargaining Council Fee" (R 22.00/month) applies.</summary>
    public bool BargainingFee { get; init; }

    /// <summary>Per-employee values for each extra column, keyed by column code.</summary>
    public IReadOnlyDictionary<string, decimal> Extra { get; init; } = new Dictionary<string, decimal>();
}

/// <summary>
/// The structured figures a statutory-contribution schedule is built from: the period's dates,
/// the employees, the per-levy totals, the extra-column totals and the grand total.
/// </summary>
public sealed record FbcFigures
{
    /// <summary>
    /// Every calendar date of the weekly window, in ascending order.
    /// </summary>
    public IReadOnlyList<DateOnly> WeekDates { get; init; } = Array.Empty<DateOnly>();

    /// <summary>"Weekly Hours" metadata, recorded verbatim.</summary>
    public string WeeklyHours { get; init; } = string.Empty;

    /// <summary>Extra-column header codes, in column order.</summary>
    public IReadOnlyList<string> ExtraColumnNames { get; init; } = Array.Empty<string>();

    /// <summary>Employees in intake/roster order.</summary>
    public IReadOnlyList<FbcEmployeeRow> Employees { get; init; } = Array.Empty<FbcEmployeeRow>();

    /// <summary>Total per-employee Council Levies (R 24 gross).</summary>
    public decimal CouncilLeviesTotal { get; init; }

    /// <summary>Total per-employee Agency Fees (R 6 per week in-window).</summary>
    public decimal AgencyFeesTotal { get; init; }

    /// <summary>Total per-employee Leave Pay Fund contribution (R 1.75 per hour).</summary>
    public decimal LeavePayFundTotal { get; init; }

    /// <summary>Total per-employee Holiday Bonus Fund contribution (R 2.50 per hour).</summary>
    public decimal HolidayBonusFundTotal { get; init; }

    /// <summary>Total per-employee Death &amp; Disability (R 0.47 per hour).</summary>
    public decimal DeathAndDisabilityTotal { get; init; }

    /// <summary>Total per-employee Furnmed Sick.</summary>
    public decimal FurnmedSickTotal { get; init; }

    /// <summary>Total per-employee Dispute Levy (R 0.35 per hour).</summary>
    public decimal DisputeLevyTotal { get; init; }

    /// <summary>Per-extra-column total over the employees.</summary>
    public IReadOnlyDictionary<string, decimal> ExtraTotals { get; init; } = new Dictionary<string, decimal>();

    /// <summary>Employees with the bargaining-council fee flag set (R 22.00/month each).</summary>
    public int BargainingFeeEmployeeCount { get; init; }

    /// <summary>The contribution schedule's own grand total.</summary>
    public decimal GrandTotal { get; init; }
}
