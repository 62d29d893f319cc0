/*
 * Handles one part of the main window: a Ctrl+D shortcut, date-driven navigation of pay items, and
 * code-built row templates. The shortcut and the date reaction both work through the home page
 * view model exposed by MainWindowViewModel. When that view model's checking payment period date
 * changes, the year of the new date is compared with the last year seen, and pay items are moved
 * to the previous or next period. The static builders create controls whose bindings resolve
 * against whatever item becomes their data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using TeldeFen.App.ViewModels;
using TeldeFen.Core.Enums;

namespace TeldeFen.App.Views;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Shared by the templates for secondary text such as codes, labels and group titles.
    /// </summary>
    private static readonly IBrush MutedBrush = new ImmutableSolidColorBrush(0xFF6B6B6B);

    /// <summary>
    /// Starts at 0, so the first date seen (any positive year) takes the NextPeriod branch.
    /// </summary>
    private int _lastPayYear;

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        KeyDown += OnKeyDown;
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // HasFlag also matches when other modifiers are held with Control, for example
        // Ctrl+Shift+D.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control) && e.Key == Key.D)
        {
            if (DataContext is MainWindowViewModel main && main.HomePageVm.CanOpenCheckForPaymentPeriod)
                main.HomePageVm.OpenCheckForPaymentPeriodCommand.Execute(null);

            // The key is marked handled even when the command is not allowed to run, so it goes no
            // further.
            e.Handled = true;
        }
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        if (DataContext is not MainWindowViewModel main)
        {
            return;
        }

        // The lambda captures this main instance and keeps reacting to its home page view model.
        main.HomePageVm.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName != nameof(HomePageViewModel.CheckingPaymentPeriodDate) || main.HomePageVm.CheckingPaymentPeriodDate is null)
                return;

            var d = main.HomePageVm.CheckingPaymentPeriodDate.Value;

            // Example: with the last year at 2024, a date in 2023 goes to LastPeriod, while a date
            // in 2024 or 2025 goes to NextPeriod.
            if (d.Year < _lastPayYear)
                main.HomePageVm.NavigatePayItemsAsync(NavPayItems.LastPeriod, d).ConfigureAwait(false);
            else
                main.HomePageVm.NavigatePayItemsAsync(NavPayItems.NextPeriod, d).ConfigureAwait(false);

            // Stored after navigating, so the next date change is compared against this year.
            _lastPayYear = d.Year;
        };
    }

    private static Control BuildPayItemGroupTemplate()
    {
        var panel = new StackPanel { Spacing = 2 };

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            Foreground = MutedBrush
        };
        // Binding paths are resolved against each item's data context when the template is used.
        title.Bind(TextBlock.TextProperty, new Binding("GroupTitle"));
        // Hides only the title when HasGroupTitle is false, leaving the row below visible.
        title.Bind(Visual.IsVisibleProperty, new Binding("HasGroupTitle"));
        panel.Children.Add(title);

        // The fixed 90 and 140 columns with a star middle match the company row, so their columns
        // line up.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("90,*,140") };

        var code = new TextBlock { Foreground = MutedBrush };
        Grid.SetColumn(code, 0);
        code.Bind(TextBlock.TextProperty, new Binding("Code"));
        row.Children.Add(code);

        var description = new TextBlock();
        Grid.SetColumn(description, 1);
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        row.Children.Add(description);

        var amount = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetColumn(amount, 2);
        amount.Bind(TextBlock.TextProperty, new Binding("AmountText"));
        row.Children.Add(amount);

        panel.Children.Add(row);
        return panel;
    }

    private static Control BuildCompanyRowTemplate()
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("90,*,140") };

        var label = new TextBlock
        {
            Text = "company",
            Foreground = MutedBrush
        };
        Grid.SetColumn(label, 0);
        row.Children.Add(label);

        var name = new TextBlock();
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        row.Children.Add(name);

        var amount = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetColumn(amount, 2);
        amount.Bind(TextBlock.TextProperty, new Binding("AmountText"));
        row.Children.Add(amount);

        return row;
    }

    private static Control BuildSummaryRowTemplate()
    {
        // Labels take a fixed 230 width, and values are right-aligned in the remaining space.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("230,*") };

        var label = new TextBlock { Foreground = MutedBrush };
        Grid.SetColumn(label, 0);
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        row.Children.Add(label);

        var value = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetColumn(value, 1);
        value.Bind(TextBlock.TextProperty, new Binding("ValueText"));
        row.Children.Add(value);

        return row;
    }
}
