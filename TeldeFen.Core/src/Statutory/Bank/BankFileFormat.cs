namespace TeldeFen.Core.Statutory.Bank;

/// <summary>
/// The layouts the ABSA and Capitec bank files come in.
/// </summary>
public enum BankFileFormat
{
    /// <summary>
    /// Each of the two banks has a plain layout and a Csv layout.
    /// </summary>
    Absa,
    AbsaCsv,
    Capitec,
    CapitecCsv,
}
