/*
 * Answers a geometry-to-measure request by reading a list of locations, each with an optional
 * route id and point geometry, and returning one located result per input along with units of
 * measure and the output spatial reference. HandleRequest runs ParseInputs first, then refreshes
 * the workspace version, builds the route cache and finally locates each input with a
 * GeometryToMeasure controller. Order matters: ParseInputs may replace the network feature class
 * with one for a requested geodatabase version and sets the view date, and both are read by the
 * refresh, the cache and the controller. All request state lives in instance fields filled during
 * a single HandleRequest call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.SOESupport;
using ESRI.Solutions.AdvancedLRS.Core.Cache;
using ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods;
using ESRI.Solutions.AdvancedLRS.Core.Utils;
using ESRI.Solutions.LRSServer.Handlers.Support;
using ESRI.Solutions.LRSServer.Parameters;
using ESRI.Solutions.LRSServer.Utils;
using LogManager = NLog.LogManager;

namespace ESRI.Solutions.LRSServer.Handlers
{
    internal class GeometryToMeasureHandler : ILrsRestHandler
    {
        #region Private Fields
        const string _locationsFieldName = "locations";
        const string _routeIdFieldName = "routeId";
        const string _geometryFieldName = "geometry";
        const string _inSRFieldName = "inSR";
        const string _outSRFieldName = "outSR";
        #endregion

        #region Private Variables
        private IList<RouteMeasureGeometry> _inputLocations;
        private DateTime _viewDate;
        private ISpatialReference _inSR;
        private ISpatialReference _outSR;
        private double _tolerance;
        private LrsRestContext _context;
        private ESRI.Solutions.LRSServer.Model.NetworkLayerInfo _layerInfo;
        private IFeatureClass _networkFC;
        private RouteFeatureCache _routeCache;
        #endregion

        public object HandleRequest(LrsRestContext context)
        {
            _context = context;
            _layerInfo = ValidationUtil.GetCurrentNetworkLayer(context);
            _networkFC = context.GetDataSource(_layerInfo.LayerId);

            // ParseInputs may swap _networkFC for a version-specific class, so the refresh and
            // cache below use whichever class it leaves in place.
            ParseInputs();
            LrsLayerUtil.RefreshVersion(_networkFC.GetWorkspace() as IVersion);
            InitCache();
            GeometryToMeasure controller = new GeometryToMeasure(_layerInfo.Network, _networkFC, _viewDate, _tolerance, _outSR);
            // Results keep input order, one per location, including the empty placeholders added
            // for inputs that failed to parse.
            var result = (from loc in _inputLocations
                          select controller.Locate(loc, _routeCache)).ToList();

            JsonObject response = new JsonObject();
            // The stored unit value is cast to esriUnits so the response carries the enum name
            // rather than a number.
            response.AddString("unitsOfMeasure", ((esriUnits)_layerInfo.Network.UnitsOfMeasure).ToString());
            response.AddJsonObject("spatialReference", JsonBuilder.ToJson(_outSR));
            response.AddArray(_locationsFieldName, (from loc in result select loc.ToJson()).ToArray());
            return response;
        }

        private void ParseInputs()
        {
            // parse inputs and validate
            _inSR = ValidationUtil.GetSpatialReference(_context.OperationInput, _inSRFieldName) ?? _context.MapSpatialReference;
            // The output spatial reference falls back to the input one, which itself falls back to
            // the map's, so with neither given both equal the map spatial reference.
            _outSR = ValidationUtil.GetSpatialReference(_context.OperationInput, _outSRFieldName) ?? _inSR;

            _inputLocations = new List<RouteMeasureGeometry>();
            IList<JsonObject> input = ValidationUtil.GetJsonObjectArray(_context.OperationInput, _locationsFieldName, true);
            for (int i = 0; i < input.Count; i++)
            {
                try
                {
                    var loc = input[i];
                    string routeId;
                    // A location without a route id gets null here, because null is passed as the
                    // default.
                    JsonUtil.TryGetStringEx(loc, _routeIdFieldName, out routeId, null);
                    JsonObject geometryObj;
                    IGeometry geometry = null;
                    if (loc.TryGetJsonObject(_geometryFieldName, out geometryObj) && geometryObj != null)
                    {
                        geometry = Conversion.ToGeometry(geometryObj, esriGeometryType.esriGeometryPoint);
                    }
                    if (geometry != null)
                    {
                        // The parsed point is tagged with the request's input spatial reference so
                        // its coordinates are read in that system.
                        geometry.SpatialReference = _inSR;
                    }
                    _inputLocations.Add(new RouteMeasureGeometry()
                    {
                        RouteId = routeId,
                        Geometry = geometry
                    });
                }
                catch
                {
                    // Any failure while parsing one location adds an empty entry instead of
                    // aborting, so each output position still matches its input.
                    _inputLocations.Add(new RouteMeasureGeometry());
                }               
            }

            // The XY tolerance is derived against the input spatial reference, the same one the
            // points were tagged with.
            _tolerance = ValidationUtil.GetXYTolerance(_inSR, _context.OperationInput, "tolerance");

            IWorkspace gdb = ValidationUtil.GetGdbVersion(_networkFC.GetWorkspace(), _context.OperationInput, "gdbVersion");
            if (gdb != null)
            {
                var version = (gdb as IVersion).VersionName;
                _networkFC = ESRI.Solutions.AdvancedLRS.Core.Utils.DynamicFeatureClass.GetNetworkFeatureClass(_layerInfo.LrsInfo.Lrs, _layerInfo.Network, version);
            }

            _viewDate = ValidationUtil.GetTemporalViewDate(_context.OperationInput, "temporalViewDate");
        }

        private void InitCache()
        {
            // Duplicates and empty ids are dropped, so three locations on route "A" plus one with
            // no id load only route "A".
            var routeIds = (from loc in _inputLocations
                            select loc.RouteId).Where(routeId => !string.IsNullOrEmpty(routeId)).ToHashSet();

            _routeCache = new RouteFeatureCache(_layerInfo.LrsInfo.Lrs, _layerInfo.Network, _networkFC);
            // The view date is set before Load so the routes are fetched as of that date.
            _routeCache.TemporalViewDate = _viewDate;
            _routeCache.Load(routeIds);
        }
    }
}
