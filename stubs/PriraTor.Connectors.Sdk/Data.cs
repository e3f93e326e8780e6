// Stand-in for the host program's connector SDK (PriraTor.Connectors.Sdk): a CSV file reader whose cells are found by
// the header row's column names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.Sdk.Data
{
    public class CsvReader
    {
        private readonly List<CsvRow> _rows;

        private CsvReader(List<CsvRow> rows)
        {
            _rows = rows;
        }

        // Lines of the file, the header row included.
        public int LineCount => _rows.Count;

        public CsvRow this[int line] => _rows[line];

        // enableCSVProcessing reads quoted cells (commas, line breaks and "" inside quotes); without it cells are split at every comma.
        public static CsvReader Open(string path, bool isFirstLineHeader, bool contentHasHeaders, bool enableCSVProcessing, ILogger logger)
        {
            var lines = Parse(File.ReadAllText(path), enableCSVProcessing);
            var headers = isFirstLineHeader && lines.Count > 0 ? lines[0] : new List<string>();
            logger.LogDebugMessage(LogLevel.Debug, "Read {0} CSV line(s) from '{1}'", lines.Count, path);
            return new CsvReader(lines.Select(cells => new CsvRow(headers, cells)).ToList());
        }

        private static List<List<string>> Parse(string text, bool quoted_cells)
        {
            var lines = new List<List<string>>();
            var cells = new List<string>();
            var cell = new StringBuilder();
            bool in_quotes = false;

            for (int i = 0; i <= text.Length; i++)
            {
                char c = i < text.Length ? text[i] : '\n';
                if (in_quotes && i < text.Length)
                {
                    if (c != '"')
                    {
                        cell.Append(c);
                    }
                    else if (i + 1 < text.Length && text[i + 1] == '"')
                    {
                        cell.Append(c);
                        i++;
                    }
                    else
                    {
                        in_quotes = false;
                    }
                }
                else if (c == '"' && quoted_cells)
                {
                    in_quotes = true;
                }
                else if (c == ',' || c == '\n')
                {
                    cells.Add(cell.ToString());
                    cell.Clear();
                    if (c == '\n')
                    {
                        if (cells.Count > 1 || cells[0].Length > 0)
                        {
                            lines.Add(cells);
                        }
                        cells = new List<string>();
                    }
                }
                else if (c != '\r')
                {
                    cell.Append(c);
                }
            }

            return lines;
        }
    }

    public class CsvRow
    {
        private readonly List<string> _headers;
        private readonly List<string> _cells;

        internal CsvRow(List<string> headers, List<string> cells)
        {
            _headers = headers;
            _cells = cells;
        }

        public string GetColumnValue(string column_name)
        {
            var index = _headers.FindIndex(header => string.Equals(header.Trim(), column_name.Trim(), StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                throw new KeyNotFoundException($"The CSV header row has no column '{column_name}'");
            }
            return index < _cells.Count ? _cells[index] : "";
        }
    }
}
