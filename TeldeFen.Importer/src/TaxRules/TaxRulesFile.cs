using System.Text.Json;
using System.Text.Json.Serialization;
using TeldeFen.Engine;

namespace TeldeFen.TaxRules;

/// <summary>
/// One tax year of statutory rules as a JSON document (docs/taxrules/YYYY.taxrules.json), the text
/// that the <c>tax_rules</c> table of a company file holds. Amounts are in rand, percentages whole
/// numbers (18 for 18 %), brackets as SARS publishes them.
/// </summary>
public sealed record TaxRulesFile(
    int SchemaVersion,
    int TaxYear,
    IReadOnlyList<TaxBracket> Brackets,
    decimal PrimaryRebate,
    decimal AdditionalRebate,
    decimal TertiaryRebate,
    decimal ThresholdUnder65,
    decimal ThresholdOver65,
    decimal ThresholdOver75,
    decimal MedicalPrimaryBeneficiary,
    decimal MedicalAdditionalBeneficiary,
    decimal UifMonthlyCeiling,
    decimal RetirementPercent,
    decimal? RetirementAnnualCap,
    IReadOnlyList<EtiBand>? EtiBands = null)
{
    /// <summary>The document layout version this build reads and writes.</summary>
    public const int CurrentSchemaVersion = 1;

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Reads a document; refuses a layout version this build does not know.</summary>
    public static TaxRulesFile Parse(string json)
    {
        var file = JsonSerializer.Deserialize<TaxRulesFile>(json, Json)
            ?? throw new InvalidDataException("The tax rules document is empty.");
        if (file.SchemaVersion != CurrentSchemaVersion)
        {
            throw new InvalidDataException(FormattableString.Invariant(
                $"The tax rules document for {file.TaxYear} has layout version {file.SchemaVersion}; this build reads {CurrentSchemaVersion}."));
        }

        return file;
    }

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>
    /// The Engine's tables. <see cref="TaxTables.UifMonthlyCeiling"/> is the monthly earnings ceiling in
    /// rand (17 712); a hundredth of it is the monthly contribution cap that UifCalculator takes.
    /// </summary>
    public TaxTables ToTaxTables() => new(
        new TaxYear(TaxYear), Brackets, PrimaryRebate, AdditionalRebate, TertiaryRebate,
        ThresholdUnder65, ThresholdOver65, ThresholdOver75,
        MedicalPrimaryBeneficiary, MedicalAdditionalBeneficiary,
        UifMonthlyCeiling, RetirementPercent, RetirementAnnualCap, EtiBands);

    /// <summary>The document for tables read elsewhere (Tax.pay through TaxTablesLoader).</summary>
    public static TaxRulesFile From(TaxTables tables)
    {
        ArgumentNullException.ThrowIfNull(tables);
        return new(CurrentSchemaVersion, tables.Year.EndingYear, tables.Brackets,
            tables.PrimaryRebate, tables.AdditionalRebate, tables.TertiaryRebate,
            tables.ThresholdUnder65, tables.ThresholdOver65, tables.ThresholdOver75,
            tables.MedicalPrimaryBeneficiary, tables.MedicalAdditionalBeneficiary,
            tables.UifMonthlyCeiling, tables.RetirementPercent, tables.RetirementAnnualCap, tables.EtiBands);
    }
}
