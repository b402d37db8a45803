/*
 * Exposes a second native geoprocessing COM class, named by its Guid, under a managed type with no
 * managed logic of its own. ComImport makes new create the COM object. The InternalCall extern
 * methods forward every call unchanged to that object's IGPFunction methods. ClassInterface None
 * means members are reached through GPUpgradeCacheStorageFormatWorker or IGPFunction, not a
 * generated class interface.
 */
using System;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.DataSourcesRaster;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesNetCDF;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.GISClient;
using ESRI.ArcGIS.Server;
using ESRI.ArcGIS.GeoAnalyst;

namespace ESRI.ArcGIS.Geoprocessing
{
    /// <summary>
    /// Represents the ArcGIS geoprocessing tool Upgrade Cache Storage Format Worker. This is the strongly typed implementation class. 
    /// </summary>
    [ComImport]
    [TypeLibType(TypeLibTypeFlags.FCanCreate)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("A9D6ED5C-9E98-48FB-BE30-27959997C431")]
    public class GPUpgradeCacheStorageFormatWorkerClass : GPUpgradeCacheStorageFormatWorker, IGPFunction
    {
        #region IGPFunction Members
		/// <summary>
		/// The native object decides the result, and it is returned without any managed processing.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern virtual bool IsLicensed ();

		/// <summary>
		/// The VARIANT result is converted to a managed object, giving null when it is empty and a
		/// runtime callable wrapper when it holds an interface. pParam travels in only.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)]
		public extern virtual object GetRenderer ([System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]  IGPParameter pParam);
		/// <summary>
		/// The returned IGPMessages is a new object produced natively. paramvalues, updateValues
		/// and envMgr are passed in unchanged and not copied back.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
		public extern virtual IGPMessages Validate ([System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]  ESRI.ArcGIS.esriSystem.IArray paramvalues, [System.Runtime.InteropServices.In]  bool updateValues, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]  IGPEnvironmentManager envMgr);
		
		/// <summary>
		/// The return type is void, so the caller sees results only through the message object it
		/// passed. A failing native call surfaces as an exception, since the interop layer converts
		/// the HRESULT.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		public extern virtual void Execute ([System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]  ESRI.ArcGIS.esriSystem.IArray paramvalues, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]  ESRI.ArcGIS.esriSystem.ITrackCancel TrackCancel, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]  IGPEnvironmentManager envMgr, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]  IGPMessages message);

        #endregion
    }
}
