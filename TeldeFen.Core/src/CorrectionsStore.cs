using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using TeldeFen.Engine;
using TeldeFen.Store;

namespace TeldeFen.Core;

/// <summary>
/// Reads the correction switches for a tax year, multi-company switch, and the
/// move protocol that sets them.
///
/// rule_switch is keyed (defect_id, effective_tax_year) and a switch binds while the payroll
/// cursor sits in effective_tax_year or later. <see cref="For"/> resolves that to the switch
/// set the engine reads: a defect counts when some row's effective_tax_year is at or before
/// the ending year of the tax year being run.
///
/// A company file with no rule_switch rows resolves to no switches, so no tax year changes
/// because of this file.
/// </summary>
public static class CorrectionsStore
{
    /// <summary>The switches effective for a tax year; Corrections.None when no switch is set.</summary>
    public static Corrections For(CompanyStore store, TaxYear taxYear)
    {
        ArgumentNullException.ThrowIfNull(store);

        var e02 = false;
        var e03 = false;
        var e04 = false;
        var e05 = false;
        var e06 = false;
        var e11 = false;
        var e14 = false;
        using (var command = store.Connection.CreateCommand())
        {
            command.CommandText = "SELECT defect_id FROM rule_switch WHERE effective_tax_year <= $year";
            command.Parameters.AddWithValue("$year", taxYear.EndingYear);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                switch (reader.GetString(0))
                {
                    case "E-02": e02 = true; break;
                    case "E-03": e03 = true; break;
                    case "E-04": e04 = true; break;
                    case "E-05": e05 = true; break;
                    case "E-11": e11 = true; break;
                    case "E-14": e14 = true; break;
                    case "E-06": e06 = true; break;
                }
            }
        }

        return !(e02 || e03 || e04 || e05 || e11 || e14 || e06)
            ? Corrections.None
            : new Corrections
            {
                E02 = e02,
                E03 = e03,
                E04 = e04,
                E05 = e05,
                E11 = e11,
                E14 = e14,
                E06 = e06,
            };
    }

    /// <summary>
    /// The defect ids switched on from a tax year, the multi-company answer:
    /// every switched defect id of this company file, as one set.
    /// </summary>
    public static CompanyCorrections ForCompany(CompanyStore store, TaxYear taxYear)
    {
        ArgumentNullException.ThrowIfNull(store);

        var defectIds = new List<string>();
        using (var command = store.Connection.CreateCommand())
        {
            command.CommandText = "SELECT defect_id FROM rule_switch WHERE effective_tax_year <= $year";
            command.Parameters.AddWithValue("$year", taxYear.EndingYear);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                defectIds.Add(reader.GetString(0));
            }

            return defectIds.Count == 0 ? CompanyCorrections.None : CompanyCorrections.Of(defectIds);
        }
    }

    /// <summary>
    /// Move one defect's switch on from an effective tax year, under owner sign-off.
    /// The defect must be switchable, the acting user an owner, the sign-off record must cover
    /// this defect for this tax year, the tax year must have no tax runs yet, and the defect
    /// must not already be switched on from that year. Record-only defects are never
    /// switchable. Returns the rule_switch row id.
    /// </summary>
    public static long Move(
        CompanyStore store,
        string defectId,
        int effectiveTaxYear,
        long signOffId,
        string actor)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentException.ThrowIfNullOrWhiteSpace(actor);

        var id = RequireSwitchable(defectId);
        RequireOwner(store, id, actor);
        var signOff = RequireSignOff(store, id, effectiveTaxYear, signOffId);
        RequireNotRun(store, id, effectiveTaxYear);
        RequireNotAlreadySwitched(store, id, effectiveTaxYear);

        return Under(store, actor, () =>
        {
            long moveId;
            using (var command = store.Connection.CreateCommand())
            {
                command.CommandText = """
                    INSERT INTO rule_switch (defect_id, effective_tax_year, signed_off_by, signed_off_note, signed_off_utc, signoff_id)
                    VALUES ($d, $y, $b, $n, $t, $s);
                    SELECT last_insert_rowid();
                    """;
                command.Parameters.AddWithValue("$d", id);
                command.Parameters.AddWithValue("$y", effectiveTaxYear);
                command.Parameters.AddWithValue("$b", signOff.SignerName);
                command.Parameters.AddWithValue(
                    "$n",
                    signOff.Note ?? "sign-off " + signOff.Id.ToString(CultureInfo.InvariantCulture));
                command.Parameters.AddWithValue("$t", Audit.TimestampUtc(DateTime.UtcNow));
                command.Parameters.AddWithValue("$s", signOff.Id);
                moveId = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            }

            return moveId;
        });
    }

    /// <summary>
    /// Revert a defect's switch from an effective tax year, under the same sign-off
    /// rule: the switch row for that year (and every later one) is deleted, so the engine's
    /// year check stops binding it for tax years at or after that year.
    /// </summary>
    public static void Revert(
        CompanyStore store,
        string defectId,
        int effectiveTaxYear,
        long signOffId,
        string actor)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentException.ThrowIfNullOrWhiteSpace(actor);

        var id = RequireSwitchable(defectId);
        RequireOwner(store, id, actor);
        RequireSignOff(store, id, effectiveTaxYear, signOffId);
        RequireNotRun(store, id, effectiveTaxYear);

        // Reverting also deletes the switches of later tax years, which a run on such a year
        // already read — refused outright when any of those years has tax runs.
        foreach (var laterYear in LaterSwitchYears(store, id, effectiveTaxYear))
        {
            RequireNotRun(store, id, laterYear);
        }

        // A switch row from an earlier tax year would still bind the reverted years.
        using (var earlier = store.Connection.CreateCommand())
        {
            earlier.CommandText = "SELECT COUNT(*) FROM rule_switch WHERE defect_id = $d AND effective_tax_year < $y";
            earlier.Parameters.AddWithValue("$d", id);
            earlier.Parameters.AddWithValue("$y", effectiveTaxYear);
            if (Convert.ToInt64(earlier.ExecuteScalar(), CultureInfo.InvariantCulture) > 0)
            {
                throw new CorrectionMoveRefusedException(
                    CorrectionMoveRefusal.NotSwitchable,
                    $"{id} is switched on from a tax year before {effectiveTaxYear.ToString(CultureInfo.InvariantCulture)}, so that switch would still bind tax year {new TaxYear(effectiveTaxYear)}; nothing written.");
            }
        }

        Under(store, actor, () =>
        {
            using var command = store.Connection.CreateCommand();
            command.CommandText = "DELETE FROM rule_switch WHERE defect_id = $d AND effective_tax_year >= $y";
            command.Parameters.AddWithValue("$d", id);
            command.Parameters.AddWithValue("$y", effectiveTaxYear);
            command.ExecuteNonQuery();
            return 0L;
        });
    }

    /// <summary>The owner record ApplyNewCompanyDefault returns: the sign-off and the switched set.</summary>
    public sealed record NewCompanyDefaultResult(
        long SignOffId,
        IReadOnlyList<string> SwitchedDefectIds);

    /// <summary>
    /// Switch on every switchable correction for a company supplying NEW data from a
    /// first tax year, under an owner sign-off recorded against a listing of the catalogue.
    /// Gates (structured refusals, nothing written on refusal): (a) the file holds no imported
    /// rows: a company with legacy history must use Move, per defect; (b) owner — only an
    /// owner declares; (c) per defect, no tax runs in the first year and no existing switch.
    /// Record-only defects are never switched (see Move).
    /// </summary>
    public static NewCompanyDefaultResult ApplyNewCompanyDefault(
        CompanyStore store,
        int firstTaxYear,
        string owner)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentException.ThrowIfNullOrWhiteSpace(owner);

        RequireNotImported(store);
        var ids = CorrectionCatalogue.All
            .Where(e => e.Switchable)
            .Select(e => e.Id)
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToList();

        RequireOwner(store, "new company default", owner);
        foreach (var id in ids)
        {
            RequireNotRun(store, id, firstTaxYear);
            RequireNotAlreadySwitched(store, id, firstTaxYear);
        }

        // The listing artifact the sign-off points at: the catalogue as text, written to a
        // temporary directory that is removed again afterwards.
        var excludedDir = Path.Combine(Path.GetTempPath(), "pa-corrections-" + Guid.NewGuid().ToString("N"));
        var reportPath = Path.Combine(excludedDir, "corrections-catalogue.md");
        try
        {
            Directory.CreateDirectory(excludedDir);
            File.WriteAllText(reportPath, CatalogueListingText(), new UTF8Encoding(false));

            using (var transaction = store.Connection.BeginTransaction())
            {
                var signOffId = Under(store, owner, () =>
                {
                    var signOffId = CorrectionSignOff.Record(
                        store,
                        CorrectionSignOffLevel.Company,
                        firstTaxYear,
                        ids,
                        reportPath,
                        owner,
                        signerRole: "owner",
                        note: "new company, no legacy history",
                        recordedBy: owner);
                    foreach (var id in ids)
                    {
                        Move(store, id, firstTaxYear, signOffId, owner);
                    }

                    return signOffId;
                });
                transaction.Commit();
                return new NewCompanyDefaultResult(signOffId, ids);
            }
        }
        finally
        {
            try
            {
                Directory.Delete(excludedDir, recursive: true);
            }
            catch (IOException)
            {
                // The small listing file stays in the temp area.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// The catalogue as text: one block per registered defect, ordinal by id.
    /// </summary>
    public static string CatalogueListingText()
    {
        var lines = new List<string>
        {
            "# Corrections catalogue listing",
            "",
            "The register (CorrectionCatalogue) as text, one block per registered defect, ordinal order.",
            "SWITCH yes means a rule_switch row can reach the entry; record-only defects are listed but never switched.",
            "",
        };
        foreach (var entry in CorrectionCatalogue.All.OrderBy(e => e.Id, StringComparer.Ordinal))
        {
            lines.Add(string.Format(
                CultureInfo.InvariantCulture,
                "{0}  area={1}  switch={2}",
                entry.Id,
                entry.Area.ToString(),
                entry.Switchable ? "yes" : "no"));
            lines.Add("  meaning: " + entry.Meaning);
            lines.Add(string.Format(CultureInfo.InvariantCulture, "  sars: {0}", entry.SarsReference ?? "(none)"));
            lines.Add("  record: " + entry.RecordPath);
            lines.Add(string.Empty);
        }

        return string.Join("\n", lines) + "\n";
    }

    /// <summary>
    /// The new-company default applies to a company supplying NEW data; a file holding imported
    /// rows (legacy_id) or an import audit row has legacy history, which must go per-defect
    /// under Move.
    /// </summary>
    private static void RequireNotImported(CompanyStore store)
    {
        using var command = store.Connection.CreateCommand();
        command.CommandText = """
            SELECT EXISTS(SELECT 1 FROM employee WHERE legacy_id IS NOT NULL)
                OR EXISTS(SELECT 1 FROM audit WHERE table_name = 'import')
            """;
        if (Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) != 0)
        {
            throw new CorrectionMoveRefusedException(
                CorrectionMoveRefusal.ImportedCompany,
                "this company file holds imported rows; an imported company has legacy history, so the new-company default does not apply — sign a per-company before-and-after and move the switches (#694).");
        }
    }

    /// <summary>
    /// The defect id, as the catalogue names it, for a switch that may be moved.
    /// Refuses a defect id that is not in the register, and a record-only defect whose switch
    /// the engine never reads.
    /// </summary>
    private static string RequireSwitchable(string defectId)
    {
        string id;
        try
        {
            id = CompanyCorrections.Normalize(defectId);
        }
        catch (ArgumentException)
        {
            throw new CorrectionMoveRefusedException(
                CorrectionMoveRefusal.NotSwitchable,
                "'" + defectId + "' is not a defect id (E-nn), so it has no switch to move.");
        }

        var entry = CorrectionCatalogue.Find(id)
            ?? throw new CorrectionMoveRefusedException(
                CorrectionMoveRefusal.NotSwitchable,
                id + " is not a registered defect (CorrectionCatalogue), so it has no switch to move.");
        if (!entry.Switchable)
        {
            throw new CorrectionMoveRefusedException(
                CorrectionMoveRefusal.NotSwitchable,
                $"{entry.Id} is corrected as a record, not by a switch (area {entry.Area}; see {entry.RecordPath}); a rule_switch row would be a switch the engine never reads.");
        }

        return id;
    }

    /// <summary>
    /// The move is owner-gated: a known acting user who is disabled, or who is not an owner,
    /// is refused before anything is written.
    /// </summary>
    private static void RequireOwner(CompanyStore store, string defectId, string actor)
    {
        using var command = store.Connection.CreateCommand();
        command.CommandText = "SELECT role, disabled FROM app_user WHERE user_name = $u COLLATE NOCASE";
        command.Parameters.AddWithValue("$u", actor);
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return; // unknown acting user: nothing to gate against
        }

        var role = reader.GetString(0);
        if (reader.GetInt64(1) != 0)
        {
            throw new CorrectionMoveRefusedException(
                CorrectionMoveRefusal.NotOwner,
                $"{defectId}: {actor} is a disabled account and may not move a correction switch; nothing written.");
        }

        if (Users.ParseRole(role) != UserRole.Owner)
        {
            throw new CorrectionMoveRefusedException(
                CorrectionMoveRefusal.NotOwner,
                $"{defectId}: only an owner may move a correction switch ({actor} is {role}); nothing written.");
        }
    }

    /// <summary>
    /// The sign-off record must exist and cover exactly this defect for this tax year.
    /// </summary>
    private static CorrectionSignOffRow RequireSignOff(
        CompanyStore store, string defectId, int effectiveTaxYear, long signOffId)
    {
        var signOff = CorrectionSignOff.FindById(store, signOffId)
            ?? throw new CorrectionMoveRefusedException(
                CorrectionMoveRefusal.NoSignOff,
                defectId + ": there is no sign-off record " + signOffId.ToString(CultureInfo.InvariantCulture) + " to move against; record the signed before-and-after first (#668).");
        if (!signOff.DefectIds.Contains(defectId, StringComparer.Ordinal)
            || signOff.TaxYear != effectiveTaxYear)
        {
            const CorrectionMoveRefusal refusal = CorrectionMoveRefusal.SignOffDoesNotCover;
            throw new CorrectionMoveRefusedException(
                refusal,
                $"sign-off {signOffId.ToString(CultureInfo.InvariantCulture)} covers {string.Join(", ", signOff.DefectIds)} for tax year {signOff.TaxYear.ToString(CultureInfo.InvariantCulture)}, not {defectId} for tax year {effectiveTaxYear.ToString(CultureInfo.InvariantCulture)}; nothing written.");
        }

        return signOff;
    }

    /// <summary>
    /// A tax year runs one arithmetic end to end — a switch moves only at a tax-year
    /// boundary, so a year that already has tax runs cannot have a switch move into it.
    /// </summary>
    private static void RequireNotRun(CompanyStore store, string defectId, int effectiveTaxYear)
    {
        var taxYear = new TaxYear(effectiveTaxYear);
        using (var command = store.Connection.CreateCommand())
        {
            command.CommandText = "SELECT COUNT(*) FROM tax_run WHERE pay_date BETWEEN $from AND $to";
            command.Parameters.AddWithValue("$from", taxYear.Start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("$to", taxYear.End.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            if (Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) > 0)
            {
                throw new CorrectionMoveRefusedException(
                    CorrectionMoveRefusal.TaxYearHasRun,
                    $"{defectId}: tax year {taxYear} already has tax runs, and a tax year runs one arithmetic end to end; a switch moves only at a tax-year boundary (#467).");
            }
        }
    }

    /// <summary>The defect already switched on from that boundary is a fact to revert first.</summary>
    private static void RequireNotAlreadySwitched(CompanyStore store, string defectId, int effectiveTaxYear)
    {
        using var command = store.Connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM rule_switch WHERE defect_id = $d AND effective_tax_year = $y";
        command.Parameters.AddWithValue("$d", defectId);
        command.Parameters.AddWithValue("$y", effectiveTaxYear);
        if (Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) > 0)
        {
            throw new CorrectionMoveRefusedException(
                CorrectionMoveRefusal.NotSwitchable,
                $"{defectId} is already switched on from tax year {effectiveTaxYear.ToString(CultureInfo.InvariantCulture)} ({new TaxYear(effectiveTaxYear)}); switch it off first (#467). Nothing written.");
        }
    }

    private static List<int> LaterSwitchYears(CompanyStore store, string defectId, int year)
    {
        using var command = store.Connection.CreateCommand();
        command.CommandText = "SELECT DISTINCT effective_tax_year FROM rule_switch WHERE defect_id = $d AND effective_tax_year > $y";
        command.Parameters.AddWithValue("$d", defectId);
        command.Parameters.AddWithValue("$y", year);
        var years = new List<int>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            years.Add(reader.GetInt32(0));
        }

        return years;
    }

    /// <summary>
    /// Run a write as the move's actor, restoring the store's own actor afterwards: the audit
    /// triggers name the person who did the switching.
    /// </summary>
    private static long Under(CompanyStore store, string actor, Func<long> write)
    {
        var saved = store.Actor;
        store.Actor = actor;
        try
        {
            return write();
        }
        finally
        {
            store.Actor = saved;
        }
    }
}
