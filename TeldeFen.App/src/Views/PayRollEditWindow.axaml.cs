/*
 * Payroll edit window that binds to a PayRollEditViewModel and passes the add, remove and save
 * button clicks to it.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TeldeFen.App.ViewModels;
using TeldeFen.Store;

namespace TeldeFen.App.Views;

[ShellScreen("Pay run > Edit Payroll")]
public sealed partial class PayRollEditWindow : Window
{
    /// <summary>
    /// Builds the view model from the shell session's current company, then chains to the main
    /// constructor.
    /// </summary>
    public PayRollEditWindow() : this(OpenCurrentCompany())
    {
    }

    public PayRollEditWindow(PayRollEditViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
    }

    private static PayRollEditViewModel OpenCurrentCompany()
    {
        var path = ShellSession.CompanyPath;
        // With no company path, a view model over a null store is made instead.
        if (path == null)
            return new PayRollEditViewModel((CompanyStore?)null, true);
        return new PayRollEditViewModel(path, ShellSession.Passphrase);
    }

    private void AddLine_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is PayRollEditViewModel vm)
            vm.AddLine();
    }

    private void RemoveLine_Click(object? sender, RoutedEventArgs e)
    {
        // Does nothing unless the selected grid row is a PayRollLineRow.
        if (DataContext is PayRollEditViewModel vm && LineGrid.SelectedItem is { } row && row is PayRollLineRow prow)
            vm.RemoveLine(prow);
    }

    private void Save_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is PayRollEditViewModel vm)
            vm.Save();
    }
}
