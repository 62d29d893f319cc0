/*
 * Avalonia window for compiling certificate data: it builds its view model from the current shell
 * session when opened with no arguments, and passes its button clicks to that view model.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TeldeFen.App.ViewModels;
using TeldeFen.Store;

namespace TeldeFen.App.Views;

[ShellScreen("SARS > Tax Year End > Compile IRP5 / IT3(a) Data")]
public sealed partial class CompileCertificatesWindow : Window
{
    public CompileCertificatesWindow()
        : this(OpenCurrentCompany())
    {
    }

    public CompileCertificatesWindow(CompileCertificatesViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
        // Disposes the view model when the window closes, so the view model lasts only as long as
        // the window.
        Closed += (_, _) => viewModel.Dispose();
    }

    private static CompileCertificatesViewModel OpenCurrentCompany()
    {
        var path = ShellSession.CompanyPath;
        // With an empty path or a non-writable session it uses an in-memory store, so no company
        // file is opened.
        return string.IsNullOrEmpty(path) || !ShellSession.IsWritable
            ? new CompileCertificatesViewModel(CompanyStore.OpenInMemory())
            : CompileCertificatesViewModel.ForCompanyFile(path, ShellSession.Passphrase);
    }

    private void Compile_Click(object? sender, RoutedEventArgs e)
        => (DataContext as CompileCertificatesViewModel)?.Compile();

    /// <summary>
    /// A null note box text is passed on as an empty string.
    /// </summary>
    private void MarkFinal_Click(object? sender, RoutedEventArgs e)
        => (DataContext as CompileCertificatesViewModel)?.RequestMarkFinal(NoteBox.Text ?? string.Empty);

    private void Reopen_Click(object? sender, RoutedEventArgs e)
        => (DataContext as CompileCertificatesViewModel)?.RequestReopenYear(NoteBox.Text ?? string.Empty);
}
