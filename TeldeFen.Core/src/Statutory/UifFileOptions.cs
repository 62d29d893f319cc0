namespace TeldeFen.Core.Statutory;

/// <summary>The options of a UI-19 generation.</summary>
public sealed record UifFileOptions
{
    /// <summary>Live mode runs the DLL and queues the reports; off = Preview.</summary>
    public bool Live { get; init; }

    /// <summary>The submission number; blank lets the DLL assign one.</summary>
    public string DeclarationNumber { get; init; } = "";

    /// <summary>The employee import control order; No keeps wages order.</summary>
    public UifEmployeeSortOrder SortOrder { get; init; } = UifEmployeeSortOrder.EmployeeNumber;

    /// <summary>Selected employee ids — empty means "all".</summary>
    public IReadOnlyList<long> EmployeeIds { get; init; } = Array.Empty<long>();

    /// <summary>The (dead-in-practice) checkbox: carry UIF across terminated employees so a
    /// rehire's UIF is not paid twice — together with the detail-elements flag it steers
    /// BOTH the prepare-record QUERY (no rehires in the file) and the look-back (a carried
    /// employee is dropped).</summary>
    public bool CarryUifAcrossEmployees { get; init; }

    /// <summary>The "get rid of the last two characters of current unemployment insurance
    /// registration number" checkbox — OFF by default.</summary>
    public bool CutTwoTrailingCharacters { get; init; }

    /// <summary>The button 3 path: a day 10-22 pay date whose read-through was COMPLETE, but
    /// whose "last printable TOPC" is last month's last TOPC — count the rest (and the
    /// terminateds' totals) from the last company's own add-back file (VRC ADD1). OFF by
    /// default: most installations never see it, and without it the effect is the same as
    /// the complete read-through's inclusive-then-subtract sum. A no-op when the file has
    /// no IRP5 exports this month or the last TOPC is not in last month.</summary>
    public bool LegacyLastCompanyTotals { get; init; }

    /// <summary>
    /// An explicit parameterless constructor keeps new UifFileOptions() valid for callers and
    /// serializers; every flag starts off, the declaration number starts blank and the sort order
    /// starts at employee number.
    /// </summary>
    public UifFileOptions() { }
}
