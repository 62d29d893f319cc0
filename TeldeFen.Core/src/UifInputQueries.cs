using TeldeFen.Store;

namespace TeldeFen.Core;

/// <summary>
/// The UIF input queries for many employees of one company file: one
/// <see cref="SqlStatementCache"/> is shared, so a run over every employee prepares each
/// statement once instead of once per employee.
/// </summary>
public sealed class UifInputQueries : IDisposable
{
    private readonly SqlStatementCache _cache;

    public UifInputQueries(CompanyStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        _cache = new SqlStatementCache(store);
    }

    /// <summary>The employee's UIF input on a pay date; see <see cref="UifInputBuilder"/>.</summary>
    public UifInput ForPayDate(long employeeId, DateOnly payDate, UifRunEffectiveFlags? cocFlags = null)
        => UifInputBuilder.Build(_cache, employeeId, payDate, cocFlags);

    public void Dispose() => _cache.Dispose();
}
