/*
 * Lets the user choose a company file from a recent list or a file browser, and reports the choice
 * to the window's host through events. Both selection paths hand the path to the shared picker
 * view model, which is also the DataContext. Open asks that view model for a request and raises
 * CompanyChosen only when one is produced; Cancel raises Cancelled.
 */
#pragma warning disable CA1416
#nullable enable
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using TeldeFen.App.ViewModels;

namespace TeldeFen.App.Views;

public sealed partial class CompanyPickerWindow : Window
{
    private readonly CompanyPickerViewModel _picker;

    public event Action<CompanyOpenRequest>? CompanyChosen;
    public event Action? Cancelled;

    public CompanyPickerWindow()
        : this(new CompanyPickerViewModel(null)) { }

    public CompanyPickerWindow(CompanyPickerViewModel picker)
    {
        _picker = picker;
        // Assigned before InitializeComponent so bindings find the view model as soon as the
        // markup loads.
        DataContext = picker;
        InitializeComponent();
    }

    public CompanyPickerViewModel Picker => _picker;

    private void RecentList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Only string items are passed on, so clearing the selection does nothing here.
        if (RecentList!.SelectedItem is string path)
        {
            _picker.SelectCompany(path);
        }
    }

    private async void BrowseButton_Click(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "Open company file",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new Avalonia.Platform.Storage.FilePickerFileType("Company file") { Patterns = new[] { "*.db" } },
                Avalonia.Platform.Storage.FilePickerFileTypes.All,
            },
        });
        // A dismissed dialog returns no files and leaves the current choice unchanged.
        if (files.Count == 0) return;
        // Clears the recent-list highlight so it cannot show a different file than the browsed
        // one; the resulting null selection is ignored by the handler above.
        RecentList!.SelectedItem = null;
        _picker.SelectCompany(files[0].Path.LocalPath);
    }

    private void OpenButton_Click(object? sender, RoutedEventArgs e)
    {
        // Without a request the click does nothing, so no event is raised.
        if (_picker.TryGetOpenRequest(out var request))
        {
            CompanyChosen?.Invoke(request);
        }
    }

    private void CancelButton_Click(object? sender, RoutedEventArgs e) => Cancelled?.Invoke();
}
