namespace TeldeFen.App.Payslips;

/// Which payslip layout a company uses, selected by its stored default payslip value, and the
/// layout's label.
public static class PayslipLayout
{
    /// The stored value that selects the daily-entries layout.
    public const int DailyEntriesValue = 2;

    public const string NewPayslipName = "New Payslip";
    public const string DailyEntriesName = "Daily Entries";

    /// The layout a stored default selects. The new payslip is the default and the fallback
    /// for an unset or unrecognised value.
    public static PayslipLayoutKind For(int? defaultPayslip) =>
        defaultPayslip == DailyEntriesValue
            ? PayslipLayoutKind.DailyEntries
            : PayslipLayoutKind.NewPayslip;

    /// <summary>
    /// A null company is rejected here rather than being read as an unset default.
    /// </summary>
    public static PayslipLayoutKind For(CompanyHeader company) =>
        For((company ?? throw new ArgumentNullException(nameof(company))).DefaultPayslip);

    /// The label of a layout.
    public static string NameOf(PayslipLayoutKind layout) =>
        layout == PayslipLayoutKind.DailyEntries ? DailyEntriesName : NewPayslipName;
}

/// The two payslip layouts a company can print; the stored default payslip picks one.
public enum PayslipLayoutKind
{
    NewPayslip,
    DailyEntries,
}
