/*
 * Declares two Office document-property COM interfaces and the enum of property types, for use
 * through COM interop. TypeIdentifier lets the runtime treat each declaration as equivalent to any
 * other type with the same GUID or identifier. DocumentProperties is the collection: Add creates a
 * named property, and enumerating it yields DocumentProperty items. Each of those exposes Name and
 * Value through fixed DispIds.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Core
{
	/// <summary>
	/// The values go to Add's Type argument unchanged, so they must stay as Excel expects them.
	/// </summary>
	[TypeIdentifier("2df8d04c-5bfa-101b-bde5-00aa0044de52", "Microsoft.Office.Core.MsoDocProperties")]
	public enum MsoDocProperties
	{
		/// <summary>
		/// Only the first value is explicit. The rest count up from it: Boolean 2, Date 3, String
		/// 4, Float 5.
		/// </summary>
		msoPropertyTypeNumber = 1,
		msoPropertyTypeBoolean,
		msoPropertyTypeDate,
		msoPropertyTypeString,
		msoPropertyTypeFloat
	}

	/// <summary>
	/// DefaultMember("Item") marks Item as the default member.
	/// </summary>
	[ComImport]
	[Guid("2DF8D04D-5BFA-101B-BDE5-00AA0044DE52")]
	[TypeIdentifier]
	[DefaultMember("Item")]
	public interface DocumentProperties : IEnumerable
	{
		/// <summary>
		/// LCIDConversion(5) means the unmanaged call takes a locale ID after the five declared
		/// parameters. Type, Value and LinkSource are optional and are marshalled as VARIANTs.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[LCIDConversion(5)]
		[return: MarshalAs(UnmanagedType.Interface)]
		DocumentProperty Add([In][MarshalAs(UnmanagedType.BStr)] string Name, [In] bool LinkToContent, [Optional][In][MarshalAs(UnmanagedType.Struct)] object Type, [Optional][In][MarshalAs(UnmanagedType.Struct)] object Value, [Optional][In][MarshalAs(UnmanagedType.Struct)] object LinkSource);

		/// <summary>
		/// The custom marshaler wraps the COM enumerator as an IEnumerator, so foreach works over
		/// the collection.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		new IEnumerator GetEnumerator();
	}

	[ComImport]
	[Guid("2DF8D04E-5BFA-101B-BDE5-00AA0044DE52")]
	[TypeIdentifier]
	[DefaultMember("Value")]
	public interface DocumentProperty
	{
		/// <summary>
		/// Read and write through DispId 3; the name is marshalled as a BSTR.
		/// </summary>
		[DispId(3)]
		string Name
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[LCIDConversion(0)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[LCIDConversion(0)]
			[param: In]
			[param: MarshalAs(UnmanagedType.BStr)]
			set;
		}

		/// <summary>
		/// DispId 0 makes Value the default member. It is marshalled as a VARIANT, so its runtime
		/// type follows the property's type.
		/// </summary>
		[DispId(0)]
		object Value
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[LCIDConversion(0)]
			[return: MarshalAs(UnmanagedType.Struct)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[LCIDConversion(0)]
			[param: In]
			[param: MarshalAs(UnmanagedType.Struct)]
			set;
		}
	}
}
