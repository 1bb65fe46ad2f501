/*
 * Makes Excel recalculate the cells whose formulas call this add-in's user-defined functions, for
 * the selection, the active sheet or every worksheet of the active workbook. Each public entry
 * point narrows the target and hands a sheet and optional range to RefreshRange. That method pulls
 * matching cells lazily from FindUDFFormulaInRangeOrSheet, adds a lowercased external address for
 * each to FunctionsCommon.refreshList, and marks their union dirty. Because the search is an
 * iterator, its COM errors surface inside RefreshRange's loop and are caught there; errors are
 * logged and shown in a message box rather than rethrown.
 */
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Serilog;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using DallaTec.UI;
using Application = Microsoft.Office.Interop.Excel.Application;


namespace DallaTec.Utils
{
    internal class ExcelFunctionUpdater
    {
        /// <summary>
        /// Lazy iterator over the cells in selectedRange, or in the sheet's used range when it is
        /// null, whose formula contains a user-defined function name followed by an opening
        /// parenthesis, compared case-insensitively. A wait form shows progress per examined cell
        /// and is closed after the last one.
        /// </summary>
        private static IEnumerable<Range> FindUDFFormulaInRangeOrSheet(Worksheet worksheet, Range selectedRange)
        {
            List<string> addresses = new List<string>();
            // Iterate across all formula cells on the given sheet or range, and accumulate all cells containing the formula of interest
            Range usedRange;
            try
            {
                usedRange = (selectedRange == null) ? worksheet.UsedRange : selectedRange;
            }
            catch (System.Runtime.InteropServices.COMException ex) when (ex.HResult == ExcelException.UNSPECIFIED_1)
            {
                usedRange = null;
            }
            if (usedRange != null)
            {
                // A single cell is taken as is, since SpecialCells on one cell searches the whole
                // sheet; otherwise only formula cells are kept, and SpecialCells throws a
                // COMException when none exist, which RefreshRange catches.
                Range cells = (usedRange.Cells.Count == 1 ? usedRange : usedRange.SpecialCells(XlCellType.xlCellTypeFormulas));
                if (cells != null)
                {
                    int total = cells.Cells.Count;
                    int found = 0;
                    WaitForm.ShowWaitForm(string.Format("Searching for Artemis formulas in sheet {0} ({1} found)", worksheet.Name, found), 1, total);
                    int cnt = 0;
                    foreach (Range rng in cells)
                    {
                        cnt++;
                        WaitForm.SetProgressValueAndMessage(cnt, cnt + " of " + total, "");
                        string formula = rng.Formula as string;
                        if (!string.IsNullOrEmpty(formula))
                        {
                            string formulaToUpper = formula.ToUpper();
                            foreach (string udf in Functions.FunctionsCommon.UserDefinedFunctions)
                            {
                                // Requiring the opening parenthesis after the name means a cell is
                                // matched where the function is called, not where the bare name
                                // appears.
                                if (formulaToUpper.Contains(udf.ToUpper() + "("))
                                {
                                    found++;
                                    WaitForm.SetMessage(string.Format("Searching for Artemis formulas in sheet {0} ({1} found)", worksheet.Name, found));
                                    if (rng.HasArray)
                                    {
                                        // For an array formula, only one cell per array is returned.
                                        string arrayAddress = rng.CurrentArray.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
                                        // addresses holds only array addresses, so each array
                                        // formula is yielded once, from whichever of its cells is
                                        // met first.
                                        if (!addresses.Contains(arrayAddress))  // if array already in list, do nothing
                                        {
                                            addresses.Add(arrayAddress);
                                            yield return rng;
                                        }
                                    }
                                    else
                                    {
                                        yield return rng;
                                    }
                                }
                            }
                        }
                    }
                    WaitForm.CloseWaitForm();
                }
            }
        }

        /// <summary>
        /// The cells are dirtied in one call on their union, and only after the loop, so every key
        /// is already in refreshList by then; with no match nothing is dirtied. The filtered catch
        /// must stay before the general one, or the no-formulas case would be reported as an error.
        /// </summary>
        private static void RefreshRange(Worksheet worksheet, Range selectedRange)
        {
            Range unionRange = null;
            try
            {
                foreach (var rng in FindUDFFormulaInRangeOrSheet(worksheet, selectedRange))
                {
                    // update sync list with items needing refresh:
                    string key = rng.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1, true, Type.Missing).ToLower();
                    // Excel quotes a book and sheet name that needs it ('[book]my sheet'!$a$1)
                    // and doubles an apostrophe inside it; the key drops that quoting.
                    key = key.Replace("'!", "!").TrimStart('\'').Replace("''", "'");
                    // The cell is then joined to unionRange through Application.Union, whose
                    // interop signature takes thirty arguments, so the unused ones are
                    // Type.Missing; the first cell seeds the union because Union needs two ranges.
                    Functions.FunctionsCommon.refreshList.Add(key);

                    // Create a union range which can be marked as dirty
                    if (unionRange != null)
                        unionRange = worksheet.Application.Union(unionRange, rng,
                            Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                            Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                            Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                            Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                    else
                        unionRange = rng;
                }

                if (unionRange != null)
                {
                    // now mark that union range as dirty, triggering a full recalculation for those cells only
                    unionRange.Dirty();
                }
            }
            catch (Exception ex) when (ex.HResult == ExcelException.UNSPECIFIED_1)  // catch interop exception: "Unable to get the SpecialCells property of the Range class"
            {
                // This known SpecialCells failure is shown as information titled with the sheet
                // name, and is not logged.
                string wsName;
                if (selectedRange != null)
                {
                    wsName = selectedRange.Worksheet.Name;
                }
                else
                {
                    wsName = worksheet.Name;
                }
                MessageBox.Show(ex.Message, wsName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "RefreshRange: selectedRange: {selectedRange}; unionRange: {unionRange}",
                    selectedRange != null ? selectedRange.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1) : null,
                    unionRange != null ? unionRange.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1) : null);
                MessageBox.Show(ex.Message, "Error in RefreshRange", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Limits the selection to the sheet's used range, since cells outside it hold no formulas;
        /// when the two do not overlap, Intersect returns null and nothing is refreshed.
        /// </summary>
        public static void RefreshSelection()
        {
            Worksheet worksheet = null;
            Range selectedRange = null;
            try
            {
                Application app = (Application)ExcelDnaUtil.Application;
                if (app.ActiveWorkbook == null)
                {
                    return;
                }
                worksheet = app.ActiveSheet;
                selectedRange = app.Selection;
                Range intersectRange = app.Intersect(selectedRange, worksheet.UsedRange);
                if (intersectRange != null)
                {
                    selectedRange = intersectRange;
                }
                else
                {
                    return;
                }

                RefreshRange(worksheet, selectedRange);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "RefreshSelection: selectedRange: {selectedRange}; worksheet: {worksheet}", 
                    selectedRange != null ? selectedRange.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1) : null,
                    worksheet != null ? worksheet.Name : null);
                MessageBox.Show(ex.Message, "Error in RefreshSelection", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// A null range makes RefreshRange search the whole used range of the active sheet.
        /// </summary>
        public static void RefreshSheet()
        {
            Worksheet worksheet = null;
            try
            {
                Application app = (Application)ExcelDnaUtil.Application;
                if (app.ActiveWorkbook == null)
                {
                    return;
                }
                worksheet = app.ActiveSheet;

                RefreshRange(worksheet, null);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "RefreshSheet: worksheet: {worksheet}", worksheet != null ? worksheet.Name : null);
                MessageBox.Show(ex.Message, "Error in RefreshSheet", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Screen updating is off while each worksheet is activated and refreshed in turn; the
        /// finally block reactivates the starting sheet and turns updating back on, also after the
        /// early return when no workbook is open.
        /// </summary>
        public static void RefreshWorkbook()
        {
            Workbook wb = null;
            Application app = (Application)ExcelDnaUtil.Application;
            // Captured before the loop so the finally block can return the user to the sheet they
            // were on, a chart sheet too.
            dynamic origWorksheet = app.ActiveSheet;
            try
            {
                wb = app.ActiveWorkbook;
                if (wb == null)
                {
                    return;
                }
                app.ScreenUpdating = false;
                foreach (Worksheet worksheet in AllWorksheets(wb))
                {
                    // Switch to worksheet selection to prevent # CALC need more information; a
                    // hidden sheet cannot be activated and is refreshed where it is.
                    if (worksheet.Visible == XlSheetVisibility.xlSheetVisible)
                    {
                        worksheet.Activate();
                    }

                    RefreshRange(worksheet, null);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "RefreshWorkbook: wb: {wb}", wb != null ? wb.Name : null);
                MessageBox.Show(ex.Message, "Error in RefreshWorkbook", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                if (origWorksheet != null)
                {
                    origWorksheet.Activate();
                }
                app.ScreenUpdating = true;
            }
        }

        // Iterate all worksheets, ignoring chart sheets etc.
        private static IEnumerable<Worksheet> AllWorksheets(Workbook wb)
        {
            Sheets worksheets = wb.Worksheets;
            // Workbook.Worksheets leaves out chart sheets, and the collection is 1-based, so the
            // loop runs from 1 to Count inclusive.
            for (var idx = 1; idx <= worksheets.Count; ++idx)
            {
                Worksheet result = worksheets[idx];
                if (result != null)
                    yield return result;
            }
        }
    }
}
