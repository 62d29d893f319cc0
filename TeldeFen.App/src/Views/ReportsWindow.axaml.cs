using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using TeldeFen.App.ViewModels;
using TeldeFen.Store;

namespace TeldeFen.App.Views;

/// <summary>
/// Reports picker: the user picks one report from the tree on the left and
/// sees its parameter set on the right. The tree's groups and leaves come
/// from <c>ReportsPickerViewModel</c>.
/// </summary>
[ShellScreen("Reports > Reports")]
public sealed partial class ReportsWindow : Window
{
    /// <summary>
    /// The live session's company, or an empty in-memory store when no
    /// company is open.
    /// </summary>
    private static ReportsPickerViewModel OpenCurrentCompany()
    {
        // A null path means no company is open; the picker then runs over an empty in-memory store
        // instead of failing.
        var path = ShellSession.CompanyPath;
        return path is null
            ? new ReportsPickerViewModel(CompanyStore.OpenInMemory())
            : ReportsPickerViewModel.ForCompanyFile(path, ShellSession.Passphrase);
    }

    public ReportsWindow() : this(OpenCurrentCompany())
    {
    }

    /// <summary>
    /// Builds the picker over an explicit view model.
    /// </summary>
    public ReportsWindow(ReportsPickerViewModel viewModel)
    {
        // DataContext is set before InitializeComponent so the compiled bindings resolve against
        // the view model on first load.
        DataContext = viewModel;
        InitializeComponent();
        // The window owns the view model it was given and disposes it on close, so one instance
        // must not be shared between two windows.
        Closed += (_, _) => viewModel.Dispose();
    }

    private void ReportTree_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // The tree also yields ReportPickerGroup headers; only a ReportPickerItem leaf selects a
        // report, so clicking a group leaves the current selection as it is.
        if (DataContext is ReportsPickerViewModel viewModel
            && ReportTree.SelectedItem is ReportPickerItem item)
        {
            viewModel.Select(item.Id);
        }
    }

    /// <summary>
    /// Generates the selected report's preview.
    /// </summary>
    private void Preview_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is ReportsPickerViewModel viewModel)
        {
            viewModel.Preview();
        }
    }

    /// <summary>
    /// Asks where to save, then writes the current preview as a PDF.
    /// </summary>
    private async void SavePdf_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ReportsPickerViewModel viewModel)
        {
            return;
        }

        // The handler is async void, so an exception from SavePdf is not caught here.
        var path = await PickSaveFileAsync("pdf", "Save report PDF as", "report");
        if (path is not null)
        {
            viewModel.SavePdf(path);
        }
    }

    /// <summary>
    /// Asks where to save, then writes the current preview as a CSV, the same
    /// pick-then-save shape as the PDF button above.
    /// </summary>
    private async void SaveCsv_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ReportsPickerViewModel viewModel)
        {
            return;
        }

        var path = await PickSaveFileAsync("csv", "Save report CSV as", "report");
        if (path is not null)
        {
            viewModel.SaveCsv(path);
        }
    }

    /// <summary>Tick every entry of the EmployeeSelection list at once.</summary>
    private void TickAllEmployees_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is ReportsPickerViewModel viewModel)
        {
            viewModel.TickAllEmployees();
        }
    }

    /// <summary>Clear every employee tick at once.</summary>
    private void ClearEmployeeTicks_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is ReportsPickerViewModel viewModel)
        {
            viewModel.ClearEmployeeTicks();
        }
    }

    /// <summary>Shows a save panel for a <paramref name="extension"/> file; null
    /// when cancelled or when there is no storage provider.</summary>
    private async Task<string?> PickSaveFileAsync(string extension, string title, string suggestedName)
    {
        // GetTopLevel can be null when the window is not attached; the method then returns null,
        // the same as a cancelled pick.
        var storage = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (storage is null)
        {
            return null;
        }

        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedName,
            FileTypeChoices = [new FilePickerFileType($"{extension.ToUpperInvariant()} file") { Patterns = ["*." + extension] }, FilePickerFileTypes.All],
        });
        // Null when the user cancels the panel; callers then skip saving. LocalPath turns the
        // picked file's URI into a file-system path.
        return file?.Path.LocalPath;
    }
}
