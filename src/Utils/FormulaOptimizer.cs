/*
 * Rewrites the active worksheet's runs of single-cell ART formulas into fewer range-based ART
 * formulas, on a copy of the sheet. Formula cells are scanned and parsed into symbol, metric, date
 * and option arguments, then grouped by identical options. Each group is cut into full rectangles
 * whose arguments either stay fixed or step by row or column, and each rectangle becomes one or
 * more Block formulas tiled by SymbolCap and MetricCap. Blocks whose dates are not one-day steps
 * are split into one block per date row or column, and backwards date ranges are swapped and
 * marked descending. A new sheet then receives values, formats, live ART-family formulas and the
 * consolidated anchor formulas, while Excel's calculation, screen updating and alerts are switched
 * off and then put back in the finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Serilog;

namespace DallaTec.Utils
{
    /// <summary>
    /// Holds no mutable state; its only static fields are constants, a name table and compiled
    /// regexes, and every stage receives its input as lists from the stage before.
    /// </summary>
    internal static class FormulaOptimizer
    {
        /// <summary>
        /// Largest number of symbol rows or columns one consolidated formula may cover; a longer
        /// symbol axis is cut into tiles of this size, e.g. 1200 symbol rows become tiles of 500,
        /// 500 and 200.
        /// </summary>
        private const int SymbolCap = 500;
        /// <summary>
        /// Same limit for the metric axis: 45 metric columns become tiles of 20, 20 and 5 columns,
        /// each tile getting its own anchor formula.
        /// </summary>
        private const int MetricCap = 20;

        /// <summary>
        /// Runs the whole pipeline on the active sheet. The source sheet is only read and copied to
        /// the clipboard; all writes go to a newly added sheet. Exceptions are logged, shown in a
        /// message box and returned as a failed result rather than rethrown.
        /// </summary>
        [SuppressMessage("SonarQube", "S2215:DisposeObjectsBeforeLosingScope", Justification = "Microsoft.CSharp.RuntimeBinder dynamic.")]
        public static OptimizationResult OptimizeActiveSheet()
        {
            dynamic xlApp = null;
            dynamic sourceSheet = null;
            // Defaults that the finally block writes back if an exception occurs after xlApp is
            // set but before the real settings are read.
            XlCalculation originalCalculation = XlCalculation.xlCalculationAutomatic;
            bool originalScreenUpdating = true;
            bool originalDisplayAlerts = true;

            try
            {
                xlApp = ExcelDnaUtil.Application;
                if (xlApp.ActiveWorkbook is null)
                {
                    return EmptyResult(success: false, error: "No active workbook");
                }

                // The settings are captured before any later return so that the finally block
                // restores them as they were.
                originalCalculation = xlApp.Calculation;
                originalScreenUpdating = xlApp.ScreenUpdating;
                originalDisplayAlerts = xlApp.DisplayAlerts;

                // The as-cast leaves null when the active sheet isn't a Worksheet, which ends the
                // run as a failure.
                sourceSheet = xlApp.ActiveSheet as Worksheet;
                if (sourceSheet is null)
                {
                    return EmptyResult(success: false, error: "No active worksheet");
                }

                // Read before any sheet is added, so the result reports the source name even after
                // the new sheet takes the focus.
                string originalSheetName = sourceSheet.Name;
                // Manual calculation stops every write from triggering a recalculation.
                xlApp.ScreenUpdating = false;
                xlApp.DisplayAlerts = false;
                xlApp.Calculation = XlCalculation.xlCalculationManual;

                // Only cells whose formula starts with ART and holds no range or braces come
                // through; they are re-wrapped as RawFormulaCell because AnalyzeSheet works on
                // that shape.
                List<ArtFormulaCell> artCells = ScanForArtFormulas(sourceSheet);
                List<RawFormulaCell> rawCells = artCells
                    .Select(c => new RawFormulaCell { Row = c.Row, Col = c.Col, Formula = c.RawFormula })
                    .ToList();

                // Each Block is one consolidated formula together with the cells it replaces,
                // anchored at its tile's top-left cell.
                List<Block> rawBlocks = AnalyzeSheet(rawCells);

                List<Block> allBlocks = new List<Block>();
                foreach (Block block in rawBlocks)
                {
                    // A block whose varying dates are not one day apart comes back as several
                    // single-date blocks; other blocks come back as they are, and a block whose
                    // date entries can't be collected yields nothing.
                    foreach (Block workingBlock in SplitSparseDateBlockIfNeeded(sourceSheet, block))
                    {
                        // Blocks with a fixed date, or without both date refs, need no order check
                        // and are kept unchanged.
                        if (!workingBlock.DateAxisVaries || string.IsNullOrEmpty(workingBlock.DateStartRef) || string.IsNullOrEmpty(workingBlock.DateEndRef))
                        {
                            allBlocks.Add(workingBlock);
                            continue;
                        }

                        // The start and end date cells are read from the source sheet; if either
                        // is empty or unparseable, resolved is null and the block is dropped, so
                        // its cells stay as ordinary ART formulas on the copy.
                        DateOrder resolved = ResolveDateOrder(sourceSheet, workingBlock.DateStartRef, workingBlock.DateEndRef);
                        if (resolved is not null)
                        {
                            // A new Block carries the formula with start and end swapped into
                            // ascending order when the dates run backwards; all other fields are
                            // carried over.
                            allBlocks.Add(new Block
                            {
                                AnchorRow = workingBlock.AnchorRow,
                                AnchorCol = workingBlock.AnchorCol,
                                Cells = workingBlock.Cells,
                                Formula = ApplyResolvedDateOrder(workingBlock.Formula, resolved),
                                DateAxisVaries = workingBlock.DateAxisVaries,
                                DateStartRef = workingBlock.DateStartRef,
                                DateEndRef = workingBlock.DateEndRef
                            });
                        }
                    }
                }

                // Single-cell blocks gain nothing and are dropped here; their cells keep their
                // original formula on the copy.
                List<ContiguousBlock> contiguousBlocks = allBlocks
                    .Where(block => block.Cells.Count > 1)
                    .Select(block =>
                    {
                        List<ArtFormulaCell> cellsList = BlockCellsToArtFormulaCells(block);
                        return new ContiguousBlock
                        {
                            Cells = cellsList,
                            MinRow = cellsList.Min(c => c.Row),
                            MinCol = cellsList.Min(c => c.Col),
                            // Pre-computed consolidated formula (with date range substituted if needed)
                            PrecomputedFormula = block.Formula
                        };
                    })
                    .ToList();

                // Without anything to consolidate no new sheet is made; the run still counts as a
                // success, with the reason in Error.
                if (contiguousBlocks.Count == 0)
                {
                    return new OptimizationResult
                    {
                        Success = true,
                        OriginalSheetName = originalSheetName,
                        NewSheetName = originalSheetName,
                        BlocksOptimized = 0,
                        FormulasConsolidated = 0,
                        Error = "No optimizable ART formulas found"
                    };
                }

                // Order matters: the copy blanks every consolidated cell, ApplyOptimizations then
                // writes each anchor formula, and because calculation is manual the anchors are
                // calculated explicitly afterwards.
                Worksheet targetSheet = CopySheet(xlApp, sourceSheet, contiguousBlocks);
                int formulasConsolidated = ApplyOptimizations(targetSheet, contiguousBlocks);
                CalculateOptimizedFormulaAnchors(targetSheet, contiguousBlocks);

                // Leaves the user on the new sheet with A1 selected.
                targetSheet.Activate();
                targetSheet.Cells[1, 1].Select();

                return new OptimizationResult
                {
                    Success = true,
                    OriginalSheetName = originalSheetName,
                    NewSheetName = targetSheet.Name,
                    BlocksOptimized = contiguousBlocks.Count,
                    FormulasConsolidated = formulasConsolidated
                };
            }
            catch (Exception ex)
            {
                Log.Error(ex, "OptimizeActiveSheet");
                MessageBox.Show(
                    ex.Message,
                    "Error optimizing sheet",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);

                return EmptyResult(success: false, error: ex.Message);
            }
            finally
            {
                // Each setting is restored in its own try so that one failed restore doesn't skip
                // the others.
                if (xlApp is not null)
                {
                    try { xlApp.Calculation = originalCalculation; } catch { /* ignore restore failure */ }
                    try { xlApp.DisplayAlerts = originalDisplayAlerts; } catch { /* ignore restore failure */ }
                    try { xlApp.ScreenUpdating = originalScreenUpdating; } catch { /* ignore restore failure */ }
                }
            }
        }

        /// <summary>
        /// Outcome returned to the caller. On early failures both sheet names are empty; when
        /// nothing can be consolidated Success is true, both names equal the source name and Error
        /// still holds a message, so a non-null Error alone doesn't mean failure.
        /// </summary>
        internal sealed class OptimizationResult
        {
            public bool Success { get; set; }
            public string OriginalSheetName { get; set; }
            public string NewSheetName { get; set; }
            public int BlocksOptimized { get; set; }
            public int FormulasConsolidated { get; set; }
            public string Error { get; set; }
        }

        /// <summary>
        /// Result with zero counts and empty sheet names, used by each failure return in
        /// OptimizeActiveSheet.
        /// </summary>
        private static OptimizationResult EmptyResult(bool success, string error)
        {
            return new OptimizationResult
            {
                Success = success,
                OriginalSheetName = string.Empty,
                NewSheetName = string.Empty,
                BlocksOptimized = 0,
                FormulasConsolidated = 0,
                Error = error
            };
        }

        #region Scanning

        /// <summary>
        /// A 1-based sheet row and column with the formula text read from that cell.
        /// </summary>
        private sealed class ArtFormulaCell
        {
            public int Row { get; set; }
            public int Col { get; set; }
            public string RawFormula { get; set; }
        }

        /// <summary>
        /// Visits only the formula cells of the used range and keeps those that are ART formulas
        /// not yet in range form. Returns an empty list when the sheet has no used range or no
        /// formula cells.
        /// </summary>
        private static List<ArtFormulaCell> ScanForArtFormulas(dynamic sheet)
        {
            List<ArtFormulaCell> cells = new List<ArtFormulaCell>();
            Range usedRange;
            Range formulaCells;
            try
            {
                usedRange = sheet.UsedRange as Range;
                if (usedRange is null)
                {
                    return cells;
                }

                // SpecialCells limits the walk to cells holding formulas, so constants and blanks
                // are never visited.
                formulaCells = usedRange.SpecialCells(XlCellType.xlCellTypeFormulas);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // No formula cells; SpecialCells throws COM exception.
                return cells;
            }

            foreach (Range cell in formulaCells.Cells)
            {
                // GetFormula reads Formula2 or Formula by the same rule SetFormula writes with, so
                // the text read matches the form later written.
                string formulaStr = GetFormula(cell);
                if (!IsOptimizableArtFormula(formulaStr))
                {
                    continue;
                }
                if (IsAlreadyOptimized(formulaStr))
                {
                    continue;
                }

                cells.Add(new ArtFormulaCell
                {
                    Row = cell.Row,
                    Col = cell.Column,
                    RawFormula = formulaStr
                });
            }

            return cells;
        }

        /// <summary>
        /// Matches text that, after trimming, begins with = and ART( with optional spaces, ignoring
        /// case, optionally prefixed by _xll.; e.g. " =_xll.art(A2, B1)" matches, while
        /// "=1+ART(A2,B1)" does not.
        /// </summary>
        private static bool IsOptimizableArtFormula(string formula)
        {
            if (string.IsNullOrWhiteSpace(formula))
            {
                return false;
            }
            return Regex.IsMatch(formula.Trim(), @"^=\s*(?:_xll\.)?ART\s*\(", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Treats a formula as already consolidated when it holds any A1:B2-style range, with or
        /// without $, or both braces; e.g. =ART(A2:A10, B1) is skipped, so anchors written by an
        /// earlier run are left as they are.
        /// </summary>
        private static bool IsAlreadyOptimized(string formula)
        {
            if (string.IsNullOrEmpty(formula))
            {
                return false;
            }
            return Regex.IsMatch(formula, @"[A-Z$]+\d+:[A-Z$]+\d+", RegexOptions.IgnoreCase)
                   || (formula.Contains("{") && formula.Contains("}"));
        }

        #endregion

        #region Copy & apply

        /// <summary>
        /// A block ready to write: its cells, the top-left row and column used to calculate the
        /// anchor, and the final formula text including any date-order change.
        /// </summary>
        private sealed class ContiguousBlock
        {
            public List<ArtFormulaCell> Cells { get; set; }
            public int MinRow { get; set; }
            public int MinCol { get; set; }
            public string PrecomputedFormula { get; set; }
        }

        /// <summary>
        /// An ART-family formula from the source that is written into the new sheet on its own,
        /// after the bulk write and the format paste.
        /// </summary>
        private sealed class LiveFormula
        {
            public int Row { get; set; }
            public int Col { get; set; }
            public string Formula { get; set; }
        }

        /// <summary>
        /// Upper-case name fragments; CopySheet treats a formula whose upper-cased text contains
        /// any of these followed by an opening parenthesis as a live formula.
        /// </summary>
        private static readonly string[] ArtemisArrayFormulaNames =
        {
            "ARTRANGE", "ARTBREAKDOWN", "ARTFINANCIALS", "ARTINFO", "ARTDUNE", "ART"
        };

        /// <summary>
        /// Builds the target sheet right after the source: deletes any earlier sheet with the same
        /// name plus _optimized, then fills the used range so that consolidated cells are blank,
        /// plain formulas keep their text, constants keep their values and ART-family formulas are
        /// re-entered, with formats pasted from the source. Returns the new sheet.
        /// </summary>
        [SuppressMessage("SonarQube", "S2215:DisposeObjectsBeforeLosingScope", Justification = "Microsoft.CSharp.RuntimeBinder dynamic.")]
        private static Worksheet CopySheet(dynamic xlApp, dynamic sourceSheet, List<ContiguousBlock> blocks)
        {
            // Example: a source named Prices gives Prices_optimized; the match below ignores case,
            // so an existing PRICES_OPTIMIZED is also replaced.
            string newSheetName = sourceSheet.Name + "_optimized";

            dynamic workbook = sourceSheet.Parent as Workbook;
            foreach (dynamic sheet in workbook.Worksheets)
            {
                if (sheet is not null && string.Equals(sheet.Name, newSheetName, StringComparison.OrdinalIgnoreCase))
                {
                    // DisplayAlerts is already off, so Excel deletes the old copy without asking;
                    // the loop stops at the first match.
                    sheet.Delete();
                    break;
                }
            }

            // Passing the source sheet as the After argument places the new sheet directly after
            // it.
            Worksheet targetSheet = workbook.Worksheets.Add(Type.Missing, sourceSheet, Type.Missing, Type.Missing) as Worksheet;
            targetSheet.Name = newSheetName;

            // Keys of every cell any block will cover, so those cells are written blank and only
            // each anchor gets a formula later.
            HashSet<string> consolidatedCells = new HashSet<string>();
            foreach (ContiguousBlock block in blocks)
            {
                foreach (ArtFormulaCell cell in block.Cells)
                {
                    consolidatedCells.Add(CellKey(cell.Row, cell.Col));
                }
            }

            // The used range may start below row 1 or right of column A; startRow and startCol map
            // array positions back to sheet coordinates.
            Range sourceRange = sourceSheet.UsedRange;
            int rowCount = sourceRange.Rows.Count;
            int colCount = sourceRange.Columns.Count;
            int startRow = sourceRange.Row;
            int startCol = sourceRange.Column;

            object rawFormulas = GetFormulas(sourceRange);
            // Excel returns a 1-based two-dimensional array for a multi-cell range and a single
            // value for one cell; both are brought to a 1-based array so the loop can index [r, c]
            // the same way.
            object[,] normalizedFormulas = ToTwoDimensionalArray(rawFormulas, rowCount, colCount);

            // Use the calculated values currently in the Excel app to preserve values for dynamic arrays (e.g. ARTBREAKDOWN)
            dynamic calculatedValues = sourceRange.Value2;
            object[,] normalizedCalculatedValues = ToTwoDimensionalArray(calculatedValues, rowCount, colCount);

            // targetContents is a new C# array and so 0-based, hence the r - 1 and c - 1 indexes,
            // while the source arrays are read with r and c.
            object[,] targetContents = new object[rowCount, colCount];
            List<LiveFormula> liveFormulas = new List<LiveFormula>();
            for (int r = 1; r <= rowCount; r++)
            {
                for (int c = 1; c <= colCount; c++)
                {
                    // Example: a used range starting at C4 has startRow 4 and startCol 3, so array
                    // position r = 2, c = 1 is sheet cell C5.
                    int sheetRow = startRow + r - 1;
                    int sheetCol = startCol + c - 1;
                    object raw = normalizedFormulas[r, c];

                    // Consolidated cells are left blank here; ApplyOptimizations fills only each
                    // block's first cell.
                    if (consolidatedCells.Contains(CellKey(sheetRow, sheetCol)))
                    {
                            targetContents[r - 1, c - 1] = string.Empty;
                    }
                    else if (raw is string formula && formula.StartsWith("="))
                    {
                        // ART-family formulas are kept out of the bulk write; they are recorded
                        // and set one by one once formats are pasted.
                        if (IsArtemisArrayFormula(formula))
                        {
                            targetContents[r - 1, c - 1] = string.Empty;
                            liveFormulas.Add(new LiveFormula
                            {
                                Row = sheetRow,
                                Col = sheetCol,
                                Formula = formula
                            });
                        }
                        else
                        {
                            // Other formulas are copied as text to the same address, so their
                            // relative references keep pointing at the same cells.
                            targetContents[r - 1, c - 1] = formula;
                        }
                    }
                    else if (IsEmptyFormulaValue(raw))
                    {
                        // A null, DBNull or empty entry in the formula array is written as an
                        // empty cell.
                        targetContents[r - 1, c - 1] = string.Empty;
                    }
                    else
                    {
                        // If not a formula, use the value from the original sheet's evaluated state
                        targetContents[r - 1, c - 1] = normalizedCalculatedValues[r, c] ?? string.Empty;
                    }
                }
            }

            // One array assignment fills the whole used range at once instead of cell by cell.
            SetFormulas(targetSheet.Cells[startRow, startCol].Resize[rowCount, colCount], targetContents);
            // Copy only formats.
            sourceRange.Copy();
            // Pasting formats after the contents restores number and date formats, so date serials
            // taken from Value2 display as dates again.
            targetSheet.Cells[startRow, startCol].Resize[rowCount, colCount].PasteSpecial(
                XlPasteType.xlPasteFormats,
                XlPasteSpecialOperation.xlPasteSpecialOperationNone);
            // Clears the copy marquee left by sourceRange.Copy.
            xlApp.CutCopyMode = false;

            foreach (LiveFormula live in liveFormulas)
            {
                SetFormula(targetSheet.Cells[live.Row, live.Col], live.Formula);
            }

            return targetSheet;
        }

        /// <summary>
        /// Writes each block's consolidated formula into its first cell in row-then-column order,
        /// clears the block's other cells and returns the number of original cells covered, anchor
        /// included; e.g. two blocks of 12 and 6 cells give 18.
        /// </summary>
        [SuppressMessage("SonarQube", "S2215:DisposeObjectsBeforeLosingScope", Justification = "Microsoft.CSharp.RuntimeBinder dynamic.")]
        private static int ApplyOptimizations(Worksheet targetSheet, List<ContiguousBlock> blocks)
        {
            int formulasConsolidated = 0;

            foreach (ContiguousBlock block in blocks)
            {
                List<ArtFormulaCell> sortedCells = block.Cells
                    .OrderBy(c => c.Row)
                    .ThenBy(c => c.Col)
                    .ToList();

                // For a full rectangle the first cell in this order is the top-left cell, the same
                // cell CalculateOptimizedFormulaAnchors calculates.
                ArtFormulaCell firstCell = sortedCells[0];
                SetFormula(targetSheet.Cells[firstCell.Row, firstCell.Col], block.PrecomputedFormula);

                for (int j = 1; j < sortedCells.Count; j++)
                {
                    ArtFormulaCell cell = sortedCells[j];
                    // ClearContents removes only contents, so the formats pasted by CopySheet stay
                    // on the cleared cells.
                    targetSheet.Cells[cell.Row, cell.Col].ClearContents();
                }

                formulasConsolidated += block.Cells.Count;
            }

            return formulasConsolidated;
        }

        /// <summary>
        /// Calculation is manual while OptimizeActiveSheet runs, so the new anchor formulas would
        /// not evaluate on their own; each block's top-left cell is calculated explicitly.
        /// </summary>
        [SuppressMessage("SonarQube", "S2215:DisposeObjectsBeforeLosingScope", Justification = "Microsoft.CSharp.RuntimeBinder dynamic.")]
        private static void CalculateOptimizedFormulaAnchors(Worksheet sheet, List<ContiguousBlock> blocks)
        {
            foreach (ContiguousBlock block in blocks)
            {
                sheet.Cells[block.MinRow, block.MinCol].Calculate();
            }
        }

        #endregion

        #region Formula2 helpers (dynamic arrays)

        /// <summary>
        /// Reads Formula2 when AddIn.isDynamicArraysSupported is set, otherwise Formula; the as
        /// string cast yields null for a non-string result.
        /// </summary>
        [SuppressMessage("SonarQube", "S2215:DisposeObjectsBeforeLosingScope", Justification = "Dynamic Excel interop.")]
        private static string GetFormula(dynamic range)
        {
            return AddIn.isDynamicArraysSupported ? range.Formula2 as string : range.Formula as string;
        }

        /// <summary>
        /// Same choice for a whole range; the result is a single value or a 2-D array depending on
        /// the range size.
        /// </summary>
        [SuppressMessage("SonarQube", "S2215:DisposeObjectsBeforeLosingScope", Justification = "Dynamic Excel interop.")]
        private static object GetFormulas(dynamic range)
        {
            return AddIn.isDynamicArraysSupported ? range.Formula2 : range.Formula;
        }

        /// <summary>
        /// Writes through the same property that GetFormula reads, so a formula round-trips in the
        /// same form.
        /// </summary>
        [SuppressMessage("SonarQube", "S2215:DisposeObjectsBeforeLosingScope", Justification = "Dynamic Excel interop.")]
        private static void SetFormula(dynamic range, string formula)
        {
            if (AddIn.isDynamicArraysSupported)
            {
                range.Formula2 = formula;
            }
            else
            {
                range.Formula = formula;
            }
        }

        /// <summary>
        /// Assigning a 2-D array writes every cell of the range in one call; the array's shape must
        /// match the range.
        /// </summary>
        [SuppressMessage("SonarQube", "S2215:DisposeObjectsBeforeLosingScope", Justification = "Dynamic Excel interop.")]
        private static void SetFormulas(dynamic range, object[,] formulas)
        {
            if (AddIn.isDynamicArraysSupported)
            {
                range.Formula2 = formulas;
            }
            else
            {
                range.Formula = formulas;
            }
        }

        /// <summary>
        /// Arrays pass through unchanged. A single value is placed at [1, 1] of an array sized rows
        /// + 1 by cols + 1 so that 1-based indexing works; for one cell rows and cols are both 1.
        /// </summary>
        private static object[,] ToTwoDimensionalArray(object value, int rows, int cols)
        {
            if (value is object[,] arr)
            {
                return arr;
            }
            // Single cell
            object[,] wrapped = new object[rows + 1, cols + 1];
            wrapped[1, 1] = value;
            return wrapped;
        }

        private static bool IsEmptyFormulaValue(object value)
        {
            return value is null || value == DBNull.Value || string.IsNullOrEmpty(value as string);
        }

        /// <summary>
        /// Upper-cases the formula and looks for any listed name followed by ( anywhere in the
        /// text; e.g. =IFERROR(art(A1,B1),0) matches through ART(.
        /// </summary>
        private static bool IsArtemisArrayFormula(string formula)
        {
            string upper = formula.ToUpperInvariant();
            return System.Linq.Enumerable.Any(ArtemisArrayFormulaNames, name => upper.Contains(name + "("));
        }

        #endregion

        #region Sparse date axis

        /// <summary>
        /// Reads the actual date values along a date-varying block's axis. If they step by exactly
        /// one day the block is kept whole; otherwise it is split into one block per date row or
        /// column. Blocks with a fixed date pass through, and a block whose date axis can't be
        /// worked out yields an empty list.
        /// </summary>
        [SuppressMessage("SonarQube", "S2215:DisposeObjectsBeforeLosingScope", Justification = "Microsoft.CSharp.RuntimeBinder dynamic.")]
        private static List<Block> SplitSparseDateBlockIfNeeded(dynamic sheet, Block block)
        {
            if (!block.DateAxisVaries)
            {
                return new List<Block> { block };
            }

            List<DateAxisEntry> entries = GetDateAxisEntries(block);
            if (entries is null)
            {
                return new List<Block>();
            }

            List<object> dateValues = new List<object>();
            foreach (DateAxisEntry entry in entries)
            {
                // Entries are ordered by row or column number, so the values are checked in sheet
                // order.
                dateValues.Add(sheet.Range[entry.Ref].Value2);
            }

            if (!AreDateValuesDailyConsecutiveForOptimization(dateValues))
            {
                return SplitDateVaryingBlockIntoSingleDateBlocks(block);
            }

            return new List<Block> { block };
        }

        /// <summary>
        /// Tries both axes; the block's date references must line up with exactly one of them. Null
        /// when both or neither qualify.
        /// </summary>
        private static List<DateAxisEntry> GetDateAxisEntries(Block block)
        {
            if (!block.DateAxisVaries)
            {
                return null;
            }

            List<DateAxisEntry> rowEntries = CollectDateAxisEntries(block, axis: "row");
            List<DateAxisEntry> colEntries = CollectDateAxisEntries(block, axis: "col");
            if (rowEntries is not null && colEntries is null)
            {
                return rowEntries;
            }
            if (colEntries is not null && rowEntries is null)
            {
                return colEntries;
            }
            return null;
        }

        /// <summary>
        /// Maps each row (or column) number to the date reference its cells use. Returns null if
        /// any cell lacks a date reference, if cells in one row or column use different references,
        /// or if fewer than two positions or fewer than two distinct references result. Example:
        /// cells in rows 5 and 6 using B1 and C1 give entries (5, B1) and (6, C1).
        /// </summary>
        private static List<DateAxisEntry> CollectDateAxisEntries(Block block, string axis)
        {
            Dictionary<int, string> refByAxisValue = new Dictionary<int, string>();
            foreach (NormalizedCell cell in block.Cells)
            {
                if (cell.Date is null || cell.Date.Kind != "ref")
                {
                    return null;
                }
                int axisValue = axis == "row" ? cell.Row : cell.Col;
                if (!refByAxisValue.ContainsKey(axisValue))
                {
                    refByAxisValue[axisValue] = cell.Date.Text;
                }
                else if (refByAxisValue[axisValue] != cell.Date.Text)
                {
                    return null;
                }
            }

            List<int> axisValues = refByAxisValue.Keys.OrderBy(x => x).ToList();
            if (axisValues.Count < 2)
            {
                return null;
            }
            if (axisValues.Select(v => refByAxisValue[v]).Distinct().Count() < 2)
            {
                return null;
            }

            return axisValues
                .Select(axisValue => new DateAxisEntry
                {
                    AxisValue = axisValue,
                    Ref = refByAxisValue[axisValue]
                })
                .ToList();
        }

        /// <summary>
        /// One row or column number and the date cell reference that its cells share.
        /// </summary>
        private sealed class DateAxisEntry
        {
            public int AxisValue { get; set; }
            public string Ref { get; set; }
        }

        /// <summary>
        /// True when a sorted list of per-cell date axis values is daily-consecutive (native ART grid; no sparse split).
        /// </summary>
        public static bool AreDateValuesDailyConsecutiveForOptimization(IEnumerable<object> values)
        {
            // A single value or an empty list counts as consecutive. Each step must differ by
            // exactly one day in either direction, so 45001, 45002, 45003 and 45003, 45002, 45001
            // both pass while 45001, 45003 fails; one unparseable value fails the whole list.
            List<object> list = values.ToList();
            if (list.Count < 2)
            {
                return true;
            }

            double? previous = ParseDateValueForDailyContinuity(list[0]);
            if (previous is null)
            {
                return false;
            }

            for (int i = 1; i < list.Count; i++)
            {
                double? current = ParseDateValueForDailyContinuity(list[i]);
                if (current is null)
                {
                    return false;
                }

                if (Math.Abs(current.Value - previous.Value) != 1)
                {
                    return false;
                }

                previous = current;
            }

            return true;
        }

        /// <summary>
        /// Turns a cell value into a whole-day serial: doubles and DateTimes are floored, so
        /// 45001.75 becomes 45001; text is tried against the listed formats first and then by
        /// general invariant-culture parsing. Null, blank text and text that doesn't parse give
        /// null.
        /// </summary>
        private static double? ParseDateValueForDailyContinuity(object value)
        {
            if (value is null)
            {
                return null;
            }

            if (value is double d && !double.IsNaN(d) && !double.IsInfinity(d))
            {
                return Math.Floor(d);
            }

            if (value is int i)
            {
                return i;
            }

            if (value is DateTime dt)
            {
                return Math.Floor(dt.ToOADate());
            }

            string text = value.ToString().Trim();
            if (text.Length == 0)
            {
                return null;
            }

            if (DateTime.TryParseExact(text, new[] { "M/d/yyyy", "M/d/yy", "yyyy-MM-dd", "MM/dd/yyyy", "MM/dd/yy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime exact)
                || DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out exact))
            {
                return Math.Floor(exact.ToOADate());
            }

            return null;
        }

        #endregion

        #region Date range swap

        /// <summary>
        /// Start and End are cell references, ordered so that Start holds the earlier date; Desc is
        /// true when they had to be swapped.
        /// </summary>
        private sealed class DateOrder
        {
            public string Start { get; set; }
            public string End { get; set; }
            public bool Desc { get; set; }
        }

        /// <summary>
        /// Compares the values of the two date cells. Example: if startRef holds 45010 and endRef
        /// 45001, the result has Start = endRef, End = startRef and Desc true; equal dates keep the
        /// given order. Null when either cell is empty or not a date.
        /// </summary>
        [SuppressMessage("SonarQube", "S2215:DisposeObjectsBeforeLosingScope", Justification = "Microsoft.CSharp.RuntimeBinder dynamic.")]
        private static DateOrder ResolveDateOrder(dynamic sheet, string startRef, string endRef)
        {
            dynamic startDateValue = sheet.Range[startRef].Value2;
            dynamic endDateValue = sheet.Range[endRef].Value2;
            if (startDateValue is null || endDateValue is null)
            {
                return null;
            }

            double? startSerial = ParseDateValueForComparison(startDateValue);
            double? endSerial = ParseDateValueForComparison(endDateValue);
            if (startSerial is null || endSerial is null)
            {
                return null;
            }

            bool descending = startSerial.Value > endSerial.Value;
            return new DateOrder
            {
                Start = descending ? endRef : startRef,
                End = descending ? startRef : endRef,
                Desc = descending
            };
        }

        /// <summary>
        /// Unlike the continuity parse, fractions of a day are kept and text goes only through
        /// general invariant-culture parsing.
        /// </summary>
        private static double? ParseDateValueForComparison(object value)
        {
            if (value is double d)
            {
                return d;
            }

            if (value is int i)
            {
                return i;
            }

            if (value is DateTime dt)
            {
                return dt.ToOADate();
            }

            string text = value?.ToString();
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed))
            {
                return parsed.ToOADate();
            }
            return null;
        }

        /// <summary>
        /// Writes the resolved references into the start and end positions. "desc" goes into the
        /// order position only when it is absent or blank, so an existing order is never overwritten.
        /// Formulas without the _xll. prefix that fail to match are returned unchanged.
        /// </summary>
        private static string ApplyResolvedDateOrder(string formula, DateOrder resolved)
        {
            // BuildFormula always writes =ART( without a prefix, so formulas built by this class
            // match.
            Match match = Regex.Match(formula, @"^=\s*ART\s*\((.*)\)\s*$", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                return formula;
            }

            // Parameters 2 and 3 are the start and end date positions; a formula with fewer than
            // four parameters has no date range to reorder.
            List<string> parameters = ParseFormulaParameters(match.Groups[1].Value);
            if (parameters.Count < 4)
            {
                return formula;
            }

            parameters[2] = resolved.Start;
            parameters[3] = resolved.End;
            // Example: =ART(A5:A7, B1, D1, F1) with Desc becomes =ART(A5:A7, B1, F1, D1, "desc"),
            // and a non-blank fifth parameter is kept as it is.
            if (resolved.Desc && parameters.Count < 5)
            {
                parameters.Add("\"desc\"");
            }
            else if (resolved.Desc && parameters[4].Trim().Length == 0)
            {
                parameters[4] = "\"desc\"";
            }

            return "=ART(" + string.Join(", ", parameters) + ")";
        }

        /// <summary>
        /// Turns a block's parsed cells back into position-and-formula records, keeping each cell's
        /// original formula text.
        /// </summary>
        private static List<ArtFormulaCell> BlockCellsToArtFormulaCells(Block block)
        {
            return block.Cells
                .Select(c => new ArtFormulaCell
                {
                    Row = c.Row,
                    Col = c.Col,
                    RawFormula = c.Raw
                })
                .ToList();
        }

        #endregion

        #region Analysis

        /// <summary>
        /// Input to AnalyzeSheet: a cell position and its formula text.
        /// </summary>
        private sealed class RawFormulaCell
        {
            public int Row { get; set; }
            public int Col { get; set; }
            public string Formula { get; set; }
        }

        /// <summary>
        /// One parsed A1-style reference: Col holds upper-case letters, Row the number, and the
        /// flags record a $ before each part.
        /// </summary>
        private sealed class RangeRefCell
        {
            public string Col { get; set; }
            public int Row { get; set; }
            public bool ColAbsolute { get; set; }
            public bool RowAbsolute { get; set; }
        }

        /// <summary>
        /// One ART argument. A ref carries its parsed reference in Ref, a literal only its text;
        /// Text keeps the argument as written, and argument comparisons are made on it.
        /// </summary>
        private sealed class CellArg
        {
            public string Kind { get; set; } // "literal" | "ref"
            public string Text { get; set; }
            public RangeRefCell Ref { get; set; }
        }

        /// <summary>
        /// A parsed single-cell ART formula: symbol, metric and single date arguments, the three
        /// trailing options as text (null when blank), and the original formula in Raw.
        /// </summary>
        private sealed class NormalizedCell
        {
            public int Row { get; set; }
            public int Col { get; set; }
            public CellArg Symbol { get; set; }
            public CellArg Metric { get; set; }
            public CellArg Date { get; set; }
            public string Order { get; set; }
            public string ShowDates { get; set; }
            public string HideWeekends { get; set; }
            public string Raw { get; set; }
        }

        /// <summary>
        /// How one argument behaves over a set of cells: CONSTANT uses Arg, BY_ROW and BY_COL list
        /// the distinct references in Refs ordered along the axis, and IRREGULAR stops
        /// consolidation.
        /// </summary>
        private sealed class Variation
        {
            public string Kind { get; set; } // CONSTANT | BY_ROW | BY_COL | IRREGULAR
            public CellArg Arg { get; set; }
            public List<RangeRefCell> Refs { get; set; }
        }

        /// <summary>
        /// Everything needed to write one tile's formula: anchor, covered cells, symbol and metric
        /// text as a single value or a range, either a fixed date or the first and last date refs,
        /// and the shared options.
        /// </summary>
        private sealed class ConsolidationPlan
        {
            public int AnchorRow { get; set; }
            public int AnchorCol { get; set; }
            public List<NormalizedCell> Cells { get; set; }
            public string SymbolPart { get; set; }
            public string MetricPart { get; set; }
            public string DateConst { get; set; }
            public bool DateAxisVaries { get; set; }
            public string DateStartRef { get; set; }
            public string DateEndRef { get; set; }
            public string Order { get; set; }
            public string ShowDates { get; set; }
            public string HideWeekends { get; set; }
        }

        /// <summary>
        /// One consolidated formula and the cells it covers; the date fields are carried so the
        /// date order can be checked against the sheet afterwards.
        /// </summary>
        private sealed class Block
        {
            public int AnchorRow { get; set; }
            public int AnchorCol { get; set; }
            public List<NormalizedCell> Cells { get; set; }
            public string Formula { get; set; }
            public bool DateAxisVaries { get; set; }
            public string DateStartRef { get; set; }
            public string DateEndRef { get; set; }
        }

        /// <summary>
        /// Matches one cell reference with optional $ signs and nothing else; sheet-qualified
        /// references and ranges don't match and so become literals.
        /// </summary>
        private static readonly Regex RangeRefOnly = new Regex(@"^\$?[A-Za-z]+\$?\d+$", RegexOptions.Compiled);
        /// <summary>
        /// Same shape, capturing the column $, the letters, the row $ and the digits as groups 1 to
        /// 4.
        /// </summary>
        private static readonly Regex CellRefParse = new Regex(@"^(\$?)([A-Za-z]+)(\$?)(\d+)$", RegexOptions.Compiled);

        /// <summary>
        /// Parses each formula, drops those that don't parse or carry an end date, and groups the
        /// rest by their option values, since ConsolidateRectangle only accepts cells with
        /// identical options. Each group is then cut into rectangles by DecomposeGroup.
        /// </summary>
        private static List<Block> AnalyzeSheet(List<RawFormulaCell> cells)
        {
            Dictionary<string, Dictionary<string, NormalizedCell>> groups = new Dictionary<string, Dictionary<string, NormalizedCell>>();

            foreach (RawFormulaCell cell in cells)
            {
                NormalizedCell normalized = ParseArtCell(cell.Formula, cell.Row, cell.Col);
                if (normalized is null)
                {
                    continue;
                }
                string key = OptionsKey(normalized);
                if (!groups.ContainsKey(key))
                {
                    groups[key] = new Dictionary<string, NormalizedCell>();
                }
                // Keyed by position, so a later cell at the same position replaces an earlier one.
                groups[key][CellKey(normalized.Row, normalized.Col)] = normalized;
            }

            List<Block> blocks = new List<Block>();
            foreach (Dictionary<string, NormalizedCell> group in groups.Values)
            {
                blocks.AddRange(DecomposeGroup(group));
            }
            return blocks;
        }

        /// <summary>
        /// Parses a single ART formula. Returns null if not an ART formula or unparseable.
        /// </summary>
        private static NormalizedCell ParseArtCell(string raw, int row, int col)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            // Group 1 captures everything between the first ( and the last ), so nested calls and
            // quoted text stay inside it.
            Match match = Regex.Match(raw.Trim(), @"^=\s*(?:_xll\.)?ART\s*\((.*)\)\s*$", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                return null;
            }

            List<string> parameters = ParseFormulaParameters(match.Groups[1].Value);
            // At least symbol and metric are required.
            if (parameters.Count < 2)
            {
                return null;
            }

            string dateParam = parameters.Count > 2 ? parameters[2].Trim() : string.Empty;
            string endDateParam = parameters.Count > 3 ? parameters[3].Trim() : string.Empty;
            // A formula with its own end date already covers a range and is not a candidate; only
            // single-date cells are parsed.
            if (endDateParam.Length > 0)
            {
                return null;
            }

            // Blank options become null so that blank and absent ones compare equal in the ==
            // checks of ConsolidateRectangle.
            return new NormalizedCell
            {
                Row = row,
                Col = col,
                Symbol = ToCellArg(parameters[0]),
                Metric = ToCellArg(parameters[1]),
                Date = dateParam.Length > 0 ? ToCellArg(dateParam) : null,
                Order = parameters.Count > 4 && parameters[4].Trim().Length > 0 ? parameters[4].Trim() : null,
                ShowDates = parameters.Count > 5 && parameters[5].Trim().Length > 0 ? parameters[5].Trim() : null,
                HideWeekends = parameters.Count > 6 && parameters[6].Trim().Length > 0 ? parameters[6].Trim() : null,
                Raw = raw
            };
        }

        /// <summary>
        /// A parameter counts as a ref only when the whole parameter is one cell reference;
        /// anything else, such as an expression or a number, becomes a literal.
        /// </summary>
        private static CellArg ToCellArg(string text)
        {
            if (IsCellReference(text))
            {
                RangeRefCell refCell = ParseCellReference(text);
                if (refCell is not null)
                {
                    return new CellArg { Kind = "ref", Text = text, Ref = refCell };
                }
            }
            return new CellArg { Kind = "literal", Text = text };
        }

        private static bool IsCellReference(string param)
        {
            string stripped = param.Replace("'", string.Empty).Replace("\"", string.Empty).Trim();
            return RangeRefOnly.IsMatch(stripped);
        }

        /// <summary>
        /// Example: $b12 gives ColAbsolute true, Col B, RowAbsolute false and Row 12. Returns null
        /// when the text is not a single reference.
        /// </summary>
        private static RangeRefCell ParseCellReference(string reference)
        {
            string stripped = reference.Replace("'", string.Empty).Replace("\"", string.Empty).Trim();
            Match match = CellRefParse.Match(stripped);
            if (!match.Success)
            {
                return null;
            }
            return new RangeRefCell
            {
                ColAbsolute = match.Groups[1].Value == "$",
                Col = match.Groups[2].Value.ToUpperInvariant(),
                RowAbsolute = match.Groups[3].Value == "$",
                Row = int.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture)
            };
        }

        /// <summary>
        /// Splits an argument list on commas outside quotes, parentheses and braces. Inner blank
        /// parameters are kept as empty strings so later positions stay right, while a trailing
        /// blank one is dropped; e.g. A5, "close", , , "desc" gives five parameters with two empty
        /// ones, and IF(A1,B1,C1), D1 gives two.
        /// </summary>
        private static List<string> ParseFormulaParameters(string paramsString)
        {
            List<string> parameters = new List<string>();
            string current = string.Empty;
            int parenDepth = 0;
            bool inQuotes = false;
            char quoteChar = '\0';

            foreach (char c in paramsString)
            {
                // A quote opens only outside quotes, and only the same quote character closes it,
                // so an apostrophe inside double quotes is plain text.
                if ((c == '"' || c == '\'') && !inQuotes)
                {
                    inQuotes = true;
                    quoteChar = c;
                    current += c;
                    continue;
                }
                if (c == quoteChar && inQuotes)
                {
                    inQuotes = false;
                    quoteChar = '\0';
                    current += c;
                    continue;
                }
                if (inQuotes)
                {
                    current += c;
                    continue;
                }
                // Parentheses and braces share one depth counter, and commas split parameters only
                // at depth zero.
                if (c == '(' || c == '{')
                {
                    parenDepth++;
                    current += c;
                    continue;
                }
                if (c == ')' || c == '}')
                {
                    parenDepth--;
                    current += c;
                    continue;
                }
                if (c == ',' && parenDepth == 0)
                {
                    parameters.Add(current.Trim());
                    current = string.Empty;
                    continue;
                }
                current += c;
            }

            if (current.Trim().Length > 0)
            {
                parameters.Add(current.Trim());
            }
            return parameters;
        }

        /// <summary>
        /// Decides how one argument (symbol, metric or date) varies over the cells. For dates, a
        /// mix of cells with and without a date is IRREGULAR and no date at all is CONSTANT empty.
        /// Equal text everywhere is CONSTANT; otherwise all arguments must be references that
        /// change along exactly one axis and step by one cell. Example: one column in rows 5 to 7
        /// using A5, A6, A7 gives BY_ROW with refs A5, A6, A7.
        /// </summary>
        private static Variation Classify(List<NormalizedCell> cells, string position)
        {
            if (position == "date")
            {
                bool allHaveDate = System.Linq.Enumerable.All(cells, c => c.Date is not null);
                bool noneHaveDate = System.Linq.Enumerable.All(cells, c => c.Date is null);
                if (!allHaveDate && !noneHaveDate)
                {
                    return new Variation { Kind = "IRREGULAR" };
                }
                if (noneHaveDate)
                {
                    return new Variation { Kind = "CONSTANT", Arg = new CellArg { Kind = "literal", Text = string.Empty } };
                }
            }

            // For dates this is reached only when every cell has one, so no entry of args is null.
            List<CellArg> args = cells.Select(c => GetArg(c, position)).ToList();
            string firstText = args[0].Text;
            if (System.Linq.Enumerable.All(args, a => a.Text == firstText))
            {
                return new Variation { Kind = "CONSTANT", Arg = args[0] };
            }

            // Differing values that include any literal can't be written as a range.
            if (!System.Linq.Enumerable.All(args, a => a.Kind == "ref"))
            {
                return new Variation { Kind = "IRREGULAR" };
            }

            List<int> distinctRows = UniqueSorted(cells.Select(c => c.Row));
            List<int> distinctCols = UniqueSorted(cells.Select(c => c.Col));
            bool rowAxisVaries = TestAxis(cells, args, distinctRows, "row");
            bool colAxisVaries = TestAxis(cells, args, distinctCols, "col");

            if (rowAxisVaries && !colAxisVaries)
            {
                List<RangeRefCell> byRow = DistinctRefsOrderedByRow(cells, args);
                return byRow is not null
                    ? new Variation { Kind = "BY_ROW", Refs = byRow }
                    : new Variation { Kind = "IRREGULAR" };
            }

            if (colAxisVaries && !rowAxisVaries)
            {
                List<RangeRefCell> byCol = DistinctRefsOrderedByCol(cells, args);
                return byCol is not null
                    ? new Variation { Kind = "BY_COL", Refs = byCol }
                    : new Variation { Kind = "IRREGULAR" };
            }

            return new Variation { Kind = "IRREGULAR" };
        }

        /// <summary>
        /// Any position other than symbol or metric returns the date argument.
        /// </summary>
        private static CellArg GetArg(NormalizedCell cell, string position)
        {
            if (position == "symbol")
            {
                return cell.Symbol;
            }
            if (position == "metric")
            {
                return cell.Metric;
            }
            return cell.Date;
        }

        /// <summary>
        /// True when every cell in the same row (or column) uses the same text and at least two
        /// rows (or columns) differ. Example: a 2x2 grid using A1, A1 in row 3 and A2, A2 in row 4
        /// varies by row but not by column.
        /// </summary>
        private static bool TestAxis(List<NormalizedCell> cells, List<CellArg> args, List<int> axisValues, string axis)
        {
            if (axisValues.Count < 2)
            {
                return false;
            }
            Dictionary<int, string> textByAxisValue = new Dictionary<int, string>();
            for (int i = 0; i < cells.Count; i++)
            {
                int axisValue = axis == "row" ? cells[i].Row : cells[i].Col;
                string text = args[i].Text;
                if (!textByAxisValue.ContainsKey(axisValue))
                {
                    textByAxisValue[axisValue] = text;
                }
                else if (textByAxisValue[axisValue] != text)
                {
                    return false;
                }
            }
            return axisValues.Select(v => textByAxisValue[v]).Distinct().Count() > 1;
        }

        /// <summary>
        /// Takes the single reference of each cell row, in row order, and requires them to sit in
        /// one column on consecutive rows; e.g. B3, B4, B5 pass, while B3, B5 or B3, C4 give null.
        /// A row whose cells use two different references also gives null.
        /// </summary>
        private static List<RangeRefCell> DistinctRefsOrderedByRow(List<NormalizedCell> cells, List<CellArg> args)
        {
            Dictionary<int, RangeRefCell> byRow = new Dictionary<int, RangeRefCell>();
            for (int i = 0; i < cells.Count; i++)
            {
                RangeRefCell refCell = args[i].Ref;
                if (byRow.ContainsKey(cells[i].Row))
                {
                    if (byRow[cells[i].Row].Col != refCell.Col || byRow[cells[i].Row].Row != refCell.Row)
                    {
                        return null;
                    }
                }
                byRow[cells[i].Row] = refCell;
            }

            List<RangeRefCell> ordered = UniqueSorted(cells.Select(c => c.Row)).Select(r => byRow[r]).ToList();
            string col = ordered[0].Col;
            if (!System.Linq.Enumerable.All(ordered, r => r.Col == col))
            {
                return null;
            }
            for (int i = 1; i < ordered.Count; i++)
            {
                if (ordered[i].Row != ordered[i - 1].Row + 1)
                {
                    return null;
                }
            }
            return ordered;
        }

        /// <summary>
        /// Column counterpart: references must share one row and run across consecutive columns,
        /// compared as column numbers so that Z1 followed by AA1 counts as consecutive.
        /// </summary>
        private static List<RangeRefCell> DistinctRefsOrderedByCol(List<NormalizedCell> cells, List<CellArg> args)
        {
            Dictionary<int, RangeRefCell> byCol = new Dictionary<int, RangeRefCell>();
            for (int i = 0; i < cells.Count; i++)
            {
                RangeRefCell refCell = args[i].Ref;
                if (byCol.ContainsKey(cells[i].Col))
                {
                    if (byCol[cells[i].Col].Col != refCell.Col || byCol[cells[i].Col].Row != refCell.Row)
                    {
                        return null;
                    }
                }
                byCol[cells[i].Col] = refCell;
            }

            List<RangeRefCell> ordered = UniqueSorted(cells.Select(c => c.Col)).Select(c => byCol[c]).ToList();
            int row = ordered[0].Row;
            if (!System.Linq.Enumerable.All(ordered, r => r.Row == row))
            {
                return null;
            }
            for (int i = 1; i < ordered.Count; i++)
            {
                if (ColLetterToNumber(ordered[i].Col) != ColLetterToNumber(ordered[i - 1].Col) + 1)
                {
                    return null;
                }
            }
            return ordered;
        }

        /// <summary>
        /// Checks that the cells fill a complete rectangle with one cell per position and identical
        /// options, then classifies each argument. At most two arguments may vary, each along a
        /// different axis, and every axis longer than one must be driven by some argument. Example:
        /// a 3x4 grid with symbols by row and metrics by column passes, but not if dates vary as
        /// well. Returns null on any failure, otherwise the tiled plans.
        /// </summary>
        private static List<ConsolidationPlan> ConsolidateRectangle(List<NormalizedCell> cells)
        {
            if (cells.Count == 0)
            {
                return null;
            }
            List<int> rows = UniqueSorted(cells.Select(c => c.Row));
            List<int> cols = UniqueSorted(cells.Select(c => c.Col));
            // Example: rows 2 to 4 and columns 3 to 5 need exactly 9 cells; the checks below then
            // make sure each of the 9 positions is filled once.
            if (cells.Count != rows.Count * cols.Count)
            {
                return null;
            }

            Dictionary<string, NormalizedCell> lookup = new Dictionary<string, NormalizedCell>();
            foreach (NormalizedCell cell in cells)
            {
                if (lookup.ContainsKey(CellKey(cell.Row, cell.Col)))
                {
                    return null;
                }
                lookup[CellKey(cell.Row, cell.Col)] = cell;
            }
            foreach (int r in rows)
            {
                foreach (int c in cols)
                {
                    if (!lookup.ContainsKey(CellKey(r, c)))
                    {
                        return null;
                    }
                }
            }

            NormalizedCell firstCell = cells[0];
            // Compared with ==, so this relies on ParseArtCell turning blank options into null.
            bool optionsUniform = System.Linq.Enumerable.All(cells, c =>
                c.Order == firstCell.Order
                && c.ShowDates == firstCell.ShowDates
                && c.HideWeekends == firstCell.HideWeekends);
            if (!optionsUniform)
            {
                return null;
            }

            Variation symbolVar = Classify(cells, "symbol");
            Variation metricVar = Classify(cells, "metric");
            Variation dateVar = Classify(cells, "date");

            if (symbolVar.Kind == "IRREGULAR" || metricVar.Kind == "IRREGULAR" || dateVar.Kind == "IRREGULAR")
            {
                return null;
            }

            List<Variation> varyingAxes = new List<Variation> { symbolVar, metricVar, dateVar }
                .Where(v => v.Kind != "CONSTANT")
                .ToList();
            if (varyingAxes.Count > 2)
            {
                return null;
            }

            bool hasByRow = System.Linq.Enumerable.Any(varyingAxes, v => v.Kind == "BY_ROW");
            bool hasByCol = System.Linq.Enumerable.Any(varyingAxes, v => v.Kind == "BY_COL");
            // A grid taller than one row must have some argument that varies by row, and one wider
            // than one column some argument that varies by column.
            if (rows.Count > 1 && !hasByRow)
            {
                return null;
            }
            if (cols.Count > 1 && !hasByCol)
            {
                return null;
            }
            // Two varying arguments must split the axes between them, one by row and one by
            // column.
            if (varyingAxes.Count == 2 && varyingAxes[0].Kind == varyingAxes[1].Kind)
            {
                return null;
            }

            return TileAndBuildPlans(cells, rows, cols, symbolVar, metricVar, dateVar, firstCell);
        }

        /// <summary>
        /// Cuts the rectangle into tiles so no formula exceeds the symbol or metric cap, and builds
        /// one plan per tile. Example: 1200 rows of symbols by row and 45 columns of metrics give 3
        /// row chunks times 3 column chunks, i.e. 9 plans. An axis driven by dates or by nothing is
        /// not chunked.
        /// </summary>
        private static List<ConsolidationPlan> TileAndBuildPlans(
            List<NormalizedCell> cells,
            List<int> rows,
            List<int> cols,
            Variation symbolVar,
            Variation metricVar,
            Variation dateVar,
            NormalizedCell firstCell)
        {
            string symbolAxis = AxisOf(symbolVar);
            string metricAxis = AxisOf(metricVar);
            string dateAxis = AxisOf(dateVar);

            int rowCap = RowCapFor(symbolAxis, metricAxis, dateAxis, rows.Count);
            int colCap = ColCapFor(symbolAxis, metricAxis, dateAxis, cols.Count);

            List<List<int>> rowChunks = ChunkAxis(rows, rowCap);
            List<List<int>> colChunks = ChunkAxis(cols, colCap);

            List<ConsolidationPlan> plans = new List<ConsolidationPlan>();
            foreach (List<int> rowChunk in rowChunks)
            {
                foreach (List<int> colChunk in colChunks)
                {
                    // The parent rectangle is complete, so every tile is a complete sub-rectangle
                    // as well.
                    List<NormalizedCell> tileCells = cells
                        .Where(c => rowChunk.Contains(c.Row) && colChunk.Contains(c.Col))
                        .ToList();
                    plans.Add(BuildPlanForTile(
                        tileCells,
                        rowChunk,
                        colChunk,
                        symbolVar,
                        metricVar,
                        dateVar,
                        firstCell));
                }
            }
            return plans;
        }

        /// <summary>
        /// Anchors the plan at the tile's top-left row and column and takes the options from
        /// firstCell, which match every cell. A constant date becomes DateConst, with blank turned
        /// into null; a varying date is classified again on the tile so the start and end refs
        /// cover only this tile.
        /// </summary>
        private static ConsolidationPlan BuildPlanForTile(
            List<NormalizedCell> tileCells,
            List<int> rowChunk,
            List<int> colChunk,
            Variation symbolVar,
            Variation metricVar,
            Variation dateVar,
            NormalizedCell firstCell)
        {
            ConsolidationPlan plan = new ConsolidationPlan
            {
                AnchorRow = System.Linq.Enumerable.Min(rowChunk),
                AnchorCol = System.Linq.Enumerable.Min(colChunk),
                Cells = tileCells,
                SymbolPart = PartFor(tileCells, "symbol", symbolVar),
                MetricPart = PartFor(tileCells, "metric", metricVar),
                Order = firstCell.Order,
                ShowDates = firstCell.ShowDates,
                HideWeekends = firstCell.HideWeekends
            };

            if (dateVar.Kind == "CONSTANT")
            {
                plan.DateConst = dateVar.Arg.Text.Length > 0 ? dateVar.Arg.Text : null;
            }
            else if (dateVar.Kind == "BY_ROW" || dateVar.Kind == "BY_COL")
            {
                plan.DateAxisVaries = true;
                Variation tileDate = Classify(tileCells, "date");
                if ((tileDate.Kind == "BY_ROW" || tileDate.Kind == "BY_COL") && tileDate.Refs is not null)
                {
                    // Example: tile date refs C1, D1, E1 give start C1 and end E1.
                    plan.DateStartRef = FormatRef(tileDate.Refs[0]);
                    plan.DateEndRef = FormatRef(tileDate.Refs[tileDate.Refs.Count - 1]);
                }
            }

            return plan;
        }

        /// <summary>
        /// Returns the text of one argument for a tile: the constant itself, or a range over this
        /// tile's references. A tile one row high sees a by-row argument as constant and gets that
        /// single value; e.g. symbols A5 to A1204 split at 500 rows give A5:A504, A505:A1004 and
        /// A1005:A1204.
        /// </summary>
        private static string PartFor(List<NormalizedCell> tileCells, string position, Variation variation)
        {
            if (variation.Kind == "CONSTANT")
            {
                return variation.Arg.Text;
            }
            Variation tileVar = Classify(tileCells, position);
            if (tileVar.Kind == "CONSTANT")
            {
                return tileVar.Arg.Text;
            }
            if (tileVar.Kind == "BY_ROW" || tileVar.Kind == "BY_COL")
            {
                return BuildRangeRef(tileVar.Refs);
            }
            // Falls back to the range of the whole rectangle when the tile's classification is
            // neither constant nor along one axis.
            if (variation.Kind == "BY_ROW" || variation.Kind == "BY_COL")
            {
                return BuildRangeRef(variation.Refs);
            }
            return string.Empty;
        }

        /// <summary>
        /// Builds the formula text now and carries the date refs so the caller can check the date
        /// order against the sheet afterwards.
        /// </summary>
        private static Block PlanToBlock(ConsolidationPlan plan)
        {
            return new Block
            {
                AnchorRow = plan.AnchorRow,
                AnchorCol = plan.AnchorCol,
                Cells = plan.Cells,
                Formula = BuildFormula(plan),
                DateAxisVaries = plan.DateAxisVaries,
                DateStartRef = plan.DateStartRef,
                DateEndRef = plan.DateEndRef
            };
        }

        /// <summary>
        /// Builds the argument list positionally: symbol, metric, start date, end date, order,
        /// show-dates and hide-weekends. An omitted argument is left blank so that each later one
        /// keeps its position; trailing blanks are dropped.
        /// </summary>
        private static string BuildFormula(ConsolidationPlan plan)
        {
            List<string> parameters = new List<string> { plan.SymbolPart, plan.MetricPart };
            if (plan.DateAxisVaries)
            {
                parameters.Add(plan.DateStartRef);
                parameters.Add(plan.DateEndRef);
            }
            else
            {
                parameters.Add(plan.DateConst ?? string.Empty);
                parameters.Add(string.Empty);
            }
            parameters.Add(plan.Order ?? string.Empty);
            parameters.Add(plan.ShowDates ?? string.Empty);
            parameters.Add(plan.HideWeekends ?? string.Empty);
            // Example: symbol A5:A7, metric "close", a fixed date D1 and no options give
            // =ART(A5:A7, "close", D1); when options are present only the blanks after the last
            // one are removed.
            while (parameters[parameters.Count - 1].Length == 0)
            {
                parameters.RemoveAt(parameters.Count - 1);
            }
            return "=ART(" + string.Join(", ", parameters) + ")";
        }

        /// <summary>
        /// Finds the row or column along which dates change and consolidates each row or column of
        /// cells on its own, so each sub-block has one fixed date. Sub-blocks that
        /// ConsolidateRectangle rejects are left out, and an axis that can't be determined gives an
        /// empty list. Example: dates across columns 3 to 5 that aren't consecutive give three
        /// one-column blocks.
        /// </summary>
        private static List<Block> SplitDateVaryingBlockIntoSingleDateBlocks(Block block)
        {
            DateAxisInfo axisInfo = DateAxisForBlock(block);
            if (axisInfo is null)
            {
                return new List<Block>();
            }

            List<Block> results = new List<Block>();
            foreach (int axisValue in axisInfo.AxisValues)
            {
                List<NormalizedCell> subCells = block.Cells
                    .Where(cell => axisInfo.Axis == "row" ? cell.Row == axisValue : cell.Col == axisValue)
                    .ToList();
                List<ConsolidationPlan> plans = ConsolidateRectangle(subCells);
                if (plans is not null)
                {
                    results.AddRange(plans.Select(PlanToBlock));
                }
            }
            return results;
        }

        /// <summary>
        /// Every cell must carry a date reference, and the references must be constant within each
        /// row or within each column, but not both ways; the result names that axis and its sorted
        /// row or column numbers.
        /// </summary>
        private static DateAxisInfo DateAxisForBlock(Block block)
        {
            if (!block.DateAxisVaries)
            {
                return null;
            }
            if (!System.Linq.Enumerable.All(block.Cells, cell => cell.Date is not null && cell.Date.Kind == "ref"))
            {
                return null;
            }

            bool rowsConsistent = IsConsistentDateAxis(block, "row");
            bool colsConsistent = IsConsistentDateAxis(block, "col");

            if (rowsConsistent && !colsConsistent)
            {
                return new DateAxisInfo
                {
                    Axis = "row",
                    AxisValues = UniqueSorted(block.Cells.Select(cell => cell.Row))
                };
            }
            if (colsConsistent && !rowsConsistent)
            {
                return new DateAxisInfo
                {
                    Axis = "col",
                    AxisValues = UniqueSorted(block.Cells.Select(cell => cell.Col))
                };
            }
            return null;
        }

        /// <summary>
        /// True when all cells sharing a row (or column) use one date reference and at least two
        /// positions use different ones.
        /// </summary>
        private static bool IsConsistentDateAxis(Block block, string axis)
        {
            Dictionary<int, string> refByAxisValue = new Dictionary<int, string>();
            foreach (NormalizedCell cell in block.Cells)
            {
                int axisValue = axis == "row" ? cell.Row : cell.Col;
                string refText = cell.Date.Text;
                if (!refByAxisValue.ContainsKey(axisValue))
                {
                    refByAxisValue[axisValue] = refText;
                }
                else if (refByAxisValue[axisValue] != refText)
                {
                    return false;
                }
            }

            if (refByAxisValue.Keys.Count <= 1)
            {
                return false;
            }

            return System.Linq.Enumerable.Count(refByAxisValue.Values.Distinct()) > 1;
        }

        /// <summary>
        /// The axis along which dates change, row or col, and its sorted positions.
        /// </summary>
        private sealed class DateAxisInfo
        {
            public string Axis { get; set; }
            public List<int> AxisValues { get; set; }
        }

        #region Decomposition helpers

        /// <summary>
        /// Joins the three options with |, treating null as blank; e.g. an Order of X with no other
        /// options gives X||.
        /// </summary>
        private static string OptionsKey(NormalizedCell cell)
        {
            return (cell.Order ?? string.Empty) + "|" + (cell.ShowDates ?? string.Empty) + "|" + (cell.HideWeekends ?? string.Empty);
        }

        /// <summary>
        /// Greedily covers a group with rectangles. The seed is the remaining cell with the lowest
        /// row, then the lowest column; the rectangle grows right along the seed row while cells
        /// exist, then down while every column of the next row exists. Example: cells (2,2), (2,3),
        /// (3,2), (3,3), (4,2) give a 2x2 rectangle first, then (4,2) alone.
        /// </summary>
        private static List<Block> DecomposeGroup(Dictionary<string, NormalizedCell> cellsByKey)
        {
            List<Block> blocks = new List<Block>();
            // A copy, so the caller's dictionary stays unchanged as cells are used up.
            Dictionary<string, NormalizedCell> remaining = new Dictionary<string, NormalizedCell>(cellsByKey);

            while (remaining.Count > 0)
            {
                NormalizedCell seed = remaining.Values
                    .OrderBy(c => c.Row)
                    .ThenBy(c => c.Col)
                    .First();
                int seedRow = seed.Row;
                int seedCol = seed.Col;

                int minCol = seedCol;
                int maxCol = seedCol;
                while (remaining.ContainsKey(CellKey(seedRow, maxCol + 1)))
                {
                    maxCol++;
                }

                int maxRow = seedRow;
                bool expanding = true;
                while (expanding)
                {
                    int nextRow = maxRow + 1;
                    for (int c = minCol; c <= maxCol; c++)
                    {
                        if (!remaining.ContainsKey(CellKey(nextRow, c)))
                        {
                            expanding = false;
                            break;
                        }
                    }
                    if (expanding)
                    {
                        maxRow = nextRow;
                    }
                }

                List<NormalizedCell> rectangle = new List<NormalizedCell>();
                for (int r = seedRow; r <= maxRow; r++)
                {
                    for (int c = minCol; c <= maxCol; c++)
                    {
                        rectangle.Add(remaining[CellKey(r, c)]);
                    }
                }

                // When a rectangle can't be consolidated only its seed is removed, so neighbouring
                // cells are tried again as seeds of smaller rectangles; each pass removes at least
                // one cell, so the loop ends.
                List<ConsolidationPlan> plans = ConsolidateRectangle(rectangle);
                if (plans is not null)
                {
                    blocks.AddRange(plans.Select(PlanToBlock));
                    foreach (NormalizedCell cell in rectangle)
                    {
                        remaining.Remove(CellKey(cell.Row, cell.Col));
                    }
                }
                else
                {
                    remaining.Remove(CellKey(seedRow, seedCol));
                }
            }

            return blocks;
        }

        #endregion

        #region Formula building

        /// <summary>
        /// Spans the references: one column gives a vertical range, one row a horizontal range,
        /// otherwise the bounding box, with $ flags taken from the first reference. Example: B3,
        /// B4, B5 give B3:B5, and $C$2, $D$2 give $C$2:$D$2. One reference is returned as it is,
        /// none as empty text.
        /// </summary>
        private static string BuildRangeRef(List<RangeRefCell> refs)
        {
            if (refs.Count == 0)
            {
                return string.Empty;
            }
            if (refs.Count == 1)
            {
                return FormatRef(refs[0]);
            }

            List<int> colNumbers = refs.Select(r => ColLetterToNumber(r.Col)).ToList();
            List<int> rowNumbers = refs.Select(r => r.Row).ToList();

            int minColLetterNum = colNumbers.Min();
            int maxColLetterNum = colNumbers.Max();
            int minRowNum = rowNumbers.Min();
            int maxRowNum = rowNumbers.Max();

            RangeRefCell sample = refs[0];

            if (minColLetterNum == maxColLetterNum && minRowNum != maxRowNum)
            {
                string startRef = FormatRef(new RangeRefCell
                {
                    Col = sample.Col,
                    Row = minRowNum,
                    ColAbsolute = sample.ColAbsolute,
                    RowAbsolute = sample.RowAbsolute
                });
                string endRef = FormatRef(new RangeRefCell
                {
                    Col = sample.Col,
                    Row = maxRowNum,
                    ColAbsolute = sample.ColAbsolute,
                    RowAbsolute = sample.RowAbsolute
                });
                return startRef + ":" + endRef;
            }

            if (minColLetterNum != maxColLetterNum && minRowNum == maxRowNum)
            {
                string startRef = FormatRef(new RangeRefCell
                {
                    Col = ColNumberToLetter(minColLetterNum),
                    Row = sample.Row,
                    ColAbsolute = sample.ColAbsolute,
                    RowAbsolute = sample.RowAbsolute
                });
                string endRef = FormatRef(new RangeRefCell
                {
                    Col = ColNumberToLetter(maxColLetterNum),
                    Row = sample.Row,
                    ColAbsolute = sample.ColAbsolute,
                    RowAbsolute = sample.RowAbsolute
                });
                return startRef + ":" + endRef;
            }

            string topLeftRef = FormatRef(new RangeRefCell
            {
                Col = ColNumberToLetter(minColLetterNum),
                Row = minRowNum,
                ColAbsolute = sample.ColAbsolute,
                RowAbsolute = sample.RowAbsolute
            });
            string bottomRightRef = FormatRef(new RangeRefCell
            {
                Col = ColNumberToLetter(maxColLetterNum),
                Row = maxRowNum,
                ColAbsolute = sample.ColAbsolute,
                RowAbsolute = sample.RowAbsolute
            });
            return topLeftRef + ":" + bottomRightRef;
        }

        /// <summary>
        /// Writes A1 notation back with $ where the flags say; e.g. column B, row 3 with only
        /// RowAbsolute set gives B$3.
        /// </summary>
        private static string FormatRef(RangeRefCell cell)
        {
            string prefixCol = cell.ColAbsolute ? "$" : string.Empty;
            string prefixRow = cell.RowAbsolute ? "$" : string.Empty;
            return prefixCol + cell.Col + prefixRow + cell.Row.ToString();
        }

        /// <summary>
        /// Reads the letters as bijective base 26: A is 1, Z is 26 and AB is 1 x 26 + 2 = 28.
        /// </summary>
        private static int ColLetterToNumber(string col)
        {
            int result = 0;
            foreach (char c in col)
            {
                result = result * 26 + (char.ToUpperInvariant(c) - 'A' + 1);
            }
            return result;
        }

        /// <summary>
        /// Inverse of ColLetterToNumber; for 28, (28 - 1) % 26 = 1 gives B, then (28 - 1) / 26 = 1
        /// gives A, so the result is AB. Zero or less gives empty text.
        /// </summary>
        private static string ColNumberToLetter(int num)
        {
            string result = string.Empty;
            while (num > 0)
            {
                int remainder = (num - 1) % 26;
                result = Convert.ToChar('A' + remainder) + result;
                num = (num - 1) / 26;
            }
            return result;
        }

        #endregion

        #region Cap / chunk helpers

        /// <summary>
        /// Row or col for a by-row or by-column argument, null for a constant one.
        /// </summary>
        private static string AxisOf(Variation variation)
        {
            if (variation.Kind == "BY_ROW")
            {
                return "row";
            }
            if (variation.Kind == "BY_COL")
            {
                return "col";
            }
            return null;
        }

        /// <summary>
        /// Symbols on the row axis cap the rows at SymbolCap, otherwise metrics on it cap them at
        /// MetricCap; with neither the full row count is returned, so ChunkAxis keeps the axis
        /// whole.
        /// </summary>
        private static int RowCapFor(string symbolAxis, string metricAxis, string dateAxis, int axisLength)
        {
            if (symbolAxis == "row")
            {
                return SymbolCap;
            }
            if (metricAxis == "row")
            {
                return MetricCap;
            }
            return axisLength;
        }

        /// <summary>
        /// Column counterpart of RowCapFor, with the same precedence of symbol over metric.
        /// </summary>
        private static int ColCapFor(string symbolAxis, string metricAxis, string dateAxis, int axisLength)
        {
            if (symbolAxis == "col")
            {
                return SymbolCap;
            }
            if (metricAxis == "col")
            {
                return MetricCap;
            }
            return axisLength;
        }

        /// <summary>
        /// Cuts sorted positions into consecutive runs of at most cap; e.g. 45 columns with cap 20
        /// give runs of 20, 20 and 5.
        /// </summary>
        private static List<List<int>> ChunkAxis(List<int> axisValues, int cap)
        {
            if (axisValues.Count <= cap)
            {
                return new List<List<int>> { new List<int>(axisValues) };
            }
            List<List<int>> chunks = new List<List<int>>();
            for (int i = 0; i < axisValues.Count; i += cap)
            {
                chunks.Add(axisValues.Skip(i).Take(cap).ToList());
            }
            return chunks;
        }

        #endregion

        #region Common helpers

        /// <summary>
        /// Sorted distinct values, used throughout to get the rows or columns a set of cells spans.
        /// </summary>
        private static List<int> UniqueSorted(IEnumerable<int> values)
        {
            return values.Distinct().OrderBy(v => v).ToList();
        }

        /// <summary>
        /// Dictionary key for a position; the comma keeps row 1, column 23 apart from row 12,
        /// column 3.
        /// </summary>
        private static string CellKey(int row, int col)
        {
            return row + "," + col;
        }

        #endregion

        #endregion
    }
}
