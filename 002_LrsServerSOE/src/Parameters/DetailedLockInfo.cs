/*
 * Wraps a RouteLock with its network name and an optional layer id, so a lock held elsewhere can
 * be reported as JSON. Identity rests on the lock's ObjectId alone. Two wrappers around the same
 * stored lock are therefore equal even when their layer ids differ.
 */
using ESRI.ArcGIS.SOESupport;
using ESRI.ArcGIS.Geodatabase;
using ESRI.Solutions.LRSServer.Utils;
using ESRI.Solutions.AdvancedLRS.Core;

namespace ESRI.Solutions.LRSServer.Parameters
{
    internal class DetailedLockInfo : System.IEquatable<DetailedLockInfo>
    {
        private RouteLock Lock;
        private string NetworkName;
        private int? LayerId;

        public DetailedLockInfo(RouteLock rlock, string networkName, int? layerId)
        {
            // Null is refused because ToJson, Equals and GetHashCode all dereference the lock.
            if (rlock == null)
                throw new System.ArgumentNullException(nameof(rlock));

            this.Lock = rlock;
            this.NetworkName = networkName;
            this.LayerId = layerId;
        }

        public JsonObject ToJson()
        {
            JsonObject retVal = new JsonObject();
            retVal.AddString("routeId", Lock.RouteId);
            JsonUtil.AddLongEx(retVal, "layerId", LayerId);
            retVal.AddLong("lrsNetworkId", Lock.NetworkId);
            retVal.AddString("lrsNetworkName", this.NetworkName);
            retVal.AddString("user", Lock.LockUser);
            retVal.AddString("versionName", Lock.LockVersion);
            JsonUtil.AddDateEx(retVal, "lockDate", Lock.LockDateTime);
            return retVal;
        }

        public bool Equals(DetailedLockInfo other)
        {
            // An ObjectId of -1 never matches, not even on the same instance. In a hash set, every
            // such entry is therefore kept separately.
            return other != null && this.Lock.ObjectId != -1 && other.Lock.ObjectId == this.Lock.ObjectId;
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as DetailedLockInfo);
        }

        public override int GetHashCode()
        {
            return this.Lock.ObjectId.GetHashCode();
        }
    }

}
