/*
 * Parses a query request into QueryAttributeSetParameters. The attributeSet array becomes a list
 * of layer ids with field names. The locations array is grouped by routeId, and the measures on
 * each route are merged so that overlapping ranges collapse and duplicate points drop out. The
 * surviving measures are then flattened into Locations in sorted route order, together with the
 * temporal view date, output spatial reference and geodatabase version name. The other classes
 * hold located results (routes with measures or geometry, station locations and groups of them),
 * each carrying a LocatingError status and a ToJson method that writes its fields into a
 * JsonObject.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.SOESupport;
using ESRI.Solutions.AdvancedLRS.Core;
using ESRI.Solutions.AdvancedLRS.Core.Utils;
using ESRI.Solutions.LRSServer.Utils;

namespace ESRI.Solutions.LRSServer.Parameters
{
 /// <summary>
    /// Summary description for QueryAttributeSetParameters.
    /// </summary>
    internal class QueryAttributeSetParameters
    {
        /// <summary>
        /// Filled lazily by EventLayerIds on first read. Entries added to AttributeSet after that
        /// read are not reflected.
        /// </summary>
        private List<int> _eventLayerIds;
        public DateTime TemporalViewDate;
        public List<AttributeSetLayerFields> AttributeSet = new List<AttributeSetLayerFields>();
        public List<RouteMeasureLocation> Locations = new List<RouteMeasureLocation>();
        /// <summary>
        /// Starts as polyline. ParseLocations switches it to point when the first location after
        /// sorting has a single measure.
        /// </summary>
        public esriGeometryType GeometryType = esriGeometryType.esriGeometryPolyline;
        public ISpatialReference OutputSpatialReference;
        public string GdbVersion;

        /// <summary>
        /// A value type for the measures of one location: either a single Measure, or a
        /// FromMeasure/ToMeasure range in which a null end means open. Value equality lets
        /// List.Contains in CombineMeasures and CombineMeasureRange spot an exact duplicate.
        /// </summary>
        internal class Measures : IEquatable<Measures>
        {
            public Measures(double? measure, double? fromMeasure, double? toMeasure)
            {
                Measure = measure;
                FromMeasure = fromMeasure;
                ToMeasure = toMeasure;
            }

            public double? Measure;
            public double? FromMeasure;
            public double? ToMeasure;


            public override int GetHashCode()
            {
                // The hash code of a null double? is 0, so locations whose measures are all null
                // share the same hash.
                return Measure.GetHashCode() ^ FromMeasure.GetHashCode() ^ ToMeasure.GetHashCode();
            }

            public override bool Equals(object obj)
            {
                if (Object.ReferenceEquals(obj, null)) return false;
                // An exact runtime type match is required, so an instance of a derived type is
                // never equal to one of this type.
                if (GetType() != obj.GetType()) return false;
                return Equals((Measures)obj);
            }

            public bool Equals(Measures other)
            {
                // Nullable Equals treats two nulls as equal, so (null, 5, null) equals (null, 5,
                // null) but not (null, 5, 6).
                return other.Measure.Equals(Measure) && other.FromMeasure.Equals(FromMeasure) &&
                       other.ToMeasure.Equals(ToMeasure);
            }
        }

        private const string _locationsParam = "locations";
        private const string _routeIdProperty = "routeId";
        private const string _measureProperty = "measure";
        private const string _fromMeasureProperty = "fromMeasure";
        private const string _toMeasureProperty = "toMeasure";

        private const string _attributeSetParam = "attributeSet";
        private const string _layerIdProperty = "layerId";
        private const string _fieldsProperty = "fields";

        private const string _outSRParam = "outSR";
        
        /// <summary>
        /// The attribute set is parsed before the locations, so an error in attributeSet is
        /// reported before any error in locations. GdbVersion stays null when no version workspace
        /// is returned.
        /// </summary>
        public QueryAttributeSetParameters(JsonObject operationInput, IWorkspace workspace)
        {
            ParseAttributeSet(operationInput);
            ParseLocations(operationInput);
            TemporalViewDate = ValidationUtil.GetTemporalViewDate(operationInput, "temporalViewDate");
            OutputSpatialReference = ValidationUtil.GetSpatialReference(operationInput, _outSRParam);
            IWorkspace gdbVersionWorkspace = ValidationUtil.GetGdbVersion(workspace, operationInput, "gdbVersion");
            if (null != gdbVersionWorkspace)
            {
                GdbVersion = ((IVersion)gdbVersionWorkspace).VersionName;
            }
        }

        private void ParseLocations(JsonObject operationInput)
        {
            // Each location first passes through CreateRouteIdToMeasures, which validates it and
            // merges it into its route's list. Only then are the lists flattened here.
            IList<JsonObject> jsonLocations = ValidationUtil.GetJsonObjectArray(operationInput,
                _locationsParam, true);

            // create a list of from & to measure or measure for a route id
            Dictionary<string, List<Measures>> routeIdToMeasures = CreateRouteIdToMeasures(jsonLocations);

            List<string> sortedRouteIds = routeIdToMeasures.Keys.ToList();
            // sort routeids so that the results are deterministic
            sortedRouteIds.Sort();

            // The outer loop runs over route ids in ordinal-sorted order. Inside a route, items
            // keep the order that merging left them in.
            foreach (string routeId in sortedRouteIds)
            {
                foreach (Measures item in routeIdToMeasures[routeId])
                {
                    // if both measures are there, don't add anything if the measures are equal
                    if (item.FromMeasure != null && item.ToMeasure != null
                        && item.FromMeasure == item.ToMeasure) continue;

                    var loc = new RouteMeasureLocation { RouteId = routeId, Measure = item.Measure, FromMeasure = item.FromMeasure, ToMeasure = item.ToMeasure };
                    Locations.Add(loc);
                }
            }

            // The geometry type is decided by the first location alone. An empty result keeps the
            // polyline default.
            if (Locations.Count > 0)
            {
                var firstMeasure = Locations[0].Measure;
                if (firstMeasure != null)
                    GeometryType = esriGeometryType.esriGeometryPoint;
            }
        }

        /// <summary>
        /// Each attributeSet item must carry a layerId that reads as a long. It is stored as an
        /// int. The fields array is optional, and an item without it yields an empty field list.
        /// </summary>
        private void ParseAttributeSet(JsonObject operationInput)
        {
            IList<JsonObject> jsonAttributeSets = ValidationUtil.GetJsonObjectArray(operationInput,
            _attributeSetParam, true);

            for (int i = 0; i < jsonAttributeSets.Count; i++)
            {
                try
                {
                    JsonObject jsonAttributeSet = jsonAttributeSets[i];

                    int layerId = -1;
                    long? lLayerId;
                    if (jsonAttributeSet.TryGetAsLong(_layerIdProperty, out lLayerId) && lLayerId != null)
                        layerId = (int)lLayerId.Value;
                    else
                        throw new RestException((int)HttpStatusCode.BadRequest,
                            String.Format(Properties.Resources.InvalidParameterProperty, _layerIdProperty, _attributeSetParam));

                    List<string> fields = new List<string>();
                    if (jsonAttributeSet.Exists(_fieldsProperty))
                    {
                        object[] jsonFields;
                        if (!jsonAttributeSet.TryGetArray(_fieldsProperty, out jsonFields))
                        {
                            // fields is present but is not an array, so the request is rejected as
                            // a 400.
                            throw new RestException((int)HttpStatusCode.BadRequest,
                            String.Format(Properties.Resources.InvalidParameterProperty, _fieldsProperty,
                                _attributeSetParam));
                        }
                        foreach (object id in jsonFields)
                        {
                            // Each element is stored in its ToString form, so a numeric entry like
                            // 3 becomes "3".
                            fields.Add(id.ToString());
                        }
                    }
                    var attributeSetLayerFields = new AttributeSetLayerFields { LayerId = layerId, Fields = fields };
                    AttributeSet.Add(attributeSetLayerFields);
                }
                catch (RestException)
                {
                    throw;
                }
                catch
                {
                    AttributeSet.Add(new AttributeSetLayerFields());
                }
            }
        }

        /// <summary>
        /// Each of measure, fromMeasure and toMeasure is null when its property is absent. When
        /// present, it is read as a double and then reread from the raw JSON object via
        /// ToNullableDouble. For measure and fromMeasure, a null result after a failed read throws
        /// a 400. For toMeasure, any failed read throws.
        /// </summary>
        private void ParseMeasures(JsonObject js, out double? measure, out double? fromMeasure, out double? toMeasure)
        {
            object objMeasure;
            fromMeasure = null; toMeasure = null; measure = null;
            if (js.Exists(_measureProperty))
            {
                if (js.TryGetAsDouble(_measureProperty, out measure) && js.TryGetObject(_measureProperty, out objMeasure))
                {
                    measure = objMeasure.ToNullableDouble(); // get the actual number so we have it's decimals
                }
                else if (measure == null)
                    throw new RestException((int)HttpStatusCode.BadRequest,
                        String.Format(Properties.Resources.InvalidParameterProperty, _measureProperty,
                            _locationsParam));
            }

            if (js.Exists(_fromMeasureProperty))
            {
                if (js.TryGetAsDouble(_fromMeasureProperty, out fromMeasure) && js.TryGetObject(_fromMeasureProperty, out objMeasure))
                {
                    fromMeasure = objMeasure.ToNullableDouble();// get the actual number so we have it's decimals
                }
                else if (fromMeasure == null)
                    throw new RestException((int)HttpStatusCode.BadRequest,
                        String.Format(Properties.Resources.InvalidParameterProperty, _fromMeasureProperty,
                            _locationsParam));
            }

            if (js.Exists(_toMeasureProperty))
            {
                if (js.TryGetAsDouble(_toMeasureProperty, out toMeasure) && js.TryGetObject(_toMeasureProperty, out objMeasure))
                {
                    toMeasure = objMeasure.ToNullableDouble();// get the actual number so we have it's decimals
                }
                else
                    throw new RestException((int)HttpStatusCode.BadRequest,
                        String.Format(Properties.Resources.InvalidParameterProperty, _toMeasureProperty,
                            _locationsParam));
            }
        }

        /// <summary>
        ///     Add the newMeasures to the measureslist. The subsequent measure records are trimmed so that no measure overlaps
        ///     with a given measure
        /// </summary>
        /// <param name="measuresList">List of measures.</param>
        /// <param name="newMeasures">New measures</param>
        private void CombineMeasures(IList<Measures> measuresList, Measures newMeasures)
        {
            if (measuresList.Count == 0)
            {
                measuresList.Add(newMeasures);
                return;
            }

            // list is already not empty if measure exists and firstItem measure doesn't - there is already a from to, invalid
            if ((measuresList[0].Measure != null) != (newMeasures.Measure != null))
                throw new RestException((int)HttpStatusCode.BadRequest,
                    String.Format(Properties.Resources.InvalidParameter, _locationsParam));


            if (newMeasures.Measure == null) // have from & to test for overlaps
            {
                CombineMeasureRange(measuresList, newMeasures);
            }
            else
            {
                if (!measuresList.Contains(newMeasures))
                    measuresList.Add(newMeasures);
            }
        }


        /// <summary>
        /// Keeps a route's ranges from overlapping, with the most recently merged range at index 0.
        /// If index 0 covers the entire route (both ends null), nothing more is added. A new
        /// entire-route range replaces the whole list. Otherwise the new range is inserted at the
        /// front and every older range it touches is absorbed into it by widening newMeasures in
        /// place, then removed.
        /// </summary>
        private void CombineMeasureRange(IList<Measures> measuresList, Measures newMeasures)
        {
            Measures listItem = measuresList[0];

            if (listItem.ToMeasure == null && listItem.FromMeasure == null)
                return; // already entire route

            if (!measuresList.Contains(newMeasures))
            {
                // new measures is entire route already
                if (newMeasures.FromMeasure == null && newMeasures.ToMeasure == null)
                {
                    measuresList.Clear();
                    measuresList.Add(newMeasures);
                    return;
                }

                // the new one gets added at the front of the list
                measuresList.Insert(0, newMeasures);

                if (measuresList.Count > 1)
                {
                    // The scan runs from the end down to index 1, so removing the current item
                    // never shifts an item that has not yet been visited. Index 0 is newMeasures
                    // itself and is skipped.
                    for (int i = measuresList.Count - 1; i > 0; i--)
                    {
                        listItem = measuresList[i];

                        // deals with one sided measures - do first because it is most common
                        if (newMeasures.FromMeasure == null)
                        {
                            // The new range has no start and ends at ToMeasure. Example: the new
                            // range ends at 15 and the existing range is 10 to 30. Since 15 >= 10,
                            // the new end grows to 30, the existing item is removed, and the
                            // result is open start to 30. Lifted comparisons on double? are false
                            // when either side is null, so an existing item with a null
                            // FromMeasure fails this test and stays in the list.
                            if (newMeasures.ToMeasure >= listItem.FromMeasure)
                            {
                                if (listItem.ToMeasure == null || listItem.ToMeasure > newMeasures.ToMeasure)
                                    newMeasures.ToMeasure = listItem.ToMeasure;
                                measuresList.Remove(listItem);
                            }
                        }
                        else if (newMeasures.ToMeasure == null)
                        {
                            // The mirror case for a new range with no end. Example: the new range
                            // starts at 20 and the existing range is 5 to 25. Since 20 <= 25, the
                            // new start moves to 5 and the result is 5 to open end.
                            if (newMeasures.FromMeasure <= listItem.ToMeasure)
                            {
                                if (listItem.FromMeasure == null || listItem.FromMeasure < newMeasures.FromMeasure)
                                    newMeasures.FromMeasure = listItem.FromMeasure;
                                measuresList.Remove(listItem);
                            }
                        }
                        else 
                        {
                            // the measures are totally disjoint - leave the existing measure alone
                           if (newMeasures.FromMeasure > listItem.ToMeasure || newMeasures.ToMeasure < listItem.FromMeasure)
                                continue;

                            // if the existing measure IS entirely inside the new (and we now know they aren't totally disjoint) delete it 
                            if (listItem.FromMeasure >= newMeasures.FromMeasure && listItem.ToMeasure <= newMeasures.ToMeasure)
                            {
                                measuresList.Remove(listItem);
                                continue;
                            }

                            // consume it - one is bigger  or smaller and we know all are from to 
                            if (listItem.ToMeasure > newMeasures.ToMeasure)  // grow new measure to max of others
                            {
                                newMeasures.ToMeasure = listItem.ToMeasure;
                                if (listItem.FromMeasure == null || listItem.FromMeasure < newMeasures.FromMeasure)
                                    newMeasures.FromMeasure = listItem.FromMeasure;
                            }
                            else if (listItem.FromMeasure < newMeasures.FromMeasure)  // grow new measure to max of others
                            {
                                newMeasures.FromMeasure = listItem.FromMeasure;
                                if (listItem.ToMeasure == null || listItem.ToMeasure > newMeasures.ToMeasure)
                                    newMeasures.ToMeasure = listItem.ToMeasure;
                            }

                            // in either case, delete lit item - no need to start checking it's measures too
                            measuresList.Remove(listItem);
                        }
                    }
                }
            }
        }


        /// <summary>
        ///     Create a dictionary with routeid as key and the measures for a route id as the value.
        /// </summary>
        /// <param name="jsonLocations"></param>
        /// <returns></returns>
        private Dictionary<string, List<Measures>> CreateRouteIdToMeasures(IList<JsonObject> jsonLocations)
        {
            // Builds the per-route measure lists in input order. A location with no routeId throws
            // a 400. A location whose routeId is an empty string is skipped without error. Any
            // non-RestException failure on an item, such as a null entry, is reported as a generic
            // invalid locations parameter.
            var routeIdToMeasures = new Dictionary<string, List<Measures>>();

            for (int i = 0; i < jsonLocations.Count; i++)
            {
                // create dictionary of the from Routes
                try
                {
                    JsonObject js = jsonLocations[i];
                    string sRouteId;
                    double? measure = null;
                    double? fromMeasure = null;
                    double? toMeasure = null;

                    if (JsonUtil.TryGetStringEx(js, _routeIdProperty, out sRouteId, null))
                    {
                        if (String.IsNullOrEmpty(sRouteId))
                            continue; // Bad route id - drop it since it is only one in the list
            

                        ParseMeasures(js, out measure, out fromMeasure, out toMeasure);

                        // these could come from params, js or csv, so there isn't a single
                        // place that they could be validated
                        if (measure == null && fromMeasure != null && toMeasure != null && fromMeasure > toMeasure)
                        {
                            // if both are there but they are out of order, fix the problem
                            double? tmp = fromMeasure;
                            fromMeasure = toMeasure;
                            toMeasure = tmp;
                        }
           
                        // if there is more than one key of the same value, add the new value to the end of the list
                        List<Measures> measures = routeIdToMeasures.GetOrAdd(sRouteId);

                        // 'consolidate' measures if possible
                        CombineMeasures(measures, new Measures(measure, fromMeasure, toMeasure));
                    }
                    else
                    {
                        throw new RestException((int)HttpStatusCode.BadRequest,
                            string.Format(Properties.Resources.InvalidParameterProperty, _routeIdProperty, _locationsParam));
                    }
                }
                 catch (RestException)
                {
                    throw;
                }
                catch
                {
                    throw new RestException((int)HttpStatusCode.BadRequest,
                        string.Format(Properties.Resources.InvalidParameter, _locationsParam));
                }
            }
            return routeIdToMeasures;
        }

        /// <summary>
        /// The distinct layer ids of AttributeSet, in the order they first appear. The list is
        /// computed once and then reused.
        /// </summary>
        public List<int> EventLayerIds
        {
            get
            {                
                if (_eventLayerIds == null)
                    _eventLayerIds =
                        new List<int>(AttributeSet.Select(set => set.LayerId).Distinct());
                return _eventLayerIds;
            }            
        }
    }

    /// <summary>
    /// The result of locating a route position as geometry. It defaults to Successful status and
    /// point geometry. WithLocError sets the status and returns the same instance so it can be
    /// chained.
    /// </summary>
    internal class RouteMeasureGeometry
    {
        public RouteMeasureGeometry()
        {
            LocatingError = LocatingError.Successful;
            GeometryType = esriGeometryType.esriGeometryPoint;
        }

        public LocatingError LocatingError { get; set; }
        public string RouteId { get; set; }
        public string ToRouteId { get; set; }
        public IGeometry Geometry { get; set; }
        public esriGeometryType GeometryType { get; set; }

        public RouteMeasureGeometry WithLocError(LocatingError locError)
        {
            LocatingError = locError;
            return this;
        }

        public JsonObject ToJson()
        {
            var result = new JsonObject();
            result.AddString("status", JsonBuilder.ToJson(LocatingError));
            result.AddString("routeId", RouteId);
            // routeId is always written, while toRouteId goes through AddStringIfNotEmpty. The
            // geometry is written whether or not it has been set.
            JsonUtil.AddStringIfNotEmpty(result, "toRouteId", ToRouteId);
            result.AddString("geometryType", GeometryType.ToString());
            result.AddJsonObject("geometry", Conversion.ToJsonObject(Geometry, false));
            return result;
        }
    }


    /// <summary>
    /// A located route position. Its ToJson writes only routeId and measure, plus geometryType and
    /// geometry when Geometry is set, so ToRouteId, FromMeasure and ToMeasure never reach the
    /// output.
    /// </summary>
    internal class RouteMeasureLocation
    {
        public RouteMeasureLocation()
        {
            GeometryType = esriGeometryType.esriGeometryPoint;
        }

        public string RouteId { get; set; }
        public string ToRouteId { get; set; }
        public double? Measure { get; set; }
        public double? FromMeasure { get; set; }
        public double? ToMeasure { get; set; }
        public IGeometry Geometry { get; set; }
        public esriGeometryType GeometryType { get; set; }

        public JsonObject ToJson()
        {
            var locationJson = new JsonObject();
            locationJson.AddString("routeId", RouteId);
            JsonUtil.AddDoubleEx(locationJson, "measure", Measure);
            
            if (Geometry != null)
            {
                locationJson.AddString("geometryType", GeometryType.ToString());
                locationJson.AddJsonObject("geometry", Conversion.ToJsonObject(Geometry, false));
            }

            return locationJson;
        }
    }

    /// <summary>
    /// Wraps the locations for one input with a single status. The status defaults to Successful
    /// and the list starts empty.
    /// </summary>
    internal class RouteMeasureLocationGroup
    {
        public RouteMeasureLocationGroup()
        {
            LocatingError = LocatingError.Successful;
            Locations = new List<RouteMeasureLocation>();
        }

       public LocatingError LocatingError { get; set; }
        public IList<RouteMeasureLocation> Locations { get; set; }

        public JsonObject ToJson()
        {
            var locationsJson = new JsonObject();
            locationsJson.AddString("status", JsonBuilder.ToJson(LocatingError));
            // Each location is serialized in list order into the results array, even when the list
            // is empty.
            locationsJson.AddArray("results",
                Locations.Select(loc => loc.ToJson()).ToArray());

            return locationsJson;
        }
    }


    /// <summary>
    /// A located station. FromStation and ToStation are held but not written by ToJson. Geometry
    /// and its type are written only when Geometry is set.
    /// </summary>
    internal class StationLocation
    {
        public StationLocation()
        {
            GeometryType = esriGeometryType.esriGeometryPoint;
        }

        public string RouteId { get; set; }
        public string EventId { get; set; }
        public string Station { get; set; }
        public string FromStation { get; set; }
        public string ToStation { get; set; }
        public IGeometry Geometry { get; set; }
        public esriGeometryType GeometryType { get; set; }

        public JsonObject ToJson()
        {
            var locationJson = new JsonObject();
            locationJson.AddString("routeId", RouteId);
            locationJson.AddString("eventId", EventId);
            locationJson.AddString("station", Station);

            if (Geometry != null)
            {
                locationJson.AddString("geometryType", GeometryType.ToString());
                locationJson.AddJsonObject("geometry", Conversion.ToJsonObject(Geometry, false));
            }

            return locationJson;
        }
    }

    /// <summary>
    /// Holds one status for a set of station locations. It serializes the same way as
    /// RouteMeasureLocationGroup, with status first and then the results array.
    /// </summary>
    internal class StationLocationGroup
    {
        public StationLocationGroup()
        {
            LocatingError = LocatingError.Successful;
            Locations = new List<StationLocation>();
        }

        public LocatingError LocatingError { get; set; }
        public IList<StationLocation> Locations { get; set; }

        public JsonObject ToJson()
        {
            var locationGroupJson = new JsonObject();
            locationGroupJson.AddString("status", JsonBuilder.ToJson(LocatingError));
            locationGroupJson.AddArray("results",
                Locations.Select(loc => loc.ToJson()).ToArray());

            return locationGroupJson;
        }
    }

    /// <summary>
    /// Geometries and StationEvents are parallel lists: entry i of one belongs with entry i of the
    /// other. The two Add overloads append to both together, which keeps them aligned, so adding to
    /// either list directly would break the pairing in the output.
    /// </summary>
    internal class StationGeometry
    {
        public StationGeometry()
        {
            LocatingError = LocatingError.Successful;
            GeometryType = esriGeometryType.esriGeometryPoint;
            Geometries = new List<IGeometry>();
            StationEvents = new List<JsonObject>();
        }

        public LocatingError LocatingError { get; set; }
        public string RouteId { get; set; }
        public esriGeometryType GeometryType { get; set; }
        public IList<IGeometry> Geometries { get; set; }
        public IList<JsonObject> StationEvents { get; set; }

        /// <summary>
        /// The single-station form records just the event id of the station that produced the
        /// geometry.
        /// </summary>
        public void Add(IGeometry geom, StationEvent stn)
        {
            Geometries.Add(geom);

            var json = new JsonObject();
            json.AddString("eventId", stn.EventId);
            StationEvents.Add(json);
        }

        /// <summary>
        /// The range form records the event ids at both ends of the span that produced the
        /// geometry.
        /// </summary>
        public void Add(IGeometry geom, StationEvent fromStn, StationEvent toStn)
        {
            Geometries.Add(geom);

            var json = new JsonObject();
            json.AddString("fromEventId", fromStn.EventId);
            json.AddString("toEventId", toStn.EventId);
            StationEvents.Add(json);
        }

        public JsonObject ToJson()
        {
            var result = new JsonObject();
            result.AddString("status", JsonBuilder.ToJson(LocatingError));
            result.AddString("routeId", RouteId);
            result.AddString("geometryType", GeometryType.ToString());

            // Both arrays are written in list order, so the index pairing made by Add carries
            // through to the JSON.
            result.AddArray("geometries", Geometries.Select(geom => Conversion.ToJsonObject(geom, false)).ToArray());
            result.AddArray("stationEvents", StationEvents.ToArray());
            return result;
        }
    }
}
