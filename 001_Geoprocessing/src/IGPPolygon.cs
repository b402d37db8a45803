/*
 * Builds and reads a polygon's vertices by index, either as IGPPoint objects or as raw X and Y
 * doubles. AddPoint and AddCoords both append a vertex, while GetPoint and GetCoords both read
 * one.
 */
namespace ESRI.ArcGIS.Geoprocessing
{

	using System;
	using System.Runtime.InteropServices;


	[Guid("3F78D6D8-0B9A-4677-AE55-84FF0519549D")]
	[ComImport]
	[TypeLibType(TypeLibTypeFlags.FOleAutomation)]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IGPPolygon
	{
		[return: MarshalAs(UnmanagedType.Interface)]
		IGPPoint GetPoint([In] int Index);
		void AddPoint([In, MarshalAs(UnmanagedType.Interface)] IGPPoint Point);
		void GetCoords([In] int Index, out double X, out double Y);
		void AddCoords([In] double X, [In] double Y);
	}
}
