/*
 * Avalonia window for user administration that binds a view model as its data context, forwards
 * Add, Disable and Reset button clicks to it, and disposes it on close; the parameterless
 * constructor builds that view model from the shell session.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using TeldeFen.App.ViewModels;
using TeldeFen.Store;

namespace TeldeFen.App.Views;

[ShellScreen("Security > User Administration")]
public sealed partial class UserAdministrationWindow : Window
{
    public UserAdministrationWindow() : this(OpenCurrentCompany())
    {
    }

    public UserAdministrationWindow(UserAdministrationViewModel viewModel)
    {
        DataContext = viewModel;
        AvaloniaXamlLoader.Load(this);
        // The window owns the view model from here on and disposes it when closed, so a view model
        // passed in should not be reused afterwards.
        Closed += (_, _) => viewModel.Dispose();
    }

    private static UserAdministrationViewModel OpenCurrentCompany()
    {
        var path = ShellSession.CompanyPath;
        // With no company path set, an in-memory store is used; otherwise the company file is
        // opened with the session passphrase.
        return path is null
            ? new UserAdministrationViewModel(CompanyStore.OpenInMemory())
            : UserAdministrationViewModel.ForCompanyFile(path, ShellSession.Passphrase);
    }

    private void Add_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The type check makes the click do nothing if the data context is not this view model.
        if (DataContext is UserAdministrationViewModel vm) vm.AddUser();
    }

    private void Disable_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is UserAdministrationViewModel vm) vm.DisableSelected();
    }

    private void Reset_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is UserAdministrationViewModel vm) vm.ResetPassword();
    }
}
