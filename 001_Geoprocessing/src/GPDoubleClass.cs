/*
 * Wraps a COM-creatable geoprocessing double value so .NET code can create it with new. Its extern
 * members are forwarded to the COM object named by the Guid. One object serves several interfaces:
 * text conversion through IGPValue, copying and comparison through IClone, and persistence through
 * IXMLSerialize and IPersistStream. State written through one interface is read back through the
 * others, because all of them act on the same underlying COM object.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ESRI.ArcGIS.Geoprocessing
{
	/// <summary>
	/// FCanCreate lets new construct the object. ClassInterfaceType.None means its members are
	/// exposed only through the listed interfaces.
	/// </summary>
	[ComImport]
	[ClassInterface(ClassInterfaceType.None)]
	[TypeLibType(TypeLibTypeFlags.FCanCreate)]
	[Guid("374C4574-5D6E-4D77-9A67-5489C6BBE932")]
	public class GPDoubleClass : GPDouble, ESRI.ArcGIS.Geodatabase.IGPValue, IGPVariant, IGPDouble, ESRI.ArcGIS.esriSystem.IClone, ESRI.ArcGIS.esriSystem.IXMLSerialize, ESRI.ArcGIS.esriSystem.IPersistStream
	{
		/// <summary>
		/// The data type comes back as an interface reference, so callers can inspect the value's
		/// type without knowing the concrete class.
		/// </summary>
		public virtual extern ESRI.ArcGIS.Geodatabase.IGPDataType DataType
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}
		[MethodImpl(MethodImplOptions.InternalCall)]
		public virtual extern bool IsEmpty();
		[MethodImpl(MethodImplOptions.InternalCall)]
		public virtual extern void Empty();
		/// <summary>
		/// The text is marshalled as a COM BSTR and converted to a .NET string on return.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.BStr)]
		public virtual extern string GetAsText();
		/// <summary>
		/// Parsing feedback comes back as an IGPMessage return value rather than an exception, so
		/// callers must inspect the returned message.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.Interface)]
		public virtual extern ESRI.ArcGIS.Geodatabase.IGPMessage SetAsText([In] [MarshalAs(UnmanagedType.BStr)]string text);
		/// <summary>
		/// Clone hands back an IClone reference; callers cast it to the interface they need.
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
		[MethodImpl(MethodImplOptions.InternalCall)]
		public virtual extern void Serialize([In] [MarshalAs(UnmanagedType.Interface)]ESRI.ArcGIS.esriSystem.IXMLSerializeData data);
		[MethodImpl(MethodImplOptions.InternalCall)]
		public virtual extern void Deserialize([In] [MarshalAs(UnmanagedType.Interface)]ESRI.ArcGIS.esriSystem.IXMLSerializeData data);
		/// <summary>
		/// The class identifier is returned through an out Guid instead of a return value, matching
		/// the COM signature shape.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		public virtual extern void GetClassID(out Guid pClassID);
		[MethodImpl(MethodImplOptions.InternalCall)]
		public virtual extern void IsDirty();
		[MethodImpl(MethodImplOptions.InternalCall)]
		public virtual extern void Load([In] [MarshalAs(UnmanagedType.Interface)]ESRI.ArcGIS.esriSystem.IStream pstm);
		/// <summary>
		/// fClearDirty is passed as an int because the COM signature takes a BOOL, so nonzero means
		/// true.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		public virtual extern void Save([In] [MarshalAs(UnmanagedType.Interface)]ESRI.ArcGIS.esriSystem.IStream pstm, [In] int fClearDirty);
		/// <summary>
		/// The maximum size arrives as a _ULARGE_INTEGER struct through an out parameter.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		public virtual extern void GetSizeMax(out ESRI.ArcGIS.esriSystem._ULARGE_INTEGER pcbSize);
	}
}
