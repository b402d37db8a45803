/*
 * Declares a COM interface hidden from type-library browsers, with one method, IsNull, that takes
 * and returns nothing.
 */
namespace ESRI.ArcGIS.Geoprocessing
{

	using System;
	using System.Runtime.InteropServices;


	[Guid("F3348DB1-2FE4-429F-943B-0BEF6695DE1B")]
	[ComImport]
	[TypeLibType(TypeLibTypeFlags.FHidden)]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IGPProtectNames
	{
		void IsNull();
	}
}
