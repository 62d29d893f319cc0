namespace TeldeFen.Importer;

/// <summary>
/// One recognized member of a legacy dependant-data archive.
/// </summary>
/// <param name="Role">The file's meaning within the archive.</param>
public sealed record LegacyFile(string Role, string FileName, string ExtractedPath);

/// <summary>
/// A member the reader skipped, with the reason — ignored legacy data is
/// reported, never dropped silently.
/// </summary>
public sealed record IgnoredFile(string FileName, string RelativePath, string Reason);
