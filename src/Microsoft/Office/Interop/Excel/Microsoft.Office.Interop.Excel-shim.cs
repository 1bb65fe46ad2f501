using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
	/// <summary>
	/// The GUID and full name must match the Excel type library exactly so these local types count
	/// as equivalent to the interop ones.
	/// </summary>
	[TypeIdentifier("00020813-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Excel.AppEvents_WorkbookDeactivateEventHandler")]
	public delegate void AppEvents_WorkbookDeactivateEventHandler([In][MarshalAs(UnmanagedType.Interface)] Workbook Wb);

	[TypeIdentifier("00020813-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Excel.AppEvents_NewWorkbookEventHandler")]
	public delegate void AppEvents_NewWorkbookEventHandler([In][MarshalAs(UnmanagedType.Interface)] Workbook Wb);

	[TypeIdentifier("00020813-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Excel.AppEvents_WorkbookActivateEventHandler")]
	public delegate void AppEvents_WorkbookActivateEventHandler([In][MarshalAs(UnmanagedType.Interface)] Workbook Wb);

	[TypeIdentifier("00020813-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Excel.AppEvents_WorkbookOpenEventHandler")]
	public delegate void AppEvents_WorkbookOpenEventHandler([In][MarshalAs(UnmanagedType.Interface)] Workbook Wb);

	/// <summary>
	/// Calls go through IDispatch, so the Guid and DispId must match the host's definitions. Only
	/// ThrottleInterval is declared.
	/// </summary>
	[ComImport]
	[Guid("0002446E-0000-0000-C000-000000000046")]
	[TypeIdentifier]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface RTD
	{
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
