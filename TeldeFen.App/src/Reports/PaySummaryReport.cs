/*
 * Builds the pay summary report: one row per earning or deduction type found in payroll_line for
 * the resolved pay dates, optionally limited to chosen employees, then three totals rows. Build
 * resolves the pay-date window, reads grouped type rows through Types, adds up earnings and
 * deductions from them, then appends net pay and a separately queried distinct employee count.
 * Types and EmployeeCount build the same parameterised filter with Names and IdClause, so both see
 * the same dates and employees. Page wraps the rows in a landscape five-column result.
 */
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace TeldeFen.App.Reports;

/// <summary>Earnings and deductions by type across the selected pay dates, with totals and net pay.</summary>
[ShellReport("Reports > Pay run > Pay Summary", "rptPaySummary")]
public sealed class PaySummaryReport : ReportDocument
{
	public override string Title => "Pay Summary";

	public override ReportSelections Needs =>
		ReportSelections.PayDates | ReportSelections.DateRange | ReportSelections.Employees;

	/// <summary>
	/// Net pay is not earnings minus deductions here; it is summed from PayRunReportWindow.NetPay
	/// for each employee on each pay date.
	/// </summary>
	public override ReportResult Build(ReportContext ctx)
	{
		ArgumentNullException.ThrowIfNull(ctx);

		var window = PayRunReportWindow.Resolve(ctx, true);
		var payDates = window.Dates;
		var rows = new List<IReadOnlyList<object?>>();
		decimal earnings = 0;
		decimal deductions = 0;
		foreach (var line in Types(ctx.Store, payDates, ctx.EmployeeIds))
		{
			// Only the exact kind "earning" counts as an earning; every other kind is added to
			// deductions.
			if (line.Kind == "earning")
				earnings += line.Total;
			else
				deductions += line.Total;

			rows.Add(new object?[] { line.Kind, line.Code, line.Description, line.Employees, line.Total });
		}

		// With no type rows, the report shows a single placeholder row and leaves out all the
		// totals rows.
		if (rows.Count == 0)
		{
			rows.Add(new object?[] { PayRunReportWindow.NoPayRunsText, null, null, null, null });
			return Page(ctx, rows, window.Period);
		}

		var net = payDates.Sum(payDate => PayRunReportWindow.EmployeesOn(ctx.Store, payDate, ctx.EmployeeIds)
			.Sum(employee => PayRunReportWindow.NetPay(ctx.Store, employee.Id, payDate)));
		// This uses its own distinct query because summing each type's Employees column would
		// count one employee once per type.
		var employees = EmployeeCount(ctx.Store, payDates, ctx.EmployeeIds);
		rows.Add(new object?[] { PayRunReportWindow.TotalsCaption, null, PayRunReportWindow.EarningsCaption, employees, earnings });
		rows.Add(new object?[] { PayRunReportWindow.TotalsCaption, null, PayRunReportWindow.DeductionsCaption, employees, deductions });
		rows.Add(new object?[] { PayRunReportWindow.TotalsCaption, null, PayRunReportWindow.NetPayCaption, employees, net });

		return Page(ctx, rows, window.Period);
	}

	private ReportResult Page(ReportContext ctx, List<IReadOnlyList<object?>> rows, string? period) => new()
	{
		Title = Title,
		CompanyName = Emp501Report.CompanyName(ctx.Store),
		Period = period,
		GeneratedOn = ctx.GeneratedOn,
		Landscape = true,
		Columns = new ReportColumn[]
		{
			new("Type", ReportColumnKind.Text),
			new("Code", ReportColumnKind.Text),
			new("Description", ReportColumnKind.Text),
			new("Employees", ReportColumnKind.Text),
			new("Total", ReportColumnKind.Money),
		},
		Rows = rows,
	};

	/// <summary>
	/// Returns an empty list without querying when there are no pay dates, since an empty IN ()
	/// list is not valid SQL.
	/// </summary>
	private static IReadOnlyList<TypeRow> Types(TeldeFen.Store.CompanyStore store,
		IReadOnlyList<DateOnly> payDates, IReadOnlyList<long>? employeeIds)
	{
		if (payDates.Count == 0)
			return Array.Empty<TypeRow>();

		var dateParameters = Names(payDates.Count, "$d");
		var employeeParameters = Names(employeeIds?.Count ?? 0, "$e");
		using var command = store.Connection.CreateCommand();
		// The IN lists hold only generated parameter names. For example, two dates and ids [7, 9]
		// give IN ($d0,$d1) AND l.employee_id IN ($e0,$e1). Rows sort earnings first, then by
		// description and code.
		command.CommandText = $"""
SELECT l.kind, l.code, l.description, COUNT(DISTINCT l.employee_id), COALESCE(SUM(l.total), 0)
FROM payroll_line l
WHERE l.pay_date IN ({string.Join(',', dateParameters)}){IdClause(employeeParameters)}
GROUP BY l.kind, l.code, l.description
ORDER BY CASE WHEN l.kind = 'earning' THEN 0 ELSE 1 END, l.description, l.code
""";
		for (var i = 0; i < payDates.Count; i++)
			Add(command, dateParameters[i], PayRunReportWindow.Iso(payDates[i]));
		// A null or empty employee list adds no parameters, and IdClause then leaves out the
		// employee filter, so every employee on those dates is included.
		for (var i = 0; i < (employeeIds?.Count ?? 0); i++)
			Add(command, employeeParameters[i], employeeIds![i]);

		using var reader = command.ExecuteReader();
		var result = new List<TypeRow>();
		while (reader.Read())
		{
			// A NULL code stays null and a NULL count becomes 0. COALESCE in the query keeps the
			// total from being NULL.
			result.Add(new(
				Text(reader, 0),
				reader.IsDBNull(1) ? null : Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture),
				Text(reader, 2),
				reader.IsDBNull(3) ? 0 : Convert.ToInt64(reader.GetValue(3), CultureInfo.InvariantCulture),
				Convert.ToDecimal(reader.GetValue(4), CultureInfo.InvariantCulture)));
		}
		return result;
	}

	private static long EmployeeCount(TeldeFen.Store.CompanyStore store,
		IReadOnlyList<DateOnly> payDates, IReadOnlyList<long>? employeeIds)
	{
		if (payDates.Count == 0)
			return 0;
		var dateParameters = Names(payDates.Count, "$d");
		var employeeParameters = Names(employeeIds?.Count ?? 0, "$e");
		using var command = store.Connection.CreateCommand();
		command.CommandText = "SELECT COUNT(DISTINCT l.employee_id)\nFROM payroll_line l\nWHERE l.pay_date IN ("
			+ string.Join(',', dateParameters) + ")" + IdClause(employeeParameters);
		for (var i = 0; i < payDates.Count; i++)
			Add(command, dateParameters[i], PayRunReportWindow.Iso(payDates[i]));
		for (var i = 0; i < (employeeIds?.Count ?? 0); i++)
			Add(command, employeeParameters[i], employeeIds![i]);
		var value = command.ExecuteScalar();
		// An empty result or a NULL scalar reads as zero employees.
		return value is null or DBNull ? 0 : Convert.ToInt64(value, CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Names(3, "$d") yields $d0, $d1, $d2. The same prefixes can be reused in both queries because
	/// each command holds its own parameters.
	/// </summary>
	private static string[] Names(int count, string prefix)
		=> Enumerable.Range(0, count).Select(i => $"{prefix}{i}").ToArray();

	private static string IdClause(string[] names)
		=> names.Length == 0 ? string.Empty : " AND l.employee_id IN (" + string.Join(',', names) + ")";

	private static void Add(DbCommand cmd, string name, object? value)
	{
		var p = cmd.CreateParameter();
		p.ParameterName = name;
		p.Value = value;
		cmd.Parameters.Add(p);
	}

	/// <summary>
	/// NULL columns read as an empty string, not null.
	/// </summary>
	private static string Text(DbDataReader reader, int ordinal)
		=> reader.IsDBNull(ordinal) ? string.Empty : reader.GetValue(ordinal)?.ToString() ?? string.Empty;

	private sealed record TypeRow(string Kind, string? Code, string Description, long Employees, decimal Total);
}
