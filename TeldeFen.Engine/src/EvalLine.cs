using System;using System.Globalization;using System.Collections.Generic;
namespace TeldeFen.Engine{
/// <summary>The E-30 arithmetic evaluator, EvalLine (nfrmEmployeeTaxCalculator.frm:3344-3468 /
/// frmEmployeeTaxIncentiveCalculation.frm:424-555), moved verbatim — the packed rule formulas
/// (<c>rulevalue</c>, with the MR gross substituted) are state machines over a symbol array.
/// Per the transport contract it returns 0 for any shape it cannot evaluate (no exception).</summary>
public static class EvalLine{
 /// <summary>Evaluate one rule formula: lines separated by ':'; an '=' in a line assigns a
 /// result name {name} evaluated from the text after it. Returns the last line's value (0 when
 /// none); a name is stored once and resolved by later lines.</summary>
 public static decimal Evaluate(string formula){
  ArgumentNullException.ThrowIfNull(formula);
  var results=new Dictionary<string,decimal>(StringComparer.OrdinalIgnoreCase);
  decimal value=0m;int start=0;
  // Each ':'-separated line is evaluated in order; non-blank text after the last ':' is the
  // final line.
  while(true){int end=formula.IndexOf(':',start);if(end<0){if(!string.IsNullOrWhiteSpace(formula[start..]))value=EvaluateLine(formula[start..],results);break;}value=EvaluateLine(formula.Substring(start,end-start),results);start=end+1;}
  return value;
 }
 static decimal EvaluateLine(string line,Dictionary<string,decimal> results){
  int assign=line.IndexOf('=',StringComparison.Ordinal);string name=string.Empty;
  // A name is taken only from braces before the '='; "{}" or a missing brace leaves the result
  // unstored.
  if(assign>0){var head=line.Substring(0,assign);int open=head.IndexOf('{',StringComparison.Ordinal),close=head.IndexOf('}',open+1);if(open>=0&&close>open)name=head.Substring(open+1,close-open-1).Trim();}
  string body=assign>=0?line[(assign+1)..]:line;
  decimal result=EvaluateBody(body,results);
  // The first assignment to a name wins; a later line with the same name still returns its value
  // but does not overwrite the stored one.
  if(name.Length>0&&!results.ContainsKey(name))results[name]=result;
  return result;
 }
 static decimal EvaluateBody(string body,Dictionary<string,decimal> results){
  // The packed formula is tokenised once into symbols and operators.
  var symbols=new List<decimal>();var operators=new List<string>();
  int index=0;
  while(index<body.Length){
   char byBlock=body[index];
   // An unclosed bracket stops tokenising, so the symbols read so far still evaluate.
   if(byBlock=='['||byBlock=='{'){int end=body.IndexOfAny(new[]{']','}'},index+1);if(end<0)break;symbols.Add(Resolve(body[(index+1)..end],results));index=end+1;continue;}
   if(index+1<body.Length){var two=body.Substring(index,2);if(two==">="||two=="<="||two=="<>"){operators.Add(two);index+=2;continue;}}
   switch(byBlock){
    // Lower-case 'x' is normalised so both spellings reach the same multiply case.
    case '*':case '/':case '+':case '-':case '=':case '<':case '>':case 'x':case 'X':operators.Add(byBlock=='x'?"X":byBlock.ToString());index++;break;
    default:index++;break;
   }
  }
  if(symbols.Count==0)return 0m;
  if(symbols.Count>19)return 0m;                // the legacy "too many elements" branch
  decimal evalResult=symbols[0];
  // Operators apply strictly left to right with no precedence: "[2]+[3]*[4]" gives 20, not 14.
  // Extra operators beyond the symbols are dropped.
  for(int op=0;op<operators.Count&&op+1<symbols.Count;op++)evalResult=Calculate(evalResult,symbols[op+1],operators[op]);
  return evalResult;
 }
 /// <summary>Resolve one bracketed item: the decimal itself, else a stored result name (absent name resolves 0 — the
 /// engine's dctResults(strItem) would throw; 0 is the port's tolerant stance).</summary>
 static decimal Resolve(string item,Dictionary<string,decimal> results){
  string trimmed=item.Trim();
  if(decimal.TryParse(trimmed,NumberStyles.Number,CultureInfo.InvariantCulture,out var number))return number;
  // Names match case-insensitively because the dictionary uses OrdinalIgnoreCase.
  return results.TryGetValue(trimmed,out var stored)?stored:0m;
 }
 static decimal Calculate(decimal left,decimal right,string op)=>op switch{
  "+"=>left+right,"-"=>left-right,"*"=>left*right,"X"=>left*right,"/"=>right==0m?0m:left/right,
  "<"=>left<right?-1m:0m,">"=>left>right?-1m:0m,"="=>left==right?-1m:0m,"<="=>left<=right?-1m:0m,">="=>left>=right?-1m:0m,
  "<>"=>left!=right?-1m:0m,_=>0m};
}
}
