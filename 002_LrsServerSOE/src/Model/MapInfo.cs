/*
 * Builds an in-memory model of a map service's layers and standalone tables, sorting each feature
 * layer into one LRS role (network, intersection, calibration point, centerline, redline or event)
 * or, failing all of those, a non-LRS layer. Build walks the map layers in order. For each one it
 * resolves the workspace, gets the LRS definitions for that workspace through a cache shared
 * across the whole build, and lets InspectMapLayer add it to the first list whose builder accepts
 * it. Standalone tables are then added as table infos. Four post-passes must run in a fixed order:
 * LRS infos are deduplicated first, because redline infos are built from the deduplicated list and
 * the parent-network links compare the LrsInfo Ids that deduplication assigns. A layer or table
 * that throws is logged and skipped, and the rest of the build carries on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.SOESupport;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Location;
using ESRI.Solutions.AdvancedLRS.Core;
using ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods;
using ESRI.Solutions.AdvancedLRS.Core.FieldNames;
using ESRI.Solutions.AdvancedLRS.Core.Utils;

namespace ESRI.Solutions.LRSServer.Model
{
    /// <summary>
    /// Provides info about LRS enabled map layers & tables as if the service model
    /// were as a single persisted JSON blob.
    /// </summary>
    internal class MapInfo
    {
        /// <summary>
        /// Build fills these lists and the post-passes consume them. The private setters keep
        /// callers from swapping a list out. The post-passes replace LrsInfos and RedlineInfos
        /// wholesale rather than appending to them.
        /// </summary>
        public IList<NetworkLayerInfo> NetworkLayers { get; private set; }
        public IList<EventLayerInfo> EventLayers { get; private set; }
        public IList<RedlineLayerInfo> RedlineLayers { get; private set; }
        public IList<CenterlineLayerInfo> CenterlineLayers { get; private set; }
        public IList<CalibrationPointLayerInfo> CalibrationPointLayers { get; private set; }
        public IList<IntersectionLayerInfo> IntersectionLayers { get; private set; }
        public IList<NonLrsLayerInfo> NonLrsLayers { get; private set; }
        public IList<ServiceTableInfo> Tables { get; private set; }
        public IList<LrsInfo> LrsInfos { get; private set; }
        public IList<RedlineInfo> RedlineInfos { get; private set; }
        /// <summary>
        /// Taken from the service's default map description. Each layer also records its own
        /// feature class spatial reference separately.
        /// </summary>
        public ISpatialReference MapSpatialReference { get; private set; }

        /// <summary>
        /// Every list starts out empty and non-null, so the Find methods and Build's Add calls
        /// never have to null-check a list.
        /// </summary>
        public MapInfo()
        {
            NetworkLayers = new List<NetworkLayerInfo>();
            EventLayers = new List<EventLayerInfo>();
            RedlineLayers = new List<RedlineLayerInfo>();
            CenterlineLayers = new List<CenterlineLayerInfo>();
            CalibrationPointLayers = new List<CalibrationPointLayerInfo>();
            IntersectionLayers = new List<IntersectionLayerInfo>();
            NonLrsLayers = new List<NonLrsLayerInfo>();
            Tables = new List<ServiceTableInfo>();
            LrsInfos = new List<LrsInfo>();
            RedlineInfos = new List<RedlineInfo>();
        }


        /// <summary>
        /// Linear scan that returns the first network layer with that map layer ID, or null.
        /// InspectMapLayer adds each map layer to at most one list, so a layer ID appears at most
        /// once across these lists.
        /// </summary>
        public NetworkLayerInfo FindNetworkLayer(int layerId)
        {
            return NetworkLayers.FirstOrDefault(layer => layer.LayerId == layerId);
        }

        /// <summary>
        /// Same first-match linear scan as FindNetworkLayer, over event layers.
        /// </summary>
        public EventLayerInfo FindEventLayer(int layerId)
        {
            return EventLayers.FirstOrDefault(layer => layer.LayerId == layerId);
        }

        /// <summary>
        /// Returns the network ID associated with the layer with the given ID number,
        /// or <code>null</code> if no such LRS layer exists with that ID or the given
        /// map layer is not LRS-enabled or the network ID is otherwise unknown.
        /// </summary>
        /// <param name="layerId">The ID number of a map layer</param>
        /// <returns>The network ID of the associated LRS layer, or <code>null</code>
        /// if no such network ID is applicable or known.</returns>
        public int? FindNetworkIdForLayer(int layerId)
        {
            // Network layers are searched before event layers. The network ID comes from the
            // layer's own Network for a network layer and from ParentNetwork for an event layer.
            NetworkLayerInfo networkLayer = FindNetworkLayer(layerId);
            if (networkLayer != null)
                return networkLayer.Network.NetworkId;

            EventLayerInfo eventLayer = FindEventLayer(layerId);
            if (eventLayer != null)
                return eventLayer.ParentNetwork.NetworkId;

            return null;
        }

        /// <summary>
        /// Must be called once on a fully published map server. Layer and table failures are caught
        /// and logged inside the loops, but the cast and server-info calls before the loops are not
        /// guarded, so an exception there propagates out of Build.
        /// </summary>
        public static MapInfo Build(IMapServer3 mapServer, ServerLogger logger)
        {
            var model = new MapInfo();

            string mapName = mapServer.DefaultMapName;
            // Direct cast rather than an as-cast, so a map server that does not implement this
            // interface throws here before any layer is read.
            IMapServerDataAccess mapDataAccess = (IMapServerDataAccess)mapServer;
            IMapServerInfo mapServerInfo = mapServer.GetServerInfo(mapName);
            var layerInfos = mapServerInfo.MapLayerInfos;
            // Read before the layer loop. It does not depend on any layer being readable.
            model.MapSpatialReference = mapServerInfo.DefaultMapDescription.SpatialReference;

            // One cache instance serves every layer in this build. Layers from the same workspace
            // therefore go through the same lookup object instead of a fresh one each time.
            var workspaceLrsCache = new WorkspaceLrsCache();

            for (int i = 0, len = layerInfos.Count; i < len; i++)
            {
                // The try wraps a single layer, so one broken layer costs only its own entry. The
                // index i is included in the log message to identify it.
                try
                {
                    var mapLayerInfo = layerInfos.Element[i];
                    // Anything whose info does not report a feature layer is skipped without
                    // logging.
                    if (!mapLayerInfo.IsFeatureLayer) continue;

                    // The as-cast yields null for data sources that are not feature classes; those
                    // layers are skipped silently.
                    var mapLayer = mapDataAccess.GetDataSource(mapName, mapLayerInfo.ID) as IFeatureClass;
                    if (mapLayer == null) continue;

                    var workspace = mapLayer.GetWorkspace();
                    // For a route event source, the layer's geometry is produced from an event
                    // table located along routes. The LRS lookup therefore uses the workspace of
                    // the route feature class instead of the workspace reported by the event
                    // layer.
                    if (mapLayer is IRouteEventSource) // WFS route events?!
                    {
                        workspace = (mapLayer as IRouteEventSource).RouteLocator.RouteFeatureClass.GetWorkspace();
                    }

                    // The list may hold several LRS definitions. InspectMapLayer tries each one in
                    // turn.
                    IList<Lrs> lrsList = workspaceLrsCache.Lookup(workspace, logger);
                    InspectMapLayer(mapLayerInfo, mapLayer, lrsList, model, logger);
                }
                catch (Exception e)
                {
                    logger.LogMessage(ServerLogger.msgType.error, "LRSServer.Init", 9000, "Unable to access layer properties for layer index " + i + ": " + e.ToString());
                }
            }

            // Standalone tables are only exposed through the newer info interface. Older server
            // info objects simply yield no Tables.
            var mapServerInfo3 = mapServerInfo as IMapServerInfo3;
            if (mapServerInfo3 != null)
            {
                var standaloneTableInfos = mapServerInfo3.StandaloneTableInfos;
                if (standaloneTableInfos != null)
                {
                    // Same per-item try/log/skip pattern as the layer loop, with the failing
                    // table's index in the message.
                    for (int i = 0, len = standaloneTableInfos.Count; i < len; i++)
                    {
                        try
                        {
                            var tableInfo = standaloneTableInfos.Element[i];

                            // Only data sources that cast to ITable are recorded.
                            var mapTable = mapDataAccess.GetDataSource(mapName, tableInfo.ID) as ITable;
                            if (mapTable == null) continue;

                            InspectMapTable(tableInfo, mapTable, model);
                        }
                        catch (Exception e)
                        {
                            logger.LogMessage(ServerLogger.msgType.error, "LRSServer.Init", 9000, "Unable to access table properties for table index " + i + ": " + e.ToString());
                        }
                    }
                }
            }

            // The order matters. CollectRedlineInfos reads LrsInfos, and both Link methods compare
            // LrsInfo.Id values, which are only merged and disambiguated once CollectLrsInfos has
            // run.
            model.CollectLrsInfos();
            model.CollectRedlineInfos(logger);
            model.LinkEventLayersToParentNetwork();
            model.LinkIntersectionLayersToParentNetwork();
            return model;
        }

        /// <summary>
        /// Tries the candidate roles in a fixed order and stops at the first one that adds an
        /// entry. Polylines are tried as network, centerline, redline and then event layers; points
        /// as intersection, calibration point and then event layers. Other shape types, such as
        /// polygons, and layers that match nothing fall through to the non-LRS list. Reordering
        /// these blocks changes which role a layer gets when its feature class name matches more
        /// than one LRS dataset.
        /// </summary>
        private static void InspectMapLayer(IMapLayerInfo layerInfo, IFeatureClass fc, IList<Lrs> lrsList, MapInfo mapInfo, ServerLogger logger)
        {
            string fcName = ((IDataset)fc).Name;
            var fcShapeType = fc.ShapeType;

            // Network layer?
            if (fcShapeType == esriGeometryType.esriGeometryPolyline)
            {
                // Every network of every LRS found for the workspace is checked. The first network
                // whose persisted feature class name matches wins.
                foreach (Lrs lrs in lrsList)
                    foreach (Network network in lrs.Networks)
                    {
                        string networkFcName = network.PersistedFeatureClassName;

                        logger.LogMessage(ServerLogger.msgType.debug, "LRSServer.Init", 9000,
                          "Checking for network layer candidate for layer " + layerInfo.ID + ", layer FC = " + fcName + ", LRS network FC = " + networkFcName);

                        // The match is a case-insensitive comparison of names, optionally with the
                        // LRS user schema prefix; see IsSameDataset.
                        if (IsSameDataset(fcName, networkFcName, lrs.UserSchemaPrefix))
                        {
                            var networkLayer = BuildNetworkLayerInfo(layerInfo, fc, lrs, network, logger);
                            if (networkLayer != null)
                            {
                                mapInfo.NetworkLayers.Add(networkLayer);
                                return; // stop checking other layers to see if they match this one
                            }
                        }
                    }
            }

            // Intersection layer?
            if (fcShapeType == esriGeometryType.esriGeometryPoint)
            {
                foreach (Lrs lrs in lrsList)
                    foreach (Network network in lrs.Networks)
                    {
                        // A single network can own several intersection classes, so each one's
                        // feature class name is compared.
                        foreach (IntersectionClass ic in network.IntersectionClasses)
                        {
                            string intersectionFcName = ic.FeatureClassName;

                            logger.LogMessage(ServerLogger.msgType.debug, "LRSServer.Init", 9000,
                                "Checking for intersection layer candidate for layer " + layerInfo.ID + ", layer FC = " + fcName + ", LRS intersection FC = " + intersectionFcName);

                            if (IsSameDataset(fcName, intersectionFcName, lrs.UserSchemaPrefix))
                            {
                                var intersectionLayer = BuildIntersectionLayerInfo(layerInfo, fc, lrs, network, ic);
                                if (intersectionLayer != null)
                                {
                                    mapInfo.IntersectionLayers.Add(intersectionLayer);
                                    return; // stop checking other layers to see if they match this one
                                }
                            }
                        }
                    }
            }

            // Calibration Point layer?
            if (fcShapeType == esriGeometryType.esriGeometryPoint)
            {
                foreach (Lrs lrs in lrsList)
                {
                    // Each LRS has at most one calibration point feature class, so there is one
                    // comparison per LRS.
                    string calFcName = lrs.CalibrationPointFCName;

                    logger.LogMessage(ServerLogger.msgType.debug, "LRSServer.Init", 9000,
                        "Checking for calibration point layer candidate for layer " + layerInfo.ID + ", layer FC = " + fcName + ", LRS calibration point FC = " + calFcName);

                    if (IsSameDataset(fcName, calFcName, lrs.UserSchemaPrefix))
                    {
                        var calLayer = BuildCalibrationPointLayerInfo(layerInfo, fc, lrs);
                        if (calLayer != null)
                        {
                            mapInfo.CalibrationPointLayers.Add(calLayer);
                            return; // stop checking other layers to see if they match this one
                        }
                    }
                }
            }

            // Centerline layer?
            if (fcShapeType == esriGeometryType.esriGeometryPolyline)
            {
                foreach (Lrs lrs in lrsList)
                {
                    // Centerlines are checked only after network layers, so a polyline that
                    // matches a network is never also listed as a centerline.
                    string clFcName = lrs.CenterlineFCName;

                    logger.LogMessage(ServerLogger.msgType.debug, "LRSServer.Init", 9000,
                        "Checking for centerline layer candidate for layer " + layerInfo.ID + ", layer FC = " + fcName + ", LRS centerline FC = " + clFcName);

                    if (IsSameDataset(fcName, clFcName, lrs.UserSchemaPrefix))
                    {
                        var clLayer = BuildCenterlineLayerInfo(layerInfo, fc, lrs);
                        if (clLayer != null)
                        {
                            mapInfo.CenterlineLayers.Add(clLayer);
                            return; // stop checking other layers to see if they match this one
                        }
                    }
                }
            }

            // Redline layer?
            if (fcShapeType == esriGeometryType.esriGeometryPolyline)
            {
                foreach (Lrs lrs in lrsList)
                {
                    // Redline matching uses the same name comparison against the LRS-level redline
                    // feature class name.
                    string redlineFcName = lrs.RedlineFCName;

                    logger.LogMessage(ServerLogger.msgType.debug, "LRSServer.Init", 9000,
                        "Checking for redline layer candidate for layer " + layerInfo.ID + ", layer FC = " + fcName + ", LRS redline FC = " + redlineFcName);

                    if (IsSameDataset(fcName, redlineFcName, lrs.UserSchemaPrefix))
                    {
                        var redlineLayer = BuildRedlineLayerInfo(layerInfo, fc, lrs);
                        if (redlineLayer != null)
                        {
                            mapInfo.RedlineLayers.Add(redlineLayer);
                            return; // stop checking other layers to see if they match this one
                        }
                    }
                }
            }

            // Event layer?
            if (fcShapeType == esriGeometryType.esriGeometryPoint || fcShapeType == esriGeometryType.esriGeometryPolyline)
            {
                // Name matching is left to CheckAndBuildEventLayerInfo, because featurized events
                // compare feature class names while route event sources compare event table names.
                // A null result just moves on to the next event table.
                foreach (Lrs lrs in lrsList)
                    foreach (Network network in lrs.Networks)
                        foreach (EventTable evtInfo in network.EventTables)
                        {
                            var evtLayer = CheckAndBuildEventLayerInfo(layerInfo, fc, lrs, network, evtInfo, logger);
                            if (evtLayer != null)
                            {
                                mapInfo.EventLayers.Add(evtLayer);
                                return; // stop checking other layers to see if they match this one
                            }
                        }
            }

            // Non-LRS layer?
            NonLrsLayerInfo nonLrsLayer = BuildNonLrsLayerInfo(layerInfo, fc);
            if (nonLrsLayer != null)
            {
                mapInfo.NonLrsLayers.Add(nonLrsLayer);
            }
        }

        /// <summary>
        /// Returns null when the layer is not this event table, when the layer is neither a
        /// featurized event nor a route event source, or when the reference offset type is
        /// unsupported. Otherwise it returns a fully populated event layer. Temporal view date
        /// handling: a route event source's multi-measure properties take precedence, and the
        /// layer's definition expression is consulted only when no date came from them.
        /// </summary>
        private static EventLayerInfo CheckAndBuildEventLayerInfo(IMapLayerInfo mapLayerInfo, IFeatureClass fc, Lrs lrs, Network network, EventTable eventInfo, ServerLogger logger)
        {
            bool isRouteEventSource = false;
            bool isExternal = false;
            DateTime? tvd = null;
            bool tvdIsNow = false;

            // Featurized events store geometry in their own feature class, so the layer's dataset
            // name is compared with the event feature class name.
            if (eventInfo.IsFeaturized)
            {
                string layerFCName = ((IDataset)fc).Name;
                string eventFCName = eventInfo.FeatureClassName;

                logger.LogMessage(ServerLogger.msgType.debug, "LRSServer.Init", 9000,
                    "Checking for event layer candidate for layer " + mapLayerInfo.ID + ", layer FC = " + layerFCName + ", LRS event FC = " + eventFCName);

                if (!IsSameDataset(layerFCName, eventFCName, lrs.UserSchemaPrefix))
                {
                    return null;
                }
            }
            else if (fc is IRouteEventSource)
            {
                var routeFeatureSource = fc as IRouteEventSource;
                var eventTable = routeFeatureSource.EventTable;
                // An event table that is not an IDataset yields an empty name, and IsSameDataset
                // never matches an empty name.
                string layerEventTableName = eventTable is IDataset ? (eventTable as IDataset).Name : "";
                // Both forms of the local table name (flag true and flag false) are tried below; a
                // match on either one accepts the layer.
                string eventTableName = eventInfo.TableName.GetLocalTableName(true);

                logger.LogMessage(ServerLogger.msgType.debug, "LRSServer.Init", 9000,
                    "Checking for event layer candidate for layer " + mapLayerInfo.ID + ", layer event table = " + layerEventTableName + ", LRS event table = " + eventTableName);

                if (!IsSameDataset(layerEventTableName, eventTableName, lrs.UserSchemaPrefix) &&
                    !IsSameDataset(layerEventTableName, eventInfo.TableName.GetLocalTableName(false), lrs.UserSchemaPrefix))
                {
                    return null;
                }

                isRouteEventSource = true;
                // The layer is flagged external whenever the LRS event definition is not local.
                isExternal = !eventInfo.IsLocal;

                var r = routeFeatureSource.EventProperties;
                // Only multi-measure event properties carry a temporal view date. A missing date
                // there is recorded as "view as of now".
                if (r is IRouteMultiMeasureEventProperties)
                {
                    tvd = (r as IRouteMultiMeasureEventProperties).TemporalViewDate;
                    if (!tvd.HasValue) tvdIsNow = true;
                }
            }
            else
            {
                return null;
            }

            // Only events with no reference offset, or station-based events, are supported. Any
            // other type logs a warning and returns null, so the layer can still match a later
            // event table or end up as a non-LRS layer.
            if (eventInfo.ReferenceOffsetType != EventReferenceOffsetType.None && eventInfo.ReferenceOffsetType != EventReferenceOffsetType.Station)
            {
                logger.LogMessage(ServerLogger.msgType.warning, "LRSServer.Init", 9000,
                    "Unable to support reference offset type for event layer ID " + mapLayerInfo.ID);
                return null;
            }

            // Points become point events, and anything else is treated as linear. InspectMapLayer
            // only sends points and polylines here.
            var layerType = fc.ShapeType == esriGeometryType.esriGeometryPoint ?
                esriLRSLayerType.esriLRSPointEventLayer : esriLRSLayerType.esriLRSLinearEventLayer;

            var eventLayer = new EventLayerInfo();
            SetLayerInfoProperties(eventLayer, mapLayerInfo, fc, lrs, layerType);

            // if no TVD property was found, try to parse it out of the definition expression
            // (e.g. "FROMDATE <= date'2015-06-26 21:08:25' AND TODATE > date'2015-06-26 21:08:25'")
            if (!string.IsNullOrEmpty(eventLayer.DefinitionExpression) && (tvd == null))
            {
                try
                {
                    // The CURRENT_TIMESTAMP test is case-insensitive and runs before ParseTVD, so
                    // a "now" expression is never handed to the date parser. A parse failure is
                    // logged and the layer is still built with no temporal view date.
                    if (eventLayer.DefinitionExpression.IndexOf("CURRENT_TIMESTAMP", StringComparison.OrdinalIgnoreCase) != -1)
                        tvdIsNow = true;
                    else tvd = eventLayer.DefinitionExpression.ParseTVD();
                }
                catch (Exception ex)
                {
                    logger.LogMessage(ServerLogger.msgType.warning, "LRSServer.Init", 9000, "Unable to parse temporal view date from definition expression for event layer ID " + mapLayerInfo.ID + ". " + ex.ToString());
                }
            }
            // The event layer is linked to its network here. The link to the network's map layer
            // is made later, by LinkEventLayersToParentNetwork.
            eventLayer.EventTable = eventInfo;
            eventLayer.ParentNetwork = network;
            eventLayer.IsRouteEventSource = isRouteEventSource;
            eventLayer.IsExternal = isExternal;
            eventLayer.TemporalViewDate = tvd;
            eventLayer.TemporalViewDateIsNow = tvdIsNow;
            // A null feature class name is replaced by an empty string before normalization, so
            // non-featurized events get an empty normalized name instead of throwing.
            eventLayer.NormalizedTableName = (eventInfo.FeatureClassName ?? "").GetLocalTableName(true).ToUpperInvariant();
            eventLayer.Subtypes = BuildSubtypeInfo(fc);

            // Configured event field names are passed through Canonicalize on the map layer's
            // field list (LayerFields, set from the map layer info), not on the feature class's
            // fields.
            IFields lyrFields = eventLayer.LayerFields;
            eventLayer.EventIdFieldName = lyrFields.Canonicalize(eventInfo.EventIdFieldName);
            eventLayer.RouteIdFieldName = lyrFields.Canonicalize(eventInfo.RouteIdFieldName);
            eventLayer.RouteNameFieldName = lyrFields.Canonicalize(eventInfo.RouteNameFieldName);
            eventLayer.FromDateFieldName = lyrFields.Canonicalize(eventInfo.FromDateFieldName);
            eventLayer.ToDateFieldName = lyrFields.Canonicalize(eventInfo.ToDateFieldName);
            eventLayer.LocErrorFieldName = lyrFields.Canonicalize(eventInfo.LocErrorFieldName);
            eventLayer.FromMeasureFieldName = lyrFields.Canonicalize(eventInfo.FromMeasureFieldName);
            // Point events have no to-measure, so ToMeasureFieldName is left unset for them.
            if (layerType == esriLRSLayerType.esriLRSLinearEventLayer)
            {
                eventLayer.ToMeasureFieldName = lyrFields.Canonicalize(eventInfo.ToMeasureFieldName);
            }

            // Spanning is allowed only when the event definition allows it and the network
            // supports lines. Example: CanSpanRoutes true on a network without lines gives false,
            // and the to-route fields are left unset.
            eventLayer.CanSpanRoutes = eventInfo.CanSpanRoutes && network.SupportsLines;
            if (eventLayer.CanSpanRoutes)
            {
                eventLayer.ToRouteIdFieldName = lyrFields.Canonicalize(eventInfo.ToRouteIdFieldName);
                eventLayer.ToRouteNameFieldName = lyrFields.Canonicalize(eventInfo.ToRouteNameFieldName);
            }

            // Derived-network fields are resolved only when the event definition stores them with
            // its records; otherwise HasDerivedNetworkFields keeps its default.
            if (eventInfo.StoreFieldsFromDerivedNetworkWithEventRecords)
            {
                eventLayer.HasDerivedNetworkFields = true;
                eventLayer.DerivedRouteIdFieldName = lyrFields.Canonicalize(eventInfo.DerivedRouteIdFieldName);
                eventLayer.DerivedRouteNameFieldName = lyrFields.Canonicalize(eventInfo.DerivedRouteNameFieldName);
                eventLayer.DerivedFromMeasureFieldName = lyrFields.Canonicalize(eventInfo.DerivedFromMeasureFieldName);
                eventLayer.DerivedToMeasureFieldName = lyrFields.Canonicalize(eventInfo.DerivedToMeasureFieldName);
            }


            // Referent fields follow the same pattern. The to-referent fields are resolved only
            // for linear events.
            if (eventInfo.StoreReferentLocationWithEventRecords)
            {
                eventLayer.HasReferentLocation = true;
                eventLayer.ReferentOffsetUnits = eventInfo.ReferentOffsetUnits;
                eventLayer.FromReferentMethodFieldName = lyrFields.Canonicalize(eventInfo.FromReferentMethodFieldName);
                eventLayer.FromReferentLocationFieldName = lyrFields.Canonicalize(eventInfo.FromReferentLocationFieldName);
                eventLayer.FromReferentOffsetFieldName = lyrFields.Canonicalize(eventInfo.FromReferentOffsetFieldName);
                if (layerType == esriLRSLayerType.esriLRSLinearEventLayer)
                {
                    eventLayer.ToReferentMethodFieldName = lyrFields.Canonicalize(eventInfo.ToReferentMethodFieldName);
                    eventLayer.ToReferentLocationFieldName = lyrFields.Canonicalize(eventInfo.ToReferentLocationFieldName);
                    eventLayer.ToReferentOffsetFieldName = lyrFields.Canonicalize(eventInfo.ToReferentOffsetFieldName);
                }
            }

            // Station events are the one supported non-None reference offset type, as filtered
            // above.
            if (eventInfo.ReferenceOffsetType == EventReferenceOffsetType.Station)
            {
                eventLayer.IsStationEvent = true;
                eventLayer.StationUnits = eventInfo.StationUnitOfMeasure;
                eventLayer.AheadStationFieldName = lyrFields.Canonicalize(eventInfo.AheadStationField);
                eventLayer.BackStationFieldName = lyrFields.Canonicalize(eventInfo.BackStationField);
                eventLayer.StationMeasureDirectionFieldName = lyrFields.Canonicalize(eventInfo.StationMeasureIncreaseField);
                // The raw configured decrease values are turned into a parsed form once, here,
                // when the model is built.
                eventLayer.StationMeasureDecreaseValues = eventInfo.StationMeasureDecreaseValues.ParseMeasureDecreaseValues();
            }

            return eventLayer;
        }

        /// <summary>
        /// Unlike event layers, network layers take their temporal view date only from the
        /// definition expression, so there is no tvd null check. A parse failure is logged and
        /// leaves the date unset.
        /// </summary>
        private static NetworkLayerInfo BuildNetworkLayerInfo(IMapLayerInfo mapLayerInfo, IFeatureClass fc, Lrs lrs, Network network, ServerLogger logger)
        {
            var networkLayer = new NetworkLayerInfo();
            SetLayerInfoProperties(networkLayer, mapLayerInfo, fc, lrs, esriLRSLayerType.esriLRSNetworkLayer);

            DateTime? tvd = null;
            bool tvdIsNow = false;
            // if no TVD property was found, try to parse it out of the definition expression
            // (e.g. "FROMDATE <= date'2015-06-26 21:08:25' AND TODATE > date'2015-06-26 21:08:25'")
            if (!string.IsNullOrEmpty(networkLayer.DefinitionExpression))
            {
                try
                {
                    if (networkLayer.DefinitionExpression.IndexOf("CURRENT_TIMESTAMP", StringComparison.OrdinalIgnoreCase) != -1)
                        tvdIsNow = true;
                    else tvd = networkLayer.DefinitionExpression.ParseTVD();
                }
                catch (Exception ex)
                {
                    logger.LogMessage(ServerLogger.msgType.warning, "LRSServer.Init", 9000, "Unable to parse temporal view date from definition expression for network layer ID " + mapLayerInfo.ID + ". " + ex.ToString());
                }
            }
            networkLayer.Network = network;
            networkLayer.TemporalViewDate = tvd;
            networkLayer.TemporalViewDateIsNow = tvdIsNow;
            // True when the network defines any route priority rules.
            networkLayer.HasDominanceRules = !network.RoutePriorityRules.IsEmpty();
            networkLayer.AutoGenerateRouteName = network.AutoGenerateRouteName;

            IFields lyrFields = networkLayer.LayerFields;
            // Defaults to an empty array, so RouteIdFields is never null even when the network
            // lists no route field names.
            var routeIdFields = new string[0];
            if (network.RouteFieldNames != null)
            {
                // Each configured route field is resolved against the map layer's fields, and the
                // order of the network's list is kept.
                routeIdFields = network.RouteFieldNames.Select(@field => lyrFields.Canonicalize(@field.Name)).ToArray();
            }
            networkLayer.RouteIdFields = routeIdFields;
            networkLayer.CompositeRouteIdFieldName = lyrFields.Canonicalize(network.PersistedFeatureClassRouteIdFieldName);
            networkLayer.FromDateFieldName = lyrFields.Canonicalize(network.FromDateFieldName);
            networkLayer.ToDateFieldName = lyrFields.Canonicalize(network.ToDateFieldName);
            networkLayer.RouteNameFieldName = lyrFields.Canonicalize(network.RouteNameFieldName);

            networkLayer.SupportsLines = network.SupportsLines;
            // Line ID, name and order fields are resolved only for networks that support lines.
            if (networkLayer.SupportsLines)
            {
                networkLayer.LineIdFieldName = lyrFields.Canonicalize(network.LineIdFieldName);
                networkLayer.LineNameFieldName = lyrFields.Canonicalize(network.LineNameFieldName);
                networkLayer.LineOrderFieldName = lyrFields.Canonicalize(network.LineOrderFieldName);
            }

            return networkLayer;
        }

        /// <summary>
        /// Resolves the LRS redline field names against the map layer's fields. Unlike most roles,
        /// it also records the layer's dataset name.
        /// </summary>
        private static RedlineLayerInfo BuildRedlineLayerInfo(IMapLayerInfo mapLayerInfo, IFeatureClass fc, Lrs lrs)
        {
            var redlineLayer = new RedlineLayerInfo();
            SetLayerInfoProperties(redlineLayer, mapLayerInfo, fc, lrs, esriLRSLayerType.esriLRSRedlineLayer);

            redlineLayer.FeatureClassName = ((IDataset)fc).Name;

            RedlineFieldNames redlineIdFieldNames = lrs.FieldNames.Redline;

            IFields lyrFields = redlineLayer.LayerFields;
            redlineLayer.RouteIdFieldName = lyrFields.Canonicalize(redlineIdFieldNames.RouteId);
            redlineLayer.RouteNameFieldName = lyrFields.Canonicalize(redlineIdFieldNames.RouteName);
            redlineLayer.FromMeasureFieldName = lyrFields.Canonicalize(redlineIdFieldNames.FromMeasure);
            redlineLayer.ToMeasureFieldName = lyrFields.Canonicalize(redlineIdFieldNames.ToMeasure);
            redlineLayer.EffectiveDateFieldName = lyrFields.Canonicalize(redlineIdFieldNames.EffectiveDate);
            redlineLayer.ActivityTypeFieldName = lyrFields.Canonicalize(redlineIdFieldNames.ActivityType);

            redlineLayer.NetworkFieldName = lyrFields.Canonicalize(redlineIdFieldNames.NetworkId);
            // Fallback used when the configured network field resolves to nothing or is not a
            // field of the layer. It takes the first field whose domain is named dLRSNetworks. If
            // no such field exists, the unresolved value is kept.
            if (string.IsNullOrEmpty(redlineLayer.NetworkFieldName) || lyrFields.FindField(redlineLayer.NetworkFieldName) == -1)
            {
                for (int i = 0, len = lyrFields.FieldCount; i < len; i++)
                {
                    var field = lyrFields.Field[i];
                    if (field.Domain != null && field.Domain.Name == "dLRSNetworks")
                    {
                        redlineLayer.NetworkFieldName = field.Name;
                        break;
                    }
                }
            }

            return redlineLayer;
        }

        /// <summary>
        /// Only the roadway ID field is resolved for centerline layers.
        /// </summary>
        private static CenterlineLayerInfo BuildCenterlineLayerInfo(IMapLayerInfo mapLayerInfo, IFeatureClass fc, Lrs lrs)
        {
            var clLayer = new CenterlineLayerInfo();
            SetLayerInfoProperties(clLayer, mapLayerInfo, fc, lrs, esriLRSLayerType.esriLRSCenterlineLayer);

            var centerlineIdFieldNames = lrs.FieldNames.Centerline;

            IFields lyrFields = clLayer.LayerFields;
            clLayer.CenterlineIdFieldName = lyrFields.Canonicalize(centerlineIdFieldNames.RoadwayId);

            return clLayer;
        }

        /// <summary>
        /// Route, network, date-range and measure fields all come from the LRS calibration point
        /// field names.
        /// </summary>
        private static CalibrationPointLayerInfo BuildCalibrationPointLayerInfo(IMapLayerInfo mapLayerInfo, IFeatureClass fc, Lrs lrs)
        {
            var calLayer = new CalibrationPointLayerInfo();
            SetLayerInfoProperties(calLayer, mapLayerInfo, fc, lrs, esriLRSLayerType.esriLRSCalibrationPointLayer);

            var calFieldNames = lrs.FieldNames.CalibrationPoint;

            IFields lyrFields = calLayer.LayerFields;
            calLayer.RouteIdFieldName = lyrFields.Canonicalize(calFieldNames.RouteId);
            calLayer.NetworkFieldName = lyrFields.Canonicalize(calFieldNames.NetworkId);
            calLayer.FromDateFieldName = lyrFields.Canonicalize(calFieldNames.FromDate);
            calLayer.ToDateFieldName = lyrFields.Canonicalize(calFieldNames.ToDate);
            calLayer.MeasureFieldName = lyrFields.Canonicalize(calFieldNames.Measure);

            return calLayer;
        }

        /// <summary>
        /// The intersection class supplies both the field names and the parent network.
        /// LinkIntersectionLayersToParentNetwork later ties the layer to the network's map layer.
        /// </summary>
        private static IntersectionLayerInfo BuildIntersectionLayerInfo(IMapLayerInfo mapLayerInfo, IFeatureClass fc, Lrs lrs, Network network, IntersectionClass intersectionClass)
        {
            var intLayer = new IntersectionLayerInfo();
            SetLayerInfoProperties(intLayer, mapLayerInfo, fc, lrs, esriLRSLayerType.esriLRSIntersectionLayer);
            intLayer.IntersectionClass = intersectionClass;
            intLayer.ParentNetwork = network;

            var intFieldNames = intersectionClass;
            var intFields = intLayer.LayerFields;

            // The network feature class is fetched only to resolve
            // ParentNetworkDescriptionFieldName. That field belongs to the network, not to the
            // intersection layer's fields.
            var parentNetworkFc = DynamicFeatureClass.GetNetworkFeatureClass(lrs, network, null);
            var networkFields = parentNetworkFc.Fields; // need this for PARENTNETWORKDESCRIPTION

            intLayer.RouteIdFieldName = intFields.Canonicalize(intFieldNames.RouteIdFieldName);
            intLayer.IntersectionIdFieldName = intFields.Canonicalize(intFieldNames.IntersectionIdFieldName);
            intLayer.IntersectionNameFieldName = intFields.Canonicalize(intFieldNames.IntersectionNameFieldName);
            intLayer.FromDateFieldName = intFields.Canonicalize(intFieldNames.FromDateFieldName);
            intLayer.ToDateFieldName = intFields.Canonicalize(intFieldNames.ToDateFieldName);
            intLayer.MeasureFieldName = intFields.Canonicalize(intFieldNames.MeasureFieldName);
            intLayer.ParentNetworkDescriptionFieldName = networkFields.Canonicalize(intFieldNames.ParentNetworkDescriptionFieldName);

            // The name and separator of each intersecting feature class are copied into the
            // layer's list; other properties are not carried over.
            if (!intFieldNames.IntersectingFeatureClassNames.IsEmpty())
                foreach (var iclassProps in intFieldNames.IntersectingFeatureClassNames)
                {
                    var iclass = new IntersectingLayerInfo();
                    iclass.FeatureClassName = iclassProps.FeatureClassName;
                    iclass.NameSeparator = iclassProps.NameSeparator;
                    intLayer.IntersectingLayers.Add(iclass);
                }

            return intLayer;
        }

        /// <summary>
        /// The LRS argument is null, so SetLayerInfoProperties assigns no LrsInfo. This is also why
        /// CollectLrsInfos leaves NonLrsLayers out.
        /// </summary>
        private static NonLrsLayerInfo BuildNonLrsLayerInfo(IMapLayerInfo mapLayerInfo, IFeatureClass fc)
        {
            var nonLrsLayer = new NonLrsLayerInfo();
            SetLayerInfoProperties(nonLrsLayer, mapLayerInfo, fc, null, esriLRSLayerType.esriNonLRSLayer);
            nonLrsLayer.FeatureClassName = ((IDataset)fc).Name;
            return nonLrsLayer;
        }

        /// <summary>
        /// Sets the properties common to every layer role. Each call creates its own LrsInfo, so
        /// layers from one LRS start with separate LrsInfo objects that CollectLrsInfos merges
        /// afterwards.
        /// </summary>
        private static void SetLayerInfoProperties(BaseLayerInfo info, IMapLayerInfo mapLayerInfo, IFeatureClass fc, Lrs lrs, esriLRSLayerType layerType)
        {
            info.LayerId = mapLayerInfo.ID;
            info.LayerName = mapLayerInfo.Name;
            info.LayerDescription = mapLayerInfo.Description;
            info.LayerType = layerType;
            info.LayerFields = mapLayerInfo.Fields;
            // The date format depends on the DBMS of the feature class's workspace; see
            // GetDateFormat.
            info.DateFormat = GetDateFormat(fc.GetWorkspace());

            if (lrs != null)
            {
                info.LrsInfo = new LrsInfo(lrs);
            }

            // The definition expression is available only through IMapTableInfo3. Without it, the
            // property stays unset and the callers skip temporal view date parsing.
            IMapTableInfo3 mapTableInfo3 = mapLayerInfo as IMapTableInfo3;
            if (mapTableInfo3 != null)
            {
                string definitionExpression;
                mapTableInfo3.DefinitionExpression(out definitionExpression);
                info.DefinitionExpression = definitionExpression;
            }

            // Versioning details are read only when the data sits in a versioned workspace and
            // exposes IVersionedObject. VersionName is set only when the data is registered as
            // versioned and has a current version.
            if (fc.GetVersionedWorkspace() != null)
            {
                IVersionedObject versionedObj = fc as IVersionedObject;
                if (versionedObj != null)
                {
                    info.IsDataVersioned = versionedObj.IsRegisteredAsVersioned;
                    if (info.IsDataVersioned && versionedObj.Version != null)
                    {
                        info.VersionName = versionedObj.Version.VersionName;
                    }
                }
            }

            info.SpatialReference = new SpatialReferenceInfo(fc.GetSpatialReference());
        }

        /// <summary>
        /// Adds a table entry whenever BuildTableInfo returns one.
        /// </summary>
        private static void InspectMapTable(IStandaloneTableInfo mapTableInfo, ITable table, MapInfo mapInfo)
        {
            var tableInfo = BuildTableInfo(mapTableInfo, table);
            if (tableInfo != null)
            {
                mapInfo.Tables.Add(tableInfo);
            }
        }

        /// <summary>
        /// Mirrors SetLayerInfoProperties for standalone tables, minus the LRS info, definition
        /// expression and spatial reference.
        /// </summary>
        private static ServiceTableInfo BuildTableInfo(IStandaloneTableInfo mapTableInfo, ITable table)
        {
            var tableInfo = new ServiceTableInfo();
            tableInfo.TableId = mapTableInfo.ID;
            tableInfo.Name = mapTableInfo.Name;
            tableInfo.Description = mapTableInfo.Description;
            tableInfo.Fields = mapTableInfo.Fields;
            tableInfo.DateFormat = GetDateFormat(table.GetWorkspace());

            if (table.GetVersionedWorkspace() != null)
            {
                IVersionedObject versionedObj = table as IVersionedObject;
                if (versionedObj != null)
                {
                    tableInfo.IsDataVersioned = versionedObj.IsRegisteredAsVersioned;
                    if (tableInfo.IsDataVersioned && versionedObj.Version != null)
                    {
                        tableInfo.VersionName = versionedObj.Version.VersionName;
                    }
                }
            }

            return tableInfo;
        }

        /// <summary>
        /// FileGDB maps to the file geodatabase format, and every Oracle variant maps to the Oracle
        /// format. A null workspace is switched on as Unknown, and Unknown or any other DBMS type
        /// gets the standard format.
        /// </summary>
        private static esriLRSDateFormat GetDateFormat(IWorkspace workspace)
        {
            var dateFormat = esriLRSDateFormat.esriLRSDateFormatStandard;
            switch (workspace != null ? workspace.GetDBMSType() : DBMSType.Unknown)
            {
                case DBMSType.FileGDB:
                    dateFormat = esriLRSDateFormat.esriLRSDateFormatFileGDB;
                    break;
                case DBMSType.Oracle:
                case DBMSType.Oracle10Plus:
                case DBMSType.Oracle11Plus:
                case DBMSType.Oracle12Plus:
                    dateFormat = esriLRSDateFormat.esriLRSDateFormatOracle;
                    break;
            }
            return dateFormat;
        }

        /// <summary>
        /// The as-cast passes null when the feature class does not implement ISubtypes. Its fields
        /// are passed alongside.
        /// </summary>
        private static SubtypesInfo BuildSubtypeInfo(IFeatureClass fc)
        {
            return new SubtypesInfo(fc as ISubtypes, fc.Fields);
        }

        /// <summary>
        /// Case-insensitive match on the plain name or on the LRS user schema prefix plus name.
        /// Example: layer "gis.Routes", LRS dataset "routes", prefix "GIS." gives "GIS.routes",
        /// which matches. With an empty prefix, only the first comparison is tried. An empty or
        /// null name on either side is never a match.
        /// </summary>
        private static bool IsSameDataset(string layerDataset, string lrsDataset, string lrsUserSchemaPrefix)
        {
            if (!string.IsNullOrEmpty(layerDataset) && !string.IsNullOrEmpty(lrsDataset))
            {
                if (layerDataset.Equals(lrsDataset, StringComparison.OrdinalIgnoreCase))
                    return true;

                if (!string.IsNullOrEmpty(lrsUserSchemaPrefix) &&
                    layerDataset.Equals(lrsUserSchemaPrefix + lrsDataset, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Pick up the unique LRS infos out of the individual layers.  The same Lrs may
        /// be represented with multiple LrsInfo objects, because complete dataset information
        /// may not be repeated across a variety of LRS layers.  These are consolidated here.
        /// Client code can reference the LrsInfo class free of duplicate references to a single
        /// "entity", although some user field definitions raise this issue, since there can be
        /// differences in those between layers from a single LRS.  For now, the first LRS object
        /// is returned with its user field definition (and perhaps other partial info for consistency).
        /// </summary>
        private void CollectLrsInfos()
        {
            // Groups LrsInfos by LRS GUID. Within a group, an info whose Lrs counts as the same
            // LRS (see IsSameLrs) is replaced on the layer by the one already kept. An info that
            // differs is kept as well, with a suffixed Id.
            IDictionary<Guid, IList<LrsInfo>> lrsIdToInfosMap = new Dictionary<Guid, IList<LrsInfo>>();
            foreach (BaseLayerInfo baseLayerInfo in Enumerable.Cast<BaseLayerInfo>(NetworkLayers)
                .Concat(Enumerable.Cast<BaseLayerInfo>(EventLayers))
                .Concat(Enumerable.Cast<BaseLayerInfo>(RedlineLayers))
                .Concat(Enumerable.Cast<BaseLayerInfo>(CenterlineLayers))
                .Concat(Enumerable.Cast<BaseLayerInfo>(CalibrationPointLayers))
                .Concat(Enumerable.Cast<BaseLayerInfo>(IntersectionLayers)))
            {
                // Only LRS-role lists are walked. Each of their entries was built with an Lrs
                // argument, so LrsInfo is set.
                LrsInfo lrsInfo = baseLayerInfo.LrsInfo;
                var lrsId = lrsInfo.Lrs.LrsId;
                if (lrsIdToInfosMap.ContainsKey(lrsId))
                {
                    bool found = false;
                    var lrsInfos = lrsIdToInfosMap[lrsId];
                    foreach (LrsInfo other in lrsInfos)
                    {
                        // if "same" LRS, already have an external user field def; adjust baseLayerInfo to use the external def and discard internal def
                        if (IsSameLrs(lrsInfo.Lrs, other.Lrs))
                        {
                            // Reassigning the layer's LrsInfo is what lets the Link methods later
                            // match layers by LrsInfo.Id.
                            baseLayerInfo.LrsInfo = other;
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        // distinctly different LRS with same ID; track both with some differentiator in Id property
                        lrsInfo.Id = lrsInfo.Lrs.LrsId.ToString() + "_" + lrsInfos.Count;
                        lrsInfos.Add(lrsInfo);
                    }
                }
                else lrsIdToInfosMap[lrsId] = new List<LrsInfo>() { lrsInfo };
            }

            // Flattens the groups, so every kept LrsInfo appears exactly once.
            LrsInfos = new List<LrsInfo>(lrsIdToInfosMap.Values.SelectMany(info => info));
        }

        /// <summary>
        /// Pick up the unique LRS redline infos out of all LRSs.  This information is
        /// used for quick access to LRS redline data for metadata or data application.
        /// </summary>
        /// <param name="logger"></param>
        private void CollectRedlineInfos(ServerLogger logger)
        {
            // Builds one redline info per deduplicated LrsInfo from the LRS's redline feature
            // class, whether or not any redline layer is in the map. A failure for one LRS is
            // logged and leaves no entry for it.
            IList<RedlineInfo> redlineInfos = new List<RedlineInfo>();
            foreach (LrsInfo lrsInfo in LrsInfos)
            {
                try
                {
                    var lrs = lrsInfo.Lrs;
                    var fc = lrs.RedlineFeatureClass;

                    var redlineInfo = new RedlineInfo();
                    redlineInfo.FeatureClassName = ((IDataset)fc).Name;
                    redlineInfo.LrsInfo = lrsInfo;
                    if (fc.GetVersionedWorkspace() != null)
                    {
                        IVersionedObject versionedObj = fc as IVersionedObject;
                        if (versionedObj != null)
                        {
                            redlineInfo.IsDataVersioned = versionedObj.IsRegisteredAsVersioned;
                            if (redlineInfo.IsDataVersioned && versionedObj.Version != null)
                            {
                                redlineInfo.VersionName = versionedObj.Version.VersionName;
                            }
                        }
                    }

                    var workspace = fc.GetWorkspace();
                    var dbType = workspace != null ? workspace.GetDBMSType() : DBMSType.Unknown;
                    var dateFormat = esriLRSDateFormat.esriLRSDateFormatStandard;
                    // Same DBMS-to-date-format mapping as GetDateFormat, applied to the redline
                    // feature class's workspace.
                    switch (dbType)
                    {
                        case DBMSType.FileGDB:
                            dateFormat = esriLRSDateFormat.esriLRSDateFormatFileGDB;
                            break;
                        case DBMSType.Oracle:
                        case DBMSType.Oracle10Plus:
                        case DBMSType.Oracle11Plus:
                        case DBMSType.Oracle12Plus:
                            dateFormat = esriLRSDateFormat.esriLRSDateFormatOracle;
                            break;
                    }
                    redlineInfo.DateFormat = dateFormat;

                    redlineInfo.SpatialReference = new SpatialReferenceInfo(fc.GetSpatialReference());

                    // Fields come straight from the feature class rather than from a map layer, so
                    // Canonicalize resolves against the stored schema.
                    redlineInfo.Fields = fc.Fields;
                    RedlineFieldNames redlineIdFieldNames = lrs.FieldNames.Redline;

                    IFields lyrFields = redlineInfo.Fields;
                    redlineInfo.RouteIdFieldName = lyrFields.Canonicalize(redlineIdFieldNames.RouteId);
                    redlineInfo.RouteNameFieldName = lyrFields.Canonicalize(redlineIdFieldNames.RouteName);
                    redlineInfo.FromMeasureFieldName = lyrFields.Canonicalize(redlineIdFieldNames.FromMeasure);
                    redlineInfo.ToMeasureFieldName = lyrFields.Canonicalize(redlineIdFieldNames.ToMeasure);
                    redlineInfo.EffectiveDateFieldName = lyrFields.Canonicalize(redlineIdFieldNames.EffectiveDate);
                    redlineInfo.ActivityTypeFieldName = lyrFields.Canonicalize(redlineIdFieldNames.ActivityType);

                    redlineInfo.NetworkFieldName = lyrFields.Canonicalize(redlineIdFieldNames.NetworkId);
                    // Same dLRSNetworks domain fallback as in BuildRedlineLayerInfo, for when the
                    // configured network field is missing.
                    if (string.IsNullOrEmpty(redlineInfo.NetworkFieldName) || lyrFields.FindField(redlineInfo.NetworkFieldName) == -1)
                    {
                        for (int i = 0, len = lyrFields.FieldCount; i < len; i++)
                        {
                            var field = lyrFields.Field[i];
                            if (field.Domain != null && field.Domain.Name == "dLRSNetworks")
                            {
                                redlineInfo.NetworkFieldName = field.Name;
                                break;
                            }
                        }
                    }

                    redlineInfos.Add(redlineInfo);
                }
                catch (Exception e)
                {
                    logger.LogMessage(ServerLogger.msgType.error, "LRSServer.Init", 9000, "Unable to access redline feature class properties for LRS '" + lrsInfo.Lrs.Name + "': " + e.ToString());
                }
            }
            // Replaced in full, so calling this again rebuilds the list from the current LrsInfos
            // instead of appending.
            RedlineInfos = redlineInfos;
        }

        private static bool IsSameLrs(Lrs lrsA, Lrs lrsB)
        {
            // Is the LRS exactly the same LRS entity?  In many cases, not necessarily, since
            // the LRS may actually differ between layers.  We consider such cases distinct
            // LRS entities by this definition, although the services may or may not intend such
            // an interpretation.

            if (lrsA.LrsId != lrsB.LrsId)
                return false;

            // Two infos with the same LRS GUID count as one LRS only when their feature workspaces
            // are the same workspace as well.
            IWorkspace fwsA = lrsA.FeatureWorkspace as IWorkspace;
            IWorkspace fwsB = lrsB.FeatureWorkspace as IWorkspace;
            if (!fwsA.IsSameWorkspace(fwsB))
                return false;

            return true;        
        }

        /// <summary>
        /// Each event layer is linked to the first network layer with the same LrsInfo.Id and
        /// network ID, and the network layer records the event layer as a child. Event layers whose
        /// network has no layer in the map keep ParentNetworkLayer unset.
        /// </summary>
        private void LinkEventLayersToParentNetwork()
        {
            foreach (var eventLayer in EventLayers)
            {
                // When two map layers show the same network of the same LRS, the one earlier in
                // map layer order becomes the parent.
                var parentNetworkLayer = NetworkLayers.FirstOrDefault(network => network.LrsInfo.Id == eventLayer.LrsInfo.Id && network.Network.NetworkId == eventLayer.ParentNetwork.NetworkId);
                if (parentNetworkLayer != null)
                {
                    eventLayer.ParentNetworkLayer = parentNetworkLayer;
                    parentNetworkLayer.ChildEventLayers.Add(eventLayer);
                }
            }
        }

        /// <summary>
        /// Links intersection layers by the same LrsInfo.Id and network ID rule, with the same
        /// first-match and two-way behaviour as for event layers.
        /// </summary>
        private void LinkIntersectionLayersToParentNetwork()
        {
            foreach (var intLayer in IntersectionLayers)
            {
                var parentNetworkLayer = NetworkLayers.FirstOrDefault(network => network.LrsInfo.Id == intLayer.LrsInfo.Id && network.Network.NetworkId == intLayer.ParentNetwork.NetworkId);
                if (parentNetworkLayer != null)
                {
                    intLayer.ParentNetworkLayer = parentNetworkLayer;
                    parentNetworkLayer.ChildIntersectionLayers.Add(intLayer);
                }
            }
        }
    }

}
