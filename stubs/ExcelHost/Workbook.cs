// Stand-in for Excel (the host program): the Workbook, Sheets, Worksheet and custom document
// property objects of its object model, over sheets held in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using XlRange = Microsoft.Office.Interop.Excel.Range;

namespace ExcelHost
{
    public class ExcelWorkbook : Workbook
    {
        internal readonly ExcelApplication App;
        internal readonly List<ExcelWorksheet> SheetList = new List<ExcelWorksheet>();
        internal readonly ExcelDocumentProperties Properties = new ExcelDocumentProperties();
        internal ExcelWorksheet Active;

        internal ExcelWorkbook(ExcelApplication app, string name) { App = app; Name = FullName = name; }

        public Microsoft.Office.Interop.Excel.Application Application => App;
        public string Name { get; private set; }
        public string FullName { get; private set; }
        public object ActiveSheet => Active;
        public Sheets Sheets => new ExcelSheets(this);
        public Sheets Worksheets => new ExcelSheets(this);
        public object CustomDocumentProperties => Properties;

        public void Activate() => App.Activate(this);

        public void SaveCopyAs(object Filename = null) => Xlsx.Save(this, Path.GetFullPath(Filename.ToString()));

        internal void SaveAs(string path)
        {
            path = Path.GetFullPath(path);
            Xlsx.Save(this, path);
            SetPath(path);
        }

        internal void SetPath(string path)
        {
            FullName = path;
            Name = Path.GetFileName(path);
        }

        public void Close(object SaveChanges = null, object Filename = null, object RouteWorkbook = null)
        {
            // With SaveChanges omitted this stub closes without saving, while Excel asks the user
            // whether to save a changed workbook; only a true SaveChanges saves here, to Filename
            // or else to FullName.
            if (!ExcelApplication.Omitted(SaveChanges) && Convert.ToBoolean(SaveChanges))
                SaveAs(ExcelApplication.Omitted(Filename) ? FullName : Filename.ToString());
            App.Closed(this);
        }

        /// <summary>Adds a sheet before or after the given one (default: before the active one) and activates it.</summary>
        internal ExcelWorksheet AddSheet(ExcelWorksheet before, ExcelWorksheet after, string name = null)
        {
            for (int n = 1; name == null; n++)
                name = Find("Sheet" + n) == null ? "Sheet" + n : null;
            var sheet = new ExcelWorksheet(this, name);
            int index = after != null ? SheetList.IndexOf(after) + 1 : before != null ? SheetList.IndexOf(before) : Active != null ? SheetList.IndexOf(Active) : 0;
            SheetList.Insert(Math.Max(0, index), sheet);
            Active = sheet;
            return sheet;
        }

        internal ExcelWorksheet Find(string name) => SheetList.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>Coarse dependency tracking: any change makes every formula of the workbook dirty.</summary>
        internal void Changed()
        {
            foreach (var sheet in SheetList)
                foreach (var cell in sheet.Data.Values)
                    if (cell.Formula != null)
                        cell.Dirty = true;
        }
    }

    public class ExcelSheets : Sheets
    {
        readonly ExcelWorkbook book;
        internal ExcelSheets(ExcelWorkbook book) { this.book = book; }

        public int Count => book.SheetList.Count;
        public IEnumerator GetEnumerator() => book.SheetList.ToList().GetEnumerator();

        /// <summary>By 1-based position or by name; an unknown one throws, as in Excel.</summary>
        public object this[object Index]
        {
            get
            {
                ExcelWorksheet sheet = Index is string name ? book.Find(name)
                    : Convert.ToInt32(Index) is int i && i >= 1 && i <= book.SheetList.Count ? book.SheetList[i - 1] : null;
                return sheet ?? throw new COMException("Subscript out of range", unchecked((int)0x8002000B));
            }
        }

        public object Add(object Before = null, object After = null, object Count = null, object Type = null)
        {
            // Count and Type are ignored, so exactly one worksheet is added whatever Count says,
            // whereas Excel adds Count sheets.
            var sheet = book.AddSheet(Before as ExcelWorksheet, After as ExcelWorksheet);
            book.Activate();
            return sheet;
        }
    }

    public class ExcelWorksheet : Worksheet
    {
        static int lastId;
        internal readonly int Id = ++lastId;
        internal ExcelWorkbook Book;
        internal readonly Dictionary<(int Row, int Col), Cell> Data = new Dictionary<(int, int), Cell>();
        internal XlRange Selection;
        internal XlRange ActiveCell;

        internal ExcelWorksheet(ExcelWorkbook book, string name)
        {
            Book = book;
            Name = name;
            Selection = ActiveCell = new ExcelRange(this, new Area(1, 1, 1, 1));
        }

        public Microsoft.Office.Interop.Excel.Application Application => Book.App;
        public object Parent => Book;
        public string Name { get; set; }
        public XlRange Cells => new ExcelRange(this, new Area(1, 1, A1.MaxRow, A1.MaxCol));

        /// <summary>The bounding box of the used cells; A1 on an empty sheet.</summary>
        public XlRange UsedRange
        {
            get
            {
                if (Data.Count == 0)
                    return new ExcelRange(this, new Area(1, 1, 1, 1));
                var keys = Data.Keys;
                return new ExcelRange(this, new Area(keys.Min(k => k.Row), keys.Min(k => k.Col), keys.Max(k => k.Row), keys.Max(k => k.Col)));
            }
        }

        /// <summary>Range["A1"], Range["A1:C3"], Range["A1", "C3"] or Range[cell1, cell2].</summary>
        public XlRange get_Range(object Cell1, object Cell2 = null)
        {
            var first = Resolve(Cell1);
            if (ExcelApplication.Omitted(Cell2))
                return first;
            var last = Resolve(Cell2);
            var a = first.Areas[0];
            var b = last.Areas[0];
            return new ExcelRange(this, new Area(Math.Min(a.R1, b.R1), Math.Min(a.C1, b.C1), Math.Max(a.R2, b.R2), Math.Max(a.C2, b.C2)));
        }

        ExcelRange Resolve(object cell)
        {
            if (cell is ExcelRange range)
                return range;
            string reference = A1.SplitSheet(cell?.ToString() ?? "", out string sheetName);
            var sheet = sheetName == null ? this : Book.Find(sheetName);
            var areas = new List<Area>();
            foreach (var part in reference.Split(','))
                areas.Add(sheet != null && A1.TryParseArea(part, out Area area) ? area : throw new COMException("Exception from HRESULT: 0x800A03EC", unchecked((int)0x800A03EC)));
            return new ExcelRange(sheet, areas);
        }

        /// <summary>For late-bound calls: sheet.Range["A1"].</summary>
        public RangeIndexer Range => new RangeIndexer(this);

        public class RangeIndexer
        {
            readonly ExcelWorksheet sheet;
            internal RangeIndexer(ExcelWorksheet sheet) { this.sheet = sheet; }
            public XlRange this[object Cell1] => sheet.get_Range(Cell1);
            public XlRange this[object Cell1, object Cell2] => sheet.get_Range(Cell1, Cell2);
        }

        /// <summary>A hidden sheet (the "hide" command) answers xlSheetHidden (0) and, as in Excel, cannot be activated.</summary>
        internal bool Hidden;
        public XlSheetVisibility Visible => Hidden ? 0 : XlSheetVisibility.xlSheetVisible;

        public void Activate()
        {
            if (Hidden)
                throw new COMException("Activate method of Worksheet class failed", unchecked((int)0x800A03EC));
            Book.Active = this;
            Book.Activate();
        }

        public void Calculate() => Calc.Evaluate(Data.Where(p => p.Value.Formula != null).Select(p => (this, p.Key.Row, p.Key.Col)).ToList());

        public void Delete()
        {
            // Excel refuses to delete a workbook's last visible sheet and can ask before deleting.
            // This stub removes any sheet, even the last one, and then leaves Active null.
            int index = Book.SheetList.IndexOf(this);
            Book.SheetList.Remove(this);
            if (Book.Active == this)
                Book.Active = Book.SheetList.Count == 0 ? null : Book.SheetList[Math.Min(index, Book.SheetList.Count - 1)];
        }

        /// <summary>Copies the sheet before or after a sheet of any open workbook, which becomes active with the copy.</summary>
        public void Copy(object Before = null, object After = null)
        {
            // When Before and After are both omitted, Excel copies the sheet into a new workbook;
            // this stub has no such case and needs one of them to be a worksheet.
            var target = (ExcelWorksheet)(ExcelApplication.Omitted(After) ? Before : After);
            var book = target.Book;
            string name = Name;
            for (int n = 2; book.Find(name) != null; n++)
                name = $"{Name} ({n})";
            var copy = book.AddSheet(ExcelApplication.Omitted(After) ? target : null, ExcelApplication.Omitted(After) ? null : target, name);
            foreach (var pair in Data)
                copy.Data[pair.Key] = new Cell { Formula = pair.Value.Formula, Value = pair.Value.Value, Dirty = pair.Value.Formula != null };
            foreach (var pair in Data.Where(p => p.Value.Spilled != null))
            {
                var anchor = copy.Data[pair.Key];
                anchor.Spilled = pair.Value.Spilled.ToList();
                foreach (var key in anchor.Spilled)
                    copy.Data[key].SpillOwner = anchor;
            }
            book.Activate();
        }

        internal Cell Get(int row, int col) => Data.TryGetValue((row, col), out var cell) ? cell : null;

        /// <summary>
        /// Sets a cell as typed: text starting with "=" is a formula, a number (also as text) is a
        /// number, TRUE/FALSE a bool, null or "" clears the cell.
        /// </summary>
        internal void Set(int row, int col, object value)
        {
            var old = Get(row, col);
            if (old != null)
                Calc.ClearSpill(this, old);
            Data.Remove((row, col));
            var cell = new Cell();
            switch (value)
            {
                case null: case ExcelDna.Integration.ExcelEmpty _: case ExcelDna.Integration.ExcelMissing _: case DBNull _:
                    cell = null; break;
                case string s when s.Length == 0:
                    cell = null; break;
                case string s when s.StartsWith("=") && s.Length > 1:
                    cell.Formula = s; cell.Dirty = true; break;
                case string s when A1.TryParseNumber(s, out double d):
                    cell.Value = d; break;
                case string s when s.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || s.Equals("FALSE", StringComparison.OrdinalIgnoreCase):
                    cell.Value = s.Equals("TRUE", StringComparison.OrdinalIgnoreCase); break;
                case bool _: case string _: case CellError _:
                    cell.Value = value; break;
                case DateTime dt:
                    cell.Value = dt.ToOADate(); break;
                default:
                    cell.Value = value is IConvertible ? Convert.ToDouble(value) : (object)value.ToString(); break;
            }
            if (cell != null)
                Data[(row, col)] = cell;
            Book.Changed();
        }
    }

    public class ExcelDocumentProperties : DocumentProperties
    {
        readonly List<ExcelDocumentProperty> list = new List<ExcelDocumentProperty>();

        public IEnumerator GetEnumerator() => list.ToList().GetEnumerator();

        public DocumentProperty Add(string Name, bool LinkToContent, object Type = null, object Value = null, object LinkSource = null)
        {
            var property = new ExcelDocumentProperty { Name = Name, Value = Value };
            // A name that already exists replaces the old property here, whereas Excel's Add fails
            // on a duplicate name.
            list.RemoveAll(p => p.Name == Name);
            list.Add(property);
            return property;
        }
    }

    public class ExcelDocumentProperty : DocumentProperty
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }
}
