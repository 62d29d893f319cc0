namespace TeldeFen.Core.Statutory.Bank;

/// <summary>
/// Writes a Standard Bank file for the CSV format.
/// </summary>
public static class StandardBankCsvWriter
{
    /// <summary>The same records the SSVS file gets.</summary>
    public static string Write(IReadOnlyList<StandardBankPayment> employees, StandardBankOptions options)
        => StandardBankSsvsWriter.Write(employees, options);
}
