using System;
using System.Collections.Generic;
using System.Linq;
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
using Lrs = ESRI.Solutions.AdvancedLRS.Core.Lrs;
using LrsDAL = ESRI.Solutions.AdvancedLRS.Core.DAL;

namespace ESRI.Solutions.LRSServer.Handlers
{
    /// <summary>
    /// Overlays attributes of the requested event layers on the queried locations. Each location
    /// route is cut at every location and event measure boundary. Each resulting piece becomes one
    /// feature holding at most one event per layer, or nulls. Events stored on other networks are
    /// translated to the location network through geometry intersection.
    /// </summary>
    internal class QueryAttributeSetHandler : ILrsRestHandler
    {
        #region Fields

        /// <summary>
        /// Route infos per batch. This bounds how much route geometry is cached at once; LoadEvents
        /// separately splits its IN clause into chunks of 1000.
        /// </summary>
        private const int _routeBatchSize = 500;

        // constants for json properties
        private const string FieldNameLocationRouteId = "route_id";
        private const string FieldNameLocationRouteName = "route_name";
        private const string FieldNameLocationLineId = "line_id";
        private const string FieldNameLocationLineName = "line_name";
        private const string FieldNameLocationLineOrder = "line_order";
        private const string FieldNameLocationMeasure = "measure";
        private const string FieldNameLocationFromMeasure = "from_measure";
        private const string FieldNameLocationToMeasure = "to_measure";
        /// <summary>
        /// This default is overwritten with the context's MaxRecordCount on every request.
        /// </summary>
        private int _maxOutputRecords = 1000;
        private LrsRestContext _context;
        private RouteFeatureCache _locationRouteCache;
        private LineRouteFeatureCache _locationLineCache;
        /// <summary>
        /// Maps a location route id to network id to the event route ids consulted for it. It
        /// supplies the route id array for layers with no event on a piece.
        /// </summary>
        private Dictionary<string, Dictionary<int, HashSet<string>>> _locationRouteIdToNetworkIdToRouteIds; // used for event table caches

        #endregion

        #region ILrsRestHandler

        /// <summary>
        /// Loads the attribute set and generates the response.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <returns>Attribute set.</returns>
        public object HandleRequest(LrsRestContext context)
        {
            // init

            _context = context;
            _maxOutputRecords = context.MaxRecordCount;

            var networkLayer = ValidationUtil.GetCurrentNetworkLayer(context);
            var qryParams = new QueryAttributeSetParameters(context.OperationInput, (IWorkspace)networkLayer.LrsInfo.Lrs.FeatureWorkspace);

            // validate query parameter event layers

            int badLayerIdIndex = qryParams.EventLayerIds.FindIndex(layerId => context.MapInfo.FindEventLayer(layerId) == null);
            if (badLayerIdIndex != -1)
            {
                throw new RestException(400, string.Format(Resources.EventLayerIdNotFound, qryParams.EventLayerIds[badLayerIdIndex]));
            }

            // validate query parameters

            if (qryParams.OutputSpatialReference == null)
            {
                qryParams.OutputSpatialReference = context.MapSpatialReference;
            }

            // reload the gdbversion referenced by the parameters to get the latest state of the workspace

            LrsLayerUtil.RefreshVersion(LrsLayerUtil.GetVersionedWorkspace(networkLayer.LrsInfo.Lrs.FeatureWorkspace, qryParams.GdbVersion) as IVersion);

            // With a gdbVersion, routes come from that version; otherwise from the map's data
            // source.
            var networkFC = (string.IsNullOrEmpty(qryParams.GdbVersion)) ? context.GetDataSource(networkLayer.LayerId) :
                DynamicFeatureClass.GetNetworkFeatureClass(networkLayer.LrsInfo.Lrs, networkLayer.Network, qryParams.GdbVersion);

            // load to cache the network geometry of the route locations

            # region load location cache

            var neededLocationRouteIds = qryParams.Locations.Select(loc => loc.RouteId).ToHashSet();
            // Location caches are loaded once and reused by every batch on the same network.
            InitCaches(networkLayer.LrsInfo.Lrs, networkLayer.Network, networkFC, qryParams, neededLocationRouteIds,
                       out _locationRouteCache, out _locationLineCache);

            #endregion

            #region fill in missing from and to measures for polyline locations

            // This must run before GetBatches, which copies FromMeasure/ToMeasure into the batch
            // route infos used for filtering and translation.
            if (qryParams.GeometryType == esriGeometryType.esriGeometryPolyline)
            {
                UpdateRouteMeasureLocation(qryParams, networkFC, networkLayer);
            }
            #endregion

            // group events by from_route_id

            var eventLayerFieldInfoLists = CreateLayerIdToQryFieldInfos(networkLayer, qryParams);
            // Field infos are built first because LoadEvents requests exactly their OldFieldNames
            // from the event tables.
            var originalEvents = CreateLocationRouteIdToEvents(qryParams, networkLayer, networkFC, eventLayerFieldInfoLists);

            // create result records
            return CreateResult(networkLayer, networkFC, qryParams, originalEvents, eventLayerFieldInfoLists);
        }

        /// <summary>
        /// The line cache loads every line referenced by any loaded route. It is null when the
        /// network has no lines.
        /// </summary>
        private void InitCaches(Lrs lrs, Network network, IFeatureClass networkFC, QueryAttributeSetParameters qryParams, ICollection<string> routeIds,
            out RouteFeatureCache routeCache, out LineRouteFeatureCache lineCache)
        {
            // Read the geometry of the route locations from the lrs route feature class

            routeCache = new RouteFeatureCache(lrs, network, networkFC) { TemporalViewDate = qryParams.TemporalViewDate };

            routeCache.Load(routeIds);

            // if the network supports line events, revise the collection of needed line ids based on the loaded routes features
            //     then load the corresponding line features
            lineCache = null;
            if (network.SupportsLines)
            {
                var lineIds = routeCache.GetAll().Select(route => route.LineId).Where(lineId => !string.IsNullOrEmpty(lineId)).ToHashSet();
                lineCache = new LineRouteFeatureCache(lrs, network, networkFC) { TemporalViewDate = qryParams.TemporalViewDate };
                lineCache.Load(lineIds);
            }
        }

        /// <summary>
        /// Fill in the missing from and to measures of the locations with the measure range of their routes.
        /// </summary>
        /// <param name="qryParams"></param>
        /// <param name="networkFC">Network feature class</param>
        /// <param name="networkLayerInfo">Layer information for the current network</param>
        private void UpdateRouteMeasureLocation(QueryAttributeSetParameters qryParams, IFeatureClass networkFC,
            NetworkLayerInfo networkLayerInfo)
        {
            // Polyline locations missing an end take that end from their route's M range. Example:
            // route M 0–120 with FromMeasure 30 gives ToMeasure 120. If the route is missing or
            // has an empty shape, the measures stay null.
            foreach (var loc in qryParams.Locations.Where(loc => loc.Measure == null && (loc.FromMeasure == null || loc.ToMeasure == null)))
            {
                var geom = _locationRouteCache.Get(loc.RouteId).FirstOrDefault().IfNotNull(route => route.Shape);
                var segmentation = geom as IMSegmentation;
                if (segmentation != null && !geom.IsNullOrEmpty())
                {
                    if (loc.FromMeasure == null)
                        loc.FromMeasure = segmentation.MMin;

                    if (loc.ToMeasure == null)
                        loc.ToMeasure = segmentation.MMax;
                }
            }
        }

        /// <summary>
        /// Dictionary of route Id to event records.
        /// </summary>
        private Dictionary<string, List<EventSegment>> CreateLocationRouteIdToEvents(QueryAttributeSetParameters qryParams, NetworkLayerInfo networkLayerInfo, IFeatureClass networkFC,
            Dictionary<int, IList<QryFieldInfo>> layerIdToQryFieldInfos)
        {
            // Processes one batch at a time and accumulates events per location route across
            // batches. It also fills _locationRouteIdToNetworkIdToRouteIds as a side effect.
            var locationRouteIdToEvents = new Dictionary<string, List<EventSegment>>();
            _locationRouteIdToNetworkIdToRouteIds = new Dictionary<string, Dictionary<int, HashSet<string>>>();

            var batches = GetBatches(networkLayerInfo, qryParams);

            var locationNetworkKey = LrsLayerUtil.LrsNetworkKey(networkLayerInfo.LrsInfo, networkLayerInfo.Network);

            // Loop on each batch of routes and unload/load the caches.
            //     Batching is needed because the datastore enforces a 1000 item limit on the number of items in an IN clause.
            //     More importantly, the route geometry takes a lot of memory so only one batch is loaded at a time.

            foreach (var batch in batches)
            {
                var batchRouteIds = batch.GetEventRouteIds();
                _context.LogDebug(GetType().Name, $"Processing batch of {batchRouteIds.Count} routes for network {batch.Network.Name}");
                // When the event layers are on the location network, event routes are the location
                // routes and no measure translation is needed.
                var isSameNetwork = (LrsLayerUtil.LrsNetworkKey(batch.LrsInfo, batch.Network) == locationNetworkKey);

                var eventWorkspace = LrsLayerUtil.GetVersionedWorkspace(batch.LrsInfo.Lrs.FeatureWorkspace, qryParams.GdbVersion);
                var eventFeatureClass = eventWorkspace.OpenFeatureClass(batch.LrsInfo.Lrs.GetFullyQualifiedName(batch.Network.PersistedFeatureClassName));

                RouteFeatureCache eventRouteCache;
                LineRouteFeatureCache eventLineCache;
                if (isSameNetwork)
                {
                    eventRouteCache = _locationRouteCache;
                    eventLineCache = _locationLineCache;
                }
                else
                {
                    // Other networks get caches scoped to this batch's route ids, so only one
                    // batch's geometry is held at a time.
                    InitCaches(batch.LrsInfo.Lrs, batch.Network, eventFeatureClass, qryParams, batchRouteIds, out eventRouteCache, out eventLineCache);
                }

                foreach (var eventLayer in batch.EventLayers)
                {
                    // load events stored per layer per route

                    IList<QryFieldInfo> infos;
                    layerIdToQryFieldInfos.TryGetValue(eventLayer.LayerId, out infos);

                    var eventTable = LrsLayerUtil.OpenEventTable(eventLayer, eventWorkspace);
                    var events = LoadEvents(eventTable, eventLayer, batchRouteIds, infos, qryParams, batch, isSameNetwork, eventRouteCache, eventLineCache);

                    // ReSharper disable once PossibleInvalidOperationException
                    FilterEvents(events, batch, eventLayer.SpatialReference.MTolerance.GetValueOrDefault());
                    // Filtering runs before translation, while event measures are still on the
                    // event network. The route infos are compared in those same terms.
                    if (!isSameNetwork && !events.IsEmpty())
                    {
                        TranslateMeasuresAcrossNetworks(events, networkFC, eventRouteCache, _locationRouteCache);
                    }

                    // This overwrites any events stored earlier for the layer within this batch.
                    batch.Events[eventLayer.LayerId] = events;
                    _context.LogDebug(GetType().Name, $"Loaded {events.Count} event segments for layer ({eventLayer.LayerId}) {eventLayer.LayerName}");
                }

                // load the batch info into the cumulative caches
                LoadLocationRouteIdToEvents(locationRouteIdToEvents, batch);
                LoadLocationRouteIdToNetworkIdToRouteIds(_locationRouteIdToNetworkIdToRouteIds, batch);

                // The cumulative dictionaries already hold references to these segments, so
                // clearing only releases the batch's per-layer lists.
                batch.ClearEvents();
            }

            return locationRouteIdToEvents;
        }
        /// <summary>
        /// Groups the requested event layers by LRS network, then cuts each group's route infos
        /// into chunks of _routeBatchSize. A group whose routes come out empty yields no batch, so
        /// its layers produce no events.
        /// </summary>
        private List<QryBatchInfo> GetBatches(NetworkLayerInfo networkLayer, QueryAttributeSetParameters qryParams)
        {
            var lrmTranslatorHelper = new Handlers.Support.LrmTranslator(networkLayer, _locationRouteCache);
            var batches = new List<QryBatchInfo>();

            // Create a batch for each network & layers combination
            var networkBatches = qryParams.EventLayerIds
                .Select(layerId => _context.MapInfo.FindEventLayer(layerId))
                .GroupBy(eventLayer => LrsLayerUtil.LrsNetworkKey(eventLayer.LrsInfo, eventLayer.ParentNetwork))
                .Select(grouping => new QryBatchInfo(grouping));

            // Update each batch with the routes to process
            var locationNetworkKey = LrsLayerUtil.LrsNetworkKey(networkLayer.LrsInfo, networkLayer.Network);

            foreach (var networkBatch in networkBatches)
            {
                // On the location network each location maps to itself. On another network the
                // translator maps locations to routes there, possibly several per location or
                // none.
                var batchRoutes = (locationNetworkKey == LrsLayerUtil.LrsNetworkKey(networkBatch.LrsInfo, networkBatch.Network))
                    ? qryParams.Locations
                                    .Select(location => new QryRouteInfo
                                    {
                                        LocationRouteId = location.RouteId,
                                        EventRouteId = location.RouteId,
                                        Measure = location.Measure,
                                        FromMeasure = location.FromMeasure,
                                        ToMeasure = location.ToMeasure
                                    })
                                    .ToList()
                    : lrmTranslatorHelper.Translate(networkBatch.LrsInfo.Lrs, networkBatch.Network, qryParams);

                // Split routes into sub-batches to avoid the 1000 item limit
                if (!batchRoutes.IsEmpty())
                {
                    // Example: 1,200 route infos give ranges [0,500), [500,1000) and [1000,1200).
                    for (int start = 0; start < batchRoutes.Count; start += _routeBatchSize)
                    {
                        int length = Math.Min(_routeBatchSize, batchRoutes.Count - start);
                        batches.Add(new QryBatchInfo(networkBatch.EventLayers)
                        {
                            Routes = batchRoutes.GetRange(start, length),
                        });
                    }
                }
            }

            return batches;
        }

        /// <summary>
        /// Reads the events on the batch's routes. It yields one EventSegment per location route,
        /// and one per covered route for events that span routes along a line.
        /// </summary>
        private List<EventSegment> LoadEvents(ITable eventTable, EventLayerInfo eventLayer, IList<string> batchRouteIds, IList<QryFieldInfo> fieldInfos,
            QueryAttributeSetParameters qryParams, QryBatchInfo batch, bool isSameNetwork, RouteFeatureCache routeCache, LineRouteFeatureCache lineCache)
        {
            var tableFields = eventTable.Fields;

            bool isRouteIdTextType = tableFields.IsStringFieldType(eventLayer.RouteIdFieldName);
            // Spanning events are considered only when the network has lines and the layer allows
            // events to span routes.
            bool isEventOnLines = batch.Network.SupportsLines && eventLayer.CanSpanRoutes;

            double mTolerance = eventLayer.SpatialReference.MTolerance.GetValueOrDefault();

            // setup the event query filter
            var eventFields = new HashSet<string> { eventLayer.RouteIdFieldName, eventLayer.FromMeasureFieldName, eventLayer.ToMeasureFieldName };
            if (isEventOnLines)
            {
                eventFields.Add(eventLayer.ToRouteIdFieldName);
            }
            var eventGeomTable = eventTable as IFeatureClass;
            // For feature event tables the shape is also read so table measures can be clipped to
            // the geometry's end measures.
            if (eventGeomTable != null) //if this is a point event
            {
                eventFields.Add(eventGeomTable.ShapeFieldName);
            }
            eventFields.UnionWith(fieldInfos.Safe().Select(info => info.OldFieldName));

            var eventQryFilter = new QueryFilterClass { SubFields = String.Join(",", eventFields.ToArray()) };
            var eventRouteIdField = new FieldInfo(eventLayer.RouteIdFieldName, tableFields);
            var eventToRouteIdField = new FieldInfo(eventLayer.ToRouteIdFieldName, tableFields);
            var eventFromMeasureField = new FieldInfo(eventLayer.FromMeasureFieldName, tableFields);
            var eventToMeasureField = new FieldInfo(eventLayer.ToMeasureFieldName, tableFields);
            var eventAttributeFields = fieldInfos.Safe().Select(info => new FieldInfo(info.OldFieldName, tableFields)).ToList();

            var eventRouteIds = batchRouteIds;
            // Only these batch routes receive segments from spanning events. Other routes on the
            // same line are queried but skipped further down.
            var lineAndRouteIds = batchRouteIds.ToHashSet();

            // if line events are also supported, make sure to get events on all lines too
            //     so they can be converted to route location events correctly
            if (isEventOnLines)
            {
                // The query is widened to every ordered route on the lines of the batch routes. A
                // spanning event stored on another route of the line can still cover a batch
                // route.
                eventRouteIds = batchRouteIds.Select(routeId => routeCache.Get(routeId).FirstOrDefault())
                    .Where(route => route?.LineOrder != null && !string.IsNullOrEmpty(route.LineId))
                    .SelectMany(route => lineCache.Get(route.LineId))
                    .Where(lineRoute => lineRoute.LineOrder != null)
                    .Select(lineRoute => lineRoute.RouteId)
                    .Concat(batchRouteIds)
                    .Distinct()
                    .ToList();
            }

            var events = new List<EventSegment>();
            // Where clauses are built in chunks of 1000 ids. Example: 2,300 ids give ranges
            // [0,1000), [1000,2000) and [2000,2300).
            for (int start = 0, count = eventRouteIds.Count; start < count; start += 1000)
            {
                int stop = Math.Min(start + 1000, count);

                // subset the query via route_id, to_route_id, from_date, and to_date where clause
                eventQryFilter.WhereClause = eventRouteIds.BuildSqlInClause(start, stop, eventLayer.RouteIdFieldName, isRouteIdTextType);
                // The temporal filter is appended to each chunk's where clause, so every chunk
                // respects the view date.
                eventQryFilter.AppendTemporalFilter(eventLayer.FromDateFieldName, eventLayer.ToDateFieldName, qryParams.TemporalViewDate, eventTable.GetWorkspace());

                using (var rc = new ComReleaser())
                {
                    // The cursor recycles its row object. Values are copied into locals and the
                    // attribute dictionary before the next NextRow.
                    var cursor = eventTable.Search(eventQryFilter, true);
                    rc.ManageLifetime(cursor);

                    IRow row;
                    while ((row = cursor.NextRow()) != null)
                    {
                        // get the info from the event royw

                        var eventRouteId = row.GetValue(eventRouteIdField).ToNullableString();
                        var eventToRouteId = isEventOnLines ? row.GetValue(eventToRouteIdField).ToNullableString() : null;
                        double eventFromMeasure = row.GetValue(eventFromMeasureField).ToDouble();
                        double eventToMeasure = row.GetValue(eventToMeasureField).ToDouble();
                        // Events with a non-finite from or to measure are skipped entirely.
                        if (eventFromMeasure.IsNaNOrInfinity() || eventToMeasure.IsNaNOrInfinity())
                        {
                            continue;
                        }

                        // get any additional requested info from the event row

                        var attributeValues = new Dictionary<string, object>();
                        foreach (var eventAttributeField in eventAttributeFields)
                        {
                            attributeValues[eventAttributeField.Name] = row.GetValue(eventAttributeField);
                        }

                        // done if the event is on a route 

                        if (string.IsNullOrEmpty(eventToRouteId) || eventRouteId == eventToRouteId)
                        {
                            // clip to the measures defining the path of the first route (event to_route if available, otherwise event route)
                            var eventFeature = row as IFeature;
                            if (eventFeature != null)
                            {
                                var eventGeometry = eventFeature.Shape as IPolyline;
                                ClipEventMeasures(eventGeometry, mTolerance, ref eventFromMeasure, ref eventToMeasure);
                            }

                            // Zero-length events are dropped only after clipping, since clipping
                            // can change either end.
                            if (eventFromMeasure == eventToMeasure)
                            {
                                continue; // zero length event, so drop it
                            }

                            // out of order measures are swapped in add
                            GenericUtils.OrderValues(ref eventFromMeasure, ref eventToMeasure);
                            // Measures are now ordered (from <= to) before segments are created.
                            foreach (var routeId in LocationRouteIdsForEvent(eventRouteId, batch, isSameNetwork))
                            {
                                events.Add(new EventSegment(attributeValues, eventLayer.LayerId, routeId, eventFromMeasure, eventToMeasure, eventRouteId));
                            }
                        }

                        // else the event goes across Lines so clip end points of the events to overlap with the Line
                        else
                        {
                            // Routes are resolved through the line cache first, then the route
                            // cache. The event is silently dropped unless both routes exist, share
                            // a line and both have a line order.
                            var fromRoute = lineCache.FindByRouteId(eventRouteId).FirstOrDefault() ?? routeCache.Get(eventRouteId).FirstOrDefault();
                            var toRoute = lineCache.FindByRouteId(eventToRouteId).FirstOrDefault() ?? routeCache.Get(eventToRouteId).FirstOrDefault();
                            if (fromRoute != null && toRoute != null &&
                                !string.IsNullOrEmpty(fromRoute.LineId) && !string.IsNullOrEmpty(toRoute.LineId) && fromRoute.LineId == toRoute.LineId &&
                                fromRoute.LineOrder != null && toRoute.LineOrder != null)
                            {
                                // swap to make sure eventRoute comes before eventToRoute in the line order
                                if (fromRoute.LineOrder > toRoute.LineOrder)
                                {
                                    // Routes, route ids and measures are swapped together so each
                                    // measure stays with its route.
                                    ExtensionMethods.Swap(ref fromRoute, ref toRoute);
                                    ExtensionMethods.Swap(ref eventRouteId, ref eventToRouteId);
                                    ExtensionMethods.Swap(ref eventFromMeasure, ref eventToMeasure);
                                }

                                foreach (var route in lineCache.Get(fromRoute.LineId))
                                {
                                    var routeId = route.RouteId;

                                    if (lineAndRouteIds.Contains(routeId))
                                    {
                                        var route_line = route.Shape as IPolyline;
                                        if (!route_line.IsNullOrEmpty())
                                        {
                                            double fromMeasure = double.NaN, toMeasure = double.NaN;
                                            // Example: line order 1, 2, 3 and an event from 40 on
                                            // route 1 (M 0–100) to 15 on route 3 (M 0–50). Route 1
                                            // gets 40–100, route 2 its full range, and route 3
                                            // gets 0–15. Routes outside the span keep NaN and are
                                            // skipped.
                                            if (routeId == fromRoute.RouteId)
                                            {
                                                fromMeasure = eventFromMeasure;
                                                toMeasure = route_line.ToPoint.M;
                                            }
                                            else if (routeId == toRoute.RouteId)
                                            {
                                                fromMeasure = route_line.FromPoint.M;
                                                toMeasure = eventToMeasure;
                                            }
                                            else if (route.LineOrder > fromRoute.LineOrder && route.LineOrder < toRoute.LineOrder)
                                            {
                                                fromMeasure = route_line.FromPoint.M;
                                                toMeasure = route_line.ToPoint.M;
                                            }

                                            // Pieces of zero length or with non-finite measures
                                            // are not emitted.
                                            if (!fromMeasure.IsNaNOrInfinity() && !toMeasure.IsNaNOrInfinity() && fromMeasure != toMeasure)
                                            {
                                                // out of order measures are swapped in add
                                                GenericUtils.OrderValues(ref fromMeasure, ref toMeasure);
                                                foreach (var locRouteId in LocationRouteIdsForEvent(routeId, batch, isSameNetwork))
                                                {
                                                    events.Add(new EventSegment(attributeValues, eventLayer.LayerId, locRouteId,
                                                                                fromMeasure, toMeasure, routeId));
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return events;
        }

        /// <summary>
        /// On the same network the event route is the location route. Otherwise every location
        /// route mapped to that event route receives a copy; none means the event is dropped.
        /// </summary>
        private IEnumerable<string> LocationRouteIdsForEvent(string eventRouteId, QryBatchInfo batch, bool isSameNetwork)
        {
            return isSameNetwork
                ? Enumerable.Repeat(eventRouteId, 1)
                : batch.Routes
                       .Where(r => r.EventRouteId == eventRouteId)
                       .Select(r => r.LocationRouteId);
        }

        // ReSharper disable TooManyArguments
        private void ClipEventMeasures(IPolyline eventShape, double mTolerance, ref double fromMeasure, ref double toMeasure)
        {
            // Trusts the table measures where they match the event geometry's end Ms within
            // tolerance, and takes the geometry's Ms for the ends that don't. A null or empty
            // geometry, or one that is not M-aware, leaves the measures unchanged.
            if (eventShape.IsNullOrEmpty() || !eventShape.IsMAware())
            {
                return;
            }

            // Example with geometry M 10→50: table 10/48 becomes 10/50, while table 20/30 matches
            // neither end and becomes 10/50.
            double eventFrom = eventShape.FromPoint.M;
            double eventTo = eventShape.ToPoint.M;
            bool isFromNearFrom = fromMeasure.IsWithinTolerance(eventFrom, mTolerance);
            bool isFromNearTo = fromMeasure.IsWithinTolerance(eventTo, mTolerance);
            bool isToNearFrom = toMeasure.IsWithinTolerance(eventFrom, mTolerance);
            bool isToNearTo = toMeasure.IsWithinTolerance(eventTo, mTolerance);

            // don't clip if both measures already match the ends of the event feature
            if (isFromNearFrom && isToNearTo) return;
            // Measures matching the ends in reverse order are also kept as they are.
            if (isFromNearTo && isToNearFrom) return;

            // clip the measures to the measure bounds of the event feature
            if (isFromNearFrom) { toMeasure = eventTo; return; }
            if (isFromNearTo) { toMeasure = eventFrom; return; }
            if (isToNearFrom) { fromMeasure = eventTo; return; }
            if (isToNearTo) { fromMeasure = eventFrom; return; }
            fromMeasure = eventFrom;
            toMeasure = eventTo;
            return;
        }
        // ReSharper restore TooManyArguments

        private void FilterEvents(IList<EventSegment> events, QryBatchInfo batch, double mTolerance)
        {
            // Iterates backwards so RemoveAt does not shift unvisited items. An event survives if
            // it meets any route info of its event route; an event route with no route info
            // removes all of its events.
            for (int ndx = events.Count - 1; ndx >= 0; ndx--)
            {
                var elem = events[ndx];
                var routes = batch.GetRouteInfo(elem.RouteId);
                bool evtIsOutsideAllRoutes = true;
                foreach (var routeInfo in routes)
                {
                    if (routeInfo.Measure != null)
                    {
                        // Point locations use the inclusive Intersects test, so an event ending
                        // exactly at the measure is kept.
                        if (elem.Intersects((double)routeInfo.Measure))
                        {
                            evtIsOutsideAllRoutes = false;
                            break;
                        }
                    }
                    else
                    {
                        // Range overlap must exceed the tolerance. Example: event 0–10 against
                        // range 10–20 with tolerance 0.001 fails because 10 is not greater than
                        // 10.001.
                        if (routeInfo.ToMeasure != null && !(elem.FromM < routeInfo.ToMeasure - mTolerance))
                        {
                            continue;
                        }

                        if (routeInfo.FromMeasure != null && !(elem.ToM > routeInfo.FromMeasure + mTolerance))
                        {
                            continue;
                        }

                        evtIsOutsideAllRoutes = false;
                        break;
                    }
                }

                if (evtIsOutsideAllRoutes)
                {
                    events.RemoveAt(ndx);
                }
            }
        }

        /// <summary>
        /// Appends rather than replaces, so a location route appearing in several batches or
        /// networks gathers events from all of them.
        /// </summary>
        private void LoadLocationRouteIdToEvents(Dictionary<string, List<EventSegment>> locationRouteIdToEvents, QryBatchInfo batch)
        {
            foreach (var routeId in batch.GetLocationRouteIds())
            {
                locationRouteIdToEvents.GetOrAdd(routeId)
                    .AddRange(batch.Events.Keys
                            .SelectMany(eventLayerId => batch.GetEventsOnRoute(eventLayerId, routeId)));
            }
        }

        /// <summary>
        /// Records which event routes were consulted per network, so pieces with no event can still
        /// list them.
        /// </summary>
        private void LoadLocationRouteIdToNetworkIdToRouteIds(Dictionary<string, Dictionary<int, HashSet<string>>> locationRouteIdToNetworkIdToRouteIds, QryBatchInfo batch)
        {
            foreach (var routeId in batch.GetLocationRouteIds())
            {
                var networkIdToRouteIds = locationRouteIdToNetworkIdToRouteIds.GetOrAdd(routeId)
                        .GetOrAdd(batch.Network.NetworkId);

                var batchRouteIds = batch.GetRouteInfoByLocationRouteId(routeId).Select(info => info.EventRouteId);
                networkIdToRouteIds.UnionWith(batchRouteIds);
            }
        }
       
        /// <summary>
        /// On line networks, routes sort by line name and then line order. Routes not in the cache
        /// get an empty line name. Other networks sort by route id.
        /// </summary>
        private IEnumerable<string> SortResultRouteIds(IEnumerable<string> routeIds, NetworkLayerInfo networkLayer)
        {
            if (networkLayer.SupportsLines)
            {
                var routes = routeIds.Select(rid =>
                {
                    var route = _locationRouteCache.Get(rid).FirstOrDefault();
                    if (route == null)
                    {
                        route = new NetworkRoute();
                        route.RouteId =rid;
                        route.LineName = "";
                    }

                    return route;
                })
                    .ToList();
                routes.Sort(CompareRoutesByLineOrder);

                return routes.Select(route => route.RouteId);
            }

            return routeIds.OrderBy(rid => rid);
        }

        /// <summary>
        /// Null routes sort last, and a null LineOrder sorts last within its line via
        /// Int32.MaxValue.
        /// </summary>
        private static int CompareRoutesByLineOrder(NetworkRoute a, NetworkRoute b)
        {
            if (a == null)
            {
                if (b != null)
                {
                    return 1;
                }

                return 0;
            }

            if (b == null)
            {
                return -1;
            }

            var compareResult = String.Compare(a.LineName, b.LineName);
            if (compareResult != 0)
            {
                return compareResult;
            }

            var aValue = a.LineOrder ?? Int32.MaxValue;
            var bValue = b.LineOrder ?? Int32.MaxValue;

            return aValue.CompareTo(bValue);
        }

        /// <summary>
        /// Create result for the query attribute set request.
        /// </summary>
        /// <param name="networkLayer">Network layer information.</param>
        /// <param name="networkFC">Network feature class.</param>
        /// <param name="qryParams">Query parameters.</param>
        /// <param name="locationRouteIdToEvents">Route id to list of events.</param>
        /// <param name="layerIdToQryFieldInfos">Event layers output field information.</param>
        /// <returns>Response JSON Object.</returns>
        private ESRI.ArcGIS.SOESupport.JsonObject CreateResult(NetworkLayerInfo networkLayer, IFeatureClass networkFC, QueryAttributeSetParameters qryParams,
            Dictionary<string, List<EventSegment>> locationRouteIdToEvents, Dictionary<int, IList<QryFieldInfo>> layerIdToQryFieldInfos)
        {
            // Emits one feature per measure piece of each location route, in SortResultRouteIds
            // order. It stops after the route that reaches _maxOutputRecords.
            var records = new List<JsonObject>();

            bool supportsLines = networkLayer.SupportsLines;
            bool supportsRouteName = networkLayer.Network.SupportsRouteName;

            // ReSharper disable once PossibleInvalidOperationException
            double mTolerance = networkFC.GetMTolerance();

            // load json features for the resultant Locations

            var routeIds = SortResultRouteIds(qryParams.Locations.Select(loc => loc.RouteId).Distinct(), networkLayer);
            foreach (var routeId in routeIds)
            {
                // init route info

                string lineId = null;
                string lineName = null;
                int? lineOrder = default(int?);
                string routeName = null;
                IPolyline routeGeometry = null;

                var route = _locationRouteCache.Get(routeId).FirstOrDefault();
                if (route != null)
                {
                    lineId = route.LineId;
                    lineName = route.LineName;
                    lineOrder = route.LineOrder;
                    routeName = route.RouteName;
                    routeGeometry = route.Shape as IPolyline;
                }

                // load the from_measure and to_measure values for the location feature

                var measures = new List<double>();
                // The flag is true when any location on this route has a single measure. Then
                // every measure is its own point piece and event ends add no breakpoints.
                var hasMeasure = LoadMeasures(measures, routeId, qryParams, locationRouteIdToEvents, mTolerance);
                var routeMeasureToLayerIdToEvent = CreateRouteMeasureToLayerIdToEvent(measures, hasMeasure, routeId, qryParams, locationRouteIdToEvents, mTolerance);

                // load measures from intersect and create output

                Dictionary<int, HashSet<string>> networkIdToRouteIds;
                // The route may have no entry when no batch covered it. Layers without an event
                // then get plain nulls.
                _locationRouteIdToNetworkIdToRouteIds.TryGetValue(routeId, out networkIdToRouteIds);

                var locationInfos = new List<JsonObject>();
                foreach (var entry in routeMeasureToLayerIdToEvent)
                {
                    var routeMeasure = entry.Key;
                    var layerIdToEvent = entry.Value;

                    var attributesJsonObj = new JsonObject();

                    if (supportsLines)
                    {
                        attributesJsonObj.AddString(FieldNameLocationLineId, lineId);
                        attributesJsonObj.AddString(FieldNameLocationLineName, lineName);
                        JsonUtil.AddLongEx(attributesJsonObj, FieldNameLocationLineOrder, lineOrder);
                    }

                    attributesJsonObj.AddString(FieldNameLocationRouteId, routeId);
                    if (supportsRouteName)
                    {
                        attributesJsonObj.AddString(FieldNameLocationRouteName, routeName);
                    }

                    if (qryParams.GeometryType == esriGeometryType.esriGeometryPolyline)
                    {
                        attributesJsonObj.AddDouble(FieldNameLocationFromMeasure, routeMeasure.From);
                        attributesJsonObj.AddDouble(FieldNameLocationToMeasure, routeMeasure.To);
                    }
                    else
                    {
                        attributesJsonObj.AddDouble(FieldNameLocationMeasure, routeMeasure.From);
                    }

                    foreach (int layerId in qryParams.EventLayerIds)
                    {
                        var infos = layerIdToQryFieldInfos[layerId];
                        var eventLayer = _context.MapInfo.FindEventLayer(layerId);
                        // Each layer either contributes its event's attributes or nulls. The route
                        // id field gets the consulted event route ids.
                        if (layerIdToEvent.ContainsKey(layerId))
                        {
                            LoadAttributes(attributesJsonObj, infos, eventLayer, layerIdToEvent);
                        }
                        else
                        {
                            HashSet<string> eventRouteIds = null;
                            if (networkIdToRouteIds != null)
                            {
                                networkIdToRouteIds.TryGetValue(eventLayer.ParentNetwork.NetworkId, out eventRouteIds);
                            }

                            LoadNullAttributes(attributesJsonObj, infos, eventLayer, eventRouteIds);
                        }
                    }

                    // geometries are polylines if storage differs and a [from, to) range was found

                    var fromMeasure = routeMeasure.From;
                    // A piece with equal ends becomes a point and any other becomes a polyline.
                    // Example: 10–25 gives a subcurve, 10–10 a point.
                    double? toMeasure = routeMeasure.From != routeMeasure.To ? routeMeasure.To : (double?)null;
                    IGeometry geom = LocateGeometry(routeGeometry, fromMeasure, toMeasure, mTolerance, qryParams.OutputSpatialReference);

                    // done

                    var layerInfoJsonObj = new JsonObject();
                    layerInfoJsonObj.AddJsonObject("attributes", attributesJsonObj);
                    layerInfoJsonObj.AddJsonObject("geometry", JsonBuilder.ToJson(geom));
                    locationInfos.Add(layerInfoJsonObj);
                }
                // The cap is applied after appending, so a route's pieces can be cut off partway.
                AppendResults(records, locationInfos);

                if (!ContinueQueries(records))
                {
                    break;
                }
            }

            // done

            var jsonFieldList = new List<JsonObject>();
            var fieldAliases = new JsonObject();
            LoadJsonFieldListAndAliases(networkLayer, qryParams.GeometryType, layerIdToQryFieldInfos, jsonFieldList, fieldAliases);

            var dataJsonObj = new JsonObject();
            dataJsonObj.AddString("displayFieldName", FieldNameLocationRouteId);
            dataJsonObj.AddArray("features", records.ToArray());
            dataJsonObj.AddArray("fields", jsonFieldList.ToArray());
            dataJsonObj.AddJsonObject("fieldAliases", fieldAliases);
            dataJsonObj.AddString("geometryType", qryParams.GeometryType.ToString());
            dataJsonObj.AddJsonObject("spatialReference", JsonBuilder.ToJson(qryParams.OutputSpatialReference));

            return dataJsonObj;
        }

        /// <summary>
        /// Returns a point when toMeasure is null, otherwise the subcurve. The locating error is
        /// discarded, and null geometries are returned unprojected.
        /// </summary>
        private IGeometry LocateGeometry(IPolyline routePolyline, double fromMeasure, double? toMeasure, double mTolerance, ISpatialReference outSR = null)
        {
            IGeometry geom = !toMeasure.HasValue ? routePolyline.GetFirstPointAtM(fromMeasure) :
                       routePolyline.GetSubcurveBetweenMsWithLocError(fromMeasure, toMeasure ?? Double.NaN, mTolerance, out LocatingError locError);

            if (geom != null && outSR != null)
            {
                geom.ProjectWithBestTransformation(outSR);
            }

            return geom;
        }

        /// <summary>
        /// Create dictionary of event layer id to attributeInfos.
        /// </summary>
        /// <param name="networkLayer">Network layer information.</param>
        /// <param name="qryParams">Query parameters.</param>
        /// <returns>Dictionary of layer id to field information.</returns>
        private Dictionary<int, IList<QryFieldInfo>> CreateLayerIdToQryFieldInfos(NetworkLayerInfo networkLayer,
            QueryAttributeSetParameters qryParams)
        {
            // The OID field is always included so each output row identifies its source event.
            // Names are resolved only after every layer is collected, so collisions across layers
            // are seen.
            var layerIdToQryFieldInfos = new Dictionary<int, IList<QryFieldInfo>>();
            foreach (var layerFields in qryParams.AttributeSet)
            {
                // OID field might be missing from the fields list
                IList<QryFieldInfo> infos = new List<QryFieldInfo>();
                var layerId = layerFields.LayerId;

                // add specified fields
                foreach (var fieldName in layerFields.Fields)
                {
                    infos.Add(new QryFieldInfo(layerId, fieldName));
                }

                // also add OID if not already present
                string oidFieldName = GetOIDName(layerId, qryParams.GdbVersion);
                // The check is an exact, case-sensitive match against the requested names.
                if (layerFields.Fields.IndexOf(oidFieldName) == -1)
                {
                    infos.Add(new QryFieldInfo(layerId, oidFieldName));
                }

                layerIdToQryFieldInfos[layerId] = infos;
            }

            HandleDuplicateFieldNames(layerIdToQryFieldInfos, networkLayer, qryParams.GeometryType);

            return layerIdToQryFieldInfos;
        }

        /// <summary>
        /// Opens the event table in the requested version only to read its OID field name.
        /// </summary>
        private string GetOIDName(int eventLayerId, string gdbVersion)
        {
            var eventLayer = _context.MapInfo.FindEventLayer(eventLayerId);
            var eventWorkspace = LrsLayerUtil.GetVersionedWorkspace(eventLayer.LrsInfo.Lrs.FeatureWorkspace, gdbVersion);
            var eventTable = LrsLayerUtil.OpenEventTable(eventLayer, eventWorkspace);
            return eventTable.OIDFieldName;
        }

        private string GetRouteIDFieldName(int eventLayerId)
        {
            var eventLayer = _context.MapInfo.FindEventLayer(eventLayerId);

            return eventLayer.RouteIdFieldName;
        }

        // ReSharper disable TooManyArguments
        /// <summary>
        /// Ensure that the query output routes and events attribute names do not overlap by suffixing number at the end of output field names.
        /// </summary>
        private void HandleDuplicateFieldNames(Dictionary<int, IList<QryFieldInfo>> layerIdToQryFieldInfos, NetworkLayerInfo networkLayer,
          esriGeometryType geometryType)
        {
            // The predefined names are exactly the location fields CreateResult writes for this
            // network and geometry type.
            var predefinedFieldNames = new HashSet<string>();

            // add today's output routes attribute names

            predefinedFieldNames.Add(FieldNameLocationRouteId);

            if (networkLayer.Network.SupportsRouteName)
            {
                predefinedFieldNames.Add(FieldNameLocationRouteName);
            }

            if (networkLayer.SupportsLines)
            {
                predefinedFieldNames.Add(FieldNameLocationLineId);
                predefinedFieldNames.Add(FieldNameLocationLineName);
                predefinedFieldNames.Add(FieldNameLocationLineOrder);
            }

            if (geometryType == esriGeometryType.esriGeometryPoint)
            {
                predefinedFieldNames.Add(FieldNameLocationMeasure);
            }
            else
            {
                predefinedFieldNames.Add(FieldNameLocationFromMeasure);
                predefinedFieldNames.Add(FieldNameLocationToMeasure);
            }

            // ensure event attribute names do not overlap

            var allLayersQryFieldInfos = layerIdToQryFieldInfos.Values.SelectMany(list => list).ToList();
            // Fields are named in enumeration order. Earlier fields keep their names and later
            // clashing ones get a suffix.
            foreach (var qryFieldInfo in allLayersQryFieldInfos)
            {
                qryFieldInfo.NewFieldName = GetNewFieldName(predefinedFieldNames, allLayersQryFieldInfos, qryFieldInfo);
            }
        }

        /// <summary>
        /// Example: two layers each ask for "status". The first keeps "status" and the second,
        /// meeting it in the scan, becomes "status_1". A field named "measure" in a point query
        /// becomes "measure_1".
        /// </summary>
        private string GetNewFieldName(HashSet<string> predefinedFieldNames, IList<QryFieldInfo> allLayersQryFieldInfos, QryFieldInfo fieldInfo)
        {
            var newFieldName = fieldInfo.OldFieldName;

            var duplicateSuffix = 0;
            if (predefinedFieldNames.Contains(newFieldName))
            {
                duplicateSuffix += 1;
                newFieldName = fieldInfo.OldFieldName + "_" + duplicateSuffix;
            }

            foreach (var qryFieldInfo in allLayersQryFieldInfos)
            {
                if (qryFieldInfo.NewFieldName == newFieldName)
                {
                    duplicateSuffix += 1;
                    newFieldName = fieldInfo.OldFieldName + "_" + duplicateSuffix;
                }
            }

            return newFieldName;
        }
        // ReSharper restore TooManyArguments

        /// <summary>
        /// Load measures from routeMeasures and locationRouteIdToEvents.
        /// </summary>
        /// <param name="measures">List of unique measures.</param>
        /// <param name="routeId">The route id of whom the measures are loaded for.</param>
        /// <param name="qryParams">Query parameters.</param>
        /// <param name="locationRouteIdToEvents">Dictionary of route id to event list.</param>
        /// <returns><c>true</c> if no intersect events, otherwise <c>false</c>.</returns>
        private bool LoadMeasures(List<double> measures, string routeId, QueryAttributeSetParameters qryParams,
          Dictionary<string, List<EventSegment>> locationRouteIdToEvents, double mTolerance)
        {
            #region load measures

            // Collects the sorted breakpoints for one route: location measures first, then event
            // ends unless a point location exists.
            bool hasNoIntersectEvents = false;
            foreach (var loc in qryParams.Locations.Where(loc => loc.RouteId == routeId))
            {
                #region from routeMeasures

                if (loc.Measure == null)
                {
                    if (loc.FromMeasure != null)
                    {
                        AddMeasure(measures, (double)loc.FromMeasure);
                    }

                    if (loc.ToMeasure != null)
                    {
                        AddMeasure(measures, (double)loc.ToMeasure);
                    }
                }
                else
                {
                    hasNoIntersectEvents = true;
                    AddMeasure(measures, (double)loc.Measure);
                }

                #endregion
            }

            // The list must be sorted before event measures are added, because AddMeasureEx scans
            // adjacent pairs.
            measures.Sort();

            #region from locationRouteIdToEvents

            List<EventSegment> events;
            if (!hasNoIntersectEvents && locationRouteIdToEvents.TryGetValue(routeId, out events))
            {
                foreach (var evt in events)
                {
                    // Event ends within tolerance of an existing breakpoint are snapped to it, and
                    // the EventSegment itself is changed. Example: breakpoints [0, 50, 100],
                    // tolerance 0.001. FromM 50.0004 becomes 50, and ToM 70 is inserted between 50
                    // and 100.
                    var measure = AddMeasureEx(evt.FromM, measures, mTolerance);
                    if (measure != null) evt.FromM = (double)measure;
                    measure = AddMeasureEx(evt.ToM, measures, mTolerance);
                    if (measure != null) evt.ToM = (double)measure;
                }
            }

            // A second sort is needed because plain AddMeasure calls append at the end.
            measures.Sort();

            #endregion

            #endregion

            return hasNoIntersectEvents;
        }

        //-------   Attribute Outputs   ---------------
        private void LoadEmptyLayerIdToEvent(Dictionary<RouteMeasure, Dictionary<int, EventSegment>> routeMeasureToLayerIdToEvent,
          QueryAttributeSetParameters qryParams, IList<double> measures, bool hasMeasure, string routeId)
        {
            // Creates an empty entry for each piece covered by a location. Point mode uses every
            // measure; polyline mode uses adjacent pairs. Example: breakpoints [0, 20, 50, 100]
            // with location 0–50 give keys 0–20 and 20–50, while 50–100 is left out.
            var locations = qryParams.Locations.Where(loc => loc.RouteId == routeId).ToList();

            var count = hasMeasure ? measures.Count : measures.Count - 1;
            for (int measureIndex = 0; measureIndex < count; measureIndex++)
            {
                var fromToMeasure = GetMeasureRange(measures, measureIndex, hasMeasure);
                var fromMeasure = fromToMeasure.From;
                var toMeasure = fromToMeasure.To;

                foreach (var location in locations)
                {
                    // A polyline location with a null FromMeasure or ToMeasure fails the lifted
                    // comparisons and adds no pieces.
                    if (location.Measure != null && fromMeasure == (double)location.Measure ||
                        location.Measure == null && fromMeasure >= location.FromMeasure && toMeasure <= location.ToMeasure)
                    {
                        var key = new RouteMeasure(routeId, fromMeasure, toMeasure);
                        routeMeasureToLayerIdToEvent[key] = new Dictionary<int, EventSegment>();
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Assigns at most one event per layer to every piece. Pieces are visited in insertion
        /// order, which is ascending measure, so prevRange is the piece just before.
        /// </summary>
        private Dictionary<RouteMeasure, Dictionary<int, EventSegment>> CreateRouteMeasureToLayerIdToEvent(
            IList<double> measures, bool hasMeasure, string routeId, QueryAttributeSetParameters qryParams,
          Dictionary<string, List<EventSegment>> locationRouteIdToEvents, double mTolerance)
        {

            // key = from_measure, to_measure, value = Dictionary<layerId, EventSegment>
            var routeMeasureToLayerIdToEvent = new Dictionary<RouteMeasure, Dictionary<int, EventSegment>>();
            // Only pieces created here can receive events; event coverage alone never adds a
            // piece.
            LoadEmptyLayerIdToEvent(routeMeasureToLayerIdToEvent, qryParams, measures, hasMeasure, routeId);

            List<EventSegment> events;
            if (!locationRouteIdToEvents.TryGetValue(routeId, out events))
            {
                // Nothing to do
                return routeMeasureToLayerIdToEvent;
            }

            foreach (var seg in events)
            {
                RouteMeasure prevRange = null;
                foreach (var entry in routeMeasureToLayerIdToEvent)
                {
                    var range = entry.Key;
                    var layerIdToEvent = entry.Value;
                    double fromMeasure = range.From;
                    double toMeasure = range.To;

                    var locationMatchesEventStart = false;
                    var locationMatchesEventEnd = false;

                    EventSegment seg2;
                    // The event on the previous piece is carried forward when it still covers this
                    // piece.
                    if (prevRange != null && routeMeasureToLayerIdToEvent[prevRange].TryGetValue(seg.LayerId, out seg2))
                    {
                        if (fromMeasure >= seg2.FromM && toMeasure <= seg2.ToM)
                        {
                            layerIdToEvent[seg.LayerId] = seg2;
                            locationMatchesEventStart = true;
                            if (toMeasure == seg2.ToM)
                            {
                                locationMatchesEventEnd = true;
                            }
                        }
                    }

                    if (!locationMatchesEventStart || locationMatchesEventEnd)
                    {
                        EventSegment seg1;
                        layerIdToEvent.TryGetValue(seg.LayerId, out seg1);

                        // A piece is (re)assigned only if it has no event for the layer yet, or
                        // its event ends exactly at this piece's end.
                        if (seg1 == null || seg1.ToM == toMeasure)
                        {

                            EventSegment s = null;

                            if (locationMatchesEventEnd)
                            {
                                // When the previous event ends here, the next event must start
                                // exactly at this piece's from.
                                s = events.FirstOrDefault(evt => evt.FromM == fromMeasure && evt.ToM >= toMeasure && evt.LayerId == seg.LayerId);
                            }
                            else if (!locationMatchesEventStart)
                            {
                                // If no event covers the "from" to "to" range, try again within the measure tolerance
                                var candidates = events.Where(evt => evt.FromM <= fromMeasure && evt.ToM >= toMeasure && evt.LayerId == seg.LayerId).ToList();
                                // If nothing covers the piece exactly, the search is retried with
                                // tolerance on both ends. A NaN tolerance skips the retry.
                                if (candidates.IsEmpty() && !double.IsNaN(mTolerance))
                                {
                                    candidates = events.Where(evt => evt.FromM <= fromMeasure + mTolerance && evt.ToM >= toMeasure - mTolerance && evt.LayerId == seg.LayerId).ToList();
                                }

                                if (!candidates.IsEmpty())
                                {
                                    // Among several covering events, the one starting earliest
                                    // wins.
                                    s = candidates.OrderBy(evt => evt.FromM).FirstOrDefault();
                                }
                            }

                            if (s != null)
                            {
                                layerIdToEvent[seg.LayerId] = s;
                            }
                        }
                    }

                    prevRange = range;
                }
            }

            return routeMeasureToLayerIdToEvent;
        }


        // ReSharper disable once SuggestBaseTypeForParameter
        /// <summary>
        /// Get a MeasureRange from the unique measures.
        /// </summary>
        /// <param name="measures">Unique measures.</param>
        /// <param name="measureIndex">Measure index.</param>
        /// <param name="hasMeasure">has a unique measure value.</param>
        /// <returns>The measure range.</returns>
        private MeasureRange GetMeasureRange(IList<double> measures, int measureIndex, bool hasMeasure)
        {
            // In point mode a piece is one measure; otherwise it is measures[i] to measures[i +
            // 1], so i must be below Count - 1.
            double fromMeasure;
            double toMeasure;

            if (hasMeasure)
            {
                fromMeasure = toMeasure = measures[measureIndex];
            }
            else
            {
                fromMeasure = measures[measureIndex];
                toMeasure = measures[measureIndex + 1];
            }

            return new MeasureRange(fromMeasure, toMeasure);
        }

        /// <summary>
        /// Load values from layerIdToEvent to attributesJsonObj if current event layer is in eventLayerIds.
        /// </summary>
        /// <param name="attributesJsonObj">Attributes JSON object.</param>
        /// <param name="infos">Field information.</param>
        /// <param name="eventLayer">The current event layer.</param>
        /// <param name="layerIdToEvent">Layer id to event dictionary.</param>
        private void LoadAttributes(JsonObject attributesJsonObj, IList<QryFieldInfo> infos,
          EventLayerInfo eventLayer, Dictionary<int, EventSegment> layerIdToEvent)
        {
            // The route id field is written as a one-element array to match the array type
            // declared for it in the field list.
            var attributeValues = layerIdToEvent[eventLayer.LayerId].Attributes;

            foreach (var fieldInfo in infos)
            {
                object value = attributeValues[fieldInfo.OldFieldName];

                if (fieldInfo.OldFieldName == eventLayer.RouteIdFieldName)
                {
                    attributesJsonObj.AddArray(fieldInfo.NewFieldName, new[] { value.ToString() });
                }
                else
                {
                    attributesJsonObj.AddObject(fieldInfo.NewFieldName, value);
                }
            }
        }

        /// <summary>
        /// Load values to attributesJsonObj if current event layer is in eventLayerIds.
        /// </summary>
        /// <param name="attributesJsonObj">Attributes JSON object.</param>
        /// <param name="infos">Field information.</param>
        /// <param name="eventLayer">The current event layer.</param>
        /// <param name="eventRouteIds">The Set of event routeIds that the output edges of the location route cover.</param>
        private void LoadNullAttributes(JsonObject attributesJsonObj, IList<QryFieldInfo> infos, EventLayerInfo eventLayer, ICollection<string> eventRouteIds)
        {
            // For a layer with no event on the piece, the route id field lists the consulted event
            // routes; every other field is null.
            foreach (var fieldInfo in infos)
            {
                if (eventRouteIds != null && fieldInfo.OldFieldName == eventLayer.RouteIdFieldName)
                {
                    attributesJsonObj.AddArray(fieldInfo.NewFieldName, eventRouteIds.ToArray());
                }
                else
                {
                    JsonUtil.AddNull(attributesJsonObj, fieldInfo.NewFieldName);
                }
            }
        }

        /// <summary>
        /// Uses the default alias when the field is absent from the layer fields.
        /// </summary>
        private string GetFieldAlias(IFields fields, string fieldName, string defaultAlias)
        {
            return fields.GetField(fieldName).IfNotNull(fld => fld.AliasName)
                ?? defaultAlias;
        }

        /// <summary>
        /// Load jsonFieldList and fieldAliases.
        /// </summary>
        /// <param name="layerIdToQryFieldInfos">Event layers output field information.</param>
        /// <param name="geometryType">The location of the event on the measure system</param>
        /// <param name="networkLayer">Network Layer information.</param>
        /// <param name="jsonFieldList">Json field list.</param>
        /// <param name="fieldAliases">Field aliases.</param>
        private void LoadJsonFieldListAndAliases(
          NetworkLayerInfo networkLayer, esriGeometryType geometryType,
          Dictionary<int, IList<QryFieldInfo>> layerIdToQryFieldInfos,
          List<JsonObject> jsonFieldList, JsonObject fieldAliases)
        {
            //load the event route info
            var fields = new List<IField>();
            // Field order matches the attribute order: location fields first, then each layer's
            // requested fields.
            var layerFields = networkLayer.LayerFields;

            if (networkLayer.SupportsLines)
            {
                var lineIdAlias = GetFieldAlias(layerFields, networkLayer.LineIdFieldName, FieldNameLocationLineId);
                var lineNameAlias = GetFieldAlias(layerFields, networkLayer.LineNameFieldName, FieldNameLocationLineName);
                var lineOrderAlias = GetFieldAlias(layerFields, networkLayer.LineOrderFieldName, FieldNameLocationLineOrder);

                AddLocationField(fields, FieldNameLocationLineId, lineIdAlias, esriFieldType.esriFieldTypeString);
                AddLocationField(fields, FieldNameLocationLineName, lineNameAlias, esriFieldType.esriFieldTypeString);
                AddLocationField(fields, FieldNameLocationLineOrder, lineOrderAlias, esriFieldType.esriFieldTypeInteger);
            }


            var routeIdAlias = GetFieldAlias(layerFields, networkLayer.CompositeRouteIdFieldName, FieldNameLocationRouteId);
            AddLocationField(fields, FieldNameLocationRouteId, routeIdAlias, esriFieldType.esriFieldTypeString);

            if (networkLayer.Network.SupportsRouteName)
            {
                var routeNameAlias = GetFieldAlias(layerFields, networkLayer.RouteNameFieldName, FieldNameLocationRouteName);
                AddLocationField(fields, FieldNameLocationRouteName, routeNameAlias, esriFieldType.esriFieldTypeString);
            }

            if (geometryType == esriGeometryType.esriGeometryPolyline)
            {
                AddLocationField(fields, FieldNameLocationFromMeasure, Resources.QueryAttributeSet_FromMeasureFieldAlias, esriFieldType.esriFieldTypeDouble);
                AddLocationField(fields, FieldNameLocationToMeasure, Resources.QueryAttributeSet_ToMeasureFieldAlias, esriFieldType.esriFieldTypeDouble);
            }
            else
            {
                AddLocationField(fields, FieldNameLocationMeasure, Resources.QueryAttributeSet_MeasureFieldAlias, esriFieldType.esriFieldTypeDouble);
            }

            AddToJsonFieldListAndAliases(fields, jsonFieldList, fieldAliases, layerIdToQryFieldInfos);

            // load event attributes
            foreach (int eventLayerId in layerIdToQryFieldInfos.Keys)
            {
                fields = new List<IField>();
                var eventFields = this._context.MapInfo.FindEventLayer(eventLayerId).LayerFields;

                foreach (var fieldInfo in layerIdToQryFieldInfos[eventLayerId])
                {
                    var fieldIndex = eventFields.FindField(fieldInfo.OldFieldName);
                    // ReSharper disable once SuspiciousTypeConversion.Global
                    var field = (IFieldEdit)eventFields.get_Field(fieldIndex).Clone();
                    // The field is cloned before renaming so the layer's own field definition
                    // keeps its name.
                    field.Name = fieldInfo.NewFieldName;
                    fields.Add(field);
                }

                AddToJsonFieldListAndAliases(fields, jsonFieldList, fieldAliases, layerIdToQryFieldInfos);
            }
        }

        /// <summary>
        /// Add field information to fieldList.
        /// </summary>
        /// <param name="fieldList">Field list.</param>
        /// <param name="fieldName">Field name.</param>
        /// <param name="aliasName">Alias name.</param>
        /// <param name="fieldType">Field type.</param>
        private void AddLocationField(List<IField> fieldList, string fieldName, string aliasName, esriFieldType fieldType)
        {
            IFieldEdit field = new FieldClass();
            field.Name = fieldName;
            field.AliasName = aliasName;
            field.Type = fieldType;
            fieldList.Add(field);
        }

        /// <summary>
        /// Add field information to fieldList.
        /// </summary>
        /// <param name="fieldList">Field list.</param>
        /// <param name="jsonFieldList">Json field list.</param>
        /// <param name="fieldAliases">Field aliases.</param>
        /// <param name="layerIdToQryFieldInfos">Quert field information dictionary.</param>
        private void AddToJsonFieldListAndAliases(IList<IField> fieldList, List<JsonObject> jsonFieldList, JsonObject fieldAliases,
          Dictionary<int, IList<QryFieldInfo>> layerIdToQryFieldInfos)
        {
            // A field whose output name belongs to an event layer's route id field is declared as
            // esriFieldTypeArray, since its values are arrays.
            for (int fieldIndex = 0; fieldIndex < fieldList.Count; fieldIndex++)
            {
                var field = fieldList[fieldIndex];
                bool fieldFound = false;
                foreach (int layerId in layerIdToQryFieldInfos.Keys)
                {
                    var eventLayer = _context.MapInfo.FindEventLayer(layerId);
                    foreach (var info in layerIdToQryFieldInfos[layerId])
                    {
                        if (eventLayer.RouteIdFieldName == info.OldFieldName && info.NewFieldName == field.Name)
                        {
                            var jsonObj = new JsonObject();
                            jsonObj.AddString("name", field.Name);
                            jsonObj.AddString("type", "esriFieldTypeArray");
                            jsonObj.AddString("alias", field.AliasName);
                            jsonFieldList.Add(jsonObj);
                            fieldFound = true;
                            break;
                        }
                    }

                    if (fieldFound)
                    {
                        break;
                    }
                }

                if (!fieldFound)
                {
                    jsonFieldList.Add(JsonBuilder.ToJson(field, false));
                }

                fieldAliases.AddString(field.Name, field.AliasName);
            }
        }
        //-------   END Attribute Outputs   ---------------

        /// <summary>
        /// Add a new measure if it is valid.
        /// </summary>
        /// <param name="measure">The measure to add in.</param>
        /// <param name="measures">List of unique measures.</param>
        /// <param name="mTolerance">Tolerance for inserting measures by proximity.</param>
        private double? AddMeasureEx(double measure, List<double> measures, double mTolerance)
        {
            // Returns the breakpoint the measure was snapped to, or null when it was added,
            // already present, or non-finite. With fewer than two breakpoints, or a NaN tolerance,
            // the measure is appended unsnapped.
            if (!measure.IsNaNOrInfinity())
            {
                if (measures.Count < 2 || double.IsNaN(mTolerance))
                {
                    AddMeasure(measures, measure);
                }
                else
                {
                    for (var ndx = 1; ndx < measures.Count; ndx++)
                    {
                        var m1 = measures[ndx - 1];
                        var m2 = measures[ndx];
                        // An exact match adds nothing and snaps nothing.
                        if (measure == m1 || measure == m2) return null;

                        if (measure >= m1 - mTolerance && measure <= m2 + mTolerance)
                        {
                            // Only measures strictly more than the tolerance away from both
                            // neighbours are inserted, at ndx, which keeps the list sorted.
                            if (measure > m1 + mTolerance && measure < m2 - mTolerance)
                            {
                                InsertMeasure(measures, measure, ndx);
                            }
                            else
                            {
                                // Example: breakpoints [0, 50], tolerance 0.5. A measure of 49.8
                                // falls within 0.5 of 50, so 50 is returned and nothing is added.
                                return measure <= m1 + mTolerance ? m1 : m2;
                            }

                            return null;
                        }
                    }

                    // A measure outside every pair, e.g. 120 against [0, 50, 100], is appended and
                    // the list re-sorted.
                    AddMeasure(measures, measure);
                    measures.Sort();
                }
            }

            return null;
        }

        /// <summary>
        /// Add a new measure if it is valid.
        /// </summary>
        /// <param name="measure">The measure to add in.</param>
        /// <param name="measures">List of unique measures.</param>
        private void AddMeasure(IList<double> measures, double measure)
        {
            // Duplicates are found by exact equality, and non-finite values are ignored.
            if (!measure.IsNaNOrInfinity() && !measures.Contains(measure))
            {
                measures.Add(measure);
            }
        }

        /// <summary>
        /// Insert a new measure if it is valid.
        /// </summary>
        /// <param name="measure">The measure to add in.</param>
        /// <param name="measures">List of unique measures.</param>
        private void InsertMeasure(IList<double> measures, double measure, int index)
        {
            if (!measure.IsNaNOrInfinity() && !measures.Contains(measure))
            {
                // An out-of-range index appends instead of throwing.
                if (index < 0 || index > measures.Count)
                {
                    measures.Add(measure);
                }
                else
                {
                    measures.Insert(index, measure);
                }
            }
        }

        /// <summary>
        /// Translates measures across networks for an event whose coordinates are measures on its Event-Route network.
        /// </summary>
        /// <param name="events"></param>
        /// <param name="targetNetworkFC"></param>
        /// <param name="sourceRouteCache">cache for the network that the events were based on</param>
        /// <param name="targetRouteCache">cache for the network for which measures were being queried</param>
        /// <remarks>Operation is dependent on <see cref="NetworkRoute.Shape"/> returning an instance of
        /// <see cref="IPolyline"/>.</remarks>
        private void TranslateMeasuresAcrossNetworks(List<EventSegment> events,
            IFeatureClass targetNetworkFC, RouteFeatureCache sourceRouteCache, RouteFeatureCache targetRouteCache)
        {
            // Each event is replaced by one segment per stretch where it overlaps its location
            // route. The last stretch reuses the original object and the others are copies sharing
            // its attributes. An event with no overlap is dropped.
            var segments = new List<EventSegment>(events.Count);

            // ReSharper disable once PossibleInvalidOperationException
            var targetXyTolerance = targetNetworkFC.GetXYTolerance();
            var targetMTolerance = targetNetworkFC.GetMTolerance();

            foreach (var seg in events)
            {
                var sourceRouteShape = sourceRouteCache.Get(seg.RouteId).FirstOrDefault().IfNotNull(route => route.Shape as IPolyline);
                var targetRouteShape = targetRouteCache.Get(seg.LocationRouteId).FirstOrDefault().IfNotNull(route => route.Shape as IPolyline);

                var intersectingSegments = FindIntersectingMeasureSegments(seg, sourceRouteShape, targetRouteShape,
                    targetXyTolerance, targetMTolerance);

                for (int ndx = 0, count = intersectingSegments.Count; ndx < count; ndx++)
                {
                    var intersect = intersectingSegments[ndx];

                    if (ndx == count - 1)
                    {
                        seg.FromM = intersect.FromMeasure;
                        seg.ToM = intersect.ToMeasure;
                        segments.Add(seg);
                    }
                    else
                    {
                        var currentSegment = new EventSegment(seg);
                        currentSegment.FromM = intersect.FromMeasure;
                        currentSegment.ToM = intersect.ToMeasure;
                        segments.Add(currentSegment);
                    }
                }
            }

            // The caller's list is refilled in place, because the caller stores this same list in
            // the batch.
            events.Clear();
            events.AddRange(segments);
        }

        /// <summary>
        /// Finds the source route segments that intersect a target route using the measures.
        /// The measures from each segment, converted into segments using those measures, are then returned 
        /// as segment lists along with the native route features. These features were used in the event
        /// data table query and generated the inputted sourceSegmentList.
        /// </summary>
        /// <param name="seg">segment to translate</param>
        /// <param name="sourceRouteShape">line geometry from the source network</param>
        /// <param name="targetRouteShape">line geometry from the target network</param>
        /// <param name="targetNetworkXYTolerance">Network File Geodatabase's XY tolerance for map objects</param>
        /// <param name="targetNetworkMTolerance">Network File Geodatabase's M tolerance default (0.001)</param>
        /// <returns>list of measure intervals on the target line that intersect the source segment</returns>
        private IList<Segment> FindIntersectingMeasureSegments(EventSegment seg, IPolyline sourceRouteShape, IPolyline targetRouteShape,
            double targetNetworkXYTolerance, double targetNetworkMTolerance)
        {
            // The event's piece of the source route is intersected with the target route. Each
            // shared stretch is measured on the target route, and overlapping stretches are
            // merged.
            var intervals = new List<Segment>();

            var path = sourceRouteShape.GetSubcurveBetweenMs(seg.FromM, seg.ToM);
            if (path.IsNullOrEmpty() || targetRouteShape.IsNullOrEmpty())
            {
                return intervals;
            }

            // get the intersection of the target network line (eg, location route) with the source path, which describes the event segment
            var lines = ((ITopologicalOperator)targetRouteShape).Intersect(path, esriGeometryDimension.esriGeometry1Dimension) as IPolyline;

            // convert line segments to intervals based on their from and to measures on the target network line

            var geometryCollection = lines as IGeometryCollection;

            if (geometryCollection == null || lines.IsNullOrEmpty())
            {
                return intervals;
            }

            for (int ndx = 0, count = geometryCollection.GeometryCount; ndx < count; ndx++)
            {
                var curve = geometryCollection.Geometry[ndx] as ICurve;
                if (curve.IsNullOrEmpty())
                {
                    // skip empty curves
                    continue;
                }

                var fromPoint = curve.FromPoint;
                var toPoint = curve.ToPoint;

                double? fromMeasure = MeasureUtil.GetMeasure(fromPoint, targetRouteShape);
                double? toMeasure = MeasureUtil.GetMeasure(toPoint, targetRouteShape);

                // intervals cannot have NaN measures
                if (fromMeasure == null || toMeasure == null || fromMeasure.Value.IsNaNOrInfinity() || toMeasure.Value.IsNaNOrInfinity())
                {
                    continue;
                }

                // If they exist, pick the best measure (if event from_measure == to_measure) at the line vertexes

                var fromMeasuresAtPoint = FindMeasuresAtLocation(targetRouteShape, fromPoint, targetNetworkXYTolerance,
                    targetNetworkMTolerance);
                // At a spot where the target route has more than one measure, such as a vertex
                // with a measure gap or a route that doubles back, the candidate nearest the
                // route's M a little way along the curve is chosen.
                if (fromMeasuresAtPoint.Count > 1)
                {
                    fromMeasure = PickBestMeasure(fromMeasuresAtPoint, curve, true, targetRouteShape, targetNetworkXYTolerance);
                }

                var toMeasuresAtPoint = FindMeasuresAtLocation(targetRouteShape, toPoint, targetNetworkXYTolerance,
                    targetNetworkMTolerance);
                if (toMeasuresAtPoint.Count > 1)
                {
                    toMeasure = PickBestMeasure(toMeasuresAtPoint, curve, false, targetRouteShape, targetNetworkXYTolerance);
                }

                // Stretches running against the target's measure direction are stored with from <=
                // to.
                GenericUtils.OrderValues(ref fromMeasure, ref toMeasure);

                intervals.Add(new Segment { FromMeasure = (double)fromMeasure, ToMeasure = (double)toMeasure });
            }

            // merge any intervals that 'closely' intersect. The XY tolerance of a line
            // feature class has a minimum value of 0.0001. Vertices within this
            // tolerance are considered equal.
            MergeIntersectingSegments(intervals);

            return intervals;
        }

        /// <summary>
        /// Given a linestring and the specified point, returns the measure(s) 
        /// of the linestring at the given location.
        /// The count of results could potentially be larger than one if the path at 
        /// that location has different measures to the left and right of the path.
        /// </summary>
        /// <param name="routeShape">linestring to query</param>
        /// <param name="queryPoint">point from which to determine measures on the linestring</param>
        /// <param name="networkXYTolerance">XYTolerance for the file geodatabase</param>
        /// <param name="networkMTolerance">M tolerance for the file geodatabase</param>
        /// <returns>list of measures found at the specified location</returns>
        private List<double> FindMeasuresAtLocation(IPolyline routeShape, IPoint queryPoint, double networkXYTolerance,
            double networkMTolerance)
        {
            // Measures within the M tolerance of one already found count as the same measure.
            var measures = new List<double>();

            foreach (var pt in FindPointsAtLocation(routeShape, queryPoint, networkXYTolerance))
            {
                double pointM = pt.M;
                if (!pointM.IsNaNOrInfinity()
                    && !measures.Any(meas => meas.IsWithinTolerance(pointM, networkMTolerance))
                )
                {
                    measures.Add(pointM);
                }
            }

            return measures;
        }

        /// <summary>
        /// Given a path and a point, returns the points on path that are within the XY Tolerance.
        /// </summary>
        /// <param name="routeShape">path to query</param>
        /// <param name="queryPoint">point to find</param>
        /// <param name="networkXYTolerance">Network XYTolerance for the file geodatabase</param>
        /// <returns>the points on path that are within the XY Tolerance</returns>
        private IList<IPoint> FindPointsAtLocation(IPolyline routeShape, IPoint queryPoint, double networkXYTolerance)
        {
            // Lists every point on the route within the XY tolerance of the query point, with no
            // segment extension.
            var points = new List<IPoint>();
            if (routeShape.IsNullOrEmpty())
            {
                return points;
            }

            IEnumPointAndDistance pntEnumerator;
            double distanceAlongCurve = double.NaN;
            ((ICurve3)routeShape).QueryPointsAndDistances(esriSegmentExtension.esriNoExtension,
                networkXYTolerance, queryPoint,
                false,
                ref distanceAlongCurve, out pntEnumerator);

            if (pntEnumerator == null)
            {
                return points;
            }

            IPoint pnt = new PointClass();

            // iterate through all results
            pntEnumerator.Reset();
            pntEnumerator.QueryNext(pnt, out _, out _);
            // The enumerator signals its end by returning an empty point. The point object is
            // reused, so each hit is cloned.
            while (!pnt.IsEmpty)
            {
                points.Add(pnt.Clone());
                pntEnumerator.QueryNext(pnt, out _, out _);
            }

            return points;
        }

        /// <summary>
        /// Select One of several candidate measures based on the route measure found ten XY tolerances from an end of a path.
        /// </summary>
        /// <param name="candidateMeasures">The measures found at the query position.</param>
        /// <param name="path">The segment containing a vertex being queried by xy Tolerance</param>
        /// <param name="isFromPoint">True if the path point tested is the FromPoint</param>
        /// <param name="targetRouteShape">The route containing the measures for the resulting segment.</param>
        /// <param name="xyTolerance">Network XYTolerance for the file geodatabase</param>
        /// <returns>the candidate measure closest to the route measure near the end of the path</returns>
        private double PickBestMeasure(IList<double> candidateMeasures, ICurve path, bool isFromPoint, IPolyline targetRouteShape, double xyTolerance)
        {

            // The probe point lies 10 XY tolerances inside the curve from the chosen end, e.g.
            // 0.01 along the curve for tolerance 0.001. If the closest route point has no usable
            // M, the first candidate is kept.
            if (candidateMeasures.IsEmpty())
            {
                return double.NaN;
            }

            if (candidateMeasures.Count == 1)
            {
                return candidateMeasures[0];
            }

            double resultMeasure = candidateMeasures[0];
            double candidateLocateDistance = 10 * xyTolerance;

            var sourcePt = new PointClass();
            path.QueryPoint(esriSegmentExtension.esriNoExtension,
                isFromPoint ? candidateLocateDistance : (path.Length - candidateLocateDistance), false, sourcePt);

            var hitPt = targetRouteShape.QueryClosestPoint(sourcePt);

            if (!hitPt.IsNullOrEmpty() && !hitPt.M.IsNaNOrInfinity())
            {
                double hitMeasure = hitPt.M;
                double minDiff = double.NaN;
                foreach (var m in candidateMeasures)
                {
                    double diff = Math.Abs(m - hitMeasure);
                    if (double.IsNaN(minDiff) || diff < minDiff)
                    {
                        minDiff = diff;
                        resultMeasure = m;
                    }
                }
            }

            return resultMeasure;
        }

        /// <summary>
        /// Merge measure intervals that <c>Intersect</c> into one interval
        /// </summary>
        /// <param name="segments">the interval list to merge</param>
        private void MergeIntersectingSegments(List<Segment> segments)
        {
            // Fewer than two intervals need no merging.
            if (segments.Count <= 1)
            {
                return;
            }

            //sort by from measure
            segments.Sort();

            //iterate through, if current from measure is less
            //than previous' to measure, then subsume it
            for (int i = 1; i < segments.Count; i++)
            {
                var previous = segments[i - 1];
                var current = segments[i];

                // Intervals that touch also merge. Example: [0–10], [8–15], [15–20], [25–30]
                // become [0–20] and [25–30].
                if (current.FromMeasure <= previous.ToMeasure)
                {
                    //cannot already be sorted so be a little
                    //more careful about testing max measure
                    if (current.ToMeasure > previous.ToMeasure)
                    {
                        // The previous interval only grows, so an interval contained in it does
                        // not shrink it.
                        previous.ToMeasure = current.ToMeasure;
                    }

                    //remove current
                    segments.RemoveAt(i);
                    // Stepping back re-tests the next interval against the interval that was just
                    // extended.
                    i--;
                }
            }
        }

        /// <summary>
        /// Combine records and add records.
        /// </summary>
        /// <param name="records">List of records.</param>
        /// <param name="addRecords">Record to add.</param>
        private void AppendResults(List<JsonObject> records, IList<JsonObject> addRecords)
        {
            if (records == null || addRecords == null)
            {
                return;
            }

            records.AddRange(addRecords);

            // control total line count, truncate additional lines if over max allowed
            if (records.Count > _maxOutputRecords)
            {
                // Example: with a cap of 1000, 990 existing records plus 25 new ones keeps the
                // first 1000.
                records.RemoveRange(_maxOutputRecords, records.Count - _maxOutputRecords);
            }
        }

        /// <summary>
        /// Whether to continue if records is invalid or count is less than max allowed count.
        /// </summary>
        /// <param name="records">Records to test.</param>
        private bool ContinueQueries(IList<JsonObject> records)
        {
            // Reaching the cap exactly stops the loop, so no later route adds records.
            return records == null || records.Count < _maxOutputRecords;
        }
        #endregion
    }
}
