using System.Linq;
using TeldeFen.Core.Statutory.BargainingCouncils;

namespace TeldeFen.App.Reports;

/// <summary>'Furniture Bargaining Council Provident Fund Report' — the bargaining-council layout of
/// <see cref="FbcReport"/> over the selected pay-date range, built from the provident-fund figures.</summary>
/// <remarks>
/// Throws <see cref="InvalidOperationException"/> if either end of the date range is missing.
/// </remarks>
[ShellReport("Reports > Bargaining Councils > FBC Provident Fund", "rptBCProvident")]
public sealed class FbcProvidentReport : ReportDocument
{
    /// <inheritdoc/>
    public override string Title => "FBC Provident Fund Report";

    /// <inheritdoc/>
    public override ReportSelections Needs => ReportSelections.DateRange;

    /// <inheritdoc/>
    public override ReportResult Build(ReportContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);

        // Both ends must be present; the range is passed on unchecked.
        if (ctx.FromDate is not { } from || ctx.ToDate is not { } to)
        {
            throw new InvalidOperationException(
                "rptBCProvident needs a from/to date range (frmReports' cmbFromDate/cmbToDate).");
        }

        var figures = FbcProvident.For(ctx.Store, from, to);
        // The layout, totals rows and period text come from the shared composition, so changes
        // there affect this report as well.
        return FbcReport.Compose(ctx, figures, from, to, Title);
    }
}
