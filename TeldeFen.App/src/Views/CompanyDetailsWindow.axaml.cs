using Avalonia.Controls;
using Avalonia.Interactivity;
using TeldeFen.App.ViewModels;
using TeldeFen.Store;

namespace TeldeFen.App.Views;

[ShellScreen("Company setup > System > Configuration")]
public sealed partial class CompanyDetailsWindow : Window
{
    public CompanyDetailsWindow()
        : this(OpenCurrentCompany()) { }

    public CompanyDetailsWindow(CompanyDetailsViewModel viewModel)
    {
        // DataContext is set before InitializeComponent so compiled bindings resolve against the
        // view model on first load.
        DataContext = viewModel;
        InitializeComponent();
    }

    /// <summary>
    /// With no open company the view model gets no store, so its fields stay empty and the window
    /// still opens.
    /// </summary>
    private static CompanyDetailsViewModel OpenCurrentCompany()
    {
        var path = ShellSession.CompanyPath;
        if (path is null)
        {
            return new CompanyDetailsViewModel(store: null);
        }

        return new CompanyDetailsViewModel(path, ShellSession.Passphrase);
    }

    private void Save_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is CompanyDetailsViewModel vm)
        {
            vm.Save();
        }
    }
}
