/*
 * Carries the EMP501 month rows, IRP501 rows, reconciliation and ETI amounts, and derives every
 * total by summing a list on each read, so the totals follow the lists.
 */
namespace TeldeFen.Core.Statutory;

/// <summary>The EMP501 figures: monthly rows, grand totals, the IRP501 totals, the reconciliation
/// and ETI.</summary>
public sealed record Emp501Figures
{
    public IReadOnlyList<Emp501MonthRow> Months { get; init; } = Array.Empty<Emp501MonthRow>();
    public IReadOnlyList<Irp501MonthRow> Irp501Rows { get; init; } = Array.Empty<Irp501MonthRow>();
    public Reconciliation? Reconciliation { get; init; }
    public decimal EtiClaimed { get; init; }
    public decimal EtiRemainder { get; init; }

    public decimal PayeTotal => Months.Sum(m => m.PayeLiability);
    public decimal SdlTotal => Months.Sum(m => m.Sdl);
    public decimal UifTotal => Months.Sum(m => m.Uif);
    /// <summary>
    /// Sums each row's own Total rather than adding the three totals above.
    /// </summary>
    public decimal GrandTotal => Months.Sum(m => m.Total);
    public decimal Irp501GrandTotal => Irp501Rows.Sum(r => r.PayeDeducted);
}
