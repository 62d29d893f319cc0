/*
 * Backs a screen for listing user accounts in a company store, adding accounts, disabling them and
 * resetting their passwords. Each action runs through Try, which turns validation and SQLite
 * errors into the Status text and clears the typed password only on success. AddUser and
 * DisableSelected rebuild the rows through Reload, which keeps the current selection by user name
 * where it can. Property changes reach bindings through Set and Raise. The view model owns the
 * store and closes it once in Dispose.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using TeldeFen.Store;

namespace TeldeFen.App.ViewModels;

/// <summary>One account row with the wording that is simpler to bind.</summary>
public sealed record UserAccountRow(string UserName, string DisplayName, UserRole Role)
{
    /// <summary>
    /// Worked out from Role on every read, so it always matches the role shown.
    /// </summary>
    public string RoleText => Users.RoleText(Role);
}

/// <summary>One role choice for the dialog buttons.</summary>
/// <remarks>ToString gives the label, so the role box, which has no item template, shows it.</remarks>
public sealed record UserRoleOption(UserRole Role, string Label)
{
    public override string ToString() => Label;
}

/// <summary>User Administration is an authorised console, not an accounting form.</summary>
/// <remarks>It owns the company store it works on and disposes it.</remarks>
public sealed class UserAdministrationViewModel : INotifyPropertyChanged, IDisposable
{
    public const string MenuPath = "Security > User Administration";
    private readonly CompanyStore _store;
    private UserAccountRow? _selectedUser;
    private UserRoleOption? _selectedRole;
    private bool _disposed;
    private string _nameText = string.Empty;
    private string _displayNameText = string.Empty;
    private string _passwordText = string.Empty;
    private string _status = string.Empty;

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<UserAccountRow> Accounts { get; } = new();
    public ObservableCollection<UserRoleOption> Roles { get; } = new();

    public UserAdministrationViewModel(CompanyStore store)
    {
        // The store is required, because every action and Reload read through it.
        _store = store ?? throw new ArgumentNullException(nameof(store));
        foreach (UserRole role in new[] { UserRole.Clerk, UserRole.Support, UserRole.Owner })
        {
            Roles.Add(new UserRoleOption(role, Users.RoleText(role)));
        }
        // Roles is never empty here, so the first option, Clerk, is the starting choice.
        _selectedRole = Roles[0];
        // There is no earlier selection yet, so Reload selects the first account, or none if the
        // list is empty.
        Reload();
    }

    /// <summary>Opens the given company file, with the passphrase when one
    /// is given, and writes under the signed-on operator.</summary>
    public static UserAdministrationViewModel ForCompanyFile(string companyDbPath, string? passphrase = null)
    {
        // The store is opened with the passphrase overload only when a passphrase is given.
        CompanyStore store = passphrase is null
            ? CompanyStore.Open(companyDbPath)
            : CompanyStore.Open(companyDbPath, passphrase);
        // The actor is set before the view model can use the store.
        store.Actor = ShellSession.Actor;
        return new UserAdministrationViewModel(store);
    }

    public UserAccountRow? SelectedUser
    {
        get => _selectedUser;
        // CanDisable follows the selection, so its change is raised only when the selection really
        // changed.
        set { if (Set(ref _selectedUser, value)) Raise(nameof(CanDisable)); }
    }

    public UserRoleOption? SelectedRole { get => _selectedRole; set => Set(ref _selectedRole, value); }
    public string NameText { get => _nameText; set => Set(ref _nameText, value); }
    public string DisplayNameText { get => _displayNameText; set => Set(ref _displayNameText, value); }
    public string PasswordText { get => _passwordText; set => Set(ref _passwordText, value); }
    public string Status { get => _status; private set => Set(ref _status, value); }

    /// <summary>A fresh list offers the first-open message.</summary>
    public bool IsFirstOpen => Users.IsFirstOpen(_store);

    public bool CanDisable => SelectedUser is not null;

    public void AddUser()
        => Try(() =>
        {
            // A name of only spaces is rejected here. The name is trimmed before Create, but the
            // password and display name go through as typed.
            if (string.IsNullOrWhiteSpace(NameText))
            {
                throw new InvalidOperationException("type a user name first.");
            }
            RequireAcceptablePassword();
            UserSession created = Users.Create(
                _store, NameText.Trim(), SelectedRole?.Role ?? UserRole.Clerk,
                PasswordText, DisplayNameText);
            // Reload keeps the earlier selection and does not move to the new account.
            Reload();
            Status = $"user '{created.UserName}' ({created.Label}) added.";
        });

    public void DisableSelected()
        => Try(() =>
        {
            if (SelectedUser is null)
            {
                throw new InvalidOperationException("choose a user to disable.");
            }
            Users.Disable(_store, SelectedUser.UserName);
            // Reported before Reload moves the selection off the disabled user.
            Status = $"user '{SelectedUser.UserName}' disabled.";
            Reload();
        });

    public void ResetPassword()
        => Try(() =>
        {
            if (SelectedUser is null)
            {
                throw new InvalidOperationException("choose a user to reset.");
            }
            RequireAcceptablePassword();
            // The account rows are not rebuilt after a password change.
            Users.ChangePassword(_store, SelectedUser.UserName, PasswordText);
            Status = $"password changed for user '{SelectedUser.UserName}'.";
        });

    private void Reload()
    {
        // The name is kept so the same account can be found again among the new rows.
        string? selected = _selectedUser?.UserName;
        Accounts.Clear();
        foreach (UserSession user in Users.List(_store))
        {
            Accounts.Add(new UserAccountRow(user.UserName, user.DisplayName, user.Role));
        }
        // The match ignores case, so a saved "Ann" finds a row named "ann". With no match it falls
        // back to the first row, or null on an empty list.
        _selectedUser = Accounts.FirstOrDefault(a =>
                            string.Equals(a.UserName, selected, StringComparison.OrdinalIgnoreCase))
                        ?? Accounts.FirstOrDefault();
        // The field was set directly, so these events are raised every time, even when the
        // selection is unchanged.
        Raise(nameof(SelectedUser));
        Raise(nameof(CanDisable));
        Raise(nameof(IsFirstOpen));
    }

    private void RequireAcceptablePassword()
    {
        if (!Users.IsAcceptablePassword(PasswordText))
        {
            throw new InvalidOperationException(
                $"the password must be at least " +
                $"{10.ToString(System.Globalization.CultureInfo.InvariantCulture)}" +
                $" characters with two kinds of character");
        }
    }

    /// <summary>
    /// Only the three listed exception kinds become Status text. Any other exception passes to the
    /// caller.
    /// </summary>
    private void Try(Action action)
    {
        try
        {
            action();
            // On failure this step is skipped, so the typed password stays for another try.
            PasswordText = string.Empty;
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException
                                   or Microsoft.Data.Sqlite.SqliteException)
        {
            Status = ex.Message;
        }
    }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            // An equal value raises no event, and the false result tells SelectedUser to skip
            // CanDisable.
            return false;
        }
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public void Dispose()
    {
        // A second call does nothing, so the store is disposed only once.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _store.Dispose();
    }
}
