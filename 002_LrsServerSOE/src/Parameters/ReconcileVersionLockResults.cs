/*
 * Gathers both halves of a reconcile-version lock operation, the acquire outcome and the release
 * outcome, and writes them into one JSON object. The fields match those of AcquireLocksResults and
 * ReleaseLocksResults combined, without the unavailable-for-transfer list.
 */
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.SOESupport;
using ESRI.ArcGIS.Geodatabase;
using ESRI.Solutions.LRSServer.Utils;
using ESRI.Solutions.AdvancedLRS.Core.Utils;

namespace ESRI.Solutions.LRSServer.Parameters
{
    internal class ReconcileVersionLockResults
    {
        public esriLockAcquireStatus AcquireStatus;
        public esriLockReleaseStatus ReleaseStatus;
        public readonly List<BasicLockInfo> AcquiredLocks = new List<BasicLockInfo>();
        /// <summary>
        /// This is a hash set, so each lock is reported once per ObjectId. Entries with ObjectId -1
        /// are the exception: they never compare equal, so all of them are kept.
        /// </summary>
        public readonly ICollection<DetailedLockInfo> UnavailableLocks = new HashSet<DetailedLockInfo>();
        public readonly List<ReleasedLockInfo> ReleasedLocks = new List<ReleasedLockInfo>();

        public JsonObject ToJson()
        {
            JsonObject retVal = new JsonObject();
            retVal.AddString("acquireStatus", this.AcquireStatus.ToString());
            retVal.AddArray("acquiredLocks", this.AcquiredLocks.Select(item => item.ToJson()).ToArray());
            retVal.AddArray("unavailableLocks", this.UnavailableLocks.Select(item => item.ToJson()).ToArray());
            retVal.AddString("releaseStatus", this.ReleaseStatus.ToString());
            retVal.AddArray("releasedLocks", this.ReleasedLocks.Select(item => item.ToJson()).ToArray());
            return retVal;
        }
    }
}
