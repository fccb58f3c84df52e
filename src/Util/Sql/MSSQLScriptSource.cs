using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Util.Sql
{
    /// <summary>
    /// Reads a SQL Server script: its lines gather into one batch until a line that is GO alone;
    /// the GO line and every line whose first word is USE come back as directives of their own,
    /// after the batch before them. The text after the last GO is the last batch.
    /// </summary>
    public class MSSQLScriptSource : ISqlScriptSource
    {
        private TextReader reader;
        private readonly List<string> batch = new List<string>();
        private readonly Queue<SqlScriptLine> entries = new Queue<SqlScriptLine>();

        public MSSQLScriptSource(Stream stream)
        {
            reader = new StreamReader(stream);
        }

        public SqlScriptLine GetNextScriptLine()
        {
            while (entries.Count == 0 && reader != null)
            {
                string line = reader.ReadLine();
                if (line == null)
                {
                    EndBatch();
                    reader.Dispose();
                    reader = null;
                }
                else if (string.Equals(line.Trim(), "GO", StringComparison.OrdinalIgnoreCase)
                    || Regex.IsMatch(line, @"^\s*USE\b", RegexOptions.IgnoreCase))
                {
                    EndBatch();
                    entries.Enqueue(new SqlScriptLine(line, true));
                }
                else
                {
                    batch.Add(line);
                }
            }

            return entries.Count > 0 ? entries.Dequeue() : null;
        }

        private void EndBatch()
        {
            string text = string.Join("\n", batch);
            batch.Clear();
            if (text.Trim() != string.Empty)
            {
                entries.Enqueue(new SqlScriptLine(text, false));
            }
        }
    }
}
