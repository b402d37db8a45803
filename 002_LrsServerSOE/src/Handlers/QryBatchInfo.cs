using System.Collections.Generic;
using System.Linq;
using ESRI.Solutions.AdvancedLRS.Core;
using ESRI.Solutions.LRSServer.Model;

namespace ESRI.Solutions.LRSServer.Handlers
{
    /// <summary>
    /// A batch of the query attribute set: the event layers of one network, the routes to query on it
    /// and the events loaded for them.
    /// </summary>
    internal class QryBatchInfo
    {
        /// <summary>
        /// All layers in one batch share the same LRS network; GetBatches groups them by network
        /// key. Network and LrsInfo therefore read the first layer, and an empty list makes them
        /// throw.
        /// </summary>
        public List<EventLayerInfo> EventLayers;
        public List<QryRouteInfo> Routes = new List<QryRouteInfo>();
        /// <summary>
        /// Events are keyed by event layer id. They are filled for one batch, merged into the
        /// handler's totals, then cleared.
        /// </summary>
        public readonly IDictionary<int, List<EventSegment>> Events = new Dictionary<int, List<EventSegment>>();

        public QryBatchInfo(IEnumerable<EventLayerInfo> layers)
        {
            EventLayers = layers.ToList();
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

        /// <summary>
        /// The distinct route ids of the batch's network (the routes the events are stored on).
        /// </summary>
        public List<string> GetEventRouteIds()
        {
            // Null and empty ids are dropped and duplicates removed, because these ids feed SQL IN
            // clauses.
            return Routes.Select(route => route.EventRouteId).Where(routeId => !string.IsNullOrEmpty(routeId)).Distinct().ToList();
        }

        /// <summary>
        /// The distinct route ids of the queried locations.
        /// </summary>
        public List<string> GetLocationRouteIds()
        {
            return Routes.Select(route => route.LocationRouteId).Where(routeId => !string.IsNullOrEmpty(routeId)).Distinct().ToList();
        }

        /// <summary>
        /// The route infos on the given route of the batch's network.
        /// </summary>
        public List<QryRouteInfo> GetRouteInfo(string eventRouteId)
        {
            // Several locations can map to the same event route, so this returns all of them.
            return Routes.FindAll(route => route.EventRouteId == eventRouteId);
        }

        /// <summary>
        /// The route infos of the given location route.
        /// </summary>
        public List<QryRouteInfo> GetRouteInfoByLocationRouteId(string locationRouteId)
        {
            return Routes.FindAll(route => route.LocationRouteId == locationRouteId);
        }

        /// <summary>
        /// The loaded events of a layer that lie on the given location route.
        /// </summary>
        public List<EventSegment> GetEventsOnRoute(int eventLayerId, string locationRouteId)
        {
            List<EventSegment> events;
            // A layer with no loaded events gives an empty list, not null.
            if (!Events.TryGetValue(eventLayerId, out events))
                return new List<EventSegment>();
            return events.FindAll(evt => evt.LocationRouteId == locationRouteId);
        }

        public void ClearEvents()
        {
            Events.Clear();
        }
    }

    /// <summary>
    /// A queried location translated to a route of the batch's network: the location route, the route
    /// that holds the events, and the measure (or measure range) on that route.
    /// </summary>
    internal class QryRouteInfo
    {
        public string LocationRouteId;
        public string EventRouteId;
        public double? Measure;
        public double? FromMeasure;
        public double? ToMeasure;
    }

    /// <summary>
    /// A field of an event layer in the query output: its name in the layer and its (unique) output name.
    /// </summary>
    internal class QryFieldInfo
    {
        public string OldFieldName;
        public string NewFieldName;

        /// <summary>
        /// NewFieldName stays null until HandleDuplicateFieldNames assigns the output name.
        /// </summary>
        public QryFieldInfo(int layerId, string fieldName)
        {
            OldFieldName = fieldName;
        }
    }

    /// <summary>
    /// An event's measure range on a location route, with the event's route and requested attribute values.
    /// </summary>
    internal class EventSegment
    {
        /// <summary>
        /// FromM &lt;= ToM holds once loading has ordered the values. Measure snapping and
        /// cross-network translation overwrite FromM/ToM in place.
        /// </summary>
        public IDictionary<string, object> Attributes;
        public int LayerId;
        public string LocationRouteId;
        public string RouteId;
        public double FromM;
        public double ToM;

        public EventSegment(IDictionary<string, object> attributes, int layerId, string locationRouteId, double fromM, double toM, string routeId)
        {
            Attributes = attributes;
            LayerId = layerId;
            LocationRouteId = locationRouteId;
            FromM = fromM;
            ToM = toM;
            RouteId = routeId;
        }

        /// <summary>
        /// The copy shares the Attributes dictionary with the original; only the measures are meant
        /// to differ.
        /// </summary>
        public EventSegment(EventSegment other)
            : this(other.Attributes, other.LayerId, other.LocationRouteId, other.FromM, other.ToM, other.RouteId)
        {
        }

        /// <summary>
        /// Both ends are inclusive, e.g. an event 10–20 intersects m = 10 and m = 20.
        /// </summary>
        public bool Intersects(double m)
        {
            return m >= FromM && m <= ToM;
        }
    }
}
