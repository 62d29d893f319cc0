namespace TeldeFen.Core.Statutory.Bank;

/// <summary>
/// Which of the two Standard Bank layouts a file is written in.
/// </summary>
public enum StandardBankFileFormat
{
    /// <summary>The SSVS flat file.</summary>
    Ssvs,

    /// <summary>The CSV format.</summary>
    Csv,
}
