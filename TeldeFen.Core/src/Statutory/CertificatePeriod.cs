namespace TeldeFen.Core.Statutory;

/// <summary>
/// Which return a certificate covers: <see cref="Annual"/> or <see cref="Interim"/>.
/// </summary>
public enum CertificatePeriod
{
    /// <summary>The whole tax year.</summary>
    Annual,

    /// <summary>The interim half-year.</summary>
    Interim,
}
