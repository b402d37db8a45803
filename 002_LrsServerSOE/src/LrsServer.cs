/*
 * Hosts the linear referencing REST service as an extension of a map service. The constructor
 * builds the whole REST tree once and hands it to SoeRestImpl. Init then checks the LRS license
 * and builds a shared MapInfo. Each HandleRESTRequest passes three gates in order (license flag,
 * initialization flag, then a privilege check that limits users without editing rights to a fixed
 * list of names) before SoeRestImpl dispatches it. Dispatch goes to a delegate made by
 * MakeResourceHandler or MakeOperationHandler, which creates a fresh handler and an LrsRestContext
 * from fields set by Init and HandleRESTRequest. HandleHelper turns the handler's result, or any
 * exception including RestException, into the encoded response.
 */
namespace ESRI.Solutions.LRSServer
{
  using System;
  using System.Collections;
  using System.Collections.Specialized;
  using System.Runtime.InteropServices;
  using System.Linq;
  using System.Diagnostics;
  using System.Diagnostics.CodeAnalysis;
  using System.Reflection.Emit;
  using System.Collections.Generic;

  using ESRI.Solutions.LRSServer.Model;
  using ESRI.Solutions.LRSServer.Handlers;

  using ESRI.ArcGIS.Geodatabase;
  using ESRI.ArcGIS.Carto;
  using ESRI.ArcGIS.Geometry;
  using ESRI.ArcGIS.esriSystem;
  using ESRI.ArcGIS.SOESupport;
  using ESRI.ArcGIS.Server;

  /// <summary>
  /// The fixed Guid with no generated class interface lets the server create this class through
  /// COM. The ServerObjectExtension attribute attaches it to MapServer services with REST enabled,
  /// SOAP disabled and empty capability lists.
  /// </summary>
  [ComVisible(true), Guid("78a2b79e-4c99-4822-bb09-82cfa12e3cf0")]
  [SuppressMessage("Microsoft.Interoperability", "CA1405:ComVisibleTypeBaseTypesShouldBeComVisible", Justification = "Exposed for ArcGIS.")]
  [ClassInterface(ClassInterfaceType.None)]
  [ServerObjectExtension("MapServer",
    AllCapabilities = "",
    DefaultCapabilities = "",
    Description = "Linear Referencing Service Extension",
    DisplayName = "Linear Referencing",
    Properties = "",
    SupportsREST = true,
    SupportsSOAP = false)]
  public class LRSServer : IServerObjectExtension, IRESTRequestHandler
  {
    /// <summary>
    /// The name that labels the log messages of this SOE.
    /// </summary>
    internal const string LogName = "LRSServer";

    /// <summary>
    /// The name of the SOE
    /// </summary>
    private const string _soeName = "LRSServer";

    /// <summary>
    /// The IServerEnvironment2 CLSID
    /// </summary>
    internal const string EsriServerEnvironment2CLSID = "{32D4C328-E473-4615-922C-63C108F55E60}";

    /// <summary>
    /// Indicates if an Advanced or Standard LRS license is available
    /// </summary>
    private bool _isLicensed = false;

    /// <summary>
    /// Indicates if the SOE has been initialized or not
    /// </summary>
    private bool _isInitialized = false;

    #region SOE Armor

    /// <summary>
    /// Names that a user without editing privileges may still call. HandleRESTRequest compares the
    /// operation name, or the resource name when there is no operation, against this list using
    /// exact, case-sensitive matching.
    /// </summary>
    static readonly IList<string> viewerResourcesAndOperations = new List<string> {
      "layers",
      "networkLayers",
      "eventLayers",
      "redlineLayers",
      "locks",
      "centerlineLayers",
      "calibrationPointLayers",
      "intersectionLayers",
      "utilityNetworkLayers",
      "nonLRSLayers",
      "tables",
      "query",
      "geometryToMeasure",
      "measureToGeometry",
      "queryLookupTable", 
      "queryEditLog",
      "queryRouteAssociations",
      "translate"
    }; 

    /// <summary>
    /// Provides the ability to log messages for this SOE.
    /// </summary>
    private ServerLogger _logger;

    /// <summary>
    /// Provides ArcObjects access to this SOE.
    /// </summary>
    private IServerObjectHelper _serverObjectHelper;

    /// <summary>
    /// A handler for REST requests.
    /// </summary>
    private IRESTRequestHandler _requestHandler;

    /// <summary>
    /// A cache of info about the map document's layers.
    /// </summary>
    private MapInfo _mapInfo;

    /// <summary>
    /// The last capabilities string.
    /// </summary>
    private string _lastCapabilities;

    #endregion SOE Armor

    /// <summary>
    /// Default constructor.
    /// </summary>
    public LRSServer()
    {
      // This logger is used for Init, Shutdown and handler failures, while LrsRestContext logs
      // through its own static ServerLogger.
      _logger = new ServerLogger();
      // The schema is built before Init runs. Its delegates capture this instance, so they read
      // _serverObjectHelper, _mapInfo and _lastCapabilities at request time, not at construction
      // time.
      _requestHandler = new SoeRestImpl(_soeName, CreateRestSchema());
    }

    #region IServerObjectExtension Members

    /// <summary>
    /// Provides basic initialization for this SOE.
    /// </summary>
    public void Init(IServerObjectHelper soh)
    {
      // Stop if (re-)Init is called
      _isInitialized = false;

      // Both flags are cleared first, so a failed or repeated Init leaves requests refused until
      // this call reaches its end.
      _isLicensed = false;

      _logger.LogMessage(ServerLogger.msgType.debug, String.Format("{0}.{1}", LogName, "Init"), 9000, LRSServer.LogName + ": initializing SOE");
      // This is stored before the license check because CreateContext later reads ServerObject
      // from it on every request.
      _serverObjectHelper = soh;

      // Check for the LRS extension license
      _logger.LogMessage(ServerLogger.msgType.debug, String.Format("{0}.{1}", LogName, "Init"), 9000, LRSServer.LogName + ": checking for extension license");
      // The standard and advanced LRS extension codes each satisfy the check. Because of
      // short-circuit evaluation, the advanced code is queried only when the standard one is not
      // available.
      IAoInitialize aoInitialize = new AoInitializeClass();
      _isLicensed = IsLicensed(aoInitialize, esriLicenseExtensionCode.esriLicenseExtensionCodeLocationReferencing) ||
        IsLicensed(aoInitialize, esriLicenseExtensionCode.esriLicenseExtensionCodeLocationReferencingAdv);
      if (!_isLicensed)
      {
        // A license failure logs an error and throws, leaving _isLicensed false. If the instance
        // is still called, HandleRESTRequest answers with the license error.
        _logger.LogMessage(ServerLogger.msgType.error, String.Format("{0}.{1}", LogName, "Init"), 9000, "LRS server extension license is not available.");
        throw new Exception(ESRI.Solutions.LRSServer.Properties.Resources.ServerExtensionLicenseNotAvailable);
      }

      // Process the map document's layers
      try
      {
        // MapInfo is built once per Init and the same instance is placed in every request context.
        _mapInfo = MapInfo.Build((IMapServer3)soh.ServerObject, _logger);
      }
      catch (Exception ex)
      {
        // If MapInfo.Build fails, _isLicensed stays true but _isInitialized stays false, so later
        // requests get the not-initialized error instead of the license error.
        _logger.LogMessage(ServerLogger.msgType.error, String.Format("{0}.{1}", LogName, "Init"), 9000, String.Format("{0}: Unable to inspect all the map document layers: {1}", LogName, ex.ToString()));
        throw ex;
      }

      // Done
      _isInitialized = true;
      _logger.LogMessage(ServerLogger.msgType.debug, String.Format("{0}.{1}", LogName, "Init"), 9000, LRSServer.LogName + ": finished initializing SOE");
    }

    /// <summary>
    /// Checks if the LRS extension is available.
    /// </summary>
    bool IsLicensed(IAoInitialize aoInit, esriLicenseExtensionCode extensionCode)
    {
      // The extension status is asked for the product this process was initialized with.
      esriLicenseStatus licenseStatus = aoInit.IsExtensionCodeAvailable(aoInit.InitializedProduct(), extensionCode);
      switch (licenseStatus)
      {
        // Available, already initialized and checked out all count as licensed. Every other status
        // returns false.
        case (ESRI.ArcGIS.esriSystem.esriLicenseStatus.esriLicenseAvailable):
        case (ESRI.ArcGIS.esriSystem.esriLicenseStatus.esriLicenseAlreadyInitialized):
        case (ESRI.ArcGIS.esriSystem.esriLicenseStatus.esriLicenseCheckedOut):
          return true;
      }
      return false;
    }

    /// <summary>
    /// The SOE should dispose itself.
    /// </summary>
    public void Shutdown()
    {
      // Shutdown clears the references so the map server objects can be released. Because
      // _isLicensed is reset, any later HandleRESTRequest returns the license error.
      _logger.LogMessage(ServerLogger.msgType.debug, String.Format("{0}.{1}", LogName, "Shutdown"), 9000, LRSServer.LogName + ": shutting down SOE");
      _serverObjectHelper = null;
      _requestHandler = null;
      _mapInfo = null;
      _isInitialized = false;
      _isLicensed = false;
    }

    #endregion IServerObjectExtension Members

    #region IRESTRequestHandler Members

    /// <summary>
    /// Returns the service description.
    /// </summary>
    public string GetSchema()
    {
      // SoeRestImpl describes the resource tree built in the constructor.
      return _requestHandler.GetSchema();
    }

    /// <summary>
    /// Check whether the connected user has write or higher privileges against the requested
    /// REST endpoint (resource or operation). Returns boolean representing success/failure.
    /// </summary>
    bool DoesConnectedUserHaveLRSEditingPrivileges()
    {
      // Any exception while reading the environment or parsing the request JSON ends in false,
      // which limits the caller to viewer names.
      try
      {
        var uid = new UIDClass();
        uid.Value = EsriServerEnvironment2CLSID;
        // The server environment is looked up by the IServerEnvironment2 CLSID through the
        // EnvironmentManager singleton.
        IEnvironmentManager envMgr = Activator.CreateInstance(Type.GetTypeFromProgID("esriSystem.EnvironmentManager")) as IEnvironmentManager;
        if (envMgr != null)
        {
          var svrEnv = envMgr.GetEnvironment(uid);
          if (svrEnv != null)
          {
            IServerEnvironment2 svrEnv2 = (IServerEnvironment2)svrEnv;
            if (svrEnv2 != null)
            {
              // These are the per-request properties of the server environment. If the object, its
              // properties or a "requestProperties" entry is missing, the method falls through and
              // returns true.
              var requestProps = svrEnv2.Properties;
              if (requestProps != null)
              {
                object propKeys;
                object propValues;
                // GetAllProperties returns two parallel arrays, and the loop below reads each
                // value at the same index as its key.
                requestProps.GetAllProperties(out propKeys, out propValues);
                List<string> keys = ((Array)propKeys)
                  .OfType<string>()
                  .ToList();

                Array values = (Array)propValues;
                for (int i = 0; i < keys.Count; i++)
                {
                  if (keys[i] == "requestProperties")
                  {
                    // The "requestProperties" value is JSON text, parsed here to read the security
                    // provider and privileges.
                    JsonObject json = new JsonObject(values.GetValue(i).ToString());
                    string securityProvider;
                    // Privileges are inspected only for the "portal" security provider. Any other
                    // provider, or a portal request without a "privileges" array, reaches the
                    // return of true that follows.
                    if (json.TryGetString("securityProvider", out securityProvider) && securityProvider == "portal")
                    {
                      object[] objPrivileges = null;
                      // With a privileges array present, one editing privilege is enough. For
                      // example, ["features:user:fullEdit"] returns true at the first match, while
                      // an empty array or one with no edit entry returns false.
                      if (json.TryGetArray("privileges", out objPrivileges) && objPrivileges != null)
                      {
                        foreach (object privilege in objPrivileges)
                        {
                          // Null entries in the array are skipped rather than converted to text.
                          var priv = (privilege != null) ? privilege.ToString() : null;
                          if (priv != null)
                          {
                            if (priv == "features:user:edit" || priv == "features:user:fullEdit")
                            {
                              return true;
                            }   
                          }
                        }
                        // A portal user whose listed privileges contain no edit privilege is
                        // denied editing.
                        return false;
                      }
                    }

                    // Use the default server permissions
                    return true;
                  }
                }
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        // A failure to read privileges is logged as a warning and treated as no editing rights.
        LrsRestContext.LogWarningMessage("Unable to retrieve user privileges for the current web request. " + ex.ToString());
        return false;
      }

      // No "requestProperties" entry was found, so the default server permissions apply.
      return true;
    }

    /// <summary>
    /// Facilitate requests to the REST endpoint.
    /// </summary>
    public byte[] HandleRESTRequest(string capabilities, string resourceName, string operationName, string operationInput, string outputFormat, string requestProperties, out string responseProperties)
    {
      // The license is checked before initialization, so an unlicensed or shut-down instance
      // always reports the license error.
      if (!_isLicensed)
      {
        responseProperties = null;
        return JsonUtil.EncodeResponse(JsonBuilder.BuildErrorObject(500, ESRI.Solutions.LRSServer.Properties.Resources.ServerExtensionLicenseNotAvailable));
      }
      // This is reached when Init has not finished successfully, or when Shutdown has cleared the
      // request handler.
      if (!_isInitialized || _requestHandler == null)
      {
        responseProperties = null;
        return JsonUtil.EncodeResponse(JsonBuilder.BuildErrorObject(500, ESRI.Solutions.LRSServer.Properties.Resources.ServerExtensionNotInitialized));
      }

      // Check user privileges for the requested Resource/Operation
      if (!DoesConnectedUserHaveLRSEditingPrivileges())
      {
        // Check user privileges for the requested Resource/Operation
        string action = String.IsNullOrEmpty(operationName) ? resourceName : operationName;
        // An empty action, as for a request to the root resource, skips the viewer list, so the
        // root is open to every user who passes the first two checks.
        if (!String.IsNullOrEmpty(action))
        {
          // For example, a viewer calling applyEdits or concurrencies gets a 400 error, while
          // networkLayers with no operation, or the geometryToMeasure operation, proceeds. Only
          // the operation name is checked when one is given, so any operation named "query" passes
          // whatever its resource.
          if (viewerResourcesAndOperations.IndexOf(action) == -1)
          {
            responseProperties = null;
            return JsonUtil.EncodeResponse(JsonBuilder.BuildErrorObject(400, ESRI.Solutions.LRSServer.Properties.Resources.NoPrivileges));
          }
        }
      }

      // The capabilities are kept in an instance field that CreateContext reads during the
      // dispatch below. The field is shared, so it holds the value from the most recent request on
      // this instance.
      _lastCapabilities = capabilities;

      // SoeRestImpl routes the request to the delegate of the matching resource or operation.
      return _requestHandler.HandleRESTRequest(
        capabilities,
        resourceName,
        operationName,
        operationInput,
        outputFormat,
        requestProperties,
        out responseProperties);
    }

    /// <summary>
    /// Builds a /rest endpoint.
    /// </summary>
    private RestResource CreateRestSchema()
    {
      //
      // Operations...
      //
      RestOperation applyEdits = new RestOperation("applyEdits",
      new string[]
        {
        "edits",
        "gdbVersion",
        },
      new string[] { JsonHandler.JsonFormat, },
      MakeOperationHandler<ApplyEditsHandler>(),
      true
        );

      // The version operations are attached to the root resource, not to a layer collection.
      RestOperation createVersion = new RestOperation("createVersion",
        new string[]
          {
          "name",
          "parentVersion",
          "description",
          "lrsId",
          },
        new string[] { JsonHandler.JsonFormat, },
        MakeOperationHandler<CreateVersionHandler>()
          );

      RestOperation deleteVersion = new RestOperation("deleteVersion",
        new string[]
          {
          "name",
          "lrsId",
          },
        new string[] { JsonHandler.JsonFormat, },
        MakeOperationHandler<DeleteVersionHandler>()
          );

      RestOperation reconcileVersion = new RestOperation("reconcileVersion",
        new string[]
          {
          "targetVersion",
          "editVersion",
          "withPost",
          "locks",
          "lrsId",
          "checkOnly",
          },
        new string[] { JsonHandler.JsonFormat, },
        MakeOperationHandler<ReconcileVersionHandler>()
          );

      // The measure operations belong to the network layers collection. Their handlers can read
      // the chosen layer ID from the bound variables through
      // LrsRestContext.ParseLayerIndex("networkLayers").
      RestOperation geometryToMeasure = new RestOperation("geometryToMeasure",
      new string[]
        {
        "locations",
        "tolerance",
        "temporalViewDate",
        "inSR",
        "outSR",
        "gdbVersion"
        },
      new string[] { JsonHandler.JsonFormat, },
      MakeOperationHandler<GeometryToMeasureHandler>()
        );

      RestOperation measureToGeometry = new RestOperation("measureToGeometry",
      new string[]
        {
        "locations",
        "temporalViewDate",
        "outSR",
        "gdbVersion"
        },
      new string[] { JsonHandler.JsonFormat, },
      MakeOperationHandler<MeasureToGeometryHandler>()
        );

      // The station operations belong to the event layers collection.
      RestOperation geometryToStation = new RestOperation("geometryToStation",
      new string[]
        {
        "locations",
        "tolerance",
        "temporalViewDate",
        "inSR",
        "outSR",
        "gdbVersion"
        },
      new string[] { JsonHandler.JsonFormat, },
      MakeOperationHandler<GeometryToStationHandler>()
        );

      RestOperation stationToGeometry = new RestOperation("stationToGeometry",
      new string[]
        {
        "locations",
        "temporalViewDate",
        "outSR",
        "gdbVersion"
        },
      new string[] { JsonHandler.JsonFormat, },
      MakeOperationHandler<StationToGeometryHandler>()
        );

      RestOperation translate = new RestOperation("translate",
      new string[]
        {
        "locations",
        "targetNetworkLayerIds",
        "temporalViewDate",
        "gdbVersion"
        },
      new string[] { JsonHandler.JsonFormat, },
      MakeOperationHandler<TranslateHandler>()
        );

      RestOperation concurrencies = new RestOperation("concurrencies",
      new string[]
        {
        "locations",
        "temporalViewDate",
        "fromDate",
        "toDate",
        "gdbVersion"
        },
      new string[] { JsonHandler.JsonFormat, },
      MakeOperationHandler<ConcurrenciesHandler>()
        );

      RestOperation queryAttributeSet = new RestOperation("queryAttributeSet",
      new string[]
        {
        "locations",
        "attributeSet",
        "temporalViewDate",
        "outSR",
        "gdbVersion"
        },
      new string[] { JsonHandler.JsonFormat, },
      MakeOperationHandler<QueryAttributeSetHandler>()
        );

      RestOperation checkEvents = new RestOperation("checkEvents",
      new string[]
        {
        "eventLayerIds",
        "locations",
        "routeIds",
        "lineIds",
        "checkGaps",
        "checkOverlaps",
        "checkMeasuresNotOnRoute",
        "temporalViewDate",
        "tolerance",
        "fromMeasure",
        "toMeasure",
        "returnGeometry",
        "maxAllowableOffset",
        "outSR",
        "gdbVersion"
        },
      new string[] { JsonHandler.JsonFormat, },
      MakeOperationHandler<CheckEventsHandler>()
        );

      // These three lock operations hang under the locks resource. Because "query" is in the
      // viewer list, viewers can query locks but not acquire or release them.
      RestOperation queryLocks = new RestOperation("query",
        new string[]
          {
          "where",
          "lrsId",
          },
        new string[] { JsonHandler.JsonFormat, },
        MakeOperationHandler<QueryLocksHandler>()
          );

      RestOperation acquireLocks = new RestOperation("acquire",
        new string[]
          {
          "editVersion",
          "acquireLocks",
          "allOrNone",
          "transfer",
          "lrsId",
          },
        new string[] { JsonHandler.JsonFormat, },
        MakeOperationHandler<AcquireLocksHandler>()
          );

      RestOperation releaseLocks = new RestOperation("release",
        new string[]
          {
          "editVersion",
          "releaseLocks",
          "lrsId",
          },
        new string[] { JsonHandler.JsonFormat, },
        MakeOperationHandler<ReleaseLocksHandler>()
          );

      // The boolean marks a collection. Collections such as networkLayers take an item ID as a
      // bound variable, while this layers resource and locks do not.
      RestResource allLayersResource = new RestResource(RestCollections.Layers, false,
        MakeResourceHandler<AllLayersHandler>()
        );

      RestResource networkLayersResource = new RestResource(RestCollections.Network, true,
        MakeResourceHandler<NetworkLayersHandler>()
        );
      // Each operation object is added to exactly one resource, so its URL sits under that
      // collection's item.
      networkLayersResource.operations.Add(geometryToMeasure);
      networkLayersResource.operations.Add(measureToGeometry);
      networkLayersResource.operations.Add(translate);
      networkLayersResource.operations.Add(concurrencies);
      networkLayersResource.operations.Add(queryAttributeSet);
      networkLayersResource.operations.Add(checkEvents);

      RestResource eventLayersResource = new RestResource(RestCollections.Event, true,
        MakeResourceHandler<EventLayersHandler>()
        );
      eventLayersResource.operations.Add(geometryToStation);
      eventLayersResource.operations.Add(stationToGeometry);

      RestResource redlineLayersResource = new RestResource(RestCollections.Redline, true,
        MakeResourceHandler<RedlineLayersHandler>()
        );

      RestResource centerlineLayersResource = new RestResource(RestCollections.Centerline, true,
        MakeResourceHandler<CenterlineLayersHandler>()
        );

      RestResource calibrationPointLayersResource = new RestResource(RestCollections.CalibrationPoint, true,
        MakeResourceHandler<CalibrationPointLayersHandler>()
        );

      RestResource intersectionLayersResource = new RestResource(RestCollections.Intersection, true,
        MakeResourceHandler<IntersectionLayersHandler>()
        );

      RestResource nonLRSLayersResource = new RestResource(RestCollections.NonLrsLayers, true,
        MakeResourceHandler<NonLrsLayersHandler>()
        );

      RestResource tablesResource = new RestResource(RestCollections.Tables, true,
        MakeResourceHandler<TablesHandler>()
        );

      // Locks is a plain resource, so its operations are reached without an item ID.
      RestResource locksResource = new RestResource(RestCollections.Locks, false,
        MakeResourceHandler<LocksHandler>()
        );
      locksResource.operations.Add(queryLocks);
      locksResource.operations.Add(acquireLocks);
      locksResource.operations.Add(releaseLocks);

      //
      // Resources...
      //
      RestResource lrsResource = new RestResource("LRSServer", false,
        MakeResourceHandler<RootResourceHandler>()
      )
      {
        resources =
        {
          allLayersResource,
          networkLayersResource,
          eventLayersResource,
          redlineLayersResource,
          centerlineLayersResource,
          calibrationPointLayersResource,
          intersectionLayersResource,
          nonLRSLayersResource,
          tablesResource,
          locksResource
        },
        operations =
        {
          applyEdits,
          createVersion,
          deleteVersion,
          reconcileVersion
        }
      };

      // The root resource holds all collections and the version and edit operations, and the
      // constructor passes it to SoeRestImpl.
      return lrsResource;
    }

    /// <summary>
    /// Creates a .NET delegate from a type that implements the <see cref="ILrsRestHandler"/>
    /// interface. This wraps/hides a variety of impl details so the developer of an actual
    /// REST handler doesn't have to worry so much about the plumbing.
    /// </summary>
    private ResourceHandler MakeResourceHandler<T>() where T : ILrsRestHandler, new()
    {
      // A new handler instance is created for every request, so handlers keep no state between
      // calls. Resource requests carry no operation input, so the context gets null for it.
      return (NameValueCollection boundVariables, string outputFormat, string requestProperties, out string responseProperties) =>
      {
        var hdlr = new T();
        var context = CreateContext(boundVariables, null, outputFormat, requestProperties);
        return HandleHelper(hdlr, context, out responseProperties);
      };
    }

    /// <summary>
    /// Creates a .NET delegate from a type that implements the <see cref="ILrsRestHandler"/>
    /// interface. This wraps/hides a variety of impl details so the developer of an actual
    /// REST handler doesn't have to worry so much about the plumbing.
    /// </summary>
    private OperationHandler MakeOperationHandler<T>() where T : ILrsRestHandler, new()
    {
      // This does the same as the resource delegate, but passes the parsed operation input on to
      // the context.
      return (NameValueCollection boundVariables, JsonObject operationInput, string outputFormat, string requestProperties, out string responseProperties) =>
      {
        var hdlr = new T();
        var context = CreateContext(boundVariables, operationInput, outputFormat, requestProperties);
        return HandleHelper(hdlr, context, out responseProperties);
      };
    }

    /// <summary>
    /// Creates a new <see cref="LrsRestContext"/> for the given REST
    /// request. The context is passed to registered REST functions.
    /// </summary>
    private LrsRestContext CreateContext(
      NameValueCollection boundVariables,
      JsonObject operationInput,
      string outputFormat,
      string requestProperties)
    {
      // A context is built per request from the current fields. Capabilities falls back to an
      // empty string when none has been recorded, and ResponseProperties starts null so the
      // handler can set it.
      return new LrsRestContext
      {
        BoundVariables = boundVariables,
        OperationInput = operationInput,
        OutputFormat = outputFormat,
        RequestProperties = requestProperties,
        ResponseProperties = null,
        Capabilities = _lastCapabilities ?? "",
        MapServer = (IMapServer3)_serverObjectHelper.ServerObject,
        MapInfo = _mapInfo,
      };
    }

    /// <summary>
    /// A wrapper of sorts for the ILrsRestHandler. Calls the handler and
    /// catches a variety of errors. This way no matter what, users
    /// should end up seeing a helpful error and not a Java stack trace.
    /// </summary>
    byte[] HandleHelper(ILrsRestHandler handler, LrsRestContext context, out string responseProperties)
    {
      // responseProperties starts as null and stays null if the handler throws.
      object response = null;
      responseProperties = null;

      try
      {
        // The delegate returns a response object, where the type depends on whether a json or html response is expected
        response = handler.HandleRequest(context);
        // This is read after the handler returns, so a handler sends response properties by
        // setting context.ResponseProperties.
        responseProperties = context.ResponseProperties;
      }
      catch (RestException ex)
      {
        // A RestException carries a ready error object, which is returned without logging.
        response = ex.ErrorResponse;
      }
      catch (Exception ex)
      {
        // The log label names the failing handler. For example, a TranslateHandler failure is
        // logged under "LRSServer.TranslateHandler".
        string loggerRef = String.Format("{0}{1}", LogName, handler != null ? "." + handler.GetType().Name : "");
        _logger.LogMessage(ServerLogger.msgType.error, loggerRef, 9001, "LRSServer: " + ex.ToString());
        // Any other exception is reported to the caller as a 500 error carrying only the exception
        // message, while the full exception goes to the log.
        response = JsonBuilder.BuildErrorObject(500, ex.Message);
      }

      // All three paths (success, RestException and any other exception) end in the same encoding
      // step.
      return JsonUtil.EncodeResponse(response);
    }

    #endregion IRESTRequestHandler Members
  }

  /// <summary>
  /// An exception that can be raised from REST handler code (which always returns string)
  /// to return an error object to the user.
  /// </summary>
  class RestException : Exception
  {
    /// <summary>
    /// The error object is set only by the constructors and can't be changed afterwards.
    /// </summary>
    public JsonObject ErrorResponse { get; private set; }

    /// <summary>
    /// A null error object is rejected, so ErrorResponse is never null when built through this
    /// constructor.
    /// </summary>
    public RestException(JsonObject error)
    {
      if (error == null)
        throw new ArgumentNullException();

      this.ErrorResponse = error;
    }

    /// <summary>
    /// The constructors from here on build the error object from a code and message, optionally
    /// with one detail or a list of details.
    /// </summary>
    public RestException(int code, string message)
    {
      this.ErrorResponse = JsonBuilder.BuildErrorObject(code, message);
    }

    public RestException(int code, string message, string detail)
    {
      this.ErrorResponse = JsonBuilder.BuildErrorObject(code, message, detail);
    }

    public RestException(int code, string message, string[] details)
    {
      this.ErrorResponse = JsonBuilder.BuildErrorObject(code, message, details);
    }

    public RestException(int code, string message, IList<string> details)
    {
      this.ErrorResponse = JsonBuilder.BuildErrorObject(code, message, details);
    }
  }
}
