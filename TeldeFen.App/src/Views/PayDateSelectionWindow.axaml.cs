using Avalonia.Controls;
using TeldeFen.App.ViewModels;
using TeldeFen.Store;

namespace TeldeFen.App.Views;

/// <summary>
/// Company setup screen for the pay dates of a pay cycle.
/// </summary>
[ShellScreen("Company setup > Pay Date Setup")]
public sealed partial class PayDateSelectionWindow : Window
{
    /// <summary>Opens the current company, or an empty in-memory store when no company is open.</summary>
    public PayDateSelectionWindow() : this(OpenCurrentCompany())
    {
    }

    public PayDateSelectionWindow(PayDateSelectionViewModel viewModel)
    {
        // DataContext is set before InitializeComponent so the compiled bindings resolve against
        // the view model on first load.
        DataContext = viewModel;
        InitializeComponent();
        // The view model is disposed when the window closes, so it must not be reused after this
        // window is closed.
        Closed += (_, _) => viewModel.Dispose();
    }

    private static PayDateSelectionViewModel OpenCurrentCompany()
    {
        var path = ShellSession.CompanyPath;
        // A null company path means no company is open.
        return path is null
            ? new PayDateSelectionViewModel(CompanyStore.OpenInMemory())
            : PayDateSelectionViewModel.ForCompanyFile(path, ShellSession.Passphrase);
    }

    private void AddNext_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        (DataContext as PayDateSelectionViewModel)?.AddNext();
    }

    private void Delete_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        (DataContext as PayDateSelectionViewModel)?.DeleteSelected();
    }
}
