// Stand-in for ArcGIS (ArcGIS Server): the server object helper that hands a server object extension its server object.

namespace ESRI.ArcGIS.Server
{
  /// <summary>Hands the server object (e.g. a map server) to the extensions that the host initializes with it.</summary>
  public partial class ServerObjectHelperClass : IServerObjectHelper
  {
    public ServerObjectHelperClass(object serverObject) { ServerObject = serverObject; }

    public object ServerObject { get; private set; }
  }
}
