// Stand-in for ArcGIS (ArcObjects esriSystem): the system interfaces that the 001_Geoprocessing COM declarations implement or name, declarations only.
using System;

namespace ESRI.ArcGIS.esriSystem
{
  public partial interface IClone
  {
    IClone Clone();
    void Assign(IClone src);
    bool IsEqual(IClone other);
    bool IsIdentical(IClone other);
  }

  public partial interface IXMLSerialize
  {
    void Serialize(IXMLSerializeData data);
    void Deserialize(IXMLSerializeData data);
  }

  public partial interface IPersistStream
  {
    void GetClassID(out Guid pClassID);
    void IsDirty();
    void Load(IStream pstm);
    void Save(IStream pstm, int fClearDirty);
    void GetSizeMax(out _ULARGE_INTEGER pcbSize);
  }

  /// <summary>
  /// The library's struct carries the size in a QuadPart field, but this one has no fields.
  /// </summary>
  public struct _ULARGE_INTEGER { }

  public partial interface IStream { }
  public partial interface IXMLSerializeData { }
  public partial interface IArray { }
  public partial interface ITrackCancel { }
  public partial interface IName { }
  public partial interface IEnumBSTR { }
  public partial interface IStringArray { }
}
