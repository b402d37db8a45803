// Stand-in for ArcGIS (ArcObjects Geoprocessing): the interfaces, coclass interfaces and enums that the 001_Geoprocessing COM declarations implement or name, declarations only.
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Geoprocessing
{
  public partial interface IGPFunction
  {
    bool IsLicensed();
    object GetRenderer(IGPParameter pParam);
    IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr);
    void Execute(IArray paramvalues, ITrackCancel TrackCancel, IGPEnvironmentManager envMgr, IGPMessages message);
  }

  public partial interface IGPParameter { }
  public partial interface IGPEnvironmentManager { }
  public partial interface IGPParameterEdit { }
  public partial interface IGPParameterInfo { }
  public partial interface IGPChoiceList { }
  public partial interface IGPVariant { }
  public partial interface IGPDouble { }
  public partial interface IGPDoubleType { }
  public partial interface IGPStringType { }
  public partial interface IGPEnvelopeType { }
  public partial interface IGPRasterDataType { }
  public partial interface IGPRasterFormulatedType { }
  public partial interface IGPRasterGDBEnvCompression { }

  public partial interface IGPEnvelope
  {
    void SetCoords(double XMin, double YMin, double XMax, double YMax);
  }

  public partial interface IGPEnvironment
  {
    void AddDependency(string Name);
  }

  public partial interface IGPRasterFormulated
  {
    void Create(esriRasterDistributionEnum Type, ref object Value);
    IDERasterDataset MakeDERasterDataset(string PathName, double CellSize, IEnvelope Extent);
  }

  // The raster classes of Geoprocessing.cs implement the data type and value interfaces in accessor
  // method form (get_Name() for Name); their unqualified names find these before the Geodatabase ones.
  public partial interface IGPDataType
  {
    string get_Name();
    string get_DisplayName();
    UID get_ControlCLSID();
    IName get_FullName();
    string get_HelpFile();
    int get_HelpContext();
    string get_MetadataFile();
    IGPValue CreateValue(string text);
    IGPMessage ValidateDataType(IGPDataType Type);
    IGPMessage ValidateValue(IGPValue Value, IGPDomain Domain);
  }

  public partial interface IGPValue
  {
    IGPDataType get_DataType();
    bool IsEmpty();
    void Empty();
    string GetAsText();
    IGPMessage SetAsText(string text);
  }

  /// <summary>
  /// These enums have no members in this stub, while in ArcObjects each one has named values, such
  /// as input and output for the parameter direction and required, optional and derived for the
  /// parameter type.
  /// </summary>
  public enum esriGPParameterDirection { }
  public enum esriGPParameterType { }
  public enum esriRasterDistributionEnum { }
  public enum esriRandomNumberGeneratorType { }

  // Coclass interfaces.
  public partial interface GPDouble { }
  public partial interface GPDoubleType { }
  public partial interface GPDeleteMapServerCache { }
  public partial interface GPESRIAvailableFonts { }
  public partial interface GPESRICreateFeatureServiceReplica { }
  public partial interface GPESRILaunchWorker { }
  public partial interface GPESRISyncFeatureServiceReplica { }
  public partial interface GPUpgradeCacheStorageFormat { }
  public partial interface GPUpgradeCacheStorageFormatWorker { }
  public partial interface GPUpgradeMapServerCacheStorageFormat { }
  public partial interface GPServerCachingManageMapCacheTiles { }
  public partial interface GPServerCachingManageMapCacheTilesWorker { }
  public partial interface GPServerCachingValidateMapCacheTiles { }
  public partial interface GPServerCachingValidateMapCacheTilesWorker { }
  public partial interface GPRasterDataType { }
  public partial interface GPRasterFormulated { }
  public partial interface GPRasterFormulatedType { }
  public partial interface GPRasterGDBEnvCompression { }
  public partial interface GPEncryptedString { }
  public partial interface GPEncryptedStringType { }
  public partial interface GPEnvelope { }
  public partial interface GPEnvelopeType { }
  public partial interface GPEnvironment { }
}
