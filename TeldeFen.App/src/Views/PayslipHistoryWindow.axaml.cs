using System;
using System.Threading.Tasks;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;

using TeldeFen.App.ViewModels;

namespace TeldeFen.App.Views;

/// <summary>
/// "Print/View Past Payslips" — pay run > print or view past payslips.
/// A pay date list, an all-employees check, an employee list, a preview,
/// and a save step.
/// </summary>
[ShellScreen("Pay run > Print or View Past Payslips")]
public sealed partial class PayslipHistoryWindow : Window
{
    private readonly PayslipHistoryViewModel? _viewModel;

    public PayslipHistoryWindow()
    {
        InitializeComponent();
        // Without a company file open the window has no ViewModel, so the buttons below return
        // early and the bindings stay empty.
        if (ShellSession.CompanyPath is not null)
        {
            _viewModel = PayslipHistoryViewModel.ForCompanyFile(
                ShellSession.CompanyPath, ShellSession.Passphrase);
            DataContext = _viewModel;
            // Release the ViewModel when the window goes away rather than
            // leaking it.
            Closed += (_, _) => _viewModel.Dispose();
        }
    }

    public PayslipHistoryWindow(PayslipHistoryViewModel viewModel)
    {
        // DataContext is set before InitializeComponent, unlike the parameterless constructor, so
        // the compiled bindings see the ViewModel from the first load.
        _viewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
        // The window takes ownership of the supplied ViewModel and disposes it on close, so a
        // caller must not reuse it afterwards.
        Closed += (_, _) => viewModel.Dispose();
    }

    private void Preview_Click(object? sender, RoutedEventArgs e)
    {
        if (_viewModel is null) return;
        try
        {
            // Only the first page is shown; an empty list means the pay date and employee choice
            // matched no payslips.
            var pages = _viewModel.PreviewPages();
            if (pages.Count == 0)
            {
                _viewModel.Status = "No payslips for this selection.";
                return;
            }
            // Bitmap and MemoryStream are both IDisposable, but an Avalonia
            // Image keeps drawing from the Bitmap for as long as it is the
            // Source — disposing it here (e.g. a `using` block) would leave
            // the preview pointed at a disposed bitmap.
            PreviewImage.Source = new Avalonia.Media.Imaging.Bitmap(
                new System.IO.MemoryStream(pages[0]));
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException is turned into a status message; any other exception
            // from the preview propagates.
            _viewModel.Status = ex.Message;
        }
    }

    private async void Save_Click(object? sender, RoutedEventArgs e)
    {
        if (_viewModel is null) return;
        var folder = await PickDirectoryAsync();
        // Null means the picker was cancelled or the window has no storage provider, so nothing is
        // saved.
        if (folder is null) return;
        _viewModel.SavePdf(folder);
    }

    private async Task<string?> PickDirectoryAsync()
    {
        var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (provider is null) return null;
        var folders = await provider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Save payslip PDFs",
            AllowMultiple = false
        });
        // LocalPath assumes the picked folder is on the local file system.
        return folders.Count > 0 ? folders[0].Path.LocalPath : null;
    }
}
