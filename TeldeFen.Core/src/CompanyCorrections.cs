using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Corrections = TeldeFen.Engine.Corrections;

namespace TeldeFen.Core;

/// <summary>The corrections that ONE company runs switched on, and the engine settings they
/// translate to.</summary>
/// <remarks>
/// Defect ids are kept normalized (uppercase, trimmed, of the form E-nn), so two spellings of the
/// same id are one switch. A well-formed id that names no switch the engine knows is simply on
/// without changing any engine setting.
/// </remarks>
public sealed class CompanyCorrections
{
    /// <summary>
    /// Sorted with ordinal comparison so On lists normalized ids in a stable order and a repeated
    /// id is held once.
    /// </summary>
    private readonly SortedSet<string> _on;
    private CompanyCorrections(IEnumerable<string> defectIds)
    {
        // Every id is normalized before storing, so a malformed or null id throws here and no
        // instance is built.
        _on = new SortedSet<string>(defectIds.Select(Normalize), StringComparer.Ordinal);
        // Must run after _on is filled, because IsOn reads it; an id outside these seven is kept
        // in On but sets no field.
        var settings = new Corrections
        {
            E02 = IsOn("E-02"), E03 = IsOn("E-03"), E04 = IsOn("E-04"),
            E05 = IsOn("E-05"), E11 = IsOn("E-11"), E14 = IsOn("E-14"),
            E06 = IsOn("E-06"),
        };
        // When nothing known is on, the shared None value is used rather than an equal new one.
        Engine = settings == Corrections.None ? Corrections.None : settings;
    }

    /// <summary>The settings the engine computes with: every switch this company has off is off,
    /// every switch it has on is on. No field is read here and no arithmetic is repeated.</summary>
    public Corrections Engine { get; }

    /// <summary>The defects this company corrects, as recorded: uppercase, sorted, each once.</summary>
    public IReadOnlyCollection<string> On => _on;

    /// <summary>Whether this company corrects the issue that produces a defect. An id this library
    /// has never heard of corrects nothing.</summary>
    public bool IsOn(string defectId) => _on.Contains(Normalize(defectId));

    // ── the ways of saying what was switched on ─────────────────────────────

    /// <summary>Exactly one switch on, and the others off - "did this switch reach both answers?".</summary>
    public static CompanyCorrections Only(string defectId) => new([defectId]);

    /// <summary>These switches on, and the others off.</summary>
    public static CompanyCorrections Of(IEnumerable<string> defectIds)
    {
        // Checked here because the constructor would otherwise fail later inside Select.
        ArgumentNullException.ThrowIfNull(defectIds);
        return new(defectIds);
    }

    /// <summary>Nothing switched on - the engine exactly as it computes without corrections.</summary>
    public static CompanyCorrections None { get; } = new([]);

    /// <summary>Two ids naming the same switch differently are one switch with one reference; an id
    /// that is not a defect is a bug, not a switch to switch off.</summary>
    public static string Normalize(string defectId)
    {
        // Trimming and upper-casing first means " e-02" and "E-02" become the same switch.
        ArgumentNullException.ThrowIfNull(defectId);
        string id = defectId.Trim().ToUpperInvariant();
        // Only exactly "E-" plus two ASCII digits passes, so "E-2" or "E-002" throws rather than
        // becoming a switch.
        if (id.Length != 4 || !id.StartsWith("E-", StringComparison.Ordinal)
            || !char.IsAsciiDigit(id[2]) || !char.IsAsciiDigit(id[3]))
            throw new ArgumentException(
                string.Format(CultureInfo.InvariantCulture, "'{0}' is not a defect id (expected E-nn)", defectId),
                nameof(defectId));
        return id;
    }
}
