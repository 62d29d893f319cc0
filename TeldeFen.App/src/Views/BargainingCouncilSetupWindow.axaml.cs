/*
 * Window for bargaining council setup that passes text box values and list selections to its view
 * model. The parameterless constructor builds the view model from the shell session's company
 * path, and the window disposes the view model once it is closed. Each handler acts only when the
 * DataContext is that view model.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TeldeFen.App.ViewModels;
using TeldeFen.Store;

namespace TeldeFen.App.Views;

[ShellScreen("Utilities > Bargaining Councils > Furniture > Setup")]
public sealed partial class BargainingCouncilSetupWindow : Window
{
    public BargainingCouncilSetupWindow()
        : this(OpenCurrentCompany())
    {
    }

    public BargainingCouncilSetupWindow(BargainingCouncilSetupViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
        // Disposing on Closed ties the view model's lifetime to this window.
        Closed += (_, _) => viewModel.Dispose();
    }

    private static BargainingCouncilSetupViewModel OpenCurrentCompany()
    {
        var path = ShellSession.CompanyPath;
        // With no company path, edits go to an in-memory store instead of the company file.
        if (path is null)
        {
            return new BargainingCouncilSetupViewModel(CompanyStore.OpenInMemory());
        }

        return BargainingCouncilSetupViewModel.ForCompanyFile(path, ShellSession.Passphrase);
    }

    private void Hours_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is BargainingCouncilSetupViewModel viewModel)
        {
            // Null box text becomes an empty string, so the view model never receives null.
            viewModel.SetWeeklyHours(HoursBox.Text ?? string.Empty);
        }
    }

    private void Add_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is BargainingCouncilSetupViewModel viewModel)
        {
            // The key comes from Key_Selected, or is empty if no key was chosen.
            viewModel.AddMapping(viewModel.SelectedKey ?? string.Empty, CodeBox.Text ?? string.Empty, TypeBox.Text ?? string.Empty);
        }
    }

    private void Update_Click(object? sender, RoutedEventArgs e)
    {
        // Nothing happens unless a row is selected.
        if (DataContext is BargainingCouncilSetupViewModel viewModel && viewModel.SelectedRow is { } row)
        {
            viewModel.UpdateMapping(row, CodeBox.Text ?? string.Empty, TypeBox.Text ?? string.Empty);
        }
    }

    private void Deactivate_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is BargainingCouncilSetupViewModel viewModel && viewModel.SelectedRow is { } row)
        {
            viewModel.Deactivate(row);
        }
    }

    private void Key_Selected(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is BargainingCouncilSetupViewModel viewModel && KeyList.SelectedItem is CouncilKey key)
        {
            // Stores only the key's name, which Add_Click later passes to AddMapping.
            viewModel.SelectedKey = key.Name;
        }
    }
}
