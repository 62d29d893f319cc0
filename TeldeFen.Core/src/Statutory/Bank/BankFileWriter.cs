/*
 * Each bank writer pairs a label with a Render delegate that turns one header and a list of payees
 * into the file's text. BankLayout supplies the shared invariant-culture formatting helpers for
 * dates, times and zero-padded amounts.
 */
namespace TeldeFen.Core.Statutory.Bank;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using TeldeFen.Engine;

public sealed record BankFilePayee(
    string EmployeeNumber,
    string FullName,
    string AccountNumber,
    string BranchCode,
    decimal Amount,
    string FirstName = "",
    string LastName = "",
    string AccountHolderName = "",
    string AccountType = "");

public sealed record BankFileHeader(
    DateOnly PayDate,
    string CompanyAccountNumber,
    string CompanyBranchCode,
    string Trailer,
    string Description);

public sealed record BankFileWriter(
    string Bank,
    string Variant,
    string Extension,
    Func<BankFileHeader, IReadOnlyList<BankFilePayee>, string> Render)
{
    public string Label => $"{Bank} - {Variant}";
}

internal static class BankLayout
{
    public const string PaymentMethodBankTransfer = "BANK TRANSFER";

    /// <summary>
    /// Strips only space characters, leaving tabs and other whitespace at either end.
    /// </summary>
    public static string Trim(string value) => value.Trim(' ');

    /// <summary>
    /// The amount is rounded by Money.Round2, written with two decimals, and has its point removed,
    /// so 12.5 becomes "1250" and then "00001250" at width 8. Longer results are not cut down to
    /// the width.
    /// </summary>
    public static string ZeroFilledAmount(decimal amount, int width) =>
        Money.Round2(amount)
            .ToString("0.00", CultureInfo.InvariantCulture)
            .Replace(".", string.Empty, StringComparison.Ordinal)
            .PadLeft(width, '0');

    public static string SendDate(DateTime timestamp) => timestamp.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Gives eight digits, with the seconds written twice, so 14:05:09 becomes "14050909".
    /// </summary>
    public static string CreationTime(DateTime timestamp) =>
        timestamp.ToString("HHmmss", CultureInfo.InvariantCulture) + timestamp.Second.ToString("00", CultureInfo.InvariantCulture);
}
