using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using TeldeFen.App.ViewModels;
using TeldeFen.Store;

namespace TeldeFen.App.Views;

/// <summary>
/// First-run / sign-in screen. When the company file has no users it asks for the owner
/// (first user, owner role; a password with a live guide); otherwise it shows
/// the user list with password boxes. The window only flags its outcome - the caller learns the
/// signed-in <see cref="UserSession"/> via <see cref="SignedIn"/>.
/// </summary>
public sealed partial class SignInWindow : Window
{
    private readonly SignInViewModel _signIn;

    /// <summary>Raised with the signed-in session once the owner creation or the sign-in succeeds.</summary>
    public event Action<UserSession>? SignedIn;

    /// <summary>Raised when the user closes the window without signing in.</summary>
    public event Action? Cancelled;

    /// <summary>Design-time / test construction: a view model with no store. The live
    /// constructor is <see cref="SignInWindow(CompanyStore)"/>.</summary>
    public SignInWindow() : this(new SignInViewModel(null)) { }

    /// <summary>Data-backed construction: <c>store</c> must be OPEN on a company file.</summary>
    public SignInWindow(CompanyStore store) : this(new SignInViewModel(store)) { }

    /// <summary>Injection seam - tests drive a ready view model directly.</summary>
    public SignInWindow(SignInViewModel signIn)
    {
        // DataContext is set before InitializeComponent so the compiled bindings resolve against
        // this view model from the first layout pass.
        _signIn = signIn;
        DataContext = signIn;
        InitializeComponent();
    }

    /// <summary>
    /// Exposes the same view model the bindings use, so tests can inspect its state.
    /// </summary>
    public SignInViewModel SignIn => _signIn;

    private void CreateButton_Click(object? sender, RoutedEventArgs e)
    {
        // The null-forgiving operator relies on TrySignIn/TryCreateOwner leaving SignedInUser set
        // whenever they return true; the event fires only then.
        if (_signIn.TryCreateOwner())
            SignedIn?.Invoke(_signIn.SignedInUser!);
        // else the guide/error already shows the exact reason.
    }

    private void SignInButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_signIn.TrySignIn())
            SignedIn?.Invoke(_signIn.SignedInUser!);
    }

    /// <summary>
    /// Cancel only raises the event; closing the window is left to whoever handles Cancelled.
    /// </summary>
    private void CancelButton_Click(object? sender, RoutedEventArgs e) => Cancelled?.Invoke();
}
