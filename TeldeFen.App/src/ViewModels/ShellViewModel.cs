using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using TeldeFen.Store;

namespace TeldeFen.App.ViewModels;

/// <summary>
/// The main window: employee picker, payslip view and company details.
///
/// The store opens through <see cref="OpenCompany(string)"/>, and the view is
/// all live data from the open company file.
/// </summary>
public sealed class ShellViewModel : IDisposable, INotifyPropertyChanged
{
    private string _companyName;
    private bool _showArchivedEmployees;
    private string _searchText = string.Empty;
    private UserSession _user;
    private CompanyStore _store;

    /// <summary>
    /// The passphrase company files open with, or null.
    /// </summary>
    public ShellViewModel(string passphrase = null) => Passphrase = passphrase;

    /// <summary>
    /// The passphrase <see cref="OpenCompany(string)"/> uses, if any.
    /// </summary>
    public string Passphrase { get; }
    private Action<string> _reopenHandler;
    public ObservableCollection<EmployeeRow> Employees { get; } = new();
    public ObservableCollection<EmployeeRow> FilteredEmployees { get; } = new();
    public ObservableCollection<DateOnly> PayDates { get; } = new();
    private readonly Random _tipPicker = new();

    /// <summary>
    /// Move on to another tip. Does nothing while no tip is shown.
    /// </summary>
    public void NextTip()
    {
        if (_landingTip is not null)
        {
            LandingTip = Backpics.Next(_tipPicker, _landingTip);
        }
    }

    /// <summary>
    /// Choose the first visible employee.
    /// </summary>
    public void SelectFirstEmployee() => SelectedEmployee = FilteredEmployees.FirstOrDefault();

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// True while the session writes nothing: no company file is open, or it
    /// was opened read-only.
    /// </summary>
    public bool IsReadOnly { get; private set; } = true;

    private EmployeeRow _selectedEmployee;
    private DateOnly? _selectedPayDate;
    private PayslipViewModel _payslip;
    private EmployeeDetailViewModel _employeeDetail;
    private LandingTip _landingTip;

    /// <summary>
    /// The window title: the company's name, marked when the session is
    /// read-only, or the program's name when no company is open.
    /// </summary>
    public string WindowTitle => CompanyName is null
        ? "Pay Administrator"
        : IsReadOnly ? CompanyName + " (read-only)" : CompanyName;

    public string CompanyName
    {
        get => _companyName;
        private set
        {
            if (Set(ref _companyName, value))
            {
                PropertyChanged?.Invoke(this, new(nameof(WindowTitle)));
            }
        }
    }

    public bool ShowArchivedEmployees
    {
        get => _showArchivedEmployees;
        set
        {
            if (Set(ref _showArchivedEmployees, value))
            {
                // An archived employee hidden by the toggle must not stay selected, so the
                // selection is cleared before the list is filtered.
                if (!value && _selectedEmployee is { Archived: true })
                {
                    SelectedEmployee = null;
                }

                ApplyFilter();
            }
        }
    }

    /// <summary>
    /// Counted over all employees, whether shown or not, so the label gives the number hidden by
    /// the toggle.
    /// </summary>
    public int ArchivedEmployeeCount => Employees.Count(employee => employee.Archived);

    public string ShowArchivedLabel => ArchivedEmployeeCount == 0
        ? "Show archived employees"
        : $"Show archived employees ({ArchivedEmployeeCount.ToString(CultureInfo.InvariantCulture)})";

    public string SearchText
    {
        get => _searchText;
        set
        {
            if (Set(ref _searchText, value))
            {
                ApplyFilter();
            }
        }
    }

    public EmployeeRow SelectedEmployee
    {
        get => _selectedEmployee;
        set
        {
            if (Set(ref _selectedEmployee, value))
            {
                OnEmployeeSelected();
            }
        }
    }

    public DateOnly? SelectedPayDate
    {
        get => _selectedPayDate;
        set
        {
            if (Set(ref _selectedPayDate, value))
            {
                OnPayDateSelected();
            }
        }
    }

    /// <summary>The payslip for the selected employee and pay date, or null.</summary>
    public PayslipViewModel Payslip
    {
        get => _payslip;
        private set => Set(ref _payslip, value);
    }

    /// <summary>The selected employee's full record, or null with no selection.</summary>
    public EmployeeDetailViewModel EmployeeDetail
    {
        get => _employeeDetail;
        private set
        {
            if (Set(ref _employeeDetail, value))
            {
                PropertyChanged?.Invoke(this, new(nameof(HasEmployeeDetail)));
            }
        }
    }

    public bool HasEmployeeDetail => _employeeDetail is not null;

    /// <summary>
    /// What the picker shows before anyone is selected: a tip picked when the
    /// company opens. Null when no company is open.
    /// </summary>
    public LandingTip LandingTip
    {
        get => _landingTip;
        private set
        {
            if (Set(ref _landingTip, value))
            {
                RaiseLanding();
            }
        }
    }

    public bool ShowLandingTip => _landingTip is not null && _selectedEmployee is null;

    /// <summary>Which tip shows, and of how many.</summary>
    public string LandingTipCounter => _landingTip is null
        ? string.Empty
        : $"{_landingTip.Index + 1} of {Backpics.All.Count}";

    public string LandingTipTitle => _landingTip?.Title;

    public string LandingTipBody => _landingTip?.Body ?? string.Empty;

    public bool HasLandingTipTitle => !string.IsNullOrEmpty(LandingTipTitle);

    public bool HasLandingTipBody => LandingTipBody.Length > 0;

    private void RaiseLanding()
    {
        PropertyChanged?.Invoke(this, new(nameof(LandingTip)));
        PropertyChanged?.Invoke(this, new(nameof(ShowLandingTip)));
        foreach (var property in new[]
        {
            nameof(LandingTipCounter), nameof(LandingTipTitle), nameof(LandingTipBody),
            nameof(HasLandingTipTitle), nameof(HasLandingTipBody),
        })
        {
            PropertyChanged?.Invoke(this, new(property));
        }
    }

    /// <summary>
    /// The name the session writes as, or null before anyone has signed in.
    /// </summary>
    public string Actor { get; private set; }

    /// <summary>
    /// The signed-in user's label, or null - the visible "logged in as".
    /// </summary>
    public string UserLabel => _user?.Label;

    /// <summary>
    /// The open company's store, or null when no file is open. The shell owns it.
    /// </summary>
    public CompanyStore Store => _store;

    /// <summary>
    /// Sign a user in to the open, writable session; every write is stamped as
    /// this user.
    /// </summary>
    public void SignInAs(UserSession user)
    {
        ArgumentNullException.ThrowIfNull(user);
        if (_store is null)
        {
            throw new InvalidOperationException("Sign in after opening a company file.");
        }

        // Sign-in needs a writable store, since it sets the actor on every write.
        if (IsReadOnly)
        {
            throw new InvalidOperationException(
                "A read-only session cannot be signed in; it writes nothing.");
        }

        _store.Actor = RoleGate.AuditActor(user);
        ShellSession.SignedInActor = _store.Actor;
        _user = user;
        Actor = user.UserName;
        RaiseTitleAndActor();
        PropertyChanged?.Invoke(this, new(nameof(Role)));
    }

    /// <summary>
    /// The signed-in user's role, or null outside a session.
    /// </summary>
    public UserRole? Role => _user?.Role;

    /// <summary>
    /// Whether <paramref name="menuPath"/> is on the current user's menu. With
    /// no one signed in, everything is offered.
    /// </summary>
    public bool CanOpen(string menuPath) => _user is null || RoleGate.CanSee(_user.Role, menuPath);

    /// <summary>
    /// Close the open company file and clear everything that showed it.
    /// </summary>
    public void LogoutCompany()
    {
        ForgetStore();
        Actor = null;
        _user = null;
        ShellSession.SignedInActor = null;
        IsReadOnly = true;
        CompanyName = null;
        ClearView();
        RaiseTitleAndActor();
        PropertyChanged?.Invoke(this, new(nameof(Role)));
        LoggedOut?.Invoke();
    }

    /// <summary>
    /// Raised after <see cref="LogoutCompany"/> has closed the company, so the application can
    /// bring the company picker back; nothing in the emptied window can open a company.
    /// </summary>
    public event Action LoggedOut;

    public void OpenCompany(string companyDbPath) => OpenCompany(companyDbPath, Passphrase);

    /// <summary>
    /// Opens a company file the user chose, read-only.
    /// </summary>
    public void OpenCompany(string companyDbPath, string passphrase) => OpenCompany(companyDbPath, passphrase, readOnly: true);

    /// <param name="readOnly">
    /// Open with <see cref="CompanyStore.OpenReadOnly"/> rather than
    /// <see cref="CompanyStore.Open"/>.
    /// </param>
    public void OpenCompany(string companyDbPath, string passphrase, bool readOnly)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(companyDbPath);
        // Let go of the previous company before the new store is assigned.
        ForgetStore();
        // The store has to be assigned only after ForgetStore, which disposes whatever _store
        // still holds; a null passphrase picks the overloads that take none.
        _store = readOnly
            ? passphrase is null
                ? CompanyStore.OpenReadOnly(companyDbPath)
                : CompanyStore.OpenReadOnly(companyDbPath, passphrase)
            : passphrase is null
            ? CompanyStore.Open(companyDbPath)
            : CompanyStore.Open(companyDbPath, passphrase);
        // The session is told about the store before any query runs, so anything reading
        // ShellSession.Company during the load sees this file.
        ShellSession.SetCompany(_store);
        ShellSession.ReloadEmployees = ReloadEmployees;
        IsReadOnly = readOnly;
        Actor = null;
        _user = null;
        ShellSession.SignedInActor = null;
        if (!readOnly)
        {
            // A writable session stamps writes as the shared session actor until someone signs in;
            // a read-only one keeps Actor null.
            _store.Actor = ShellSession.Actor;
            Actor = ShellSession.Actor;
        }
        // Passes the full path so the reopen check and the session compare paths the same way;
        // writable is true only for writable opens.
        ShellSession.SetCompany(Path.GetFullPath(companyDbPath), passphrase, writable: !readOnly);
        // A writable session reopens this same file when asked to.
        if (!readOnly)
        {
            // The handler captures this path and passphrase, and ForgetStore unhooks it, so only
            // the file opened last reacts to reopen requests.
            _reopenHandler = path =>
            {
                // Ordinal comparison of full paths: a path differing only in letter case counts as
                // a different file.
                if (string.Equals(
                    Path.GetFullPath(path),
                    Path.GetFullPath(companyDbPath),
                    StringComparison.Ordinal))
                {
                    // Reopening goes through OpenCompany again, which drops the signed-in user;
                    // the session falls back to the shared actor.
                    OpenCompany(companyDbPath, passphrase, readOnly: false);
                }
            };
            ShellSession.CompanyReopenRequested += _reopenHandler;
        }
        CompanyName = ShellQueries.CompanyName(_store.Connection);
        // ClearView comes after CompanyName is set and before the list fills, because it empties
        // Employees and resets search and the archived toggle.
        ClearView();
        foreach (var employee in ShellQueries.Employees(_store.Connection))
        {
            Employees.Add(employee);
        }

        ApplyFilter();
        PayDates.Clear();
        // Picked last, after ClearView has set the tip to null, so a fresh tip shows for every
        // open.
        LandingTip = Backpics.Pick(_tipPicker);
        RaiseTitleAndActor();
    }

    /// <summary>
    /// Re-query the employee list from the open company and refresh it in
    /// place; a selected employee is kept when still present after reload.
    /// Registered as <c>ShellSession.ReloadEmployees</c> while a company is open.
    /// </summary>
    public void ReloadEmployees()
    {
        if (_store is null)
        {
            throw new InvalidOperationException("Open a company file first.");
        }
        // Remembered by employee number rather than by row, since the reload replaces every row
        // object.
        var selectedNumber = _selectedEmployee?.EmployeeNumber;

        Employees.Clear();
        foreach (var employee in ShellQueries.Employees(_store.Connection))
        {
            Employees.Add(employee);
        }

        // Employees.Clear and Add raise no property changes of their own, so the count and label
        // are raised by hand.
        PropertyChanged?.Invoke(this, new(nameof(ArchivedEmployeeCount)));
        PropertyChanged?.Invoke(this, new(nameof(ShowArchivedLabel)));
        ApplyFilter();

        if (selectedNumber is not null)
        {
            // If the employee is gone, this sets the selection to null, which clears the payslip
            // and pay dates.
            SelectedEmployee = Employees.FirstOrDefault(
                employee => employee.EmployeeNumber == selectedNumber);
        }
    }

    /// <summary>Back to the startup state: nothing selected, nothing cached.</summary>
    private void ClearView()
    {
        LandingTip = null;
        SelectedEmployee = null;
        SelectedPayDate = null;
        Payslip = null;
        EmployeeDetail = null;
        // Set with an explicit name writes the fields without going through the setters, so
        // ApplyFilter and the archived-selection check do not run here.
        Set(ref _searchText, string.Empty, nameof(SearchText));
        Set(ref _showArchivedEmployees, false, nameof(ShowArchivedEmployees));

        Employees.Clear();
        FilteredEmployees.Clear();
        PropertyChanged?.Invoke(this, new(nameof(ArchivedEmployeeCount)));
        PropertyChanged?.Invoke(this, new(nameof(ShowArchivedLabel)));
    }

    /// <summary>
    /// Refresh what the title shows after a session event: title, actor, mode
    /// and user.
    /// </summary>
    private void RaiseTitleAndActor()
    {
        PropertyChanged?.Invoke(this, new(nameof(WindowTitle)));
        PropertyChanged?.Invoke(this, new(nameof(Actor)));
        PropertyChanged?.Invoke(this, new(nameof(IsReadOnly)));
        PropertyChanged?.Invoke(this, new(nameof(UserLabel)));
    }

    public void Dispose() => ForgetStore();

    /// <summary>
    /// Stop listening for reopen requests, clear the shared company and dispose
    /// the open store. Safe to call twice.
    /// </summary>
    private void ForgetStore()
    {
        if (_reopenHandler is not null)
        {
            ShellSession.CompanyReopenRequested -= _reopenHandler;
            _reopenHandler = null;
        }

        // Cleared even with no store open, so a shared company left from elsewhere does not
        // outlive this shell's session.
        ShellSession.ClearCompany();

        if (_store is null)
        {
            return;
        }

        // Unset only when the shared company is still this store, so another store registered
        // since is left alone.
        if (ReferenceEquals(ShellSession.Company, _store))
        {
            ShellSession.SetCompany(null);
        }

        _store.Dispose();
        _store = null;
    }

    private void OnEmployeeSelected()
    {
        // The tip's visibility depends on the selection, so it is raised on every change,
        // including to null.
        RaiseLanding(); // the tip shows only while no one is selected
        Payslip = null;
        EmployeeDetail = null;
        // Resetting the pay date first stops OnPayDateSelected from building a payslip for the new
        // employee with the old date.
        SelectedPayDate = null;

        PayDates.Clear();

        if (_selectedEmployee is null || _store is null)
        {
            return;
        }

        EmployeeDetail = ShellQueries.EmployeeDetail(_store.Connection, _selectedEmployee.Id);

        foreach (var date in ShellQueries.PayDates(_store.Connection, _selectedEmployee.Id))
        {
            PayDates.Add(date);
        }

        // The first date the query returns is chosen; with no dates, no payslip shows.
        SelectedPayDate = PayDates.Count > 0 ? PayDates[0] : null;
    }

    private void OnPayDateSelected()
    {
        Payslip = null;

        if (_selectedEmployee is null || _selectedPayDate is null || _store is null)
        {
            return;
        }

        var lines = ShellQueries.PayslipLines(
            _store.Connection,
            _selectedEmployee.Id,
            _selectedPayDate.Value);

        Payslip = new PayslipViewModel(
            _selectedPayDate.Value,
            lines,
            ShellQueries.NetPay(lines))
        {
            YtdLines = ShellQueries.PayslipYearToDate(
                _store.Connection, _selectedEmployee.Id, _selectedPayDate.Value),
            DisplayLines = ShellQueries.DisplayLines(_store.Connection, _selectedPayDate.Value),
            Message = ShellQueries.PayslipMessage(
                _store.Connection, _selectedEmployee.Id, _selectedPayDate.Value),
            EmployeeNote = ShellQueries.EmployeeNote(
                _store.Connection, _selectedEmployee.Id),
            CompanyContributions = ShellQueries.CompanyContributions(
                _store.Connection, _selectedEmployee.Id, _selectedPayDate.Value),
        };
    }

    private void ApplyFilter()
    {
        FilteredEmployees.Clear();
        // A blank or all-space search matches everyone.
        var term = _searchText.Trim();

        foreach (var employee in Employees)
        {
            if (!_showArchivedEmployees && employee.Archived)
            {
                continue;
            }

            if (Matches(employee, term))
            {
                FilteredEmployees.Add(employee);
            }
        }
    }

    private static bool Matches(EmployeeRow employee, string term) =>
        term.Length == 0
        || employee.EmployeeNumber.Contains(term, StringComparison.OrdinalIgnoreCase)
        || employee.FullName.Contains(term, StringComparison.OrdinalIgnoreCase)
        || employee.IdentityNumber.Contains(term, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns true only on a real change, so callers raise dependent properties just then; T's
    /// default equality decides.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        PropertyChanged?.Invoke(this, new(name));
        return true;
    }
}
