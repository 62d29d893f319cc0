namespace TeldeFen.Engine;

/// <summary>
/// The MEDICAL_PRE_2013 column's two numbers: the taxable excess of the
/// company contribution over the cap, and the pre-tax deduction.
/// </summary>
public readonly record struct MedicalPre2013Items(
    decimal FringeBenefit,
    decimal PreTaxDeduction)
{
    /// <summary>Signed: a positive fringe benefit, otherwise the negated pre-tax deduction.</summary>
    public decimal TaxableListItem => FringeBenefit > 0 ? FringeBenefit : -PreTaxDeduction;
}

public static class MedicalPre2013
{
    /// <summary>
    /// The fringe benefit is the company contribution above the cap. The pre-tax
    /// deduction is the employee's share of the total, but never above what
    /// remains of the cap. No beneficiaries, or a company contribution larger
    /// than the total, yields zero items.
    /// </summary>
    public static MedicalPre2013Items Items(int beneficiaries, decimal totalMedical, decimal companyContribution, decimal cap)
    {
        // Zero or negative beneficiaries gives zero for both items.
        if (beneficiaries <= 0) return default;

        if (companyContribution > totalMedical)
            return default;
        var total = Money.Round2(totalMedical - companyContribution);
        var fringe = Money.Round2(
            companyContribution > cap ? companyContribution - cap : 0m);

        // The cap left after the part of the contribution inside it. With cap 100, contribution 60
        // and total 200: fringe 0, employee share 140, remaining 40, so preTax is 40.
        var afterContribution = cap - (companyContribution - fringe);
        // With cap 100, contribution 120 and total 200: fringe 20, remaining 0, so preTax is 0.
        var preTax = total > afterContribution ? afterContribution : total;
        return new MedicalPre2013Items(fringe, Money.Round2(preTax));
    }
}
