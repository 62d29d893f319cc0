/*
 * Builds a read-only weekly wage return for a bargaining council from the company store. It reads
 * the distinct pay dates in the range, lays them into a five-slot week ladder, and takes the
 * window from the first filled week to the end chosen by WindowEnd; that window bounds the
 * holiday, Sunday, earning and deduction totals. Each query is read once into maps keyed by
 * employee id and then by date or upper-cased description, and the per-employee loop only looks
 * values up in those maps. The council setup maps column names such as CL or PF to types, and its
 * HOL rows become extra columns.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;
using TeldeFen.Engine;
using TeldeFen.Store;

namespace TeldeFen.Core.Statutory;

/// <summary>
/// The bargaining council weekly wage return: up to five pay weeks in a
/// date range and, for each employee, the hours each week and the levy
/// and fund columns drawn from the payroll detail. Read-only.
/// </summary>
public static class FbcReturn
{
    /// <summary>
    /// Builds the return for the pay dates recorded between
    /// <paramref name="from"/> and <paramref name="to"/>.
    /// </summary>
    public static FbcFigures For(CompanyStore store, DateOnly from, DateOnly to)
    {
        ArgumentNullException.ThrowIfNull(store);

        // The pay dates recorded in the range. None recorded means no
        // figures.
        var entries = ReadPayDates(store, from, to);
        // With no pay dates WeekLadder returns five nulls; nothing reads them because the empty
        // case returns below.
        var weeks = WeekLadder(entries);

        // Setup is read ahead of both early returns so even an empty return carries the weekly
        // hours text and the extra column names.
        List<string> setup = ReadSetup(
            store, out Dictionary<string, List<string>> typesByName,
            out string weeklyHours);
        // The HOURS setup code becomes every row's MaxHours; text that does not parse as an
        // invariant number gives 0.
        decimal weeklyMax = decimal.TryParse(
            weeklyHours, NumberStyles.Number,
            CultureInfo.InvariantCulture, out decimal parsedMax)
                ? parsedMax : 0m;
        // This check must stay ahead of windowStart, which dereferences weeks[0] and would throw
        // on an empty ladder.
        if (entries.Count == 0)
        {
            return new FbcFigures
            {
                WeeklyHours = weeklyHours,
                ExtraColumnNames = setup,
            };
        }

        // ReadPayDates orders dates ascending, so weeks[0] is the earliest recorded pay date in
        // the range.
        var windowStart = weeks[0]!.Value;
        var windowEnd = WindowEnd(weeks);
        // Staff are chosen against the window end only, so someone terminated before it is left
        // out even if paid in earlier weeks.
        var staff = ReadEmployees(store, windowEnd);
        if (staff.Count == 0)
        {
            // With dates but no staff, the week dates are still reported with empty slots dropped,
            // and no rows or totals are set.
            return new FbcFigures
            {
                WeekDates = weeks.Where(w => w is not null)
                    .Select(w => w!.Value).ToList(),
                WeeklyHours = weeklyHours,
                ExtraColumnNames = setup,
            };
        }

        // The hours by classification and day, and the four column
        // totals by employee, each one pass over the store.
        var hourly = ReadGrouped(store,
            "SELECT d.employee_id, d.pay_date, d.rate, SUM(d.quantity) "
            + HourWhere("HOURLY", true)
            + " GROUP BY d.employee_id, d.pay_date, d.rate ORDER BY d.pay_date, MIN(d.id)");
        // Overtime is matched on classification alone and selects 0 as the rate, so its rate is
        // never used. Like the hourly query it has no date bound; the loop only looks up the week
        // dates.
        var overtime = ReadGrouped(store,
            "SELECT d.employee_id, d.pay_date, 0, SUM(d.quantity) "
            + HourWhere("OT1", false)
            + " GROUP BY d.employee_id, d.pay_date ORDER BY d.pay_date");
        // Public holiday hours are keyed by day and later added into the normal hours of the
        // matching week.
        var holiday = ReadTotals(store,
            "SELECT d.employee_id, d.pay_date, SUM(d.quantity) "
            + HourWhere("PH", true)
            + "AND d.pay_date BETWEEN $lo AND $hi "
            + "GROUP BY d.employee_id, d.pay_date",
            windowStart, windowEnd);
        // Sunday hours are grouped by employee only, under an empty key, which SumOf(sunday, id,
        // null) reaches through DateKey of an empty string.
        var sunday = ReadTotals(store,
            "SELECT d.employee_id, '', SUM(d.quantity) "
            + HourWhere("OT2", true)
            + "AND d.pay_date BETWEEN $lo AND $hi "
            + "GROUP BY d.employee_id",
            windowStart, windowEnd);
        // Earnings and deductions are keyed by upper-cased, trimmed description so Sum and SumOne
        // can look them up by setup type, which they trim and upper-case the same way.
        var earnings = ReadTotals(store,
            "SELECT d.employee_id, "
            + "COALESCE(upper(trim(d.description)),''), SUM(d.total) "
            + "FROM payroll_detail_earning d "
            + "WHERE d.pay_date BETWEEN $lo AND $hi "
            + "GROUP BY d.employee_id, upper(trim(d.description))",
            windowStart, windowEnd);
        var deductions = ReadTotals(store,
            "SELECT d.employee_id, "
            + "COALESCE(upper(trim(d.description)),''), SUM(d.total) "
            + "FROM payroll_detail_deduction d "
            + "WHERE d.pay_date BETWEEN $lo AND $hi "
            + "GROUP BY d.employee_id, upper(trim(d.description))",
            windowStart, windowEnd);

        var rows = new List<FbcEmployeeRow>();
        decimal councilLevies = 0m, agencyFees = 0m, leavePay = 0m,
                holidayBonus = 0m, death = 0m, fsbs = 0m, disputeLevy = 0m;
        // Every extra column starts at zero so the += in the loop always finds its key.
        var extraTotals = setup.ToDictionary(t => t, _ => 0m);
        int bargainingFeeCount = 0;

        // Each selected employee gets a row even with no payroll lines; a missing map entry reads
        // as zero.
        foreach (var (id, lastName, firstName, sex, grade, identityNumber,
                      children, join, term, bargain) in staff)
        {
            // Slots follow the ladder positions, so a week with no date stays 0 in both arrays.
            var overtimeForWeek = new decimal[5];
            var normalForWeek = new decimal[5];
            // rate carries across weeks and is replaced in each week that has hourly lines, so the
            // last such week wins; hourly lines in weeks 1 and 3 leave week 3's rate.
            decimal rate = 0m;

            for (int i = 0; i < 5; i++)
            {
                if (weeks[i] is null)
                {
                    continue; // no pay date for this week
                }
                // The ISO text matches the map keys, which DateKey cut to their date part.
                string date = Format(weeks[i]!.Value);
                overtimeForWeek[i] = Money.Round2(SumOf(overtime, id, date));
                // weekHours adds every rate group of the day, while FirstRate gives the rate of
                // the group listed first, ordered by its earliest line id.
                decimal weekHours = SumOf(hourly, id, date);
                if (HasRow(hourly, id, date))
                {
                    rate = FirstRate(hourly, id, date);
                }
                // Normal hours are the hourly-classified hours plus that day's public holiday
                // hours; 40 hourly and 8 holiday give 48.
                normalForWeek[i] = Money.Round2(weekHours
                    + SumOf(holiday, id, date));
            }

            decimal sundayForRow = Money.Round2(SumOf(sunday, id, null));

            // dateForName sums only deductions, over every type the setup lists under the given
            // name.
            decimal dateForName(string name) => Money.Round2(
                Sum(deductions, id, typesByName, name));
            // The council levy column is twice the summed CL deductions; 12.50 deducted gives
            // 25.00.
            decimal councilLevy = Money.Round2(dateForName("CL") * 2m);
            decimal agency = Money.Round2(dateForName("AF"));
            decimal leave = Money.Round2(Sum(earnings, id, typesByName, "LP"));
            decimal bonus = Money.Round2(
                Sum(earnings, id, typesByName, "HBF"));
            // These columns add both deduction and earning lines of their setup types, so a type
            // booked on either side counts.
            decimal deathAndDisability = Money.Round2(
                Sum(deductions, id, typesByName, "DAD")
                + Sum(earnings, id, typesByName, "DAD"));
            decimal furnmedSick = Money.Round2(
                Sum(earnings, id, typesByName, "FSBS"));
            decimal dispute = Money.Round2(
                Sum(deductions, id, typesByName, "SLR")
                + Sum(earnings, id, typesByName, "SLR"));
            decimal providentFund = Money.Round2(
                Sum(deductions, id, typesByName, "PF")
                + Sum(earnings, id, typesByName, "PF"));
            decimal additionalProvident = Money.Round2(
                Sum(deductions, id, typesByName, "APF")
                + Sum(earnings, id, typesByName, "APF"));

            var extras = new Dictionary<string, decimal>();
            foreach (string extra in setup)
            {
                // An extra column takes its HOL type's deduction total and falls back to earnings
                // only when that total is exactly zero; the two are never added.
                decimal value = SumOne(deductions, id, extra);
                decimal amount = Money.Round2(value != 0m
                    ? value : SumOne(earnings, id, extra));
                extras[extra] = amount;
                extraTotals[extra] += amount;
            }

            rows.Add(new FbcEmployeeRow
            {
                LastName = lastName,
                FirstName = firstName,
                Gender = sex,
                Grade = grade,
                IdentityNumber = identityNumber,
                Dependants = children,
                DateJoined = join,
                DateTerminated = term,
                OvertimeHours = overtimeForWeek,
                NormalHours = normalForWeek,
                MaxHours = weeklyMax,
                SundayHours = sundayForRow,
                HourlyRate = Money.Round2(rate),
                CouncilLevies = councilLevy,
                AgencyFees = agency,
                LeavePayFund = leave,
                HolidayBonusFund = bonus,
                DeathAndDisability = deathAndDisability,
                FurnmedSick = furnmedSick,
                DisputeLevy = dispute,
                ProvidentFund = providentFund,
                AdditionalProvident = additionalProvident,
                BargainingFee = bargain,
                Extra = extras,
            });
            // Only these seven columns and the extras feed the totals; hours, rate and both
            // provident columns appear per row only.
            councilLevies += councilLevy;
            agencyFees += agency;
            leavePay += leave;
            holidayBonus += bonus;
            death += deathAndDisability;
            fsbs += furnmedSick;
            disputeLevy += dispute;
            // bargain is the employee's bargaining_fee flag, so this counts flagged employees
            // rather than adding an amount.
            if (bargain)
            {
                bargainingFeeCount++;
            }
        }

        councilLevies = Money.Round2(councilLevies);
        agencyFees = Money.Round2(agencyFees);
        leavePay = Money.Round2(leavePay);
        holidayBonus = Money.Round2(holidayBonus);
        death = Money.Round2(death);
        fsbs = Money.Round2(fsbs);
        disputeLevy = Money.Round2(disputeLevy);
        // ToList copies the keys so the dictionary can be written while the loop runs.
        foreach (string extra in extraTotals.Keys.ToList())
        {
            extraTotals[extra] = Money.Round2(extraTotals[extra]);
        }
        // The grand total adds the seven rounded column totals and every rounded extra total.
        decimal grandTotal = Money.Round2(
            councilLevies + agencyFees + leavePay + holidayBonus + death
            + fsbs + disputeLevy + extraTotals.Values.Sum());

        // Null slots are dropped, so with three pay dates the list reads first, second, third,
        // second.
        return new FbcFigures
        {
            WeekDates = weeks.Where(w => w is not null).Select(w => w!.Value).ToList(),
            WeeklyHours = weeklyHours,
            ExtraColumnNames = setup,
            Employees = rows,
            CouncilLeviesTotal = councilLevies,
            AgencyFeesTotal = agencyFees,
            LeavePayFundTotal = leavePay,
            HolidayBonusFundTotal = holidayBonus,
            DeathAndDisabilityTotal = death,
            FurnmedSickTotal = fsbs,
            DisputeLevyTotal = disputeLevy,
            ExtraTotals = extraTotals,
            BargainingFeeEmployeeCount = bargainingFeeCount,
            GrandTotal = grandTotal,
        };
    }

    /// <summary>
    /// The five weeks of the return, filled from the recorded pay dates.
    /// A week with no date is left null, and its column of the return
    /// stays blank.
    /// </summary>
    private static DateOnly?[] WeekLadder(IReadOnlyList<DateOnly> entries)
    {
        // The first four pay dates fill the first four weeks. The fifth
        // week takes the fifth date; with exactly three dates it repeats
        // the second; otherwise it stays null.
        var weeks = new DateOnly?[5];
        // Dates A, B, C give A, B, C, null, B; four dates give A to D and null; six give A to E
        // and the sixth is ignored.
        for (int i = 0; i < 4 && i < entries.Count; i++)
        {
            weeks[i] = entries[i];
        }
        weeks[4] = entries.Count switch
        {
            >= 5 => entries[4],
            3 => entries[1],
            _ => null,
        };
        return weeks;
    }

    /// <summary>
    /// The last date the totals are read up to: the fifth week when all
    /// of the first four are filled and a fifth is recorded, else the
    /// last of the leading filled weeks.
    /// </summary>
    private static DateOnly WindowEnd(DateOnly?[] weeks)
    {
        // Assumes weeks[0] is set; the caller only gets here after checking that pay dates exist.
        if (weeks[2] is not null)
        {
            if (weeks[3] is not null)
            {
                // With exactly four dates weeks[4] is null, so the fourth date ends the window.
                return weeks[4] ?? weeks[3]!.Value;     // weeks[4] is W5 or null
            }
            // With three dates weeks[4] repeats the second date, which already lies inside the
            // window, so it is ignored here.
            return weeks[2]!.Value;                      // 3 weeks: W3 is the last
        }
        if (weeks[1] is not null)
        {
            return weeks[1]!.Value;                      // 2 weeks: W2 is the last
        }
        return weeks[0]!.Value;                          // 1 week: W1 is the last
    }
    /// <summary>
    /// DISTINCT and ORDER BY give each pay date once, ascending, which WeekLadder and windowStart
    /// rely on.
    /// </summary>
    private static List<DateOnly> ReadPayDates(CompanyStore store, DateOnly from, DateOnly to)
    {
        using var cmd = store.Connection.CreateCommand();

        cmd.CommandText = @"
SELECT DISTINCT pay_date FROM pay_date
WHERE pay_date >= $from AND pay_date <= $to
ORDER BY pay_date";
        cmd.Parameters.AddWithValue("$from", Format(from));
        cmd.Parameters.AddWithValue("$to", Format(to));

        var entries = new List<DateOnly>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Parse throws FormatException when the stored text does not start with a yyyy-MM-dd
            // date.
            entries.Add(Parse(reader.GetString(0)));
        }
        return entries;
    }

    /// <summary>
    /// The council setup: its types by upper-cased setup name, the weekly
    /// hours (the code of the first HOURS row), and the types of the HOL
    /// rows, in setup order, as the extra columns.
    /// </summary>
    private static List<string> ReadSetup(CompanyStore store,
        out Dictionary<string, List<string>> typesByName,
        out string weeklyHours)
    {
        typesByName = new Dictionary<string, List<string>>();
        var extras = new List<string>();
        weeklyHours = string.Empty;
        using var cmd = store.Connection.CreateCommand();
        cmd.CommandText =
            "SELECT upper(trim(name)), code, type FROM bargaining_council_setup " +
            "ORDER BY legacy_order, id";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            string name = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
            string type = reader.IsDBNull(2) ? string.Empty : reader.GetString(2).Trim();
            // Only the first HOURS row in setup order sets the weekly hours; later HOURS rows are
            // still listed in typesByName.
            if (name == "HOURS" && weeklyHours.Length == 0)
            {
                weeklyHours = reader.IsDBNull(1) ? string.Empty : reader.GetString(1).Trim();
            }
            // A name may have several rows; their types accumulate in setup order, and a HOL type
            // is also listed here.
            if (!typesByName.TryGetValue(name, out var types))
            {
                typesByName[name] = types = new List<string>();
            }
            types.Add(type);
            if (name == "HOL")
            {
                extras.Add(type);
            }
        }
        return extras;
    }

    /// <summary>The staff joined on or before the end date and not
    /// terminated before it, ordered by surname, first name and employee
    /// id.</summary>
    private static List<(long Id, string LastName, string FirstName, string Gender, string Grade,
            string IdentityNumber, int Children, DateOnly? Join, DateOnly? Term, bool Bargain)>
        ReadEmployees(CompanyStore store, DateOnly end)
    {
        using var cmd = store.Connection.CreateCommand();
        // Dates are compared as ISO text; a null date_joined fails the comparison, so that
        // employee is left out.
        cmd.CommandText =
            "SELECT id, last_name, first_name, sex, grade, identity_number, number_of_children, " +
            "       date_joined, date_terminated, bargaining_fee " +
            "FROM employee WHERE date_joined <= $end " +
            "AND (date_terminated IS NULL OR date_terminated >= $end) " +
            "ORDER BY last_name, first_name, id";
        cmd.Parameters.AddWithValue("$end", Format(end));
        var staff = new List<(long, string, string, string, string, string, int,
            DateOnly?, DateOnly?, bool)>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Gender keeps only the first character of sex; a null number_of_children reads as 0
            // and a null bargaining_fee as false.
            staff.Add((
                reader.GetInt64(0),
                Text(reader, 1),
                Text(reader, 2),
                Text(reader, 3).Length > 0 ? Text(reader, 3)[..1] : string.Empty,
                Text(reader, 4),
                Text(reader, 5),
                reader.IsDBNull(6) ? 0 : Convert.ToInt32(reader.GetValue(6), CultureInfo.InvariantCulture),
                reader.IsDBNull(7) ? null : Parse(reader.GetString(7)),
                reader.IsDBNull(8) ? null : Parse(reader.GetString(8)),
                !reader.IsDBNull(9) && reader.GetInt64(9) != 0));
        }
        return staff;
    }

    /// <summary>
    /// The FROM and WHERE tail that picks the earning lines of one
    /// classification, optionally also matching the earning type by its
    /// type or description.
    /// </summary>
    private static string HourWhere(string classification, bool codeAndType)
        => "FROM payroll_detail_earning d "
           + "WHERE EXISTS (SELECT 1 FROM earning_type t WHERE t.code = d.irp5_code"
           + (codeAndType
               ? " AND (upper(trim(t.type)) = upper(trim(d.description))"
                 + " OR upper(trim(t.description)) = upper(trim(d.description)))"
               : string.Empty)
           + $" AND upper(trim(t.classification)) = '{classification}') ";

    /// <summary>
    /// Sums rows grouped by employee id then by a nullable date,
    /// the result an employee-keyed map of value-per-date maps.
    /// </summary>
    private static Dictionary<long, Dictionary<string, (decimal Sum, decimal Rate, int Seen)>> ReadGrouped(
        CompanyStore store, string sql)
    {
        // Rows with the same employee and date key are merged: sums add, Rate keeps the first
        // row's, Seen counts rows; rates 20 then 25 on one day give 20.
        using var cmd = store.Connection.CreateCommand();
        cmd.CommandText = sql;
        var result = new Dictionary<long, Dictionary<string, (decimal Sum, decimal Rate, int Seen)>>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            long id = reader.GetInt64(0);
            // DateKey folds a date-time into its date so rows stored with a time part land on the
            // week date's key.
            string date = reader.IsDBNull(1) ? string.Empty : DateKey(reader.GetString(1));
            decimal rate = reader.IsDBNull(2) ? 0m
                : Convert.ToDecimal(reader.GetValue(2), CultureInfo.InvariantCulture);
            decimal value = Convert.ToDecimal(reader.GetValue(3), CultureInfo.InvariantCulture);
            if (!result.TryGetValue(id, out var byDate))
            {
                result[id] = byDate = new Dictionary<string, (decimal, decimal, int)>();
            }
            // A missing key leaves current at its default with Seen 0, which lets the first row
            // set the rate.
            byDate.TryGetValue(date, out var current);
            byDate[date] = (current.Sum + value, current.Seen == 0 ? rate : current.Rate,
                current.Seen + 1);
        }
        return result;
    }

    /// <summary>
    /// Binds the window as $lo and $hi; rows that share employee and key are added together.
    /// </summary>
    private static Dictionary<long, Dictionary<string, decimal>> ReadTotals(CompanyStore store,
        string sql, DateOnly lo, DateOnly hi)
    {
        using var cmd = store.Connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("$lo", Format(lo));
        cmd.Parameters.AddWithValue("$hi", Format(hi));
        var result = new Dictionary<long, Dictionary<string, decimal>>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            long id = reader.GetInt64(0);
            string key = reader.IsDBNull(1) ? string.Empty : DateKey(reader.GetString(1));
            decimal total = Convert.ToDecimal(reader.GetValue(2), CultureInfo.InvariantCulture);
            if (!result.TryGetValue(id, out var byKey))
            {
                result[id] = byKey = new Dictionary<string, decimal>();
            }
            byKey[key] = (byKey.TryGetValue(key, out var current) ? current : 0m) + total;
        }
        return result;
    }

    /// <summary>A stored date-time trimmed to its date part; any other
    /// text is returned as it is.</summary>
    private static string DateKey(string raw) => raw.Length >= 10 && raw[4] == '-'
        ? raw[..10] : raw;

    private static decimal SumOf(Dictionary<long, Dictionary<string, (decimal Sum, decimal Rate, int Seen)>> data,
        long id, string key)
        => data.TryGetValue(id, out var byDate)
           && byDate.TryGetValue(key, out var v) ? v.Sum : 0m;

    private static bool HasRow(Dictionary<long, Dictionary<string, (decimal Sum, decimal Rate, int Seen)>> data,
        long id, string key)
        => data.TryGetValue(id, out var byDate) && byDate.ContainsKey(key);

    private static decimal FirstRate(Dictionary<long, Dictionary<string, (decimal Sum, decimal Rate, int Seen)>> data,
        long id, string key)
        => data.TryGetValue(id, out var byDate)
           && byDate.TryGetValue(key, out var v) ? v.Rate : 0m;

    /// <summary>
    /// A null key becomes the empty key under which the Sunday totals are stored.
    /// </summary>
    private static decimal SumOf(Dictionary<long, Dictionary<string, decimal>> data,
        long id, string? key)
        => data.TryGetValue(id, out var byKey)
           && byKey.TryGetValue(DateKey(key ?? string.Empty), out var v) ? v : 0m;

    /// <summary>
    /// Returns 0 when the setup has no such name or the employee has no lines; otherwise adds the
    /// totals of every listed type the employee has.
    /// </summary>
    private static decimal Sum(Dictionary<long, Dictionary<string, decimal>> data,
        long id, Dictionary<string, List<string>> typesByName, string name)
    {
        if (!typesByName.TryGetValue(name, out var types)
            || !data.TryGetValue(id, out var byKey))
        {
            return 0m;
        }
        decimal total = 0m;
        foreach (string type in types)
        {
            if (byKey.TryGetValue(type.Trim().ToUpperInvariant(), out var v))
            {
                total += v;
            }
        }
        return total;
    }

    /// <summary>
    /// Looks up one type directly, without the setup, as the HOL extra columns need.
    /// </summary>
    private static decimal SumOne(Dictionary<long, Dictionary<string, decimal>> data,
        long id, string type)
        => data.TryGetValue(id, out var byKey)
           && byKey.TryGetValue(type.Trim().ToUpperInvariant(), out var v) ? v : 0m;

    /// <summary>
    /// Non-text values, such as a numeric grade, come back through ToString.
    /// </summary>
    private static string Text(IDataRecord reader, int index)
        => reader.IsDBNull(index) ? string.Empty : reader.GetValue(index)?.ToString() ?? string.Empty;

    private static string Format(DateOnly date)
        => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Only the first ten characters are parsed, so a stored date-time yields its date; other text
    /// throws FormatException.
    /// </summary>
    private static DateOnly Parse(string text)
        => DateOnly.ParseExact(text.AsSpan(0, Math.Min(10, text.Length)), "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None);
}
