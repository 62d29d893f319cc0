/*
 * Shows a monthly report export and passes each button click to a view model that holds the export
 * state. The parameterless constructor builds that view model from the current shell session: an
 * opened store first, then the company file, then an empty in-memory store. Export asks for a save
 * path first, then sets it on the view model and runs the export.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using TeldeFen.App.ViewModels;

namespace TeldeFen.App.Views;

/// <summary>
/// Utilities &gt; Bargaining Councils &gt; Metal Industries &gt; Report Export
/// - the MIBC monthly submission.
/// </summary>
[ShellScreen("Utilities > Bargaining Councils > Metal Industries > Report Export")]
public sealed partial class MibcExportWindow : Window
{
    private readonly MibcExportViewModel _vm;

    public MibcExportWindow()
        : this(OpenCurrentCompany())
    {
    }

    public MibcExportWindow(MibcExportViewModel viewModel)
    {
        _vm = viewModel ?? throw new System.ArgumentNullException(nameof(viewModel));
        DataContext = viewModel;
        InitializeComponent();
        // The window owns the view model, including one passed in, and disposes it on close.
        Closed += (_, _) => viewModel.Dispose();
    }

    private async void Export_Click(object? sender, RoutedEventArgs e)
    {
        // Resuming on the UI thread keeps the later view-model calls there.
        var path = await PickSaveFileAsync().ConfigureAwait(true);
        if (path is null)
        {
            // Reached both when the user cancels and when no storage provider exists.
            _vm.ExportCancelled();
            return;
        }
        // OutputPath must be set before Export runs.
        _vm.OutputPath = path;
        _vm.Export();
    }

    private void Refresh_Click(object? sender, RoutedEventArgs e) => _vm.Refresh();

    private void Shifts_Click(object? sender, RoutedEventArgs e)
        => _vm.ApplyShiftsToAll(GlobalShiftsBox.Text ?? string.Empty);

    private void Sick_Click(object? sender, RoutedEventArgs e)
        => _vm.ApplySickWeeksToAll(GlobalSickBox.Text ?? string.Empty);

    private async System.Threading.Tasks.Task<string?> PickSaveFileAsync()
    {
        var storage = GetTopLevel(this)?.StorageProvider;
        if (storage is null) return null;
        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save file as",
            SuggestedFileName = _vm.SuggestedFileName,
            FileTypeChoices = new[]
            {
                new FilePickerFileType("Text Files") { Patterns = new[] { "*.txt", "*.TXT" } },
                FilePickerFileTypes.All,
            },
        });
        // Converts the picked file's URI to a local file-system path.
        return file?.Path.LocalPath;
    }

    private static MibcExportViewModel OpenCurrentCompany()
    {
        var store = ShellSession.OpenStore();
        if (store is not null)
        {
            // The session actor is set on the store before the view model receives it.
            store.Actor = ShellSession.Actor;
            return new MibcExportViewModel(store, ShellSession.CompanyDbPath);
        }

        // No store available - fall back to the file.
        if (!string.IsNullOrEmpty(ShellSession.CompanyDbPath))
        {
            return MibcExportViewModel.ForCompanyFile(
                ShellSession.CompanyDbPath, ShellSession.Passphrase);
        }
        // With neither a store nor a company path, an empty in-memory store is used.
        return new MibcExportViewModel(
            Store.CompanyStore.OpenInMemory(), companyDbPath: null);
    }
}
