/*
 * Gives read and write access to a geoprocessing parameter's name, display name, category, data
 * type, direction, parameter type, choice list and value. It derives from IGPParameterInfo and
 * redeclares its properties with new so that the get and set slots keep the native order.
 */
namespace ESRI.ArcGIS.Geoprocessing
{

	using System;
	using System.Runtime.InteropServices;
    using System.Runtime.CompilerServices;
    
    using ESRI.ArcGIS.Geodatabase;
    using ESRI.ArcGIS.esriSystem;

	[Guid("58B23FBF-EC2F-45FF-A666-61849DB6CA75")]
	[ComImport]
	[TypeLibType(TypeLibTypeFlags.FOleAutomation)]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IGPParameterInfo2 : IGPParameterInfo
	{
		#region Properties
		[DispId(1610678272)]
		new string Name { [return: MarshalAs(UnmanagedType.BStr)]get; [param: In, MarshalAs(UnmanagedType.BStr)]set; }
		[DispId(1610678274)]
		new string DisplayName { [return: MarshalAs(UnmanagedType.BStr)]get; [param: In, MarshalAs(UnmanagedType.BStr)]set; }
		[DispId(1610678276)]
		new string Category { [return: MarshalAs(UnmanagedType.BStr)]get; [param: In, MarshalAs(UnmanagedType.BStr)]set; }
		/// <summary>
		/// DataType here is a BSTR string, unlike the IGPDataType object set through
		/// IGPParameterEdit2. Callers therefore pass text rather than a data type object.
		/// </summary>
		[DispId(1610678278)]
		new string DataType { [return: MarshalAs(UnmanagedType.BStr)]get; [param: In, MarshalAs(UnmanagedType.BStr)]set; }
		[DispId(1610678280)]
		new esriGPParameterDirection Direction { get; [param: In]set; }
		[DispId(1610678282)]
		new esriGPParameterType ParameterType { get; [param: In]set; }
		[DispId(1610678284)]
		new IStringArray ChoiceList { [return: MarshalAs(UnmanagedType.Interface)]get; [param: In, MarshalAs(UnmanagedType.Interface)]set; }
		[DispId(1610678286)]
        new IGPValue Value { [return: MarshalAs(UnmanagedType.Interface)]get; [param: In, MarshalAs(UnmanagedType.Interface)]set; }
		#endregion
	}
}
