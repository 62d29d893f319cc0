/*
 * Hosts the Textile bargaining council setup, bound to a BargainingCouncilSetupViewModel built for
 * the current company file or, without one, an in-memory store. Each button handler reads the text
 * boxes, turns null text into empty strings and passes it to the view model, which does the actual
 * work. Picking an entry in KeyList sets the view model's SelectedKey, which Add and AddFromList
 * then use. The view model is disposed when the window closes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TeldeFen.App.ViewModels;
using TeldeFen.Store;

namespace TeldeFen.App.Views;

/// <summary>
/// TBC setup: weekly hours and the list-row → system-type mappings.
/// </summary>
[ShellScreen("Utilities > Bargaining Councils > Textile > Setup")]
public sealed partial class TextileBargainingCouncilSetupWindow : Window
{
    /// <summary>
    /// The parameterless path opens whichever company the shell session currently points at.
    /// </summary>
    public TextileBargainingCouncilSetupWindow()
        : this(OpenCurrentCompany())
    {
    }

    public TextileBargainingCouncilSetupWindow(BargainingCouncilSetupViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
        // The window disposes the view model on close, even one supplied by a caller.
        Closed += (_, _) => viewModel.Dispose();
    }

    private static BargainingCouncilSetupViewModel OpenCurrentCompany()
    {
        var path = ShellSession.CompanyPath;
        // With no company path in the session, the screen still works against a throwaway
        // in-memory store.
        return path is null
            ? new BargainingCouncilSetupViewModel(CompanyStore.OpenInMemory(),
                BargainingCouncilSetupViewModel.Textile)
            : BargainingCouncilSetupViewModel.ForCompanyFile(path,
                ShellSession.Passphrase, BargainingCouncilSetupViewModel.Textile);
    }

    private void Hours_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is BargainingCouncilSetupViewModel vm)
        {
            vm.SetWeeklyHours(HoursBox.Text ?? string.Empty);
        }
    }

    private void Add_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is BargainingCouncilSetupViewModel vm)
        {
            vm.AddMapping(vm.SelectedKey ?? string.Empty, CodeBox.Text ?? string.Empty,
                TypeBox.Text ?? string.Empty);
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
        // Update and Deactivate do nothing when no row is selected.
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
        // A cleared selection or a non-CouncilKey item leaves SelectedKey as it was.
        if (DataContext is BargainingCouncilSetupViewModel vm &&
            KeyList.SelectedItem is CouncilKey picked)
        {
            vm.SelectedKey = picked.Name;
        }
    }
}
