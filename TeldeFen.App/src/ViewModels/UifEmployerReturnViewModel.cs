using System.ComponentModel;
using System.Globalization;

namespace TeldeFen.App.ViewModels;

/// <summary>One UIF declaration month offered by the employer return chooser.</summary>
public sealed record UifMonthOption(int Year, int Month, DateOnly? LastPayDate, bool CanExport, string BlockedReason)
{
    /// <summary>The row the chooser shows: "May 2026  (last pay date 2026-05-15)".</summary>
    public string Label => LastPayDate is { } date
        ? $"{new DateOnly(Year, Month, 1):MMMM yyyy}  (last pay date {date:yyyy-MM-dd})"
        : new DateOnly(Year, Month, 1).ToString("MMMM yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// Returning Label lets a chooser with no item template show the same text.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// One employee row of the chosen declaration month, with its "included"
/// flag.
/// </summary>
public sealed class UifEmployeeRow : INotifyPropertyChanged
{
    /// <summary>
    /// New rows start included, so an employee is dropped only by an explicit untick.
    /// </summary>
    private bool _included = true;

    public UifEmployeeRow(long employeeId, string? number, string name)
    {
        EmployeeId = employeeId;
        Number = number;
        Name = name;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public long EmployeeId { get; }

    public string? Number { get; }

    public string Name { get; }

    /// <summary>Whether this employee is included; defaults to true.</summary>
    public bool Included
    {
        get => _included;
        set
        {
            // An unchanged value raises nothing, so binding echoes make no extra notifications.
            if (_included != value)
            {
                _included = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Included)));
            }
        }
    }
}

/// <summary>
/// One company of the clients chooser: its file path, name, record summary,
/// a note on why it will not bundle, and whether it is included.
/// </summary>
public sealed class UifCompanyRow : INotifyPropertyChanged
{
    /// <summary>
    /// A company starts included and leaves the consolidated export only when unticked.
    /// </summary>
    private bool _included = true;
    private string _note = string.Empty;

    public UifCompanyRow(string path, string name)
    {
        Path = path;
        Name = name;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The client company file path (no password).</summary>
    public string Path { get; }

    public string Name { get; }

    /// <summary>
    /// The row's record count summary after load. Empty until the view loads
    /// the rows.
    /// </summary>
    public string Lines { get; set; } = string.Empty;

    /// <summary>Why this company will not bundle; empty when it can.</summary>
    public string Note
    {
        get => _note;
        set
        {
            // Ordinal string compare: a note differing only in case still raises a change.
            if (_note != value)
            {
                _note = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Note)));
            }
        }
    }

    /// <summary>True: the company joins the consolidated export. Defaults to true.</summary>
    public bool Included
    {
        get => _included;
        set
        {
            if (_included != value)
            {
                _included = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Included)));
            }
        }
    }
}
