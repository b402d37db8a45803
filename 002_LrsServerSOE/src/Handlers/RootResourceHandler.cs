/*
 * Builds the service's root JSON: the version and capabilities, summaries of every layer
 * collection and of the tables, full details of each LRS, and redline infos when the map has no
 * redline layers.
 */
using System.Linq;

using ESRI.ArcGIS.SOESupport;

namespace ESRI.Solutions.LRSServer.Handlers
{
    internal class RootResourceHandler : BaseLayerHandler, ILrsRestHandler
    {
        public object HandleRequest(LrsRestContext context)
        {
            JsonObject jsonObject = new JsonObject();

            jsonObject.AddDouble("currentVersion", 10.81);
            jsonObject.AddString("capabilities", context.Capabilities);

            // Summaries are used here, while the individual layer endpoints return full details.
            AddLayerSummaries(jsonObject, "networkLayers", context.MapInfo.NetworkLayers);
            AddLayerSummaries(jsonObject, "eventLayers", context.MapInfo.EventLayers);
            AddLayerSummaries(jsonObject, "redlineLayers", context.MapInfo.RedlineLayers);
            AddLayerSummaries(jsonObject, "centerlineLayers", context.MapInfo.CenterlineLayers);
            AddLayerSummaries(jsonObject, "calibrationPointLayers", context.MapInfo.CalibrationPointLayers);
            AddLayerSummaries(jsonObject, "intersectionLayers", context.MapInfo.IntersectionLayers);
            AddLayerSummaries(jsonObject, "nonLRSLayers", context.MapInfo.NonLrsLayers);
            AddTableSummaries(jsonObject, "tables", context.MapInfo.Tables);

            jsonObject.AddArray("lrs", context.MapInfo.LrsInfos.Select(info => info.ToDetailJson()).ToArray());

            // The redlineInfos key is omitted entirely when any redline layer exists.
            if (context.MapInfo.RedlineLayers.Count == 0)
            {
                jsonObject.AddArray("redlineInfos", context.MapInfo.RedlineInfos.Select(info => info.ToDetailJson()).ToArray());
            }
            return jsonObject;
        }
    }
}
