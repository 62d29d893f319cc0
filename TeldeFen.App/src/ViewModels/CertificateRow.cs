namespace TeldeFen.App.ViewModels;

/// <summary>
/// One grid row of the certificate hub: an employee, plus the certificate this
/// year holds, or enough detail to create and print one.
/// </summary>
/// <param name="EmployeeId">The employee's master-table rowid, handed back on print.</param>
/// <param name="EmployeeNumber">The employee number, worded as the employee knows it.</param>
/// <param name="FullName">The employee's full name.</param>
/// <param name="Kind">The certificate kind: <c>irp5</c> or <c>it3a</c>.</param>
/// <param name="CertificateNumber">The slip's number; <c>0</c> when none exists yet.</param>
/// <param name="Gross">The certificate's gross remuneration (<c>m3618</c>); <c>0.00</c> when none exists yet.</param>
/// <param name="Paye">The certificate's PAYE raised (<c>m3810</c>); <c>0.00</c> when none exists yet.</param>
/// <param name="CodesCount">How many source codes the certificate carries; <c>0</c> when none exists yet.</param>
/// <param name="Final">True once the certificate is final.</param>
/// <param name="Warnings">The certificate's warning lines; empty when none exists yet or none was raised.</param>
public sealed record CertificateRow(
    long EmployeeId,
    string EmployeeNumber,
    string FullName,
    string Kind,
    long CertificateNumber,
    decimal Gross,
    decimal Paye,
    int CodesCount,
    bool Final,
    IReadOnlyList<string> Warnings)
{
    /// <summary>The kind, worded the way a payroll clerk says it: <c>IRP5</c> or <c>IT3(a) 02</c>.</summary>
    public string KindText => Kind == "it3a" ? "IT3(a) 02" : "IRP5";

    /// <summary>The gross, two decimals.</summary>
    public string GrossText => Gross.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The PAYE, two decimals.</summary>
    public string PayeText => Paye.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Every warning the certificate carries, joined for a single cell.</summary>
    public string WarningsText => string.Join("; ", Warnings);
}
