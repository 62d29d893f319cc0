using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using TeldeFen.App.ViewModels;

namespace TeldeFen.App.Views;

/// <summary>
/// The SARS employee-file reconciliation screen: pick the file, see which employees it updates
/// (before anything is written) and tick the ones you want applied. Disposes the ViewModel when
/// the window closes.
/// </summary>
[ShellScreen("Imports and exports > Import > SARS Employee File")]
public sealed partial class SarsImportWindow : Window
{
    private readonly SarsImportViewModel _vm;

    /// <summary>Opens on the current company's store; failing that, on the company file path, and
    /// failing that, an empty in-memory store so the screen still opens.</summary>
    public SarsImportWindow() : this(OpenCurrentCompany()) { }

    public SarsImportWindow(SarsImportViewModel viewModel)
    {
        _vm = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        DataContext = viewModel;
        InitializeComponent();
        // Closing the window is the only place the ViewModel gets disposed; a ViewModel passed in
        // here must not be shared with another window.
        Closed += (_, _) => viewModel.Dispose();
    }

    /// <summary>
    /// async void is what the Click event signature requires, so an exception thrown by LoadFile is
    /// not caught here.
    /// </summary>
    private async void Open_Click(object? sender, RoutedEventArgs e)
    {
        var path = await PickFileAsync();
        if (!string.IsNullOrEmpty(path))
        {
            _vm.LoadFile(path);
        }
    }

    private void Apply_Click(object? sender, RoutedEventArgs e)
    {
        _vm.Apply();
    }

    private async Task<string?> PickFileAsync()
    {
        // With no top-level or storage provider, no picker can be shown and nothing is loaded.
        var storage = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (storage is null)
        {
            return null;
        }

        var picks = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select File",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("Text Files") { Patterns = ["*.txt"] },
                new FilePickerFileType("Comma Delimited") { Patterns = ["*.csv"] },
                FilePickerFileTypes.All,
            ],
        });
        // Takes the first pick only; a cancelled picker returns an empty list, which yields null.
        return picks.Count > 0 ? picks[0].Path.LocalPath : null;
    }

    private static SarsImportViewModel OpenCurrentCompany()
    {
        // A null session means the store could not be opened, and the fallbacks below take over.
        var session = ShellSession.OpenStore();
        if (session is not null)
        {
            // Changes are attributed to the session's operator.
            session.Actor = ShellSession.Actor;
            return new SarsImportViewModel(session);
        }

        // The open failed - fall back to the company file path, then an empty in-memory store.
        var path = ShellSession.CompanyDbPath;
        // An empty or null company path goes straight to an in-memory store, so changes made in
        // that case are not written to any company file.
        return path is { Length: > 0 }
            ? SarsImportViewModel.ForCompanyFile(path, ShellSession.Passphrase)
            : new SarsImportViewModel(TeldeFen.Store.CompanyStore.OpenInMemory());
    }
}
