/*
 * Code-behind for a window that switches corrections for a selected defect on or off, records
 * sign-offs of a report file, and shows before-and-after and yearly reports. Each button handler
 * checks that the DataContext is a CorrectionsViewModel, reads the form's boxes and passes their
 * values to it. Results are written back into ReportBox or ReportFileBox. The year boxes start
 * with values from the view model and fall back to them when their text fails to parse.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Interactivity;
using TeldeFen.App.ViewModels;
using TeldeFen.Store;

namespace TeldeFen.App.Views;

[ShellScreen("Company setup > System > Corrections")]
public sealed partial class CorrectionsWindow : Window
{
    // Parameterless ctor for the XAML loader; opens the shell's current company.
    public CorrectionsWindow() : this(OpenCurrentCompany())
    {
    }

    public CorrectionsWindow(CorrectionsViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
        // Years are written with the invariant culture so the parse helpers read them back the
        // same way.
        YearBox.Text = viewModel.NextSwitchYear.ToString(CultureInfo.InvariantCulture);
        ReportYearBox.Text = viewModel.CurrentReportYear.ToString(CultureInfo.InvariantCulture);
        // The view model is disposed when the window closes.
        Closed += (_, _) => viewModel.Dispose();
    }

    private static CorrectionsViewModel OpenCurrentCompany()
    {
        string? path = ShellSession.CompanyPath;
        // With no company open, the window works on an in-memory store.
        if (path is null)
        {
            return new CorrectionsViewModel(CompanyStore.OpenInMemory(), null);
        }

        return CorrectionsViewModel.ForCompanyFile(path, ShellSession.Passphrase);
    }

    private void SwitchOn_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not CorrectionsViewModel vm)
        {
            return;
        }

        // Empty text boxes become empty strings, and an indeterminate checkbox counts as not
        // confirmed.
        vm.SwitchOn(SelectedDefect(vm), ParseYear(), SignOffByBox.Text ?? string.Empty, NoteBox.Text ?? string.Empty, ConfirmCheck.IsChecked == true);
    }

    private void SwitchOff_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not CorrectionsViewModel vm)
        {
            return;
        }

        vm.SwitchOff(SelectedDefect(vm), ParseYear(), SignOffByBox.Text ?? string.Empty, NoteBox.Text ?? string.Empty, ConfirmCheck.IsChecked == true);
    }

    private void RecordSignOff_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not CorrectionsViewModel vm)
        {
            return;
        }

        // The note is passed as-is and may be null, unlike the other fields.
        vm.RecordSignOff(ReportFileBox.Text ?? string.Empty, SignerNameBox.Text ?? string.Empty, SignerRoleBox.Text ?? string.Empty, SignOffNoteBox.Text, ParseYear());
    }

    private void BeforeAfter_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not CorrectionsViewModel vm)
        {
            return;
        }

        string? saved = vm.BeforeAndAfterReport();
        // Only a returned path overwrites the file box, which RecordSignOff then reads.
        if (saved is not null)
        {
            ReportFileBox.Text = saved;
        }

        ReportBox.Text = vm.BeforeAndAfter();
    }

    private async void PickReport_Click(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "The signed before-and-after report",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new Avalonia.Platform.Storage.FilePickerFileType("Reports") { Patterns = ["*.pdf", "*.md"] },
                Avalonia.Platform.Storage.FilePickerFileTypes.All,
            ],
        });
        // If the picker is cancelled, the list is empty and the box keeps its text.
        if (files.Count > 0)
        {
            ReportFileBox.Text = files[0].Path.LocalPath;
        }
    }

    private void RunReport_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not CorrectionsViewModel vm)
        {
            return;
        }

        // Here the defect id stays null when nothing is selected.
        ReportBox.Text = vm.BuildReport(ParseReportYear(), vm.SelectedDefect?.DefectId);
    }

    /// <summary>
    /// With no selection, this gives an empty string.
    /// </summary>
    private static string SelectedDefect(CorrectionsViewModel vm) => vm.SelectedDefect?.DefectId ?? string.Empty;

    /// <summary>
    /// Text such as "20x4" fails to parse and yields NextSwitchYear. The cast relies on callers
    /// having checked the DataContext first.
    /// </summary>
    private int ParseYear() => int.TryParse(YearBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int year)
        ? year
        : ((CorrectionsViewModel)DataContext!).NextSwitchYear;

    /// <summary>
    /// An unparsable report year falls back to CurrentReportYear.
    /// </summary>
    private int ParseReportYear() => int.TryParse(ReportYearBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int year)
        ? year
        : ((CorrectionsViewModel)DataContext!).CurrentReportYear;}
