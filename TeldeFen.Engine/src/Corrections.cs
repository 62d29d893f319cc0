using System;using System.Text;using System.Collections.Generic;
namespace TeldeFen.Engine{
/// <summary>The employee's activated SARS corrections (tax data): which E-81 mismatch codes have been submitted E005 TIRER and accepted.</summary>
public sealed record Corrections{
 public bool E02{get;init;}
 public bool E04{get;init;}
 public bool E03{get;init;}
 public bool E05{get;init;}
 public bool E11{get;init;}
 public bool E14{get;init;}
 public bool E06{get;init;}
 /// <summary>No activated corrections — the common case. The default argument for every tax engine method, so a run that models no correction behaves exactly as before.</summary>
 public static Corrections None{get;}=new Corrections();
}
/// <summary>One rule of the employment tax incentive: the gross band and the 12-month amounts — one formula per period.</summary>
public sealed record EtiRule(EtiBand Band,string FirstTwelveMonths,string SecondTwelveMonths);
/// <summary>Everything the ETI calculation reads. The E-30 legacy reads these from many tables; the consumer packs them, this engine only computes.</summary>
public sealed record EtiInput{
 public required DateOnly PayDate{get;init;}
 /// <summary>The first day of the pay cycle (the legacy <c>dtePayDate - intNumberOfDays</c>, frm:415).</summary>
 public required DateOnly CycleStart{get;init;}
 public PayCycle Cycle{get;init;}=PayCycle.Monthly;
 public decimal Gross{get;init;}
 public required DateOnly DateOfBirth{get;init;}
 public required DateOnly DateJoined{get;init;}
 /// <summary>The date left, or null if still employed (<c>DATE_Term</c>).</summary>
 public DateOnly? DateTerm{get;init;}
 /// <summary>Whether the employee is flagged for the employment tax incentive (<c>APP_EMPLOYEE.EmploymentTaxIncentive</c>).</summary>
 public bool EmploymentTaxIncentive{get;init;}
 /// <summary>The employee's MAX IncentiveMonth (<c>NullX(ReadLast(strIncentiveMonth),1)+1</c>). The stored MR is pre-increment, so the new month is +2 (the reference period-2 lag; the 24-month window must be the calendar rule).</summary>
 public int LastIncentiveMonth{get;init;}
 /// <summary>The bands and formulas of <c>ETI</c>. <c>Null</c> (not supplied) leaves the incentive 0 with a trace, until the publisher loads them.</summary>
 public IReadOnlyList<EtiRule>? Rules{get;init;}
}
/// <summary>The ETI amount and what produced it.</summary>
public sealed record EtiResult(decimal Amount,int IncentiveMonth,IReadOnlyList<string> Trace);
/// <summary>The employment tax incentive (E-30 Phase 3/5), calculated from gross: the S89Q decrease (ETI_FDM3038), in TAR_FDM27485.</summary>
public static class EtiCalculator{
 const int AgeLimit=30;
 /// <summary>No incentive before this date (<c>tblPayGenVariables.txtPayIncentiveDateFrom</c>, nsystemvar.bas:17738).</summary>
 public static readonly DateOnly EtiJoinedFrom=new DateOnly(2014,1,1);
 /// <summary>The eligibility gates (frmEmployeeTaxIncentiveCalculation.frm:339-343 — production's CalcSARSETI, which the retired program mirrors), then the band and the formula for the period. The amount mirrors the engine's IRP5 code (frmEmployeeIRP5Generation.frm:3161-3199).</summary>
 public static EtiResult Calculate(EtiInput input){
  ArgumentNullException.ThrowIfNull(input);
  var trace=new List<string>();
  // A last month of 0 or less starts at month 1; otherwise e.g. 12 becomes 13, which selects the
  // second-year formula.
  int thisMonth=input.LastIncentiveMonth<=0?1:input.LastIncentiveMonth+1;
  if(!input.EmploymentTaxIncentive)return Zero(trace,thisMonth,"employee not flagged for the incentive (EmploymentTaxIncentive, frmEmployeeTaxIncentiveCalculation.frm:342)");
  // Each gate returns at once, so the trace holds only the first failing reason.
  if(input.DateJoined>input.PayDate)return Zero(trace,thisMonth,$"employee joined {input.DateJoined:yyyy-MM-dd} after the pay date {input.PayDate:yyyy-MM-dd} (DateJoined <= payDate, frm:339)");
  if(input.DateJoined<EtiJoinedFrom)return Zero(trace,thisMonth,$"employee joined {input.DateJoined:yyyy-MM-dd}, before the 2014-01-01 incentive start (frm:341)");
  // Leaving on the cycle start day still qualifies; only a date strictly before it zeroes the
  // incentive.
  if(input.DateTerm is{} terminated&&terminated<input.CycleStart)return Zero(trace,thisMonth,$"employee left {terminated:yyyy-MM-dd}, not employed at the cycle start {input.CycleStart:yyyy-MM-dd} (DateTerm >= payDate - cycle days, frm:340)");
  // DateDiff "yyyy" of the literal pay date (frm:419): a year-count, not an age in days.
  int ageYears=input.PayDate.Year-input.DateOfBirth.Year;
  if(ageYears>=AgeLimit)return Zero(trace,thisMonth,$"age gate (DateDiff yyyy, the E-14 default age): {ageYears} is not under {AgeLimit} (frm:419)");
  // Only monthly is modelled; the legacy weekly branch is empty (rec.bEmploymentTaxIncentiveWeekly = True : Else ' Coming Soon, frm:422-424).
  if(input.Cycle!=PayCycle.Monthly)return Zero(trace,thisMonth,$"{input.Cycle} pay cycle: the legacy cycle branch is empty (' Coming Soon, frm:422-424) — weekly/other cycles yield zero ETI");
  if(input.Rules is null)return Zero(trace,thisMonth,"no ETI rules supplied (the taxrules document does not model ETI; fall back to TAX_tblEmployeeTaxIncentive)");
  trace.Add($"incentive month {thisMonth} (MAX(IncentiveMonth) {input.LastIncentiveMonth} + 1, frm:402-417)");
  // The check runs after the rules-null gate, so without rules the month is never range-checked;
  // months 13 to 24 use SecondTwelveMonths.
  if(thisMonth>24)return Zero(trace,thisMonth,$"month {thisMonth} is past the 2nd twelve months (CalcIncentive Else, frm:503-505)");
  EtiRule? rule=null;
  // No break: when bands overlap, the last matching rule in list order wins, so ordering the rules
  // by effective date makes the latest band apply.
  foreach(var r in input.Rules)
   if(r.Band.EffectiveDate<=input.PayDate&&r.Band.IncomeFrom<=input.Gross&&input.Gross<=r.Band.IncomeTo)rule=r;
  if(rule is null)return Zero(trace,thisMonth,$"no band found for gross {Fmt(input.Gross)} at pay date {input.PayDate:yyyy-MM-dd} — no qualifying incentive amount (frm:474-483)");
  // The 1st twelve months are the calendar rule: the stored MR lags one month (frm:473-481).
  string? formula=thisMonth<=12?rule.FirstTwelveMonths:rule.SecondTwelveMonths;
  if(string.IsNullOrWhiteSpace(formula))return Zero(trace,thisMonth,$"the {(thisMonth<=12?"1st":"2nd")}TwelveMonths cell of the band {Fmt(rule.Band.IncomeFrom)}-{Fmt(rule.Band.IncomeTo)} is empty (frm:489/495)");
  // MR is replaced with the invariant-culture gross without exponent or group separators, so
  // Resolve parses it back exactly; e.g. 4500.5 becomes "4500.5". Every occurrence of MR is
  // replaced, including inside other names.
  var result=EvalLine.Evaluate(formula.Replace("MR",input.Gross.ToString("0.############################",System.Globalization.CultureInfo.InvariantCulture),StringComparison.Ordinal));
  trace.Add($"eti {Fmt(result)} from gross {Fmt(input.Gross)}, month {thisMonth} ({(thisMonth<=12?"1st":"2nd")} twelve months) of band {Fmt(rule.Band.IncomeFrom)}-{Fmt(rule.Band.IncomeTo)} (frm:473-507)");
  return new EtiResult(result,thisMonth,trace);
 }
 /// <summary>
 /// The month is returned even on zero so the caller still sees which month was assessed.
 /// </summary>
 static EtiResult Zero(List<string> trace,int month,string why){trace.Add($"eti {Fmt(0m)}: {why}");return new EtiResult(0m,month,trace);}
 static string Fmt(decimal value)=>value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
}
