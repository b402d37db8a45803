/*
 * Wraps a COM-creatable geoprocessing function so .NET code can create it with new and call it.
 * Every member is an extern stub that the runtime forwards to the COM object identified by the
 * Guid. Validate and Execute both receive the parameter values as an IArray together with an
 * IGPEnvironmentManager.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ESRI.ArcGIS.Geoprocessing
{
	/// <summary>
	/// ClassInterfaceType.None generates no class interface, so callers reach these members through
	/// IGPFunction.
	/// </summary>
	[ComImport]
	[ClassInterface(ClassInterfaceType.None)]
	[TypeLibType(TypeLibTypeFlags.FCanCreate)]
	[Guid("D9BD0F46-BC3B-40B7-9FF8-93C521A589BF")]
	public class GPDeleteMapServerCacheClass : GPDeleteMapServerCache, IGPFunction
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		public virtual extern bool IsLicensed();
		/// <summary>
		/// UnmanagedType.Struct marshals the renderer as a VARIANT, which arrives as a boxed object
		/// that callers must cast.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.Struct)]
		public virtual extern object GetRenderer([In] [MarshalAs(UnmanagedType.Interface)]IGPParameter pParam);
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.Interface)]
		public virtual extern ESRI.ArcGIS.Geodatabase.IGPMessages Validate([In] [MarshalAs(UnmanagedType.Interface)]ESRI.ArcGIS.esriSystem.IArray paramvalues, [In] bool updateValues, [In] [MarshalAs(UnmanagedType.Interface)]IGPEnvironmentManager envMgr);
		/// <summary>
		/// Execute returns nothing. Output reaches the caller only through the message argument or
		/// as an exception raised from a failing HRESULT.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		public virtual extern void Execute([In] [MarshalAs(UnmanagedType.Interface)]ESRI.ArcGIS.esriSystem.IArray paramvalues, [In] [MarshalAs(UnmanagedType.Interface)]ESRI.ArcGIS.esriSystem.ITrackCancel TrackCancel, [In] [MarshalAs(UnmanagedType.Interface)]IGPEnvironmentManager envMgr, [In] [MarshalAs(UnmanagedType.Interface)]ESRI.ArcGIS.Geodatabase.IGPMessages message);
	}
}
