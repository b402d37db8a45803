/*
 * Converts input points, each optionally tied to a route id, into station values on the current
 * station event layer. HandleRequest rejects layers that are not station events, then calls
 * ParseInputs, which reads the spatial references, locations, tolerance, version and view date and
 * opens the network and event feature classes. It then builds the route repository and loads the
 * route and station caches, and only then locates each input. Locate snaps the point onto a route
 * and turns the snapped measure into a station from the nearest station event. All request state
 * lives in fields set during HandleRequest, so the other methods depend on that call order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.SOESupport;

using ESRI.Solutions.AdvancedLRS.Core;
using ESRI.Solutions.AdvancedLRS.Core.Cache;
using ESRI.Solutions.AdvancedLRS.Core.DAL;
using ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods;
using ESRI.Solutions.AdvancedLRS.Core.Utils;
using ESRI.Solutions.LRSServer.Model;
using ESRI.Solutions.LRSServer.Parameters;
using ESRI.Solutions.LRSServer.Properties;
using ESRI.Solutions.LRSServer.Utils;

namespace ESRI.Solutions.LRSServer.Handlers
{
    internal class GeometryToStationHandler : ILrsRestHandler
    {
        private const string _locationsFieldName = "locations";
        private const string _routeIdFieldName = "routeId";
        private const string _geometryFieldName = "geometry";
        private const string _inSRFieldName = "inSR";
        private const string _outSRFieldName = "outSR";

        #region Private Fields

        private IList<StationLocation> _inputLocations;
        private DateTime _viewDate;
        private ISpatialReference _inSR;
        private ISpatialReference _outSR;
        private double _tolerance;

        private LrsRestContext _context;
        private EventLayerInfo _layerInfo;
        private IFeatureClass _eventFC;
        private IFeatureClass _networkFC;
        private NetworkRouteRepository _routeRepository;
        private RouteFeatureCache _routeCache;
        private StationEventCache _stationCache;

        #endregion

        public object HandleRequest(LrsRestContext context)
        {
            _context = context;
            _layerInfo = _context.GetCurrentEventLayer();

            // Fails with a 400 before any data source is opened.
            if (!_layerInfo.IsStationEvent)
            {
                throw new RestException(400, Resources.EventLayerNotStationEvent);
            }

            _eventFC = _context.GetDataSource(_layerInfo.LayerId);
            // ParseInputs sets _networkFC and may swap _eventFC for a versioned class, so it must
            // run before the refresh, the repository and the caches.
            ParseInputs();

            LrsLayerUtil.RefreshVersion(_networkFC.GetWorkspace() as IVersion);

            // The repository serves only QueryByPoint, for inputs without a route id, and filters
            // routes by the temporal view date.
            _routeRepository = new NetworkRouteRepository(_layerInfo.LrsInfo.Lrs,
                                                          _layerInfo.ParentNetwork.NetworkId,
                                                          useCache: false,
                                                          temporalTable: _networkFC as ITable)
            {
                TemporalViewDate = _viewDate
            };
            // Both caches are loaded once for every route id given, so Locate does not query per
            // input.
            InitCaches();

            // Yields exactly one group per input, in input order; failures are reported through
            // each group's LocatingError rather than thrown.
            IList<StationLocationGroup> results = _inputLocations.Select(loc => Locate(loc)).ToList();

            JsonObject result = new JsonObject();
            result.AddString("stationUnits", _layerInfo.StationUnits.ToString());
            result.AddJsonObject("spatialReference", _outSR.ToJson());
            result.AddArray(_locationsFieldName, results.Select(loc => loc.ToJson()).ToArray());

            return result;
        }

        private void ParseInputs()
        {
            // If no inSR is given, the map's reference is used; if no outSR is given, inSR is
            // used, so with neither the output is in map coordinates.
            _inSR = _context.OperationInput.GetSpatialReference(_inSRFieldName) ?? _context.MapSpatialReference;
            _outSR = _context.OperationInput.GetSpatialReference(_outSRFieldName) ?? _inSR;

            _inputLocations = new List<StationLocation>();

            IList<JsonObject> locations = _context.OperationInput.GetJsonObjectArray(_locationsFieldName, true);
            for (int i = 0; i < locations.Count; i++)
            {
                // A malformed entry still adds an empty StationLocation, so output positions keep
                // matching input positions; Locate returns ResultsAreNotFound for it because it
                // has no point.
                try
                {
                    JsonObject jsonLocation = locations[i];

                    string routeId;
                    // The success flag is ignored; a null or empty routeId means the route is
                    // found by location instead.
                    jsonLocation.TryGetStringEx(_routeIdFieldName, out routeId);

                    JsonObject jsonGeom;
                    IGeometry geom = null;
                    if (jsonLocation.TryGetJsonObject(_geometryFieldName, out jsonGeom) && jsonGeom != null)
                        geom = jsonGeom.ToGeometry(esriGeometryType.esriGeometryPoint);
                    if (geom != null)
                    {
                        // The spatial reference is assigned without projecting, so the JSON
                        // coordinates are read as being in inSR.
                        geom.SpatialReference = _inSR;
                    }

                    _inputLocations.Add(new StationLocation()
                    {
                        RouteId = routeId,
                        Geometry = geom
                    });
                }
                catch
                {
                    _inputLocations.Add(new StationLocation());
                }
            }

            // The tolerance is read against inSR, and QueryByPoint applies it in inSR units.
            _tolerance = ValidationUtil.GetXYTolerance(_inSR, _context.OperationInput, "tolerance");

            IWorkspace gdbVersion = _eventFC.GetWorkspace().GetGdbVersion(_context.OperationInput);
            string versionName = null;
            Lrs lrs = _layerInfo.LrsInfo.Lrs;
            Network network = _layerInfo.ParentNetwork;
            // With a requested version, the event class is reopened in it; the network class is
            // always reopened, with a null version name when none was requested.
            if (gdbVersion != null)
            {
                versionName = ((IVersion)gdbVersion).VersionName;
                EventTable eventTable = _layerInfo.EventTable;
                _eventFC = DynamicFeatureClass.GetEventFeatureClass(lrs, network, eventTable, eventTable.Name, versionName: versionName);
            }
            _networkFC = DynamicFeatureClass.GetNetworkFeatureClass(lrs, network, versionName);

            _viewDate = _context.OperationInput.GetTemporalViewDate("temporalViewDate");
        }

        private void InitCaches()
        {
            // Null and empty ids are dropped and duplicates collapse, so each route is loaded
            // once.
            HashSet<string> routeIDs = _inputLocations.Select(loc => loc.RouteId).Where(routeId => !string.IsNullOrEmpty(routeId)).ToHashSet();

            _routeCache = new RouteFeatureCache(_layerInfo.LrsInfo.Lrs, _layerInfo.ParentNetwork, _networkFC) { TemporalViewDate = _viewDate };
            _routeCache.Load(routeIDs);

            _stationCache = new StationEventCache(_layerInfo.EventTable, _eventFC) { TemporalViewDate = _viewDate };
            _stationCache.Load(routeIDs);
        }

        #region Locating

        /// <summary>
        /// The default error is ResultsAreNotFound, or RouteIsNotFound when a route id was given.
        /// Each failing route overwrites it, so if nothing is found the last route's failure is
        /// reported. One hit gives None and several give LocatedAtSeveralGeometries.
        /// </summary>
        private StationLocationGroup Locate(StationLocation inputLocation)
        {
            StationLocationGroup result = new StationLocationGroup();
            result.LocatingError = LocatingError.ResultsAreNotFound;

            IPoint queryPoint = inputLocation.Geometry as IPoint;
            if (queryPoint == null)
            {
                return result;
            }

            // Snapping and measures are computed in the network's spatial reference.
            queryPoint.ProjectWithBestTransformation(_networkFC.GetSpatialReference());

            IEnumerable<NetworkRoute> routes;
            if (string.IsNullOrEmpty(inputLocation.RouteId))
            {
                routes = QueryByPoint(queryPoint);
            }
            else
            {
                routes = _routeCache.Get(inputLocation.RouteId);

                result.LocatingError = LocatingError.RouteIsNotFound;
            }

            foreach (NetworkRoute route in routes)
            {
                IPolyline polyline = route.Shape as IPolyline;
                if (polyline.IsNullOrEmpty())
                {
                    result.LocatingError = LocatingError.RouteHasNoGeometry;
                    continue;
                }
                if (!polyline.IsMAware())
                {
                    result.LocatingError = LocatingError.RouteIsNotLRSPath;
                    continue;
                }

                // The snapped point's M value is the route measure that is converted into a
                // station.
                IPoint closestPoint = polyline.QueryClosestPoint(queryPoint);
                if (closestPoint.IsNullOrEmpty() || closestPoint.M.IsNaNOrInfinity())
                {
                    result.LocatingError = LocatingError.LocationOptions_PointIsNotOnLRS;
                    continue;
                }

                // This is null when the route has no station events; GetStationByMeasure then
                // returns null and the route counts as not found.
                StationEvent closestEvent = GetClosestStationEventByMeasure(route.RouteId, closestPoint.M);
                string station = GetStationByMeasure(closestEvent, closestPoint.M);
                if (string.IsNullOrEmpty(station))
                {
                    result.LocatingError = LocatingError.ResultsAreNotFound;
                    continue;
                }
                if (_outSR != null)
                {
                    closestPoint.ProjectWithBestTransformation(_outSR);
                }

                // closestEvent is non-null here, because a null event gives an empty station, and
                // that case was skipped above.
                StationLocation location = new StationLocation()
                {
                    RouteId = route.RouteId,
                    Station = station,
                    GeometryType = esriGeometryType.esriGeometryPoint,
                    Geometry = closestPoint,
                    EventId = closestEvent.EventId
                };
                result.Locations.Add(location);
            }
            if (result.Locations.Count == 1)
            {
                result.LocatingError = LocatingError.None;
            }
            else if (result.Locations.Count > 1)
            {
                result.LocatingError = LocatingError.LocatedAtSeveralGeometries;
            }

            return result;
        }

        /// <summary>
        /// With a positive tolerance, the point's envelope is projected to inSR, expanded by the
        /// tolerance there, and projected back. For example, a tolerance of 5 in inSR units gives a
        /// search box around the point rather than the point alone. Otherwise the filter intersects
        /// the bare point.
        /// </summary>
        private IList<NetworkRoute> QueryByPoint(IGeometry queryPoint)
        {
            ISpatialFilter spatialFilter = new SpatialFilterClass();
            spatialFilter.GeometryField = _networkFC.ShapeFieldName;
            spatialFilter.SpatialRel = esriSpatialRelEnum.esriSpatialRelIntersects;
            spatialFilter.SearchOrder = esriSearchOrder.esriSearchOrderSpatial;
            if (_tolerance > 0)
            {
                IEnvelope envelope = queryPoint.Envelope;
                envelope.ProjectWithBestTransformation(_inSR);
                envelope.Expand(_tolerance, _tolerance, false);
                envelope.ProjectWithBestTransformation(_networkFC.GetSpatialReference());
                spatialFilter.Geometry = envelope;
            }
            else
            {
                spatialFilter.Geometry = queryPoint;
            }

            return _routeRepository.GetMultipleAsList(spatialFilter, true);
        }

        /// <summary>
        /// Picks the event whose measure is nearest; ties go to the lower measure. Events at 10 and
        /// 20 with measure 15 both differ by 5, so the one at 10 wins. An empty cache gives null.
        /// </summary>
        private StationEvent GetClosestStationEventByMeasure(string routeId, double measure)
        {
            StationEvent closestStation = null;
            double difference = double.MaxValue;
            foreach (StationEvent e in _stationCache.Get(routeId))
            {
                double diff = Math.Abs(e.Measure - measure);
                if (closestStation == null || diff < difference || (diff == difference && e.Measure < closestStation.Measure))
                {
                    closestStation = e;
                    difference = diff;
                }
            }
            return closestStation;
        }

        /// <summary>
        /// Adds or subtracts the measure offset, converted to station units, from the event's
        /// station. Example: event measure 100, AheadStation 50, not from route end, same units;
        /// measure 103 gives 50 + 3 = 53. Measure 97 lies below 100 minus the M tolerance, so it
        /// gives BackStation - 3. For events from the route end the sides are swapped, and offsets
        /// within the tolerance use AheadStation.
        /// </summary>
        private string GetStationByMeasure(StationEvent closestStation, double measure)
        {
            if (closestStation != null)
            {
                double measureTolerance = _networkFC.GetMTolerance();
                // The network M tolerance is converted to station units so that FormatStation
                // rounds at the same precision.
                double stationTolerance = measureTolerance.ConvertUnits((esriUnits)_layerInfo.ParentNetwork.UnitsOfMeasure, _layerInfo.StationUnits);

                double dif = Math.Abs(closestStation.Measure - measure);
                bool isAfterTheStation = (closestStation.IsFromRouteEnd && (measure > closestStation.Measure + measureTolerance)) ||
                                         (!closestStation.IsFromRouteEnd && (measure < closestStation.Measure - measureTolerance));
                double stationDif = (dif).ConvertUnits((esriUnits)_layerInfo.ParentNetwork.UnitsOfMeasure, _layerInfo.StationUnits);
                return (isAfterTheStation ? (closestStation.BackStation - stationDif) : (closestStation.AheadStation + stationDif)).FormatStation(stationTolerance);
            }
            return null;
        }

        #endregion
    }
}
