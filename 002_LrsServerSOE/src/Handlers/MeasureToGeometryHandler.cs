/*
 * Converts route-and-measure locations from a REST request into map geometries. A single measure
 * gives a point and a from/to measure pair gives a polyline; on networks that support lines, a
 * pair can also run from one route to another route on the same line. HandleRequest stores the
 * context and network info in instance fields and then runs ParseInputs, a version refresh,
 * InitCache and Locate for each input, in that order. Locate depends on the caches that InitCache
 * fills, and InitCache depends on the parsed inputs, the view date and the feature class that
 * ParseInputs may replace. Each input yields one result in input order, holding either a geometry
 * projected to the output spatial reference or a locating error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.SOESupport;
using ESRI.Solutions.AdvancedLRS.Core;
using ESRI.Solutions.LRSServer.Model;
using ESRI.Solutions.LRSServer.Parameters;
using ESRI.ArcGIS.esriSystem;
using ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods;
using ESRI.ArcGIS.Geometry;
using ESRI.Solutions.AdvancedLRS.Core.Utils;
using ESRI.Solutions.AdvancedLRS.Core.Cache;
using ESRI.Solutions.LRSServer.Utils;

namespace ESRI.Solutions.LRSServer.Handlers
{
    /// <summary>
    /// Request state is kept in instance fields that HandleRequest sets, so each call overwrites
    /// what the previous call left there.
    /// </summary>
    class MeasureToGeometryHandler : ILrsRestHandler
    {
        #region Constants
        /// <summary>
        /// The "locations" key is read for the input array and written again as the key of the
        /// output array.
        /// </summary>
        private const string _locationsFieldName = "locations";
        private const string _routeIdFieldName = "routeId";
        private const string _toRouteIdFieldName = "toRouteId";
        private const string _measureFieldName = "measure";
        private const string _fromMeasureFieldName = "fromMeasure";
        private const string _toMeasureFieldName = "toMeasure";
        private const string _outSRFieldName = "outSR";
        #endregion Constants

        #region Instance Fields
        /// <summary>
        /// Holds one entry per input JSON object, including empty placeholders for objects that
        /// failed to parse, so output positions match input positions.
        /// </summary>
        private IList<RouteMeasureLocation> _inputLocations;
        private DateTime _viewDate;
        /// <summary>
        /// Set to the requested outSR or, if that is absent, the map spatial reference; every
        /// returned geometry is projected to it.
        /// </summary>
        private ISpatialReference _outSR;

        private LrsRestContext _context;
        private NetworkLayerInfo _layerInfo;
        /// <summary>
        /// May be replaced in ParseInputs by the feature class of a requested geodatabase version,
        /// before any cache is built from it.
        /// </summary>
        private IFeatureClass _networkFC;

        private RouteFeatureCache _routeCache;
        /// <summary>
        /// Created only when _isStationSeries is true; Locate reaches it only in the cross-route
        /// branch, which needs the same flag.
        /// </summary>
        private LineRouteFeatureCache _lineCache;
        private bool _isStationSeries;
        /// <summary>
        /// Taken from the network feature class; it sets when from/to measures count as equal and
        /// is passed to subcurve extraction.
        /// </summary>
        private double _mTolerance;
        #endregion Instance Fields

        public object HandleRequest(LrsRestContext context)
        {
            _context = context;
            _layerInfo = ValidationUtil.GetCurrentNetworkLayer(context);
            _networkFC = context.GetDataSource(_layerInfo.LayerId);
            // Line support enables reading toRouteId and locating polylines that span two routes
            // of a line.
            _isStationSeries = _layerInfo.Network.SupportsLines;
            _mTolerance = _networkFC.GetMTolerance();


            // Parse the input locations
            ParseInputs();

            //we need to refresh the version to make sure that the lastest edits are available
            LrsLayerUtil.RefreshVersion(_networkFC.GetWorkspace() as IVersion);

            // Initialize route cache
            InitCache();

            // Locate the locations that were input
            IList<RouteMeasureGeometry> outLocations = _inputLocations
                .Select(loc => Locate(loc))
                .ToList();

            // Output the results
            var retVal = new JsonObject();
            // The output spatial reference matches the geometries because every located geometry
            // is projected to _outSR.
            retVal.AddJsonObject("spatialReference", JsonBuilder.ToJson(_outSR));
            // outLocations keeps the order of _inputLocations, so the output array lines up with
            // the request array.
            retVal.AddArray(_locationsFieldName, outLocations.Select(loc => loc.ToJson()).ToArray());
            return retVal;
        }

        #region Private methods
        private void ParseInputs()
        {
            // Read the input locations into a list
            _inputLocations = new List<RouteMeasureLocation>();
            IList<JsonObject> inLocations = ValidationUtil.GetJsonObjectArray(_context.OperationInput, _locationsFieldName, true);
            for (int i = 0; i < inLocations.Count; i++)
            {
                // Any exception while reading one location adds an empty RouteMeasureLocation
                // instead; its missing RouteId later produces InvalidRouteId for that slot.
                try
                {
                    var loc = inLocations[i];
                    string routeId;
                    JsonUtil.TryGetStringEx(loc, _routeIdFieldName, out routeId);
                    string toRouteId = null;
                    // toRouteId stays null when lines are not supported, so Locate then treats
                    // every polyline as lying on a single route.
                    if (_isStationSeries)
                        JsonUtil.TryGetStringEx(loc, _toRouteIdFieldName, out toRouteId);
                    double? measure;
                    // The measures are nullable, and a missing single measure is what later
                    // switches Locate to polyline mode.
                    loc.TryGetAsDouble(_measureFieldName, out measure);
                    double? fromMeasure;
                    loc.TryGetAsDouble(_fromMeasureFieldName, out fromMeasure);
                    double? toMeasure;
                    loc.TryGetAsDouble(_toMeasureFieldName, out toMeasure);
                    _inputLocations.Add(new RouteMeasureLocation
                    {
                        RouteId = routeId,
                        ToRouteId = toRouteId,
                        Measure = measure,
                        FromMeasure = fromMeasure,
                        ToMeasure = toMeasure
                    });
                }
                catch
                {
                    _inputLocations.Add(new RouteMeasureLocation());
                }
            }

            // When a gdbVersion is given, the network feature class for that version's name takes
            // the place of _networkFC, so the refresh and both caches use that version.
            IWorkspace gdbVersion = ValidationUtil.GetGdbVersion(_networkFC.GetWorkspace(), _context.OperationInput, "gdbVersion");
            if (gdbVersion != null)
            {
                string versionName = ((IVersion)gdbVersion).VersionName;
                _networkFC = DynamicFeatureClass.GetNetworkFeatureClass(_layerInfo.LrsInfo.Lrs, _layerInfo.Network, versionName);
            }

            _outSR = ValidationUtil.GetSpatialReference(_context.OperationInput, _outSRFieldName) ?? _context.MapSpatialReference;
            // The temporal view date is handed to both caches in InitCache.
            _viewDate = ValidationUtil.GetTemporalViewDate(_context.OperationInput, "temporalViewDate");
        }

        /// <summary>
        /// Loads every referenced route, and for station series every relevant line, in one pass so
        /// that Locate only does cache lookups.
        /// </summary>
        private void InitCache()
        {
            // Grab all the unique route IDs defined in the input locations
            var routeIds = _inputLocations
                .Select(loc => loc.RouteId)
                .Where(routeId => !string.IsNullOrEmpty(routeId))
                .ToHashSet();
            // Stays null unless lines are supported; the line-ID query that reads it runs only
            // under the same condition.
            HashSet<string> lineRouteIds = null;

            if (_isStationSeries)
            {
                // Grab all the innerRoute Ids only defined in the input locations
                lineRouteIds = _inputLocations
                .Select(loc => loc.ToRouteId)
                .Where(routeId => !string.IsNullOrEmpty(routeId))
                .ToHashSet();
                // To-routes are added so that both ends of a cross-route polyline are in the route
                // cache.
                routeIds.UnionWith(lineRouteIds);
            }
            _routeCache = new RouteFeatureCache(_layerInfo.LrsInfo.Lrs, _layerInfo.Network, _networkFC);
            _routeCache.TemporalViewDate = _viewDate;
            _routeCache.Load(routeIds);

            // Load the Line cache with the line ids from the route cache
            if (_isStationSeries)
            {
                // Grab LineIds from the cached routes.
                var lineIds = _routeCache.GetAll().Where(route => !string.IsNullOrEmpty(route.LineId) && lineRouteIds.Contains(route.RouteId))
                    .Select(route => route.LineId)
                    .ToHashSet();

                // Setup and load a line route feature cache
                _lineCache = new LineRouteFeatureCache(_layerInfo.LrsInfo.Lrs, _layerInfo.Network, _networkFC);
                // Line IDs come only from cached routes named as a toRouteId. Locate uses the line
                // cache only after confirming the from route has the same LineId, so this covers
                // every line it asks for. For example, input A to B with B on line L loads routes
                // A and B and line L.
                _lineCache.TemporalViewDate = _viewDate;
                _lineCache.Load(lineIds);
            }
        }

        /// <summary>
        /// Checks run in this order: route ID, presence of any measure, a finite single measure,
        /// polyline measures and equality, then either the cross-route path or a lookup of the
        /// single route. A single Measure takes precedence, so an input that also has from/to
        /// values still yields a point.
        /// </summary>
        private RouteMeasureGeometry Locate(RouteMeasureLocation inputLocation)
        {
            // Determine geometry type based on input
            esriGeometryType geomType = esriGeometryType.esriGeometryPoint; // Default geom to point because we have a single measure

            // Create output location
            var outLocation = new RouteMeasureGeometry
            {
                RouteId = inputLocation.RouteId,
                GeometryType = geomType
            };

            // Check for null routeId
            if (string.IsNullOrEmpty(inputLocation.RouteId))
                return outLocation.WithLocError(LocatingError.InvalidRouteId);

            // Check to see if measure or measureExtent is missing
            if (!inputLocation.Measure.HasValue)
            {
                // The nesting means NullOrNaNMeasure is returned here only when Measure,
                // FromMeasure and ToMeasure are all missing.
                if (!inputLocation.FromMeasure.HasValue)
                {
                    if (!inputLocation.ToMeasure.HasValue)
                        return outLocation.WithLocError(LocatingError.NullOrNaNMeasure);
                }
            }

            // Check for NaN or infinite measure
            if (inputLocation.Measure.HasValue)
            {
                if (inputLocation.Measure.Value.IsNaNOrInfinity())
                    return outLocation.WithLocError(LocatingError.NullOrNaNMeasure);
            }

            // If the user wants a polyline geom, set it 
            if (!inputLocation.Measure.HasValue)
            {
                // Polyline mode is chosen whenever no single measure is given; both bounds must
                // then be present and finite.
                geomType = esriGeometryType.esriGeometryPolyline;
                outLocation.GeometryType = geomType;
                // ToRouteId is copied now so that error results in polyline mode still report it.
                outLocation.ToRouteId = inputLocation.ToRouteId;

                // Check to make sure we have two valid measures
                if (!inputLocation.FromMeasure.HasValue || !inputLocation.ToMeasure.HasValue ||
                    inputLocation.FromMeasure.Value.IsNaNOrInfinity() || inputLocation.ToMeasure.Value.IsNaNOrInfinity())
                    return outLocation.WithLocError(LocatingError.NullOrNaNMeasure);

                // Check to make sure we don't have equal measures
                if (GenericUtils.IsWithinTolerance(inputLocation.FromMeasure.Value, inputLocation.ToMeasure.Value, _mTolerance))
                {
                    // Unless we have a stationSeries endPoint on another route
                    if (string.IsNullOrEmpty(inputLocation.ToRouteId) || inputLocation.RouteId == inputLocation.ToRouteId)
                        return outLocation.WithLocError(LocatingError.EqualMeasures);
                }
            }
            // If station series are supported and the polyline ends on another route, locate the measures along the line
            if (_isStationSeries && geomType == esriGeometryType.esriGeometryPolyline && !string.IsNullOrEmpty(inputLocation.ToRouteId) && inputLocation.RouteId != inputLocation.ToRouteId)
            {
                // Both routes are already cached here.
                NetworkRoute fromRoute = _routeCache.Get(inputLocation.RouteId).FirstOrDefault();
                // Only the first cached record for each route ID is used.
                NetworkRoute toRoute = _routeCache.Get(inputLocation.ToRouteId).FirstOrDefault();
                if (fromRoute == null || toRoute == null)
                    return outLocation.WithLocError(LocatingError.CannotFindRoute);

                // Both routes need a parent line, the same line, line orders, non-empty shapes and
                // M-awareness before the line is assembled.
                if (string.IsNullOrEmpty(fromRoute.LineId) || string.IsNullOrEmpty(toRoute.LineId))
                    return outLocation.WithLocError(LocatingError.ParentLineUndefined);

                // Check to make sure that we have the same LineIds
                if (fromRoute.LineId != toRoute.LineId)
                    return outLocation.WithLocError(LocatingError.RouteNotOnLine);

                // Check to make sure that we have a  LineOrders     
                if (!fromRoute.LineOrder.HasValue || !toRoute.LineOrder.HasValue)
                    return outLocation.WithLocError(LocatingError.SectionUndefined);

                // Check null or empty geometries
                if ((fromRoute.Shape as IPolyline).IsNullOrEmpty() || (toRoute.Shape as IPolyline).IsNullOrEmpty())
                    return outLocation.WithLocError(LocatingError.NullFeature);

                // Check M-aware geometries
                if (!fromRoute.Shape.IsMAware() || !toRoute.Shape.IsMAware())
                    return outLocation.WithLocError(LocatingError.EventNotMeasured);

                // Retrieve the line route pieces
                var lineRoutes = _lineCache.Get(fromRoute.LineId).ToList();

                // Call locate stationSeries method to handle all other conditions
                return LocateStationSeriesPolyline(lineRoutes, fromRoute, toRoute, inputLocation.FromMeasure.Value, inputLocation.ToMeasure.Value);
            }
            // Retrieve the route
            NetworkRoute route = _routeCache.Get(inputLocation.RouteId).FirstOrDefault();
            // Reached for points and for single-route polylines, including a toRouteId equal to
            // RouteId.
            if (route == null)
                return outLocation.WithLocError(LocatingError.CannotFindRoute);

            //check to make sure fromRoute has a valid shape that we can locate measures on
            //validate that we are not dealing with null geometries, or empty geometries
            var routeShape = route.Shape as IPolyline;
            // Empty or null shapes are rejected before M-awareness is tested, because no measure
            // can be found on them.
            if (routeShape.IsNullOrEmpty())
                return outLocation.WithLocError(LocatingError.NullFeature);

            if (!routeShape.IsMAware())
                return outLocation.WithLocError(LocatingError.EventNotMeasured);


            // Measure.Value is safe here because the point type is kept only when Measure has a
            // value.
            if (geomType == esriGeometryType.esriGeometryPoint)
                return LocatePoint(routeShape, inputLocation.RouteId, inputLocation.Measure.Value);

            // Both bounds were checked as present and finite in the polyline branch above.
            return LocatePolyline(routeShape, inputLocation.RouteId, inputLocation.FromMeasure.Value, inputLocation.ToMeasure.Value);


        }

        /// <summary>
        /// Takes the first point where the measure occurs, so on a route whose M values repeat the
        /// earliest match wins.
        /// </summary>
        private RouteMeasureGeometry LocatePoint(IPolyline routeShape, string routeId, double measure)
        {
            var outRms = new RouteMeasureGeometry
            {
                LocatingError = LocatingError.NoError,
                RouteId = routeId,
                GeometryType = esriGeometryType.esriGeometryPoint
            };
            // Locate the point
            IPoint pt = routeShape.GetFirstPointAtM(measure);
            // A null or empty point means the measure was not found; non-simple M values are
            // reported as MNonMonotonic, and anything else as IndeterminateLocation.
            if (pt.IsNullOrEmpty())
            {
                if (!((IMAware)routeShape).MSimple)
                    return outRms.WithLocError(LocatingError.MNonMonotonic);
                return outRms.WithLocError(LocatingError.IndeterminateLocation);
            }

            // Projects the point in place, so the stored geometry is already in the output spatial
            // reference.
            pt.ProjectWithBestTransformation(this._outSR);
            outRms.Geometry = pt;
            return outRms;
        }

        /// <summary>
        /// projectGeometry is false when this is called from LocateStationSeriesPolyline, so the
        /// pieces stay in their source spatial reference until they are joined and projected once.
        /// </summary>
        private RouteMeasureGeometry LocatePolyline(IPolyline routeShape, string routeId, double fromMeasure, double toMeasure, bool projectGeometry = true)
        {
            var outRms = new RouteMeasureGeometry
            {
                RouteId = routeId,
                GeometryType = esriGeometryType.esriGeometryPolyline
            };

            // Locate the subcurve
            LocatingError locatingError;
            // The locating error comes back beside the subcurve, and the geometry below is
            // attached whenever it is non-empty, so a result can carry both a geometry and an
            // error.
            IPolyline outRouteShape = routeShape.GetSubcurveBetweenMsWithLocError(fromMeasure, toMeasure, _mTolerance, out locatingError);
            outRms.LocatingError = locatingError;

            if (!outRouteShape.IsNullOrEmpty())
            {
                if (projectGeometry)
                    outRouteShape.ProjectWithBestTransformation(this._outSR);
                outRms.Geometry = outRouteShape;
            }

            return outRms;
        }

        /// <summary>
        /// Builds the line piece by piece: the from route from fromMeasure to its end facing the to
        /// route, the whole routes between the two line orders, and the to route from its facing
        /// end to toMeasure.
        /// </summary>
        private RouteMeasureGeometry LocateStationSeriesPolyline(IList<NetworkRoute> lineRoutes, NetworkRoute fromRoute, NetworkRoute toRoute, double fromMeasure, double toMeasure)
        {
            var outRms = new RouteMeasureGeometry
            {
                RouteId = fromRoute.RouteId,
                ToRouteId = toRoute.RouteId,
                GeometryType = esriGeometryType.esriGeometryPolyline
            };
            // Determine if we need to flip the input routes since we can only expect increasing M-values after constructing the line
            bool isReverseLineDirection;
            // Besides the intermediate route shapes, this reports through isReverseLineDirection
            // which way the walk runs, and that choice decides which route ends are used below.
            IList<IPolyline> outRouteShapes = StationSeriesUtil.GetIntermediateRouteShapes(lineRoutes,
                fromRoute.LineOrder.Value,
                toRoute.LineOrder.Value,
                out isReverseLineDirection);

            var fromRouteShape = (IPolyline)fromRoute.Shape;
            var toRouteShape = (IPolyline)toRoute.Shape;
            var fromStart = fromMeasure;
            // With the from route running M 0 to 100 and fromMeasure 40, the forward direction
            // gives 40 to 100 (ToPoint.M) and the reversed direction gives 40 to 0 (FromPoint.M).
            var fromEnd = isReverseLineDirection ? fromRouteShape.FromPoint.M : fromRouteShape.ToPoint.M;
            // With the to route running M 0 to 50 and toMeasure 20, the forward direction gives 0
            // to 20 (FromPoint.M) and the reversed direction gives 50 to 20 (ToPoint.M).
            var toStart = isReverseLineDirection ? toRouteShape.ToPoint.M : toRouteShape.FromPoint.M;
            var toEnd = toMeasure;

            var outFromRouteMeasure = LocatePolyline(fromRouteShape, fromRoute.RouteId, fromStart, fromEnd, false);
            var outToRouteMeasure = LocatePolyline(toRouteShape, toRoute.RouteId, toStart, toEnd, false);

            // Whether routes lie between the two ends is passed to the error aggregation together
            // with both piece errors and geometries.
            var hasIntermediateShapes = !outRouteShapes.IsEmpty();

            // Aggregate the LocError from the pieces, & set it equal to the "worst" one
            outRms.LocatingError = StationSeriesUtil.AggregateLocError
                (
                outFromRouteMeasure.LocatingError,
                outToRouteMeasure.LocatingError,
                outFromRouteMeasure.Geometry,
                outToRouteMeasure.Geometry,
                hasIntermediateShapes
                );

            var finalGeometry = StationSeriesUtil.ConstructLineGeometry(
                outFromRouteMeasure.Geometry as IPolyline,
                outRouteShapes,
                outToRouteMeasure.Geometry as IPolyline,
                false
                );

            if (!finalGeometry.IsNullOrEmpty())
            {
                // The joined line is projected once, after assembly, into the output spatial
                // reference.
                finalGeometry.ProjectWithBestTransformation(this._outSR);
                outRms.Geometry = finalGeometry;
            }

            // If the joined geometry is empty, Geometry stays unset and only the aggregated error
            // is returned.
            return outRms;
        }
        #endregion Private methods
    }
}
