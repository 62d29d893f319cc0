using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using TeldeFen.App.ViewModels;
using TeldeFen.Store;

namespace TeldeFen.App.Views;

/// <summary>
/// Compose the UIF electronic file from the current company: pick the payroll
/// month, name the folder, export, and see the saved file's name and digest.
/// </summary>
[ShellScreen("Imports and exports > Export > UIF Electronic File")]
public sealed partial class UifFileWindow : Window
{
    // The VM this window composes over and owns: closing the window disposes it.
    private readonly UifFileViewModel _vm;

    public UifFileWindow()
        : this(OpenCurrentCompany())
    {
    }

    public UifFileWindow(UifFileViewModel viewModel)
    {
        // Null is refused here so every handler can call the view model without a check; the
        // window depends on a VM always being present.
        _vm = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        DataContext = viewModel;
        InitializeComponent();
        // The window owns the VM, so closing it disposes the VM; a VM passed in must not be reused
        // after the window closes.
        Closed += (_, _) => viewModel.Dispose();
    }

    private void Export_Click(object? sender, RoutedEventArgs e) => ViewModel.Export();

    private void Refresh_Click(object? sender, RoutedEventArgs e) => ViewModel.Refresh();

    // An opt-in posture switch — no dialog.
    private void Live_Click(object? sender, RoutedEventArgs e) => ViewModel.RequestLive();

    private void Test_Click(object? sender, RoutedEventArgs e) => ViewModel.RequestTest();

    /// <summary>
    /// The view model — the same object as the window's <see cref="Window.DataContext"/>;
    /// the handlers drive it.
    /// </summary>
    private UifFileViewModel ViewModel => _vm;

    /// <summary>
    /// Fallback order: an open shell store first, then the company file path with the session
    /// passphrase, and only when neither exists an empty in-memory store.
    /// </summary>
    private static UifFileViewModel OpenCurrentCompany()
    {
        CompanyStore? store = ShellSession.OpenStore();
        if (store is not null)
        {
            // The actor is stamped on the store before the VM takes it.
            store.Actor = ShellSession.Actor;
            return new UifFileViewModel(store, ShellSession.CompanyDbPath);
        }

        string opened = ShellSession.CompanyDbPath ?? "";
        if (opened.Length > 0)
        {
            return UifFileViewModel.ForCompanyFile(opened, ShellSession.Passphrase);
        }

        return new UifFileViewModel(CompanyStore.OpenInMemory());
    }
}
