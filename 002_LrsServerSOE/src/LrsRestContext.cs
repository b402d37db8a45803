namespace ESRI.Solutions.LRSServer
{
  using System;
  using System.Collections.Specialized;

  using ESRI.ArcGIS.Carto;
  using ESRI.ArcGIS.Geodatabase;
  using ESRI.ArcGIS.Geometry;
  using ESRI.ArcGIS.esriSystem;
  using ESRI.ArcGIS.SOESupport;
  using ESRI.Solutions.LRSServer.Model;

  /// <summary>
  /// Keeps a variety of objects handy for a given REST request: REST inputs,
  /// ArcObjects objects, LRS model objects, etc.
  /// </summary>
  internal class LrsRestContext
  {
    public NameValueCollection BoundVariables;
    public JsonObject OperationInput;
    public string OutputFormat;
    public string RequestProperties;
    public string ResponseProperties;
    public string Capabilities;
    public IMapServer3 MapServer;
    public MapInfo MapInfo;

    /// <summary>
    /// The index of the current network layer in the REST parameters.
    /// </summary>
    public int? CurrentNetworkLayerIndex
    {
      get
      {
        return ParseLayerIndex("networkLayers");
      }
    }

    /// <summary>
    /// The index of the current event layer in the REST parameters.
    /// </summary>
    public int? CurrentEventLayerIndex
    {
      get
      {
        return ParseLayerIndex("eventLayers");
      }
    }

    /// <summary>
    /// Parses a REST bound variable (i.e. {foo1234}) as an integer layer ID.
    /// If not a valid layer ID, returns null.
    /// </summary>
    public int? ParseLayerIndex(string collectionName)
    {
      // A missing or empty token, a non-numeric token, or a value outside the int range all give
      // null. An unset BoundVariables also gives null.
      try
      {
        // The key is the collection name plus "ID", so "networkLayers" reads "networkLayersID".
        string idToken = BoundVariables[collectionName + "ID"];
        if (!String.IsNullOrEmpty(idToken))
          return Convert.ToInt32(idToken);
      }
      catch { } // Just swallow. This is a method You can call when you WANT to fail.
      return null;
    }

    /// <summary>
    /// The MapLayerInfos of the parent MSD.
    /// </summary>
    public IMapLayerInfos MapLayerInfos
    {
      // This is fetched from the server again on every access and is not cached.
      get { return MapServer.GetServerInfo(MapServer.DefaultMapName).MapLayerInfos; }
    }

    /// <summary>
    /// The spatial reference of the parent MSD / ArcSDE Feature Dataset.
    /// </summary>
    public ISpatialReference MapSpatialReference
    {
      get { return MapInfo.MapSpatialReference; }
    }

    /// <summary>
    /// Maximum number of records to be returned per REST operation.
    /// </summary>
    public int MaxRecordCount
    {
      get
      {
        IMapServerInit mapServerInit = MapServer as IMapServerInit;
        if (mapServerInit != null)
          return mapServerInit.MaxRecordCount;
        // This default applies when the map server does not expose IMapServerInit.
        return 1000;
      }
    }

    /// <summary>
    /// Retrieve an IFeatureClass for the given LayerIndex using the
    /// IMapServerDataAccess interface of the parent MSD.
    /// </summary>
    public IFeatureClass GetDataSource(int layerId)
    {
      // The cast throws if MapServer lacks IMapServerDataAccess. The result is null when the data
      // source is not a feature class.
      return ((IMapServerDataAccess)MapServer).GetDataSource(MapServer.DefaultMapName, layerId) as IFeatureClass;
    }

    /// <summary>
    /// Retrieves the username for the current web request.
    /// </summary>
    public string GetRequestUser()
    {
      // Any failure along this chain is logged as a warning and yields "". This method never
      // returns null.
      try
      {
        UID uid = new UIDClass();
        uid.Value = LRSServer.EsriServerEnvironment2CLSID;
        IEnvironmentManager envMgr = Activator.CreateInstance(Type.GetTypeFromProgID("esriSystem.EnvironmentManager")) as IEnvironmentManager;
        if (envMgr != null)
        {
          var svrEnv = envMgr.GetEnvironment(uid);
          if (svrEnv != null)
          {
            IServerEnvironment2 svrEnv2 = (IServerEnvironment2)svrEnv;
            if (svrEnv2 != null)
            {
              var userInfo = svrEnv2.UserInfo;
              if (userInfo != null)
                return userInfo.Name ?? "";
            }
          }
        }
      }
      catch (Exception ex)
      {
        LrsRestContext.LogWarningMessage("Unable to retrieve the username for the current web request. " + ex.ToString());
      }

      return "";
    }

    #region Logging Methods

    public void LogError(string componentLabel, string message)
    {
      LogMessage(ServerLogger.msgType.error, componentLabel, message);
    }

    /// <summary>
    /// Static version of LogError
    /// </summary>
    public static void LogErrorMessage(string message)
    {
      LogMessage(ServerLogger.msgType.error, null, message);
    }
    public static void LogErrorMessage(string componentLabel, string message)
    {
      LogMessage(ServerLogger.msgType.error, componentLabel, message);
    }

    public void LogWarning(string componentLabel, string message)
    {
      LogMessage(ServerLogger.msgType.warning, componentLabel, message);
    }

    /// <summary>
    /// Static version of LogWarning
    /// </summary>
    public static void LogWarningMessage(string message)
    {
      LogMessage(ServerLogger.msgType.warning, null, message);
    }
    public static void LogWarningMessage(string componentLabel, string message)
    {
      LogMessage(ServerLogger.msgType.warning, componentLabel, message);
    }

    public void LogDebug(string componentLabel, string message)
    {
      LogMessage(ServerLogger.msgType.debug, componentLabel, message);
    }

    /// <summary>
    /// Static version of LogDebug
    /// </summary>
    public static void LogDebugMessage(string message)
    {
      LogMessage(ServerLogger.msgType.debug, null, message);
    }
    public static void LogDebugMessage(string componentLabel, string message)
    {
      LogMessage(ServerLogger.msgType.debug, componentLabel, message);
    }

    static void LogMessage(ServerLogger.msgType msgType, string componentLabel, string message)
    {
      // The label is LogName alone for a null or empty component. Otherwise it is LogName, then
      // ".", then the component, so "Query" gives LogName + ".Query".
      var label = LRSServer.LogName + (String.IsNullOrEmpty(componentLabel) ? "" : "." + componentLabel);
      _logger.LogMessage(msgType, label, 9100, TruncateLogMessage(message));
    }

    private static string TruncateLogMessage(string message)
    {
      // A 1500-character message keeps its first 1000 characters and gains "... (truncated)". Null
      // and shorter messages pass through unchanged.
      int maxLogMessageLength = 1000;
      if (message != null && message.Length > maxLogMessageLength)
      {
        message = message.Substring(0, maxLogMessageLength) + "... (truncated)";
      }
      return message;
    }

    #endregion Logging Methods

    /// <summary>
    /// One static logger is shared by every instance and static logging method.
    /// </summary>
    static readonly ServerLogger _logger = new ServerLogger();
  }
}
