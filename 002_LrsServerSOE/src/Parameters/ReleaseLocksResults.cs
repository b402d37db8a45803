/*
 * Records which locks a release request freed and the overall release status. Both are written to
 * JSON, with the status given by its enum name.
 */
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.SOESupport;
using ESRI.Solutions.LRSServer.Utils;

namespace ESRI.Solutions.LRSServer.Parameters
{
    internal class ReleaseLocksResults
    {
        public readonly List<ReleasedLockInfo> ReleasedLocks = new List<ReleasedLockInfo>();
        public esriLockReleaseStatus ReleaseStatus;

        public JsonObject ToJson()
        {
            JsonObject retVal = new JsonObject();
            retVal.AddString("releaseStatus", this.ReleaseStatus.ToString());
            retVal.AddArray("releasedLocks", this.ReleasedLocks.Select(item => item.ToJson()).ToArray());
            return retVal;
        }
    }
}
