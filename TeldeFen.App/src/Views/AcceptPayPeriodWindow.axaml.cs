/*
 * Code-behind for a pay period acceptance window that binds a view model and gates acceptance
 * behind a confirmation panel. Accept only reveals the panel, Confirm hides it and then accepts,
 * and Cancel just hides it.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TeldeFen.App.ViewModels;
using TeldeFen.Core;
using System;

namespace TeldeFen.App.Views;

[ShellScreen("Pay run > Accept Pay Period")]
public sealed partial class AcceptPayPeriodWindow : Window
{
    private readonly AcceptPeriodViewModel _vm;

    public AcceptPayPeriodWindow()
        : this(new AcceptPeriodViewModel())
    {
    }

    public AcceptPayPeriodWindow(AcceptPeriodViewModel viewModel)
    {
        _vm = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        DataContext = viewModel;
        InitializeComponent();
        // The window disposes the view model when it closes, even one passed in by a caller, so it
        // must not be reused afterwards.
        Closed += (_, _) => viewModel.Dispose();
    }

    private void Refresh_Click(object? sender, RoutedEventArgs e)
    {
        ViewModel.Refresh();
    }

    private void Accept_Click(object? sender, RoutedEventArgs e)
    {
        ConfirmPanel.IsVisible = true;
    }

    private void Confirm_Click(object? sender, RoutedEventArgs e)
    {
        ConfirmPanel.IsVisible = false;
        try
        {
            // Only these two exception types are reported on the view model; any other propagates.
            ViewModel.Accept(null);
        }
        catch (InvalidOperationException ex)
        {
            ViewModel.ReportError(ex.Message);
        }
        catch (PeriodBackupException ex)
        {
            ViewModel.ReportError(ex.Message);
        }
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e)
    {
        ConfirmPanel.IsVisible = false;
    }

    private AcceptPeriodViewModel ViewModel => _vm;
}
