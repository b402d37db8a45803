/*
 * Edits an ordered list of IGPParameterInfo entries by appending one, inserting at an int index,
 * removing at an index, or clearing the list. No member here reads entries back.
 */
namespace ESRI.ArcGIS.Geoprocessing
{

	using System;
	using System.Runtime.InteropServices;


	[ComImport]
	[Guid("0785EAB1-F0F7-4CF7-A813-2E67612B0FE4")]
	[TypeLibType(TypeLibTypeFlags.FOleAutomation)]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IGPParameterInfos
	{
		void Add([In, MarshalAs(UnmanagedType.Interface)] IGPParameterInfo pParmInfo);
		void Insert([In] int Index, [In, MarshalAs(UnmanagedType.Interface)] IGPParameterInfo pParmInfo);
		void Remove([In] int Index);
		void RemoveAll();
	}
}
