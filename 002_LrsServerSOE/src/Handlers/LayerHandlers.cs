/*
 * Serializes the map's layer and table collections into JSON for the layer endpoints.
 * BaseLayerHandler holds helpers that emit summary or detail arrays, plus FormatLayer and
 * FormatTable, which answer either with a whole collection or with one member picked by an index
 * parsed from the request. Each derived handler binds one MapInfo collection to its collection
 * name, which serves both as the JSON key and as the name passed to ParseLayerIndex.
 * AllLayersHandler emits every collection at once, and TablesHandler matches on TableId instead of
 * LayerId.
 */
using System.Collections.Generic;
using System.Linq;

using ESRI.ArcGIS.SOESupport;

using ESRI.Solutions.LRSServer.Model;
using ESRI.Solutions.LRSServer.Properties;

namespace ESRI.Solutions.LRSServer.Handlers
{
    internal class BaseLayerHandler
    {
        /// <summary>
        /// Summary arrays are used by the root resource; detail arrays are used by the handlers in
        /// this file.
        /// </summary>
        protected void AddLayerSummaries<T>(JsonObject result, string collectionName, IEnumerable<T> layerInfos) where T : BaseLayerInfo
        {
            result.AddArray(collectionName, layerInfos.Select(info => info.ToSummaryJson()).ToArray());
        }

        protected void AddTableSummaries(JsonObject result, string collectionName, IEnumerable<ServiceTableInfo> tableInfos)
        {
            result.AddArray(collectionName, tableInfos.Select(info => info.ToSummaryJson()).ToArray());
        }

        protected void AddLayerDetails<T>(JsonObject result, string collectionName, IEnumerable<T> layerInfos) where T : BaseLayerInfo
        {
            result.AddArray(collectionName, layerInfos.Select(info => info.ToDetailJson()).ToArray());
        }

        protected void AddTableDetails(JsonObject result, string collectionName, IEnumerable<ServiceTableInfo> tableInfos)
        {
            result.AddArray(collectionName, tableInfos.Select(info => info.ToDetailJson()).ToArray());
        }

        /// <summary>
        /// When no index is parsed, the response is an object whose collectionName key holds every
        /// member's details. When an index is parsed, only the matching member's detail JSON is
        /// returned. An unknown index returns a 400 error object instead of throwing; for example,
        /// index 3 against layers 1 and 2 yields LayerNotFound.
        /// </summary>
        protected object FormatLayer<T>(LrsRestContext context, string collectionName, IEnumerable<T> layerInfos)
            where T : BaseLayerInfo
        {
            int? layerId = context.ParseLayerIndex(collectionName);
            if (!layerId.HasValue)
            {
                JsonObject result = new JsonObject();
                AddLayerDetails(result, collectionName, layerInfos);
                return result;
            }

            // If several layers share the id, the first one in collection order is returned.
            BaseLayerInfo layerInfo = layerInfos.FirstOrDefault(layer => layer.LayerId == layerId.Value);
            if (layerInfo == null)
            {
                return JsonBuilder.BuildErrorObject(400, Resources.LayerNotFound);
            }
            return layerInfo.ToDetailJson();
        }

        /// <summary>
        /// Works like FormatLayer but matches on TableId, and answers an unknown id with the same
        /// LayerNotFound message.
        /// </summary>
        protected object FormatTable(LrsRestContext context, string collectionName, IEnumerable<ServiceTableInfo> tableInfos)
        {
            int? tableId = context.ParseLayerIndex(collectionName);
            if (!tableId.HasValue)
            {
                JsonObject result = new JsonObject();
                AddTableDetails(result, collectionName, tableInfos);
                return result;
            }

            ServiceTableInfo layerInfo = tableInfos.FirstOrDefault(table => table.TableId == tableId.Value);
            if (layerInfo == null)
            {
                return JsonBuilder.BuildErrorObject(400, Resources.LayerNotFound);
            }
            return layerInfo.ToDetailJson();
        }
    }

    /// <summary>
    /// Ignores any index and writes every collection; an empty collection still appears as an empty
    /// array under its key.
    /// </summary>
    internal class AllLayersHandler : BaseLayerHandler, ILrsRestHandler
    {
        public object HandleRequest(LrsRestContext context)
        {
            JsonObject jsonObject = new JsonObject();

            AddLayerDetails(jsonObject, "networkLayers", context.MapInfo.NetworkLayers);
            AddLayerDetails(jsonObject, "eventLayers", context.MapInfo.EventLayers);
            AddLayerDetails(jsonObject, "redlineLayers", context.MapInfo.RedlineLayers);
            AddLayerDetails(jsonObject, "centerlineLayers", context.MapInfo.CenterlineLayers);
            AddLayerDetails(jsonObject, "calibrationPointLayers", context.MapInfo.CalibrationPointLayers);
            AddLayerDetails(jsonObject, "intersectionLayers", context.MapInfo.IntersectionLayers);
            AddLayerDetails(jsonObject, "nonLRSLayers", context.MapInfo.NonLrsLayers);
            AddTableDetails(jsonObject, "tables", context.MapInfo.Tables);

            return jsonObject;
        }
    }

    /// <summary>
    /// This handler and the following ones differ only in the collection name and MapInfo list they
    /// pass to FormatLayer.
    /// </summary>
    internal class NetworkLayersHandler : BaseLayerHandler, ILrsRestHandler
    {
        public object HandleRequest(LrsRestContext context)
        {
            return FormatLayer(context, "networkLayers", context.MapInfo.NetworkLayers);
        }
    }

    internal class EventLayersHandler : BaseLayerHandler, ILrsRestHandler
    {
        public object HandleRequest(LrsRestContext context)
        {
            return FormatLayer(context, "eventLayers", context.MapInfo.EventLayers);
        }
    }

    internal class RedlineLayersHandler : BaseLayerHandler, ILrsRestHandler
    {
        public object HandleRequest(LrsRestContext context)
        {
            return FormatLayer(context, "redlineLayers", context.MapInfo.RedlineLayers);
        }
    }

    internal class CenterlineLayersHandler : BaseLayerHandler, ILrsRestHandler
    {
        public object HandleRequest(LrsRestContext context)
        {
            return FormatLayer(context, "centerlineLayers", context.MapInfo.CenterlineLayers);
        }
    }

    internal class CalibrationPointLayersHandler : BaseLayerHandler, ILrsRestHandler
    {
        public object HandleRequest(LrsRestContext context)
        {
            return FormatLayer(context, "calibrationPointLayers", context.MapInfo.CalibrationPointLayers);
        }
    }

    internal class IntersectionLayersHandler : BaseLayerHandler, ILrsRestHandler
    {
        public object HandleRequest(LrsRestContext context)
        {
            return FormatLayer(context, "intersectionLayers", context.MapInfo.IntersectionLayers);
        }
    }

    internal class NonLrsLayersHandler : BaseLayerHandler, ILrsRestHandler
    {
        public object HandleRequest(LrsRestContext context)
        {
            return FormatLayer(context, "nonLRSLayers", context.MapInfo.NonLrsLayers);
        }
    }

    /// <summary>
    /// Uses FormatTable because tables are identified by TableId rather than LayerId.
    /// </summary>
    internal class TablesHandler : BaseLayerHandler, ILrsRestHandler
    {
        public object HandleRequest(LrsRestContext context)
        {
            return FormatTable(context, "tables", context.MapInfo.Tables);
        }
    }
}
