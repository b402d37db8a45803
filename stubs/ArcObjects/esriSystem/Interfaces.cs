// Stand-in for ArcGIS (ArcObjects esriSystem): licensing, environment and REST request interfaces that the LRS server extension calls.
namespace ESRI.ArcGIS.esriSystem
{
  public enum esriLicenseProductCode
  {
    esriLicenseProductCodeArcServer = 50,
  }

  public enum esriLicenseExtensionCode
  {
    esriLicenseExtensionCodeLocationReferencing = 72,
    esriLicenseExtensionCodeLocationReferencingAdv = 79,
  }

  /// <summary>
  /// This stub declares only four of the library's statuses, with the library's numbers;
  /// unavailable, failure, not-initialized and checked-in are absent.
  /// </summary>
  public enum esriLicenseStatus
  {
    esriLicenseAvailable = 10,
    esriLicenseNotLicensed = 20,
    esriLicenseAlreadyInitialized = 50,
    esriLicenseCheckedOut = 70,
  }

  public enum esriUnits
  {
    esriUnknownUnits = 0,
    esriInches = 1,
    esriPoints = 2,
    esriFeet = 3,
    esriYards = 4,
    esriMiles = 5,
    esriNauticalMiles = 6,
    esriMillimeters = 7,
    esriCentimeters = 8,
    esriMeters = 9,
    esriKilometers = 10,
    esriDecimalDegrees = 11,
    esriDecimeters = 12,
  }

  public partial interface IAoInitialize
  {
    esriLicenseProductCode InitializedProduct();
    esriLicenseStatus IsExtensionCodeAvailable(esriLicenseProductCode productCode, esriLicenseExtensionCode extensionCode);
  }

  public partial interface UID
  {
    object Value { get; set; }
  }

  public partial interface IEnvironmentManager
  {
    object GetEnvironment(UID id);
  }

  public partial interface IPropertySet
  {
    void GetAllProperties(out object names, out object values);
  }

  public partial interface IServerUserInfo
  {
    string Name { get; }
  }

  public partial interface IServerEnvironment2
  {
    IPropertySet Properties { get; }
    IServerUserInfo UserInfo { get; }
  }

  public partial interface IRESTRequestHandler
  {
    string GetSchema();
    byte[] HandleRESTRequest(string capabilities, string resourceName, string operationName, string operationInput,
      string outputFormat, string requestProperties, out string responseProperties);
  }
}
