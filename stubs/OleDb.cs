// Stand-in for the Jet OLE DB provider (Microsoft.Jet.OLEDB.4.0, dBASE IV), which only Windows has.
// It is compiled in only when not building on Windows, holds only the members that Form01 calls,
// and runs the SELECT form that search01 sends against the .dbf file itself.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Data.OleDb
{
    class OleDbConnection
    {
        // With dBASE IV, Data Source is the folder that holds the tables.
        internal string folder01;

        public OleDbConnection(string connectionString) {
            foreach (string part in connectionString.Split(';')) {
                int i = part.IndexOf('=');
                if (i > 0 && part.Substring(0, i).Trim().ToLowerInvariant() == "data source") {
                    folder01 = part.Substring(i + 1).Trim();
                }
            }
        }

        public void Open() {
            if (!Directory.Exists(folder01)) {
                throw new DirectoryNotFoundException("'" + folder01 + "' is not a valid path.");
            }
        }

        public void Close() {
        }
    }

    class OleDbParameterCollection
    {
        internal List<object> values01 = new List<object>();

        // The name is not used: "?" markers are bound by position.
        public void AddWithValue(string parameterName, object value) {
            values01.Add(value);
        }
    }

    class OleDbCommand
    {
        static readonly Regex select01 = new Regex(
            @"^\s*SELECT\s+TOP\s+(\d+)\s+(.+?)\s+FROM\s+(\S+)\s+WHERE\s+(.+?)\s+ORDER\s+BY\s+(\w+)\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        static readonly Regex like01 = new Regex(@"^(\w+)\s+LIKE\s+\?$", RegexOptions.IgnoreCase);

        string commandText01;
        OleDbConnection conn01;
        OleDbParameterCollection parameters01 = new OleDbParameterCollection();

        public OleDbCommand(string cmdText, OleDbConnection connection) {
            commandText01 = cmdText;
            conn01 = connection;
        }

        // The rows are read into memory, so there is nothing to release.
        public void Dispose() {
        }

        public OleDbParameterCollection Parameters {
            get { return parameters01; }
        }

        public OleDbDataReader ExecuteReader() {
            Match m = select01.Match(commandText01);
            if (!m.Success) {
                throw new InvalidOperationException("Syntax error in SQL statement: " + commandText01);
            }
            string[] names;
            List<string[]> rows = ReadTable(Path.Combine(conn01.folder01, m.Groups[3].Value), out names);
            Func<string, int> column = name => {
                int c = Array.FindIndex(names, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
                if (c < 0) {
                    throw new InvalidOperationException("Unknown column: " + name);
                }
                return c;
            };
            int[] select = m.Groups[2].Value.Split(',').Select(n => column(n.Trim())).ToArray();
            string[] conditions = Regex.Split(m.Groups[4].Value, @"\s+AND\s+", RegexOptions.IgnoreCase);
            IEnumerable<string[]> found = rows;
            for (int p = 0; p < conditions.Length; p++) {
                Match c = like01.Match(conditions[p].Trim());
                if (!c.Success) {
                    throw new InvalidOperationException("Syntax error in WHERE clause: " + conditions[p]);
                }
                int col = column(c.Groups[1].Value);
                Regex like = LikePattern(Convert.ToString(parameters01.values01[p]));
                found = found.Where(r => like.IsMatch(r[col])).ToList();
            }
            int order = column(m.Groups[5].Value);
            return new OleDbDataReader(found.OrderBy(r => r[order], StringComparer.Ordinal)
                .Take(int.Parse(m.Groups[1].Value))
                .Select(r => select.Select(c => (object)r[c]).ToArray()).ToList());
        }

        // LIKE as Jet runs it through OLE DB: % is any run, _ is one character, case is ignored.
        static Regex LikePattern(string pattern) {
            StringBuilder sb = new StringBuilder("^");
            foreach (char ch in pattern) {
                sb.Append(ch == '%' ? ".*" : ch == '_' ? "." : Regex.Escape(ch.ToString()));
            }
            return new Regex(sb.Append("$").ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        // dBASE III/IV: a 32-byte header, 32-byte field descriptors ended by 0x0D, then fixed-width
        // records that begin with a deletion flag. Text is Shift_JIS, as Jet reads it on Japanese Windows.
        static List<string[]> ReadTable(string path, out string[] names) {
            byte[] b = File.ReadAllBytes(path);
            Encoding sjis = Encoding.GetEncoding(932);
            int count = BitConverter.ToInt32(b, 4);
            int headerLength = BitConverter.ToUInt16(b, 8);
            int recordLength = BitConverter.ToUInt16(b, 10);
            List<string> nameList = new List<string>();
            List<int> widths = new List<int>();
            for (int f = 32; b[f] != 0x0D; f += 32) {
                nameList.Add(Encoding.ASCII.GetString(b, f, 11).TrimEnd('\0'));
                widths.Add(b[f + 16]);
            }
            names = nameList.ToArray();
            List<string[]> rows = new List<string[]>();
            for (int r = 0; r < count; r++) {
                int pos = headerLength + r * recordLength;
                if (b[pos] == '*') {
                    continue;
                }
                pos++;
                string[] row = new string[widths.Count];
                for (int f = 0; f < widths.Count; f++) {
                    row[f] = sjis.GetString(b, pos, widths[f]).TrimEnd(' ');
                    pos += widths[f];
                }
                rows.Add(row);
            }
            return rows;
        }
    }

    class OleDbDataReader
    {
        List<object[]> rows01;
        int row01 = -1;

        internal OleDbDataReader(List<object[]> rows) {
            rows01 = rows;
        }

        public bool Read() {
            return ++row01 < rows01.Count;
        }

        // After Close, Read finds no more rows.
        public void Close() {
            rows01.Clear();
        }

        public int FieldCount {
            get { return rows01.Count > 0 ? rows01[0].Length : 0; }
        }

        public object this[int ordinal] {
            get { return rows01[row01][ordinal]; }
        }
    }
}
