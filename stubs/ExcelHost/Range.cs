// Stand-in for Excel (the host program): the Range object of its object model. A range is one or
// more areas of a sheet; Rows and Columns are the same areas seen as rows or columns. Multi-cell
// Formula and Value2 read as 1-based object[,], as in Excel.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Excel;
using XlRange = Microsoft.Office.Interop.Excel.Range;

namespace ExcelHost
{
    /// <summary>
    /// Models a range of a sheet as a list of rectangular areas plus a view kind (cells, rows or
    /// columns). Indexers, offsets and views build new ExcelRange objects over the same sheet, and
    /// reads and writes go through the sheet's Get and Set, so a range holds no cell data of its
    /// own.
    /// </summary>
    public class ExcelRange : XlRange
    {
        enum Kind { Cells, Rows, Columns }

        internal readonly ExcelWorksheet Sheet;
        internal readonly List<Area> Areas;
        readonly Kind kind;

        internal ExcelRange(ExcelWorksheet sheet, Area area) : this(sheet, new[] { area }) { }
        internal ExcelRange(ExcelWorksheet sheet, IEnumerable<Area> areas) : this(sheet, areas, Kind.Cells) { }
        ExcelRange(ExcelWorksheet sheet, IEnumerable<Area> areas, Kind kind) { Sheet = sheet; Areas = areas.ToList(); this.kind = kind; }

        Area First => Areas[0];
        static bool Omitted(object value) => ExcelApplication.Omitted(value);
        static int Int(object value, int omitted) => Omitted(value) ? omitted : Convert.ToInt32(value);

        /// <summary>Cells[row, column] relative to the top-left cell; Rows[i], Columns[i]; or the i-th cell.</summary>
        public object this[object RowIndex, object ColumnIndex = null]
        {
            get
            {
                int i = Int(RowIndex, 1);
                if (kind == Kind.Rows && Omitted(ColumnIndex))
                    return new ExcelRange(Sheet, new[] { new Area(First.R1 + i - 1, First.C1, First.R1 + i - 1, First.C2) }, Kind.Rows);
                if (kind == Kind.Columns && Omitted(ColumnIndex))
                    return new ExcelRange(Sheet, new[] { new Area(First.R1, First.C1 + i - 1, First.R2, First.C1 + i - 1) }, Kind.Columns);
                if (Omitted(ColumnIndex))
                    return new ExcelRange(Sheet, new Area(First.R1 + (i - 1) / First.Cols, First.C1 + (i - 1) % First.Cols, First.R1 + (i - 1) / First.Cols, First.C1 + (i - 1) % First.Cols));
                int r = First.R1 + i - 1, c = First.C1 + Convert.ToInt32(ColumnIndex) - 1;
                return new ExcelRange(Sheet, new Area(r, c, r, c));
            }
        }

        /// <summary>Absolute by default; External gives [Book]Sheet!$A$1, quoted as Excel does when needed.</summary>
        public string get_Address(object RowAbsolute = null, object ColumnAbsolute = null, XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1, object External = null, object RelativeTo = null)
        {
            // ReferenceStyle and RelativeTo are ignored, so the address is always in A1 style,
            // unlike Excel, which gives R1C1 text for xlR1C1.
            bool rowAbs = Omitted(RowAbsolute) || Convert.ToBoolean(RowAbsolute);
            bool colAbs = Omitted(ColumnAbsolute) || Convert.ToBoolean(ColumnAbsolute);
            string prefix = "";
            if (!Omitted(External) && Convert.ToBoolean(External))
            {
                prefix = $"[{Sheet.Book.Name}]{Sheet.Name}";
                prefix = prefix.Any(ch => !char.IsLetterOrDigit(ch) && "[]._".IndexOf(ch) < 0) ? $"'{prefix.Replace("'", "''")}'!" : prefix + "!";
            }
            return string.Join(",", Areas.Select(a => prefix + A1.Address(a.R1, a.C1, rowAbs, colAbs)
                + (a.Rows == 1 && a.Cols == 1 ? "" : ":" + A1.Address(a.R2, a.C2, rowAbs, colAbs))));
        }

        public XlRange get_Offset(object RowOffset = null, object ColumnOffset = null)
        {
            int dr = Int(RowOffset, 0), dc = Int(ColumnOffset, 0);
            return new ExcelRange(Sheet, Areas.Select(a => new Area(a.R1 + dr, a.C1 + dc, a.R2 + dr, a.C2 + dc)));
        }

        public XlRange get_Resize(object RowSize = null, object ColumnSize = null) =>
            new ExcelRange(Sheet, new Area(First.R1, First.C1, First.R1 + Int(RowSize, First.Rows) - 1, First.C1 + Int(ColumnSize, First.Cols) - 1));

        /// <summary>For late-bound calls: range.Resize[rows, columns].</summary>
        public ResizeIndexer Resize => new ResizeIndexer(this);

        public class ResizeIndexer
        {
            readonly ExcelRange range;
            internal ResizeIndexer(ExcelRange range) { this.range = range; }
            public XlRange this[object RowSize, object ColumnSize] => range.get_Resize(RowSize, ColumnSize);
        }

        public XlRange Cells => new ExcelRange(Sheet, Areas, Kind.Cells);
        public XlRange Rows => new ExcelRange(Sheet, Areas, Kind.Rows);
        public XlRange Columns => new ExcelRange(Sheet, Areas, Kind.Columns);
        public int Count => kind == Kind.Rows ? First.Rows : kind == Kind.Columns ? First.Cols : Areas.Sum(a => a.Rows * a.Cols);
        public int Row => First.R1;
        public int Column => First.C1;
        /// <summary>
        /// Always false in this stub, unlike Excel, which gives true for a cell inside an array
        /// formula.
        /// </summary>
        public object HasArray => false;
        /// <summary>
        /// Gives the range itself, unlike Excel, which raises an error when the cell is not part of
        /// an array formula.
        /// </summary>
        public XlRange CurrentArray => this;
        public Worksheet Worksheet => Sheet;

        public object Formula
        {
            get => Read(cell => cell == null ? "" : cell.Formula ?? A1.Text(cell.Value));
            set => Write(value);
        }

        public object Formula2
        {
            get => Formula;
            set => Formula = value;
        }

        public object Value2
        {
            get => Read(cell => cell?.Value is CellError e ? e.Code : cell?.Value);
            set => Write(value);
        }

        /// <summary>One cell: its own answer; more: a 1-based object[,] of the first area.</summary>
        object Read(Func<Cell, object> read)
        {
            var a = First;
            if (a.Rows == 1 && a.Cols == 1)
                return read(Sheet.Get(a.R1, a.C1));
            var result = (object[,])Array.CreateInstance(typeof(object), new[] { a.Rows, a.Cols }, new[] { 1, 1 });
            for (int r = 1; r <= a.Rows; r++)
                for (int c = 1; c <= a.Cols; c++)
                    result[r, c] = read(Sheet.Get(a.R1 + r - 1, a.C1 + c - 1));
            return result;
        }

        /// <summary>An array fills the block from the top-left cell; one value fills every cell (formulas shifted as Excel does).</summary>
        void Write(object value)
        {
            var a = First;
            if (value is Array array && array.Rank == 2)
            {
                int rows = Math.Min(a.Rows, array.GetLength(0)), cols = Math.Min(a.Cols, array.GetLength(1));
                for (int r = 0; r < rows; r++)
                    for (int c = 0; c < cols; c++)
                        Sheet.Set(a.R1 + r, a.C1 + c, array.GetValue(array.GetLowerBound(0) + r, array.GetLowerBound(1) + c));
                return;
            }
            foreach (var area in Areas)
                for (int r = area.R1; r <= area.R2; r++)
                    for (int c = area.C1; c <= area.C2; c++)
                        Sheet.Set(r, c, value is string s && s.StartsWith("=") ? A1.Shift(s, r - a.R1, c - a.C1) : value);
        }

        /// <summary>The used cells of the range, row by row within each area.</summary>
        IEnumerable<(int Row, int Col, Cell Cell)> UsedCells() =>
            Areas.SelectMany(a => Sheet.Data.Where(p => a.Contains(p.Key.Row, p.Key.Col)).OrderBy(p => p.Key.Row).ThenBy(p => p.Key.Col)
                .Select(p => (p.Key.Row, p.Key.Col, p.Value))).ToList();

        /// <summary>xlCellTypeFormulas: the formula cells, one area per run along a row; none throws as in Excel.</summary>
        public XlRange SpecialCells(XlCellType Type, object Value = null)
        {
            // Type and Value are ignored, so any cell type gives the formula cells, unlike Excel,
            // which picks cells by the type asked for.
            var areas = new List<Area>();
            foreach (var (row, col, _) in UsedCells().Where(x => x.Cell.Formula != null))
            {
                var last = areas.Count > 0 ? areas[areas.Count - 1] : default;
                if (areas.Count > 0 && last.R1 == row && last.C2 == col - 1)
                    areas[areas.Count - 1] = new Area(row, last.C1, row, col);
                else
                    areas.Add(new Area(row, col, row, col));
            }
            if (areas.Count == 0)
                throw new COMException("No cells were found.", -2146827284);
            return new ExcelRange(Sheet, areas);
        }

        /// <summary>Fills the destination with the source cells, shifting the relative references of formulas.</summary>
        public object AutoFill(XlRange Destination, XlAutoFillType Type = XlAutoFillType.xlFillDefault)
        {
            // Type is ignored and the source block repeats cyclically, with constants copied as
            // they are; Excel's default fill extends series such as 1, 2 into 3, 4 and requires
            // the destination to include the source, which is not checked here.
            var src = First;
            var dest = ((ExcelRange)Destination).First;
            var sources = new Dictionary<(int, int), Cell>();
            for (int r = src.R1; r <= src.R2; r++)
                for (int c = src.C1; c <= src.C2; c++)
                    sources[(r, c)] = Sheet.Get(r, c);
            for (int r = dest.R1; r <= dest.R2; r++)
                for (int c = dest.C1; c <= dest.C2; c++)
                {
                    int sr = src.R1 + ((r - dest.R1) % src.Rows), sc = src.C1 + ((c - dest.C1) % src.Cols);
                    var cell = sources[(sr, sc)];
                    if (!src.Contains(r, c))
                        Sheet.Set(r, c, cell?.Formula != null ? A1.Shift(cell.Formula, r - sr, c - sc) : cell?.Value);
                }
            return true;
        }

        /// <summary>
        /// Does nothing in this stub, unlike Excel, which resizes column widths or row heights.
        /// </summary>
        public object AutoFit() => true;

        public void Dirty()
        {
            foreach (var (_, _, cell) in UsedCells())
                if (cell.Formula != null)
                    cell.Dirty = true;
        }

        /// <summary>Without a destination, marks the range as copied (the host has no clipboard); with one, copies the contents.</summary>
        public object Copy(object Destination = null)
        {
            Sheet.Book.App.CutCopyMode = 1;
            if (Destination is ExcelRange dest)
                foreach (var (row, col, cell) in UsedCells())
                {
                    int dr = dest.Row - Row, dc = dest.Column - Column;
                    dest.Sheet.Set(row + dr, col + dc, cell.Formula != null ? A1.Shift(cell.Formula, dr, dc) : cell.Value);
                }
            return true;
        }

        /// <summary>Pastes formats: the host keeps no formats, so there is nothing to paste.</summary>
        public object PasteSpecial(object Paste = null, object Operation = null, object SkipBlanks = null, object Transpose = null) => true;

        public object ClearContents()
        {
            foreach (var (row, col, cell) in UsedCells())
                if (cell.SpillOwner == null)
                    Sheet.Set(row, col, null);
            return true;
        }

        public object Calculate()
        {
            Calc.Evaluate(UsedCells().Where(x => x.Cell.Formula != null).Select(x => (Sheet, x.Row, x.Col)).ToList());
            return true;
        }

        public object Select()
        {
            // Activates the sheet first, unlike Excel, where selecting a range on a sheet that is
            // not active raises an error.
            Sheet.Activate();
            Sheet.Selection = this;
            Sheet.ActiveCell = new ExcelRange(Sheet, new Area(Row, Column, Row, Column));
            return true;
        }

        /// <summary>Replaces text in formulas and text values, case-insensitive unless MatchCase; xlWhole compares whole contents.</summary>
        public bool Replace(object What, object Replacement, object LookAt = null, object SearchOrder = null, object MatchCase = null, object MatchByte = null, object SearchFormat = null, object ReplaceFormat = null, object FormulaVersion = null)
        {
            string what = What.ToString(), replacement = Replacement?.ToString() ?? "";
            var comparison = !Omitted(MatchCase) && Convert.ToBoolean(MatchCase) ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            bool whole = !Omitted(LookAt) && Convert.ToInt32(LookAt) == 1;
            foreach (var (row, col, cell) in UsedCells())
            {
                string text = cell.Formula ?? (cell.SpillOwner == null ? cell.Value as string : null);
                if (text == null || what.Length == 0)
                    continue;
                string replaced = whole ? (string.Equals(text, what, comparison) ? replacement : text) : ReplaceText(text, what, replacement, comparison);
                if (replaced != text)
                    Sheet.Set(row, col, replaced);
            }
            return true;
        }

        static string ReplaceText(string text, string what, string replacement, StringComparison comparison)
        {
            var result = new System.Text.StringBuilder();
            int start = 0;
            for (int i; (i = text.IndexOf(what, start, comparison)) >= 0; start = i + what.Length)
                result.Append(text, start, i - start).Append(replacement);
            return result.Append(text, start, text.Length - start).ToString();
        }

        public IEnumerator GetEnumerator()
        {
            foreach (var a in Areas)
            {
                if (kind == Kind.Rows)
                    for (int r = a.R1; r <= a.R2; r++) yield return new ExcelRange(Sheet, new[] { new Area(r, a.C1, r, a.C2) }, Kind.Rows);
                else if (kind == Kind.Columns)
                    for (int c = a.C1; c <= a.C2; c++) yield return new ExcelRange(Sheet, new[] { new Area(a.R1, c, a.R2, c) }, Kind.Columns);
                else
                    for (int r = a.R1; r <= a.R2; r++)
                        for (int c = a.C1; c <= a.C2; c++)
                            yield return new ExcelRange(Sheet, new Area(r, c, r, c));
            }
        }
    }
}
