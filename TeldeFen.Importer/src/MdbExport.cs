using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace TeldeFen.Importer;

/// <summary>
/// The Access reader over Debian's mdbtools: <c>mdb-tables</c> lists a file's tables, <c>mdb-count</c>
/// counts a table's rows and <c>mdb-export</c> prints a table as CSV, which is parsed here (RFC 4180).
/// No program here writes Access files, so this is the only way into a legacy <c>.pay</c>.
/// </summary>
/// <remarks>
/// With an <see cref="MdbExportCache"/> (the <c>PA_FIXTURE_CACHE</c> fixture switch) the table list and
/// each table's CSV are taken from the cache, captured there first when absent; without one every read
/// runs the tool live.
/// </remarks>
public sealed class MdbExport : IAccessReader, IAccessRowStreamer
{
    /// <summary>
    /// The date forms <see cref="LegacyValues"/> accepts; mdbtools' own default (<c>12/02/21 00:00:00</c>)
    /// would be reported as unparseable.
    /// </summary>
    private const string DateFormat = "%Y-%m-%d %H:%M:%S";

    private readonly MdbExportCache? _cache;

    /// <param name="cache">The fixture cache, or null for live reads (production).</param>
    public MdbExport(MdbExportCache? cache = null) => _cache = cache;

    public IReadOnlyList<string> Tables(string accessFilePath)
    {
        using TextReader text = Output(accessFilePath, "tables", null, "mdb-tables", "-1", accessFilePath);
        var tables = new List<string>();
        while (text.ReadLine() is { } line)
        {
            // One name a line; the blank line some builds print last is no table.
            if (line.Length > 0)
            {
                tables.Add(line);
            }
        }

        return tables;
    }

    public long RowCount(string accessFilePath, string table)
    {
        // Counting is not cached: the cache holds what mdb-export printed and the table lists only.
        using TextReader text = new ToolOutput("mdb-count", [accessFilePath, table]);
        return long.Parse(text.ReadToEnd().Trim(), System.Globalization.CultureInfo.InvariantCulture);
    }

    public IReadOnlyList<string> Columns(string accessFilePath, string table) =>
        Records(accessFilePath, table).FirstOrDefault() ?? [];

    public IEnumerable<IReadOnlyDictionary<string, string>> Rows(string accessFilePath, string table) =>
        ExportRows(accessFilePath, table);

    public IEnumerable<IReadOnlyDictionary<string, string>> ExportRows(string accessFilePath, string table)
    {
        IReadOnlyList<string>? header = null;
        foreach (var record in Records(accessFilePath, table))
        {
            if (header is null)
            {
                header = record;
                continue;
            }

            var row = new Dictionary<string, string>(header.Count, StringComparer.Ordinal);
            for (int i = 0; i < header.Count && i < record.Count; i++)
            {
                row[header[i]] = record[i];
            }

            yield return row;
        }
    }

    /// <summary>The CSV records mdb-export prints for a table, its header first.</summary>
    private IEnumerable<IReadOnlyList<string>> Records(string accessFilePath, string table)
    {
        // Binary (OLE) columns are stripped: their raw bytes would break the CSV text.
        using TextReader text = Output(accessFilePath, "export", table,
            "mdb-export", "-D", DateFormat, "-T", DateFormat, "-b", "strip", accessFilePath, table);
        foreach (var record in Csv(text))
        {
            yield return record;
        }
    }

    /// <summary>
    /// What a tool printed: read back from the cache (captured there first when absent), else streamed
    /// from the running tool.
    /// </summary>
    private TextReader Output(string accessFilePath, string kind, string? table, string tool, params string[] args)
    {
        if (_cache is not null)
        {
            string entry = _cache.GetOrAdd(accessFilePath, kind, table, stream =>
            {
                using var process = new ToolOutput(tool, args);
                process.CopyTo(stream);
            });
            return new StreamReader(entry, Encoding.UTF8);
        }

        return new ToolOutput(tool, args);
    }

    /// <summary>
    /// RFC 4180 records: fields split by commas, records by LF or CRLF; a quoted field may hold commas,
    /// line breaks and doubled quotes. A trailing line break ends the last record rather than opening an
    /// empty one.
    /// </summary>
    private static IEnumerable<IReadOnlyList<string>> Csv(TextReader text)
    {
        var fields = new List<string>();
        var field = new StringBuilder();
        bool quoted = false;
        bool any = false;
        int c;
        while ((c = text.Read()) >= 0)
        {
            any = true;
            if (quoted)
            {
                if (c != '"')
                {
                    field.Append((char)c);
                }
                else if (text.Peek() == '"')
                {
                    field.Append('"');
                    text.Read();
                }
                else
                {
                    quoted = false;
                }
            }
            else if (c == '"')
            {
                quoted = true;
            }
            else if (c == ',')
            {
                fields.Add(field.ToString());
                field.Clear();
            }
            else if (c == '\r' && text.Peek() == '\n')
            {
                // The CR of a CRLF record end; the LF ends the record.
            }
            else if (c == '\n')
            {
                fields.Add(field.ToString());
                field.Clear();
                yield return fields;
                fields = [];
                any = false;
            }
            else
            {
                field.Append((char)c);
            }
        }

        if (any)
        {
            fields.Add(field.ToString());
            yield return fields;
        }
    }

    /// <summary>
    /// A tool's standard output as text while it runs. Standard error is drained alongside so a full pipe
    /// cannot stall the tool; a non-zero exit is raised when the output has been read to its end.
    /// </summary>
    private sealed class ToolOutput : TextReader
    {
        private readonly Process _process;
        private readonly Task<string> _error;
        private readonly string _command;
        private bool _checked;

        public ToolOutput(string tool, string[] args)
        {
            _command = tool + " " + string.Join(' ', args.Select(a => "'" + a + "'"));
            var start = new ProcessStartInfo(tool)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                StandardOutputEncoding = Encoding.UTF8,
            };
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }

            try
            {
                _process = Process.Start(start) ?? throw new InvalidOperationException(tool + " did not start.");
            }
            catch (Win32Exception ex)
            {
                throw new InvalidOperationException($"{tool} could not be run; install the Debian package mdbtools.", ex);
            }

            _error = _process.StandardError.ReadToEndAsync();
        }

        public override int Peek() => _process.StandardOutput.Peek();

        public override int Read()
        {
            int c = _process.StandardOutput.Read();
            if (c < 0)
            {
                Check();
            }

            return c;
        }

        public override string? ReadLine()
        {
            string? line = _process.StandardOutput.ReadLine();
            if (line is null)
            {
                Check();
            }

            return line;
        }

        public override string ReadToEnd()
        {
            string rest = _process.StandardOutput.ReadToEnd();
            Check();
            return rest;
        }

        /// <summary>Copies the raw bytes, as the cache keeps exactly what the tool printed.</summary>
        public void CopyTo(Stream destination)
        {
            _process.StandardOutput.BaseStream.CopyTo(destination);
            Check();
        }

        private void Check()
        {
            if (_checked)
            {
                return;
            }

            _checked = true;
            _process.WaitForExit();
            if (_process.ExitCode != 0)
            {
                throw new IOException($"{_command} failed (exit {_process.ExitCode}): {_error.Result.Trim()}");
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // A reader that stops early (the header only) ends the tool instead of leaving it blocked.
                if (!_process.HasExited)
                {
                    _process.Kill();
                }

                _process.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
