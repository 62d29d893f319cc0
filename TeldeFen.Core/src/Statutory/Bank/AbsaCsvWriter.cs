using System.Text;

namespace TeldeFen.Core.Statutory.Bank;

/// <summary>
/// The ABSA CSV: the same employee data as the <see cref="AbsaFixedWriter">ABSA fixed file</see>,
/// comma-separated rather than fixed-width:
///
/// <code>
/// EmployeeID , name (+ comma) , account number , branch code , "000" + amount zero-filled to 8 , trailer , CR LF
/// </code>
///
/// No declaration record and no totals line; the trailer field is written only when one is set.
/// </summary>
public static class AbsaCsvWriter
{
    /// <summary>Writes the ABSA CSV content for the given employees and options.</summary>
    /// <param name="employees">The employees drawn into the file.</param>
    /// <param name="options">The account, action date, description and trailer.</param>
    /// <exception cref="InvalidOperationException">An employee's branch code is longer than six characters.</exception>
    public static string Write(IReadOnlyList<BankFileEmployee> employees, BankFileOptions options)
    {
        ArgumentNullException.ThrowIfNull(employees);
        ArgumentNullException.ThrowIfNull(options);

        var file = new StringBuilder();
        foreach (var employee in employees)
        {
            // The same six-character branch-code rule as the fixed-width file, so both formats
            // reject the same employees.
            BankFiles.CheckBranchCode(employee);

            string record = BankLayout.Trim(employee.EmployeeNumber) + ",";
            // The name fragment carries its own trailing comma, so no separator is added here.
            record += BankFiles.AbsaPaddedFullName(employee, csv: true);        // "Name Surname,"
            record += BankLayout.Trim(employee.BankAccountNumber) + ",";
            record += BankLayout.Trim(employee.BankBranchCode) + ",";       // the whole trimmed branch code, not a fixed three
            // The "000" comes before the amount here, whereas the fixed-width file puts it after
            // the branch code.
            record += "000" + BankLayout.ZeroFilledAmount(employee.Net, 8) + ",";
            // A blank trailer leaves the field out entirely, so such rows have one field fewer.
            // When set, it is written untrimmed.
            if (BankLayout.Trim(options.Trailer).Length != 0)
                record += options.Trailer + ",";

            record += "\r\n";
            file.Append(record);
        }
        return file.ToString();
    }
}
