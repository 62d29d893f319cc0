/*
 * Code-behind for a backup window that sets a BackupViewModel as its data context, forwards button
 * clicks to it and disposes it when the window closes. Backup and restore run through Say, which
 * shows invalid-operation, I/O and access errors as a message on the view model. The folder and
 * file pickers write the chosen local path back to the view model.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using TeldeFen.App.ViewModels;

namespace TeldeFen.App.Views;

/// <summary>
/// The backup screen: choose where backups go, back up now, restore an earlier
/// backup.
/// </summary>
[ShellScreen("Company setup > System > Configuration > Backup")]
public sealed partial class BackupWindow : Window
{
    private readonly BackupViewModel _vm;

    public BackupWindow() : this(new BackupViewModel())
    {
    }

    public BackupWindow(BackupViewModel viewModel)
    {
        _vm = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        DataContext = viewModel;
        InitializeComponent();
        // Disposal is tied to this window's Closed event, so the view model shouldn't be reused
        // after the window closes.
        Closed += (_, _) => viewModel.Dispose();
    }

    private void BackupNow_Click(object? sender, RoutedEventArgs e) => Say(() => _vm.BackupNow());

    private void Refresh_Click(object? sender, RoutedEventArgs e) => _vm.Refresh();

    private void Restore_Click(object? sender, RoutedEventArgs e) => Say(() =>
    {
        _vm.ConfirmRestore();
        // Say ignores the action's result, so this null only fits the Func<string?> signature.
        return null;
    });

    private async void BrowseFolder_Click(object? sender, RoutedEventArgs e)
    {
        // The picker starts in the current backup folder only when that folder is set and exists
        // on disk. Otherwise the picker uses its default.
        var picked = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Backup folder for this company",
            AllowMultiple = false,
            SuggestedStartLocation = _vm.BackupFolder is { Length: > 0 } folder
                                     && System.IO.Directory.Exists(folder)
                ? await StorageProvider.TryGetFolderFromPathAsync(folder)
                : null,
        });
        if (picked.Count > 0) _vm.BackupFolder = picked[0].Path.LocalPath;
    }

    private async void RestoreFile_Click(object? sender, RoutedEventArgs e)
    {
        var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose a backup to restore",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Backup") { Patterns = new[] { "*.db" } },
                FilePickerFileTypes.All,
            },
        });
        if (picked.Count > 0)
        {
            _vm.ChooseBackupFile(picked[0].Path.LocalPath);
            // Clearing the selection first makes the next assignment a real change, even when the
            // chosen backup was already selected.
            BackupList.SelectedItem = null;
            BackupList.SelectedItem = _vm.SelectedBackup;
        }
    }

    private void Say(Func<string?> action)
    {
        try
        {
            action();
        }
        catch (Exception exception) when (exception
            is InvalidOperationException or System.IO.IOException or UnauthorizedAccessException)
        {
            // Any other exception type isn't caught and leaves the click handler.
            _vm.ReportError(exception.Message);
        }
    }
}
