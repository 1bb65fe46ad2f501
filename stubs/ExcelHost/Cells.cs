// Stand-in for Excel (the host program): the cells of a sheet and A1 references. A cell holds a
// formula ("=...", or null for a constant) and a value (double, string, bool, CellError or null).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ExcelHost
{
    /// <summary>An error value as Excel shows it; Value2 reads it as Excel's error code.</summary>
    sealed class CellError
    {
        public static readonly CellError NA = new CellError("#N/A", 2042);
        public static readonly CellError Value = new CellError("#VALUE!", 2015);
        public static readonly CellError Spill = new CellError("#SPILL!", 2045);

        public readonly string Text;
        public readonly int Code;
        CellError(string text, int code) { Text = text; Code = unchecked((int)0x800A0000) + code; }
        public override string ToString() => Text;
    }

    sealed class Cell
    {
        public string Formula;
        public object Value;
        public bool Dirty;          // to be evaluated by the next calculation
        public bool Pending;        // its last evaluation got a not-yet-ready async answer
        public Cell SpillOwner;     // set on the cells of another cell's spill area
        public List<(int Row, int Col)> Spilled;   // the cells this formula cell spilled into
    }

    /// <summary>A block of cells, 1-based and inclusive.</summary>
    readonly struct Area
    {
        public readonly int R1, C1, R2, C2;
        public Area(int r1, int c1, int r2, int c2) { R1 = Math.Min(r1, r2); C1 = Math.Min(c1, c2); R2 = Math.Max(r1, r2); C2 = Math.Max(c1, c2); }
        public int Rows => R2 - R1 + 1;
        public int Cols => C2 - C1 + 1;
        public bool Contains(int r, int c) => r >= R1 && r <= R2 && c >= C1 && c <= C2;
    }

    static class A1
    {
        public const int MaxRow = 1048576, MaxCol = 16384;
        static readonly Regex CellRef = new Regex(@"^\$?([A-Za-z]{1,3})\$?(\d+)$");

        public static string Column(int col)
        {
            string s = "";
            for (; col > 0; col = (col - 1) / 26)
                s = (char)('A' + (col - 1) % 26) + s;
            return s;
        }

        public static int ColumnNumber(string letters)
        {
            int n = 0;
            foreach (char ch in letters.ToUpperInvariant())
                n = n * 26 + (ch - 'A' + 1);
            return n;
        }

        public static string Address(int row, int col, bool rowAbs = true, bool colAbs = true) =>
            (colAbs ? "$" : "") + Column(col) + (rowAbs ? "$" : "") + row;

        /// <summary>Splits "Sheet1!A1:B2" or "'My Sheet'!A1" into its sheet name (or null) and reference.</summary>
        public static string SplitSheet(string text, out string sheet)
        {
            sheet = null;
            int bang = text.LastIndexOf('!');
            if (bang < 0)
                return text;
            sheet = text.Substring(0, bang);
            if (sheet.Length >= 2 && sheet[0] == '\'' && sheet[sheet.Length - 1] == '\'')
                sheet = sheet.Substring(1, sheet.Length - 2).Replace("''", "'");
            return text.Substring(bang + 1);
        }

        /// <summary>Parses "A1", "$A$1" or "A1:C3" (no sheet name).</summary>
        public static bool TryParseArea(string text, out Area area)
        {
            area = default;
            var parts = text.Trim().Split(':');
            if (parts.Length > 2 || !TryParseCell(parts[0], out int r1, out int c1))
                return false;
            int r2 = r1, c2 = c1;
            if (parts.Length == 2 && !TryParseCell(parts[1], out r2, out c2))
                return false;
            area = new Area(r1, c1, r2, c2);
            return true;
        }

        public static bool TryParseCell(string text, out int row, out int col)
        {
            row = col = 0;
            var m = CellRef.Match(text.Trim());
            if (!m.Success || !int.TryParse(m.Groups[2].Value, out row))
                return false;
            col = ColumnNumber(m.Groups[1].Value);
            return row >= 1 && row <= MaxRow && col >= 1 && col <= MaxCol;
        }

        static readonly Regex RelativeRef = new Regex(@"(?<![A-Za-z0-9_.$])(\$?)([A-Za-z]{1,3})(\$?)(\d+)(?![A-Za-z0-9_(])");

        /// <summary>Moves the relative (non-$) parts of the formula's A1 references, outside text literals.</summary>
        public static string Shift(string formula, int rows, int cols)
        {
            if (rows == 0 && cols == 0)
                return formula;
            var pieces = formula.Split('"');
            for (int i = 0; i < pieces.Length; i += 2)   // even pieces are outside quotes
                pieces[i] = RelativeRef.Replace(pieces[i], m =>
                {
                    int col = ColumnNumber(m.Groups[2].Value) + (m.Groups[1].Value == "$" ? 0 : cols);
                    int row = int.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture) + (m.Groups[3].Value == "$" ? 0 : rows);
                    return col < 1 || row < 1 ? "#REF!" : m.Groups[1].Value + Column(col) + m.Groups[3].Value + row;
                });
            return string.Join("\"", pieces);
        }

        /// <summary>A number as Excel reads one typed in (not "NaN" or "Infinity").</summary>
        public static bool TryParseNumber(string text, out double value)
        {
            value = 0;
            return text.Length > 0 && (char.IsDigit(text[0]) || "+-.".IndexOf(text[0]) >= 0)
                && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>A value as text: numbers in the invariant culture, TRUE/FALSE, errors by their name.</summary>
        public static string Text(object value) => value switch
        {
            null => "",
            double d => d.ToString("R", CultureInfo.InvariantCulture),
            bool b => b ? "TRUE" : "FALSE",
            _ => value.ToString(),
        };
    }
}
