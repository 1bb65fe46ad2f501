// Stand-in for Excel (the host program): the Application and Workbooks objects of its object
// model, implementing the add-in's interop interfaces with public members (the add-in also calls
// them late-bound, by Excel's member and parameter names).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Excel;
using XlRange = Microsoft.Office.Interop.Excel.Range;

namespace ExcelHost
{
    public class ExcelApplication : Microsoft.Office.Interop.Excel.Application
    {
        internal readonly List<ExcelWorkbook> Books = new List<ExcelWorkbook>();
        internal ExcelWorkbook Active;
        int bookNumber;

        public ExcelApplication(IntPtr hwnd)
        {
            Hwnd = hwnd.ToInt32();
            Workbooks = new ExcelWorkbooks(this);
        }

        internal static bool Omitted(object value) => value == null || value is Missing;

        public event AppEvents_NewWorkbookEventHandler NewWorkbook;
        public event AppEvents_WorkbookOpenEventHandler WorkbookOpen;
        public event AppEvents_WorkbookActivateEventHandler WorkbookActivate;

        internal ExcelWorksheet ActiveWorksheet => Active?.Active;
        public object ActiveSheet => ActiveWorksheet;
        public Workbook ActiveWorkbook => Active;
        public XlRange ActiveCell => ActiveWorksheet?.ActiveCell;
        public object Selection => ActiveWorksheet?.Selection;
        public Workbooks Workbooks { get; }
        public bool ScreenUpdating { get; set; } = true;
        public bool DisplayAlerts { get; set; } = true;
        public bool Interactive { get; set; } = true;
        public XlCalculation Calculation { get; set; } = XlCalculation.xlCalculationAutomatic;
        public object CutCopyMode { get; set; } = false;
        public int Hwnd { get; }
        public object HinstancePtr => Marshal.GetHINSTANCE(typeof(ExcelApplication).Module);

        /// <summary>Type 8 asks for a cell reference and answers its Range, or false when cancelled.</summary>
        public object InputBox(string Prompt, object Title = null, object Default = null, object Left = null, object Top = null, object HelpFile = null, object HelpContextID = null, object Type = null)
        {
            string answer = Microsoft.VisualBasic.Interaction.InputBox(Prompt, Omitted(Title) ? "Input" : Title.ToString(), Omitted(Default) ? "" : Default.ToString());
            if (string.IsNullOrEmpty(answer))
                return false;
            // Any Type other than 8 gives the typed text here, unlike Excel, which converts the
            // answer for types such as 1 (number) or 4 (logical). Left, Top, HelpFile and
            // HelpContextID are ignored.
            if (Omitted(Type) || Convert.ToInt32(Type) != 8)
                return answer;
            try { return ActiveWorksheet.get_Range(answer.TrimStart('=')); }
            catch (COMException) { return false; }
        }

        /// <summary>
        /// Only Arg1 and Arg2 are intersected here; Arg3 to Arg30 are ignored, unlike Excel, which
        /// intersects every range given.
        /// </summary>
        public XlRange Intersect(XlRange Arg1, XlRange Arg2, object Arg3 = null, object Arg4 = null, object Arg5 = null, object Arg6 = null, object Arg7 = null, object Arg8 = null, object Arg9 = null, object Arg10 = null, object Arg11 = null, object Arg12 = null, object Arg13 = null, object Arg14 = null, object Arg15 = null, object Arg16 = null, object Arg17 = null, object Arg18 = null, object Arg19 = null, object Arg20 = null, object Arg21 = null, object Arg22 = null, object Arg23 = null, object Arg24 = null, object Arg25 = null, object Arg26 = null, object Arg27 = null, object Arg28 = null, object Arg29 = null, object Arg30 = null)
        {
            var a = (ExcelRange)Arg1;
            var areas = new List<Area>();
            foreach (var x in a.Areas)
                foreach (var y in ((ExcelRange)Arg2).Areas)
                    if (Math.Max(x.R1, y.R1) <= Math.Min(x.R2, y.R2) && Math.Max(x.C1, y.C1) <= Math.Min(x.C2, y.C2))
                        areas.Add(new Area(Math.Max(x.R1, y.R1), Math.Max(x.C1, y.C1), Math.Min(x.R2, y.R2), Math.Min(x.C2, y.C2)));
            return areas.Count == 0 ? null : new ExcelRange(a.Sheet, areas);
        }

        /// <summary>
        /// Only Arg1 and Arg2 are joined here; Arg3 to Arg30 are ignored, unlike Excel, which joins
        /// every range given.
        /// </summary>
        public XlRange Union(XlRange Arg1, XlRange Arg2, object Arg3 = null, object Arg4 = null, object Arg5 = null, object Arg6 = null, object Arg7 = null, object Arg8 = null, object Arg9 = null, object Arg10 = null, object Arg11 = null, object Arg12 = null, object Arg13 = null, object Arg14 = null, object Arg15 = null, object Arg16 = null, object Arg17 = null, object Arg18 = null, object Arg19 = null, object Arg20 = null, object Arg21 = null, object Arg22 = null, object Arg23 = null, object Arg24 = null, object Arg25 = null, object Arg26 = null, object Arg27 = null, object Arg28 = null, object Arg29 = null, object Arg30 = null)
        {
            var a = (ExcelRange)Arg1;
            return new ExcelRange(a.Sheet, a.Areas.Concat(((ExcelRange)Arg2).Areas));
        }

        internal ExcelWorkbook AddWorkbook()
        {
            var book = new ExcelWorkbook(this, "Book" + ++bookNumber);
            book.AddSheet(null, null);
            Books.Add(book);
            Activate(book, raise: false);
            NewWorkbook?.Invoke(book);
            WorkbookActivate?.Invoke(book);
            return book;
        }

        internal ExcelWorkbook Opened(ExcelWorkbook book)
        {
            Books.Add(book);
            Activate(book, raise: false);
            WorkbookOpen?.Invoke(book);
            WorkbookActivate?.Invoke(book);
            return book;
        }

        /// <summary>Makes the book active; Excel raises WorkbookActivate when the active book changes.</summary>
        internal void Activate(ExcelWorkbook book, bool raise = true)
        {
            if (Active == book)
                return;
            Active = book;
            Books.Remove(book);
            Books.Add(book);   // the list keeps the order of activation: the last is the active one
            if (raise)
                WorkbookActivate?.Invoke(book);
        }

        internal void Closed(ExcelWorkbook book)
        {
            Books.Remove(book);
            if (Active != book)
                return;
            Active = null;
            if (Books.Count > 0)
                Activate(Books[Books.Count - 1]);
        }
    }

    public class ExcelWorkbooks : Workbooks, IEnumerable
    {
        readonly ExcelApplication app;
        internal ExcelWorkbooks(ExcelApplication app) { this.app = app; }

        public int Count => app.Books.Count;
        public IEnumerator GetEnumerator() => app.Books.ToList().GetEnumerator();
        /// <summary>
        /// Template is ignored here, unlike Excel, which creates the new book from the given
        /// template.
        /// </summary>
        public Workbook Add(object Template = null) => app.AddWorkbook();

        /// <summary>Opens an .xlsx file, or an http(s) URL after downloading it to a temporary file.</summary>
        public Workbook Open(string Filename, object UpdateLinks = null, object ReadOnly = null, object Format = null, object Password = null, object WriteResPassword = null, object IgnoreReadOnlyRecommended = null, object Origin = null, object Delimiter = null, object Editable = null, object Notify = null, object Converter = null, object AddToMru = null, object Local = null, object CorruptLoad = null)
        {
            string path = Filename;
            if (Filename.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || Filename.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                string folder = Path.Combine(Path.GetTempPath(), "ExcelHost-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                path = Path.Combine(folder, Path.GetFileName(new Uri(Filename).LocalPath));
                using (var client = new WebClient())
                {
                    try { client.DownloadFile(Filename, path); }
                    catch (WebException ex) { throw new COMException($"Sorry, we couldn't open '{Filename}'. {ex.Message}"); }
                }
            }
            path = Path.GetFullPath(path);
            var open = app.Books.FirstOrDefault(b => string.Equals(b.FullName, path, StringComparison.OrdinalIgnoreCase));
            if (open != null)
            {
                app.Activate(open);
                return open;
            }
            if (!File.Exists(path))
                throw new COMException($"Sorry, we couldn't find {path}. Is it possible it was moved, renamed or deleted?");
            return app.Opened(Xlsx.Load(app, path));
        }
    }
}
