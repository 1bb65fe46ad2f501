// Stand-in for Excel (the host program): opening and saving workbooks as real .xlsx files through
// ClosedXML. Formulas are kept as formulas, values as values (a spilled result as the values of its
// cells), and the custom document properties as the file's custom properties.
using System;
using System.IO;
using System.Linq;
using ClosedXML.Excel;

namespace ExcelHost
{
    static class Xlsx
    {
        public static ExcelWorkbook Load(ExcelApplication app, string path)
        {
            var book = new ExcelWorkbook(app, path);
            book.SetPath(path);
            using (var file = new XLWorkbook(path))
            {
                foreach (var ws in file.Worksheets)
                {
                    var sheet = book.AddSheet(null, book.SheetList.LastOrDefault(), ws.Name);
                    foreach (var xc in ws.CellsUsed())
                    {
                        var anchor = xc.HasArrayFormula ? xc.FormulaReference.FirstAddress : null;
                        var cell = !xc.HasFormula ? new Cell { Value = Value(xc.Value) }
                            : anchor != null && !anchor.Equals(xc.Address) ? new Cell { Value = Value(xc.CachedValue), SpillOwner = new Cell() }
                            : new Cell { Formula = "=" + xc.FormulaA1, Value = Value(xc.CachedValue), Dirty = true };
                        if (cell.Formula != null || cell.Value != null)
                            sheet.Data[(xc.Address.RowNumber, xc.Address.ColumnNumber)] = cell;
                    }
                    // a spill area is saved as an array formula whose other cells hold the values
                    foreach (var xc in ws.CellsUsed(c => c.HasArrayFormula && c.FormulaReference.FirstAddress.Equals(c.Address)))
                    {
                        var anchor = sheet.Get(xc.Address.RowNumber, xc.Address.ColumnNumber);
                        var r = xc.FormulaReference;
                        var area = new Area(r.FirstAddress.RowNumber, r.FirstAddress.ColumnNumber, r.LastAddress.RowNumber, r.LastAddress.ColumnNumber);
                        anchor.Spilled = sheet.Data.Where(p => p.Value.SpillOwner != null && area.Contains(p.Key.Row, p.Key.Col)).Select(p => p.Key).ToList();
                        anchor.Spilled.ForEach(key => sheet.Data[key].SpillOwner = anchor);
                    }
                }
                book.Active = book.SheetList.FirstOrDefault();
                foreach (var property in file.CustomProperties)
                    book.Properties.Add(property.Name, false, null, property.Value);
            }
            return book;
        }

        /// <summary>
        /// Every error other than #N/A is read as #VALUE!, so #DIV/0!, #REF! and the other errors
        /// do not survive a load as they would in Excel.
        /// </summary>
        static object Value(XLCellValue value) =>
            value.IsBlank ? null
            : value.IsBoolean ? value.GetBoolean()
            : value.IsText ? (object)value.GetText()
            : value.IsError ? (value.GetError() == XLError.NoValueAvailable ? CellError.NA : CellError.Value)
            : value.GetUnifiedNumber();

        public static void Save(ExcelWorkbook book, string path)
        {
            using (var file = new XLWorkbook())
            {
                foreach (var sheet in book.SheetList)
                {
                    var ws = file.Worksheets.Add(sheet.Name);
                    foreach (var pair in sheet.Data.Where(p => p.Value.Spilled != null && p.Value.Spilled.Count > 0))
                    {
                        var keys = pair.Value.Spilled.Append(pair.Key).ToList();
                        // A spill is written as a legacy array formula over the bounding box of
                        // its cells, which Excel opens as an array formula in braces rather than
                        // as a dynamic spill.
                        ws.Range(keys.Min(k => k.Row), keys.Min(k => k.Col), keys.Max(k => k.Row), keys.Max(k => k.Col)).FormulaArrayA1 = pair.Value.Formula.Substring(1);
                    }
                    foreach (var pair in sheet.Data)
                    {
                        var xc = ws.Cell(pair.Key.Row, pair.Key.Col);
                        if (pair.Value.Formula != null && !xc.HasArrayFormula)
                            xc.FormulaA1 = pair.Value.Formula.Substring(1);
                        else if (pair.Value.Formula == null)
                            xc.Value = pair.Value.Value switch
                            {
                                null => Blank.Value,
                                double d => d,
                                bool b => b,
                                CellError e => e == CellError.NA ? XLError.NoValueAvailable : XLError.IncompatibleValue,
                                var v => A1.Text(v),
                            };
                    }
                }
                foreach (ExcelDocumentProperty p in book.Properties)
                {
                    switch (p.Value)
                    {
                        case bool b: file.CustomProperties.Add(p.Name, b); break;
                        case double d: file.CustomProperties.Add(p.Name, d); break;
                        case DateTime dt: file.CustomProperties.Add(p.Name, dt); break;
                        default: file.CustomProperties.Add(p.Name, Convert.ToString(p.Value)); break;
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                file.SaveAs(path);
            }
        }
    }
}
