using System.Runtime.CompilerServices;
using TeldeFen.Store;

namespace TeldeFen.App.ViewModels;

/// <summary>
/// The sign-in surface's view model. It gathers what is needed to open a
/// company file: the file, and for an encrypted file its passphrase. The
/// actual open and the worded reasons a passphrase is wrong or missing are
/// decided by the engine's single seam, <c>Host.Open</c>; this view model only
/// refuses a request it could not make without that seam at all.
/// </summary>
public sealed class CompanyPickerViewModel : System.ComponentModel.INotifyPropertyChanged
{
    private readonly RecentFilesStore _recent;
    private string? _selectedFile;
    private bool _needsPassphrase;
    private string? _error;

    /// <summary>A fresh blank session, with the recent-files MRU on disk.</summary>
    public CompanyPickerViewModel(RecentFilesStore? recent = null)
    {
        _recent = recent ?? new RecentFilesStore();
        // Read once at construction; later changes reach the list only through RecordOpened.
        foreach (var path in _recent.Load())
        {
            RecentFiles.Add(path);
        }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Recently opened company files, most recent first.</summary>
    public System.Collections.ObjectModel.ObservableCollection<string> RecentFiles { get; } = [];

    /// <summary>The currently chosen company file, when there is one.</summary>
    public string? SelectedFile
    {
        get => _selectedFile;
        private set => Set(ref _selectedFile, value);
    }

    /// <summary>True once a selected encrypted file needs its passphrase.</summary>
    public bool NeedsPassphrase
    {
        get => _needsPassphrase;
        private set => Set(ref _needsPassphrase, value);
    }

    /// <summary>
    /// The passphrase entered for an encrypted file. It is never logged, echoed
    /// back, or written anywhere once taken.
    /// </summary>
    public string? Passphrase { get; set; }

    /// <summary>A modest, calm error line, when a choice cannot be made yet.</summary>
    public string? Error
    {
        get => _error;
        private set => Set(ref _error, value);
    }

    /// <summary>
    /// Selects a company file. An encrypted file records that it needs a
    /// passphrase; a missing file is refused immediately rather than surfacing
    /// later from deep inside a load.
    /// </summary>
    public void SelectCompany(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (!System.IO.File.Exists(path))
        {
            // A refused path leaves the earlier SelectedFile and NeedsPassphrase as they were;
            // only the error line changes.
            Error = "That company file is not there: " + path;
            return;
        }

        Error = null;
        SelectedFile = path;
        // Recomputed on every successful pick, so choosing a plain file after an encrypted one
        // clears the passphrase prompt again.
        NeedsPassphrase = CompanyStore.IsEncryptedFile(path);
    }

    /// <summary>
    /// Gathers the open request for the current choice. Returns false (and sets
    /// <see cref="Error"/>) when there is no file, or when an encrypted file's
    /// passphrase has not been entered; the engine's <c>Host.Open</c> is the one
    /// seam that takes the request afterwards.
    /// </summary>
    public bool TryGetOpenRequest([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out CompanyOpenRequest? request)
    {
        // Cleared first so every false return leaves the out value null, as NotNullWhen(true)
        // promises.
        request = null;
        if (SelectedFile is null)
        {
            Error = "Choose a company file to open.";
            return false;
        }

        // Only empty or null is refused here; a whitespace passphrase passes through and is judged
        // by the open itself.
        if (NeedsPassphrase && string.IsNullOrEmpty(Passphrase))
        {
            Error = "That company file is encrypted; type its passphrase to open it.";
            return false;
        }

        Error = null;
        // The passphrase travels only when the file needs one, so text typed for an earlier
        // encrypted file is dropped for a plain file.
        request = new CompanyOpenRequest(SelectedFile, NeedsPassphrase ? Passphrase : null);
        return true;
    }

    /// <summary>Records a company file that was opened successfully, for Recent files.</summary>
    public void RecordOpened(string path)
    {
        _recent.Add(path);
        // Rebuilt from the store rather than inserted here, so ordering and any de-duplication
        // follow whatever the store keeps.
        RecentFiles.Clear();
        foreach (var recent in _recent.Load())
        {
            RecentFiles.Add(recent);
        }
    }

    /// <summary>
    /// Reports a failure to open as one calm, worded line. Never a bare
    /// exception, because reading a company file can fail for any of several
    /// reasons (a wrong passphrase among them).
    /// </summary>
    public void ReportOpenFailure(System.Exception failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        // The exception's own message is appended as it stands, so its wording reaches the user.
        Error = "That company file could not be opened: " + failure.Message;
    }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Equal values raise no PropertyChanged, so reselecting the same file or repeating the
        // same error notifies nothing.
        if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        return true;
    }
}
