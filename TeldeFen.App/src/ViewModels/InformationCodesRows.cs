using System;
using System.Data.Common;
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using TeldeFen.Engine;
using TeldeFen.Store;
using TeldeFen.TaxRules;

namespace TeldeFen.App.ViewModels;

/// <summary>
/// One tax year as offered for selection. LastPayDate and Closed only add detail to the displayed
/// text.
/// </summary>
public sealed record InformationCodesYearOption(int EndingYear, DateOnly? LastPayDate, bool Closed)
{
    public override string ToString()
    {
        var text = string.Format(CultureInfo.InvariantCulture, "{0}/{1:00}", EndingYear - 1, EndingYear % 100);
        // The pay date and CLOSED marker appear only when a last pay date is known.
        return LastPayDate is { } date
            ? string.Format(CultureInfo.InvariantCulture, "{0}  (last pay date {1:yyyy-MM-dd}{2})", text, date, Closed ? ", CLOSED" : string.Empty)
            : text;
    }
}

public sealed record InformationCodesRow(string EmployeeNumber, long TemplateId, int RowsDeleted, decimal InsertedTotal)
{
    /// <summary>
    /// Always two decimals with a dot separator, whatever the user's culture.
    /// </summary>
    public string InsertedTotalText => string.Format(CultureInfo.InvariantCulture, "{0:0.00}", InsertedTotal);
}
