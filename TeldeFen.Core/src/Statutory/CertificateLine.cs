using System.Linq;

namespace TeldeFen.Core.Statutory;

/// <summary>
/// One line per section and code; Rfi and ClearanceNumber are optional and default to null.
/// </summary>
public sealed record CertificateLine(string Section, int Code, string Description, decimal Total,
    string? Rfi = null, string? ClearanceNumber = null);

/// <summary>
/// One employee's IRP5 certificate figures for a tax year: the live described codes summed
/// from pay and its components, in the order they were earned. Period fields drive the
/// pro-rata scaling of the annual limits and credits.
/// </summary>
public sealed record CertificateTotals(int TaxYear, long EmployeeId, IReadOnlyList<CertificateLine> Lines,
    int PeriodsInYear, decimal PeriodsWorked)
{
    public IReadOnlyList<CertificateLine> Income => Section("income");
    public IReadOnlyList<CertificateLine> Gross => Section("gross");
    public IReadOnlyList<CertificateLine> Deductions => Section("deduction");
    public IReadOnlyList<CertificateLine> Tax => Section("tax");

    /// <summary>
    /// Sums every line matching both section and code, so duplicates add up; no match gives zero.
    /// </summary>
    public decimal Amount(string section, int code) =>
        Lines.Where(l => l.Section == section && l.Code == code).Sum(l => l.Total);

    /// <summary>
    /// Section names must match exactly and case-sensitively; an unknown section yields an empty
    /// list.
    /// </summary>
    private IReadOnlyList<CertificateLine> Section(string section) =>
        Lines.Where(l => l.Section == section).ToList();
}
