using System.Text;

namespace TeldeFen.Core.Statutory.Bank;

/// <summary>
/// The fixed-width <b>ABSA</b> file, one record plus CR LF per employee:
///
/// <code>
///  employee number, right-aligned, space-padded                 16
///  name, see BankFiles.AbsaPaddedFullName, then one space
///  account number zero-filled to 13                             13
///  fourteen spaces                                              14
///  trimmed branch code followed by "000"
///  amount zero-filled to 8                                       8
///  four spaces                                                   4
///  trailer, right-aligned to width 6                             6
/// </code>
///
/// No declaration record and no totals line: the file is a straight run of fixed-width lines ended with CR LF.
/// </summary>
public static class AbsaFixedWriter
{
    /// <summary>Writes the ABSA fixed-width content for the given employees and options.</summary>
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
            // Checked before building the line, so a bad branch code stops the whole file rather
            // than producing a partial one.
            BankFiles.CheckBranchCode(employee);

            // Employee number, right-aligned in 16 columns.
            string record = BankLayout.Trim(employee.EmployeeNumber).PadLeft(16, ' ');

            // Padded name, then one space.
            record += BankFiles.AbsaPaddedFullName(employee, csv: false) + " ";

            // Zero-filled account number, fourteen spaces.
            record += BankLayout.Trim(employee.BankAccountNumber).PadLeft(13, '0') + new string(' ', 14);

            // Branch code followed by "000".
            record += BankLayout.Trim(employee.BankBranchCode) + "000";

            // Eight-digit zero-filled amount, then four spaces.
            record += BankLayout.ZeroFilledAmount(employee.Net, 8) + "    ";

            // The trailer, right-aligned to six columns.
            record += BankFiles.AbsaTrailer(options.Trailer);

            // Every record, including the last, ends with CR LF.
            record += "\r\n";
            file.Append(record);
        }
        return file.ToString();
    }
}
