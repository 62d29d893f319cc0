using System;
using System.Collections.Generic;
using TeldeFen.Engine;
using TeldeFen.Store;

namespace TeldeFen.Core;

/// <summary>One pay-plan formula on which the two string calculators disagree.</summary>
public sealed record FormulaDivergenceRow(
    string EmployeeNumber,
    string Kind,
    string Type,
    long? Code,
    string Formula,
    decimal V9Result,
    decimal LegacyStringResult);

/// <summary>
/// UnevaluatedFormulas counts formulas that could not be compared; they are part of TotalFormulas
/// but have no row.
/// </summary>
public sealed record FormulaDivergenceScan(
    IReadOnlyList<FormulaDivergenceRow> Rows,
    int TotalFormulas,
    int UnevaluatedFormulas);
