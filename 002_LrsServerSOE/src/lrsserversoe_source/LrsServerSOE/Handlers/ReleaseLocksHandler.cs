using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using ESRI.ArcGIS.Geodatabase;
using ESRI.Solutions.AdvancedLRS.Core;
using ESRI.Solutions.AdvancedLRS.Core.DAL;
using ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods;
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

            // The locks of a version that no longer exists are released by its name
            IVersion editVersion = null;
            string editVersionName;
            try
            {
                editVersion = ValidationUtil.GetVersion(workspace, context.OperationInput, _editVersionParameter, true);
                editVersionName = editVersion.VersionName;
            }
            catch
            {
                editVersionName = ValidationUtil.GetString(_context.OperationInput, _editVersionParameter);
                if (string.IsNullOrEmpty(editVersionName))
                    throw;
            }

            _releaseLocks = LockUtil.ValidateLockInfoArray(context.OperationInput,
                                                           _releaseLocksParameter,
                                                           context.MapInfo,
                                                           _lrsInfo.Id,
                                                           false);
            ReleaseLocks(workspace, editVersion, editVersionName);

            return _lockResults.ToJson();
        }

        private void ReleaseLocks(IWorkspace workspace, IVersion editVersion, string editVersionName)
        {
            if (_releaseLocks.IsEmpty())
                return;

            // The locks protect the edits of the version until they are posted
            if (editVersion is IVersionEdit4 versionEdit && versionEdit.HasUnpostedEdits())
            {
                _lockResults.ReleaseStatus = esriLockReleaseStatus.esriPostRequired;
                return;
            }

            string username = LockUtil.GetLockUsername(_context);
            _context.LogDebug(GetType().Name, "Conflict prevention username: " + username);

            RouteLockRepository lockRepo = new RouteLockRepository(_lrsInfo.Lrs.FeatureWorkspace, _lrsInfo.Lrs.UserSchemaPrefix, username);

            IList<RouteLock> existingLocks = QueryExistingLocks(lockRepo, username, editVersionName);

            IList<RouteLock> releaseLocks = GetReleaseLocks(existingLocks, username, editVersionName);
            if (releaseLocks.IsEmpty())
                return;

            using (SimpleTransaction trans = new SimpleTransaction(workspace))
            {
                Stopwatch watch = Stopwatch.StartNew();
                lockRepo.Delete(releaseLocks);
                trans.Commit();
                _context.LogDebug(GetType().Name, "Lock release completed in " + watch.ElapsedMilliseconds + " msec. Locks deleted: " + releaseLocks.Count + ".");
            }
        }

        private IList<RouteLock> QueryExistingLocks(RouteLockRepository lockRepo, string username, string versionName)
        {
            HashSet<int> networkIds = new HashSet<int>();
            HashSet<string> routeIds = new HashSet<string>();
            foreach (var reqLock in _releaseLocks)
            {
                int? networkId = _context.MapInfo.FindNetworkIdForLayer(reqLock.LayerId);
                if (networkId != null)
                    networkIds.Add(networkId.Value);

                routeIds.Add(reqLock.RouteId);
            }

            string whereClause = LockUtil.BuildWhereClause(networkIds.ToList(), versionName, username);

            Stopwatch watch = Stopwatch.StartNew();
            IList<RouteLock> locks = LockUtil.QueryLocksByRouteId(lockRepo, routeIds.ToList(), whereClause);
            _context.LogDebug(GetType().Name, "Lock query completed in " + watch.ElapsedMilliseconds + " msec. Locks found: " + locks.Count + ".");
            return locks;
        }

        private IList<RouteLock> GetReleaseLocks(IList<RouteLock> existingLocks, string currentUser, string editVersion)
        {
            List<RouteLock> releaseLocks = new List<RouteLock>();

            // Only the event locks that the user holds in the version can be released
            List<RouteLock> validExistingLocks = existingLocks.Where(rlock =>
                editVersion == rlock.LockVersion && currentUser.Equals(rlock.LockUser, StringComparison.OrdinalIgnoreCase)
                && !String.IsNullOrEmpty(rlock.EventFeatureClass)).ToList();

            foreach (var releaseLock in _releaseLocks)
            {
                var eventLayer = _context.MapInfo.FindEventLayer(releaseLock.LayerId);
                var networkId = eventLayer.ParentNetwork.NetworkId;
                var eventFCName = (eventLayer.EventTable.FeatureClassName ?? "").GetLocalTableName(true);

                var routeLocks = validExistingLocks.Where(rlock =>
                    rlock.NetworkId == networkId && rlock.RouteId == releaseLock.RouteId &&
                    eventFCName.Equals(rlock.EventFeatureClass, StringComparison.OrdinalIgnoreCase)).ToList();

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
