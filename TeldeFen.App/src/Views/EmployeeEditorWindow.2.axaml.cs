using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using TeldeFen.App.ViewModels;

namespace TeldeFen.App.Views;

/// <summary>
/// The employee file, as its own window. Spec Modules §2.14, §2.15: add a
/// new employee (defaulted per the templates), edit the file, and reach Loans
/// and Leave. The list bound here is the live working set — Add inserts a
/// blank record straight into it and the editor takes it over in place.
/// </summary>
[ShellScreen("Employee > Employee Data")]
public sealed partial class EmployeeEditorWindow : Window
{
    public EmployeeEditorWindow() : this(new EmployeeEditorViewModel())
    {
    }

    /// <summary>The window over an editor the caller built; closing the window disposes it.</summary>
    public EmployeeEditorWindow(EmployeeEditorViewModel state)
    {
        State = state ?? throw new ArgumentNullException(nameof(state));
        DataContext = state;
        InitializeComponent();
        Closed += (_, _) => state.Dispose();
    }

    /// <summary>The editor the built view binds to and the handlers act on.</summary>
    private EmployeeEditorViewModel State { get; }

    private void Window_KeyDown(object? sender, KeyEventArgs e)
    {
        // F6 saves and closes, as the Save button does.
        if (e.Key == Key.F6)
        {
            Save();
            e.Handled = true;
        }
    }

    private void Save_Click(object? sender, RoutedEventArgs e) => Save();

    private void Cancel_Click(object? sender, RoutedEventArgs e)
    {
        // Cancel goes through the same discard prompt while edits remain unsaved.
        if (State.IsDirty)
        {
            ConfirmText.Text = "Discard changes? The edits on this screen have not been saved.";
            ConfirmPanel.IsVisible = true;
            return;
        }
        Close();
    }

    /// <summary>Opens the Loans screen for the employee on the file (§2.14).</summary>
    public void Loans_Click(object? sender, RoutedEventArgs e)
    {
        if (EmployeeList.SelectedItem is not EmployeeRow employee)
        {
            State.SaveMessage = "Choose an employee first.";
            return;
        }
        // Re-operating the menu entry brings the existing window forward
        // rather than opening a duplicate (Modules §3, rule 1).
        var existing = OwnedWindows.OfType<EmployeeLoanWindow>().FirstOrDefault();
        // Only one Loans window per editor; the selected employee is not compared, so an open one
        // is reused even after switching employee.
        if (existing is not null)
        {
            existing.Activate();
            return;
        }
        // The loans share the editor's store, which the editor closes.
        new EmployeeLoanWindow(new EmployeeLoanViewModel(State.SharedStore!, employee.Id, ownsStore: false)).Show(this);
    }

#if LEAVE_WINDOW // No leave window exists in the App, and no button of this view calls Leave_Click (README).
    /// <summary>Opens the Leave screen for the employee on the file (§2.15).</summary>
    public void Leave_Click(object? sender, RoutedEventArgs e)
    {
        if (EmployeeList.SelectedItem is not EmployeeRow employee)
        {
            State.SaveMessage = "Choose an employee first.";
            return;
        }
        // Same single-window rule as Loans: an open Leave window is brought forward whatever
        // employee it shows.
        var existing = OwnedWindows.OfType<LeaveWindow>().FirstOrDefault();
        if (existing is not null)
        {
            existing.Activate();
            return;
        }
        new LeaveWindow(State, employee) { Owner = this }.Show();
    }
#endif

    // ----- New employee -----

    /// <summary>The entry panel, prefilled from the selected template set so
    /// a large batch of new employees moves fast.</summary>
    private void NewEmployee_Click(object? sender, RoutedEventArgs e)
    {
        // The editor opens the New Employee form only over an open company file.
        if (State.OpenNewEmployee() is not { } form)
        {
            State.SaveMessage = "Open a company file, then add employees to it.";
            return;
        }

        NewEmployeeNumber.Text = "";
        NewEmployeeFirst.Text = "";
        NewEmployeeLast.Text = "";
        NewEmployeeIdentity.Text = "";
        // The pay cycle starts at the form's first cycle; the four text fields start empty.
        NewEmployeeCycle.SelectedItem = form.PayCycle;
        NewEmployeeSection.IsVisible = true;
        NewEmployeeNumber.Focus();
    }

    private void NewEmployee_KeyDown(object? sender, KeyEventArgs e)
    {
        // Escape closes the panel without adding; the typed values stay until the panel is
        // reopened.
        if (e.Key == Key.Escape) { CancelNewEmployee_Click(null, null!); return; }
        // Shift+Enter and other modified Enter presses fall through untouched.
        if (e.Key != Key.Enter || e.KeyModifiers != KeyModifiers.None) return;

        // Enter steps down the fields until the last one, which adds the employee.
        var order = new Control[]
        { NewEmployeeNumber, NewEmployeeFirst, NewEmployeeLast, NewEmployeeIdentity, NewEmployeeCycle };
        // Finds which field holds keyboard focus; null when none does, as when focus sits on the
        // Add or Cancel buttons.
        var on = order.Select((c, k) => (c, k)).Where(p => p.c.IsKeyboardFocusWithin)
            .Select(p => (int?)p.k).FirstOrDefault();
        // From the last field, or from outside the field list, Enter adds the employee instead of
        // moving on.
        if (on is { } k && k < order.Length - 1) order[k + 1].Focus();
        else AddNewEmployee_Click(null, null!);
        e.Handled = true;
    }

    public void AddNewEmployee_Click(object? sender, RoutedEventArgs e)
    {
        // The fields are bound into the form. A refusal keeps the panel open with the form's
        // Status saying why; success closes the form, which hides this panel, and selects the new
        // row, which loads it through the usual path.
        State.SaveNewEmployee();
    }

    public void CancelNewEmployee_Click(object? sender, RoutedEventArgs e)
    {
        NewEmployeeSection.IsVisible = false;
        State.CloseNewEmployee();
    }

    // ----- Discard confirmation -----

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // The close command routes through the same confirmation while
        // edits remain unsaved — never a silent discard.
        if (State.IsDirty && !e.IsProgrammatic)
        {
            // A second close while the prompt is already showing dismisses it, as "Keep editing"
            // would, so the close is still cancelled and nothing is discarded.
            if (ConfirmPanel.IsVisible) ConfirmKeep_Click(null, null!);
            else
            {
                ConfirmText.Text = "Discard changes? The edits on this screen have not been saved.";
                ConfirmPanel.IsVisible = true;
            }
            // Cancelling here keeps the window open; only a programmatic Close, as after Discard
            // or Save, gets past this check.
            e.Cancel = true;
            return;
        }
        base.OnClosing(e);
    }

    public void ConfirmDiscard_Click(object? sender, RoutedEventArgs e)
    {
        // Discard runs before Close so the unsaved flag is cleared; Close is programmatic anyway
        // and skips the prompt.
        State.Cancel();
        Close();
    }

    public void ConfirmKeep_Click(object? sender, RoutedEventArgs e)
    {
        ConfirmPanel.IsVisible = false;
        // Focus moves to a footer button so a stray Enter does not land on the confirmation
        // buttons.
        LoansButton.Focus(); // park the keyboard away from the re-armed prompt
    }

    // ----- Save / Discard -----
    private void Save()
    {
        // Close only after a save that went through: a refused save keeps the window open with
        // the editor's message saying why. Close is programmatic, so it skips the discard prompt.
        if (State.Save())
        {
            Close();
        }
    }

    // ----- Layout -----

    private static readonly IBrush LabelBrush = Brush.Parse("#FF6B6B6B");
    private static readonly IBrush MessageBrush = Brush.Parse("#FF8A1B1B");
    private static readonly IBrush PanelBorderBrush = Brush.Parse("#FFB8B8B8");
    private static readonly IBrush NewEmployeeBackground = Brush.Parse("#FFF4F4F4");
    private static readonly IBrush ConfirmBackground = Brush.Parse("#FFFFF6E5");

    private ComboBox EmployeeList = null!;
    private TextBlock ArchivedBanner = null!;
    private TextBox IdentityNumber = null!;
    private TextBox PassportNumber = null!;
    private TextBox IncomeTaxNumber = null!;
    private TextBox NatureOfPerson = null!;
    private TextBox DateOfBirth = null!;
    private TextBox MaritalStatus = null!;
    private CheckBox TaxDirective = null!;
    private TextBox TaxDirectivePct = null!;
    private TextBox RevenueOffice = null!;
    private ComboBox PaymentMethod = null!;
    private ComboBox PayPoint = null!;
    private TextBox BankName = null!;
    private TextBox BankAccountNumber = null!;
    private TextBox BankBranchCode = null!;
    private TextBox BankAccountHolderName = null!;
    private TextBox EmployeeNumber = null!;
    private ComboBox JobTitle = null!;
    private ComboBox Department = null!;
    private ComboBox CostCentre = null!;
    private ComboBox Area = null!;
    private ComboBox Category = null!;
    private ComboBox Grade = null!;
    private ComboBox JobGrade = null!;
    private ComboBox Status = null!;
    private ComboBox PayCycleList = null!;
    private TextBox DateJoined = null!;
    private TextBox DateTerminated = null!;
    private TextBlock SaveMessage = null!;
    private Border NewEmployeeSection = null!;
    private TextBox NewEmployeeNumber = null!;
    private TextBox NewEmployeeFirst = null!;
    private TextBox NewEmployeeLast = null!;
    private TextBox NewEmployeeIdentity = null!;
    private ComboBox NewEmployeeCycle = null!;
    private TextBlock NewEmployeeStatus = null!;
    private Button NewEmployeeAddButton = null!;
    private Button NewEmployeeCancelButton = null!;
    private Border ConfirmPanel = null!;
    private TextBlock ConfirmText = null!;
    private Button ConfirmDiscard = null!;
    private Button ConfirmKeep = null!;
    private Button NewEmployeeButton = null!;
    private Button LoansButton = null!;
    private Button SaveButton = null!;
    private Button CancelButton = null!;

    private void InitializeComponent()
    {
        Title = "Employee Data";
        Width = 1100;
        Height = 760;
        MinWidth = 960;
        MinHeight = 620;
        KeyDown += Window_KeyDown;

        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("muted"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, LabelBrush) },
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("group"))
        {
            Setters =
            {
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                new Setter(TextBlock.FontSizeProperty, 14d),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 12, 0, 6)),
            },
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("label"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, LabelBrush),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 12, 0)),
            },
        });
        Styles.Add(new Style(x => x.OfType<Grid>().Class("rows").Child().OfType<TextBox>())
        {
            Setters =
            {
                new Setter(Layoutable.MarginProperty, new Thickness(0, 3, 0, 3)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
            },
        });
        Styles.Add(new Style(x => x.OfType<Grid>().Class("rows").Child().OfType<ComboBox>())
        {
            Setters =
            {
                new Setter(Layoutable.MarginProperty, new Thickness(0, 3, 0, 3)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
            },
        });
        Styles.Add(new Style(x => x.OfType<TextBox>().Class("field"))
        {
            Setters = { new Setter(InputElement.IsEnabledProperty, new Binding("!IsReadOnly")) },
        });
        Styles.Add(new Style(x => x.OfType<ComboBox>().Class("lookup"))
        {
            Setters = { new Setter(InputElement.IsEnabledProperty, new Binding("!IsReadOnly")) },
        });

        // Header: employee picker and archived notice.
        EmployeeList = new ComboBox
        {
            Name = nameof(EmployeeList),
            Width = 380,
            [!ItemsControl.ItemsSourceProperty] = new Binding("Employees"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedEmployee"),
            ItemTemplate = new FuncDataTemplate<EmployeeRow>((_, _) =>
                new TextBlock { [!TextBlock.TextProperty] = new Binding(nameof(EmployeeRow.FullName)) }),
        };
        ArchivedBanner = new TextBlock
        {
            Name = nameof(ArchivedBanner),
            Classes = { "muted" },
            VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.TextProperty] = new Binding("ArchivedBanner"),
            [!Visual.IsVisibleProperty] = new Binding("IsArchived"),
        };
        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            [Grid.RowProperty] = 0,
            Children =
            {
                new TextBlock { Text = "Employee", FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center },
                EmployeeList,
                ArchivedBanner,
            },
        };

        // Identity
        IdentityNumber = FieldBox(nameof(IdentityNumber), "IdentityNumber", 0);
        IdentityNumber.Watermark = "13 digits";
        PassportNumber = FieldBox(nameof(PassportNumber), "PassportNumber", 1);
        IncomeTaxNumber = FieldBox(nameof(IncomeTaxNumber), "IncomeTaxNumber", 2);
        NatureOfPerson = FieldBox(nameof(NatureOfPerson), "NatureOfPerson", 3);
        NatureOfPerson.Width = 80;
        NatureOfPerson.HorizontalAlignment = HorizontalAlignment.Left;
        NatureOfPerson.Watermark = "A";
        DateOfBirth = FieldBox(nameof(DateOfBirth), "DateOfBirth", 4);
        DateOfBirth.Watermark = "yyyy-mm-dd";
        MaritalStatus = FieldBox(nameof(MaritalStatus), "MaritalStatus", 5);
        var identityGrid = RowsGrid(6,
            RowLabel("Identity number", 0), IdentityNumber,
            RowLabel("Passport number", 1), PassportNumber,
            RowLabel("Income tax number", 2), IncomeTaxNumber,
            RowLabel("Nature of person", 3), NatureOfPerson,
            RowLabel("Date of birth", 4), DateOfBirth,
            RowLabel("Marital status", 5), MaritalStatus);

        // Pay
        TaxDirective = new CheckBox
        {
            Name = nameof(TaxDirective),
            Content = "Directive on file",
            [!ToggleButton.IsCheckedProperty] = new Binding("TaxDirective"),
            [!InputElement.IsEnabledProperty] = new Binding("!IsReadOnly"),
        };
        TaxDirectivePct = new TextBox
        {
            Name = nameof(TaxDirectivePct),
            Width = 90,
            Watermark = "0 - 100",
            [!TextBox.TextProperty] = new Binding("TaxDirectivePct"),
            [!InputElement.IsEnabledProperty] = new Binding("!IsReadOnly"),
        };
        var directiveRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 3, 0, 3),
            [Grid.RowProperty] = 0,
            [Grid.ColumnProperty] = 1,
            Children =
            {
                TaxDirective,
                TaxDirectivePct,
                new TextBlock { Classes = { "label" }, Text = "%" },
            },
        };
        RevenueOffice = FieldBox(nameof(RevenueOffice), "RevenueOffice", 1);
        PaymentMethod = LookupBox(nameof(PaymentMethod), "PaymentTypeField", 2);
        PayPoint = LookupBox(nameof(PayPoint), "PayPointField", 3);
        var payGrid = RowsGrid(4,
            RowLabel("Tax directive", 0), directiveRow,
            RowLabel("Revenue office", 1), RevenueOffice,
            RowLabel("Payment method", 2), PaymentMethod,
            RowLabel("Pay point", 3), PayPoint);

        // Bank
        BankName = FieldBox(nameof(BankName), "BankName", 0);
        BankAccountNumber = FieldBox(nameof(BankAccountNumber), "BankAccountNumber", 1);
        BankBranchCode = FieldBox(nameof(BankBranchCode), "BankBranchCode", 2);
        BankBranchCode.Width = 140;
        BankBranchCode.HorizontalAlignment = HorizontalAlignment.Left;
        BankAccountHolderName = FieldBox(nameof(BankAccountHolderName), "BankAccountHolderName", 3);
        var bankGrid = RowsGrid(4,
            RowLabel("Bank name", 0), BankName,
            RowLabel("Bank account number", 1), BankAccountNumber,
            RowLabel("Bank branch code", 2), BankBranchCode,
            RowLabel("Account holder", 3), BankAccountHolderName);

        var leftColumn = new StackPanel
        {
            [Grid.ColumnProperty] = 0,
            Children =
            {
                new TextBlock { Classes = { "group" }, Text = "Identity", Margin = new Thickness(0, 0, 0, 6) },
                identityGrid,
                new TextBlock { Classes = { "group" }, Text = "Pay" },
                payGrid,
                new TextBlock { Classes = { "group" }, Text = "Bank" },
                bankGrid,
            },
        };

        // Employment
        EmployeeNumber = FieldBox(nameof(EmployeeNumber), "EmployeeNumber", 0);
        JobTitle = LookupBox(nameof(JobTitle), "JobTitleField", 1);
        Department = LookupBox(nameof(Department), "DepartmentField", 2);
        CostCentre = LookupBox(nameof(CostCentre), "CostCentreField", 3);
        Area = LookupBox(nameof(Area), "AreaField", 4);
        Category = LookupBox(nameof(Category), "CategoryField", 5);
        Grade = LookupBox(nameof(Grade), "GradeField", 6);
        JobGrade = LookupBox(nameof(JobGrade), "JobGradeField", 7);
        Status = LookupBox(nameof(Status), "StatusField", 8);
        PayCycleList = new ComboBox
        {
            Name = nameof(PayCycleList),
            [Grid.RowProperty] = 9,
            [Grid.ColumnProperty] = 1,
            [!ItemsControl.ItemsSourceProperty] = new Binding("Cycles"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedCycle"),
            [!InputElement.IsEnabledProperty] = new Binding("!IsReadOnly"),
        };
        DateJoined = FieldBox(nameof(DateJoined), "DateJoined", 10);
        DateJoined.Watermark = "yyyy-mm-dd";
        DateTerminated = FieldBox(nameof(DateTerminated), "DateTerminated", 11);
        DateTerminated.Watermark = "yyyy-mm-dd";
        var employmentGrid = RowsGrid(13,
            RowLabel("Employee number", 0), EmployeeNumber,
            RowLabel("Job title", 1), JobTitle,
            RowLabel("Department", 2), Department,
            RowLabel("Cost centre", 3), CostCentre,
            RowLabel("Area", 4), Area,
            RowLabel("Category", 5), Category,
            RowLabel("Grade", 6), Grade,
            RowLabel("Job grade", 7), JobGrade,
            RowLabel("Status", 8), Status,
            RowLabel("Pay cycle", 9), PayCycleList,
            RowLabel("Date joined", 10), DateJoined,
            RowLabel("Date terminated", 11), DateTerminated);

        var rightColumn = new StackPanel
        {
            [Grid.ColumnProperty] = 2,
            Children =
            {
                new TextBlock { Classes = { "group" }, Text = "Employment", Margin = new Thickness(0, 0, 0, 6) },
                employmentGrid,
            },
        };

        var body = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 4, 0, 8),
            [Grid.RowProperty] = 1,
            Content = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,32,*"),
                Children = { leftColumn, rightColumn },
            },
        };

        // Footer: message, new-employee panel, discard prompt and buttons.
        SaveMessage = new TextBlock
        {
            Name = nameof(SaveMessage),
            Foreground = MessageBrush,
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.TextProperty] = new Binding("SaveMessage"),
        };

        NewEmployeeNumber = NewEmployeeBox(nameof(NewEmployeeNumber), "NewEmployeeForm.EmployeeNumber", 0, 140);
        NewEmployeeFirst = NewEmployeeBox(nameof(NewEmployeeFirst), "NewEmployeeForm.FirstName", 1, 200);
        NewEmployeeLast = NewEmployeeBox(nameof(NewEmployeeLast), "NewEmployeeForm.LastName", 2, 200);
        NewEmployeeIdentity = NewEmployeeBox(nameof(NewEmployeeIdentity), "NewEmployeeForm.IdentityNumber", 3, 190);
        NewEmployeeIdentity.Watermark = "13 digits";
        NewEmployeeCycle = new ComboBox
        {
            Name = nameof(NewEmployeeCycle),
            Width = 200,
            [Grid.RowProperty] = 1,
            [Grid.ColumnProperty] = 4,
            [!ItemsControl.ItemsSourceProperty] = new Binding("NewEmployeeForm.PayCycles"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("NewEmployeeForm.PayCycle"),
        };
        var newEmployeeGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            Children =
            {
                NewEmployeeCaption("Employee number", 0, 18),
                NewEmployeeNumber,
                NewEmployeeCaption("First name", 1, 18),
                NewEmployeeFirst,
                NewEmployeeCaption("Last name", 2, 18),
                NewEmployeeLast,
                NewEmployeeCaption("ID number", 3, 18),
                NewEmployeeIdentity,
                NewEmployeeCaption("Pay cycle", 4, 0),
                NewEmployeeCycle,
            },
        };

        NewEmployeeStatus = new TextBlock
        {
            Name = nameof(NewEmployeeStatus),
            Foreground = MessageBrush,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 640,
            [DockPanel.DockProperty] = Dock.Left,
            [!TextBlock.TextProperty] = new Binding("NewEmployeeForm.Status"),
        };
        NewEmployeeAddButton = new Button { Name = nameof(NewEmployeeAddButton), Content = "Add", IsDefault = true };
        NewEmployeeAddButton.Click += AddNewEmployee_Click;
        NewEmployeeCancelButton = new Button { Name = nameof(NewEmployeeCancelButton), Content = "Cancel" };
        NewEmployeeCancelButton.Click += CancelNewEmployee_Click;

        NewEmployeeSection = new Border
        {
            Name = nameof(NewEmployeeSection),
            BorderBrush = PanelBorderBrush,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 4, 0, 4),
            Background = NewEmployeeBackground,
            [!Visual.IsVisibleProperty] = new Binding("IsNewEmployeeOpen"),
            Child = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    new TextBlock { Classes = { "group" }, Text = "New employee", Margin = new Thickness(0, 0, 0, 2) },
                    newEmployeeGrid,
                    new DockPanel
                    {
                        LastChildFill = false,
                        Children =
                        {
                            NewEmployeeStatus,
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 12,
                                [DockPanel.DockProperty] = Dock.Right,
                                Children = { NewEmployeeAddButton, NewEmployeeCancelButton },
                            },
                        },
                    },
                },
            },
        };
        NewEmployeeSection.KeyDown += NewEmployee_KeyDown;

        ConfirmText = new TextBlock
        {
            Name = nameof(ConfirmText),
            Text = "Discard changes? The edits on this screen have not been saved.",
            VerticalAlignment = VerticalAlignment.Center,
            [DockPanel.DockProperty] = Dock.Left,
        };
        ConfirmDiscard = new Button { Name = nameof(ConfirmDiscard), Content = "Discard" };
        ConfirmDiscard.Click += ConfirmDiscard_Click;
        ConfirmKeep = new Button { Name = nameof(ConfirmKeep), Content = "Keep editing" };
        ConfirmKeep.Click += ConfirmKeep_Click;
        ConfirmPanel = new Border
        {
            Name = nameof(ConfirmPanel),
            IsVisible = false,
            BorderBrush = PanelBorderBrush,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 4, 0, 4),
            Background = ConfirmBackground,
            Child = new DockPanel
            {
                LastChildFill = false,
                Children =
                {
                    ConfirmText,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 12,
                        [DockPanel.DockProperty] = Dock.Right,
                        Children = { ConfirmDiscard, ConfirmKeep },
                    },
                },
            },
        };

        NewEmployeeButton = new Button
        {
            Name = nameof(NewEmployeeButton),
            Content = "New employee",
            [!InputElement.IsEnabledProperty] = new Binding("CanNewEmployee"),
        };
        NewEmployeeButton.Click += NewEmployee_Click;
        LoansButton = new Button { Name = nameof(LoansButton), Content = "Loans" };
        LoansButton.Click += Loans_Click;
        SaveButton = new Button
        {
            Name = nameof(SaveButton),
            Content = "Save",
            [!InputElement.IsEnabledProperty] = new Binding("!IsReadOnly"),
        };
        SaveButton.Click += Save_Click;
        CancelButton = new Button { Name = nameof(CancelButton), Content = "Cancel" };
        CancelButton.Click += Cancel_Click;

        var footer = new StackPanel
        {
            Spacing = 6,
            [Grid.RowProperty] = 2,
            Children =
            {
                SaveMessage,
                NewEmployeeSection,
                ConfirmPanel,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 12,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { NewEmployeeButton, LoansButton, SaveButton, CancelButton },
                },
            },
        };

        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Margin = new Thickness(16, 12, 16, 12),
            Children = { header, body, footer },
        };
    }

    private static Grid RowsGrid(int rowCount, params Control[] children)
    {
        // Column 0 is a fixed 150 wide for labels and column 1 takes the rest; one Auto row per
        // rowCount, so 6 gives "Auto,Auto,Auto,Auto,Auto,Auto".
        var grid = new Grid
        {
            Classes = { "rows" },
            ColumnDefinitions = new ColumnDefinitions("150,*"),
            RowDefinitions = new RowDefinitions(string.Join(",", Enumerable.Repeat("Auto", rowCount))),
        };
        // Children carry their own Grid.Row and Column, so their order in the list does not affect
        // layout.
        grid.Children.AddRange(children);
        return grid;
    }

    private static TextBlock RowLabel(string text, int row) => new()
    {
        Classes = { "label" },
        Text = text,
        [Grid.RowProperty] = row,
    };

    private static TextBox FieldBox(string name, string path, int row) => new()
    {
        Name = name,
        Classes = { "field" },
        [Grid.RowProperty] = row,
        [Grid.ColumnProperty] = 1,
        [!TextBox.TextProperty] = new Binding(path),
    };

    /// <summary>
    /// Binds to the lookup's Options and Selected; "JobTitleField" becomes "JobTitleField.Options"
    /// and "JobTitleField.Selected".
    /// </summary>
    private static ComboBox LookupBox(string name, string lookup, int row) => new()
    {
        Name = name,
        Classes = { "lookup" },
        [Grid.RowProperty] = row,
        [Grid.ColumnProperty] = 1,
        [!ItemsControl.ItemsSourceProperty] = new Binding(lookup + ".Options"),
        [!SelectingItemsControl.SelectedItemProperty] = new Binding(lookup + ".Selected", BindingMode.TwoWay),
    };

    /// <summary>
    /// rightGap spaces the captions to match the 18 right margin on the boxes below; the last
    /// column uses 0.
    /// </summary>
    private static TextBlock NewEmployeeCaption(string text, int column, double rightGap) => new()
    {
        Classes = { "muted" },
        Text = text,
        Margin = new Thickness(0, 0, rightGap, 2),
        [Grid.RowProperty] = 0,
        [Grid.ColumnProperty] = column,
    };

    private static TextBox NewEmployeeBox(string name, string path, int column, double width) => new()
    {
        Name = name,
        Width = width,
        Margin = new Thickness(0, 0, 18, 0),
        [Grid.RowProperty] = 1,
        [Grid.ColumnProperty] = column,
        [!TextBox.TextProperty] = new Binding(path),
    };
}
