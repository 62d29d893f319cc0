using System.Globalization;
using TeldeFen.Core;
using TeldeFen.Engine;
using TeldeFen.Store;
using TeldeFen.TaxRules;

namespace TeldeFen.Tests.Core;

/// <summary>
/// Company files for tests, built the way the importer and the program leave them: one company row,
/// a monthly pay cycle (id 1), the SARS 2026 tax rules in <c>tax_rules</c>, a UIF-flagged BASIC
/// SALARY earning type and a before-tax PENSION deduction type; pay dates through
/// <see cref="PayDates.Add"/>; employees with their template lines.
/// </summary>
public static class CompanyFiles
{
    /// <summary>SARS tax year 2026 (1 March 2025 - 28 February 2026).</summary>
    public static TaxRulesFile Rules2026 { get; } = new(
        TaxRulesFile.CurrentSchemaVersion, 2026,
        [
            new TaxBracket(0m, 237100m, 0m, 18m),
            new TaxBracket(237101m, 370500m, 42678m, 26m),
            new TaxBracket(370501m, 512800m, 77362m, 31m),
            new TaxBracket(512801m, 673000m, 121475m, 36m),
            new TaxBracket(673001m, 857900m, 179147m, 39m),
            new TaxBracket(857901m, 1817000m, 251258m, 41m),
            new TaxBracket(1817001m, 999_999_999m, 644489m, 45m),
        ],
        17235m, 9444m, 3145m, 95750m, 148217m, 165689m, 364m, 246m, 17712m, 27.5m, 350000m);

    /// <summary>A fresh empty folder under the temp directory.</summary>
    public static string NewFolder() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "teldefen-tests", Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>Creates <c>company.db</c> in <paramref name="folder"/> (a new temp folder when null).</summary>
    public static CompanyStore Create(string? folder = null)
    {
        var store = CompanyStore.Open(Path.Combine(folder ?? NewFolder(), "company.db"));
        Exec(store, """
            INSERT INTO company (id, name, tax_reference_number, uif_registration_no, contact1, telephone_number,
                                 physical_address, physical_postal_code)
            VALUES (1, 'Fen Traders', '7000000007', 'U1234567/8', 'Pat', '0215550000', '1 Main Road, Cape Town', '8001');
            INSERT INTO pay_cycle (id, type, description, periods_per_annum) VALUES (1, 'Monthly', 'Monthly', 12);
            INSERT INTO earning_type (description, code, type, is_uif, is_sdl) VALUES ('BASIC SALARY', 3601, 'Salary', 1, 1);
            INSERT INTO deduction_type (description, code, type, pre_tax) VALUES ('PENSION', 4001, 'Pension', 1);
            """);
        TaxTablesStore.Save(store, Rules2026);
        return store;
    }

    /// <summary>A pay date on the monthly cycle, added as the pay-date screen adds it.</summary>
    public static long PayDate(CompanyStore store, DateOnly date) =>
        PayDates.Add(store, 1, date, date.ToString("yyyy-MM", CultureInfo.InvariantCulture));

    /// <summary>An employee on the monthly cycle with a taxable BASIC SALARY template line and, when
    /// <paramref name="pension"/> is not zero, a before-tax PENSION (4001) line.</summary>
    public static long Employee(CompanyStore store, string number, decimal salary, decimal pension = 0m,
        string born = "1985-06-15", string joined = "2020-01-01")
    {
        Exec(store, """
            INSERT INTO employee (employee_number, first_name, last_name, date_of_birth, date_joined, pay_cycle_id,
                                  identity_number, nature_of_person, status, income_tax_number)
            VALUES ($n, 'Sam', 'Fen' || $n, $born, $joined, 1, '8506155000083', 'A', 'Active', '0123456789');
            INSERT INTO employee_earning (employee_id, earnings_type, e_unit, e_times, e_taxable, e_pnt_taxable,
                                          show_on_paysheet, irp5_code, frequency)
            VALUES (last_insert_rowid(), 'BASIC SALARY', $salary, 1, 1, 100, 1, 3601, 'R');
            """, ("$n", number), ("$born", born), ("$joined", joined), ("$salary", salary));
        var id = (long)Scalar(store, "SELECT id FROM employee WHERE employee_number = $n", ("$n", number))!;
        if (pension != 0m)
        {
            Exec(store, """
                INSERT INTO employee_deduction (employee_id, deduction_type, d_unit, d_times, before_tax,
                                                show_on_paysheet, irp5_code, frequency)
                VALUES ($e, 'PENSION', $p, 1, 1, 1, 4001, 'R')
                """, ("$e", id), ("$p", pension));
        }

        return id;
    }

    public static void Exec(CompanyStore store, string sql, params (string Name, object? Value)[] args)
    {
        using var command = store.Connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in args)
        {
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        command.ExecuteNonQuery();
    }

    public static object? Scalar(CompanyStore store, string sql, params (string Name, object? Value)[] args)
    {
        using var command = store.Connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in args)
        {
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        return command.ExecuteScalar();
    }

    /// <summary>A money scalar; NULL reads as zero.</summary>
    public static decimal Money(CompanyStore store, string sql, params (string Name, object? Value)[] args) =>
        Scalar(store, sql, args) is { } value and not DBNull ? Convert.ToDecimal(value, CultureInfo.InvariantCulture) : 0m;
}
