namespace TeldeFen.Importer;

/// <summary>
/// One tax year's workspace inside the dependant-data archive,
/// identified by <see cref="TaxYear"/>.
/// </summary>
public sealed record LegacyWorkspace(int TaxYear, string FileName, string ExtractedPath);
