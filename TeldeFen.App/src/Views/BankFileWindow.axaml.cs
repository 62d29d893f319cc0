using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using TeldeFen.App.ViewModels;

namespace TeldeFen.App.Views;

/// <summary>Bank file export: picks a pay date, a bank writer, the company account / branch, a reference and
/// description, and an output file. The dialog is a thin glue layer around <see cref="BankFileViewModel"/>.</summary>
[ShellScreen("Imports and exports > Export > Bank File")]
public sealed partial class BankFileWindow : Window
{
    private readonly BankFileViewModel? _viewModel;

    /// <summary>The menu's entry: the session's company file, or an empty in-memory one when none is open.</summary>
    public BankFileWindow()
        : this(ShellSession.CompanyPath is { } path
            ? BankFileViewModel.ForCompanyFile(path, ShellSession.Passphrase)
            : new BankFileViewModel(Store.CompanyStore.OpenInMemory()))
    {
    }

    public BankFileWindow(BankFileViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent(); // the compiled AVLN-generated partial
        // The view model is disposed when the window closes, so one view model instance must not
        // be shared with another window or reused after this one is shut.
        if (viewModel != null) Closed += (_, _) => viewModel.Dispose();
    }

    /// <summary>
    /// async void because it is an event handler; nothing is exported unless a path was picked.
    /// </summary>
    private async void Export_Click(object? sender, RoutedEventArgs e)
    {
        if (_viewModel == null) return;
        var path = await PickSaveFileAsync();
        if (path == null) return;
        _viewModel.Export(path);
    }

    /// <summary>
    /// Returns null when there is no storage provider or the user cancels; the filter uses the
    /// writer's extension (".csv" when none), with "All files" kept as a fallback.
    /// </summary>
    private async Task<string?> PickSaveFileAsync()
    {
        var storage = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (storage == null) return null;
        var ext = _viewModel?.WriterExtension ?? ".csv";
        var extName = ext.TrimStart('.');
        var types = new List<FilePickerFileType>
        {
            new(extName.ToUpperInvariant() + " file") { Patterns = new[] { "*" + ext } },
            FilePickerFileTypes.All
        };
        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save bank file as",
            SuggestedFileName = _viewModel?.SuggestedFileName ?? "bankfile",
            FileTypeChoices = types,
        });
        return file?.Path.LocalPath;
    }
}
