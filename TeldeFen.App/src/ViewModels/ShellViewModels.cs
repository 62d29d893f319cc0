namespace TeldeFen.App.ViewModels;

using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Globalization;
using Avalonia.Threading;
using Microsoft.Data.Sqlite;
using TeldeFen.Core;
using TeldeFen.Engine;
using TeldeFen.Store;

/// <summary>
/// A pay cycle in the opened company's cycle picker -- Label is what the user reads.
/// </summary>
public sealed record PayCycleOption(long Id, string Type, string Label)
{
    /// <summary>True for a daily cycle.</summary>
    public bool Daily => string.Equals(Type, "Daily", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Id keys the pay date in queries; Date and Period are display data.
/// </summary>
public sealed record PayDateOption(long Id, DateOnly Date, string Period)
{
    /// <summary>The date is what the user picks; Period is printed beside it.</summary>
    public string Label => $"{Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}  {Period}";
}

/// <summary>
/// One selectable employee in the pay run's selection, with a tick and a muted
/// look for employees terminated or archived.
/// </summary>
public sealed class PayEmployeeRow : INotifyPropertyChanged
{
    /// <summary>
    /// Backing field so Ticked raises a change only when the value actually flips.
    /// </summary>
    private bool _ticked;

    public event PropertyChangedEventHandler? PropertyChanged;

    public required long Id { get; init; }
    public required string EmployeeNumber { get; init; }
    public required string FullName { get; init; }
    /// <summary>
    /// Archived and Terminated are init-only, so Muted never changes after the row is built and
    /// raises no notification.
    /// </summary>
    public bool Archived { get; init; }
    public bool Terminated { get; init; }

    /// <summary>True when the employee is terminated or archived.</summary>
    public bool Muted => Terminated || Archived;

    public bool Ticked
    {
        get => _ticked;
        // Equal assignments return early, so bound checkboxes do not loop on their own
        // notifications.
        set { if (_ticked == value) return; _ticked = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Ticked))); }
    }

    /// <summary>
    /// Trim drops the separator spaces when the employee number or name is empty.
    /// </summary>
    public string Label => $"{EmployeeNumber}  {FullName}".Trim();
}

/// <summary>
/// One employee-level detail row in a pay run report.
/// </summary>
public sealed record PaySelectionReportRow(long EmployeeId, string Employee, string Detail);
