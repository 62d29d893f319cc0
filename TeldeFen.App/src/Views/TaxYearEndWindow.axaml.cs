using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using TeldeFen.App.ViewModels;
using TeldeFen.Store;

namespace TeldeFen.App.Views;

[ShellScreen("SARS > Tax Year End")]
public sealed partial class TaxYearEndWindow : Window
{
    public TaxYearEndWindow() : this(OpenCurrentCompany()) { }

    public TaxYearEndWindow(TaxYearEndViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();

        // Disposing the view model when the window closes ties its lifetime to this window; it
        // must not be reused after close.
        Closed += (_, __) => viewModel.Dispose();
    }

    private static TaxYearEndViewModel OpenCurrentCompany()
    {
        var path = ShellSession.CompanyPath;
        if (path is null)
        {
            // With no company file open, the screen runs against an in-memory store rather than
            // failing.
            return new TaxYearEndViewModel(CompanyStore.OpenInMemory(), null, null, null);
        }

        return TaxYearEndViewModel.ForCompanyFile(path, ShellSession.Passphrase);
    }

    private void Open_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not TaxYearEndViewModel vm) return;
        if (sender is not Control c || c.DataContext is not TaxYearEndRow row) return;

        var action = vm.Open(row);
        // A "screen" action with a type opens its window, and the type needs a public parameterless
        // constructor.
        if (action.Kind == "screen" && action.ScreenType is not null)
        {
            if (Activator.CreateInstance(action.ScreenType) is Window win)
            {
                win.Show(this);
            }
        }
        // A "report" action's PDF goes to its default application, as Help > User guide opens its file.
        else if (action.Kind == "report" && action.PdfPath is not null)
        {
            using var p = System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo { FileName = action.PdfPath, UseShellExecute = true });
        }
    }
}
