/*
 * Declares a trimmed set of Excel object-model COM types: workbook event delegates, enums that
 * each list only the constants used, and IDispatch interfaces for Application, Workbooks,
 * Workbook, Sheets, Worksheet, Range and RTD. Each carries TypeIdentifier, so the runtime treats
 * it as equivalent to Excel's own type with the same GUID or identifier. Because the interfaces
 * are IDispatch, each call is bound by its DispId, not by its position in the interface. The
 * DispIds must therefore match Excel's, while the order and number of members can differ. Members
 * typed dynamic return objects whose members are resolved at run time.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
	/// <summary>
	/// Receives the workbook that was deactivated; the Application interface here declares no event
	/// of this type.
	/// </summary>
	[TypeIdentifier("00020813-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Excel.AppEvents_WorkbookDeactivateEventHandler")]
	public delegate void AppEvents_WorkbookDeactivateEventHandler([In][MarshalAs(UnmanagedType.Interface)] Workbook Wb);

	/// <summary>
	/// Type of Application.NewWorkbook; the handler gets the newly created workbook.
	/// </summary>
	[TypeIdentifier("00020813-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Excel.AppEvents_NewWorkbookEventHandler")]
	public delegate void AppEvents_NewWorkbookEventHandler([In][MarshalAs(UnmanagedType.Interface)] Workbook Wb);

	/// <summary>
	/// Type of Application.WorkbookActivate; the handler gets the workbook that became active.
	/// </summary>
	[TypeIdentifier("00020813-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Excel.AppEvents_WorkbookActivateEventHandler")]
	public delegate void AppEvents_WorkbookActivateEventHandler([In][MarshalAs(UnmanagedType.Interface)] Workbook Wb);

	/// <summary>
	/// Type of Application.WorkbookOpen; the handler gets the workbook just opened.
	/// </summary>
	[TypeIdentifier("00020813-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Excel.AppEvents_WorkbookOpenEventHandler")]
	public delegate void AppEvents_WorkbookOpenEventHandler([In][MarshalAs(UnmanagedType.Interface)] Workbook Wb);

	/// <summary>
	/// Each enum below holds only the constants needed, with Excel's numeric values. A C# enum can
	/// still hold any other value Excel returns; it just has no name.
	/// </summary>
	[TypeIdentifier("00020813-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Excel.XlReferenceStyle")]
	public enum XlReferenceStyle
	{
		/// <summary>
		/// Default ReferenceStyle in Range.get_Address.
		/// </summary>
		xlA1 = 1
	}

	[TypeIdentifier("00020813-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Excel.XlAutoFillType")]
	public enum XlAutoFillType
	{
		/// <summary>
		/// Default Type in Range.AutoFill.
		/// </summary>
		xlFillDefault = 0
	}

	[TypeIdentifier("00020813-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Excel.XlLookAt")]
	public enum XlLookAt
	{
		xlPart = 2
	}

	[TypeIdentifier("00020813-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Excel.XlSearchOrder")]
	public enum XlSearchOrder
	{
		xlByRows = 1
	}

	[TypeIdentifier("00020813-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Excel.XlCellType")]
	public enum XlCellType
	{
		/// <summary>
		/// Passed to Range.SpecialCells to pick formula cells.
		/// </summary>
		xlCellTypeFormulas = -4123
	}

	[TypeIdentifier("00020813-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Excel.XlCalculation")]
	public enum XlCalculation
	{
		/// <summary>
		/// The two modes a caller can switch between; Application here has no Calculation property.
		/// </summary>
		xlCalculationAutomatic = -4105,
		xlCalculationManual = -4135
	}

	[TypeIdentifier("00020813-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Excel.XlPasteType")]
	public enum XlPasteType
	{
		xlPasteFormats = -4122
	}

	[TypeIdentifier("00020813-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Excel.XlPasteSpecialOperation")]
	public enum XlPasteSpecialOperation
	{
		xlPasteSpecialOperationNone = -4142
	}

	[TypeIdentifier("00020813-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Excel.XlSheetVisibility")]
	public enum XlSheetVisibility
	{
		/// <summary>
		/// Compared against Worksheet.Visible; other visibility states come back as unnamed values.
		/// </summary>
		xlSheetVisible = -1
	}

	/// <summary>
	/// Only the members that the add-in uses. The events are declared here rather than on a
	/// separate AppEvents_Event interface, so handlers attach to the Application directly.
	/// </summary>
	[ComImport]
	[Guid("000208D5-0000-0000-C000-000000000046")]
	[TypeIdentifier]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface Application
	{
		[DispId(305)]
		Range ActiveCell { [DispId(305)] get; }

		/// <summary>
		/// Dynamic because the active sheet need not be a Worksheet.
		/// </summary>
		[DispId(307)]
		dynamic ActiveSheet { [DispId(307)] get; }

		[DispId(308)]
		Workbook ActiveWorkbook { [DispId(308)] get; }

		/// <summary>
		/// Dynamic because the selection can be a Range or another kind of object.
		/// </summary>
		[DispId(147)]
		dynamic Selection { [DispId(147)] get; }

		[DispId(572)]
		Workbooks Workbooks { [DispId(572)] get; }

		/// <summary>
		/// Read and write, so a caller can turn it off during bulk edits and set it back
		/// afterwards.
		/// </summary>
		[DispId(382)]
		bool ScreenUpdating { [DispId(382)] get; [DispId(382)] set; }

		[DispId(343)]
		bool DisplayAlerts { [DispId(343)] get; [DispId(343)] set; }

		/// <summary>
		/// Setting it to false blocks keyboard and mouse input to Excel until it is set back to
		/// true.
		/// </summary>
		[DispId(361)]
		bool Interactive { [DispId(361)] get; [DispId(361)] set; }

		/// <summary>
		/// Excel's main window handle, returned as an int.
		/// </summary>
		[DispId(1950)]
		int Hwnd { [DispId(1950)] get; }

		[DispId(2787)]
		dynamic HinstancePtr { [DispId(2787)] get; }

		/// <summary>
		/// Only Prompt is required. Optional arguments left out are sent as missing VARIANTs, and
		/// the Type argument sets what kind of input is accepted, such as a range.
		/// </summary>
		[DispId(357)]
		dynamic InputBox([In][MarshalAs(UnmanagedType.BStr)] string Prompt, [Optional][In][MarshalAs(UnmanagedType.Struct)] object Title, [Optional][In][MarshalAs(UnmanagedType.Struct)] object Default, [Optional][In][MarshalAs(UnmanagedType.Struct)] object Left, [Optional][In][MarshalAs(UnmanagedType.Struct)] object Top, [Optional][In][MarshalAs(UnmanagedType.Struct)] object HelpFile, [Optional][In][MarshalAs(UnmanagedType.Struct)] object HelpContextID, [Optional][In][MarshalAs(UnmanagedType.Struct)] object Type);

		/// <summary>
		/// Arg1 and Arg2 are required and up to 28 more are optional. The result is null when the
		/// ranges do not overlap.
		/// </summary>
		[DispId(766)]
		Range Intersect([In][MarshalAs(UnmanagedType.Interface)] Range Arg1, [In][MarshalAs(UnmanagedType.Interface)] Range Arg2, [Optional] object Arg3, [Optional] object Arg4, [Optional] object Arg5, [Optional] object Arg6, [Optional] object Arg7, [Optional] object Arg8, [Optional] object Arg9, [Optional] object Arg10, [Optional] object Arg11, [Optional] object Arg12, [Optional] object Arg13, [Optional] object Arg14, [Optional] object Arg15, [Optional] object Arg16, [Optional] object Arg17, [Optional] object Arg18, [Optional] object Arg19, [Optional] object Arg20, [Optional] object Arg21, [Optional] object Arg22, [Optional] object Arg23, [Optional] object Arg24, [Optional] object Arg25, [Optional] object Arg26, [Optional] object Arg27, [Optional] object Arg28, [Optional] object Arg29, [Optional] object Arg30);

		/// <summary>
		/// Same argument rules as Intersect; the result covers all the given ranges.
		/// </summary>
		[DispId(779)]
		Range Union([In][MarshalAs(UnmanagedType.Interface)] Range Arg1, [In][MarshalAs(UnmanagedType.Interface)] Range Arg2, [Optional] object Arg3, [Optional] object Arg4, [Optional] object Arg5, [Optional] object Arg6, [Optional] object Arg7, [Optional] object Arg8, [Optional] object Arg9, [Optional] object Arg10, [Optional] object Arg11, [Optional] object Arg12, [Optional] object Arg13, [Optional] object Arg14, [Optional] object Arg15, [Optional] object Arg16, [Optional] object Arg17, [Optional] object Arg18, [Optional] object Arg19, [Optional] object Arg20, [Optional] object Arg21, [Optional] object Arg22, [Optional] object Arg23, [Optional] object Arg24, [Optional] object Arg25, [Optional] object Arg26, [Optional] object Arg27, [Optional] object Arg28, [Optional] object Arg29, [Optional] object Arg30);

		event AppEvents_NewWorkbookEventHandler NewWorkbook;

		event AppEvents_WorkbookOpenEventHandler WorkbookOpen;

		event AppEvents_WorkbookActivateEventHandler WorkbookActivate;
	}

	[ComImport]
	[Guid("000208DB-0000-0000-C000-000000000046")]
	[TypeIdentifier]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface Workbooks
	{
		/// <summary>
		/// Only Filename is required; every other setting is optional and sent only when given.
		/// </summary>
		[DispId(1923)]
		Workbook Open([In][MarshalAs(UnmanagedType.BStr)] string Filename, [Optional][In][MarshalAs(UnmanagedType.Struct)] object UpdateLinks, [Optional][In][MarshalAs(UnmanagedType.Struct)] object ReadOnly, [Optional][In][MarshalAs(UnmanagedType.Struct)] object Format, [Optional][In][MarshalAs(UnmanagedType.Struct)] object Password, [Optional][In][MarshalAs(UnmanagedType.Struct)] object WriteResPassword, [Optional][In][MarshalAs(UnmanagedType.Struct)] object IgnoreReadOnlyRecommended, [Optional][In][MarshalAs(UnmanagedType.Struct)] object Origin, [Optional][In][MarshalAs(UnmanagedType.Struct)] object Delimiter, [Optional][In][MarshalAs(UnmanagedType.Struct)] object Editable, [Optional][In][MarshalAs(UnmanagedType.Struct)] object Notify, [Optional][In][MarshalAs(UnmanagedType.Struct)] object Converter, [Optional][In][MarshalAs(UnmanagedType.Struct)] object AddToMru, [Optional][In][MarshalAs(UnmanagedType.Struct)] object Local, [Optional][In][MarshalAs(UnmanagedType.Struct)] object CorruptLoad);
	}

	[ComImport]
	[Guid("000208DA-0000-0000-C000-000000000046")]
	[TypeIdentifier]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface Workbook
	{
		[DispId(110)]
		string Name { [DispId(110)] get; }

		/// <summary>
		/// Unlike Name, includes the folder path.
		/// </summary>
		[DispId(289)]
		string FullName { [DispId(289)] get; }

		[DispId(307)]
		dynamic ActiveSheet { [DispId(307)] get; }

		[DispId(485)]
		Sheets Sheets { [DispId(485)] get; }

		[DispId(494)]
		Sheets Worksheets { [DispId(494)] get; }

		/// <summary>
		/// Dynamic; the object returned is a document-property collection like DocumentProperties
		/// in Microsoft.Office.Core.
		/// </summary>
		[DispId(1177)]
		dynamic CustomDocumentProperties { [DispId(1177)] get; }

		/// <summary>
		/// Writes a copy to Filename while the open workbook keeps its own name and path.
		/// </summary>
		[DispId(175)]
		void SaveCopyAs([Optional][In][MarshalAs(UnmanagedType.Struct)] object Filename);

		/// <summary>
		/// All arguments are optional; SaveChanges decides whether unsaved edits are written first.
		/// </summary>
		[DispId(277)]
		void Close([Optional][In][MarshalAs(UnmanagedType.Struct)] object SaveChanges, [Optional][In][MarshalAs(UnmanagedType.Struct)] object Filename, [Optional][In][MarshalAs(UnmanagedType.Struct)] object RouteWorkbook);
	}

	/// <summary>
	/// The default member (DispId 0) is the indexer, by 1-based position or by name.
	/// </summary>
	[ComImport]
	[Guid("000208D7-0000-0000-C000-000000000046")]
	[TypeIdentifier]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface Sheets : IEnumerable
	{
		[DispId(118)]
		int Count { [DispId(118)] get; }

		[DispId(0)]
		dynamic this[[In][MarshalAs(UnmanagedType.Struct)] object Index] { [DispId(0)] get; }

		/// <summary>
		/// Before and After position the new sheet. Count and Type are optional, and Excel decides
		/// what happens when they are left out.
		/// </summary>
		[DispId(181)]
		dynamic Add([Optional][In][MarshalAs(UnmanagedType.Struct)] object Before, [Optional][In][MarshalAs(UnmanagedType.Struct)] object After, [Optional][In][MarshalAs(UnmanagedType.Struct)] object Count, [Optional][In][MarshalAs(UnmanagedType.Struct)] object Type);

		/// <summary>
		/// DispId -4 is the standard COM enumerator member, which lets foreach walk the sheets.
		/// </summary>
		[DispId(-4)]
		new IEnumerator GetEnumerator();
	}

	[ComImport]
	[Guid("000208D8-0000-0000-C000-000000000046")]
	[TypeIdentifier]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface Worksheet
	{
		/// <summary>
		/// The Application that owns this sheet, reachable without a separate reference.
		/// </summary>
		[DispId(148)]
		Application Application { [DispId(148)] get; }

		/// <summary>
		/// Setting it renames the sheet in Excel.
		/// </summary>
		[DispId(110)]
		string Name { [DispId(110)] get; [DispId(110)] set; }

		/// <summary>
		/// Every cell on the sheet, as a Range for 1-based indexing.
		/// </summary>
		[DispId(238)]
		Range Cells { [DispId(238)] get; }

		/// <summary>
		/// The area Excel considers in use, which can start below row 1 or to the right of column
		/// A.
		/// </summary>
		[DispId(412)]
		Range UsedRange { [DispId(412)] get; }

		/// <summary>The Range[Cell1, Cell2] property, as its accessor.</summary>
		[DispId(197)]
		Range get_Range([In][MarshalAs(UnmanagedType.Struct)] object Cell1, [Optional][In][MarshalAs(UnmanagedType.Struct)] object Cell2);

		/// <summary>
		/// Makes the sheet the active one in its workbook.
		/// </summary>
		[DispId(304)]
		void Activate();

		/// <summary>
		/// Read-only here and typed as XlSheetVisibility, which names only the visible state.
		/// </summary>
		[DispId(558)]
		XlSheetVisibility Visible { [DispId(558)] get; }
	}

	/// <summary>
	/// The default member (DispId 0) is the indexer over cells, 1-based. Address, Offset and
	/// Resize are parameterised properties, declared as their accessors.
	/// </summary>
	[ComImport]
	[Guid("00020846-0000-0000-C000-000000000046")]
	[TypeIdentifier]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface Range : IEnumerable
	{
		[DispId(0)]
		dynamic this[[Optional][In][MarshalAs(UnmanagedType.Struct)] object RowIndex, [Optional][In][MarshalAs(UnmanagedType.Struct)] object ColumnIndex] { [DispId(0)] get; }

		/// <summary>
		/// All arguments are optional. When ReferenceStyle is left out the address is given in A1
		/// style.
		/// </summary>
		[DispId(236)]
		string get_Address([Optional][In][MarshalAs(UnmanagedType.Struct)] object RowAbsolute, [Optional][In][MarshalAs(UnmanagedType.Struct)] object ColumnAbsolute, [Optional][In][DefaultParameterValue(XlReferenceStyle.xlA1)] XlReferenceStyle ReferenceStyle, [Optional][In][MarshalAs(UnmanagedType.Struct)] object External, [Optional][In][MarshalAs(UnmanagedType.Struct)] object RelativeTo);

		/// <summary>
		/// Counts are relative: RowOffset 1 and ColumnOffset 0 give the same-shaped range one row
		/// down.
		/// </summary>
		[DispId(254)]
		Range get_Offset([Optional][In][MarshalAs(UnmanagedType.Struct)] object RowOffset, [Optional][In][MarshalAs(UnmanagedType.Struct)] object ColumnOffset);

		/// <summary>
		/// Keeps the top-left cell and changes the size. For example, a single cell resized to 3
		/// rows and 2 columns covers a 3-by-2 block.
		/// </summary>
		[DispId(256)]
		Range get_Resize([Optional][In][MarshalAs(UnmanagedType.Struct)] object RowSize, [Optional][In][MarshalAs(UnmanagedType.Struct)] object ColumnSize);

		[DispId(238)]
		Range Cells { [DispId(238)] get; }

		[DispId(258)]
		Range Rows { [DispId(258)] get; }

		[DispId(241)]
		Range Columns { [DispId(241)] get; }

		/// <summary>
		/// Number of cells here, or of rows or columns when read from Rows or Columns.
		/// </summary>
		[DispId(118)]
		int Count { [DispId(118)] get; }

		/// <summary>
		/// 1-based row of the range's first cell; Column is the same for columns.
		/// </summary>
		[DispId(257)]
		int Row { [DispId(257)] get; }

		[DispId(240)]
		int Column { [DispId(240)] get; }

		/// <summary>
		/// Read and write. Setting one formula on a multi-cell range writes it to every cell,
		/// adjusting relative references.
		/// </summary>
		[DispId(261)]
		dynamic Formula { [DispId(261)] get; [DispId(261)] set; }

		/// <summary>
		/// Returns raw values without Currency or Date conversion. A multi-cell range gives a
		/// 1-based object[,].
		/// </summary>
		[DispId(1388)]
		dynamic Value2 { [DispId(1388)] get; [DispId(1388)] set; }

		/// <summary>
		/// Dynamic because Excel returns true, false or a null-like value when the range is only
		/// partly an array.
		/// </summary>
		[DispId(266)]
		dynamic HasArray { [DispId(266)] get; }

		/// <summary>
		/// The whole array-formula range that contains this cell.
		/// </summary>
		[DispId(501)]
		Range CurrentArray { [DispId(501)] get; }

		/// <summary>
		/// The sheet this range is on.
		/// </summary>
		[DispId(348)]
		Worksheet Worksheet { [DispId(348)] get; }

		/// <summary>
		/// Excel raises an error, not an empty range, when no cells match.
		/// </summary>
		[DispId(410)]
		Range SpecialCells([In] XlCellType Type, [Optional][In][MarshalAs(UnmanagedType.Struct)] object Value);

		/// <summary>
		/// Destination must include the source range; Type defaults to xlFillDefault.
		/// </summary>
		[DispId(449)]
		dynamic AutoFill([In][MarshalAs(UnmanagedType.Interface)] Range Destination, [In] XlAutoFillType Type = XlAutoFillType.xlFillDefault);

		[DispId(237)]
		dynamic AutoFit();

		/// <summary>
		/// Marks the cells for recalculation at the next calculation.
		/// </summary>
		[DispId(2014)]
		void Dirty();

		/// <summary>
		/// With Destination the copy goes there; without it the range is copied to the clipboard.
		/// </summary>
		[DispId(551)]
		dynamic Copy([Optional][In][MarshalAs(UnmanagedType.Struct)] object Destination);

		/// <summary>
		/// Standard COM enumerator (DispId -4), which lets foreach walk the cells.
		/// </summary>
		[DispId(-4)]
		new IEnumerator GetEnumerator();
	}

	[ComImport]
	[Guid("0002446E-0000-0000-C000-000000000046")]
	[TypeIdentifier]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface RTD
	{
		/// <summary>
		/// The least time, in milliseconds, between RTD updates to the sheet. Both accessors are
		/// PreserveSig.
		/// </summary>
		[DispId(2240)]
		int ThrottleInterval
		{
			[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
			[DispId(2240)]
			get;
			[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
			[DispId(2240)]
			set;
		}
	}
}
