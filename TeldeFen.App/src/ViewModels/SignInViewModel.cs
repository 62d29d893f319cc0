using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using TeldeFen.Store;

namespace TeldeFen.App.ViewModels;

/// <summary>
/// The sign-in screen's model, testable without the window. It carries
/// User/Password, the password strength text, failed-attempt counting, owner
/// creation and sign-in verification against <see cref="Users"/>.
///
/// One view, two modes: a file with no users yet shows "create the owner"
/// (<see cref="CreatingOwner"/>), otherwise the list of users to sign in as.
/// </summary>
public sealed class SignInViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// The length below which the strength panel calls a password too short.
    /// </summary>
    public const int MinimumPasswordLength = 10;

    /// <summary>
    /// After this many wrong passwords for one user, the hint names the next
    /// thing to try: ask an owner to reset it.
    /// </summary>
    public const int HintAfterFailures = 3;

    private readonly CompanyStore _store;
    private string _error;
    private string _userName;
    private string _ownerName;
    private string _ownerPassword;
    private int _failures;

    public SignInViewModel(CompanyStore store = null)
    {
        _store = store;
        // Fixed at construction: if a user is created elsewhere later, the mode does not switch
        // until a new model is built.
        CreatingOwner = store is not null && Users.IsFirstOpen(store);
        if (store is not null)
        {
            foreach (var user in Users.List(store))
            {
                UserNames.Add(user.UserName);
            }
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public ObservableCollection<string> UserNames { get; } = new();

    /// <summary>True on a file with no users yet: the view creates the owner.</summary>
    public bool CreatingOwner { get; }

    public bool SigningIn => !CreatingOwner;

    public string Password { get; set; }

    public string UserName
    {
        get => _userName;
        set
        {
            if (Set(ref _userName, value))
            {
                // A different person's account starts the count again.
                FailedAttempts = 0;
            }
        }
    }

    public string OwnerName
    {
        get => _ownerName;
        set => Set(ref _ownerName, value);
    }

    public string OwnerPassword
    {
        get => _ownerPassword;
        set
        {
            if (Set(ref _ownerPassword, value))
            {
                PropertyChanged?.Invoke(this, new(nameof(PasswordStrength)));
            }
        }
    }

    /// <summary>
    /// What the strength panel says about the typed password, right now. Empty
    /// is a prompt, not a verdict.
    /// </summary>
    public string PasswordStrength
    {
        get
        {
            var typed = _ownerPassword ?? string.Empty;
            if (typed.Length < MinimumPasswordLength)
            {
                return typed.Length == 0
                    ? "Type a password for the owner."
                    : "Too short - a password needs at least "
                        + MinimumPasswordLength.ToString(CultureInfo.InvariantCulture)
                        + " characters.";
            }

            if (CountCharacterClasses(typed) < 2)
            {
                return "Weak - add capitals, a digit or a symbol.";
            }

            // At least 10 characters with two classes: three classes or 12 or more characters is
            // "Strong", so "abcdefghi1" (10, two classes) is "Fair".
            return CountCharacterClasses(typed) >= 3 || typed.Length >= 12
                ? "Strong"
                : "Fair - a longer password would be better.";
        }
    }

    public bool CanCreateOwner => CreatingOwner
        && !string.IsNullOrWhiteSpace(_ownerName)
        && IsAcceptablePassword(_ownerPassword);

    public bool CanSignIn => _store is not null
        && !CreatingOwner
        && !string.IsNullOrWhiteSpace(_userName)
        && !string.IsNullOrEmpty(Password);

    public string Error
    {
        get => _error;
        private set => Set(ref _error, value);
    }

    /// <summary>Wrong passwords in a row for the current user - see <see cref="HintAfterFailures"/>.</summary>
    public int FailedAttempts
    {
        get => _failures;
        private set
        {
            if (Set(ref _failures, value))
            {
                PropertyChanged?.Invoke(this, new(nameof(Hint)));
            }
        }
    }

    /// <summary>The reset suggestion, or nothing: see <see cref="HintAfterFailures"/>.</summary>
    public string Hint => FailedAttempts >= HintAfterFailures
        ? FailedAttempts.ToString(CultureInfo.InvariantCulture)
            + " attempts have failed for that user. Try signing in as another user - an owner can reset the password."
        : string.Empty;

    /// <summary>
    /// The verified user after a successful owner-create or sign-in; null until
    /// one succeeds.
    /// </summary>
    public UserSession SignedInUser { get; private set; }

    /// <summary>
    /// Create the owner row and, on success, expose it as
    /// <see cref="SignedInUser"/>; on failure expose
    /// the reason through <see cref="Error"/> and return false.
    /// </summary>
    public bool TryCreateOwner()
    {
        if (_store is null)
        {
            Error = "Open a company file before creating its owner.";
            return false;
        }

        if (!CanCreateOwner)
        {
            Error = string.IsNullOrWhiteSpace(_ownerName)
                ? "Type the owner's name."
                : "The password is not strong enough. " + PasswordStrength;
            return false;
        }

        // Checked again at submit, because users may have been added since the view opened in
        // owner mode.
        if (!Users.IsFirstOpen(_store))
        {
            Error = "This company already has users; sign in as one of them.";
            return false;
        }

        // The name is trimmed before storing, while the password is stored exactly as typed.
        var name = _ownerName.Trim();
        UserSession owner;
        try
        {
            // A refusal from the store shows its message; other exceptions propagate to the
            // caller.
            owner = Users.Create(_store, name, UserRole.Owner, _ownerPassword);
        }
        catch (InvalidOperationException refused)
        {
            Error = refused.Message;
            return false;
        }

        Error = null;
        SignedInUser = owner;
        return true;
    }

    /// <summary>
    /// Verify the chosen user's password and, on success, expose that user as
    /// <see cref="SignedInUser"/>; a wrong password keeps the previous
    /// signed-in session and exposes the reason through
    /// <see cref="Error"/>.
    /// </summary>
    public bool TrySignIn()
    {
        if (_store is null)
        {
            Error = "Open a company file before signing in.";
            return false;
        }

        if (!CanSignIn)
        {
            Error = "Choose the user and type the password.";
            return false;
        }

        var verified = Users.Verify(_store, _userName, Password ?? string.Empty);
        if (verified is not null)
        {
            Error = null;
            // A success does not reset FailedAttempts; only a change of user name does.
            SignedInUser = verified;
            return true;
        }

        // Counted per chosen name: three wrong passwords in a row bring the hint up.
        FailedAttempts++;
        Error = "That password is not right for " + _userName + ".";
        return false;
    }

    /// <summary>
    /// The same rule the store applies at create and change.
    /// </summary>
    public static bool IsAcceptablePassword(string password)
        => Users.IsAcceptablePassword(password);

    private static int CountCharacterClasses(string password)
        => Users.CountCharacterClasses(password);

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
