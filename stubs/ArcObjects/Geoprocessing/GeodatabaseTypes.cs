// Stand-in for ArcGIS (ArcObjects Geodatabase): the geoprocessing value, data type and dataset interfaces that the 001_Geoprocessing COM declarations implement or name, declarations only.
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Geodatabase
{
  public partial interface IGPDataType
  {
    string Name { get; }
    string DisplayName { get; }
    UID ControlCLSID { get; }
    IName FullName { get; }
    string HelpFile { get; }
    int HelpContext { get; }
    string MetadataFile { get; }
    IGPValue CreateValue(string text);
    IGPMessage ValidateDataType(IGPDataType Type);
    IGPMessage ValidateValue(IGPValue Value, IGPDomain Domain);
  }

  public partial interface IGPValue
  {
    IGPDataType DataType { get; }
    bool IsEmpty();
    void Empty();
    string GetAsText();
    IGPMessage SetAsText(string text);
  }

  public partial interface IGPMessage { }
  public partial interface IGPMessages { }
  public partial interface IGPDomain { }

  public partial interface IDEGeoDataset
  {
    IEnvelope get_Extent();
    void set_Extent(IEnvelope Extent);
    ISpatialReference get_SpatialReference();
    void set_SpatialReference(ISpatialReference SpatialReference);
  }

  public partial interface IDEGeoDatasetType { }
  public partial interface IDERasterDataset { }
}
