using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.Geometry;
using ESRI.Solutions.AdvancedLRS.Core;
using ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods;
using ESRI.Solutions.AdvancedLRS.Core.Utils;
using ESRI.Solutions.LRSServer.Model;

namespace ESRI.Solutions.LRSServer.Handlers
{
    /// <summary>
    /// A class that smooths out various route and event access to remove all load-balancing complications
    /// when we decide to stop using CoreObjects Route and Event (with not-public Identifier).  It loads
    /// all information in memory, which for large LRS datasets may cause problems as all info is cached.
    /// </summary>
    internal class QcBatchInfo
    {
        public List<EventLayerInfo> EventLayers;
        public List<QcRouteInfo> Routes;  // Note: used as a cache, so lazy-loaded
        public readonly IDictionary<int, List<QcEventSegment>> Events = new Dictionary<int, List<QcEventSegment>>();  // Note: used as a cache, so lazy-loaded

        public QcBatchInfo(IEnumerable<EventLayerInfo> layers = null)
        {
            EventLayers = layers.Safe().ToList();
        }

        public Network Network
        {
            get
            {
                // It is assumed that all event layers in this object have the same network
                return EventLayers[0].ParentNetwork;
            }
        }

        public LrsInfo LrsInfo
        {
            get
            {
                return EventLayers[0].LrsInfo;
            }
        }
        
        // Not cached, because we need the id as it was provided
        public List<string> GetRouteIds()
        {
           // Routes must be loaded before this is called.
           return Routes.ConvertAll(route => route.RouteId);
        }

        // Tries to find a matching route info object and creates a new one (with from/to m NULL) if a match is not found
        public List<QcRouteInfo> GetRouteInfo(string routeId)
        {
            // First returns ALL matching routes
            // NOTE: theoretically, it could be more than one in the merged/stacked network.
            var result = Routes.FindAll(route => route.RouteId == routeId);
            // The fallback means callers always receive at least one route info.
            if (result.IsEmpty())
            {
                // The fallback does not have any FromM/ToM specified
                // so the results could include the result for all the routes
                // that matched the original RouteId.
                result.Add(new QcRouteInfo { RouteId = routeId });
            }

            return result;
        }

        public List<QcEventSegment> GetEventsOnRoute(int eventLayerId, string routeId)
        {
            // This throws if events for the layer have not been loaded into the cache.
            var eventsOnRoute = Events[eventLayerId].FindAll(evt => evt.RouteId == routeId);
            // FindAll returns a new list, so sorting by FromM then ToM leaves the cached order
            // unchanged.
            eventsOnRoute.Sort();  // Sorting only the subset of events on the route since we filtered out by routeId first
            return eventsOnRoute;
        }

        public void ClearEvents()
        {
            Events.Clear();
        }
    }

    /// <summary>
    /// The route & measure data in the event layers includes route ids that 
    /// refer to routes in the qc route feature service's route dictionary.
    /// </summary>
    internal class QcLineInfoManager
    {
        private readonly Dictionary<string, Dictionary<string, QcLineRouteInfo>> _routesByRouteId = new Dictionary<string, Dictionary<string, QcLineRouteInfo>>();
        private readonly Dictionary<string, Dictionary<string, List<QcLineRouteInfo>>> _routesByLineId = new Dictionary<string, Dictionary<string, List<QcLineRouteInfo>>>();

        public void Add(LrsInfo lrs, Network network, QcLineRouteInfo info)
        {
            // Records without a route id are ignored entirely, even when they carry a line id.
            if (string.IsNullOrEmpty(info.RouteId))
            {
                return;
            }

            // Keys are scoped per LRS and network so equal ids in different networks stay apart.
            string key = LrsLayerUtil.LrsNetworkKey(lrs, network);

            var routes = _routesByRouteId.GetOrAdd(key);
            // The first info for a route id in a network wins. Later duplicates are dropped before
            // the line index is touched, so a line list never holds the same route id twice.
            if (routes.ContainsKey(info.RouteId))
            {
                return;
            }
            routes[info.RouteId] = info;

            if (string.IsNullOrEmpty(info.LineId))
            {
                return;
            }
            _routesByLineId.GetOrAdd(key).GetOrAdd(info.LineId).Add(info);
        }

        public QcLineRouteInfo GetByRouteId(LrsInfo lrs, Network network, string routeId)
        {
            string key = LrsLayerUtil.LrsNetworkKey(lrs, network);
            Dictionary<string, QcLineRouteInfo> routes;
            QcLineRouteInfo info;
            // The null check is needed because Dictionary.TryGetValue throws on a null key.
            if (_routesByRouteId.TryGetValue(key, out routes) && routeId != null && routes.TryGetValue(routeId, out info))
            {
                return info;
            }

            return null;
        }

        public List<QcLineRouteInfo> GetByLineId(LrsInfo lrs, Network network, string lineId)
        {
            string key = LrsLayerUtil.LrsNetworkKey(lrs, network);
            Dictionary<string, List<QcLineRouteInfo>> networkRoutes;
            List<QcLineRouteInfo> routeInfoList;

            if (_routesByLineId.TryGetValue(key, out networkRoutes) && lineId != null &&
                networkRoutes.TryGetValue(lineId, out routeInfoList))
            {
                // This is the stored list itself, so changes made by the caller alter the index.
                // The not-found case returns a fresh empty list instead.
                return routeInfoList;
            }

            return new List<QcLineRouteInfo>();
        }

        /// <summary>
        /// Call this after all Add calls. Until then, line lists stay in insertion order.
        /// </summary>
        public void Sort()
        {
            foreach (var lineRouteInfoList in _routesByLineId.Values.SelectMany(networkRoutes => networkRoutes.Values))
            {
                lineRouteInfoList.Sort();
            }
        }
    }

    internal class QcLineRouteInfo : System.IComparable<QcLineRouteInfo>
    {
        public string RouteId;
        public string LineId;
        public int? LineOrder;

        public double MMin;
        public double MMax;

        public int CompareTo(QcLineRouteInfo other)
        {
            if (other == null) return -1;
            // Entries with a LineOrder sort before entries without one, and two entries without
            // one compare equal. For example, orders 3, null and 1 sort as 1, 3, null.
            if (!LineOrder.HasValue || !other.LineOrder.HasValue) return LineOrder.HasValue ? -1 : (other.LineOrder.HasValue ? 1 : 0);
            return LineOrder.Value.CompareTo(other.LineOrder.Value);
        }
    }

    /// <summary>
    /// Collection of information about the network route.  A route id may match multiple records in the network routes table.  The route info object will apply to all matched records, 
    /// potentially leading to duplicate detection records written to the detections layer
    /// </summary>
    internal class QcRouteInfo
    {
        public string RouteId;
        public double? FromMeasure;
        public double? ToMeasure;
    }

    /// <summary>
    /// Event measure range with RouteId and EventId used to handle Detection/Error checks.
    /// </summary>
    internal class QcEventSegment : System.IComparable<QcEventSegment>
    {
        public double FromM;
        public double ToM;
        public string EventId;
        public string RouteId;

        public QcEventSegment(double fromM, double toM, string eventId, string routeId)
        {
            FromM = fromM;
            ToM = toM;
            EventId = eventId;
            RouteId = routeId;
        }

        public bool Overlaps(QcEventSegment other, double mTolerance)
        {
            // Both ends are pulled in by the tolerance, so segments that only touch within it do
            // not count. For example, 0–10 against 9.95–20 with tolerance 0.1 gives 10 > 10.05,
            // which is false, so there is no overlap.
            return FromM < other.ToM - mTolerance && ToM > other.FromM + mTolerance;
        }

        public bool Overlaps(Segment other, double mTolerance)
        {
            return FromM < other.ToMeasure - mTolerance && ToM > other.FromMeasure + mTolerance;
        }

        public bool Intersects(double m)
        {
            // Both ends are inclusive and no tolerance is applied, unlike Overlaps.
            return m >= FromM && m <= ToM;
        }

        public int CompareTo(QcEventSegment other)
        {
            // A null comparand sorts after any segment.
            if (other == null) return -1;
            int compared = FromM.CompareTo(other.FromM);
            return compared != 0 ? compared : ToM.CompareTo(other.ToM);
        }
    }

    internal class QcMultipointSegment : QcEventSegment
    {
        IList<double> InvalidMeasures = new List<double>();
        public QcMultipointSegment(double fromM, double toM, string eventId = null, string routeId = null) : base (fromM, toM, eventId, routeId) {}

        public void AddInvalidMeasure(double m)
        {
            InvalidMeasures.Add(m);
        }

        public IMultipoint GetInvalidMeasurePoints(IPolyline routeShape)
        {
            IMultipoint invalidPoints = new MultipointClass {SpatialReference = routeShape.SpatialReference};
            ((IMAware) invalidPoints).MAware = true;

            IPointCollection invalidPointsCollection = invalidPoints as IPointCollection;
            IMSegmentation mSeg = routeShape as IMSegmentation;
            if (InvalidMeasures != null && invalidPointsCollection != null && mSeg != null)
            {
                double routeMin = mSeg.MMin;
                double routeMax = mSeg.MMax;

                // Measures outside the route range are clamped to its ends before Distinct.
                // Several out-of-range measures at one end then yield a single point; for example,
                // -5 and -2 on a 0–100 route both become 0.
                foreach (double m in InvalidMeasures
                    .Select(m => m < routeMin ? routeMin : m > routeMax ? routeMax : m)
                    .Distinct())
                {
                    // Only the first location at a measure is used. Measures that give no point
                    // are skipped rather than added as empty points.
                    IPoint p = routeShape.GetFirstPointAtM(m);
                    if (!p.IsNullOrEmpty())
                    {
                        invalidPointsCollection.AddPoint(p);
                    }
                }
            }
            return invalidPoints;
        }
    }

    internal class QcOutputRecord
    {
        public QcCheckType CheckType;
        public int EventLayerId;
        public string RouteId;
        public string ToRouteId;
        public string EventId;
        public double FromMeasure;
        public double ToMeasure;
        public IGeometry Geometry;

        public string RouteName;
        public string ToRouteName;

        public string LineId;
        public string LineName;

        public QcOutputRecord(){}

        public QcOutputRecord(QcCheckType checkType, string eventId, double fromMeasure, double toMeasure, IGeometry geometry)
        {
            CheckType = checkType;
            EventId = eventId;
            FromMeasure = fromMeasure;
            ToMeasure = toMeasure;
            Geometry = geometry;
        }

        /// <summary>
        /// Call this on the earlier record with the later one. It keeps this record's start and
        /// takes the end from after.
        /// </summary>
        public void Merge(QcOutputRecord after)
        {
            ToRouteId = after.ToRouteId;
            ToRouteName = after.ToRouteName;
            ToMeasure = after.ToMeasure;

            // Add geometry to collection if both geometries are collections of the same type
            var geomCollection = Geometry as IGeometryCollection;
            var gc2 = after.Geometry as IGeometryCollection;
            // Geometry is combined only when both are collections of the same type. Otherwise this
            // record's geometry is kept unchanged.
            if (geomCollection != null && gc2 != null && Geometry.GeometryType == after.Geometry.GeometryType)
            {
                geomCollection.AddGeometryCollection(gc2);
            }
        }

        public void Project(ISpatialReference outSR)
        {
            if (outSR != null && !Geometry.IsNullOrEmpty())
            {
                // This reprojects the stored geometry in place.
                Geometry.ProjectWithBestTransformation(outSR);
            }
        }

        public ESRI.ArcGIS.SOESupport.JsonObject ToJson(bool includeGeometry, double? maxAllowableOffset = null)
        {
            var result = new ESRI.ArcGIS.SOESupport.JsonObject();

            result.AddString("type", CheckType.ToString());
            result.AddLong("layerId", EventLayerId);
            result.AddString("routeId", RouteId);
            result.AddStringIfNotEmpty("routeName", RouteName);
            result.AddStringIfNotEmpty("toRouteId", ToRouteId);
            result.AddStringIfNotEmpty("toRouteName", ToRouteName);
            result.AddStringIfNotEmpty("lineId", LineId);
            result.AddStringIfNotEmpty("lineName", LineName);
            result.AddStringIfNotEmpty("eventId", EventId);
            result.AddDoubleEx("fromMeasure", FromMeasure);
            result.AddDoubleEx("toMeasure", ToMeasure);

            // Geometry is written only when requested and non-empty. The other fields are always
            // included.
            if (includeGeometry && !Geometry.IsNullOrEmpty())
            {
                result.AddString("geometryType", Geometry.GeometryType.ToString());
                result.AddJsonObject("geometry", JsonBuilder.ToJson(Geometry, maxAllowableOffset: maxAllowableOffset));
            }

            return result;
        }
    }
}
