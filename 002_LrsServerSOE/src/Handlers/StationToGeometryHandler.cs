/*
 * Turns station values on routes into map geometries for a station event layer. HandleRequest
 * checks the layer, then ParseInputs reads the locations, geodatabase version, output spatial
 * reference and view date. InitCaches loads route features and station events for the requested
 * routes, and Locate resolves each location. A single station gives a point; a from/to pair gives
 * a polyline between two measures. GetMeasuresByStation splits each route's M range among its
 * station events, and CheckStationValueInRange projects the station from an event's ahead or back
 * station. ParseInputs must run before InitCaches, because the caches read _networkFC, _eventFC
 * and _viewDate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.SOESupport;
using ESRI.Solutions.AdvancedLRS.Core;
using ESRI.Solutions.AdvancedLRS.Core.Cache;
using ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods;
using ESRI.Solutions.AdvancedLRS.Core.Utils;
using ESRI.Solutions.LRSServer.Model;
using ESRI.Solutions.LRSServer.Parameters;
using ESRI.Solutions.LRSServer.Properties;
using ESRI.Solutions.LRSServer.Utils;

namespace ESRI.Solutions.LRSServer.Handlers
{
    internal class StationToGeometryHandler : ILrsRestHandler
    {
        private const string _locationsFieldName = "locations";
        private const string _routeIdFieldName = "routeId";
        private const string _stationFieldName = "station";
        private const string _fromStationFieldName = "fromStation";
        private const string _toStationFieldName = "toStation";
        private const string _outSRFieldName = "outSR";

        // Input parameters
        private IList<StationLocation> _inputLocations;
        /// <summary>
        /// Temporal view date, passed to both caches so routes and station events are read as of
        /// that date.
        /// </summary>
        private DateTime _viewDate;
        private ISpatialReference _outSR;

        // System infos
        private LrsRestContext _context;
        private EventLayerInfo _layerInfo;
        private IFeatureClass _eventFC;
        /// <summary>
        /// Set in ParseInputs and read for the version refresh, the M tolerance and the route
        /// cache.
        /// </summary>
        private IFeatureClass _networkFC; // for versioning
        private RouteFeatureCache _routeCache;

        /// <summary>
        /// Holds the station events for each requested route id; GetMeasuresByStation reads it for
        /// every candidate route.
        /// </summary>
        private StationEventCache _stationCache;

        // Internal values
        private double _mTolerance;

        /// <summary>
        /// ParseInputs has to come before RefreshVersion, because it assigns _networkFC. InitCaches
        /// has to come after parsing, because it collects route ids from the parsed locations.
        /// </summary>
        public object HandleRequest(LrsRestContext context)
        {
            _context = context;
            _layerInfo = ValidationUtil.GetCurrentEventLayer(context);
            if (!_layerInfo.IsStationEvent)
            {
                // Only station event layers are accepted; any other layer fails the whole request
                // with HTTP 400.
                throw new RestException((int)HttpStatusCode.BadRequest, Resources.EventLayerNotStationEvent);
            }
            // This default event feature class is replaced in ParseInputs when a gdbVersion is
            // supplied.
            _eventFC = context.GetDataSource(_layerInfo.LayerId);

            ParseInputs();
            LrsLayerUtil.RefreshVersion(_networkFC.GetWorkspace() as IVersion);
            InitCaches();

            // Each input location yields exactly one StationGeometry, in input order, so callers
            // can match results to inputs by position.
            var locations = _inputLocations.Select(loc => Locate(loc)).ToList();

            var result = new JsonObject();
            // Every returned geometry was already projected into _outSR, so this spatial reference
            // applies to all of them.
            result.AddJsonObject("spatialReference", JsonBuilder.ToJson(_outSR));
            result.AddArray(_locationsFieldName, locations.Select(loc => loc.ToJson()).ToArray());
            return result;
        }

        private void ParseInputs()
        {
            _inputLocations = new List<StationLocation>();
            // Each array entry becomes one StationLocation, even when it cannot be read.
            var inputLocations = ValidationUtil.GetJsonObjectArray(_context.OperationInput, _locationsFieldName, true);
            for (var i = 0; i < inputLocations.Count; i++)
            {
                try
                {
                    var location = inputLocations[i];
                    string routeId;
                    location.TryGetStringEx(_routeIdFieldName, out routeId);
                    string station;
                    location.TryGetStringEx(_stationFieldName, out station);
                    string fromStation;
                    location.TryGetStringEx(_fromStationFieldName, out fromStation);
                    string toStation;
                    location.TryGetStringEx(_toStationFieldName, out toStation);

                    _inputLocations.Add(new StationLocation { RouteId = routeId, Station = station, FromStation = fromStation, ToStation = toStation });
                }
                catch (Exception e)
                {
                    // A failed entry still adds a placeholder so output positions line up with
                    // input positions; an entry without a route id is later reported as
                    // LocInvalidRouteId.
                    _inputLocations.Add(new StationLocation());
                }
            }

            var gdbVersion = ValidationUtil.GetGdbVersion(_eventFC.GetWorkspace(), _context.OperationInput, "gdbVersion");
            string gdbVersionName = null;
            var lrs = _layerInfo.LrsInfo.Lrs;
            var network = _layerInfo.ParentNetwork;
            // With a version, the event feature class is rebuilt against it. Without one,
            // gdbVersionName stays null when the network feature class is built.
            if (gdbVersion != null)
            {
                gdbVersionName = ((IVersion)gdbVersion).VersionName;
                var eventTable = _layerInfo.EventTable;
                _eventFC = DynamicFeatureClass.GetEventFeatureClass(lrs, network, eventTable, eventTable.Name, null, null, gdbVersionName);
            }
            _networkFC = DynamicFeatureClass.GetNetworkFeatureClass(lrs, network, gdbVersionName);

            // Used as the M tolerance when LocatePolyline extracts a subcurve.
            _mTolerance = _networkFC.GetMTolerance();
            // Falls back to the map's spatial reference when outSR is not given.
            _outSR = ValidationUtil.GetSpatialReference(_context.OperationInput, _outSRFieldName) ?? _context.MapSpatialReference;
            _viewDate = ValidationUtil.GetTemporalViewDate(_context.OperationInput, "temporalViewDate");
        }

        private void InitCaches()
        {
            // Empty route ids are dropped and duplicates collapse in the hash set, so each route
            // is loaded once.
            var routeIds = _inputLocations.Select(loc => loc.RouteId).Where(routeId => !string.IsNullOrEmpty(routeId)).ToHashSet();
            _routeCache = new RouteFeatureCache(_layerInfo.LrsInfo.Lrs, _layerInfo.ParentNetwork, _networkFC);
            _routeCache.TemporalViewDate = _viewDate;
            _routeCache.Load(routeIds);

            // Load all station events on each route
            _stationCache = new StationEventCache(_layerInfo.EventTable, _eventFC);
            _stationCache.TemporalViewDate = _viewDate;
            _stationCache.Load(routeIds);
        }

        /// <summary>
        /// Picks a point when the station parses to a finite value. Otherwise both fromStation and
        /// toStation must parse, and the result is a polyline.
        /// </summary>
        private StationGeometry Locate(StationLocation inputLocation)
        {
            var geomType = esriGeometryType.esriGeometryPoint;
            var result = new StationGeometry { RouteId = inputLocation.RouteId, GeometryType = geomType };

            if (string.IsNullOrEmpty(inputLocation.RouteId))
            {
                result.LocatingError = LocatingError.LocInvalidRouteId;
                return result;
            }

            double stationValue;
            // The parse results are ignored; an unusable value is caught by the IsNaNOrInfinity
            // checks below.
            StationUtils.TryParseStation(inputLocation.Station, out stationValue);
            double fromStationValue;
            StationUtils.TryParseStation(inputLocation.FromStation, out fromStationValue);
            double toStationValue;
            StationUtils.TryParseStation(inputLocation.ToStation, out toStationValue);

            // No usable value in any of the three fields means the location cannot be placed.
            if (stationValue.IsNaNOrInfinity() && fromStationValue.IsNaNOrInfinity() && toStationValue.IsNaNOrInfinity())
            {
                result.LocatingError = LocatingError.LocStnNotExist;
                return result;
            }

            // With the station unusable, the request becomes a polyline request, and both ends are
            // required.
            if (stationValue.IsNaNOrInfinity())
            {
                result.GeometryType = esriGeometryType.esriGeometryPolyline;
                geomType = esriGeometryType.esriGeometryPolyline;

                if (fromStationValue.IsNaNOrInfinity() || toStationValue.IsNaNOrInfinity())
                {
                    result.LocatingError = LocatingError.LocStnNotExist;
                    return result;
                }
            }

            IList<StationGeometry> validResults = new List<StationGeometry>();

            // A route id can map to several route features, and each one is tried. The per-feature
            // results are collected so the best one can be picked afterwards.
            foreach (var eventRoute in _routeCache.Get(inputLocation.RouteId))
            {
                var routeShape = eventRoute.Shape as IPolyline;
                if (routeShape.IsNullOrEmpty())
                {
                    // An empty route shape is recorded as an error, and the loop moves on to the
                    // next feature.
                    var geom = new StationGeometry { LocatingError = LocatingError.LocInvalidGeometry, GeometryType = geomType, RouteId = inputLocation.RouteId };
                    validResults.Add(geom);
                    continue;
                }

                // Measures cannot be located on a shape that is not M-aware.
                if (!routeShape.IsMAware())
                {
                    var geom = new StationGeometry { LocatingError = LocatingError.LocUnsupportedGeometryType, GeometryType = geomType, RouteId = inputLocation.RouteId };
                    validResults.Add(geom);
                }
                else
                {
                    StationGeometry geometry;
                    if (geomType == esriGeometryType.esriGeometryPoint)
                    {
                        geometry = LocatePoint(routeShape, inputLocation.RouteId, stationValue);
                    }
                    else
                    {
                        geometry = LocatePolyline(routeShape, inputLocation.RouteId, fromStationValue, toStationValue);
                    }
                    validResults.Add(geometry);
                }
            }

            // The first error-free result wins. If it holds more than one geometry, it is kept but
            // flagged LocMultipleGeometries. Otherwise the first feature's error is returned, and
            // with no features at all the route is reported missing.
            var firstValidResult = validResults.FirstOrDefault(item => item != null && item.LocatingError == LocatingError.NoError);
            if (firstValidResult != null)
            {
                if (firstValidResult.Geometries.Count > 1)
                {
                    firstValidResult.LocatingError = LocatingError.LocMultipleGeometries;
                }
                return firstValidResult;
            }
            if (validResults.Count > 0)
            {
                return validResults[0];
            }

            result.LocatingError = LocatingError.LocRouteNotExist;
            return result;
        }

        /// <summary>
        /// Starts as out of range and clears the error once any candidate measure yields a point.
        /// Several candidate measures add several points, which Locate then flags as multiple
        /// geometries.
        /// </summary>
        private StationGeometry LocatePoint(IPolyline routeShape, string routeId, double station)
        {
            var result = new StationGeometry { LocatingError = LocatingError.LocStationValueOutOfRange, RouteId = routeId, GeometryType = esriGeometryType.esriGeometryPoint };

            foreach (var stationEventAndMeasure in GetMeasuresByStation(routeShape, routeId, station))
            {
                var resultPoint = routeShape.GetFirstPointAtM(stationEventAndMeasure.Measure, 0);
                if (!resultPoint.IsNullOrEmpty())
                {
                    // The point is projected into the output spatial reference before it is stored
                    // with the station event that produced it.
                    resultPoint.ProjectWithBestTransformation(_outSR);
                    result.Add(resultPoint, stationEventAndMeasure.Station);

                    result.LocatingError = LocatingError.NoError;
                }
            }

            return result;
        }

        /// <summary>
        /// Only the first candidate measure for each end is used. The subcurve extraction decides
        /// the final error, which can be set even when a geometry is returned.
        /// </summary>
        private StationGeometry LocatePolyline(IPolyline routeShape, string routeId, double fromStation, double toStation)
        {
            var result = new StationGeometry { RouteId = routeId, GeometryType = esriGeometryType.esriGeometryPolyline };

            var fromStations = GetMeasuresByStation(routeShape, routeId, fromStation);
            var toStations = GetMeasuresByStation(routeShape, routeId, toStation);
            if (fromStations.Count == 0 || toStations.Count == 0)
            {
                result.LocatingError = LocatingError.LocStationValueOutOfRange;
                return result;
            }

            double resultFromMeasure = fromStations[0].Measure;
            double resultToMeasure = toStations[0].Measure;
            LocatingError error;
            var geom = routeShape.GetSubcurveBetweenMsWithLocError(resultFromMeasure, resultToMeasure, _mTolerance, out error);
            result.LocatingError = error;
            if (!geom.IsNullOrEmpty())
            {
                geom.ProjectWithBestTransformation(_outSR);
                result.Add(geom, fromStations[0].Station, toStations[0].Station);
            }

            return result;
        }

        /// <summary>
        /// Pairs a computed measure with the station event it was derived from, so results can
        /// report which event was used.
        /// </summary>
        private class StationEventAndMeasure
        {
            public StationEvent Station { get; set; }
            public double Measure { get; set; }
        }

        /// <summary>
        /// Sorts the route's station events by measure and gives each event an M window. The window
        /// runs from the midpoint with the previous event to the midpoint with the next one. The
        /// first window starts at the shape's MMin and the last ends at MMax. Example: events at M
        /// 100, 300 and 700 on a route from 0 to 1000 get windows [0,200], [200,500] and
        /// [500,1000]. Every event is checked, so several events can each add a candidate.
        /// </summary>
        private IList<StationEventAndMeasure> GetMeasuresByStation(IPolyline routeShape, string routeId, double stationValue)
        {
            IList<StationEvent> stations = _stationCache.Get(routeId).OrderBy(stn => stn.Measure).ToList();
            var mTol = _networkFC.GetMTolerance();
            double min = ((IMSegmentation)routeShape).MMin, max = ((IMSegmentation)routeShape).MMax;

            IList<StationEventAndMeasure> resultMeasures = new List<StationEventAndMeasure>();
            for (var i = 0; i < stations.Count; i++)
            {
                var stationCur = stations[i];
                double fromM = min, toM = max;
                if (i > 0)
                {
                    var stationPrev = stations[i - 1];
                    fromM = (stationCur.Measure + stationPrev.Measure) / 2;
                }
                if (i < stations.Count - 1)
                {
                    var stationNext = stations[i + 1];
                    toM = (stationCur.Measure + stationNext.Measure) / 2;
                }

                CheckStationValueInRange(stationValue, stationCur, fromM, toM, mTol, resultMeasures);
            }

            return resultMeasures;
        }

        /// <summary>
        /// The tolerance is converted from network units to station units for comparing station
        /// values. Station differences are converted back to network units before they are added to
        /// or subtracted from measures.
        /// </summary>
        private void CheckStationValueInRange(double stationValue, StationEvent station, double fromM, double toM, double mTolerance, IList<StationEventAndMeasure> resultMeasures)
        {
            var aheadStationTolerance = mTolerance.ConvertUnits((esriUnits)_layerInfo.ParentNetwork.UnitsOfMeasure, _layerInfo.StationUnits);
            // At or beyond the ahead station, the target lies ahead of this event.
            if (stationValue >= station.AheadStation - aheadStationTolerance)
            {
                if (stationValue <= station.AheadStation + aheadStationTolerance)
                {
                    // A value within tolerance of the ahead station snaps to it, giving a distance
                    // of 0. The later back-station check sees this snapped value.
                    stationValue = station.AheadStation;
                }

                var distanceToAhead = Math.Abs(station.AheadStation - stationValue).ConvertUnits(_layerInfo.StationUnits, (esriUnits)_layerInfo.ParentNetwork.UnitsOfMeasure);
                // When stationing runs from the route end, stations grow as M falls, so the
                // distance is subtracted. The result must stay within the lower edge of the
                // window, allowing for the tolerance.
                if (station.IsFromRouteEnd)
                {
                    var calResultMeasure = station.Measure - distanceToAhead;
                    if (calResultMeasure >= fromM - mTolerance)
                    {
                        resultMeasures.Add(new StationEventAndMeasure { Station = station, Measure = calResultMeasure });
                    }
                }
                else
                {
                    // Example: Measure 300, AheadStation 5000, station 5100, same units: the
                    // distance is 100, giving M 400. That is accepted when 400 ≤ toM + tolerance.
                    var calResultMeasure = station.Measure + distanceToAhead;
                    if (calResultMeasure <= toM + mTolerance)
                    {
                        resultMeasures.Add(new StationEventAndMeasure { Station = station, Measure = calResultMeasure });
                    }
                }
            }
            // Below the back station, the target lies behind this event, so the measure moves the
            // opposite way from the ahead case. The result is checked against the other edge of
            // the window.
            if (stationValue < station.BackStation - aheadStationTolerance)
            {
                var distanceToBack = Math.Abs(station.BackStation - stationValue).ConvertUnits(_layerInfo.StationUnits, (esriUnits)_layerInfo.ParentNetwork.UnitsOfMeasure);
                if (station.IsFromRouteEnd)
                {
                    var calResultMeasure = station.Measure + distanceToBack;
                    if (calResultMeasure <= toM + mTolerance)
                    {
                        resultMeasures.Add(new StationEventAndMeasure { Station = station, Measure = calResultMeasure });
                        return;
                    }
                }
                else
                {
                    var calResultMeasure = station.Measure - distanceToBack;
                    if (calResultMeasure >= fromM - mTolerance)
                    {
                        resultMeasures.Add(new StationEventAndMeasure { Station = station, Measure = calResultMeasure });
                        return;
                    }
                }
            }
            else if (Math.Abs(stationValue - station.BackStation) <= aheadStationTolerance &&
                     Math.Abs(station.AheadStation - station.BackStation) > aheadStationTolerance)
            {
                resultMeasures.Add(new StationEventAndMeasure { Station = station, Measure = station.Measure });
            }
        }
    }
}
