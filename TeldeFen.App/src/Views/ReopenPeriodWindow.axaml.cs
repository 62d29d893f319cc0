/*
 * Hosts the re-open closed period screen: the view model is the data context, the Refresh and
 * Reopen buttons call into it, and it is disposed when the window closes.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using TeldeFen.App.ViewModels;

namespace TeldeFen.App.Views;

/// <summary>
/// Re-Open Closed Period
/// (Pay run > Direct Processing > Re-Open Closed Period).
/// </summary>
[ShellScreen("Pay run > Direct Processing > Re-Open Closed Period")]
public sealed partial class ReopenPeriodWindow : Window
{
    private readonly ReopenPeriodViewModel _vm;

    /// <summary>
    /// The parameterless constructor builds its own view model, which this window then owns.
    /// </summary>
    public ReopenPeriodWindow() : this(new ReopenPeriodViewModel()) { }

    public ReopenPeriodWindow(ReopenPeriodViewModel viewModel)
    {
        _vm = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        DataContext = viewModel;
        InitializeComponent();
        // A view model passed in is disposed here, so the caller gives up ownership of it.
        Closed += (_, _) => viewModel.Dispose();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => ViewModel.Refresh();
    private void Reopen_Click(object sender, RoutedEventArgs e) => ViewModel.ConfirmReopen();

    private ReopenPeriodViewModel ViewModel => _vm;
}
