/*
 * Releases event locks that the current user holds in a given edit version. HandleRequest stores
 * the context, LRS, requested locks and a fresh result object in fields before calling
 * ReleaseLocks, and the private methods read those fields, so they only work after that setup.
 * Nothing is deleted while the version has unposted edits. Otherwise the user's stored locks are
 * queried and matched to the requested ones, and the matches are deleted in one transaction. The
 * returned JSON lists what was released and a status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.Geodatabase;
using ESRI.Solutions.AdvancedLRS.Core;
using ESRI.Solutions.AdvancedLRS.Core.DAL;
using ESRI.Solutions.AdvancedLRS.Core.Utils;
using ESRI.Solutions.LRSServer.Editing;
using ESRI.Solutions.LRSServer.Model;
using ESRI.Solutions.LRSServer.Parameters;
using ESRI.Solutions.LRSServer.Utils;

namespace ESRI.Solutions.LRSServer.Handlers
{
    /// <summary>
    ///   Handles request for releasing locks on route events
    /// </summary>
    internal class ReleaseLocksHandler : ILrsRestHandler
    {
        private const string _editVersionParameter = "editVersion";
        private const string _releaseLocksParameter = "releaseLocks";

        /// <summary>
        /// These fields hold the state of one request and are overwritten on each call to
        /// HandleRequest.
        /// </summary>
        private LrsRestContext _context;
        private LrsInfo _lrsInfo;
        private ICollection<BasicLockInfo> _releaseLocks;
        private ReleaseLocksResults _lockResults;

        public object HandleRequest(LrsRestContext context)
        {
            _context = context;
            _lockResults = new ReleaseLocksResults();

            _lrsInfo = ValidationUtil.GetLrsId(context.MapInfo, context.OperationInput, "lrsId");
            LockUtil.ValidateConflictPreventionEnabled(_lrsInfo);

            // Validate parameters
            IWorkspace workspace = (IWorkspace) _lrsInfo.Lrs.FeatureWorkspace;

            // The true argument makes editVersion required, so an empty or missing name raises a
            // 400.
            IVersion editVersion = ValidationUtil.GetVersion(workspace, context.OperationInput, _editVersionParameter, true);

            _releaseLocks = LockUtil.ValidateLockInfoArray(context.OperationInput,
                                                           _releaseLocksParameter,
                                                           context.MapInfo,
                                                           _lrsInfo.Id,
                                                           false);
            // ReleaseLocks returns nothing; its whole outcome is recorded in _lockResults.
            ReleaseLocks(workspace, editVersion);

            return _lockResults.ToJson();
        }

        private void ReleaseLocks(IWorkspace workspace, IVersion editVersion)
        {
            // An empty request returns early and keeps the default status of ReleaseLocksResults.
            if (_releaseLocks.IsEmpty())
                return;

            // The locks protect the edits of the version until they are posted
            if (((IVersionEdit4)editVersion).HasUnpostedEdits())
            {
                _lockResults.ReleaseStatus = esriLockReleaseStatus.esriPostRequired;
                return;
            }

            string username = LockUtil.GetLockUsername(_context);

            RouteLockRepository lockRepo = new RouteLockRepository(_lrsInfo.Lrs.FeatureWorkspace, _lrsInfo.Lrs.UserSchemaPrefix, username);

            // Only this user's locks in this version are fetched, limited to the requested
            // networks and routes.
            IList<RouteLock> existingLocks = QueryExistingLocks(lockRepo, username, editVersion.VersionName);

            IList<RouteLock> releaseLocks = GetReleaseLocks(existingLocks);
            // When no requested lock matched, the method returns before a transaction is opened.
            if (releaseLocks.IsEmpty())
                return;

            // Commit is reached only if Delete returns without throwing.
            using (SimpleTransaction trans = new SimpleTransaction(workspace))
            {
                lockRepo.Delete(releaseLocks);
                trans.Commit();
            }
        }

        private IList<RouteLock> QueryExistingLocks(RouteLockRepository lockRepo, string username, string versionName)
        {
            // The sets drop duplicates. For example, two requests on route "A" in layers of the
            // same network give one network id and one route id. A layer id that maps to no
            // network adds no network id, but its route id is still added.
            HashSet<int> networkIds = new HashSet<int>();
            HashSet<string> routeIds = new HashSet<string>();
            foreach (var reqLock in _releaseLocks)
            {
                int? networkId = _context.MapInfo.FindNetworkIdForLayer(reqLock.LayerId);
                if (networkId != null)
                    networkIds.Add(networkId.Value);

                routeIds.Add(reqLock.RouteId);
            }

            // The query crosses every collected network with every collected route, so it can
            // return more than was asked for. GetReleaseLocks therefore matches each request
            // again.
            string whereClause = LockUtil.BuildWhereClause(networkIds.ToList(), versionName, username);
            return LockUtil.QueryLocksByRouteId(lockRepo, routeIds.ToList(), whereClause);
        }

        private IList<RouteLock> GetReleaseLocks(IList<RouteLock> existingLocks)
        {
            List<RouteLock> releaseLocks = new List<RouteLock>();

            // Only the event locks (of the user in the version, as queried) can be released
            List<RouteLock> validExistingLocks = existingLocks.Where(rlock => !String.IsNullOrEmpty(rlock.EventFeatureClass)).ToList();

            foreach (var releaseLock in _releaseLocks)
            {
                var eventLayer = _context.MapInfo.FindEventLayer(releaseLock.LayerId);
                var networkId = eventLayer.ParentNetwork.NetworkId;
                // The feature class name is reduced to its local table name, and a null name
                // becomes empty. It is compared with the stored lock's class name without regard
                // to case.
                var eventFCName = (eventLayer.EventTable.FeatureClassName ?? "").GetLocalTableName(true);

                var routeLocks = validExistingLocks.Where(rlock =>
                    rlock.NetworkId == networkId && rlock.RouteId == releaseLock.RouteId &&
                    eventFCName.Equals(rlock.EventFeatureClass, StringComparison.OrdinalIgnoreCase)).ToList();

                // One unmatched request marks the whole result esriCouldNotReleaseAllLocks, but
                // the other requests are still released. For example, with two requests where only
                // one matches, one lock is released and the status says not all were.
                if (routeLocks.IsEmpty())
                {
                    _lockResults.ReleaseStatus = esriLockReleaseStatus.esriCouldNotReleaseAllLocks;
                }
                else
                {
                    releaseLocks.AddRange(routeLocks);
                    _lockResults.ReleasedLocks.Add(new ReleasedLockInfo(releaseLock));
                }
            }

            return releaseLocks;
        }
    }
}
