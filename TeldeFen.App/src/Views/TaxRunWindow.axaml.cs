using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using TeldeFen.App.ViewModels;
using TeldeFen.Store;

namespace TeldeFen.App.Views;

/// <summary>
/// Tax Run window (Pay run > Tax Run). Lets the user choose a cycle and a
/// pay date and run the tax calculation: every employee for that cycle with
/// their taxable pay for the period, annual equivalent, PAYE, lump-sum tax,
/// medical credit used and skip reason, plus totals and a trace.
/// </summary>
[ShellScreen("Pay run > Tax Run")]
public sealed partial class TaxRunWindow : Window
{
    public TaxRunWindow()
    {
        InitializeComponent();
        // Without an open company file the window has no view model, so bindings stay empty and
        // Run does nothing.
        if (ShellSession.CompanyPath != null)
        {
            var vm = TaxRunViewModel.ForCompanyFile(
                ShellSession.CompanyPath, ShellSession.Passphrase);
            DataContext = vm;
            // The window owns the view model it created, so closing it disposes that model.
            Closed += (_, _) => vm.Dispose();
        }
    }

    public TaxRunWindow(TaxRunViewModel viewModel)
    {
        // DataContext is set before InitializeComponent so the bindings resolve against this model
        // from the start.
        DataContext = viewModel;
        InitializeComponent();
        // The window also disposes a supplied model on close, so the caller must not reuse it.
        Closed += (_, _) => viewModel.Dispose();
    }

    private void Run_Click(object? sender, RoutedEventArgs e)
    {
        (DataContext as TaxRunViewModel)?.Run();
    }
}
