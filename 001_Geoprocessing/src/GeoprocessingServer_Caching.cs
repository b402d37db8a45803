/*
 * Declares four COM-imported geoprocessing function classes whose members have no managed bodies.
 * When one is constructed, the runtime creates the unmanaged object from that class's Guid and
 * forwards every call to it. Each class exposes the same four IGPFunction members. A caller passes
 * a parameter array and an environment manager to Validate and Execute, and reads results from the
 * returned or supplied message objects. No fields exist here, so all state lives in the COM object
 * behind each instance.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace ESRI.ArcGIS.Geoprocessing
{
	/// <summary>
	/// ManageMapCacheTiles
	/// </summary>
	[ComImport]
	[Guid("146C00E9-448D-4D2A-977E-B22B9C6A446B")]
	[ClassInterface(ClassInterfaceType.None)]
	[TypeLibType(TypeLibTypeFlags.FCanCreate)]
	public class GPServerCachingManageMapCacheTilesClass : GPServerCachingManageMapCacheTiles, IGPFunction
	{
		/// <summary>
		/// InternalCall on an extern method means the runtime dispatches the call to the COM object
		/// instead of a managed body, and the bool result comes from there.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		public virtual extern bool IsLicensed();

		/// <summary>
		/// MarshalAs Struct on an object return means the value arrives as a COM VARIANT and is
		/// converted to a managed object. pParam is passed in as an interface pointer.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.Struct)]
		public virtual extern object GetRenderer([MarshalAs(UnmanagedType.Interface)] [In] IGPParameter pParam);

		/// <summary>
		/// Validate receives the parameter array and environment manager as interface pointers and
		/// returns a message collection created on the COM side. updateValues is passed through as
		/// a plain bool.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.Interface)]
		public virtual extern ESRI.ArcGIS.Geodatabase.IGPMessages Validate([MarshalAs(UnmanagedType.Interface)] [In] ESRI.ArcGIS.esriSystem.IArray paramvalues, [In] bool updateValues, [MarshalAs(UnmanagedType.Interface)] [In] IGPEnvironmentManager envMgr);

		/// <summary>
		/// Execute returns nothing, so anything the COM side reports must go through the message
		/// object the caller supplies.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		public virtual extern void Execute([MarshalAs(UnmanagedType.Interface)] [In] ESRI.ArcGIS.esriSystem.IArray paramvalues, [MarshalAs(UnmanagedType.Interface)] [In] ESRI.ArcGIS.esriSystem.ITrackCancel TrackCancel, [MarshalAs(UnmanagedType.Interface)] [In] IGPEnvironmentManager envMgr, [MarshalAs(UnmanagedType.Interface)] [In] ESRI.ArcGIS.Geodatabase.IGPMessages message);
	}

	/// <summary>
	/// Declared like the class above but with its own Guid, so constructing it creates a different
	/// COM object behind the same four members.
	/// </summary>
	[ComImport]
	[Guid("EFFAE3C7-D681-428C-9FE4-B28AF7208C0A")]
	[ClassInterface(ClassInterfaceType.None)]
	[TypeLibType(TypeLibTypeFlags.FCanCreate)]
	public class GPServerCachingManageMapCacheTilesWorkerClass : GPServerCachingManageMapCacheTilesWorker, IGPFunction
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		public virtual extern bool IsLicensed();

		/// <summary>
		/// As in the other GetRenderer declarations, the result is unpacked from a VARIANT.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.Struct)]
		public virtual extern object GetRenderer([MarshalAs(UnmanagedType.Interface)] [In] IGPParameter pParam);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.Interface)]
		public virtual extern ESRI.ArcGIS.Geodatabase.IGPMessages Validate([MarshalAs(UnmanagedType.Interface)] [In] ESRI.ArcGIS.esriSystem.IArray paramvalues, [In] bool updateValues, [MarshalAs(UnmanagedType.Interface)] [In] IGPEnvironmentManager envMgr);

		/// <summary>
		/// [In] marks each argument as marshaled toward the COM side only.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		public virtual extern void Execute([MarshalAs(UnmanagedType.Interface)] [In] ESRI.ArcGIS.esriSystem.IArray paramvalues, [MarshalAs(UnmanagedType.Interface)] [In] ESRI.ArcGIS.esriSystem.ITrackCancel TrackCancel, [MarshalAs(UnmanagedType.Interface)] [In] IGPEnvironmentManager envMgr, [MarshalAs(UnmanagedType.Interface)] [In] ESRI.ArcGIS.Geodatabase.IGPMessages message);
	}

	/// <summary>
	/// ClassInterfaceType.None means no class interface is generated, so these members are reached
	/// through GPServerCachingValidateMapCacheTiles and IGPFunction.
	/// </summary>
	[ComImport]
	[Guid("1CF3FF42-1C26-42BD-8789-263F14BC4BC4")]
	[ClassInterface(ClassInterfaceType.None)]
	[TypeLibType(TypeLibTypeFlags.FCanCreate)]
	public class GPServerCachingValidateMapCacheTilesClass : GPServerCachingValidateMapCacheTiles, IGPFunction
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		public virtual extern bool IsLicensed();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.Struct)]
		public virtual extern object GetRenderer([MarshalAs(UnmanagedType.Interface)] [In] IGPParameter pParam);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.Interface)]
		public virtual extern ESRI.ArcGIS.Geodatabase.IGPMessages Validate([MarshalAs(UnmanagedType.Interface)] [In] ESRI.ArcGIS.esriSystem.IArray paramvalues, [In] bool updateValues, [MarshalAs(UnmanagedType.Interface)] [In] IGPEnvironmentManager envMgr);

		[MethodImpl(MethodImplOptions.InternalCall)]
		public virtual extern void Execute([MarshalAs(UnmanagedType.Interface)] [In] ESRI.ArcGIS.esriSystem.IArray paramvalues, [MarshalAs(UnmanagedType.Interface)] [In] ESRI.ArcGIS.esriSystem.ITrackCancel TrackCancel, [MarshalAs(UnmanagedType.Interface)] [In] IGPEnvironmentManager envMgr, [MarshalAs(UnmanagedType.Interface)] [In] ESRI.ArcGIS.Geodatabase.IGPMessages message);
	}

	/// <summary>
	/// Same layout again with another Guid. FCanCreate marks the type as creatable with new.
	/// </summary>
	[ComImport]
	[Guid("6984F70D-97FC-4738-983D-0876F031C3A3")]
	[ClassInterface(ClassInterfaceType.None)]
	[TypeLibType(TypeLibTypeFlags.FCanCreate)]
	public class GPServerCachingValidateMapCacheTilesWorkerClass : GPServerCachingValidateMapCacheTilesWorker, IGPFunction
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		public virtual extern bool IsLicensed();

		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.Struct)]
		public virtual extern object GetRenderer([MarshalAs(UnmanagedType.Interface)] [In] IGPParameter pParam);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.Interface)]
		public virtual extern ESRI.ArcGIS.Geodatabase.IGPMessages Validate([MarshalAs(UnmanagedType.Interface)] [In] ESRI.ArcGIS.esriSystem.IArray paramvalues, [In] bool updateValues, [MarshalAs(UnmanagedType.Interface)] [In] IGPEnvironmentManager envMgr);

		/// <summary>
		/// Execute has the same signature as in the three other classes, so code written against
		/// IGPFunction can call any of the four types unchanged.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		public virtual extern void Execute([MarshalAs(UnmanagedType.Interface)] [In] ESRI.ArcGIS.esriSystem.IArray paramvalues, [MarshalAs(UnmanagedType.Interface)] [In] ESRI.ArcGIS.esriSystem.ITrackCancel TrackCancel, [MarshalAs(UnmanagedType.Interface)] [In] IGPEnvironmentManager envMgr, [MarshalAs(UnmanagedType.Interface)] [In] ESRI.ArcGIS.Geodatabase.IGPMessages message);
	}
}
