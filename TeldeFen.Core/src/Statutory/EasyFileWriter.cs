/*
 * Builds one SARS e@syFile text upload for a tax year from the company row and that year's
 * certificates in the company store, and writes it as Latin-1 bytes to the caller's stream. Write
 * reads the company and the sorted certificates, then emits one employer record, one employee
 * record per certificate (header fields followed by the amount codes) and a closing 6010/6020/6030
 * trailer. Every record appends to one StringBuilder through a Record value that shares a single
 * Totals object, so the trailer's check sums cover everything written before it. Reference
 * check-digit problems come back as warnings on the result rather than stopping the write.
 */
using System.Globalization;
using System.Text;
using TeldeFen.Engine;
using TeldeFen.Store;
using Microsoft.Data.Sqlite;

namespace TeldeFen.Core.Statutory;

/// <summary>
/// Write-back e@syFile generator — the inverse of the reader: emits a SARS e@syFile text
/// file (DEVELOPMENT.md §"e@syFile text format") straight off the certificates the Reconciler used,
/// with the check sums calculated the way SARS's validator recomputes them. A port of the Pascal
/// EasyFileExport unit (UTax610): SaveToFileClick and MakeFileLine — same record order, same field
/// pattern, same separate code-value / amount-value accumulators. The PAYE, SDL and (where the
/// reference qualifies) UIF reference, legal entity name and telephone switch come off the company
/// file. Written byte-for-byte in Latin-1.
/// </summary>
public static class EasyFileWriter
{
    // The 3701-series summary codes that sum into the 4582 total (codes 3701, 3751, 3802, 3852,
    // 3816 and 3866) — SARS's tables list only the three taxable summaries; the legacy program
    // also sums the fringe and severance-pay summaries into 4582.
    private static readonly int[] Code4582Sources = { 3701, 3751, 3802, 3852, 3816, 3866 };

    /// <summary>
    /// Deduction codes that are never written as fields; AmountCodes still adds their code number
    /// to CodeValue and their amount to AmountValue when the rounded total is positive.
    /// </summary>
    private static readonly int[] SuppressedDeductionCodes = { 4004, 4485, 4486, 4487, 4025 };
    /// <summary>
    /// Tax codes written on every employee record that has a row for them, even at 0.00; 4115, 4141
    /// and 4142 also feed the running tax total that 4149 may take.
    /// </summary>
    private static readonly int[] MandatoryTaxCodes = { 4141, 4115, 4116, 4142, 4120 };

    /// <summary>
    /// Throws ArgumentNullException for a null store, options or output; an empty certificate list
    /// still yields an employer record and a trailer counting one record.
    /// </summary>
    public static EasyFileResult Write(
        CompanyStore store,
        int taxYear,
        EasyFileOptions options,
        Stream output)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(output);

        // Company comes first because the certificate numbers fall back to the company's tax
        // reference when a certificate has no legacy number.
        Company company = ReadCompany(store);
        var certificates = ReadCertificates(store, taxYear, company);
        var text = new StringBuilder();
        var totals = new Totals();

        // Takes two characters at offset 14 of the first certificate number at least 16 long; for
        // a generated number (a 10-character reference, four-digit year, then "02") this yields
        // "02", which is also the value used when no number qualifies.
        string period = certificates
            .Select(c => c.Number).FirstOrDefault(n => n.Length >= 16)?.Substring(14, 2) ?? "02";
        string year = taxYear.ToString(CultureInfo.InvariantCulture);
        // The employer record must precede the employee records, since its fields open the shared
        // totals and the trailer reports the combined sums.
        EmployerRecord(text, totals, company, taxYear, year, period, options.Live);

        foreach (Certificate cert in certificates)
            EmployeeRecord(text, totals, store, company, cert, taxYear, year);

        // 6010 counts the employer record plus one record per certificate, so three certificates
        // give 4; the trailer's own codes are appended directly and never added to the totals.
        text.Append("6010,").Append((certificates.Count + 1).ToString(CultureInfo.InvariantCulture));
        text.Append(",6020,").Append(totals.CodeValue.ToString(CultureInfo.InvariantCulture));
        // The amount sum is rounded to two places and written with a dot decimal separator
        // whatever the current culture.
        text.Append(",6030,").Append(Money.Round2(totals.AmountValue).ToString("0.00", CultureInfo.InvariantCulture));
        text.Append(",9999\r\n");

        // Latin-1 maps each character to a single byte, so the byte count matches the character
        // count of the built text.
        byte[] bytes = Encoding.Latin1.GetBytes(text.ToString());
        output.Write(bytes, 0, bytes.Length);
        output.Flush();

        // The returned counts and sums repeat the trailer's 6010, 6020 and 6030 values, plus the
        // certificate count on its own.
        return new EasyFileResult(
            EasyFileExport.DefaultFileName(company.Name),
            certificates.Count + 1,
            totals.CodeValue,
            Money.Round2(totals.AmountValue),
            certificates.Count)
        {
            Warnings = ReferenceWarnings(company),
        };
    }

    // The registration references end "…{Identity check digit}{Period}{Modulus 10 check digit}",
    // so SarsReference.IsValid verifies both at once; an upload SARS rejects is flagged at
    // generation rather than discovered in the validator below. A reference that predates the
    // modulus-10 convention still uploads, so this is advice, not a blocker.
    private static IReadOnlyList<string> ReferenceWarnings(Company company)
    {
        // Checks PAYE always, SDL only when a reference is present, and UIF only when one can be
        // derived, in the same 2020, 2022, 2024 order the employer record writes them.
        var warnings = new List<string>();
        CheckReference(warnings, "2020", "PAYE", company.TaxReferenceNumber);
        if (company.SdlReferenceNumber.Length > 0)
            CheckReference(warnings, "2022", "SDL", company.SdlReferenceNumber);
        string uif = UifSarsReference(company.TaxReferenceNumber);
        if (uif.Length > 0)
            CheckReference(warnings, "2024", "UIF", uif);
        return warnings;
    }

    /// <summary>
    /// A blank or whitespace-only reference produces no warning, and a warning never stops the file
    /// being written.
    /// </summary>
    private static void CheckReference(List<string> warnings, string code, string kind, string reference)
    {
        if (reference.Trim().Length == 0 || SarsReference.IsValid(reference))
            return;
        warnings.Add($"e@syFile employer reference {code} ({kind}) '{reference.Trim()}' " +
                     "fails the SARS modulus-10 check digit; the file is written as is, " +
                     "the validator may reject it (#830)");
    }

    /// <summary>
    /// The employer's UIF reference (Pascal 2024): SARS's own reference, the 10-digit income tax
    /// reference with its leading digit replaced by a 'U'. A 10-digit taxpayer reference reads
    /// straight off the company file — GetUif0 (UTax610) reads the importer database's uif0 table, whose
    /// only source is the reference itself. Empty when the reference is not 10 digits.
    /// </summary>
    public static string UifSarsReference(string taxReferenceNumber)
    {
        // Only digits are counted, so separators are ignored: "123-456-7890" has ten digits and
        // qualifies, while nine or eleven digits give an empty string.
        if (taxReferenceNumber.Count(c => c is >= '0' and <= '9') != 10)
            return string.Empty;
        // Drops the first digit and prefixes "U", so the digits 1234567890 become "U234567890".
        return "U" + new string(taxReferenceNumber.Where(c => c is >= '0' and <= '9').Skip(1).ToArray());
    }

    // --- one record ------------------------------------------------------------

    /// <summary>
    /// Pascal 2010–2082. Mandatory codes go out unconditionally (their release fails the file
    /// when the value is missing); optional NN and Y/N fields only when a value is present;
    /// decimals 2, integers 0 digits.
    /// </summary>
    private static void EmployerRecord(
        StringBuilder text, Totals totals, Company company, int taxYear, string year, string period, bool live)
    {
        // SplitAddress always returns three entries, so index 0 can be written unconditionally
        // while empty second and third lines are skipped.
        string[] address = SplitAddress(company.PhysicalAddress);
        // Record is a struct, but its copies share the same StringBuilder and Totals, so every
        // field written here lands in the shared output and sums.
        var record = new Record(text, totals);
        // first: true suppresses the leading comma, so each record starts with its code directly
        // after the previous record's line break.
        record.Quoted("2010", company.Name, first: true);
        record.Quoted("2015", live ? "LIVE" : "TEST");
        record.Bare("2020", company.TaxReferenceNumber);
        if (company.SdlReferenceNumber.Length > 0) record.Bare("2022", company.SdlReferenceNumber);
        string uifReference = UifSarsReference(company.TaxReferenceNumber);
        if (uifReference.Length > 0) record.Bare("2024", uifReference);
        // The employer contact is the same registration-default value the employees carry.
        record.Quoted("2025", Stripped(company.Contact1));
        record.Quoted("2026", Stripped(company.TelephoneNumber));
        record.Quoted("2028", "TeldeFen");
        record.Quoted("2029", "TeldeFen");
        record.Bare("2030", year);
        // A period of "08" is paired with the previous calendar year: tax year 2024 gives
        // "202308", while period "02" gives "202402".
        record.Bare("2031", (period == "08" ? (taxYear - 1).ToString(CultureInfo.InvariantCulture) : year) + period);
        // The 2035 value is written only for tax years up to 2020, and never when it is empty or a
        // single dash.
        if (taxYear <= 2020 && company.Vat403.Length > 0 && company.Vat403 != "-") record.Bare("2035", company.Vat403);
        if (company.Contact1.Length > 0 && company.Contact1 != "-") record.Bare("2036", company.Contact1);
        record.Quoted("2037", company.DiplomaticIndemnity ? "Y" : "N");
        record.Quoted("2064", address[0]);
        if (address[1].Length > 0) record.Quoted("2065", address[1]);
        if (address[2].Length > 0) record.Quoted("2066", address[2]);
        record.Bare("2080", company.PhysicalPostalCode);
        record.Quoted("2081", Stripped(company.CountryCode));
        record.Quoted("2082", Stripped(company.SicCode));
        record.End();
    }

    /// <summary>
    /// Pascal 3010–3288 then the amount codes: categorised sums off the certificate's items and
    /// lines (UpLoad), table codes table-gated by the tax year (UpCode), mandatory tax codes
    /// present even at zero, the accumulated tax total plugged into 4149 (UpLoadTaxCodes), and the
    /// 4582 figure (UploadHeaderTaxedAmount).
    /// </summary>
    private static void EmployeeRecord(
        StringBuilder text,
        Totals totals,
        CompanyStore store,
        Company company,
        Certificate cert,
        int taxYear,
        string year)
    {
        // The same three address lines are reused later for the 3214–3216 block.
        string[] address = SplitAddress(cert.EmployeeAddress);
        var record = new Record(text, totals);
        // Any certificate kind other than "irp5" is written as IT3(a) and skips the IRP5-only 3195
        // and 3220 fields.
        bool newStyle = cert.Kind == "irp5"; // Pascal PAYETypeList.ItemIndex = 0: IRP5 × 2016

        record.Quoted("3010", cert.Number, first: true);
        record.Quoted("3015", newStyle ? "IRP5" : "IT3(a)");
        record.Quoted("3020", cert.NatureOfPerson ?? string.Empty);
        record.Quoted("3025", year);
        // A missing or zero incentive value reads as "N"; any other value reads as "Y".
        record.Quoted("3026", cert.EmploymentTaxIncentive is null or 0 ? "N" : "Y");
        record.Quoted("3030", cert.LastName ?? string.Empty);
        record.Quoted("3040", cert.FirstName ?? string.Empty);
        record.Quoted("3050", cert.Initials ?? string.Empty);

        // 3060 / 3070 / 3075 — the identity is volunteered only for a natural person or a
        // person's worker employer (Pascal UploaderType 0 or 2); company and SARS employers
        // (1, 3) identify by income tax number alone.
        if (cert.NatureOfPerson is "A" or "C")
        {
            record.Bare("3060", cert.IdNumber ?? string.Empty);
            if (Stripped(cert.PassportNumber).Length > 0)
            {
                record.Quoted("3070", Stripped(cert.PassportNumber));
                if (Stripped(cert.CountryCode).Length > 0) record.Quoted("3075", Stripped(cert.CountryCode));
            }
        }

        // Compact turns "1990-05-17" into "19900517"; a value of any other length passes through
        // unchanged, and null becomes empty.
        record.Bare("3080", Compact(cert.DateOfBirth));
        if (Stripped(cert.IncomeTaxNumber).Length > 0) record.Bare("3100", Stripped(cert.IncomeTaxNumber));
        // The 3136 telephone comes from the company, with dashes and spaces already removed when
        // the company row was read.
        if (Stripped(company.TelephoneCompact).Length > 0) record.Bare("3136", Stripped(company.TelephoneCompact));

        record.Quoted("3147", address[0]);
        if (address[1].Length > 0) record.Quoted("3148", address[1]);
        if (address[2].Length > 0) record.Quoted("3149", address[2]);
        record.Quoted("3150", cert.EmployeePostalCode ?? string.Empty);
        // Nature-of-person "N" skips 3151 here and the 3263, 3279 and 3285 fields below; a null
        // nature still writes them.
        if (cert.NatureOfPerson != "N") record.Quoted("3151", company.CountryCodeRaw);

        record.Quoted("3160", cert.EmployeeNumber ?? string.Empty);

        // 3170 / 3180 — dates earlier than the tax year, or unknown, default to its 1 March / last
        // day; IMPORT (it3a only) and a recorded date of termination override with their own date.
        string yearStart = new TaxYear(taxYear).Start.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        string dateJoined = Compact(cert.DateJoined);
        // The dates are yyyyMMdd text, so an ordinal string comparison orders them by date; an
        // empty or earlier join date compares lower and falls back to the tax year's start.
        record.Bare("3170", string.CompareOrdinal(dateJoined, yearStart) > 0 ? dateJoined : yearStart);
        // When the certificate is imported and has no termination date, 3180 is written with an
        // empty value rather than the year end.
        string dateTerminated = Compact(cert.DateTerminated);
        record.Bare("3180",
            cert.Imported || dateTerminated.Length > 0
                ? dateTerminated
                : new TaxYear(taxYear).End.ToString("yyyyMMdd", CultureInfo.InvariantCulture));

        // 3195 OverPayment (IRP5 × 2015+). Pascal stored UNKNOWN as 3290, which the program's
        // own aux-data decoder misreads — a stored flag that reads back as nothing can never
        // match the check-sum recomputation; it counts as contributing zero instead.
        if (newStyle)
        {
            // Only stored values 1 and 0 produce a 3195 field; null or any other value writes
            // nothing.
            if (cert.VoluntaryOverDeduction == 1) record.Quoted("3195", "Y");
            else if (cert.VoluntaryOverDeduction == 0) record.Quoted("3195", "N");
        }

        // 3200 / 3210 then the second address, the fixed-rate flag, the directive number, and
        // the bank block from second address TYPE onwards.
        record.Bare("3200", Periods(cert.PeriodsInTaxYear));
        // Periods formats with four decimals, so "12" becomes "12.0000", while unparseable or
        // missing text yields an empty value.
        record.Bare("3210", Periods(cert.PeriodsWorked));
        record.Quoted("3214", address[0]);
        if (address[1].Length > 0) record.Quoted("3215", address[1]);
        if (address[2].Length > 0) record.Quoted("3216", address[2]);
        record.Quoted("3217", cert.EmployeePostalCode ?? string.Empty);
        if (newStyle) record.Quoted("3220", cert.FixedRateIncome ? "Y" : "N");
        record.Quoted("3230", Stripped(cert.DirectiveNumber));
        record.Quoted("3240", cert.BankAccountType ?? string.Empty);
        // The account detail fields 3241–3246 follow only when the account type is set and is
        // neither "0" nor "7".
        if (cert.BankAccountType is not (null or "0" or "7"))
        {
            record.Quoted("3241", cert.BankAccountNumber ?? string.Empty);
            record.Quoted("3242", cert.BankBranchNumber ?? string.Empty);
            record.Quoted("3243", cert.BankName ?? string.Empty);
            record.Quoted("3244", "-"); // SWIFT is never captured (TranslationReport ElseIf 3244)
            record.Quoted("3245", cert.BankAccountHolderName ?? string.Empty);
            // Any relationship text other than "Third Party" or "Joint", including null, maps to
            // "1".
            string relationship = cert.BankAccountHolderRelationship switch
            {
                "Third Party" => "3",
                "Joint" => "2",
                _ => "1",
            };
            record.Quoted("3246", relationship);
        }

        if (cert.NatureOfPerson != "N") // not 'Sarsempl'
        {
            record.Quoted("3263", company.SicCodeStripped);
            record.Quoted("3279", "N");
        }

        if (cert.NatureOfPerson != "N")
            record.Quoted("3285", company.CountryCodeRaw); // Nationality

        // The amount codes are appended to the same record after the 3288 version field, before
        // End closes the line.
        record.Bare("3288", "1"); // Version

        // AmountCodes writes into this record and also adds straight into the shared totals for
        // suppressed deductions.
        AmountCodes(record, totals, store, cert, taxYear);
        record.End();
    }

    /// <summary>
    /// Order of the passes matters: income summaries first, then a clearance pre-scan, gross,
    /// deductions, tax, then the derived 3825/3817, 4150 and 4582 fields; later passes read amounts
    /// the earlier ones collected.
    /// </summary>
    private static void AmountCodes(Record record, Totals totals, CompanyStore store, Certificate cert, int taxYear)
    {
        // Sum of the income summary amounts whose codes are in Code4582Sources, from 2017 onward;
        // the 4582 figure is derived from it at the end.
        decimal aggregatedFbAndClearance = 0m;
        decimal clearance4473 = 0m;
        decimal temporaryResident3817 = 0m;
        decimal taxTotal = 0m;
        bool wrote4003 = false;
        bool wrote4473 = false;

        // The 37AX fringe-benefit summary sum.
        foreach (var s in Grouped(store, cert.Id, "income", "rfi"))
        {
            // Every matching summary adds to the 4582 base, even one whose rounded value stops it
            // from being written.
            if (taxYear >= 2017 && Array.IndexOf(Code4582Sources, s.Code) >= 0)
                aggregatedFbAndClearance += Money.Round2(s.Total);
            // Only amounts that round to a positive whole number are written, as whole-number
            // text, while the check sum receives the amount rounded to cents.
            if (Money.RoundTo(s.Total, 0) > 0)
                record.Amount(s.Code, Whole(s.Total), Money.Round2(s.Total));
        }

        if (taxYear >= 2017)
        {
            // Pre-scan so 3699 can include the clearance amounts before the deduction pass runs;
            // if several clearance groups are positive, the last one read sets the value.
            foreach (var d in Grouped(store, cert.Id, "deduction", "clearance_number").Where(l => l.Code == 4473 && Money.RoundTo(l.Total, 0) > 0))
                clearance4473 = Money.RoundTo(d.Total, 0);
            foreach (var d in Grouped(store, cert.Id, "deduction", "clearance_number").Where(l => l.Code == 4472 && Money.RoundTo(l.Total, 0) > 0))
                temporaryResident3817 = Money.RoundTo(d.Total, 0);
        }

        foreach (var row in Rows(store, cert.Id, "gross"))
        {
            // In 2010–2016, 3699 is never written from gross rows; in any other year it carries
            // the clearance additions and every other code is written as is.
            if (taxYear >= 2010 && taxYear <= 2016)
            {
                if (row.Code != 3699 && Money.RoundTo(row.Total, 0) > 0)
                    record.Amount(row.Code, Whole(row.Total), Money.Round2(row.Total));
            }
            else if (row.Code == 3699)
            {
                // The row total is rounded to a whole number before the additions: 1000.40 plus a
                // 4473 value of 200 gives 1200.
                decimal total = Money.RoundTo(row.Total, 0) + clearance4473 + temporaryResident3817;
                if (total > 0) record.Amount(3699, Whole(total), total);
            }
            else if (Money.RoundTo(row.Total, 0) > 0)
            {
                record.Amount(row.Code, Whole(row.Total), Money.Round2(row.Total));
            }
        }

        // Grouping by clearance number gives one row per code and clearance group, so a code can
        // repeat and each group is handled on its own.
        foreach (var d in Grouped(store, cert.Id, "deduction", "clearance_number"))
        {
            decimal rounded = Money.RoundTo(d.Total, 0);
            // Codes 4473 and 4472 are suppressed before 2017 on top of the fixed suppression list.
            bool suppressed =
                (Array.IndexOf(SuppressedDeductionCodes, d.Code) >= 0)
                || (d.Code == 4473 && taxYear < 2017)
                || (d.Code == 4472 && taxYear < 2017);
            // Only deductions that round to a positive whole number are considered, whether
            // suppressed or not.
            if ((rounded != 0 || d.Code != 4003) && rounded > 0)
            {
                if (!suppressed)
                {
                    // Written through Field, not Amount, so the amount is added to the check sum
                    // once, a few lines below.
                    record.Field(d.Code.ToString(CultureInfo.InvariantCulture), Whole(d.Total));
                    // Records the last written 4473 and 4472 values for 3825 and 3817, and whether
                    // any 4003 was written.
                    if (d.Code == 4473) { clearance4473 = rounded; wrote4473 = true; }
                    else if (d.Code == 4472) temporaryResident3817 = rounded;
                    else if (d.Code == 4003) wrote4003 = true; // a summed 4003 carries its own marker
                }
                // A suppressed code is absent from the text but its code number still counts in
                // CodeValue, since Field was not called to add it.
                if (suppressed) totals.CodeValue += d.Code;
                totals.AmountValue += Money.Round2(d.Total);
            }
        }

        // Legacy emission quirk (Pascal UploadRfdOrYtd): a lone clearance certificate with no
        // summed 4003 still goes out as a zero unpaid-remuneration marker — character for
        // character the empty aggregation literal.
        if (wrote4473 && !wrote4003) record.Amount(4003, "0", 0m);

        // Rows come back ordered by code, so 4101, 4102, 4115, 4141 and 4142 are all totalled
        // before the 4149 row is reached.
        foreach (var row in Rows(store, cert.Id, "tax"))
        {
            decimal value = Money.Round2(row.Total);
            if (Array.IndexOf(MandatoryTaxCodes, row.Code) >= 0)
            {
                // Cents does not round, so the value is rounded to two places first and the same
                // figure goes to the text and the check sum.
                record.Amount(row.Code, Cents(value), value);
                if (row.Code is 4115 or 4141 or 4142) taxTotal += value;
                continue;
            }
            // Non-mandatory tax codes with a zero or negative value are skipped entirely.
            if (value <= 0) continue;
            if (row.Code == 4149)
            {
                // UpLoadTaxCodes: the plug carries the accumulated tax total when it differs
                // from its own total.
                decimal amount = taxTotal != value ? taxTotal : value;
                // With 4102 at 1000.00 and 4141 at 50.00, a 4149 row of 900.00 is written as
                // 1050.00; when the running total equals the row's own value, that value is
                // written.
                record.Amount(4149, Cents(amount), amount);
            }
            else
            {
                record.Amount(row.Code, Cents(value), value);
                if (row.Code is 4101 or 4102) taxTotal += value;
            }
        }

        if (taxYear >= 2017)
        {
            // Both fields use the whole-number values captured earlier, from the pre-scan or the
            // deduction pass.
            if (clearance4473 > 0) record.Amount(3825, Padded(clearance4473), clearance4473);
            if (temporaryResident3817 > 0) record.Amount(3817, Padded(temporaryResident3817), temporaryResident3817);
        }

        // it3a(a) reason of employment/non-payment → 4150 (UpCode / UploadOtherCodes).
        if (cert.Kind == "it3a" && !string.IsNullOrWhiteSpace(cert.It3ReasonCode))
            record.Field("4150", Padded(ParseReason(cert.It3ReasonCode)));

        // The 4582 field is written for every certificate from 2017 on, even when its base is
        // zero, and it goes through Field, so it adds nothing to AmountValue.
        if (taxYear >= 2017)
        {
            // A base of 800 becomes 800 / 0.8 × 0.2 = 200, which is written as "200".
            aggregatedFbAndClearance = aggregatedFbAndClearance / 0.8m * 0.2m;
            record.Field("4582", Padded(aggregatedFbAndClearance));
        }
    }

    // --- reads -----------------------------------------------------------------

    private sealed record Company(
        string Name,
        string TaxReferenceNumber,
        string SdlReferenceNumber,
        string UifRegistrationNumber,
        string Contact1,
        string TelephoneNumber,
        string TelephoneCompact,
        bool BiAnnualLock,
        string Vat403,
        bool DiplomaticIndemnity,
        string? PhysicalAddress,
        string PhysicalPostalCode,
        string CountryCodeRaw,
        string CountryCode,
        string SicCode,
        string SicCodeStripped);

    /// <summary>
    /// Reads the single company row with id 1 and throws InvalidOperationException when it is
    /// absent.
    /// </summary>
    private static Company ReadCompany(CompanyStore store)
    {
        using var command = store.Connection.CreateCommand();
        command.CommandText = """
            SELECT name, tax_reference_number, skill_development_reference_no, uif_registration_no, contact1, telephone_number,
                   biannual_lock, vat_403, diplomatic_indemnity, physical_address, physical_postal_code, country_code, sic_code
            FROM company WHERE id = 1
            """;
        using var reader = command.ExecuteReader();
        if (!reader.Read()) throw new InvalidOperationException("the company file has no company row");
        string telephone = Str(reader, 5);
        // The compact telephone removes dashes and then spaces, so "011 555-1234" becomes
        // "0115551234".
        string telephoneCompact = Stripped(telephone).Replace(" ", string.Empty, StringComparison.Ordinal);
        return new Company(
            Name: Str(reader, 0),
            TaxReferenceNumber: Str(reader, 1),
            SdlReferenceNumber: Str(reader, 2),
            UifRegistrationNumber: Str(reader, 3),
            Contact1: Str(reader, 4),
            TelephoneNumber: telephone,
            TelephoneCompact: telephoneCompact,
            BiAnnualLock: reader.GetInt64(6) != 0,
            Vat403: Str(reader, 7),
            DiplomaticIndemnity: reader.GetInt64(8) != 0,
            PhysicalAddress: reader.IsDBNull(9) ? null : reader.GetString(9),
            PhysicalPostalCode: Str(reader, 10),
            CountryCodeRaw: Str(reader, 11),
            CountryCode: Stripped(Str(reader, 11)),
            SicCode: Str(reader, 12),
            SicCodeStripped: Stripped(Str(reader, 12)));
    }

    /// <summary>
    /// One certificate as the writer needs it; for imported rows, address, postal code and
    /// incentive come from the certificate itself, otherwise from the linked employee.
    /// </summary>
    private sealed record Certificate(
        long Id,
        string Number,
        string Kind,
        string? It3ReasonCode,
        string? NatureOfPerson,
        string? FirstName,
        string? LastName,
        string? Initials,
        string? IdNumber,
        string? PassportNumber,
        string? DateOfBirth,
        string? DateJoined,
        string? DateTerminated,
        string? IncomeTaxNumber,
        string? EmployeeNumber,
        string? DirectiveNumber,
        bool FixedRateIncome,
        long? VoluntaryOverDeduction,
        string CountryCode,
        string? PeriodsInTaxYear,
        string? PeriodsWorked,
        string? EmployeeAddress,
        string? EmployeePostalCode,
        string? BankAccountType,
        string? BankAccountNumber,
        string? BankBranchNumber,
        string? BankAccountHolderName,
        string? BankAccountHolderRelationship,
        long? EmploymentTaxIncentive,
        string? BankName,
        bool Imported);

    /// <summary>
    /// Loads every certificate of the tax year, left-joined to its employee, so a certificate with
    /// no matching employee still loads with empty employee columns.
    /// </summary>
    private static List<Certificate> ReadCertificates(CompanyStore store, int taxYear, Company company)
    {
        var certificates = new List<Certificate>();
        using (var command = store.Connection.CreateCommand())
        {
            command.CommandText = """
                SELECT c.id, c.legacy_number, c.certificate_number, c.kind, c.it3_reason_code, c.nature_of_person, c.first_name, c.last_name, c.initials,
                       c.id_number, c.passport_number, c.date_of_birth, c.date_joined, c.date_terminated, c.income_tax_number, c.employee_number,
                       c.directive_number, c.fixed_rate_income, c.directive, c.voluntary_over_deduction, c.country_code, c.periods_in_tax_year, c.periods_worked,
                       c.employee_address, c.employee_postal_code, c.bank_account_type, c.bank_account_number, c.bank_branch_number,
                       c.bank_account_holder_name, c.bank_account_holder_relationship, c.employment_tax_incentive, c.bank_name, c.source,
                       e.physical_address, e.physical_address_code, e.employment_tax_incentive
                FROM irp5_certificate c LEFT JOIN employee e ON e.id = c.employee_id
                WHERE c.tax_year = $y
                """;
            command.Parameters.AddWithValue("$y", taxYear);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // The source column is read without a null check, so every certificate row must
                // carry one.
                bool imported = reader.GetString(32) == "imported";

                string? legacyNumber = reader.IsDBNull(1) ? null : reader.GetString(1).Trim();
                // Without a legacy number, the number is the company tax reference, the four-digit
                // year, "02" and the certificate number padded to fourteen digits, so certificate
                // 123 ends in "00000000000123".
                string number = string.IsNullOrEmpty(legacyNumber)
                    ? company.TaxReferenceNumber + taxYear.ToString(CultureInfo.InvariantCulture)
                      + "02" + reader.GetInt64(2).ToString("00000000000000", CultureInfo.InvariantCulture)
                    : legacyNumber;

                // Imported rows read the fixed-rate flag from text through IsTrue; other rows
                // treat a non-null, non-zero directive value as set.
                bool fixedRate = imported
                    ? IsTrue(Str(reader, 17))
                    : !reader.IsDBNull(18) && reader.GetInt64(18) != 0;
                string? employeeAddress = imported ? Str(reader, 23) : Str(reader, 33);
                string? employeePostalCode = imported ? Str(reader, 24) : Str(reader, 34);
                long? employmentTaxIncentive = imported ? (reader.IsDBNull(30) ? null : reader.GetInt64(30)) : (reader.IsDBNull(35) ? null : reader.GetInt64(35));

                certificates.Add(new Certificate(
                    Id: reader.GetInt64(0),
                    Number: number,
                    Kind: reader.GetString(3),
                    It3ReasonCode: Str(reader, 4),
                    NatureOfPerson: Str(reader, 5),
                    FirstName: Str(reader, 6),
                    LastName: Str(reader, 7),
                    Initials: Str(reader, 8),
                    IdNumber: Str(reader, 9),
                    PassportNumber: Str(reader, 10),
                    DateOfBirth: Str(reader, 11),
                    DateJoined: Str(reader, 12),
                    DateTerminated: Str(reader, 13),
                    IncomeTaxNumber: Str(reader, 14),
                    EmployeeNumber: Str(reader, 15),
                    DirectiveNumber: Str(reader, 16),
                    FixedRateIncome: fixedRate,
                    VoluntaryOverDeduction: reader.IsDBNull(19) ? null : reader.GetInt64(19),
                    CountryCode: Str(reader, 20),
                    PeriodsInTaxYear: Str(reader, 21),
                    PeriodsWorked: Str(reader, 22),
                    EmployeeAddress: employeeAddress,
                    EmployeePostalCode: employeePostalCode,
                    BankAccountType: reader.IsDBNull(25) ? null : Str(reader, 25),
                    BankAccountNumber: Str(reader, 26),
                    BankBranchNumber: Str(reader, 27),
                    BankAccountHolderName: Str(reader, 28),
                    BankAccountHolderRelationship: Str(reader, 29),
                    EmploymentTaxIncentive: employmentTaxIncentive,
                    BankName: Str(reader, 31),
                    Imported: imported));
            }
        }
        // Sorting by number with ordinal comparison, then by id for equal numbers, fixes the
        // record order and also decides which number supplies the header period.
        return certificates
            .OrderBy(c => c.Number, StringComparer.Ordinal)
            .ThenBy(c => c.Id)
            .ToList();
    }

    /// <summary>
    /// One code with a total; the total is 0 when the database value is null.
    /// </summary>
    private sealed record Line(int Code, decimal Total);

    /// <summary>
    /// The Pascal UpLoad SQL shape: one row per code per group, sections filtered — clearance
    /// rows regroup by clearance number (SD.AIP002), gross rows separately (SD.AIP003).
    /// </summary>
    private static List<Line> Grouped(CompanyStore store, long certificateId, string section, string groupColumn) =>
        Query(store,
            "SELECT irp5_code, SUM(total) FROM irp5_certificate_line WHERE certificate_id = $c AND section = $s " +
            $"GROUP BY irp5_code, {groupColumn} ORDER BY irp5_code, {groupColumn}",
            certificateId, section);

    /// <summary>
    /// Ungrouped lines for a section, one per stored row, ordered by code and then insertion id.
    /// </summary>
    private static List<Line> Rows(CompanyStore store, long certificateId, string section) =>
        Query(store,
            "SELECT irp5_code, total FROM irp5_certificate_line WHERE certificate_id = $c AND section = $s ORDER BY irp5_code, id",
            certificateId, section);

    /// <summary>
    /// Runs a line query with the certificate id and section bound as parameters and converts each
    /// total to decimal regardless of its stored numeric type.
    /// </summary>
    private static List<Line> Query(CompanyStore store, string sql, long certificateId, string section)
    {
        var lines = new List<Line>();
        using var command = store.Connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("$c", certificateId);
        command.Parameters.AddWithValue("$s", section);
        using var reader = command.ExecuteReader();
        while (reader.Read())
            lines.Add(new Line((int)reader.GetInt64(0), reader.IsDBNull(1) ? 0m : Convert.ToDecimal(reader.GetValue(1), CultureInfo.InvariantCulture)));
        return lines;
    }

    // --- formatting (Pascal helpers of same names) -----------------------------

    private static string Whole(decimal value) => Money.RoundTo(value, 0).ToString("0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Formats to two decimals without rounding first; callers pass values already rounded to
    /// cents.
    /// </summary>
    private static string Cents(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Rounds to a whole number with at least two digits: 5 gives "05", 123 gives "123".
    /// </summary>
    private static string Padded(decimal value) => Money.RoundTo(value, 0).ToString("00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Invariant parsing means a comma is taken as a group separator, not a decimal point.
    /// </summary>
    private static string Periods(string? text) =>
        decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal value)
            ? Money.Round4(value).ToString("0.0000", CultureInfo.InvariantCulture)
            : string.Empty;

    /// <summary>
    /// Any reason text that is not a number becomes 0.
    /// </summary>
    private static decimal ParseReason(string reason) =>
        decimal.TryParse(reason.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal value) ? value : 0m;

    /// <summary>
    /// Removes every dash, not just the outer ones, then trims; null becomes empty.
    /// </summary>
    private static string Stripped(string? value) => (value ?? string.Empty).Replace("-", string.Empty, StringComparison.Ordinal).Trim();

    /// <summary>
    /// Only a 10-character value loses its dashes; any other length is returned as is.
    /// </summary>
    private static string Compact(string? iso) =>
        iso is { Length: 10 } ? iso.Replace("-", string.Empty, StringComparison.Ordinal) : iso ?? string.Empty;

    /// <summary>
    /// Accepts "TRUE", "-1", "1", "T" and "Y" in any case after trimming; anything else, including
    /// null, is false.
    /// </summary>
    private static bool IsTrue(string? text)
    {
        string normalised = text?.Trim().ToUpperInvariant() ?? string.Empty;
        return normalised is "TRUE" or "-1" or "1" or "T" or "Y";
    }

    /// <summary>The Pascal SetAddressLines: colon-delimited lines one to three.</summary>
    private static string[] SplitAddress(string? address)
    {
        // The leading colon makes line one land at index 1; carriage returns become separators and
        // line feeds are dropped, so "1 Main Rd\r\nTown" gives "1 Main Rd", "Town" and an empty
        // third line, and anything past the third part is lost.
        string[] parts = (":" + (address ?? string.Empty).Replace("\r", ":", StringComparison.Ordinal)
            .Replace("\n", string.Empty, StringComparison.Ordinal)).Split(':');
        return [parts.Length > 1 ? parts[1] : string.Empty, parts.Length > 2 ? parts[2] : string.Empty, parts.Length > 3 ? parts[3] : string.Empty];
    }

    /// <summary>
    /// Null becomes an empty string, and non-text values are converted with invariant culture.
    /// </summary>
    private static string Str(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? string.Empty : Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// Pascal MakeFileLine's two accumulators: CodeValue takes every emitted code, AmountValue
    /// takes every rounded amount — suppressed table codes still count towards both.
    /// </summary>
    private sealed class Totals
    {
        /// <summary>
        /// Sum of every code number written across all records, including 9999 terminators and
        /// suppressed codes.
        /// </summary>
        public long CodeValue;
        /// <summary>
        /// Sum of the amounts passed to Amount plus the positive deduction totals added directly in
        /// AmountCodes.
        /// </summary>
        public decimal AmountValue;
    }

    /// <summary>
    /// Holds references only, so passing or copying a Record still writes to the same output and
    /// totals.
    /// </summary>
    private readonly struct Record
    {
        private readonly StringBuilder text;
        private readonly Totals totals;

        public Record(StringBuilder text, Totals totals)
        {
            this.text = text;
            this.totals = totals;
        }

        /// <summary>
        /// Wraps the value in double quotes without escaping any quotes inside it.
        /// </summary>
        public void Quoted(string code, string value, bool first = false) =>
            Field(code, "\"" + value + "\"", first);

        public void Bare(string code, string value, bool first = false) => Field(code, value, first);

        /// <summary>
        /// The code must be all digits, because it is parsed with NumberStyles.None into CodeValue;
        /// anything else throws FormatException.
        /// </summary>
        public void Field(string code, string value, bool first = false)
        {
            text.Append(first ? string.Empty : ",").Append(code).Append(',').Append(value);
            totals.CodeValue += long.Parse(code, NumberStyles.None, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Adds the unformatted amount, not the formatted text, to AmountValue, so callers pass the
        /// value they want counted.
        /// </summary>
        public void Amount(int code, string formatted, decimal amount)
        {
            Field(code.ToString(CultureInfo.InvariantCulture), formatted);
            totals.AmountValue += amount;
        }

        /// <summary>
        /// Ends the line with 9999 and CRLF and counts 9999 toward CodeValue, once per record.
        /// </summary>
        public void End()
        {
            text.Append(",9999\r\n");
            totals.CodeValue += 9999;
        }
    }
}
