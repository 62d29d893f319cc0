using TeldeFen.Store;

namespace TeldeFen.Core.Statutory.BargainingCouncils;

/// <summary>
/// The furniture provident-fund return: a thin entry point over <see cref="FbcReturn"/> so callers read
/// <c>FbcProvident.For</c> beside <c>FbcDeductions.For</c>.
/// </summary>
public static class FbcProvident
{
    /// <summary>Produces the provident-fund figures for a pay-date range.</summary>
    /// <param name="store">The company store.</param>
    /// <param name="from">Inclusive start date.</param>
    /// <param name="to">Inclusive end date.</param>
    public static FbcFigures For(CompanyStore store, DateOnly from, DateOnly to)
        => FbcReturn.For(store, from, to);
}
