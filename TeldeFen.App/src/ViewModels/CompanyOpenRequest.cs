namespace TeldeFen.App.ViewModels;

/// <summary>
/// A request, gathered on the desktop's own sign-in surface, to open a
/// company file: which file, and (for an encrypted file) its passphrase. It
/// never carries anything about the file's contents; the engine reads those.
/// </summary>
public sealed record CompanyOpenRequest(string Path, string? Passphrase);
