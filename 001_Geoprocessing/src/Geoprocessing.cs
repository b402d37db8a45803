/*
 * Declares .NET wrappers for four COM classes in the ArcGIS geoprocessing library: a raster data
 * type, a formulated raster value, the data type describing that value, and a raster compression
 * setting value. Each class is bound to its COM coclass by a GUID, and every method body is
 * supplied by the runtime, which forwards the call to the native object through the listed
 * interface. The type classes (Name, CreateValue, validation) describe and check values, while the
 * value classes carry the data and can be copied, compared, turned into text, serialized to XML
 * and saved to or loaded from a COM stream. Strings cross the boundary as BSTRs and object
 * arguments as COM interface pointers.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;
namespace ESRI.ArcGIS.Geoprocessing
{
	/// <summary>
	/// ComImport with this Guid makes `new GPRasterDataTypeClass()` create the native COM object
	/// from that CLSID. FCanCreate marks the class as creatable, and ClassInterfaceType.None means
	/// no class interface is generated, so callers reach the members through the implemented
	/// interfaces.
	/// </summary>
	[ComImport()]
	[Guid("1E0EAE49-76A6-48FC-8E6B-93A58E594C11")]
	[TypeLibType( TypeLibTypeFlags.FCanCreate )]
	[ClassInterface( ClassInterfaceType.None)]
	public class GPRasterDataTypeClass : IGPRasterDataType, GPRasterDataType, IGPDataType, IClone
	{
		/// <summary>
		/// InternalCall leaves the body to the runtime, which dispatches to the COM vtable slot.
		/// The returned BSTR is converted into a managed string.
		/// </summary>
		[MethodImpl( MethodImplOptions.InternalCall )]
		[return: MarshalAs( UnmanagedType.BStr )]
		public virtual extern string get_Name();

		[MethodImpl( MethodImplOptions.InternalCall )]
		[return: MarshalAs( UnmanagedType.BStr )]
		public virtual extern string get_DisplayName();

		/// <summary>
		/// Returns a UID object rather than a Guid, so callers read the identifier through the UID
		/// interface.
		/// </summary>
		[MethodImpl( MethodImplOptions.InternalCall )]
		[return: MarshalAs( UnmanagedType.Interface )]
		public virtual extern UID get_ControlCLSID();

		[MethodImpl( MethodImplOptions.InternalCall )]
		[return: MarshalAs( UnmanagedType.Interface )]
		public virtual extern IName get_FullName();

		[MethodImpl( MethodImplOptions.InternalCall )]
		[return: MarshalAs( UnmanagedType.BStr )]
		public virtual extern string get_HelpFile();

		[MethodImpl( MethodImplOptions.InternalCall )]
		public virtual extern int get_HelpContext();

		[MethodImpl( MethodImplOptions.InternalCall )]
		[return: MarshalAs( UnmanagedType.BStr )]
		public virtual extern string get_MetadataFile();

		/// <summary>
		/// Builds a value of this data type from its text form; the text is passed in as a BSTR.
		/// </summary>
		[MethodImpl( MethodImplOptions.InternalCall )]
		[return: MarshalAs( UnmanagedType.Interface )]
		public virtual extern IGPValue CreateValue( [In][MarshalAs(UnmanagedType.BStr)] string text );

		/// <summary>
		/// Reports through the returned IGPMessage whether another data type is accepted where this
		/// one is expected.
		/// </summary>
		[MethodImpl( MethodImplOptions.InternalCall )]
		[return: MarshalAs( UnmanagedType.Interface )]
		public virtual extern IGPMessage ValidateDataType( [In][MarshalAs(UnmanagedType.Interface)] IGPDataType Type );

		/// <summary>
		/// Checks a value against this data type and the given domain, and returns the outcome as a
		/// message object.
		/// </summary>
		[MethodImpl( MethodImplOptions.InternalCall )]
		[return: MarshalAs( UnmanagedType.Interface )]
		public virtual extern IGPMessage ValidateValue( [In][MarshalAs(UnmanagedType.Interface)] IGPValue Value, [In][MarshalAs(UnmanagedType.Interface)] IGPDomain Domain );

		/// <summary>
		/// Clone, Assign, IsEqual and IsIdentical come from IClone: Clone returns a new copy, and
		/// Assign copies the state of src into this existing object.
		/// </summary>
		[MethodImpl( MethodImplOptions.InternalCall )]
		[return: MarshalAs( UnmanagedType.Interface )]
		public virtual extern IClone Clone();

		[MethodImpl( MethodImplOptions.InternalCall )]
		public virtual extern void Assign( [In][MarshalAs(UnmanagedType.Interface)] IClone src );

		/// <summary>
		/// IsEqual compares state, while IsIdentical tests whether other is the same object.
		/// </summary>
		[MethodImpl( MethodImplOptions.InternalCall )]
		public virtual extern bool IsEqual( [In][MarshalAs(UnmanagedType.Interface)] IClone other );

		[MethodImpl( MethodImplOptions.InternalCall )]
		public virtual extern bool IsIdentical( [In][MarshalAs(UnmanagedType.Interface)] IClone other );

	}

	/// <summary>
	/// The value class for a formulated raster. It combines value behaviour (IGPValue),
	/// dataset-like extent and spatial reference (IDEGeoDataset), copying, XML serialization and
	/// stream persistence, all backed by one native object.
	/// </summary>
	[ComImport()]
	[Guid("FFA58E93-059A-435F-AF2B-5A348A882C29")]
	[TypeLibType( TypeLibTypeFlags.FCanCreate )]
	[ClassInterface( ClassInterfaceType.None)]
	public class GPRasterFormulatedClass : IGPRasterFormulated, GPRasterFormulated, IDEGeoDataset, IGPValue, IClone, IXMLSerialize, IPersistStream
	{
		/// <summary>
		/// Value is declared optional and marshalled as a VARIANT, so any boxed managed value, or
		/// none, can be passed along with the distribution type.
		/// </summary>
		[MethodImpl( MethodImplOptions.InternalCall )]
		public virtual extern void Create( [In] esriRasterDistributionEnum Type, [Optional][In][MarshalAs(UnmanagedType.Struct)] ref object Value );

		/// <summary>
		/// Takes a path, a cell size and an extent, and returns the result as an IDERasterDataset.
		/// </summary>
		[MethodImpl( MethodImplOptions.InternalCall )]
		[return: MarshalAs( UnmanagedType.Interface )]
		public virtual extern IDERasterDataset MakeDERasterDataset( [In][MarshalAs(UnmanagedType.BStr)] string PathName, [In] double CellSize, [In][MarshalAs(UnmanagedType.Interface)] IEnvelope Extent );

		/// <summary>
		/// The extent and spatial reference are exposed as get_/set_ method pairs, not as C#
		/// properties, so callers invoke them as methods.
		/// </summary>
		[MethodImpl( MethodImplOptions.InternalCall )]
		[return: MarshalAs( UnmanagedType.Interface )]
		public virtual extern IEnvelope get_Extent();

		[MethodImpl( MethodImplOptions.InternalCall )]
		public virtual extern void set_Extent( [In][MarshalAs(UnmanagedType.Interface)] IEnvelope Extent );

		[MethodImpl( MethodImplOptions.InternalCall )]
		[return: MarshalAs( UnmanagedType.Interface )]
		public virtual extern ISpatialReference get_SpatialReference();

		[MethodImpl( MethodImplOptions.InternalCall )]
		public virtual extern void set_SpatialReference( [In][MarshalAs(UnmanagedType.Interface)] ISpatialReference SpatialReference );

		[MethodImpl( MethodImplOptions.InternalCall )]
		[return: MarshalAs( UnmanagedType.Interface )]
		public virtual extern IGPDataType get_DataType();

		/// <summary>
		/// IsEmpty reports whether the value holds nothing, and Empty clears it.
		/// </summary>
		[MethodImpl( MethodImplOptions.InternalCall )]
		public virtual extern bool IsEmpty();

		[MethodImpl( MethodImplOptions.InternalCall )]
		public virtual extern void Empty();

		/// <summary>
		/// GetAsText and SetAsText convert the value to and from its text form. SetAsText returns
		/// an IGPMessage describing the result of parsing.
		/// </summary>
		[MethodImpl( MethodImplOptions.InternalCall )]
		[return: MarshalAs( UnmanagedType.BStr )]
		public virtual extern string GetAsText();

		[MethodImpl( MethodImplOptions.InternalCall )]
		[return: MarshalAs( UnmanagedType.Interface )]
		public virtual extern IGPMessage SetAsText( [In][MarshalAs(UnmanagedType.BStr)] string text );

		[MethodImpl( MethodImplOptions.InternalCall )]
		[return: MarshalAs( UnmanagedType.Interface )]
		public virtual extern IClone Clone();

		[MethodImpl( MethodImplOptions.InternalCall )]
		public virtual extern void Assign( [In][MarshalAs(UnmanagedType.Interface)] IClone src );

		[MethodImpl( MethodImplOptions.InternalCall )]
		public virtual extern bool IsEqual( [In][MarshalAs(UnmanagedType.Interface)] IClone other );

		[MethodImpl( MethodImplOptions.InternalCall )]
		public virtual extern bool IsIdentical( [In][MarshalAs(UnmanagedType.Interface)] IClone other );

		/// <summary>
		/// Serialize writes the state into the supplied IXMLSerializeData, and Deserialize reads it
		/// back from the same kind of object.
		/// </summary>
		[MethodImpl( MethodImplOptions.InternalCall )]
		public virtual extern void Serialize( [In][MarshalAs(UnmanagedType.Interface)] IXMLSerializeData data );

		[MethodImpl( MethodImplOptions.InternalCall )]
		public virtual extern void Deserialize( [In][MarshalAs(UnmanagedType.Interface)] IXMLSerializeData data );

		/// <summary>
		/// Part of IPersistStream: pClassID receives the coclass GUID that identifies which class
		/// can load the saved stream.
		/// </summary>
		[MethodImpl( MethodImplOptions.InternalCall )]
		public virtual extern void GetClassID( out Guid pClassID );

		[MethodImpl( MethodImplOptions.InternalCall )]
		public virtual extern void IsDirty();

		/// <summary>
		/// Load reads state from a COM IStream, which must contain data written by Save.
		/// </summary>
		[MethodImpl( MethodImplOptions.InternalCall )]
		public virtual extern void Load( [In][MarshalAs(UnmanagedType.Interface)] IStream pstm );

		/// <summary>
		/// fClearDirty is a COM BOOL passed as int: a nonzero value asks the object to clear its
		/// dirty flag after saving.
		/// </summary>
		[MethodImpl( MethodImplOptions.InternalCall )]
		public virtual extern void Save( [In][MarshalAs(UnmanagedType.Interface)] IStream pstm, [In] int fClearDirty );

		/// <summary>
		/// Reports an upper bound on the bytes Save will write, as an unsigned 64-bit COM
		/// structure.
		/// </summary>
		[MethodImpl( MethodImplOptions.InternalCall )]
		public virtual extern void GetSizeMax( out _ULARGE_INTEGER pcbSize );

	}

	/// <summary>
	/// The data type that describes formulated raster values. It has the same type members as
	/// GPRasterDataTypeClass and also implements IDEGeoDatasetType.
	/// </summary>
	[ComImport()]
	[ClassInterface( ClassInterfaceType.None)]
	[TypeLibType( TypeLibTypeFlags.FCanCreate )]
	[Guid("3F0B0C21-F0E9-48F0-BE22-72A4A405BF8A")]
	public class GPRasterFormulatedTypeClass : IGPRasterFormulatedType, GPRasterFormulatedType, IDEGeoDatasetType, IGPDataType, IClone
	{
		/// <summary>
		/// Name and DisplayName are separate BSTR getters; each call fetches the string afresh from
		/// the native object.
		/// </summary>
		[MethodImpl( MethodImplOptions.InternalCall )]
		[return: MarshalAs( UnmanagedType.BStr )]
		public virtual extern string get_Name();

		[MethodImpl( MethodImplOptions.InternalCall )]
		[return: MarshalAs( UnmanagedType.BStr )]
		public virtual extern string get_DisplayName();

		[MethodImpl( MethodImplOptions.InternalCall )]
		[return: MarshalAs( UnmanagedType.Interface )]
		public virtual extern UID get_ControlCLSID();

		[MethodImpl( MethodImplOptions.InternalCall )]
		[return: MarshalAs( UnmanagedType.Interface )]
		public virtual extern IName get_FullName();

		[MethodImpl( MethodImplOptions.InternalCall )]
		[return: MarshalAs( UnmanagedType.BStr )]
		public virtual extern string get_HelpFile();

		[MethodImpl( MethodImplOptions.InternalCall )]
		public virtual extern int get_HelpContext();

		[MethodImpl( MethodImplOptions.InternalCall )]
		[return: MarshalAs( UnmanagedType.BStr )]
		public virtual extern string get_MetadataFile();

		/// <summary>
		/// Creates a formulated raster value from text. The result comes back only as the general
		/// IGPValue interface, so callers must cast it to reach the raster members.
		/// </summary>
		[MethodImpl( MethodImplOptions.InternalCall )]
		[return: MarshalAs( UnmanagedType.Interface )]
		public virtual extern IGPValue CreateValue( [In][MarshalAs(UnmanagedType.BStr)] string text );

		[MethodImpl( MethodImplOptions.InternalCall )]
		[return: MarshalAs( UnmanagedType.Interface )]
		public virtual extern IGPMessage ValidateDataType( [In][MarshalAs(UnmanagedType.Interface)] IGPDataType Type );

		[MethodImpl( MethodImplOptions.InternalCall )]
		[return: MarshalAs( UnmanagedType.Interface )]
		public virtual extern IGPMessage ValidateValue( [In][MarshalAs(UnmanagedType.Interface)] IGPValue Value, [In][MarshalAs(UnmanagedType.Interface)] IGPDomain Domain );

		/// <summary>
		/// Clone returns the general IClone interface, so the copy must be cast back to a type
		/// interface before use.
		/// </summary>
		[MethodImpl( MethodImplOptions.InternalCall )]
		[return: MarshalAs( UnmanagedType.Interface )]
		public virtual extern IClone Clone();

		[MethodImpl( MethodImplOptions.InternalCall )]
		public virtual extern void Assign( [In][MarshalAs(UnmanagedType.Interface)] IClone src );

		[MethodImpl( MethodImplOptions.InternalCall )]
		public virtual extern bool IsEqual( [In][MarshalAs(UnmanagedType.Interface)] IClone other );

		[MethodImpl( MethodImplOptions.InternalCall )]
		public virtual extern bool IsIdentical( [In][MarshalAs(UnmanagedType.Interface)] IClone other );

	}

	/// <summary>
	/// A value class holding a raster compression setting. It has value, copy, XML and stream
	/// persistence members, but no extent or spatial reference.
	/// </summary>
	[ComImport()]
	[ClassInterface( ClassInterfaceType.None)]
	[TypeLibType( TypeLibTypeFlags.FCanCreate )]
	[Guid("21AFA897-84AE-411F-9BF9-140448E3B070")]
	public class GPRasterGDBEnvCompressionClass : IGPRasterGDBEnvCompression, GPRasterGDBEnvCompression, IGPValue, IClone, IXMLSerialize, IPersistStream
	{
		/// <summary>
		/// Returns the data type object that describes this value, which can then be used to
		/// validate it or to create new values.
		/// </summary>
		[MethodImpl( MethodImplOptions.InternalCall )]
		[return: MarshalAs( UnmanagedType.Interface )]
		public virtual extern IGPDataType get_DataType();

		[MethodImpl( MethodImplOptions.InternalCall )]
		public virtual extern bool IsEmpty();

		[MethodImpl( MethodImplOptions.InternalCall )]
		public virtual extern void Empty();

		/// <summary>
		/// GetAsText returns the setting as a BSTR string.
		/// </summary>
		[MethodImpl( MethodImplOptions.InternalCall )]
		[return: MarshalAs( UnmanagedType.BStr )]
		public virtual extern string GetAsText();

		/// <summary>
		/// Parsing problems in the text are reported through the returned IGPMessage.
		/// </summary>
		[MethodImpl( MethodImplOptions.InternalCall )]
		[return: MarshalAs( UnmanagedType.Interface )]
		public virtual extern IGPMessage SetAsText( [In][MarshalAs(UnmanagedType.BStr)] string text );

		[MethodImpl( MethodImplOptions.InternalCall )]
		[return: MarshalAs( UnmanagedType.Interface )]
		public virtual extern IClone Clone();

		[MethodImpl( MethodImplOptions.InternalCall )]
		public virtual extern void Assign( [In][MarshalAs(UnmanagedType.Interface)] IClone src );

		[MethodImpl( MethodImplOptions.InternalCall )]
		public virtual extern bool IsEqual( [In][MarshalAs(UnmanagedType.Interface)] IClone other );

		[MethodImpl( MethodImplOptions.InternalCall )]
		public virtual extern bool IsIdentical( [In][MarshalAs(UnmanagedType.Interface)] IClone other );

		/// <summary>
		/// XML serialization goes through IXMLSerializeData, separately from the binary stream
		/// persistence below.
		/// </summary>
		[MethodImpl( MethodImplOptions.InternalCall )]
		public virtual extern void Serialize( [In][MarshalAs(UnmanagedType.Interface)] IXMLSerializeData data );

		[MethodImpl( MethodImplOptions.InternalCall )]
		public virtual extern void Deserialize( [In][MarshalAs(UnmanagedType.Interface)] IXMLSerializeData data );

		[MethodImpl( MethodImplOptions.InternalCall )]
		public virtual extern void GetClassID( out Guid pClassID );

		[MethodImpl( MethodImplOptions.InternalCall )]
		public virtual extern void IsDirty();

		/// <summary>
		/// Fills the object from a stream, with the same contract as Load on
		/// GPRasterFormulatedClass.
		/// </summary>
		[MethodImpl( MethodImplOptions.InternalCall )]
		public virtual extern void Load( [In][MarshalAs(UnmanagedType.Interface)] IStream pstm );

		/// <summary>
		/// Writes the current state to pstm; passing a nonzero fClearDirty resets the dirty state.
		/// </summary>
		[MethodImpl( MethodImplOptions.InternalCall )]
		public virtual extern void Save( [In][MarshalAs(UnmanagedType.Interface)] IStream pstm, [In] int fClearDirty );

		/// <summary>
		/// pcbSize is an out ULARGE_INTEGER that receives the maximum size Save may need.
		/// </summary>
		[MethodImpl( MethodImplOptions.InternalCall )]
		public virtual extern void GetSizeMax( out _ULARGE_INTEGER pcbSize );

	}
}
