using DallaTec.Functions;
using DallaTec.Helpers;
using DallaTec.UI;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using System.Windows.Forms;
using System.IO;
using System.Runtime.Caching;
using Serilog;
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Office.Core;
using Application = Microsoft.Office.Interop.Excel.Application;

namespace DallaTec.Utils
{
	class ExcelUtils
	{
		#region Symbols & Metrics

		/// <summary>
		/// Returns Symbols and Metrics lists from multiple Excel argument types (string, array)
		/// </summary>
		/// <param name="symbols"></param>
		/// <param name="metrics"></param>
		/// <returns></returns>
		public static SymbolsMetricsLists GetSymbolsMetricsLists(object symbols, object metrics)
		{
			// handle the case 1 or more symbols
			List<string> symbolsListArray = new List<string>();
			List<string>
				symbolsList = new List<string>();
			Array symbolsArray = symbols as Array;
			// Array arguments come from ranges or array constants. Null, empty and ExcelEmpty
			// items are skipped, so blank cells add nothing, while a single scalar is always added
			// as text.
			if (symbolsArray != null)
			{
				// Multi-dimensional arrays enumerate row by row, which fixes the order of the
				// resulting list.
				foreach (var symbol in symbolsArray)
				{
					if (symbol != null && !String.IsNullOrEmpty(symbol.ToString()) && (symbol != ExcelEmpty.Value))
					{
						symbolsListArray.Add(symbol.ToString());
					}
				}
			}
			else
			{
				symbolsListArray.Add(symbols.ToString());
			}

			foreach (var symbol in symbolsListArray)
			{
				symbolsList.Add(symbol);
			}

			// handle the case 1 or more metrics
			List<string> metricsList = new List<string>();
			Array metricsArray = metrics as Array;
			if (metricsArray != null)
			{
				foreach (var metric in metricsArray)
				{
					if (metric != null && !String.IsNullOrEmpty(metric.ToString()) && (metric != ExcelEmpty.Value))
					{
						metricsList.Add(metric.ToString());
					}
				}
			}
			else
			{
				metricsList.Add(metrics.ToString());
			}

			return new SymbolsMetricsLists
			{
				symbols = symbolsList,
				metrics = metricsList
			};
		}

		/// <summary>
		/// Transforms a string or an array of strings into a string
		/// </summary>
		/// <param name="symbols"></param>
		/// <returns></returns>
		public static string ObjectArrayToString(object symbols)
		{
			List<string> strList = new List<string>();
			Array array = symbols as Array;
			if (array != null)
			{
				foreach (var a in array)
				{
					if (a != null && !String.IsNullOrEmpty(a.ToString()) && (a != ExcelEmpty.Value))
					{
						strList.Add(a.ToString());
					}
				}
			}
			else
			{
				strList.Add(symbols.ToString());
			}

			// For example, {"BTC","ETH"} becomes "BTC,ETH", and blank items leave no empty
			// entries.
			return String.Join(",", strList);
		}
		#endregion

		/// <summary>
		/// Returns the current assembly version as a string
		/// </summary>
		/// <returns></returns>
		public static string GetAssemblyVersion()
		{
			AssemblyName assemblyName = new AssemblyName(Assembly.GetExecutingAssembly().FullName);
			return assemblyName.Version.ToString(3);
		}

		/// <summary>
		/// Returns the current assembly path
		/// </summary>
		/// <returns></returns>
		public static string GetAssemblyPath()
		{
			AssemblyName assemblyName = new AssemblyName(Assembly.GetExecutingAssembly().FullName);
			return Path.Combine(Path.GetDirectoryName(ExcelDnaUtil.XllPath), assemblyName.Name + ".dll");
		}

		/// <summary>
		/// Returns 64 or 32 for the Excel installation type
		/// </summary>
		/// <returns></returns>
		public static int GetExcelBitness()
		{
			var xlApp = (Application)ExcelDnaUtil.Application;
			// An 8-byte window handle pointer means a 64-bit process.
			return Marshal.SizeOf(xlApp.HinstancePtr) == 8 ? 64 : 32;
		}

		/// <summary>
		/// Inserts a template
		/// </summary>
		/// <param name="fileId"></param>
		public static void InsertTemplate(string fileId)
		{
			var xlApp = (Application)ExcelDnaUtil.Application;
			Workbook xlBook = null;
			string url = "";

			try
			{
				var thisWorkbook = xlApp.ActiveWorkbook;
				if (thisWorkbook == null) return;

				// The first three characters of fileId are dropped, so "abc123" becomes
				// "VSTO123.xlsx". A fileId shorter than three characters throws, and the catch
				// below reports it.
				string templateFileName = $"VSTO{fileId.Substring(3)}.xlsx";
				url = $"{API.GetApiUrlTemplatesPath(null)}{templateFileName}";

				xlApp.ScreenUpdating = false;

				xlBook = xlApp.Workbooks.Open(url,
					UpdateLinks: false,
					ReadOnly: true
				);

				// Only single-sheet templates are copied, and the sheet is placed after the last
				// sheet of the active workbook.
				if (xlBook.Worksheets.Count == 1)
				{
					xlBook.Worksheets[1].Copy(After: thisWorkbook.Worksheets[thisWorkbook.Worksheets.Count]);
					xlBook.Close(SaveChanges: false);
					xlBook = null;
				}
			}
			catch (Exception ex)
			{
				// A template that failed to copy is not left open.
				xlBook?.Close(SaveChanges: false);
				Log.Error(ex, "InsertTemplate: fileId: {fileId}; url: {url}", fileId, url);
				MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			finally
			{
				// ScreenUpdating is restored on every path, including the early return when no
				// workbook is active.
				xlApp.ScreenUpdating = true;
			}
		}

		/// <summary>
		/// Inserts a sample formula with default values
		/// </summary>
		/// <param name="formulaToInsert"></param>
		public static void InsertSampleFormula(string formulaToInsert = null)
		{
			string formula = "";
			try
			{
				var xlApp = (Application)ExcelDnaUtil.Application;
				if (xlApp.ActiveWorkbook == null)
				{
					return;
				}

				dynamic rng = xlApp.ActiveCell;
				if (!string.IsNullOrEmpty(formulaToInsert))
				{
					// formulaToInsert has the form "A1=FUNC(...)": the text before the first '='
					// is the target address and the text after it becomes the formula.
					string[] target = formulaToInsert.Split(new[] { '=' }, 2);
					formula = "=" + target[1];

					rng = (xlApp.ActiveSheet as Worksheet).get_Range(target[0]);
					// Formula2 is used where dynamic arrays exist so that array results spill
					// instead of being implicitly intersected.
					if (AddIn.isDynamicArraysSupported)
					{
						rng.Formula2 = formula;
					}
					else
					{
						rng.Formula = formula;
					}

					return;
				}

				// The sample block is 2 rows by 3 columns starting at the active cell: a header
				// row, then TODAY() and the two sample formulas.
				dynamic rngMatrix = xlApp.ActiveCell.get_Resize(2, 3);

				formula =
					string.Format("={0}(\"ETH\",\"PRICE\")",
					FunctionsCommon.UserDefinedFunctions[0]);

				string formula2 =
					string.Format("={0}(\"ETH\",\"PRICE\",TODAY()-7,TODAY(),\"DESC\")",
					FunctionsCommon.UserDefinedFunctions[1]);

				object[,] arr = new object[2, 3] {
					{"", "ETH Price Today", "ETH Price Last 7 Days" },
					{"=TODAY()", formula, formula2 },
				};

				if (AddIn.isDynamicArraysSupported)
				{
					rngMatrix.Formula2 = arr;
				}
				else
				{
					rngMatrix.Formula = arr;
				}

				var rngTarget = xlApp.ActiveCell.get_Offset(2, 0);
				// The cell below the block gets the date above it minus one and is then filled
				// down 7 rows, listing dates counting back from yesterday. For example, with A1
				// active, A2 holds TODAY(), A3 holds "=A2-1", and the fill runs through A9.
				rngTarget.Formula = "=" + rngTarget.get_Offset(-1, 0).get_Address(false, false) + "-1";

				var rngAutoFill = rngTarget.get_Resize(7, 1);
				rngTarget.AutoFill(rngAutoFill, XlAutoFillType.xlFillDefault);
				rngTarget.Columns.AutoFit();
			}
			catch (Exception ex)
			{
				Log.Error(ex, "InsertSampleFormula: formulaToInsert: {formulaToInsert}; formula: {formula}", formulaToInsert, formula);
				MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// Check inception / launch date and basic format validation
		/// </summary>
		/// <param name="date"></param>
		/// <returns></returns>
		public static ValidationResponse ParseDate(object date)
		{
			// Null, empty text and missing arguments return null, which means no date was given
			// rather than an invalid one.
			if (date == null || String.IsNullOrEmpty(date.ToString()) || date is ExcelMissing)
			{
				return null;
			}
			else if (!String.IsNullOrEmpty(date.ToString()))
			{
				string value = date.ToString();
				// Strings must match yyyy-MM-dd exactly and are returned unchanged.
				if (date is string)
				{
					if (DateTime.TryParseExact(date.ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
					{
						value = date.ToString();
					}
					else
					{
						return new ValidationResponse
						{
							Valid = false,
							Value = "Invalid date format! Use 'YYYY-MM-DD'."
						};
					}
				}
				else if (int.TryParse(value, out _))
				{
					value = DateTime.FromOADate(Convert.ToDouble(date)).ToString("yyyy-MM-dd");
				}
				else
				{
					return new ValidationResponse
					{
						Valid = false,
						Value = "Invalid date!"
					};
				}

				return new ValidationResponse
				{
					Valid = true,
					Value = value
				};
			}

			return null;
		}

		/// <summary>
		/// Returns true if it is a per user installation
		/// </summary>
		/// <returns></returns>
		public static bool IsPerUserInstall()
		{
			// The key is opened writable. Only the presence of the value name decides the result,
			// not its data.
			using var subkeyPermissions = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\DallaTec", true);
			if (subkeyPermissions != null)
			{
				return subkeyPermissions.GetValueNames().Contains("PerUserInstall");
			}

			return false;
		}

		/// <summary>
		/// Tells if a worksheet is active or not
		/// </summary>
		/// <returns></returns>
		public static bool IsWorksheetActive()
		{
			try
			{
				Application app = (Application)ExcelDnaUtil.Application;
				if (app.ActiveSheet == null)
				{
					return false;
				}

				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Tells if a worksheet exists
		/// </summary>
		/// <returns></returns>
		public static bool WorksheetExists(string sheetName)
		{
			try
			{
				Application app = (Application)ExcelDnaUtil.Application;
				if (app.ActiveWorkbook == null)
				{
					return false;
				}

				// Looking up an unknown sheet name throws, and that exception is the "not found"
				// answer.
				Worksheet foundSheet = app.ActiveWorkbook.Sheets[sheetName];
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Returns the cell reference from which a formula is called
		/// </summary>
		/// <returns></returns>
		public static string CallingCellReference()
		{
			ExcelReference caller = (ExcelReference)XlCall.Excel(XlCall.xlfCaller);
			// xlfCaller gives zero-based indices while ADDRESS takes 1-based row and column. The
			// result is absolute A1 text for the caller's first cell.
			return (string)XlCall.Excel(XlCall.xlfAddress, 1 + caller.RowFirst, 1 + caller.ColumnFirst);
		}

		/// <summary>
		/// Returns the calling range
		/// </summary>
		/// <returns></returns>
		public static Range CallingRange()
		{
			ExcelReference caller = (ExcelReference)XlCall.Excel(XlCall.xlfCaller);
			string cellAddress = (string)XlCall.Excel(XlCall.xlfAddress, 1 + caller.RowFirst, 1 + caller.ColumnFirst, 1, true, XlCall.Excel(XlCall.xlSheetNm, caller));

			Application app = (Application)ExcelDnaUtil.Application;
			// The address carries the caller's book and sheet, so it resolves on the caller's sheet
			// whichever sheet is active.
			return ((dynamic)app).Range[cellAddress];
		}

		/// <summary>
		/// Returns the option name for the Excel version
		/// </summary>
		/// <param name="includeExcelBitness"></param>
		/// <returns></returns>
		public static string GetExcelVersionName(bool includeExcelBitness)
		{
			string result;

			int i = Convert.ToInt32(ExcelDnaUtil.ExcelVersion);

			switch (i)
			{
				// Version 16 covers several releases, so they cannot be told apart here.
				case 16:
					result = "Excel 2016 or 2019 or 365";
					break;
				case 15:
					result = "Excel 2013";
					break;
				case 14:
					result = "Excel 2010";
					break;
				case 12:
					result = "Excel 2007";
					break;
				case 11:
					result = "Excel 2003";
					break;
				default:
					result = (i < 11) ? "Excel < 2003" : "Excel > 2019";
					break;
			}

			if (includeExcelBitness)
			{
				return result + " " + GetExcelBitnessInfo();
			}

			return result;
		}

		/// <summary>
		/// Returns 32-bit or 64-bit depending on the installation
		/// </summary>
		/// <returns></returns>
		static private string GetExcelBitnessInfo()
		{
			// The add-in runs inside the spreadsheet's process, so the bitness of this process is
			// the spreadsheet's bitness.
			if (!Environment.Is64BitProcess)
			{
				return "32-bit";
			}

			return "64-bit";
		}

		/// <summary>
		/// Returns true if dynamic arrays are supported
		/// </summary>
		/// <returns></returns>
		public static bool IsDynamicArraysSupported()
		{
			try
			{
				// The call only succeeds on versions that accept this function number with the
				// spill arguments; any exception, whatever its cause, is read as no dynamic array
				// support.
				XlCall.Excel(
					614,
					new object[] { 1 }, // an array to spill down
					new object[] { true } // ask for the array to spill
				);
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Compatible MAC export
		/// </summary>
		public static void ExportForJS()
		{
			var xlApp = (Application)ExcelDnaUtil.Application;
			Workbook newWorkbook = null;

			try
			{
				var thisWorkbook = xlApp.ActiveWorkbook;
				if (thisWorkbook == null) return;

				xlApp.ScreenUpdating = false;
				xlApp.DisplayAlerts = false;

				var name = Path.GetFileNameWithoutExtension(thisWorkbook.Name);
				var extension = Path.GetExtension(thisWorkbook.Name);
				var newFilePath = Path.Combine(Path.GetDirectoryName(thisWorkbook.FullName), name) + "_JS" + extension;

				// Only the saved copy is edited, and the active workbook is left unchanged.
				// Because DisplayAlerts is off, an existing file with the same name is overwritten
				// without a prompt. For example, "Book.xlsx" yields "Book_JS.xlsx" in the same
				// folder.
				thisWorkbook.SaveCopyAs(newFilePath);
				newWorkbook = xlApp.Workbooks.Open(newFilePath);

				var waitMessage = $"Searching for Artemis formulas...";
				int itemsCount = newWorkbook.Worksheets.Count;
				WaitForm.ShowWaitForm(waitMessage, 1, itemsCount);

				int itemNo = 0;
				var xlUsesNewDynamicArrays = AddIn.isDynamicArraysSupported ? 1 : 0;

				foreach (Worksheet worksheet in newWorkbook.Worksheets)
				{
					itemNo++;
					WaitForm.SetProgressValueAndMessage(itemNo, itemNo.ToString() + " of " + itemsCount.ToString(), "");

					// One Replace runs per function name per sheet, so the cost grows with sheets
					// times names.
					foreach (string fn in FunctionsCommon.UserDefinedFunctions)
					{
						dynamic c = worksheet.Cells;
						// Each function name gets the "_xldudf_" prefix, which ImportFromJS strips
						// again. The match is partial and case-insensitive, so any cell text
						// containing the name followed by "(" is rewritten, including longer names
						// that end with it.
						c.Replace(
							What: fn + "(",
							Replacement: "_xldudf_" + fn + "(",
							LookAt: XlLookAt.xlPart,
							SearchOrder: XlSearchOrder.xlByRows,
							MatchCase: false,
							SearchFormat: false,
							ReplaceFormat: false,
							FormulaVersion: xlUsesNewDynamicArrays
						);
					}
				}

				// Saving on close writes the replaced formulas into the copy.
				newWorkbook.Close(SaveChanges: true);
				newWorkbook = null;

				WaitForm.CloseWaitForm();

				xlApp.ScreenUpdating = true;
				xlApp.DisplayAlerts = true;

				// target the new created file
				MessageBox.Show("A MAC compatible Excel file was created here: " + newFilePath, "Artemis", MessageBoxButtons.OK, MessageBoxIcon.Information);
				Process.Start("explorer.exe", "/select," + newFilePath);
			}
			catch (Exception ex)
			{
				Log.Error(ex, "ExportForJS");
				// A copy left half edited is closed without saving, so it does not stay open.
				newWorkbook?.Close(SaveChanges: false);
				MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			finally
			{
				// The finally block repeats the cleanup so the wait form and the application flags
				// are restored even when a step throws.
				WaitForm.CloseWaitForm();
				xlApp.ScreenUpdating = true;
				xlApp.DisplayAlerts = true;
			}
		}

		/// <summary>
		/// MAC compatible import
		/// </summary>
		public static void ImportFromJS()
		{
			var xlApp = (Application)ExcelDnaUtil.Application;
			try
			{
				var thisWorkbook = xlApp.ActiveWorkbook;
				if (thisWorkbook == null) return;

				xlApp.ScreenUpdating = false;
				xlApp.DisplayAlerts = false;

				var waitMessage = $"Searching for Artemis formulas...";
				int itemsCount = thisWorkbook.Worksheets.Count;
				WaitForm.ShowWaitForm(waitMessage, 1, itemsCount);

				int itemNo = 0;
				var xlUsesNewDynamicArrays = AddIn.isDynamicArraysSupported ? 1 : 0;

				foreach (Worksheet worksheet in thisWorkbook.Worksheets)
				{
					itemNo++;
					WaitForm.SetProgressValueAndMessage(itemNo, itemNo.ToString() + " of " + itemsCount.ToString(), "");

					foreach (string fn in FunctionsCommon.UserDefinedFunctions)
					{
						dynamic c = worksheet.Cells;
						// This reverses the export replacement and uses the same partial,
						// case-insensitive matching.
						c.Replace(
							What: "_xldudf_" + fn + "(",
							Replacement: fn + "(",
							LookAt: XlLookAt.xlPart,
							SearchOrder: XlSearchOrder.xlByRows,
							MatchCase: false,
							SearchFormat: false,
							ReplaceFormat: false,
							FormulaVersion: xlUsesNewDynamicArrays
						);
					}
				}

				WaitForm.CloseWaitForm();

				xlApp.ScreenUpdating = true;
				xlApp.DisplayAlerts = true;
			}
			catch (Exception ex)
			{
				Log.Error(ex, "ImportFromJS");
				MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			finally
			{
				WaitForm.CloseWaitForm();
				xlApp.ScreenUpdating = true;
				xlApp.DisplayAlerts = true;
			}
		}

		/// <summary>
		/// Used for compatible MAC export and import
		/// </summary>
		/// <param name="property"></param>
		/// <returns></returns>
		static object GetActiveWorkbookDocumentProperty(string property)
		{
			var xlApp = (Application)ExcelDnaUtil.Application;
			try
			{
				var thisWorkbook = xlApp.ActiveWorkbook;
				if (thisWorkbook == null) return null;

				// This is a linear, case-sensitive scan by name. Null is returned both when the
				// property is absent and after an error has been reported.
				foreach (DocumentProperty docProperty in (DocumentProperties)thisWorkbook.CustomDocumentProperties)
				{
					if (docProperty.Name == property)
					{
						return docProperty.Value;
					}
				}

				return null;
			}
			catch (Exception ex)
			{
				Log.Error(ex, "GetActiveWorkbookDocumentProperty");
				MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}

			return null;
		}

		/// <summary>
		/// Used for compatible MAC export and import
		/// </summary>
		/// <param name="property"></param>
		static void SetActiveWorkbookDocumentProperty(string property, object value)
		{
			var xlApp = (Application)ExcelDnaUtil.Application;
			try
			{
				var thisWorkbook = xlApp.ActiveWorkbook;
				if (thisWorkbook == null) return;

				DocumentProperties customDocProperties = (DocumentProperties)thisWorkbook.CustomDocumentProperties;
				foreach (DocumentProperty docProperty in customDocProperties)
				{
					if (docProperty.Name == property)
					{
						docProperty.Value = value;
						return;
					}
				}

				// A property that is not found is added with string type, so value is expected to
				// be a string.
				customDocProperties.Add(property, false, MsoDocProperties.msoPropertyTypeString, value);
			}
			catch (Exception ex)
			{
				Log.Error(ex, "SetActiveWorkbookDocumentProperty");
				MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// Used for compatible MAC export and import
		/// </summary>
		private const string ADDINTYPECUSTOMPROPERTY = "ArtemisAddinType";

		public static void ProcessAddinTypeCustomProperty()
		{
			try
			{
				// check the add-in type
				var fileType = GetActiveWorkbookDocumentProperty(ADDINTYPECUSTOMPROPERTY);
				// A workbook without the property is treated as native and tagged "VSTO", and no
				// conversion runs.
				if (fileType == null)
				{
					// set the add-in type to VSTO
					SetActiveWorkbookDocumentProperty(ADDINTYPECUSTOMPROPERTY, "VSTO");
					return;
				}

				// run the converstion from JS only for JS files
				if (fileType.ToString() == "JS")
				{
					Log.Information("JS file -> run the formulas conversion");
					ImportFromJS();
				}

				// restore the add-in type to VSTO in all cases
				if (fileType.ToString() != "VSTO")
				{
					SetActiveWorkbookDocumentProperty(ADDINTYPECUSTOMPROPERTY, "VSTO");
				}
			}
			catch (Exception ex)
			{
				Log.Error(ex, "ProcessAddinTypeCustomProperty");
				MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// Tells if Excel is in edit mode or not
		/// </summary>
		/// <returns></returns>
		public static bool IsExcelInEditMode()
		{
			var xlApp = (Application)ExcelDnaUtil.Application;
			// When Interactive is already false the probe is skipped and false is returned,
			// leaving that state untouched.
			if (!xlApp.Interactive)
			{
				return false;
			}

			try
			{
				// Setting Interactive throws while a cell is being edited, so the exception is the
				// edit-mode signal; when it succeeds, Interactive ends up true again.
				xlApp.Interactive = false;
				xlApp.Interactive = true;
				return false;
			}
			catch
			{
				return true;
			}
		}

		/// <summary>
		/// Initializes a MemoryCache instance
		/// </summary>
		/// <param name="cacheName"></param>
		/// <returns></returns>
		public static MemoryCache InitMemoryCache(string cacheName)
		{
			// Each cache created here is capped at 256 MB, after which MemoryCache trims entries.
			var properties = new NameValueCollection
			{
				["cacheMemoryLimitMegabytes"] = "256"
			};
			return new MemoryCache(cacheName, properties);
		}

	}
}
