// Stand-in for ArcGIS (ArcObjects esriSystem): the licence and UID classes that the LRS server extension creates, and the indexed property helper.
using System;

namespace ESRI.ArcGIS.esriSystem
{
  /// <summary>The licence of this host: the server product, and no Location Referencing extension, ever.</summary>
  public partial class AoInitializeClass : IAoInitialize
  {
    public esriLicenseProductCode InitializedProduct() { return esriLicenseProductCode.esriLicenseProductCodeArcServer; }

    public esriLicenseStatus IsExtensionCodeAvailable(esriLicenseProductCode productCode, esriLicenseExtensionCode extensionCode)
    {
      return esriLicenseStatus.esriLicenseNotLicensed;
    }
  }

  /// <summary>A class or interface id (a GUID or a ProgID) as text.</summary>
  public partial class UIDClass : UID
  {
    public object Value { get; set; }
  }

  /// <summary>A COM indexed property (<c>x.Value[i]</c>, <c>x.Field[i]</c>, ...) over the owner's get_ accessor.</summary>
  public sealed class IndexedProperty<T>
  {
    readonly Func<int, T> _get;

    public IndexedProperty(Func<int, T> get) { _get = get; }

    public T this[int index] { get { return _get(index); } }
  }
}
