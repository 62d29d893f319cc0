/*
 * A window bound to an information codes view model, which it disposes on close; the parameterless
 * constructor builds that model from the shell session.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TeldeFen.App.ViewModels;
using TeldeFen.Store;

namespace TeldeFen.App.Views;

/// <summary>The tax-year information codes update window.</summary>
[ShellScreen("SARS > Tax Year End > Update Information Codes")]
public sealed partial class InformationCodesWindow : Window
{
    private readonly InformationCodesViewModel _vm;

    public InformationCodesWindow() : this(OpenCurrentCompany())
    {
    }

    public InformationCodesWindow(InformationCodesViewModel viewModel)
    {
        // Null is rejected before DataContext is set.
        _vm = viewModel ?? throw new System.ArgumentNullException(nameof(viewModel));
        DataContext = viewModel;
        InitializeComponent();
        // Disposal also covers a view model that the caller passed in.
        Closed += (_, _) => viewModel.Dispose();
    }

    private void Update_Click(object? sender, RoutedEventArgs e) => _vm.Run();

    private void Refresh_Click(object? sender, RoutedEventArgs e) => _vm.Refresh();

    /// <summary>
    /// Tries the session's open store, then the company file with the session passphrase, and
    /// otherwise falls back to an empty in-memory store.
    /// </summary>
    private static InformationCodesViewModel OpenCurrentCompany()
    {
        var store = ShellSession.OpenStore();
        if (store is not null)
        {
            // The session actor is set on the store before the view model receives it.
            store.Actor = ShellSession.Actor;
            return new InformationCodesViewModel(store);
        }

        var dbPath = ShellSession.CompanyDbPath;
        if (!string.IsNullOrEmpty(dbPath))
        {
            return InformationCodesViewModel.ForCompanyFile(dbPath, ShellSession.Passphrase);
        }

        return new InformationCodesViewModel(CompanyStore.OpenInMemory());
    }
}
