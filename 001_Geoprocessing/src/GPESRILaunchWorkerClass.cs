/*
 * Provides a COM-creatable geoprocessing function whose members are extern stubs forwarded to the
 * COM object named by the Guid. Callers invoke it through IGPFunction, passing one IArray of
 * parameter values and an IGPEnvironmentManager into Validate and Execute.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ESRI.ArcGIS.Geoprocessing
{
	/// <summary>
	/// FCanCreate permits construction with new, and ClassInterfaceType.None exposes members only
	/// through IGPFunction.
	/// </summary>
	[ComImport]
	[ClassInterface(ClassInterfaceType.None)]
	[TypeLibType(TypeLibTypeFlags.FCanCreate)]
	[Guid("BA1CB2EC-CA3E-4D7C-B393-364A4377F187")]
	public class GPESRILaunchWorkerClass : GPESRILaunchWorker, IGPFunction
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		public virtual extern bool IsLicensed();
		/// <summary>
		/// The returned object is marshalled from a COM VARIANT.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.Struct)]
		public virtual extern object GetRenderer([In] [MarshalAs(UnmanagedType.Interface)]IGPParameter pParam);
		/// <summary>
		/// updateValues is passed through unchanged, and the result comes back as an IGPMessages
		/// reference.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.Interface)]
		public virtual extern ESRI.ArcGIS.Geodatabase.IGPMessages Validate([In] [MarshalAs(UnmanagedType.Interface)]ESRI.ArcGIS.esriSystem.IArray paramvalues, [In] bool updateValues, [In] [MarshalAs(UnmanagedType.Interface)]IGPEnvironmentManager envMgr);
		/// <summary>
		/// Execute returns void. Callers read its outcome from the message argument, or catch the
		/// exception raised when the COM call fails.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		public virtual extern void Execute([In] [MarshalAs(UnmanagedType.Interface)]ESRI.ArcGIS.esriSystem.IArray paramvalues, [In] [MarshalAs(UnmanagedType.Interface)]ESRI.ArcGIS.esriSystem.ITrackCancel TrackCancel, [In] [MarshalAs(UnmanagedType.Interface)]IGPEnvironmentManager envMgr, [In] [MarshalAs(UnmanagedType.Interface)]ESRI.ArcGIS.Geodatabase.IGPMessages message);
	}
}
