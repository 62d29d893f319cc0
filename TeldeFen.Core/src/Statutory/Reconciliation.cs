using TeldeFen.Engine;

namespace TeldeFen.Core.Statutory;

/// <summary>The P.9R-v-EMP501 reconciliation: the IRP5/IT3(a) certificates compiled (P.9R, code 4102)
/// must match the payroll's PAYE liability. Any difference means the figures do not reconcile.</summary>
public sealed record Reconciliation(
    bool CertificatesCompiled,
    /// <summary>Sum of certificates' net P.9R (A1+A2): the employees' side of the ledger.</summary>
    decimal CertificateTotal4102,
    /// <summary>Sum of the EMP501 months' PAYE liabilities: the employer's side — must agree.</summary>
    decimal MonthlyPayeLiability,
    IReadOnlyList<ReconciliationEmployeeDiff> Differences)
{
    /// <summary>
    /// Rounded to cents so sub-cent noise left over from summing many certificates does not show as
    /// a difference; e.g. 1000.004 - 1000.00 gives 0.00.
    /// </summary>
    public decimal Difference => Money.Round2(CertificateTotal4102 - MonthlyPayeLiability);
    /// <summary>
    /// An exact zero difference is not enough on its own: with no certificates compiled the
    /// comparison would be meaningless, so it never reconciles then.
    /// </summary>
    public bool Reconciles => CertificatesCompiled && Difference == 0;
}
