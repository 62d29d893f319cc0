namespace TeldeFen.Core.Statutory;

/// <summary>One employee's Information-Code load: the user's template rows replaced
/// the auto codes for the tax year.</summary>
public sealed record InformationCodesEntry(
    long EmployeeId,
    string EmployeeNumber,
    long TemplateId,
    int RowsDeleted,
    decimal InsertedTotal);

/// <summary>
/// The load results for one tax year, named by the year it ends in.
/// </summary>
public sealed record InformationCodesReport(
    int EndingYear,
    DateOnly LastPayDate,
    IReadOnlyList<InformationCodesEntry> Entries);
