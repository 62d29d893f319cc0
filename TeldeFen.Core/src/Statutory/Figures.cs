namespace TeldeFen.Core.Statutory;

/// <summary>
/// The SARS EMP201 ('Monthly Employer Declaration') summary over a period: what the payer
/// reports and remits for that month. It holds the PAYE, UIF and SDL legs, the ETI figures
/// and a breakdown by pay date.
/// </summary>
public sealed record Emp201Figures(
    DateOnly From,
    DateOnly To,
    decimal TaxableIncome,
    decimal Paye,
    decimal UifEmployee,
    decimal UifEmployer,
    decimal UifTotal,
    decimal Sdl,
    bool SdlExempt,
    int EmployeesWithUif,
    decimal Eti,
    IReadOnlyList<Emp201PayDateRow> PayDates,
    decimal EtiOffset = 0m,
    decimal EtiRemainder = 0m);

/// <summary>
/// One pay date's worth of the declaration: the taxable income, PAYE, employee UIF and
/// levy reported for that date.
/// </summary>
public sealed record Emp201PayDateRow(
    DateOnly Date,
    decimal TaxableIncome,
    decimal Paye,
    decimal UifEmployee,
    decimal Levy);
