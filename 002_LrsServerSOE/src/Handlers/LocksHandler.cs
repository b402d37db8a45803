/*
 * Returns lock information for every LRS in the map service as a JSON object whose "lrs" array
 * holds one entry per LrsInfo, each built by its ToLockInfoJson.
 */
using System.Linq;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.SOESupport;
using ESRI.Solutions.AdvancedLRS.Core.Cache;
using ESRI.Solutions.LRSServer.Model;
using LogManager = NLog.LogManager;

namespace ESRI.Solutions.LRSServer.Handlers
{
    internal class LocksHandler : ILrsRestHandler
    {
        public object HandleRequest(LrsRestContext context)
        {
            JsonObject response = new JsonObject();
            response.AddArray("lrs", (from lrs in context.MapInfo.LrsInfos select lrs.ToLockInfoJson()).ToArray());
            return response;
        }
    }
}
