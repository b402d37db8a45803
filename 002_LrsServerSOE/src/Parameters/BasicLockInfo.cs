/*
 * Holds the route and layer that identify a lock, together with their JSON forms. BasicLockInfo
 * compares by RouteId and LayerId so it can serve as a hash-set element. ReleasedLockInfo copies
 * those two values to report a released lock, and its layer id is nullable.
 */
using ESRI.ArcGIS.SOESupport;
using ESRI.Solutions.LRSServer.Utils;

namespace ESRI.Solutions.LRSServer.Parameters
{
    internal class BasicLockInfo : System.IEquatable<BasicLockInfo>
    {
        public string RouteId;
        /// <summary>
        /// Stays -1 until a caller assigns a layer.
        /// </summary>
        public int LayerId = -1;

        public JsonObject ToJson()
        {
            JsonObject retVal = new JsonObject();
            retVal.AddString("routeId", RouteId);
            retVal.AddLong("layerId", LayerId);
            return retVal;
        }

        public bool Equals(BasicLockInfo other)
        {
            return other != null && other.RouteId == this.RouteId && other.LayerId == this.LayerId;
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as BasicLockInfo);
        }

        public override int GetHashCode()
        {
            // Both fields feed the hash, so instances that are equal hash alike. A null RouteId
            // adds nothing: LayerId 3 with RouteId null hashes to 3.GetHashCode(), which is 3.
            int retVal = this.LayerId.GetHashCode();
            if (RouteId != null)
                retVal ^= RouteId.GetHashCode();
            return retVal;
        }
    }

    /// <summary>
    /// Basic holder class for lock release results as used by ReconcileVersionLockResults.
    /// </summary>
    internal class ReleasedLockInfo
    {
        public string RouteId;
        /// <summary>
        /// This is nullable, unlike BasicLockInfo.LayerId, so a released lock need not name a
        /// layer. The parameterless constructor leaves it null.
        /// </summary>
        public int? LayerId;

        public ReleasedLockInfo() { }

        public ReleasedLockInfo(BasicLockInfo info)
        {
            this.RouteId = info.RouteId;
            this.LayerId = info.LayerId;
        }

        public JsonObject ToJson()
        {
            JsonObject retVal = new JsonObject();
            retVal.AddString("routeId", RouteId);
            JsonUtil.AddLongEx(retVal, "layerId", LayerId);
            return retVal;
        }
    }

}
