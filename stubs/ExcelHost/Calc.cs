// Stand-in for Excel (the host program): its calculation, reduced to what the add-in needs. A cell
// whose whole formula is a call of a registered function, =NAME(args), is evaluated through
// ExcelIntegration.Call with its arguments read as Excel-DNA passes them; other formulas keep their
// text and get no value. An array result spills from the calling cell. It also answers the C API
// calls (XlCall.Excel) that the add-in makes while a cell is evaluated.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using ExcelDna.Integration;

namespace ExcelHost
{
    static class Calc
    {
        static ExcelWorksheet callerSheet;
        static int callerRow, callerCol;
        static Thread uiThread;
        static readonly Dictionary<int, ExcelWorksheet> sheetsById = new Dictionary<int, ExcelWorksheet>();

        /// <summary>XlCall.Excel: xlfCaller, xlfAddress, xlSheetNm and the dynamic-arrays probe; anything else fails.</summary>
        public static object XlCallHandler(int function, object[] args)
        {
            switch (function)
            {
                case XlCall.xlfCaller when callerSheet != null && Thread.CurrentThread == uiThread:
                    sheetsById[callerSheet.Id] = callerSheet;
                    return new ExcelReference(callerRow - 1, callerRow - 1, callerCol - 1, callerCol - 1, new IntPtr(callerSheet.Id));
                // Only the row and column are used, so the address is always absolute ($A$1
                // style). Excel's ADDRESS, by contrast, takes further arguments that select
                // relative parts or a sheet name.
                case XlCall.xlfAddress when args.Length >= 2:
                    return A1.Address(Convert.ToInt32(args[0]), Convert.ToInt32(args[1]));
                // Only sheets already handed out by xlfCaller are known here, so a reference to
                // any other sheet fails, unlike Excel.
                case XlCall.xlSheetNm when args.Length >= 1 && args[0] is ExcelReference reference && sheetsById.TryGetValue(reference.SheetId.ToInt32(), out var sheet):
                    return $"[{sheet.Book.Name}]{sheet.Name}";
                case 614:   // the dynamic-arrays probe: this host spills arrays
                    return true;
                default:
                    throw new XlCallException($"XlCall.Excel({function}) failed");
            }
        }

        /// <summary>
        /// Evaluates the dirty (or pending) formula cells of a workbook; while some got a
        /// not-ready async answer, waits for the add-in's tasks and evaluates those again.
        /// </summary>
        public static void Recalculate(ExcelWorkbook book)
        {
            // Cells are evaluated sheet by sheet in row and then column order, not in the order of
            // their dependencies as Excel calculates them.
            var cells = book.SheetList.SelectMany(s => s.Data.Where(p => p.Value.Formula != null && (p.Value.Dirty || p.Value.Pending))
                .OrderBy(p => p.Key.Row).ThenBy(p => p.Key.Col).Select(p => (Sheet: s, p.Key.Row, p.Key.Col))).ToList();
            for (int round = 0; round < 20 && cells.Count > 0; round++)
            {
                if (round > 0)
                    ExcelAsyncUtil.WaitAll(TimeSpan.FromSeconds(30));
                Evaluate(cells);
                cells = cells.Where(x => x.Sheet.Get(x.Row, x.Col)?.Pending == true).ToList();
            }
        }

        public static void Evaluate(List<(ExcelWorksheet Sheet, int Row, int Col)> cells)
        {
            uiThread = Thread.CurrentThread;
            foreach (var (sheet, row, col) in cells)
            {
                var cell = sheet.Get(row, col);
                if (cell?.Formula != null)
                    Evaluate(sheet, row, col, cell);
            }
        }

        static void Evaluate(ExcelWorksheet sheet, int row, int col, Cell cell)
        {
            cell.Dirty = cell.Pending = false;
            if (!TryParseCall(cell.Formula, out string name, out var argTexts))
                return;   // not the add-in's function: the text stays, with no value
            var args = new object[argTexts.Count];
            for (int i = 0; i < args.Length; i++)
                if (!TryReadArgument(sheet, argTexts[i], out args[i]))
                    return;
            object result;
            int notReadyBefore = ExcelAsyncUtil.NotReadyAnswers;
            callerSheet = sheet; callerRow = row; callerCol = col;
            try { result = ExcelIntegration.Call(name, args); }
            catch (Exception) { result = CellError.Value; }
            finally { callerSheet = null; }
            cell.Pending = ExcelAsyncUtil.NotReadyAnswers != notReadyBefore;
            SetResult(sheet, row, col, cell, result);
        }

        static readonly Regex Call = new Regex(@"^=\s*@?(?:_xll\.)?([A-Za-z_][A-Za-z0-9_.]*)\s*\((.*)\)\s*$", RegexOptions.Singleline);

        /// <summary>=NAME(args) as the whole formula, NAME registered; the arguments split at top-level commas.</summary>
        static bool TryParseCall(string formula, out string name, out List<string> args)
        {
            args = new List<string>();
            var m = Call.Match(formula);
            name = m.Groups[1].Value;
            if (!m.Success || !ExcelIntegration.IsRegistered(name))
                return false;
            string text = m.Groups[2].Value;
            int depth = 0, start = 0;
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (ch == '"') quoted = !quoted;
                else if (quoted) continue;
                else if (ch == '(' || ch == '{') depth++;
                else if (ch == ')' || ch == '}') depth--;
                else if (ch == ',' && depth == 0) { args.Add(text.Substring(start, i - start)); start = i + 1; }
                if (depth < 0) return false;
            }
            if (quoted || depth != 0)
                return false;
            if (args.Count > 0 || text.Trim().Length > 0)
                args.Add(text.Substring(start));
            return true;
        }

        /// <summary>Text, number, TRUE/FALSE, a reference, or omitted; anything else cannot be read.</summary>
        static bool TryReadArgument(ExcelWorksheet sheet, string text, out object value)
        {
            text = text.Trim();
            value = null;
            if (text.Length == 0)
                value = ExcelMissing.Value;
            else if (text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"' && !text.Substring(1, text.Length - 2).Replace("\"\"", "").Contains('"'))
                value = text.Substring(1, text.Length - 2).Replace("\"\"", "\"");
            else if (A1.TryParseNumber(text, out double d))
                value = d;
            else if (text.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || text.Equals("FALSE", StringComparison.OrdinalIgnoreCase))
                value = text.Equals("TRUE", StringComparison.OrdinalIgnoreCase);
            else
            {
                string reference = A1.SplitSheet(text, out string sheetName);
                var target = sheetName == null ? sheet : sheet.Book.Find(sheetName);
                if (target == null || !A1.TryParseArea(reference, out Area a))
                    return false;
                if (a.Rows == 1 && a.Cols == 1)
                    value = ArgumentValue(target.Get(a.R1, a.C1));
                else
                {
                    var array = new object[a.Rows, a.Cols];
                    for (int r = 0; r < a.Rows; r++)
                        for (int c = 0; c < a.Cols; c++)
                            array[r, c] = ArgumentValue(target.Get(a.R1 + r, a.C1 + c));
                    value = array;
                }
            }
            return true;
        }

        /// <summary>
        /// Every error other than #N/A, a #SPILL! cell included, reaches the function as
        /// ExcelErrorValue here. Excel instead passes the cell's own error.
        /// </summary>
        static object ArgumentValue(Cell cell) => cell?.Value switch
        {
            null => ExcelEmpty.Value,
            CellError e => e == CellError.NA ? ExcelError.ExcelErrorNA : ExcelError.ExcelErrorValue,
            var v => v,
        };

        /// <summary>Excel-DNA's result types as cell values.</summary>
        static object CellValue(object result) => result switch
        {
            null or ExcelEmpty or ExcelMissing => null,
            ExcelError error => error == ExcelError.ExcelErrorNA ? CellError.NA : CellError.Value,
            string or bool or CellError => result,
            DateTime dt => dt.ToOADate(),
            IConvertible => Convert.ToDouble(result, CultureInfo.InvariantCulture),
            _ => CellError.Value,
        };

        /// <summary>Removes the cells that this formula cell spilled into (those still its own).</summary>
        public static void ClearSpill(ExcelWorksheet sheet, Cell anchor)
        {
            if (anchor.Spilled == null)
                return;
            foreach (var key in anchor.Spilled)
                if (sheet.Data.TryGetValue(key, out var cell) && cell.SpillOwner == anchor)
                    sheet.Data.Remove(key);
            anchor.Spilled = null;
        }

        static void SetResult(ExcelWorksheet sheet, int row, int col, Cell cell, object result)
        {
            ClearSpill(sheet, cell);
            if (!(result is object[,] array) || array.Length == 1)
            {
                cell.Value = CellValue(result is object[,] one ? one[0, 0] : result);
                return;
            }
            int rows = array.GetLength(0), cols = array.GetLength(1);
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    if ((r > 0 || c > 0) && sheet.Data.ContainsKey((row + r, col + c)))
                    {
                        cell.Value = CellError.Spill;
                        return;
                    }
            cell.Value = CellValue(array[0, 0]);
            cell.Spilled = new List<(int, int)>();
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                {
                    var value = CellValue(array[r, c]);
                    if ((r > 0 || c > 0) && value != null)
                    {
                        sheet.Data[(row + r, col + c)] = new Cell { Value = value, SpillOwner = cell };
                        cell.Spilled.Add((row + r, col + c));
                    }
                }
        }
    }
}
