/*
 * Declares a parser that does not inherit IGPParseString but repeats its five members in the same
 * order, then adds remaining-text access, typed readers, quoting helpers and double conversion.
 * Because it stands alone, callers must request it by its own GUID.
 */
namespace ESRI.ArcGIS.Geoprocessing
{

	using System;
	using System.Runtime.InteropServices;


	[Guid("1A39705F-345B-4C6D-B5D5-AAD3F5B4B218")]
	[ComImport]
	[TypeLibType(TypeLibTypeFlags.FOleAutomation)]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IGPParseString2
	{
		void Initialize([In, MarshalAs(UnmanagedType.BStr)] string String, [In, MarshalAs(UnmanagedType.BStr)] string separator);
		[return: MarshalAs(UnmanagedType.BStr)]
		string NextToken();
		[return: MarshalAs(UnmanagedType.BStr)]
		string NextSimpleToken();
		bool IsNextTokenQuoted();
		[return: MarshalAs(UnmanagedType.BStr)]
		string CheckToken([In, MarshalAs(UnmanagedType.BStr)] string inChar, out bool pInQuote, out bool pTokenDone);
		[return: MarshalAs(UnmanagedType.BStr)]
		string RemainingText();
		/// <summary>
		/// These typed readers return values rather than HRESULTs, so a native failure reaches .NET
		/// as an exception.
		/// </summary>
		double NextDouble();
		int NextLong();
		bool NextBoolean();
		bool NeedsQuote([In, MarshalAs(UnmanagedType.BStr)] string text);
		[return: MarshalAs(UnmanagedType.BStr)]
		string QuoteString([In, MarshalAs(UnmanagedType.BStr)] string text);
		double StringToDouble([In, MarshalAs(UnmanagedType.BStr)] string text);
		[return: MarshalAs(UnmanagedType.BStr)]
		string DoubleToString([In] double Value);
	}
}
