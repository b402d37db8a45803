/*
 * Splits a string into tokens. Initialize takes the text and a separator, and the token calls take
 * no text of their own, so they depend on state left by an earlier Initialize call.
 */
namespace ESRI.ArcGIS.Geoprocessing
{

	using System;
	using System.Runtime.InteropServices;


	[Guid("05BEBF04-93DB-4B17-97BD-B158792C6625")]
	[ComImport]
	[TypeLibType(TypeLibTypeFlags.FOleAutomation)]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IGPParseString
	{
		void Initialize([In, MarshalAs(UnmanagedType.BStr)] string String, [In, MarshalAs(UnmanagedType.BStr)] string separator);
		[return: MarshalAs(UnmanagedType.BStr)]
		string NextToken();
		[return: MarshalAs(UnmanagedType.BStr)]
		string NextSimpleToken();
		bool IsNextTokenQuoted();
		[return: MarshalAs(UnmanagedType.BStr)]
		string CheckToken([In, MarshalAs(UnmanagedType.BStr)] string inChar, out bool pInQuote, out bool pTokenDone);
	}
}
