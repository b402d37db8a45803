/*
 * Collects the outcome of a lock acquisition request and turns it into the JSON object of the REST
 * response. Callers set the status and fill the three collections, then call ToJson once. The two
 * hash sets drop duplicates through the equality defined on their element types.
 */
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.SOESupport;
using ESRI.ArcGIS.Geodatabase;
using ESRI.Solutions.LRSServer.Utils;
using ESRI.Solutions.AdvancedLRS.Core.Utils;

namespace ESRI.Solutions.LRSServer.Parameters
{
    internal class AcquireLocksResults
    {
        public esriLockAcquireStatus AcquireStatus;
        public readonly List<BasicLockInfo> AcquiredLocks = new List<BasicLockInfo>();
        /// <summary>
        /// This is a hash set, so a lock found twice with the same ObjectId is reported once.
        /// DetailedLockInfo never treats ObjectId -1 as equal, so each such entry is kept.
        /// </summary>
        public readonly ICollection<DetailedLockInfo> UnavailableLocks = new HashSet<DetailedLockInfo>();
        public readonly ICollection<BasicLockInfo> UnavailableLocksForTransfer = new HashSet<BasicLockInfo>();

        public JsonObject ToJson()
        {
            JsonObject retVal = new JsonObject();
            // The status enum is written by its name through ToString, not by its numeric value.
            retVal.AddString("acquireStatus", this.AcquireStatus.ToString());
            retVal.AddArray("acquiredLocks", this.AcquiredLocks.Select(item => item.ToJson()).ToArray());
            retVal.AddArray("unavailableLocks", this.UnavailableLocks.Select(item => item.ToJson()).ToArray());
            retVal.AddArray("unavailableLocksForTransfer", this.UnavailableLocksForTransfer.Select(item => item.ToJson()).ToArray());
            return retVal;
        }
    }
}
