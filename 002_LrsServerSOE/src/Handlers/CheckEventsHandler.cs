/*
 * Runs event quality checks for a set of route locations. It parses and validates the request,
 * refreshes the requested geodatabase version and loads line membership for the input routes into
 * the shared _lineInfoManager. It then expands multi-route and line inputs into single-route
 * locations and groups the requested event layers by LRS network into route batches. For each
 * batch it loads event segments in passes bounded by _eventBatchSize and runs measure, overlap and
 * gap checks per route; findings on routes that touch along a line are merged.
 * LoadLineInfoForPrimaryNetwork must run before NormalizeInputLocations, and output stops growing
 * once it reaches the request's max record count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.SOESupport;
using ESRI.Solutions.AdvancedLRS.Core;
using ESRI.Solutions.AdvancedLRS.Core.DAL;
using ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods;
using ESRI.Solutions.AdvancedLRS.Core.Utils;
using CoreExtensionMethods = ESRI.Solutions.AdvancedLRS.Core.Utils.ExtensionMethods;
using ESRI.Solutions.LRSServer.Extensions;
using ESRI.Solutions.LRSServer.Model;
using ESRI.Solutions.LRSServer.Parameters;
using ESRI.Solutions.LRSServer.Properties;
using ESRI.Solutions.LRSServer.Utils;
namespace ESRI.Solutions.LRSServer.Handlers
{
    /// <summary>
    /// HandleRequest overwrites _context, _qcParams and _maxOutputRecords on each call, and
    /// _lineInfoManager is created once with the instance and only added to, so the instance holds
    /// state for one request at a time.
    /// </summary>
    internal class CheckEventsHandler: ILrsRestHandler
    {
        /// <summary>
        /// Starts at MAX_OUTPUT_RECORDS but is replaced by context.MaxRecordCount at the top of
        /// every request; ContinueChecks and the trim at the end of AppendResults both compare
        /// against it.
        /// </summary>
        private int _maxOutputRecords = MAX_OUTPUT_RECORDS;
        /// <summary>
        /// Routes per batch in GetBatches; for example 1200 routes become batches of 500, 500 and
        /// 200, which keeps the IN clause in LoadSingleRouteEvents bounded.
        /// </summary>
        const int _routeBatchSize = 500;
        /// <summary>
        /// Soft limit on event segments loaded in one pass: the sum is tested before each layer is
        /// added, so the last layer added can push a pass past it.
        /// </summary>
        const int _eventBatchSize = 500000;
        /// <summary>
        /// Besides the default output cap, this value is the chunk size for every IN-clause query
        /// on route or line ids, so 2500 ids are queried as 0–1000, 1000–2000 and 2000–2500.
        /// </summary>
        const int MAX_OUTPUT_RECORDS = 1000;

        LrsRestContext _context;
        CheckEventsParameters _qcParams;
        /// <summary>
        /// Cache of route-to-line facts (line id, line order, min and max M) keyed by LRS and
        /// network; both line loaders fill it, and normalization, spanning-event loading and result
        /// merging read from it.
        /// </summary>
        QcLineInfoManager _lineInfoManager = new QcLineInfoManager();

        public object HandleRequest(LrsRestContext context)
        {
            // Stored first because ParseInputs and the later helpers read the request through
            // _context.
            _context = context;
            _maxOutputRecords = context.MaxRecordCount;

            NetworkLayerInfo networkLayer = ValidationUtil.GetCurrentNetworkLayer(context);

            ParseInputs(networkLayer);

            // _qcParams supplies the version name here, so this step has to follow ParseInputs;
            // every query issued later opens a workspace for the same version.
            LrsLayerUtil.RefreshVersion(LrsLayerUtil.GetVersionedWorkspace(networkLayer.LrsInfo.Lrs.FeatureWorkspace, _qcParams.GdbVersion) as IVersion);

            // Has to come before NormalizeInputLocations, which looks up from/to routes and line
            // members in _lineInfoManager and rejects a location whose route is not found there.
            LoadLineInfoForPrimaryNetwork(networkLayer);

            NormalizeInputLocations(networkLayer);

            // GetBatches can add secondary-network entries to _lineInfoManager through
            // LoadLineInfoForSecondaryNetwork, so Sort is called after it to cover those entries
            // as well.
            List<QcBatchInfo> batches = GetBatches(networkLayer);

            _lineInfoManager.Sort();

            List<QcOutputRecord> outputRecords = new List<QcOutputRecord>();

            foreach (QcBatchInfo batch in batches)
            {
                IList<string> routeIds = batch.GetRouteIds();
                context.LogDebug(GetType().Name, $"Processing batch of {routeIds.Count} routes for network {batch.Network.Name}");

                // Opened per batch because batches can belong to different LRS workspaces; the
                // same workspace serves both the network feature class and the event tables of
                // this batch.
                IFeatureWorkspace featureWorkspace = LrsLayerUtil.GetVersionedWorkspace(batch.LrsInfo.Lrs.FeatureWorkspace, _qcParams.GdbVersion);
                IFeatureClass networkFC = OpenNetworkFeatureClass(batch.LrsInfo.Lrs, batch.Network, featureWorkspace);

                // Working copy of the batch's layers, because batch.EventLayers is cleared and
                // refilled with only the layers loaded in the current pass.
                List<EventLayerInfo> remainingEventLayers = new List<EventLayerInfo>(batch.EventLayers);
                // Each iteration is one pass over a subset of layers; passes stop once all layers
                // are done or the output has reached _maxOutputRecords.
                while (!remainingEventLayers.IsEmpty() && ContinueChecks(outputRecords))
                {
                    batch.EventLayers.Clear();
                    // Layers are taken in order while the loaded segment count is still below the
                    // limit; with three layers of 300000 events each, the first pass loads two
                    // (the sum is 0, then 300000, both below 500000) and holds 600000.
                    while (!remainingEventLayers.IsEmpty() && batch.Events.Sum(item => item.Value.Count) < _eventBatchSize)
                    {
                        EventLayerInfo eventLayer = remainingEventLayers[0];
                        remainingEventLayers.RemoveAt(0);

                        batch.EventLayers.Add(eventLayer);

                        ITable eventTable = LrsLayerUtil.OpenEventTable(eventLayer, featureWorkspace);
                        // Layers that can span routes store a from and a to route, so they are
                        // loaded through line information; other layers are loaded by a plain
                        // route id query.
                        List<QcEventSegment> events = eventLayer.CanSpanRoutes ?
                            LoadEventsSpanningRoutes(eventLayer, eventTable, routeIds) :
                            LoadSingleRouteEvents(eventLayer, eventTable, routeIds);

                        // Keyed by layer id so RunChecksForBatch can fetch each layer's segments
                        // per route through GetEventsOnRoute.
                        batch.Events[eventLayer.LayerId] = events;

                        context.LogDebug(GetType().Name, $"Loaded {events.Count} event segments for layer ({eventLayer.LayerId}) {eventLayer.LayerName}");
                    }

                    // Checks run only for the layers loaded in this pass; ClearEvents follows so
                    // the next pass starts its count from the batch's emptied event store.
                    RunChecksForBatch(batch, networkFC, outputRecords);
                    batch.ClearEvents();
                }

                // Once the cap is reached no later batch is opened, so remaining routes and layers
                // are left unchecked.
                if (!ContinueChecks(outputRecords))
                    break;
            }

            ISpatialReference outSR = _qcParams.OutputSpatialReference;
            // Records are projected only when geometry is returned, but the output spatial
            // reference is written into the result either way.
            if (_qcParams.ReturnGeometry)
            {
                foreach (QcOutputRecord rec in outputRecords)
                {
                    rec.Project(outSR);
                }
            }

            JsonObject result = new JsonObject();
            result.AddJsonObject("spatialReference", JsonBuilder.ToJson(outSR));
            // MaxAllowableOffset is passed to each record's serializer along with the geometry
            // flag.
            result.AddArray("results", outputRecords.Select(rec => rec.ToJson(_qcParams.ReturnGeometry, _qcParams.MaxAllowableOffset)).ToArray());
            return result;
        }

        /// <summary>
        /// Builds the parameter object from the raw operation input, passing the network workspace
        /// and whether the network supports lines, then validates layer ids and fills in a default
        /// output spatial reference.
        /// </summary>
        private void ParseInputs(NetworkLayerInfo networkLayer)
        {
            _qcParams = new CheckEventsParameters(
                _context.OperationInput, (IWorkspace)networkLayer.LrsInfo.Lrs.FeatureWorkspace, networkLayer.SupportsLines
            );

            // Validate passed in event layers
            int ndx = _qcParams.EventLayerIds.ToList().FindIndex(layerId => _context.MapInfo.FindEventLayer(layerId) == null);
            // FindIndex yields the first requested layer id the map does not know, and that id is
            // named in the 400 error.
            if (ndx != -1)
                throw new RestException((int)HttpStatusCode.BadRequest, string.Format(Resources.EventLayerIdNotFound, _qcParams.EventLayerIds[ndx]));

            // Without an explicit output spatial reference, results are reported in the map's
            // spatial reference.
            if (_qcParams.OutputSpatialReference == null)
                _qcParams.OutputSpatialReference = _context.MapSpatialReference;
        }

        /// <summary>
        /// Works in two phases: it first queries the routes named in the locations to learn which
        /// lines they belong to, then queries every route of those lines so previous and next
        /// routes are known for normalization and merging.
        /// </summary>
        private void LoadLineInfoForPrimaryNetwork(NetworkLayerInfo networkLayer)
        {
            // There's nothing to do if the network doesn't support lines. This method is for handling RouteId and ToRouteId inputs that belong to lines in the current network
            if (!networkLayer.SupportsLines)
                return;

            // If the locations are entirely defined by routeIds and none of the passed in event layers are line event layers contained in this network, we can skip
            if (_qcParams.LineIds.IsEmpty() &&
                _qcParams.Locations.All(loc => loc.IsSingleRouteLocation()) &&
                !_qcParams.EventLayerIds.Select(id => _context.MapInfo.FindEventLayer(id)).Any(eventLayer => eventLayer.CanSpanRoutes && eventLayer.LrsInfo.Id == networkLayer.LrsInfo.Id))
            {
                // Skipped when no line ids were passed, every location stays on one route and no
                // requested layer that can span routes sits in this LRS, because no later step
                // would read line information for this network then.
                return;
            }

            // No workspace is passed, so OpenNetworkFeatureClass opens one for the requested
            // version.
            IFeatureClass networkFC = OpenNetworkFeatureClass(networkLayer.LrsInfo.Lrs, networkLayer.Network);
            IFields fields = networkFC.Fields;

            FieldInfo compositeRouteIdFieldInfo = new FieldInfo(networkLayer.CompositeRouteIdFieldName, fields);
            FieldInfo lineIdFieldInfo = new FieldInfo(networkLayer.LineIdFieldName, fields);
            FieldInfo orderFieldInfo = new FieldInfo(networkLayer.LineOrderFieldName, fields);

            HashSet<string> lineIdSet = new HashSet<string>(_qcParams.LineIds);

            // First get lines for current routeIds (will pick up any routes not explicitly passed in via RouteId and ToRouteId)
            List<string> routeIds = _qcParams.Locations.Select(loc => loc.RouteId).Concat(_qcParams.Locations.Where(loc => !loc.IsSingleRouteLocation()).Select(loc => loc.ToRouteId)).Distinct().ToList();
            // Both RouteId and ToRouteId of multi-route locations are collected and made distinct,
            // then queried 1000 at a time.
            for (int i = 0; i < routeIds.Count; i += MAX_OUTPUT_RECORDS)
            {
                int endIndex = Math.Min(i + MAX_OUTPUT_RECORDS, routeIds.Count);
                // The ComReleaser frees each chunk's cursor before the next chunk is queried.
                using (ComReleaser comReleaser = new ComReleaser())
                {
                    IFeatureCursor cursor = QueryRoutesByRouteId(networkFC, networkLayer.Network, routeIds, i, endIndex);
                    comReleaser.ManageLifetime(cursor);

                    IFeature feature;
                    while ((feature = cursor.NextFeature()) != null)
                    {
                        double fromMeasure, toMeasure;
                        // The route's minimum and maximum M become MMin and MMax, which later
                        // decide whether a finding meets a route end and where spanning events are
                        // cut.
                        feature.Shape.GetMinMaxMeasures(out fromMeasure, out toMeasure);

                        QcLineRouteInfo qcInfo = new QcLineRouteInfo
                        {
                            RouteId = feature.GetValue(compositeRouteIdFieldInfo).ToNullableString(),
                            LineId = feature.GetValue(lineIdFieldInfo).ToNullableString(),
                            LineOrder = feature.GetValue(orderFieldInfo).ToNullableInt(),
                            MMin = fromMeasure,
                            MMax = toMeasure
                        };

                        // Nothing is deduplicated here; a route found in this phase is found again
                        // by the line query below and is passed to Add a second time.
                        _lineInfoManager.Add(networkLayer.LrsInfo, networkLayer.Network, qcInfo);

                        // Only non-empty line ids are kept, so routes without a line do not
                        // trigger a line query.
                        if (!string.IsNullOrEmpty(qcInfo.LineId))
                            lineIdSet.Add(qcInfo.LineId);
                    }
                }
            }

            // Now get routes for all lines, so we can find previous/next routes when we run checks
            List<string> lineIds = lineIdSet.ToList();
            // lineIdSet holds both the line ids passed in the request and those discovered above,
            // so raw line inputs also get all their routes loaded.
            for (int i = 0; i < lineIds.Count; i += MAX_OUTPUT_RECORDS)
            {
                int endIndex = Math.Min(i + MAX_OUTPUT_RECORDS, lineIds.Count);
                using (ComReleaser comReleaser = new ComReleaser())
                {
                    IFeatureCursor cursor = QueryRoutesByLineId(networkFC, networkLayer.Network, lineIds, i, endIndex);
                    comReleaser.ManageLifetime(cursor);

                    IFeature feature;
                    while ((feature = cursor.NextFeature()) != null)
                    {
                        double fromMeasure, toMeasure;
                        feature.Shape.GetMinMaxMeasures(out fromMeasure, out toMeasure);

                        QcLineRouteInfo qcInfo = new QcLineRouteInfo
                        {
                            RouteId = feature.GetValue(compositeRouteIdFieldInfo).ToNullableString(),
                            LineId = feature.GetValue(lineIdFieldInfo).ToNullableString(),
                            LineOrder = feature.GetValue(orderFieldInfo).ToNullableInt(),
                            MMin = fromMeasure,
                            MMax = toMeasure
                        };

                        _lineInfoManager.Add(networkLayer.LrsInfo, networkLayer.Network, qcInfo);
                    }
                }
            }
        }

        /// <summary>
        /// Same two-phase load as the primary version, but for a batch's translated routes in
        /// another network; it starts from an empty line set and reads route ids from the persisted
        /// route id field.
        /// </summary>
        private void LoadLineInfoForSecondaryNetwork(QcBatchInfo batch, IList<QcRouteInfo> batchRoutes)
        {
            // If network does not support lines or there are no translated routes, there's nothing else to do
            if (!batch.Network.SupportsLines || batchRoutes.IsEmpty())
                return;

            // If none of the layers in the batch can span routes, we don't care about line info
            if (!batch.EventLayers.Any(eventLayer => eventLayer.CanSpanRoutes))
                return;

            // Only reached when the network supports lines, the batch has routes and at least one
            // of its layers can span routes.
            IFeatureClass networkFC = OpenNetworkFeatureClass(batch.LrsInfo.Lrs, batch.Network);
            IFields fields = networkFC.Fields;

            // The persisted route id field is used here, matching the field that RunChecksForBatch
            // and QueryRoutesById read from network features.
            FieldInfo persistedRouteIdFieldInfo = new FieldInfo(batch.Network.PersistedFeatureClassRouteIdFieldName, fields);
            FieldInfo lineIdFieldInfo = new FieldInfo(batch.Network.LineIdFieldName, fields);
            FieldInfo orderFieldInfo = new FieldInfo(batch.Network.LineOrderFieldName, fields);

            HashSet<string> lineIdSet = new HashSet<string>();

            // First get lines for current routeIds
            List<string> routeIds = batchRoutes.Select(loc => loc.RouteId).Distinct().ToList();
            // Translated routes can repeat a route id for several intersected parts, so ids are
            // made distinct before being queried in chunks of 1000.
            for (int i = 0; i < routeIds.Count; i += MAX_OUTPUT_RECORDS)
            {
                int endIndex = Math.Min(i + MAX_OUTPUT_RECORDS, routeIds.Count);
                using (ComReleaser comReleaser = new ComReleaser())
                {
                    IFeatureCursor cursor = QueryRoutesByRouteId(networkFC, batch.Network, routeIds, i, endIndex);
                    comReleaser.ManageLifetime(cursor);

                    IFeature feature;
                    while ((feature = cursor.NextFeature()) != null)
                    {
                        double fromMeasure, toMeasure;
                        feature.Shape.GetMinMaxMeasures(out fromMeasure, out toMeasure);

                        QcLineRouteInfo qcInfo = new QcLineRouteInfo
                        {
                            RouteId = feature.GetValue(persistedRouteIdFieldInfo).ToNullableString(),
                            LineId = feature.GetValue(lineIdFieldInfo).ToNullableString(),
                            LineOrder = feature.GetValue(orderFieldInfo).ToNullableInt(),
                            MMin = fromMeasure,
                            MMax = toMeasure
                        };

                        _lineInfoManager.Add(batch.LrsInfo, batch.Network, qcInfo);

                        if (!string.IsNullOrEmpty(qcInfo.LineId))
                            lineIdSet.Add(qcInfo.LineId);
                    }
                }
            }

            // Now get routes for all lines, so we can find previous/next routes when we run checks
            List<string> lineIds = lineIdSet.ToList();
            for (int i = 0; i < lineIds.Count; i += MAX_OUTPUT_RECORDS)
            {
                int endIndex = Math.Min(i + MAX_OUTPUT_RECORDS, lineIds.Count);
                using (ComReleaser comReleaser = new ComReleaser())
                {
                    IFeatureCursor cursor = QueryRoutesByLineId(networkFC, batch.Network, lineIds, i, endIndex);
                    comReleaser.ManageLifetime(cursor);

                    IFeature feature;
                    while ((feature = cursor.NextFeature()) != null)
                    {
                        double fromMeasure, toMeasure;
                        feature.Shape.GetMinMaxMeasures(out fromMeasure, out toMeasure);

                        QcLineRouteInfo qcInfo = new QcLineRouteInfo
                        {
                            RouteId = feature.GetValue(persistedRouteIdFieldInfo).ToNullableString(),
                            LineId = feature.GetValue(lineIdFieldInfo).ToNullableString(),
                            LineOrder = feature.GetValue(orderFieldInfo).ToNullableInt(),
                            MMin = fromMeasure,
                            MMax = toMeasure
                        };

                        _lineInfoManager.Add(batch.LrsInfo, batch.Network, qcInfo);
                    }
                }
            }
        }

        /// <summary>
        /// First orders the measures of every single-route location, then, for networks with lines,
        /// replaces each multi-route location with single-route locations along its line and
        /// appends locations for raw line inputs.
        /// </summary>
        private void NormalizeInputLocations(NetworkLayerInfo networkLayer)
        {
            foreach (CheckEventsLocation loc in _qcParams.Locations)
            {
                // Multi-route locations are not ordered here, since their measures belong to two
                // different routes and are swapped together with the routes below.
                if (loc.IsSingleRouteLocation())
                    GenericUtils.OrderValues(ref loc.FromMeasure, ref loc.ToMeasure);
            }

            // If the network doesn't support lines, there's nothing to normalize
            if (!networkLayer.SupportsLines)
                return;

            // Iterating backwards means RemoveAt only shifts already-visited items, and locations
            // appended at the end are never revisited; i + 1 in the errors is still the item's
            // 1-based position in the request.
            for (int i = _qcParams.Locations.Count - 1; i >= 0; i--)
            {
                CheckEventsLocation loc = _qcParams.Locations[i];

                // For now, we translate any multi-route location to 1 or more single route locations, spanning the appropriate routes in the primary network's lines
                if (!loc.IsSingleRouteLocation())
                {
                    // The original location is removed before validation, but any error thrown
                    // below aborts the whole request anyway.
                    _qcParams.Locations.RemoveAt(i);

                    QcLineRouteInfo fromInfo = _lineInfoManager.GetByRouteId(networkLayer.LrsInfo, networkLayer.Network, loc.RouteId);
                    QcLineRouteInfo toInfo = _lineInfoManager.GetByRouteId(networkLayer.LrsInfo, networkLayer.Network, loc.ToRouteId);

                    // Make sure related routes can be found by Id
                    const string paramName = "locations";
                    if (fromInfo == null)
                        throw new RestException((int)HttpStatusCode.BadRequest, string.Format(Resources.InvalidParameter, paramName), string.Format(Resources.InvalidItemProperty, i + 1, "routeId"));
                    if (toInfo == null)
                        throw new RestException((int)HttpStatusCode.BadRequest, string.Format(Resources.InvalidParameter, paramName), string.Format(Resources.InvalidItemProperty, i + 1, "toRouteId"));

                    // Make sure routes all have valid line info
                    if (string.IsNullOrEmpty(fromInfo.LineId) || string.IsNullOrEmpty(toInfo.LineId))
                        throw new RestException((int)HttpStatusCode.BadRequest, string.Format(Resources.InvalidParameter, paramName), string.Format(Resources.ItemRouteHasInvalidLineId, i + 1));

                    // Make sure from/to routes are on the same primary network line
                    if (fromInfo.LineId != toInfo.LineId)
                        throw new RestException((int)HttpStatusCode.BadRequest, string.Format(Resources.InvalidParameter, paramName), string.Format(Resources.ItemRoutesHaveDifferentLineIds, i + 1));

                    if (!fromInfo.LineOrder.HasValue || !toInfo.LineOrder.HasValue)
                        throw new RestException((int)HttpStatusCode.BadRequest, string.Format(Resources.InvalidParameter, paramName), string.Format(Resources.ItemRouteHasInvalidLineOrder, i + 1));

                    // Reverse routes/measures if needed
                    if (fromInfo.LineOrder > toInfo.LineOrder)
                    {
                        // Routes, their line info and the measures are swapped together so the
                        // from route precedes the to route on the line; a location from order 5 to
                        // order 2 becomes one from order 2 to order 5.
                        CoreExtensionMethods.Swap(ref fromInfo, ref toInfo);
                        CoreExtensionMethods.Swap(ref loc.RouteId, ref loc.ToRouteId);
                        CoreExtensionMethods.Swap(ref loc.FromMeasure, ref loc.ToMeasure);
                    }

                    // Add all intervening single route locations (including partials for end points), in order along the line
                    foreach (QcLineRouteInfo lineRouteInfo in _lineInfoManager.GetByLineId(networkLayer.LrsInfo, networkLayer.Network, fromInfo.LineId))
                    {
                        // Example on a line with routes at orders 1–4, from order 1 at measure 7
                        // to order 3 at measure 2: route 1 gets FromMeasure 7 with an open end,
                        // route 2 gets an unbounded location, route 3 gets ToMeasure 2 with an
                        // open start and route 4 is skipped.
                        if (lineRouteInfo.RouteId == fromInfo.RouteId)
                            _qcParams.Locations.Add(new CheckEventsLocation { RouteId = lineRouteInfo.RouteId, FromMeasure = loc.FromMeasure });
                        else if (lineRouteInfo.RouteId == toInfo.RouteId)
                            _qcParams.Locations.Add(new CheckEventsLocation { RouteId = lineRouteInfo.RouteId, ToMeasure = loc.ToMeasure });
                        // endpoint routes are excluded here, because we've added partials above
                        else if (lineRouteInfo.LineOrder.HasValue && lineRouteInfo.LineOrder > fromInfo.LineOrder && lineRouteInfo.LineOrder < toInfo.LineOrder)
                            _qcParams.Locations.Add(new CheckEventsLocation { RouteId = lineRouteInfo.RouteId });
                    }
                }
            }

            // Add all routes for raw line inputs
            foreach (string lineId in _qcParams.LineIds)
            {
                // Every route the cache lists for a raw line id becomes an unbounded location,
                // including routes that have no line order.
                foreach (QcLineRouteInfo lineRouteInfo in _lineInfoManager.GetByLineId(networkLayer.LrsInfo, networkLayer.Network, lineId))
                {
                    _qcParams.Locations.Add(new CheckEventsLocation { RouteId = lineRouteInfo.RouteId });
                }
            }
        }

        /// <summary>
        /// Groups the requested event layers by LRS network key, gives each group its routes (taken
        /// from the locations in the current network or translated into others) and splits each
        /// group's routes into batches of _routeBatchSize.
        /// </summary>
        private List<QcBatchInfo> GetBatches(NetworkLayerInfo networkLayer)
        {
            List<QcBatchInfo> batches = new List<QcBatchInfo>();

            IEnumerable<QcBatchInfo> initialBatches = _qcParams.EventLayerIds.Select(layerId => _context.MapInfo.FindEventLayer(layerId)).GroupBy(eventLayer => LrsLayerUtil.LrsNetworkKey(eventLayer.LrsInfo, eventLayer.ParentNetwork)).Select(grouping => new QcBatchInfo(grouping));
            string networkKey = LrsLayerUtil.LrsNetworkKey(networkLayer.LrsInfo, networkLayer.Network);

            foreach (QcBatchInfo batch in initialBatches)
            {
                List<QcRouteInfo> routeInfoList;

                // For the current network the normalized locations are used unchanged, with null
                // measures meaning an open end of the route.
                if (LrsLayerUtil.LrsNetworkKey(batch.LrsInfo, batch.Network) == networkKey)
                {
                    // If batch is in the current network, just use the locations
                    routeInfoList = _qcParams.Locations.Select(loc => new QcRouteInfo
                    {
                        RouteId = loc.RouteId,
                        FromMeasure = loc.FromMeasure,
                        ToMeasure = loc.ToMeasure
                    }).ToList();
                }
                else
                {
                    // Otherwise, translate our lrms to the new routes
                    routeInfoList = TranslateLrm(networkLayer, batch.LrsInfo.Lrs, batch.Network);

                    // And load up line information for the new routes
                    LoadLineInfoForSecondaryNetwork(batch, routeInfoList);
                }

                // Split routes into multiple batches if there are more than can be reasonably handled in a single query
                if (!routeInfoList.IsEmpty())
                {
                    // A group whose route list comes out empty, for example when translation finds
                    // no overlapping routes, produces no batch, so its layers are never checked.
                    for (int i = 0; i < routeInfoList.Count; i += _routeBatchSize)
                    {
                        // GetRange takes at most 500 routes; for 1200 routes the calls are
                        // (0,500), (500,500) and (1000,200).
                        batches.Add(new QcBatchInfo(batch.EventLayers) { Routes = routeInfoList.GetRange(i, Math.Min(_routeBatchSize, routeInfoList.Count - i)) });
                    }
                }
            }

            return batches;
        }

        /// <summary>
        /// Queries all routes of the batch, and for each M-aware route runs the enabled checks once
        /// per layer and per requested range on that route, appending findings through
        /// AppendResults.
        /// </summary>
        private void RunChecksForBatch(QcBatchInfo batch, IFeatureClass networkFC, List<QcOutputRecord> outputRecords)
        {
            IFields fields = networkFC.Fields;

            // Route ids come from the persisted route id field, the same field used as the key
            // when events and route ranges are looked up in the batch.
            FieldInfo compositeRouteIdFieldInfo = new FieldInfo(batch.Network.PersistedFeatureClassRouteIdFieldName, fields);
            FieldInfo routeNameFieldInfo = new FieldInfo(batch.Network.RouteNameFieldName, fields);
            FieldInfo lineIdFieldInfo = new FieldInfo(batch.Network.LineIdFieldName, fields);
            FieldInfo lineNameFieldInfo = new FieldInfo(batch.Network.LineNameFieldName, fields);

            bool returnGeometry = _qcParams.ReturnGeometry;

            double networkXYTolerance = networkFC.GetXYTolerance();
            double networkMTolerance = networkFC.GetMTolerance();
            // A tolerance from the request overrides the network's M tolerance for the checks
            // themselves, while AppendResults keeps using the network's M tolerance when merging.
            double mTolerance = _qcParams.Tolerance ?? networkMTolerance;

            // 2. Run checks
            using (ComReleaser comReleaser = new ComReleaser())
            {
                // One query covers all route ids of the batch, at most _routeBatchSize of them.
                IFeatureCursor cursor = QueryRoutesByRouteId(networkFC, batch.Network, batch.GetRouteIds());
                comReleaser.ManageLifetime(cursor);

                IFeature feature;
                // ContinueChecks is tested before NextFeature, so reading stops as soon as the
                // output cap is reached.
                while (ContinueChecks(outputRecords) && (feature = cursor.NextFeature()) != null)
                {
                    string compositeRouteId = feature.GetValue(compositeRouteIdFieldInfo).ToNullableString();
                    string compositeRouteName = feature.GetValue(routeNameFieldInfo).ToNullableString();
                    string lineId = feature.GetValue(lineIdFieldInfo).ToNullableString();
                    string lineName = feature.GetValue(lineNameFieldInfo).ToNullableString();

                    IPolyline polyline = feature.Shape as IPolyline;
                    // Routes without geometry or without measures are skipped, so their events
                    // produce no findings.
                    if (!polyline.IsNullOrEmpty() && polyline.IsMAware())
                    {
                        foreach (EventLayerInfo eventLayer in batch.EventLayers)
                        {
                            int eventLayerId = eventLayer.LayerId;
                            bool layerIsLinear = eventLayer.LayerType == esriLRSLayerType.esriLRSLinearEventLayer;
                            bool layerCanSpanRoutes = eventLayer.CanSpanRoutes;

                            List<QcEventSegment> events = batch.GetEventsOnRoute(eventLayerId, compositeRouteId);

                            // A route can appear with several ranges, for example several
                            // locations or several translated parts, and the same event list is
                            // checked against each range.
                            foreach (QcRouteInfo routeInfo in batch.GetRouteInfo(compositeRouteId))
                            {
                                // Out-of-range measures are checked for every layer type, while
                                // overlaps and gaps below apply only to linear layers.
                                if (_qcParams.CheckInvalidMeasures && ContinueChecks(outputRecords))
                                {
                                    IList<QcOutputRecord> invalidMeasures = EventChecks.DetectMeasuresOutOfRange(events, polyline, routeInfo.FromMeasure, routeInfo.ToMeasure, mTolerance, networkXYTolerance, returnGeometry);
                                    PopulateResultInfo(invalidMeasures, layerCanSpanRoutes, eventLayerId, compositeRouteId, compositeRouteName, lineId, lineName);
                                    AppendResults(outputRecords, invalidMeasures, QcCheckType.MeasureNotOnRoute, eventLayer, compositeRouteId, networkMTolerance);
                                }

                                if (_qcParams.CheckOverlaps && layerIsLinear && ContinueChecks(outputRecords))
                                {
                                    IList<QcOutputRecord> overlaps = EventChecks.DetectOverlaps(events, polyline, routeInfo.FromMeasure, routeInfo.ToMeasure, mTolerance, returnGeometry);
                                    PopulateResultInfo(overlaps, layerCanSpanRoutes, eventLayerId, compositeRouteId, compositeRouteName, lineId, lineName);
                                    AppendResults(outputRecords, overlaps, QcCheckType.Overlap, eventLayer, compositeRouteId, networkMTolerance);
                                }

                                if (_qcParams.CheckGaps && layerIsLinear && ContinueChecks(outputRecords))
                                {
                                    IList<QcOutputRecord> gaps = EventChecks.DetectGaps(events, polyline, routeInfo.FromMeasure, routeInfo.ToMeasure, mTolerance, returnGeometry);
                                    PopulateResultInfo(gaps, layerCanSpanRoutes, eventLayerId, compositeRouteId, compositeRouteName, lineId, lineName);
                                    AppendResults(outputRecords, gaps, QcCheckType.Gap, eventLayer, compositeRouteId, networkMTolerance);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stamps layer and route identity onto each finding; for layers that can span routes,
        /// ToRouteId is set to the same route and the line is filled in, which lets AppendResults
        /// match findings across adjacent routes.
        /// </summary>
        private void PopulateResultInfo(IList<QcOutputRecord> records, bool canSpanRoutes, int eventLayerId, string routeId, string routeName, string lineId, string lineName)
        {
            foreach (QcOutputRecord rec in records.Safe())
            {
                rec.EventLayerId = eventLayerId;
                rec.RouteId = routeId;
                rec.RouteName = routeName;

                // ToRouteId equal to RouteId is what the merge step compares against the previous
                // route, and RouteId against the next route.
                if (canSpanRoutes)
                {
                    rec.ToRouteId = routeId;
                    rec.ToRouteName = routeName;
                    rec.LineId = lineId;
                    rec.LineName = lineName;
                }
            }
        }

        /// <summary>
        /// Appends findings to the output, merging a finding with existing ones of the same check
        /// type and layer when they continue each other across adjacent routes of a line, and
        /// finally trims the output to _maxOutputRecords.
        /// </summary>
        private void AppendResults(List<QcOutputRecord> outputRecords, IList<QcOutputRecord> addRecords, QcCheckType checkType, EventLayerInfo eventLayer, string routeId, double networkMTolerance)
        {
            // A null output list or no new findings means nothing to append.
            if (outputRecords == null || addRecords.IsEmpty()) return;

            // Findings on layers that cannot span routes, and out-of-range measure findings, are
            // appended without merging.
            if (!eventLayer.CanSpanRoutes)
            {
                outputRecords.AddRange(addRecords);
            }
            else if (checkType == QcCheckType.MeasureNotOnRoute)
            {
                outputRecords.AddRange(addRecords);
            }
            else
            {
                // The route's line entry supplies MMin, MMax and the line id used to find
                // neighbours; without it or without a line order the findings are appended
                // unmerged.
                QcLineRouteInfo routeInfo = _lineInfoManager.GetByRouteId(eventLayer.LrsInfo, eventLayer.ParentNetwork, routeId);
                if (routeInfo == null || !routeInfo.LineOrder.HasValue)
                {
                    // should never happen
                    outputRecords.AddRange(addRecords);
                }
                else
                {
                    // Get routes adjacent in line
                    List<QcLineRouteInfo> routeInfosInLine = _lineInfoManager.GetByLineId(eventLayer.LrsInfo, eventLayer.ParentNetwork, routeInfo.LineId);
                    QcLineRouteInfo prevRouteInLine = null;
                    QcLineRouteInfo nextRouteInLine = null;
                    // Neighbours are taken by position in the list GetByLineId returns, and only
                    // if they have a line order.
                    for (int i = 0; i < routeInfosInLine.Count; i++)
                    {
                        if (routeInfosInLine[i].RouteId == routeId)
                        {
                            if (i > 0 && routeInfosInLine[i - 1].LineOrder.HasValue)
                                prevRouteInLine = routeInfosInLine[i - 1];

                            if (i < (routeInfosInLine.Count - 1) && routeInfosInLine[i + 1].LineOrder.HasValue)
                                nextRouteInLine = routeInfosInLine[i + 1];

                            break;
                        }
                    }

                    // If there are no adjacent routes, no merging is possible
                    if (prevRouteInLine == null && nextRouteInLine == null)
                    {
                        outputRecords.AddRange(addRecords);
                    }
                    else
                    {
                        // Add records, merging records on adjacent routes that are on the same check type with the same event layer and "meet" one another
                        foreach (QcOutputRecord record in addRecords)
                        {
                            // A finding meets the previous route when it starts at this route's
                            // MMin within the network tolerance; with MMin 0 and tolerance 0.001,
                            // a finding from 0.0005 meets it.
                            bool meetsPrevMeasure = GenericUtils.IsWithinTolerance(record.FromMeasure, routeInfo.MMin, networkMTolerance);
                            bool meetsNextMeasure = GenericUtils.IsWithinTolerance(record.ToMeasure, routeInfo.MMax, networkMTolerance);

                            if (!meetsPrevMeasure && !meetsNextMeasure)
                            {
                                // doesn't meet either side
                                outputRecords.Add(record);
                            }
                            else
                            {
                                int prevIndex = -1;
                                int nextIndex = -1;

                                // The scan ends once both a previous and a next match are found,
                                // so each side merges with the first matching record in output
                                // order.
                                for (int i = 0; i < outputRecords.Count && (prevIndex == -1 || nextIndex == -1); i++)
                                {
                                    QcOutputRecord existingRecord = outputRecords[i];
                                    if (existingRecord.CheckType == record.CheckType && existingRecord.EventLayerId == record.EventLayerId)
                                    {
                                        // continuing from start of previous route
                                        if (meetsPrevMeasure && prevIndex == -1 && prevRouteInLine != null && prevRouteInLine.RouteId == existingRecord.ToRouteId && GenericUtils.IsWithinTolerance(existingRecord.ToMeasure, prevRouteInLine.MMax, networkMTolerance))
                                        {
                                            // Match on the previous route: same check type and
                                            // layer, on that route, ending at its MMax within
                                            // tolerance.
                                            prevIndex = i;
                                        }
                                        // continuing to end of next route
                                        else if (meetsNextMeasure && nextIndex == -1 && nextRouteInLine != null && nextRouteInLine.RouteId == existingRecord.RouteId && GenericUtils.IsWithinTolerance(existingRecord.FromMeasure, nextRouteInLine.MMin, networkMTolerance))
                                        {
                                            // Match on the next route: same check type and layer,
                                            // starting on that route at its MMin within tolerance.
                                            nextIndex = i;
                                        }
                                    }
                                }

                                // With matches on both sides the previous record absorbs the new
                                // finding and then the next record, and the next record is
                                // removed, joining three pieces into one.
                                if (prevIndex != -1 && nextIndex != -1)
                                {
                                    outputRecords[prevIndex].Merge(record);
                                    outputRecords[prevIndex].Merge(outputRecords[nextIndex]);
                                    outputRecords.RemoveAt(nextIndex);
                                }
                                else if (prevIndex != -1)
                                {
                                    // Only a previous match: the existing record grows to cover
                                    // this route's finding and no new entry is added.
                                    outputRecords[prevIndex].Merge(record);
                                }
                                else if (nextIndex != -1)
                                {
                                    // Only a next match: the new finding absorbs the next record
                                    // and takes its slot, keeping the merged result at that
                                    // record's position.
                                    record.Merge(outputRecords[nextIndex]);
                                    outputRecords[nextIndex] = record;
                                }
                                else
                                {
                                    outputRecords.Add(record);
                                }
                            }
                        }
                    }
                }
            }

            // Findings beyond the cap are dropped after merging, since merging can shrink the
            // list.
            if (outputRecords.Count > _maxOutputRecords)
                outputRecords.RemoveRange(_maxOutputRecords, (outputRecords.Count - _maxOutputRecords));
        }

        /// <summary>
        /// A null list counts as having no limit.
        /// </summary>
        private bool ContinueChecks(IList<QcOutputRecord> records)
        {
            return (records == null || records.Count < _maxOutputRecords);
        }

        /// <summary>
        /// Loads events of a single-route layer for the batch routes in one query filtered by route
        /// id and temporal view date; point layers get a segment whose to measure equals its from
        /// measure.
        /// </summary>
        private List<QcEventSegment> LoadSingleRouteEvents(EventLayerInfo eventLayer, ITable eventTable, IList<string> routeIds)
        {
            List<QcEventSegment> events = new List<QcEventSegment>();

            bool layerIsLinear = eventLayer.LayerType == esriLRSLayerType.esriLRSLinearEventLayer;

            IFields eventFields = eventTable.Fields;
            FieldInfo routeIdFieldInfo = new FieldInfo(eventLayer.RouteIdFieldName, eventFields);
            FieldInfo eventIdFieldInfo = new FieldInfo(eventLayer.EventIdFieldName, eventFields);
            FieldInfo fromMeasureFieldInfo = new FieldInfo(eventLayer.FromMeasureFieldName, eventFields);
            FieldInfo toMeasureFieldInfo = new FieldInfo(eventLayer.ToMeasureFieldName, eventFields);

            IQueryFilter filter = new QueryFilterClass();

            bool isStringField = eventFields.IsStringFieldType(eventLayer.RouteIdFieldName);
            // Not chunked, because the route list comes from one batch and is at most
            // _routeBatchSize long.
            filter.WhereClause = routeIds.BuildSqlInClause(eventLayer.RouteIdFieldName, isStringField);
            filter.AppendTemporalFilter(eventLayer.FromDateFieldName, eventLayer.ToDateFieldName, _qcParams.TemporalViewDate, eventTable.GetWorkspace());
            // The to measure field is requested only for linear layers, matching the read below.
            filter.SubFields = $"{eventLayer.RouteIdFieldName},{eventLayer.EventIdFieldName},{eventLayer.FromMeasureFieldName}";
            if (layerIsLinear)
                filter.AddField(eventLayer.ToMeasureFieldName);

            using (ComReleaser comReleaser = new ComReleaser())
            {
                // Recycling cursor: each row's values are copied into locals before the next
                // NextRow call reuses the row.
                ICursor cursor = eventTable.Search(filter, true);
                comReleaser.ManageLifetime(cursor);

                IRow row;
                while ((row = cursor.NextRow()) != null)
                {
                    string routeId = row.GetValue(routeIdFieldInfo).ToNullableString();
                    string eventId = row.GetValue(eventIdFieldInfo).ToNullableString();
                    double fromMeasure = row.GetValue(fromMeasureFieldInfo).ToDouble();
                    double toMeasure = layerIsLinear ? row.GetValue(toMeasureFieldInfo).ToDouble() : fromMeasure;

                    // Events with a NaN or infinite measure are dropped instead of being checked.
                    if (!fromMeasure.IsNaNOrInfinity() && !toMeasure.IsNaNOrInfinity())
                    {
                        GenericUtils.OrderValues(ref fromMeasure, ref toMeasure);
                        events.Add(new QcEventSegment(fromMeasure, toMeasure, eventId, routeId));
                    }
                }
            }

            return events;
        }

        private List<QcEventSegment> LoadEventsSpanningRoutes(EventLayerInfo eventLayer, ITable eventTable, IList<string> batchRouteIds)
        {
            // Object ids are required because the same event can be returned by both the RouteId
            // and the ToRouteId query and is deduplicated by its OID.
            if (!eventTable.HasOID)
                throw new RestException((int)HttpStatusCode.InternalServerError, string.Format(Resources.EventLayerHasNoObjectIdField, eventLayer.LayerId));

            // Get additional route ids related by line, because a single event could spanning multiple routes via from route/to route
            HashSet<string> routeIdsForLookup = new HashSet<string>(batchRouteIds);
            // The lookup set grows to every ordered route on the lines of the batch routes, while
            // this filter set keeps only the batch routes; with batch route B on line A-B-C, an
            // event from A to C is found through A or C and yields only B's full segment here.
            HashSet<string> routeIdSetForFilter = batchRouteIds.ToHashSet();
            foreach (string routeId in batchRouteIds)
            {
                QcLineRouteInfo lineInfo = _lineInfoManager.GetByRouteId(eventLayer.LrsInfo, eventLayer.ParentNetwork, routeId);

                if (lineInfo != null && lineInfo.LineOrder.HasValue)
                {
                    foreach (QcLineRouteInfo lineRouteInfo in _lineInfoManager.GetByLineId(eventLayer.LrsInfo, eventLayer.ParentNetwork, lineInfo.LineId))
                    {
                        if (lineRouteInfo.LineOrder.HasValue)
                            routeIdsForLookup.Add(lineRouteInfo.RouteId);
                    }
                }
            }

            // Line routes added to the lookup set can push the query list far past the batch size,
            // so it is queried in chunks.
            List<string> routeIdsForQuery = routeIdsForLookup.ToList();

            IFields eventFields = eventTable.Fields;
            FieldInfo routeIdFieldInfo = new FieldInfo(eventLayer.RouteIdFieldName, eventFields);
            FieldInfo toRouteIdFieldInfo = new FieldInfo(eventLayer.ToRouteIdFieldName, eventFields);
            FieldInfo eventIdFieldInfo = new FieldInfo(eventLayer.EventIdFieldName, eventFields);
            FieldInfo fromMeasureFieldInfo = new FieldInfo(eventLayer.FromMeasureFieldName, eventFields);
            FieldInfo toMeasureFieldInfo = new FieldInfo(eventLayer.ToMeasureFieldName, eventFields);

            HashSet<int> uniqueOIDs = new HashSet<int>();
            List<QcEventSegment> events = new List<QcEventSegment>();

            for (int i = 0; i < routeIdsForQuery.Count; i += MAX_OUTPUT_RECORDS)
            {
                int endIndex = Math.Min(i + MAX_OUTPUT_RECORDS, routeIdsForQuery.Count);

                foreach (string routeIdFieldName in new[] {eventLayer.RouteIdFieldName, eventLayer.ToRouteIdFieldName})
                {
                    // Each chunk is queried twice, once on the from route field and once on the to
                    // route field, so events that only end on a listed route are found too.
                    IQueryFilter filter = new QueryFilterClass();

                    bool isStringField = eventFields.IsStringFieldType(routeIdFieldName);
                    filter.WhereClause = routeIdsForQuery.BuildSqlInClause(i, endIndex, routeIdFieldName, isStringField);
                    filter.AppendTemporalFilter(eventLayer.FromDateFieldName, eventLayer.ToDateFieldName, _qcParams.TemporalViewDate, eventTable.GetWorkspace());
                    filter.SubFields = string.Join(",", eventTable.OIDFieldName, eventLayer.RouteIdFieldName, eventLayer.ToRouteIdFieldName, eventLayer.EventIdFieldName, eventLayer.FromMeasureFieldName, eventLayer.ToMeasureFieldName);

                    using (ComReleaser comReleaser = new ComReleaser())
                    {
                        ICursor cursor = eventTable.Search(filter, true);
                        comReleaser.ManageLifetime(cursor);

                        IRow row;
                        while ((row = cursor.NextRow()) != null)
                        {
                            // Rows without an OID are skipped, and an OID seen in an earlier query
                            // or chunk is not loaded again.
                            if (!row.HasOID) continue;
                            int oid = row.OID;
                            if (uniqueOIDs.Contains(oid)) continue;
                            uniqueOIDs.Add(oid);

                            string eventRouteId = row.GetValue(routeIdFieldInfo).ToNullableString();
                            string eventToRouteId = row.GetValue(toRouteIdFieldInfo).ToNullableString();
                            string eventId = row.GetValue(eventIdFieldInfo).ToNullableString();
                            double fromMeasure = row.GetValue(fromMeasureFieldInfo).ToDouble();
                            double toMeasure = row.GetValue(toMeasureFieldInfo).ToDouble();

                            if (fromMeasure.IsNaNOrInfinity() || toMeasure.IsNaNOrInfinity()) continue;

                            if (string.IsNullOrEmpty(eventToRouteId))
                                eventToRouteId = eventRouteId;
                            else if (string.IsNullOrEmpty(eventRouteId))
                                eventRouteId = eventToRouteId;

                            // If event lies within the same route, we're done
                            if (eventRouteId == eventToRouteId)
                            {
                                // Events whose from and to route are the same (including those
                                // where one route id was empty and copied from the other) become
                                // one ordered segment on that route.
                                GenericUtils.OrderValues(ref fromMeasure, ref toMeasure);
                                events.Add(new QcEventSegment(fromMeasure, toMeasure, eventId, eventRouteId));
                            }
                            // Otherwise we need to handle spanning routes with knowledge of lines
                            else
                            {
                                QcLineRouteInfo fromInfo = _lineInfoManager.GetByRouteId(eventLayer.LrsInfo, eventLayer.ParentNetwork, eventRouteId);
                                QcLineRouteInfo toInfo = _lineInfoManager.GetByRouteId(eventLayer.LrsInfo, eventLayer.ParentNetwork, eventToRouteId);

                                // Events whose end routes are not both known, not on the same line
                                // or lack a line order are dropped.
                                if (fromInfo == null || toInfo == null || string.IsNullOrEmpty(fromInfo.LineId) || string.IsNullOrEmpty(toInfo.LineId) || (fromInfo.LineId != toInfo.LineId) || !fromInfo.LineOrder.HasValue || !toInfo.LineOrder.HasValue)
                                    continue;

                                // Routes and measures are swapped together so the event runs
                                // forward along the line order.
                                if (fromInfo.LineOrder > toInfo.LineOrder)
                                {
                                    CoreExtensionMethods.Swap(ref fromInfo, ref toInfo);
                                    CoreExtensionMethods.Swap(ref eventRouteId, ref eventToRouteId);
                                    CoreExtensionMethods.Swap(ref fromMeasure, ref toMeasure);
                                }

                                foreach (QcLineRouteInfo lineRouteInfo in _lineInfoManager.GetByLineId(eventLayer.LrsInfo, eventLayer.ParentNetwork, fromInfo.LineId))
                                {
                                    string lineRouteId = lineRouteInfo.RouteId;
                                    if (routeIdSetForFilter.Contains(lineRouteId))
                                    {
                                        // Cut into per-route pieces for batch routes only: the
                                        // start route gets fromMeasure to its MMax, the end route
                                        // gets its MMin to toMeasure and routes strictly between
                                        // get their full MMin to MMax.
                                        if (lineRouteId == fromInfo.RouteId && !lineRouteInfo.MMax.IsNaNOrInfinity())
                                            events.Add(new QcEventSegment(fromMeasure, lineRouteInfo.MMax, eventId, lineRouteId));
                                        else if (lineRouteInfo.RouteId == toInfo.RouteId && !lineRouteInfo.MMin.IsNaNOrInfinity())
                                            events.Add(new QcEventSegment(lineRouteInfo.MMin, toMeasure, eventId, lineRouteId));
                                        else if (lineRouteInfo.LineOrder.HasValue && lineRouteInfo.LineOrder > fromInfo.LineOrder && lineRouteInfo.LineOrder < toInfo.LineOrder &&
                                                 !lineRouteInfo.MMin.IsNaNOrInfinity() && !lineRouteInfo.MMax.IsNaNOrInfinity())
                                            events.Add(new QcEventSegment(lineRouteInfo.MMin, lineRouteInfo.MMax, eventId, lineRouteId));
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
        /// Without a workspace, one is opened for the requested version; the class name is
        /// qualified through the LRS.
        /// </summary>
        private IFeatureClass OpenNetworkFeatureClass(Lrs lrs, Network network, IFeatureWorkspace workspace = null)
        {
            if (workspace == null)
                workspace = LrsLayerUtil.GetVersionedWorkspace(lrs.FeatureWorkspace, _qcParams.GdbVersion);

            return workspace.OpenFeatureClass(lrs.GetFullyQualifiedName(network.PersistedFeatureClassName));
        }

        /// <summary>
        /// Convenience overload that queries the whole id list in one statement.
        /// </summary>
        private IFeatureCursor QueryRoutesByRouteId(IFeatureClass networkFC, Network network, IList<string> routeIds, ISpatialReference outSR = null)
        {
            return QueryRoutesByRouteId(networkFC, network, routeIds, 0, routeIds.Count, outSR);
        }

        private IFeatureCursor QueryRoutesByRouteId(IFeatureClass networkFC, Network network, IList<string> routeIds, int startIndex, int endIndex, ISpatialReference outSR = null)
        {
            return QueryRoutesById(networkFC, network, network.PersistedFeatureClassRouteIdFieldName, routeIds, startIndex, endIndex, outSR);
        }

        /// <summary>
        /// Convenience overload for the whole line id list; QueryRoutesById does the filtering.
        /// </summary>
        private IFeatureCursor QueryRoutesByLineId(IFeatureClass networkFC, Network network, IList<string> lineIds)
        {
            return QueryRoutesByLineId(networkFC, network, lineIds, 0, lineIds.Count);
        }

        private IFeatureCursor QueryRoutesByLineId(IFeatureClass networkFC, Network network, IList<string> lineIds, int startIndex, int endIndex)
        {
            return QueryRoutesById(networkFC, network, network.LineIdFieldName, lineIds, startIndex, endIndex);
        }

        /// <summary>
        /// Builds an IN clause over ids[startIndex, endIndex), adds the temporal filter for the
        /// view date and limits fields to those the loaders read.
        /// </summary>
        private IFeatureCursor QueryRoutesById(IFeatureClass networkFC, Network network, string idFieldName, IList<string> ids, int startIndex, int endIndex, ISpatialReference outSR = null)
        {
            IQueryFilter filter = new QueryFilterClass();

            bool isStringField = networkFC.Fields.IsStringFieldType(idFieldName);
            // Whether the id field is a string type decides how the IN clause values are written.
            filter.WhereClause = ids.BuildSqlInClause(startIndex, endIndex, idFieldName, isStringField);
            filter.AppendTemporalFilter(network.FromDateFieldName, network.ToDateFieldName, _qcParams.TemporalViewDate, networkFC.GetWorkspace());
            filter.SubFields = networkFC.OIDFieldName + "," + networkFC.ShapeFieldName + "," + network.PersistedFeatureClassRouteIdFieldName;
            filter.AddFields(network.RouteNameFieldName, network.LineIdFieldName, network.LineNameFieldName, network.LineOrderFieldName);

            // When an output spatial reference is given, geometries come back projected into it,
            // which TranslateLrm uses to get source routes in the target network's reference.
            if (outSR != null)
                filter.set_OutputSpatialReference(networkFC.ShapeFieldName, outSR);

            return networkFC.Search(filter, true);
        }

        #region TranslateLrm

        /// <summary>
        /// Maps input locations onto routes of another network: each source route, clipped to its
        /// measures, is intersected with target routes, and every intersected part becomes a target
        /// route range with measures read from the target route.
        /// </summary>
        private List<QcRouteInfo> TranslateLrm(NetworkLayerInfo sourceNetworkLayer, Lrs targetLrs, Network targetNetwork)
        {
            List<QcRouteInfo> results = new List<QcRouteInfo>();

            Lrs sourceLrs = sourceNetworkLayer.LrsInfo.Lrs;
            Network sourceNetwork = sourceNetworkLayer.Network;

            IFeatureClass sourceFC = OpenNetworkFeatureClass(sourceLrs, sourceNetwork);
            IFeatureClass targetFC = OpenNetworkFeatureClass(targetLrs, targetNetwork);
            ISpatialReference targetSR = ((IGeoDataset)targetFC).SpatialReference;

            IFields sourceFields = sourceFC.Fields;
            IFields targetFields = targetFC.Fields;

            FieldInfo sourceRouteIdFieldInfo = new FieldInfo(sourceNetworkLayer.CompositeRouteIdFieldName, sourceFields);
            FieldInfo targetRouteIdFieldInfo = new FieldInfo(targetNetwork.PersistedFeatureClassRouteIdFieldName, targetFields);

            // Gotta get the geometry for each route
            List<string> routeIds = _qcParams.Locations.Select(loc => loc.RouteId).ToList();
            // Source routes are queried in chunks of 1000 ids, projected into the target network's
            // spatial reference so intersections run in one reference.
            for (int i = 0; i < routeIds.Count; i += MAX_OUTPUT_RECORDS)
            {
                int endIndex = Math.Min(i + MAX_OUTPUT_RECORDS, routeIds.Count);
                using (ComReleaser comReleaser = new ComReleaser())
                {
                    IFeatureCursor sourceCursor = QueryRoutesByRouteId(sourceFC, sourceNetwork, routeIds, i, endIndex, targetSR);
                    comReleaser.ManageLifetime(sourceCursor);

                    IFeature sourceFeature;
                    while ((sourceFeature = sourceCursor.NextFeature()) != null)
                    {
                        IPolyline routeGeometry = sourceFeature.Shape as IPolyline;
                        IMSegmentation routeCurve = routeGeometry as IMSegmentation;
                        IPolyline searchGeometry = routeGeometry;

                        if (!routeGeometry.IsNullOrEmpty() && routeCurve != null)
                        {
                            string sourceRouteId = sourceFeature.GetValue(sourceRouteIdFieldInfo).ToNullableString();

                            // Get locations that correspond to the current LRM (if they're all null, it's a full-length route, and we can skip this part)
                            List<CheckEventsLocation> sourceLocations = _qcParams.Locations.Where(loc => loc.RouteId == sourceRouteId).ToList();
                            // The search geometry is clipped only when a route has exactly one
                            // location; with several, the whole route is searched and each
                            // location is clipped in the loop below.
                            if (sourceLocations.Count == 1)
                            {
                                double? fromMeasure = sourceLocations[0].FromMeasure;
                                double? toMeasure = sourceLocations[0].ToMeasure;

                                if (fromMeasure.HasValue || toMeasure.HasValue)
                                {
                                    // Open ends fall back to the route's own measure range; on a
                                    // route measured 0 to 50, a location from 10 with no end is
                                    // clipped to 10–50.
                                    double from = fromMeasure ?? routeCurve.MMin;
                                    double to = toMeasure ?? routeCurve.MMax;

                                    IPolyline clip = routeGeometry.GetSubcurveBetweenMs(from, to);
                                    if (!clip.IsNullOrEmpty())
                                        searchGeometry = clip;
                                }
                            }

                            // Query for overlaps with target network (in a temporal view range) and use lineset measures
                            ISpatialFilter filter = new SpatialFilterClass();
                            // The spatial search finds target routes touching the search geometry
                            // within the temporal view date; an empty clip leaves the whole route
                            // as the search geometry.
                            filter.Geometry = searchGeometry;
                            filter.GeometryField = targetFC.ShapeFieldName;
                            filter.SpatialRel = esriSpatialRelEnum.esriSpatialRelIntersects;
                            filter.SearchOrder = esriSearchOrder.esriSearchOrderSpatial;
                            filter.AppendTemporalFilter(targetNetwork.FromDateFieldName, targetNetwork.ToDateFieldName, _qcParams.TemporalViewDate, targetFC.GetWorkspace());
                            filter.SubFields = $"{targetFC.OIDFieldName},{targetFC.ShapeFieldName},{targetNetwork.PersistedFeatureClassRouteIdFieldName}";

                            using (ComReleaser comReleaserInner = new ComReleaser())
                            {
                                IFeatureCursor targetCursor = targetFC.Search(filter, true);
                                comReleaserInner.ManageLifetime(targetCursor);

                                IFeature targetFeature;
                                while ((targetFeature = targetCursor.NextFeature()) != null)
                                {
                                    string targetRouteId = targetFeature.GetValue(targetRouteIdFieldInfo).ToNullableString();
                                    if (string.IsNullOrEmpty(targetRouteId)) continue;

                                    IPolyline targetCurve = targetFeature.Shape as IPolyline;
                                    if (targetCurve.IsNullOrEmpty()) continue;

                                    // Shouldn't need this outer loop, because each returned target route should fully intersect the route geometry or the subcurve
                                    foreach (CheckEventsLocation sourceLocation in sourceLocations)
                                    {
                                        // Each location is clipped again, and a location whose
                                        // clip comes out empty is skipped for this target route.
                                        IGeometry clippedGeometry = routeGeometry;
                                        double? fromMeasure = sourceLocation.FromMeasure;
                                        double? toMeasure = sourceLocation.ToMeasure;

                                        if (fromMeasure.HasValue || toMeasure.HasValue)
                                        {
                                            double from = fromMeasure ?? routeCurve.MMin;
                                            double to = toMeasure ?? routeCurve.MMax;

                                            clippedGeometry = routeGeometry.GetSubcurveBetweenMs(from, to);
                                            if (clippedGeometry.IsNullOrEmpty())
                                                continue;
                                        }

                                        // A one-dimensional intersection keeps only shared linear
                                        // pieces, so target routes that merely cross at a point
                                        // add no range.
                                        IPolyline intersection = ((ITopologicalOperator)targetCurve).Intersect(clippedGeometry, esriGeometryDimension.esriGeometry1Dimension) as IPolyline;
                                        IGeometryCollection intersectParts = intersection as IGeometryCollection;
                                        if (intersectParts != null && !intersection.IsNullOrEmpty())
                                        {
                                            for (int j = 0, partCnt = intersectParts.GeometryCount; j < partCnt; j++)
                                            {
                                                ICurve part = intersectParts.get_Geometry(j) as ICurve;
                                                if (part != null)
                                                {
                                                    // Both ends of each shared part are measured on the
                                                    // target route; a part is dropped if either measure
                                                    // cannot be found.
                                                    double? partFromMeasure = MeasureUtil.GetMeasure(part.FromPoint, targetCurve);
                                                    double? partToMeasure = MeasureUtil.GetMeasure(part.ToPoint, targetCurve);

                                                    if (partFromMeasure.HasValue && partToMeasure.HasValue)
                                                    {
                                                        // Ordered because the target route can be measured
                                                        // in the opposite direction to the source route.
                                                        GenericUtils.OrderValues(ref partFromMeasure, ref partToMeasure);
                                                        results.Add(new QcRouteInfo
                                                        {
                                                            RouteId = targetRouteId,
                                                            FromMeasure = partFromMeasure,
                                                            ToMeasure = partToMeasure
                                                        });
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
            }

            return results;
        }

        #endregion TranslateLrm
    }
}
