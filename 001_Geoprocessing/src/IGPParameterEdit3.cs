/*
 * Adds a Managed flag on top of the IGPParameterEdit2 setters, again as a COM interface reached
 * through an IUnknown vtable by its GUID. The inherited setters are repeated with new ahead of the
 * one new member, so the slot order matches the native interface. Callers use the same setters as
 * before and gain only Managed.
 */
namespace ESRI.ArcGIS.Geoprocessing
{

	using System;
	using System.Runtime.InteropServices;
    using System.Runtime.CompilerServices;
    
    using ESRI.ArcGIS.Geodatabase;
    using ESRI.ArcGIS.esriSystem;

	[Guid("5353174C-8A81-4C72-A874-880AC9B7EF3F")]
	[ComImport]
	[TypeLibType(TypeLibTypeFlags.FOleAutomation)]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IGPParameterEdit3 : IGPParameterEdit2
	{
		[DispId(1610678272)]
		new string Name { [param: In, MarshalAs(UnmanagedType.BStr)]set; }
		[DispId(1610678273)]
		new string DisplayName { [param: In, MarshalAs(UnmanagedType.BStr)]set; }
		[DispId(1610678274)]
		new esriGPParameterDirection Direction { [param: In]set; }
		[DispId(1610678275)]
		new IGPDataType DataType { [param: In, MarshalAs(UnmanagedType.Interface)]set; }
		[DispId(1610678276)]
		new esriGPParameterType ParameterType { [param: In]set; }
		[DispId(1610678277)]
		new IEnumBSTR ParameterDependencies { [param: In, MarshalAs(UnmanagedType.Interface)]set; }
		[DispId(1610678278)]
		new IGPDomain Domain { [param: In, MarshalAs(UnmanagedType.Interface)]set; }
		[DispId(1610678279)]
		new bool Enabled { [param: In]set; }
		[DispId(1610678280)]
		new IGPValue Value { [param: In, MarshalAs(UnmanagedType.Interface)]set; }
		[DispId(1610678281)]
		new UID ControlCLSID { [param: In, MarshalAs(UnmanagedType.Interface)]set; }
		[DispId(1610678282)]
		new string DefaultEnvironmentName { [param: In, MarshalAs(UnmanagedType.BStr)]set; }
		[DispId(1610678283)]
		new int DisplayOrder { [param: In]set; }
		[DispId(1610678284)]
		new bool Altered { [param: In]set; }
		[DispId(1610678285)]
		new bool HasBeenValidated { [param: In]set; }
		new void AddDependency([In, MarshalAs(UnmanagedType.BStr)]string Name);
		[DispId(1610678287)]
        new string Category { [param: In, MarshalAs(UnmanagedType.BStr)]set; }
		[DispId(1610678288)]
		new IGPChoiceList ChoiceList { [param: In, MarshalAs(UnmanagedType.Interface)]set; }
		/// <summary>
		/// Managed is the only member new to this interface and must stay last, since it fills the
		/// slot after all inherited ones. Its DispId also lies outside the range that the
		/// redeclared members use.
		/// </summary>
		[DispId(1610743808)]
		bool Managed { [param: In]set; }
	}
}
