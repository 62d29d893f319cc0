namespace TeldeFen.Engine;

/// <summary>
/// The monthly state-tax credit for dependent coverage:
///
///   1 beneficiary   → the primary rate
///   2+ beneficiaries → 2 x the primary rate + (beneficiaries - 2) x the additional rate
/// </summary>
public static class MedicalTaxCredit
{
    /// <summary>The monthly credit, before period division.</summary>
    public static decimal Monthly(int beneficiaries, TaxTables tables)
    {
        ArgumentNullException.ThrowIfNull(tables);
        if (beneficiaries <= 0) return 0m;
        return beneficiaries == 1
            ? tables.MedicalPrimaryBeneficiary
            : tables.MedicalPrimaryBeneficiary * 2m + (beneficiaries - 2) * tables.MedicalAdditionalBeneficiary;
    }

    /// <summary>
    /// The credit charged on one payment: the monthly credit divided by the pay
    /// dates in the month and rounded to cents. A default cycle, or a
    /// non-positive count of pay dates, takes the whole monthly credit.
    /// </summary>
    public static decimal Period(int beneficiaries, TaxTables tables, PayCycle cycle, int payDatesInMonth)
    {
        ArgumentNullException.ThrowIfNull(tables);
        var monthly = Monthly(beneficiaries, tables);
        // The default cycle is the enum's zero value.
        if (cycle == default) return monthly;
        if (payDatesInMonth <= 0) return monthly;
        // 30 over 4 pay dates gives 7.50. Each payment is rounded on its own, so the payments can
        // differ from the monthly amount by cents.
        return Money.Round2(monthly / payDatesInMonth);
    }
}
