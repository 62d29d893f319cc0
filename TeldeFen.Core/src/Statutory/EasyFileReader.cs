/*
 * Reads a whole stream as Latin-1 text, splits it on CRLF and breaks each non-empty line into
 * quoted or unquoted comma fields. Fields are paired as code and value, and an odd last field is
 * kept as a code with a null value. Format deviations are collected as problem strings instead of
 * being thrown, so callers get the parsed records and every complaint together.
 */
using System.Text;

namespace TeldeFen.Core.Statutory;

public sealed record EasyFileReadResult(List<List<(string Code, string? Value)>> Records, List<string> Problems);

/// <summary>
/// Reads an EasyFile back into records of (field code, value) pairs, so the generator
/// can be checked against its own output.
/// </summary>
public static class EasyFileReader
{
    /// <summary>
    /// What it checks: every line ends in CRLF; every code is four digits; a record
    /// with an odd number of fields ends in a terminator code. Empty lines are skipped.
    /// </summary>
    public static EasyFileReadResult Read(Stream input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // The whole input is buffered before decoding; Latin-1 maps each byte to one char, so no
        // byte fails to decode.
        using var buffer = new MemoryStream();
        input.CopyTo(buffer);
        return ReadText(Encoding.Latin1.GetString(buffer.ToArray()));
    }

    private static EasyFileReadResult ReadText(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var problems = new List<string>();

        // Dropping every CRLF leaves only bare LFs, e.g. "a\r\nb\n" becomes "ab\n"; one problem is
        // recorded however many there are.
        if (text.Replace("\r\n", "").Contains('\n'))
        {
            problems.Add("a line ends in LF without CR (the legacy Print # wrote CRLF)");
        }

        var records = new List<List<(string Code, string? Value)>>();
        // Bare LFs are not split on, so they stay inside a line's fields.
        foreach (var line in text.Split("\r\n").Where(l => l.Length > 0))
        {
            var fields = Fields(line);
            if (fields.Count % 2 != 0)
            {
                var terminator = fields[^1].Trim();
                if (terminator is null || terminator.Length != 4 || !terminator.All(char.IsAsciiDigit))
                    problems.Add($"record starting {fields[0]} has {fields.Count} fields and ends in '{fields[^1]}', not a terminator code");
            }
            var pairs = new List<(string, string?)>();
            // The bound i + 1 < Count stops before an unpaired field: five fields give pairs (0,1)
            // and (2,3), and field 4 is added with a null value below.
            for (var i = 0; i + 1 < fields.Count; i += 2)
            {
                var code = fields[i].Trim();
                if (code.Length != 4 || !code.All(char.IsAsciiDigit))
                    problems.Add($"'{code}' is not a four-digit field code (record starting {fields[0]})");
                // The pair is kept even when its code was reported as invalid.
                pairs.Add((code, fields[i + 1]));
            }
            if (fields.Count % 2 != 0) pairs.Add((fields[^1].Trim(), null));
            records.Add(pairs);
        }
        return new EasyFileReadResult(records, problems);
    }

    /// <summary>Comma-separated, one level of double quotes.</summary>
    private static List<string> Fields(string line)
    {
        var fields = new List<string>();
        var field = new StringBuilder();
        var inQuotes = false;
        // Once a field contains any quote it is not trimmed, so in `0101, "x"` the second field is
        // " x".
        var quoted = false;
        foreach (var c in line)
        {
            if (inQuotes)
            {
                if (c == '"') inQuotes = false;
                else field.Append(c);
            }
            else if (c == '"')
            {
                inQuotes = true;
                quoted = true;
            }
            else if (c == ',')
            {
                fields.Add(quoted ? field.ToString() : field.ToString().Trim());
                field.Clear();
                quoted = false;
            }
            else field.Append(c);
        }
        // At least one field is always returned, so fields[0] exists for the caller.
        fields.Add(quoted ? field.ToString() : field.ToString().Trim());
        return fields;
    }

    /// <summary>
    /// A missing code yields the default tuple, whose Value is null; with duplicate codes the first
    /// one wins.
    /// </summary>
    public static string? Value(List<(string Code, string? Value)> record, string code) =>
        record.FirstOrDefault(pair => pair.Code == code).Value;
}
