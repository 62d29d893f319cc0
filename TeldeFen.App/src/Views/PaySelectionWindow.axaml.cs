using Avalonia.Controls;
using Avalonia.Interactivity;
using TeldeFen.App.ViewModels;
using TeldeFen.Store;

namespace TeldeFen.App.Views
{
    [ShellScreen("Pay run > Initialize Payroll")]
    public sealed partial class PaySelectionWindow : Window
    {
        public PaySelectionWindow()
            : this(ShellSession.Company) { }

        /// <summary>Opens using the given company; without one the window has no view model.</summary>
        public PaySelectionWindow(CompanyStore? store)
        {
            InitializeComponent();
            // Without a company there is no view model, so the bindings have no source and Confirm
            // and Copy do nothing.
            ViewModel  = store is null ? null : new PaySelectionViewModel(store);
            DataContext = ViewModel;
        }

        public PaySelectionViewModel? ViewModel { get; }

        /// <summary>Initialise reveals the confirmation panel first, never writes straight away.</summary>
        private void Initialise_Click(object? sender, RoutedEventArgs e) =>
            ConfirmPanel.IsVisible = true;

        /// <summary>
        /// Hiding the panel before calling Initialise means a second click on the confirm button
        /// cannot start another run while this one is in progress, since the button is no longer
        /// visible.
        /// </summary>
        private void Confirm_Click(object? sender, RoutedEventArgs e)
        {
            ConfirmPanel.IsVisible = false;
            ViewModel?.Initialise();
        }

        private void Cancel_Click(object? sender, RoutedEventArgs e) =>
            ConfirmPanel.IsVisible = false;

        /// <summary>Copies the exception report to the clipboard as text.</summary>
        private async void Copy_Exceptions_Click(object? sender, RoutedEventArgs e)
        {
            // With nothing reported there is nothing to copy, so the clipboard keeps its current
            // contents.
            if (ViewModel is null || ViewModel.ReportRows.Count == 0) return;
            // Clipboard may be null when no platform clipboard is available; in that case nothing
            // is copied.
            if (Clipboard is { } clipboard)
                await clipboard.SetTextAsync(ViewModel.ReportText);
        }
    }
}
