/*
 * Edits lookup code tables by forwarding list selection and button clicks to a
 * LookupCodeEditorViewModel. The default constructor builds a view model only when the shell
 * session is writable and a store opens; otherwise _viewModel stays null and every handler returns
 * early. Rename and move act on the selected row's Id.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TeldeFen.App.ViewModels;
using TeldeFen.Store;

namespace TeldeFen.App.Views;

[ShellScreen("Company setup > System > Types > Code Tables")]
public sealed partial class LookupCodeWindow : Window
{
    private readonly LookupCodeEditorViewModel? _viewModel;

    // Owns and disposes its own store connection.
    public LookupCodeWindow()
    {
        InitializeComponent();
        // If the session is read-only or OpenStore returns null, no DataContext is set.
        if (ShellSession.IsWritable)
        {
            var store = ShellSession.OpenStore();
            if (store is not null)
            {
                store.Actor = ShellSession.Actor;
                _viewModel = new LookupCodeEditorViewModel(store, ownsStore: true);
                DataContext = _viewModel;
                // The view model was given ownsStore: true, so disposing it on close releases the
                // store.
                Closed += (_, _) => _viewModel.Dispose();
            }
        }
    }

    // Test seam: inject a view model (no window/shell needed).
    public LookupCodeWindow(LookupCodeEditorViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
    }

    private void KindList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_viewModel is null) return;
        int index = KindList.SelectedIndex;
        // SelectedIndex is -1 when the selection is cleared; otherwise the index is read as a
        // position in Kinds.
        if (index >= 0 && index < LookupCodeEditorViewModel.Kinds.Count)
        {
            _viewModel.SelectedKind = LookupCodeEditorViewModel.Kinds[index].Kind;
        }
    }

    private void Add_Click(object? sender, RoutedEventArgs e)
    {
        if (_viewModel is null) return;
        _viewModel.AddCode(CodeBox.Text ?? string.Empty);
    }

    private void Rename_Click(object? sender, RoutedEventArgs e)
    {
        if (_viewModel is null) return;
        if (CodeList.SelectedItem is LookupCodeRow row)
        {
            // A null CodeBox.Text sends the row's current code back unchanged.
            _viewModel.RenameCode(row.Id, CodeBox.Text ?? row.Code);
        }
    }

    private void Up_Click(object? sender, RoutedEventArgs e) => Move(-1);

    private void Down_Click(object? sender, RoutedEventArgs e) => Move(1);

    /// <summary>
    /// Up passes -1 and Down passes 1; without a selected row nothing moves.
    /// </summary>
    private void Move(int delta)
    {
        if (_viewModel is null) return;
        if (CodeList.SelectedItem is LookupCodeRow row)
        {
            _viewModel.MoveCode(row.Id, delta);
        }
    }
}
