using ESRI.ArcGIS.Geodatabase;
using ESRI.Solutions.LRSServer.Model;
using ESRI.Solutions.LRSServer.Parameters;
using NLog;

namespace ESRI.Solutions.LRSServer.Utils
{
    /// <summary>
    /// Acquire lock status.
    /// </summary>
    internal enum esriLockAcquireStatus
    {
        /// <summary>Success. </summary>
        esriSuccess,

        /// <summary>Reconcile required.</summary>
        esriReconcileRequired,

        /// <summary>Wrong reconcile version.</summary>
        esriWrongReconcileVersion,

        /// <summary>Conflicts occurred during reconcile.</summary>
        esriConflictsDuringReconcile,
        
        /// <summary>Could NOT acquire all locks.</summary>
        esriCouldNotAcquireAllLocks,

        /// <summary>Another edit session is active.</summary>
        esriActiveEditSessionOnVersion
    }

    /// <summary>
    /// Release locks status.
    /// </summary>
    internal enum esriLockReleaseStatus
    {
        /// <summary>Success. </summary>
        esriSuccess,

        /// <summary>Post required.</summary>
        esriPostRequired,

        /// <summary>Wrong post version.</summary>
        esriWrongPostVersion,

        /// <summary>Could NOT release all locks.</summary>
        esriCouldNotReleaseAllLocks
    }
}
