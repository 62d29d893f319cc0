/*
 * Runs the Metal Industries bargaining council setup screen by passing button clicks and text-box
 * input to a BargainingCouncilSetupViewModel. The view model is built for the current company
 * file, or for an in-memory store when no company is open. Choosing a key in the list stores its
 * name on the view model, and the add actions then use it. The window disposes the view model when
 * it closes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using TeldeFen.App.ViewModels;
using TeldeFen.Store;

namespace TeldeFen.App.Views;

[ShellScreen("Utilities > Bargaining Councils > Metal Industries > Setup")]
public sealed partial class MetalBargainingCouncilSetupWindow : Window
{
    public MetalBargainingCouncilSetupWindow()
        : this(OpenCurrentCompany())
    {
    }

    public MetalBargainingCouncilSetupWindow(BargainingCouncilSetupViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
        // The window takes ownership, so even a view model passed in by the caller is disposed on
        // close.
        Closed += (_, _) => viewModel.Dispose();
    }

    private static BargainingCouncilSetupViewModel OpenCurrentCompany()
    {
        // A null path means no company is open, so the screen runs against an empty in-memory
        // store instead.
        var companyPath = ShellSession.CompanyPath;
        return companyPath is null
            ? new BargainingCouncilSetupViewModel(CompanyStore.OpenInMemory(), BargainingCouncilSetupViewModel.Metal)
            : BargainingCouncilSetupViewModel.ForCompanyFile(
                companyPath,
                ShellSession.Passphrase,
                BargainingCouncilSetupViewModel.Metal);
    }

    private void Hours_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is BargainingCouncilSetupViewModel vm)
        {
            // Null text becomes an empty string; checking the input is left to the view model.
            vm.SetWeeklyHours(HoursBox.Text ?? string.Empty);
        }
    }

    private void Add_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is BargainingCouncilSetupViewModel vm)
        {
            // The key comes from SelectedKey, which Key_Selected sets, and is empty if no key was
            // ever chosen.
            vm.AddMapping(vm.SelectedKey ?? string.Empty, CodeBox.Text ?? string.Empty, TypeBox.Text ?? string.Empty);
        }
    }

    private void AddFromList_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is BargainingCouncilSetupViewModel vm)
        {
            vm.MapFromListEntry(vm.SelectedKey ?? string.Empty, ListEntryBox.Text ?? string.Empty);
        }
    }

    private void Update_Click(object? sender, RoutedEventArgs e)
    {
        // Update and Deactivate do nothing unless a mapping row is selected.
        if (DataContext is BargainingCouncilSetupViewModel vm && vm.SelectedRow is { } row)
        {
            vm.UpdateMapping(row, CodeBox.Text ?? string.Empty, TypeBox.Text ?? string.Empty);
        }
    }

    private void Deactivate_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is BargainingCouncilSetupViewModel vm && vm.SelectedRow is { } row)
        {
            vm.Deactivate(row);
        }
    }

    private void Key_Selected(object? sender, SelectionChangedEventArgs e)
    {
        // A cleared selection is not a CouncilKey, so SelectedKey keeps its previous value.
        if (DataContext is BargainingCouncilSetupViewModel vm && KeyList.SelectedItem is CouncilKey key)
        {
            vm.SelectedKey = key.Name;
        }
    }
}
