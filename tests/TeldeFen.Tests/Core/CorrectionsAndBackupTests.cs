/*
 * Checks that a correction report compares PAYE with and without a correction, and that a
 * signed-off correction switches on only for the tax year its sign-off covers and can be reverted.
 * It also checks that backup, manifest hash and restore work together: restore refuses an existing
 * target and a copy altered after backup.
 */
using TeldeFen.Core;
using TeldeFen.Engine;
using TeldeFen.Store;
using Xunit;
using static TeldeFen.Tests.Core.CompanyFiles;

namespace TeldeFen.Tests.Core;

/// <summary>Corrections switched with a signed before/after report, and backup and restore.</summary>
public sealed class CorrectionsAndBackupTests
{
    [Fact]
    public void Correction_report_sign_off_switches_it_on_and_off_from_a_tax_year()
    {
        var (store, e1, _, _, _) = PayRunTests.PaidFebruary();
        using var _store = store;

        // E-04 measures the band from R237 100 instead of R237 101: 26 % of R1 a year more.
        var report = CorrectionReport.Run(store, "E-04", 2026);

        // Every employee and pay date in the paid file could be recalculated.
        Assert.Empty(report.Skipped);
        var january = report.Cells.Single(c => c.EmployeeId == e1 && c.PayDate == new DateOnly(2026, 1, 31));
        // PayeOn is the monthly PAYE with the band taken from 237100.
        Assert.Equal((4783.06m, PayRunTests.MonthlyPaye(360000m, 237100m, 42678m, 26m)), (january.PayeOff, january.PayeOn));
        var path = Path.Combine(NewFolder(), "E-04.md");
        File.WriteAllText(path, report.ToMarkdown());
        // The sign-off is for tax year 2027 and records the saved report's path.
        var signOff = CorrectionSignOff.Record(store, CorrectionSignOffLevel.Company, 2027, ["E-04"], path,
            "A. Accountant", "accountant", null, "owner");

        // A 2027 sign-off cannot move the correction into 2026.
        var refused = Assert.Throws<CorrectionMoveRefusedException>(() => CorrectionsStore.Move(store, "E-04", 2026, signOff, "owner"));
        Assert.Equal(CorrectionMoveRefusal.SignOffDoesNotCover, refused.Reason);
        CorrectionsStore.Move(store, "E-04", 2027, signOff, "owner");
        // Moving into 2027 leaves 2026 unchanged.
        Assert.Equal((false, true), (CorrectionsStore.For(store, new TaxYear(2026)).E04, CorrectionsStore.For(store, new TaxYear(2027)).E04));
        CorrectionsStore.Revert(store, "E-04", 2027, signOff, "owner");
        Assert.False(CorrectionsStore.For(store, new TaxYear(2027)).E04);
    }

    [Fact]
    public void Backup_writes_a_verified_copy_that_restores_only_to_a_new_file()
    {
        var folder = NewFolder();
        string company;
        using (var store = Create(folder))
        {
            Employee(store, "E1", 30000m);
            company = store.FilePath;
        }

        var backups = Path.Combine(folder, "backups");
        var errors = new StringWriter();
        Assert.Equal(ExitCodes.Success, Backup.Run(company, backups, TextWriter.Null, errors));
        var backup = Path.Combine(backups, "company.db");
        // The manifest's hash must equal the SHA-256 of the copied file.
        Assert.Equal(Backup.Sha256Of(backup), Backup.ReadManifest(backup)!.Sha256);

        var restored = Path.Combine(folder, "restored", "company.db");
        // The restore target sits in a folder that does not exist yet.
        Assert.Equal(ExitCodes.Success, Backup.Restore(backup, restored, TextWriter.Null, errors));
        using (var copy = CompanyStore.Open(restored))
        {
            Assert.Equal(1L, Scalar(copy, "SELECT COUNT(*) FROM employee"));
        }

        // Restoring over the live company file is refused; errors accumulates across calls, so the
        // checks search the whole log.
        Assert.NotEqual(ExitCodes.Success, Backup.Restore(backup, company, TextWriter.Null, errors));
        Assert.Contains("already exists", errors.ToString(), StringComparison.Ordinal);
        // Appending one byte breaks the stored hash, so restoring even to a fresh path fails.
        File.AppendAllText(backup, "x");
        Assert.NotEqual(ExitCodes.Success, Backup.Restore(backup, Path.Combine(folder, "other.db"), TextWriter.Null, errors));
        Assert.Contains("hash mismatch", errors.ToString(), StringComparison.Ordinal);
    }
}
