using System.Text;

namespace TeldeFen.Core.Statutory.Bank;

/// <summary>
/// Capitec ACB CSV variant — the comma-separated analogue of
/// <see cref="CapitecAcbWriter"/> (WorkedDll.vb:130–180). Same HEADER/PAYMENT/FOOTER
/// shape. The shared per-line helpers in <see cref="CapitecLines"/> take the
/// <c>csv</c> flag directly.
/// </summary>
public static class CapitecCsvWriter
{
    /// <summary>
    /// Same sequencing and totals as the fixed-width writer; only the csv flag differs, and that
    /// changes the separators and field padding.
    /// </summary>
    public static string Write(IReadOnlyList<BankFileEmployee> employees, BankFileOptions options)
    {
        ArgumentNullException.ThrowIfNull(employees);
        ArgumentNullException.ThrowIfNull(options);

        var sb = new StringBuilder();

        CapitecLines.Header(sb, options, csv: true);
        sb.Append("\r\n");

        // An empty employee list still gives a header and a footer line with sequence 000001.
        var sequence = 0;
        decimal footerTotal = 0m;
        foreach (var e in employees)
        {
            sequence++;
            var net = MoneyExtensions.RoundForFile(e.Net);
            footerTotal += net;
            sb.Append(CapitecLines.Record(e, options, sequence, net, csv: true)).Append("\r\n");
        }

        sb.Append(CapitecLines.Footer(options, sequence + 1, footerTotal, csv: true)).Append("\r\n");
        return sb.ToString();
    }
}
