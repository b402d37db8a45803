/*
 * Handles a request that either acquires new locks on routes and route events, or transfers
 * existing locks in an edit version to the calling user, depending on the transfer flag.
 * HandleRequest stores the LRS, allOrNone flag, requested locks and a fresh results object in
 * fields, then calls AcquireLocks or TransferLocks; every helper reads those fields, so
 * HandleRequest must set them first. Both paths query stored locks for the requested routes, work
 * out which rows to write, and commit them in one transaction. Acquisition then queries again and
 * deletes its new rows that clash with locks held by others. The accumulated results are returned
 * as JSON.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;
using ESRI.Solutions.AdvancedLRS.Core;
using ESRI.Solutions.AdvancedLRS.Core.DAL;
using ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods;
using ESRI.Solutions.AdvancedLRS.Core.Utils;
using ESRI.Solutions.LRSServer.Editing;
using ESRI.Solutions.LRSServer.Model;
using ESRI.Solutions.LRSServer.Parameters;
using ESRI.Solutions.LRSServer.Properties;
using ESRI.Solutions.LRSServer.Utils;

namespace ESRI.Solutions.LRSServer.Handlers
{
    /// <summary>
    ///   Handles request for acquiring locks on route events
    /// </summary>
    internal class AcquireLocksHandler : ILrsRestHandler
    {
        /// <summary>
        /// Names of the request parameters read from the operation input.
        /// </summary>
        private const string _editVersionParameter = "editVersion";
        private const string _acquireLocksParameter = "acquireLocks";
        private const string _allOrNoneParameter = "allOrNone";
        private const string _transferParameter = "transfer";

        private LrsRestContext _context;
        private LrsInfo _lrsInfo;
        /// <summary>
        /// Overwritten on each request; when true, one refused lock clears every acquired or
        /// transferred lock in the result.
        /// </summary>
        private bool _allOrNone = true;
        /// <summary>
        /// Requested locks (route id plus layer id) validated from the request.
        /// </summary>
        private ICollection<BasicLockInfo> _acquireLocks;
        /// <summary>
        /// Shared result that each step adds acquired locks, refused locks and a status to.
        /// </summary>
        private AcquireLocksResults _lockResults;

        public object HandleRequest(LrsRestContext context)
        {
            // Each request replaces all per-request state held in the fields.
            _context = context;
            _lockResults = new AcquireLocksResults();

            _lrsInfo = ValidationUtil.GetLrsId(context.MapInfo, context.OperationInput, "lrsId");
            LockUtil.ValidateConflictPreventionEnabled(_lrsInfo);

            // Validate parameters
            IWorkspace workspace = (IWorkspace) _lrsInfo.Lrs.FeatureWorkspace;
            // allOrNone defaults to true when the parameter is absent.
            _allOrNone = ValidationUtil.GetBoolean(context.OperationInput, _allOrNoneParameter, true);
            // Transfer mode defaults to false when the parameter is absent.
            bool transferExistingLocks = ValidationUtil.GetBoolean(context.OperationInput, _transferParameter, false);

            IVersion2 editVersion = null;
            string editVersionName;
            try
            {
                // Failing here is fatal unless transferring, where the catch below recovers the
                // raw version name so locks can be transferred even when the version cannot be
                // opened.
                editVersion = (IVersion2) ValidationUtil.GetVersion(workspace, context.OperationInput, _editVersionParameter);
                editVersionName = editVersion.VersionName;

                LrsLayerUtil.RefreshVersion(editVersion);
            }
            catch
            {
                // Falls back to the name exactly as supplied in the request.
                editVersionName = ValidationUtil.GetString(_context.OperationInput, _editVersionParameter);
                // Rethrows for acquisition or for an empty name. If only RefreshVersion threw,
                // editVersion is already assigned, so missingVersion below stays false.
                if (!transferExistingLocks || string.IsNullOrEmpty(editVersionName))
                    throw;
            }

            // True only in transfer mode when the version could not be opened; later steps then
            // skip version-based checks.
            bool missingVersion = (editVersion == null);

            _acquireLocks = LockUtil.ValidateLockInfoArray(context.OperationInput,
                                                           _acquireLocksParameter,
                                                           context.MapInfo,
                                                           _lrsInfo.Id,
                                                           transferExistingLocks);
            // Acquisition path: route ids are validated against the edit version before any lock
            // is written.
            if (!transferExistingLocks)
            {
                string lockRootVersion = LockUtil.GetLockRootVersionName(_lrsInfo.Lrs);
                // No route ids to validate if edit version is missing
                if(!missingVersion)
                    LockUtil.ValidateRouteIds(_acquireLocks, context.MapInfo, _lrsInfo.Lrs, editVersion);
                AcquireLocks(workspace, lockRootVersion, editVersionName);
            }
            else
            {
                // Transfers also need the LRS to allow them; otherwise the request fails with
                // status 400.
                if (!_lrsInfo.Lrs.AllowLockTransfer)
                    throw new RestException(400, Resources.LockTransferDisabled);

                // editVersion may be null here; the transfer then relies on editVersionName alone.
                TransferLocks(workspace, editVersion, editVersionName);
            }

            // The result is returned even when no lock was written, carrying the status and
            // refused locks.
            return _lockResults.ToJson();
        }

        /// <summary>
        /// Sequence: pre-check, query stored locks, compute new rows, commit them, then re-check
        /// for clashes and undo them.
        /// </summary>
        private void AcquireLocks(IWorkspace workspace, string lockRootVersionName, string editVersionName)
        {
            if (!CheckAcquireLocks(workspace, lockRootVersionName, editVersionName))
                return;
            
            string username = LockUtil.GetLockUsername(_context);
            _context.LogDebug(GetType().Name, "Conflict prevention username: " + username);

            // The repository is bound to the lock username, so rows it writes carry that user.
            RouteLockRepository lockRepo = new RouteLockRepository(_lrsInfo.Lrs.FeatureWorkspace, _lrsInfo.Lrs.UserSchemaPrefix, username);

            IList<RouteLock> conflictLocks = QueryExistingLocks(lockRepo);

            IList<RouteLock> newLocks = GetAcquireLocks(conflictLocks, workspace, username, editVersionName);
            // Nothing to write when every request conflicted, was already held, or allOrNone
            // cleared the list.
            if (newLocks.IsEmpty())
                return;

            using (SimpleTransaction trans = new SimpleTransaction(workspace))
            {
                Stopwatch watch = Stopwatch.StartNew();
                lockRepo.Add(newLocks);
                trans.Commit();
                _context.LogDebug(GetType().Name, "Lock acquisition completed in " + watch.ElapsedMilliseconds + " msec. Locks added: " + newLocks.Count + ".");
            }

            // Runs only after the commit, so the stored locks of others can be compared with the
            // rows just written and clashing rows removed.
            UnacquireIfConflictingLocks(lockRepo, workspace, newLocks);
        }

        /// <summary>
        /// Same shape as AcquireLocks, but the stored locks are reassigned to the current user
        /// instead of inserted, and no post-commit clash check is made.
        /// </summary>
        private void TransferLocks(IWorkspace workspace, IVersion2 editVersion, string editVersionName)
        {
            if (!CheckTransferLocks(editVersion))
                return;

            string username = LockUtil.GetLockUsername(_context);
            _context.LogDebug(GetType().Name, "Conflict prevention username: " + username);

            RouteLockRepository lockRepo = new RouteLockRepository(_lrsInfo.Lrs.FeatureWorkspace, _lrsInfo.Lrs.UserSchemaPrefix, username);

            // Unlike acquisition, the query is restricted to locks recorded for the edit version.
            IList<RouteLock> conflictLocks = QueryExistingLocks(lockRepo, editVersionName);

            IList<RouteLock> newLocks = GetTransferLocks(conflictLocks, username, editVersionName);
            if (newLocks.IsEmpty())
                return;

            using (SimpleTransaction trans = new SimpleTransaction(workspace))
            {
                Stopwatch watch = Stopwatch.StartNew();
                lockRepo.TransferLocksToCurrentUser(newLocks);
                trans.Commit();
                _context.LogDebug(GetType().Name, "Lock transfer completed in " + watch.ElapsedMilliseconds + " msec. Locks updated: " + newLocks.Count + ".");
            }
        }

        /// <summary>
        /// Gathers the distinct network ids and route ids of the requests and queries stored locks
        /// for them; a null versionName leaves the version out of the filter. Requests on two
        /// layers of one network and route give one network id and one route id. Layers with no
        /// network id add no network filter.
        /// </summary>
        private IList<RouteLock> QueryExistingLocks(RouteLockRepository lockRepo, string versionName = null)
        {
            HashSet<int> networkIds = new HashSet<int>();
            HashSet<string> routeIds = new HashSet<string>();
            foreach (var reqLock in _acquireLocks)
            {
                int? networkId = _context.MapInfo.FindNetworkIdForLayer(reqLock.LayerId);
                if (networkId != null)
                    networkIds.Add(networkId.Value);

                routeIds.Add(reqLock.RouteId);
            }

            string whereClause = LockUtil.BuildWhereClause(networkIds.ToList(), versionName);

            Stopwatch watch = Stopwatch.StartNew();
            IList < RouteLock> conflictLocks = LockUtil.QueryLocksByRouteId(lockRepo, routeIds.ToList(), whereClause);
            _context.LogDebug(GetType().Name, "Lock query completed in " + watch.ElapsedMilliseconds + " msec. Locks found: " + conflictLocks.Count + ".");
            return conflictLocks;
        }

        /// <summary>
        /// Returns false when there is nothing to lock or the lock root version changed relative to
        /// the edit version; only the second case sets a status.
        /// </summary>
        private bool CheckAcquireLocks(IWorkspace workspace, string lockRootVersion, string editVersion)
        {
            if (_acquireLocks.IsEmpty())
                return false;

            /*
             * CASES:
             * 1) Root version changed since editVersion changed (e.g. by a parent/child reconcile), then force re-reconcile
             * There's nothing to check for the following two cases since requests were accepted by Lrs Server for validations.
             * 2) EditVersion is out of date but root version has not been updated (ok to acquire or transfer locks; this test uses parent version so not impacted)
             * 3) Root version changed but edit version contains updates to locked objects (edit version will be marked as being edited so no issues)
             */

            // 1)
            bool rerec = ((IVersionedWorkspace) workspace).IsParentVersionChanged(lockRootVersion, editVersion);
            // The client must reconcile before locks can be acquired.
            if (rerec)
            {
                _lockResults.AcquireStatus = esriLockAcquireStatus.esriReconcileRequired;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns false when there is nothing to transfer or another user has the version open for
        /// editing.
        /// </summary>
        private bool CheckTransferLocks(IVersion2 editVersion)
        {
            if (_acquireLocks.IsEmpty())
                return false;

            // Check that edit version is not being modified by another user
            List<string> editingUsers;
            // Skipped when the version could not be opened, since there is nothing to inspect.
            if (editVersion != null && (editVersion as IWorkspace).IsVersionBeingEditedByAnotherUser(out editingUsers))
            {
                _lockResults.AcquireStatus = esriLockAcquireStatus.esriActiveEditSessionOnVersion;
                return false;
            }

            // No high level checks failed; move onto transferring the locks
            return true;
        }

        /// <summary>
        /// Builds the rows to insert and fills the result per request, applying the table below to
        /// each stored lock on the same network and route.
        /// </summary>
        private IList<RouteLock> GetAcquireLocks(IList<RouteLock> existingLocks, IWorkspace workspace, string currentUser,
                                                 string editVersion)
        {
            IList<RouteLock> plocks = new List<RouteLock>();
                
            // One rounded database timestamp is shared by every new row of this request.
            DateTime dbTime = GdbUtil.GetDatabaseCurrentTime(workspace).Round();
            // Find conflicts based on 3-tier rules for event and route locks
            foreach (var reqLock in _acquireLocks)
            {
                /*
                 * Route not leased    Route leased to     Route leased to current with     Route leased to current with
                 * to other users      other users         different version                same version
                 * -------------------------------------------------------------------------------------
                 * Acquire lock        Do not Acquire      Do not Acquire                   Acquire lock and record lock
                 */

                EventLayerInfo eventLayer = _context.MapInfo.FindEventLayer(reqLock.LayerId);
                // An unknown event layer sets the status but adds nothing to UnavailableLocks, so
                // on its own it does not trigger the all-or-none clearing below.
                if (eventLayer == null)
                {
                    _lockResults.AcquireStatus = esriLockAcquireStatus.esriCouldNotAcquireAllLocks;
                    continue;
                }

                int networkId = eventLayer.ParentNetwork.NetworkId;
                // Lock rows store the local table name, with empty used when the event table has
                // no feature class name.
                string eventFCName = (eventLayer.EventTable.FeatureClassName ?? "").GetLocalTableName();


                // Relevant stored locks are route-level ones (empty event feature class) or ones
                // on this event feature class, compared case-insensitively.
                IEnumerable<RouteLock> routeLocks = existingLocks.Where(rlock => rlock.NetworkId == networkId &&
                                                                                 rlock.RouteId == reqLock.RouteId &&
                                                                             (string.IsNullOrEmpty(rlock.EventFeatureClass) ||
                                                                              rlock.EventFeatureClass.Equals(eventFCName, StringComparison.OrdinalIgnoreCase)));

                bool unconflicted = true;
                bool canAddLock = true;
                // Evaluate locks on this route
                foreach (var lrlock in routeLocks)
                {
                    // Users are compared case-insensitively; versions below use ordinal string
                    // equality.
                    bool diffUser = !currentUser.Equals(lrlock.LockUser, StringComparison.OrdinalIgnoreCase);
                    bool diffVersion = editVersion != lrlock.LockVersion;

                    // Example: a lock held by another user, or by this user in another version,
                    // refuses the request and reports the holding lock.
                    if (diffUser || diffVersion)
                    {
                        // Lock is confict; stop testing the rest of the locks on this route
                        unconflicted = false;
                        canAddLock = false;


                        int? layerId = LockUtil.FindLayerIdForLock(lrlock, _context.MapInfo, _lrsInfo.Id);

                        // Add information to result
                        _lockResults.AcquireStatus = esriLockAcquireStatus.esriCouldNotAcquireAllLocks;
                        _lockResults.UnavailableLocks.Add(new DetailedLockInfo(lrlock, eventLayer.ParentNetwork.Name, layerId));
                        break;
                    }

                    // A same-user, same-version lock on this exact event feature class already
                    // covers the request, so it counts as acquired without a new row. A matching
                    // route-level lock still lets a row for the event feature class be added.
                    if (!string.IsNullOrEmpty(lrlock.EventFeatureClass))
                        canAddLock = false;
                }

                // Check locks for potential conflicts
                if (unconflicted)
                {
                    // Lock was OK to aquire
                    _lockResults.AcquiredLocks.Add(reqLock);

                    // Add the lock to the list of new locks to record if no other lock was on this route (only 1 level of locking)
                    if (canAddLock)
                    {
                        // New row records network, route, event feature class, user, version and
                        // database time.
                        RouteLock plock = new RouteLock { NetworkId = networkId, 
                                                         RouteId = reqLock.RouteId, 
                                                       EventFeatureClass = eventFCName,
                                                       LockUser = currentUser, 
                                                       LockVersion = editVersion, 
                                                       LockDateTime = dbTime };

                        plocks.Add(plock);
                    }
                }
            }


            // Clear out added locks, even if they are valid, if all locks must be acquired and at least one was conflicted
            if (_allOrNone && !_lockResults.UnavailableLocks.IsEmpty())
            {
                // The result and the rows to write are both cleared, so nothing is committed.
                _lockResults.AcquiredLocks.Clear();
                plocks.Clear();
            }

            return plocks;
        }

        /// <summary>
        /// Selects stored locks in the edit version that match each request and must be reassigned
        /// to the current user.
        /// </summary>
        private IList<RouteLock> GetTransferLocks(IList<RouteLock> existingLocks, string currentUser, string editVersion)
        {
            List<RouteLock> plocks = new List<RouteLock>(_acquireLocks.Count);
            bool conflicts = false;

            // Find existing locks that user wants to take ownership
            foreach (var reqLock in _acquireLocks)
            {
                List<RouteLock> matches = null;

                // An event layer matches locks on its exact event feature class; otherwise a
                // network layer matches only route-level locks.
                var layer = _context.MapInfo.FindEventLayer(reqLock.LayerId);
                if (layer != null)
                {
                    int networkId = layer.ParentNetwork.NetworkId;
                    string eventFCName = (layer.EventTable.FeatureClassName ?? "").GetLocalTableName();
                    matches = existingLocks.Where(rlock => rlock.NetworkId == networkId &&
                                                          rlock.RouteId == reqLock.RouteId && 
                                                          rlock.LockVersion == editVersion &&
                                                          eventFCName.Equals(rlock.EventFeatureClass, StringComparison.OrdinalIgnoreCase)).ToList();
                }
                else
                {
                    var networkLayer = _context.MapInfo.FindNetworkLayer(reqLock.LayerId);
                    if (networkLayer != null)
                    {
                        int networkId = networkLayer.Network.NetworkId;
                        matches = existingLocks.Where(rlock => rlock.NetworkId == networkId &&
                                                               rlock.RouteId == reqLock.RouteId &&
                                                               rlock.LockVersion == editVersion &&
                                                               string.IsNullOrEmpty(rlock.EventFeatureClass)).ToList();
                    }
                }

                // No locks to transfer for this request
                if (matches.IsEmpty())
                {
                    // A request with no matching lock counts as a conflict for the all-or-none
                    // rule.
                    conflicts = true;
                    _lockResults.AcquireStatus = esriLockAcquireStatus.esriCouldNotAcquireAllLocks;
                    _lockResults.UnavailableLocksForTransfer.Add(reqLock);
                }
                else
                {
                    // Locks the current user already owns count as acquired but are not rewritten.
                    _lockResults.AcquiredLocks.Add(reqLock);

                    // Update locks to the current user
                    plocks.AddRange(matches.Where(rlock => !currentUser.Equals(rlock.LockUser, StringComparison.OrdinalIgnoreCase)));
                }
            }

            // Clear out added locks, even if they are valid, if all locks must be transferred and at least one was conflicted
            if (_allOrNone && conflicts)
            {
                _lockResults.AcquiredLocks.Clear();
                plocks.Clear();
            }

            return plocks;
        }

        /// <summary>
        /// Finds stored locks of other users or versions that clash with the rows just committed,
        /// deletes the clashing new rows, and moves the other lock into the refused list.
        /// </summary>
        private void UnacquireIfConflictingLocks(RouteLockRepository lockRepo,
                                                 IWorkspace workspace,
                                                 IList<RouteLock> addedLocks)
        {
            HashSet<int> addedLockIds = new HashSet<int>();
            HashSet<int> addedLockNetworks = new HashSet<int>();
            HashSet<string> addedLockRouteIds = new HashSet<string>();
            foreach (RouteLock addedLock in addedLocks)
            {
                addedLockIds.Add(addedLock.ObjectId);
                addedLockNetworks.Add(addedLock.NetworkId);
                addedLockRouteIds.Add(addedLock.RouteId);
            }

            // Query all route locks that share the same route id and network as one of the new locks
            string whereClause = LockUtil.BuildWhereClause(addedLockNetworks.ToList());

            // Avoids query failure for too many entries in IN
            if (addedLockIds.Count <= 1000)
                whereClause = whereClause.AppendWhereClause(addedLockIds.ToList().BuildSqlInClause("ObjectId", false), "AND NOT");

            Stopwatch watch = Stopwatch.StartNew();
            IList<RouteLock> conflictingLocks = LockUtil.QueryLocksByRouteId(lockRepo, addedLockRouteIds.ToList(), whereClause);
            _context.LogDebug(GetType().Name, "Lock query for newly conflicted locks completed in " + watch.ElapsedMilliseconds + " msec. Locks found: " + conflictingLocks.Count + ".");

            // Search through existing locks for locks that were created but matched already stored locks
            IList<RouteLock> delLocks = new List<RouteLock>();
            foreach (var addedLock in addedLocks)
            {
                // Matches on network and route, route-level or same event feature class, with a
                // different version or case-insensitively different user.
                var plock = conflictingLocks.FirstOrDefault(rlock => (addedLock.NetworkId == rlock.NetworkId) &&
                                                                     addedLock.RouteId == rlock.RouteId &&
                                                                     (string.IsNullOrEmpty(rlock.EventFeatureClass) ||
                                                                     rlock.EventFeatureClass.Equals(addedLock.EventFeatureClass, StringComparison.OrdinalIgnoreCase)) &&
                                                                     (addedLock.LockVersion != rlock.LockVersion ||
                                                                     !addedLock.LockUser.Equals(rlock.LockUser, StringComparison.OrdinalIgnoreCase))
                                                                     );

                if (plock != null)
                {
                    delLocks.Add(addedLock);

                    //-- add information to result
                    string networkName = LockUtil.FindNetworkName(_lrsInfo.Lrs, plock.NetworkId);
                    int? layerId = LockUtil.FindLayerIdForLock(plock, _context.MapInfo, _lrsInfo.Id);

                    _lockResults.AcquireStatus = esriLockAcquireStatus.esriCouldNotAcquireAllLocks;
                    _lockResults.UnavailableLocks.Add(new DetailedLockInfo(plock, networkName, layerId));

                    // Removes the request that produced this row from the acquired list, matching
                    // on route id and layer id.
                    int? addedLockLayerId = LockUtil.FindLayerIdForLock(addedLock, _context.MapInfo, _lrsInfo.Id);
                    if (addedLockLayerId != null)
                    {
                        var ix = _lockResults.AcquiredLocks.FindIndex((item => item.RouteId == addedLock.RouteId && item.LayerId == addedLockLayerId.Value));
                        if (ix != -1)
                            _lockResults.AcquiredLocks.RemoveAt(ix);
                    }
                }
            }

            // No clashes means the committed rows stand.
            if (delLocks.IsEmpty())
                return;

            // Remove all newly added duplicate locks if all required to be added
            if (_allOrNone && !_lockResults.UnavailableLocks.IsEmpty())
            {
                _lockResults.AcquiredLocks.Clear();
                delLocks = addedLocks;
            }

            // Delete any locks that conflict
            using (SimpleTransaction trans = new SimpleTransaction(workspace))
            {
                // The stopwatch from the query is restarted so only the deletion is timed.
                watch.Restart();
                lockRepo.Delete(delLocks);
                trans.Commit();
                _context.LogDebug(GetType().Name, "Lock deletion completed in " + watch.ElapsedMilliseconds + " msec. Locks deleted: " + delLocks.Count + ".");
            }
        }
    }
}
