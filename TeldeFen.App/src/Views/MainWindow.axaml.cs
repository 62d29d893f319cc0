/*
 * Builds the main menu from the ShellMenu tree for the view model's role, giving top-level entries
 * SVG icons and enabling or disabling leaf items by whether a company is open. Once the
 * DataContext is a ShellViewModel, the window listens to its property changes: a CompanyName
 * change only refreshes item states, while a Role change rebuilds the whole menu. Clicking a leaf
 * logs its path, lets the view model veto screens, then acts by kind: log out, close, open a
 * bundled document, open the crash-log folder or launch a screen.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Svg.Skia;
using TeldeFen.App.Diagnostics;
using TeldeFen.App.ViewModels;
using TeldeFen.Core;

namespace TeldeFen.App.Views;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Null until a ShellViewModel arrives as DataContext; UpdateMenuStates does nothing before
    /// then.
    /// </summary>
    ShellMenuTree _menu;
    private const double IconSize = 32;  // uniform menu icon size (window pixels)

    public MainWindow()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    // At the employee list: Enter moves to the pay-date list.
    private void EmployeeList_KeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key == Avalonia.Input.Key.Enter)
        {
            PayDateList.Focus();
            e.Handled = true;
        }
    }

    private void About_Click(object? sender, RoutedEventArgs e)
    {
        new AboutWindow().Show(this);
    }

    private void LandingTip_Click(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        (DataContext as ShellViewModel)?.SelectFirstEmployee();
        // Marking the press handled stops it from reaching parent controls.
        e.Handled = true;
    }

    private void NextTip_Click(object? sender, RoutedEventArgs e)
    {
        // The card is hidden, the tip swapped, and opacity restored by a Background-priority post,
        // which runs after higher-priority dispatcher work queued by the change.
        var card = this.FindControl<Border>("LandingTipCard");
        if (card is not null) card.Opacity = 0;
        (DataContext as ShellViewModel)?.NextTip();
        if (card is not null)
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => card.Opacity = 1, Avalonia.Threading.DispatcherPriority.Background);
    }

    void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (DataContext is not ShellViewModel vm) return;
        // Removing before adding keeps a single subscription when this method runs again, as it
        // does on every Role change.
        vm.PropertyChanged -= OnViewModelPropertyChanged;
        vm.PropertyChanged += OnViewModelPropertyChanged;

        // The menu is rebuilt from scratch, so role changes can add or remove whole entries.
        _menu = ShellMenu.Build(GetType().Assembly, (DataContext as ShellViewModel)?.Role);
        MainMenu.Items.Clear();
        foreach (var n in _menu.Menus) MainMenu.Items.Add(BuildItem(n, topLevel: true));
        UpdateMenuStates();
    }

    void OnViewModelPropertyChanged(object? sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ShellViewModel.CompanyName))
            UpdateMenuStates();
        // A Role change reuses the DataContext path to rebuild the menu for the new role.
        if (e.PropertyName == nameof(ShellViewModel.Role))
            OnDataContextChanged(sender, e);
    }

    MenuItem BuildItem(ShellMenuNode node, bool topLevel = false)
    {
        var item = new MenuItem { Header = node.Name, Tag = node };
        if (topLevel)
        {
            var uri = ShellMenuIcons.ResourceUri(node.Name);
            // The template ignores its data, so a top-level entry shows only its icon; the name
            // stays in Header.
            item.HeaderTemplate = new FuncDataTemplate<string>((_, _) => MenuIcon(uri));
        }
        // Folders recurse into their children and get no click handler; every other kind is
        // clickable.
        if (node.Kind == ShellMenuKind.Folder)
            foreach (var c in node.Children) item.Items.Add(BuildItem(c));
        else
            item.Click += ScreenOrAction_Click;
        return item;
    }

    static Image MenuIcon(string uri)
    {
        var image = new Image
        {
            Source = new SvgImage
            {
                Source = Avalonia.Svg.Skia.SvgSource.Load(uri, null)
            },
            Width = IconSize, Height = IconSize,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
        };
        image.Classes.Add("menu-icon");
        return image;
    }

    void UpdateMenuStates()
    {
        if (_menu is null) return;
        // A company counts as open exactly when CompanyName is non-null.
        var open = (DataContext as ShellViewModel)?.CompanyName is not null;
        ApplyStates(MainMenu, _menu.Menus, open);
    }

    static void ApplyStates(ItemsControl container,
        IEnumerable<ShellMenuNode> nodes, bool companyOpen)
    {
        // Zip pairs items and nodes by position and stops at the shorter sequence.
        foreach (var (item, node) in container.Items.OfType<MenuItem>()
                     .Zip(nodes))
        {
            // Skips any item whose Tag is not the very node at that position.
            if (item.Tag is not ShellMenuNode n || !ReferenceEquals(n, node))
                continue;
            if (node.Kind == ShellMenuKind.Folder)
                ApplyStates(item, node.Children, companyOpen);
            else
            {
                var state = node.StateOf(companyOpen);
                // Only Enabled makes an item clickable; every other state disables it.
                item.IsEnabled = state == ShellItemState.Enabled;
                ToolTip.SetTip(item, node.DisabledTooltip(companyOpen));
            }
        }
    }

    void ScreenOrAction_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: ShellMenuNode node }) return;
        CrashLog.Event($"menu {node.Path}");
        // defence in depth: screens the view model refuses are not opened
        if (node.Kind == ShellMenuKind.Screen &&
            DataContext is ShellViewModel gateVm && !gateVm.CanOpen(node.Path))
            return;
        switch (node.Kind)
        {
            case ShellMenuKind.Logout:
                (DataContext as ShellViewModel)?.LogoutCompany();
                break;
            case ShellMenuKind.Exit:
                Close();
                break;
            // The when guards mean an OpenDoc without LocalFile or a Screen without Screen does
            // nothing.
            case ShellMenuKind.OpenDoc when node.LocalFile is not null:
                OpenLocalDoc(node.LocalFile);
                break;
            case ShellMenuKind.OpenFolder:
                CrashLog.OpenFolder();
                break;
            case ShellMenuKind.Screen when node.Screen is not null:
                ScreenLauncher.Open(node, this);
                break;
        }
    }

    // Opens a bundled doc in the default app,
    // walking up from the running binary until the file is found.
    static void OpenLocalDoc(string relativePath)
    {
        // For example, from bin/Debug/net8.0 it checks there, then Debug, bin, and upward until
        // the root's null Parent; nothing opens if no match exists.
        var dir = new System.IO.DirectoryInfo(AppContext.BaseDirectory);
        string? hit = null;
        while (dir is not null && hit is null)
        {
            var candidate = System.IO.Path.Combine(dir.FullName, relativePath);
            if (System.IO.File.Exists(candidate)) hit = candidate;
            dir = dir.Parent;
        }
        if (hit is null) return;
        // UseShellExecute hands the file to the system's default app; only this local Process
        // object is disposed.
        using var p = System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo { FileName = hit, UseShellExecute = true });
    }
}
