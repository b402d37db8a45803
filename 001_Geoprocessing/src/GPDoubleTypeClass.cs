/*
 * Describes the double data type to the geoprocessing framework through a COM-creatable wrapper
 * whose extern members are forwarded to the COM object named by the Guid. Read-only properties
 * report names, help and metadata locations, and the control CLSID. CreateValue builds a value
 * from text. ValidateDataType and ValidateValue check a candidate type, or a value against a
 * domain. The IClone members copy and compare type objects.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ESRI.ArcGIS.Geoprocessing
{
	/// <summary>
	/// ClassInterfaceType.None leaves these members reachable only through IGPDataType,
	/// IGPDoubleType and IClone.
	/// </summary>
	[ComImport]
	[ClassInterface(ClassInterfaceType.None)]
	[TypeLibType(TypeLibTypeFlags.FCanCreate)]
	[Guid("2F418EF4-0FB4-40DB-9780-B5EE3926143E")]
	public class GPDoubleTypeClass : GPDoubleType, ESRI.ArcGIS.Geodatabase.IGPDataType, IGPDoubleType, ESRI.ArcGIS.esriSystem.IClone
	{
		/// <summary>
		/// All string properties here are marshalled from COM BSTRs. Each has a getter only, so
		/// none of them can be set from .NET.
		/// </summary>
		public virtual extern string Name
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
		}
		public virtual extern string DisplayName
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
		}
		/// <summary>
		/// ControlCLSID is returned as a UID object rather than a Guid, following the COM
		/// interface.
		/// </summary>
		public virtual extern ESRI.ArcGIS.esriSystem.UID ControlCLSID
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}
		public virtual extern ESRI.ArcGIS.esriSystem.IName FullName
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}
		public virtual extern string HelpFile
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
		}
		/// <summary>
		/// HelpContext is a plain int and needs no marshalling attribute.
		/// </summary>
		public virtual extern int HelpContext
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			get;
		}
		public virtual extern string MetadataFile
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
		}
		/// <summary>
		/// CreateValue turns text into an IGPValue. The text travels as a BSTR and the result comes
		/// back as an interface reference.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.Interface)]
		public virtual extern ESRI.ArcGIS.Geodatabase.IGPValue CreateValue([In] [MarshalAs(UnmanagedType.BStr)]string text);
		/// <summary>
		/// The check reports its outcome as a returned IGPMessage, so callers examine the message
		/// instead of catching an exception.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.Interface)]
		public virtual extern ESRI.ArcGIS.Geodatabase.IGPMessage ValidateDataType([In] [MarshalAs(UnmanagedType.Interface)]ESRI.ArcGIS.Geodatabase.IGPDataType Type);
		/// <summary>
		/// The value is checked against the supplied IGPDomain, and the outcome is again reported
		/// in the returned IGPMessage.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.Interface)]
		public virtual extern ESRI.ArcGIS.Geodatabase.IGPMessage ValidateValue([In] [MarshalAs(UnmanagedType.Interface)]ESRI.ArcGIS.Geodatabase.IGPValue Value, [In] [MarshalAs(UnmanagedType.Interface)]ESRI.ArcGIS.Geodatabase.IGPDomain Domain);
		/// <summary>
		/// Clone returns an IClone reference to a new COM object that callers cast as needed.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.Interface)]
		public virtual extern ESRI.ArcGIS.esriSystem.IClone Clone();
		[MethodImpl(MethodImplOptions.InternalCall)]
		public virtual extern void Assign([In] [MarshalAs(UnmanagedType.Interface)]ESRI.ArcGIS.esriSystem.IClone src);
		[MethodImpl(MethodImplOptions.InternalCall)]
		public virtual extern bool IsEqual([In] [MarshalAs(UnmanagedType.Interface)]ESRI.ArcGIS.esriSystem.IClone other);
		[MethodImpl(MethodImplOptions.InternalCall)]
		public virtual extern bool IsIdentical([In] [MarshalAs(UnmanagedType.Interface)]ESRI.ArcGIS.esriSystem.IClone other);
	}
}
