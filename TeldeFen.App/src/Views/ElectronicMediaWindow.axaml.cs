/*
 * Window code-behind that hands user actions to an ElectronicMediaViewModel, which it owns and
 * disposes on close. The view model is opened against the session's company file when a path is
 * set and the session is writable, and otherwise against an in-memory store.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using TeldeFen.App.ViewModels;
using TeldeFen.Store;

namespace TeldeFen.App.Views;

[ShellScreen("SARS > Tax Year End > Generate IRP5 / IT3(a) Electronic Media")]
public sealed partial class ElectronicMediaWindow : Window
{
    public ElectronicMediaWindow() : this(OpenCurrentCompany()) { }

    public ElectronicMediaWindow(ElectronicMediaViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
        // The view owns the VM's file store; dispose it with the window.
        Closed += (_, _) => viewModel.Dispose();
    }

    /// <summary>
    /// A null or empty path, or a read-only session, falls back to an in-memory store with null
    /// remaining arguments.
    /// </summary>
    private static ElectronicMediaViewModel OpenCurrentCompany()
    => ShellSession.CompanyPath is { Length: > 0 } companyPath && ShellSession.IsWritable
        ? ElectronicMediaViewModel.ForCompanyFile(companyPath, ShellSession.Passphrase)
        : new ElectronicMediaViewModel(CompanyStore.OpenInMemory(), null, null, null);

    private void Generate_Click(object? sender, RoutedEventArgs e)
        => (DataContext as ElectronicMediaViewModel)?.Generate();

    private void Mode_CheckedChanged(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ElectronicMediaViewModel vm || sender is not RadioButton radio) return;
        // Unchecking one radio also raises this event, so only the newly checked button calls
        // RequestLive, and any radio not named LiveRadio or labelled LIVE requests non-live.
        if (radio.IsChecked == true)
            vm.RequestLive(
                radio.Name == nameof(LiveRadio) || radio.Content as string == "LIVE");
    }

    private async void Browse_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ElectronicMediaViewModel vm) return;
        // The picker starts in the current output folder only if that directory exists.
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Output folder for the generated file",
            AllowMultiple = false,
            SuggestedStartLocation = vm.OutputFolder is { Length: > 0 } current
                                     && Directory.Exists(current)
                ? await StorageProvider.TryGetFolderFromPathAsync(current)
                : null
        });
        // An empty result leaves OutputFolder unchanged.
        if (folders.Count > 0)
            vm.OutputFolder = folders[0].Path.LocalPath;
    }
}
