// Stand-in for ArcGIS (ArcObjects esriSystem): the licence and UID classes that the LRS server extension creates.
using System;

namespace ESRI.ArcGIS.esriSystem
{
  public partial class AoInitializeClass : IAoInitialize
  {
    public esriLicenseProductCode InitializedProduct() { throw new NotImplementedException(); }
    public esriLicenseStatus IsExtensionCodeAvailable(esriLicenseProductCode productCode, esriLicenseExtensionCode extensionCode) { throw new NotImplementedException(); }
  }

  public partial class UIDClass : UID
  {
    public object Value { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
  }

  /// <summary>A COM indexed property (<c>x.Value[i]</c>, <c>x.Field[i]</c>, ...) over the owner's get_/set_ accessors.</summary>
  public sealed class IndexedProperty<T>
  {
    readonly Func<int, T> _get;
    readonly Action<int, T> _set;

    public IndexedProperty(Func<int, T> get, Action<int, T> set = null)
    {
      _get = get;
      _set = set;
    }

    public T this[int index]
    {
      get { return _get(index); }
      set
      {
        if (_set == null) throw new NotSupportedException("The property is read-only.");
        _set(index, value);
      }
    }
  }
}
