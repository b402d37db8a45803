/*
 * Declares a COM point interface whose only member sets X and Y as two doubles.
 */
namespace ESRI.ArcGIS.Geoprocessing
{

	using System;
	using System.Runtime.InteropServices;


	[Guid("A3CD267B-86A1-4ED6-A8DD-5AE09B84F00E")]
	[ComImport]
	[TypeLibType(TypeLibTypeFlags.FOleAutomation)]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IGPPoint
	{
		void SetCoords([In] double X, [In] double Y);
	}
}
