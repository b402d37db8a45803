/*
 * Carries the locks to acquire and release for a reconcile-version request. It also holds an
 * all-or-none flag that defaults to true and a marker for a release list that was explicitly null.
 */
using System.Collections.Generic;
using ESRI.ArcGIS.Geodatabase;
using ESRI.Solutions.LRSServer.Utils;
using ESRI.Solutions.AdvancedLRS.Core.Utils;

namespace ESRI.Solutions.LRSServer.Parameters
{
    internal class ReconcileVersionLockRequest
    {
        public ICollection<BasicLockInfo> AcquireLocks;
        public ICollection<BasicLockInfo> ReleaseLocks;
        public bool AllOrNone = true;
        public bool IsReleaseLocksExplicitlyNull;
    }
}
