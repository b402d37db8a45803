using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.SOESupport;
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
    /// Handles processing of the Reconcile Version operation.
    /// </summary>
    internal class ReconcileVersionHandler : ILrsRestHandler
    {
        private const string _targetVersionParameter = "targetVersion";
        private const string _editVersionParameter = "editVersion";
        private const string _withPostParameter = "withPost";
        private const string _checkOnlyParameter = "checkOnly";
        private const string _locksParameter = "locks";

        /// <summary>
        /// HandleRequest overwrites these per-request fields, so one instance must not serve two
        /// requests at the same time.
        /// </summary>
        private LrsRestContext _context;
        private Model.LrsInfo _lrsInfo;
        /// <summary>
        /// Both stay null on the checkOnly path; only the full path sets them.
        /// </summary>
        private ReconcileVersionLockRequest _lockRequest = null;
        private ReconcileVersionLockResults _lockResults = null;

        /// <summary>
        /// Handle the reconcile version operation.
        /// </summary>
        /// <param name="context">The rest context.</param>
        /// <returns>The result of the operation.</returns>
        public object HandleRequest(LrsRestContext context)
        {
            _context = context;

            bool checkOnly = ValidationUtil.GetBoolean(context.OperationInput, _checkOnlyParameter, false);
            bool withPost = ValidationUtil.GetBoolean(context.OperationInput, _withPostParameter, false);

            _lrsInfo = ValidationUtil.GetLrsId(context.MapInfo, context.OperationInput, "lrsId");

            IWorkspace workspace = (IWorkspace) _lrsInfo.Lrs.FeatureWorkspace;
            IVersion2 targetVersion = (IVersion2) ValidationUtil.GetVersion(workspace, context.OperationInput,
                _targetVersionParameter, true);

            IVersion2 editVersion = (IVersion2) ValidationUtil.GetVersion(workspace, context.OperationInput,
                _editVersionParameter, true);

            // Returns before the locks parameter is read, so lock instructions are ignored and
            // nothing is reconciled.
            if (checkOnly)
            {
                return CheckOnly(editVersion, targetVersion);
            }

            #region Parameter validation for non-check-only operation

            _lrsInfo.RefreshLrs();  // Force a refresh just in case information is out of sync with service.
            _lockResults = new ReconcileVersionLockResults();
            // A request without a locks parameter leaves ReleaseLocks null, which later means
            // release all of this user's event locks in the edit version. So a plain post with
            // conflict prevention enabled also releases them.
            _lockRequest = ValidateLocksParameter(_locksParameter, _lrsInfo.Id);

            if (!_lrsInfo.Lrs.ConflictPreventionEnabled)
            {
                // Lock instructions with conflict prevention off are rejected before any
                // reconcile, so no version is changed.
                if (!_lockRequest.AcquireLocks.IsEmpty() || !_lockRequest.ReleaseLocks.IsEmpty())
                {
                    throw new RestException(400, Resources.CannotAcquireReleaseLocksWhenConflictPreventionDisabled);
                }
            }

            // Validate route IDs and acquire lock rootVersion name only after verifying that conflict prevention is enabled
            string lockRootVersionName = null; // Here, it just serves to identify if conflict prevention is enabled.
            if (_lrsInfo.Lrs.ConflictPreventionEnabled)
            {
                // Refreshed before ValidateRouteIds so the route check reads the edit version's
                // current state.
                LrsLayerUtil.RefreshVersion(editVersion);
                lockRootVersionName = LockUtil.GetLockRootVersionName(_lrsInfo.Lrs);
                ValidateRouteIds(editVersion);
            }

            #endregion Parameter validation for non-check-only operation

            #region Reconcile, Post, and Lock management

            // Reconcile and post finish, and the edit session closes, before any lock is written.
            // A failure there throws and leaves the lock table untouched.
            bool hasReconcileConflicts = ReconcileAndPost(editVersion, targetVersion, withPost);

            if (_lrsInfo.Lrs.ConflictPreventionEnabled) // Already implies that lockRootVersionName is not null.
            {
                ManageLocks(workspace, lockRootVersionName, targetVersion.VersionName, editVersion.VersionName,
                    hasReconcileConflicts, withPost);
            }

            #endregion Reconcile, Post, and Lock management

            #region Build output

            var output = new JsonObject();
            output.AddBoolean("hasConflicts", hasReconcileConflicts);
            // Always present; it keeps its defaults when conflict prevention is off or no lock
            // work ran.
            output.AddJsonObject("lockResults", _lockResults.ToJson());

            return output;

            #endregion Build output
        }

        private JsonObject CheckOnly(IVersion2 editVersion, IVersion2 targetVersion)
        {
            // Only reports; no edit session is opened and neither version changes.
            bool targetHasChanged = targetVersion.IsParentVersionChanged(editVersion);

            JsonObject output = new JsonObject();
            output.AddBoolean("needsReconcile", targetHasChanged);

            return output;
        }

        private bool ReconcileAndPost(IVersion2 editVersion, IVersion2 targetVersion, bool withPost)
        {
            bool hasConflicts;
            // When conflicts are found SaveAndStop is never reached, so the session ends only
            // through disposal.
            using (SimpleEditSession session = new SimpleEditSession((IWorkspace) editVersion))
            {
                hasConflicts = Reconcile(editVersion, targetVersion, withPost);

                if (hasConflicts)
                {
                    _context.LogDebug(GetType().Name, "Conflicts detected between edit version '" +
                                                      editVersion.VersionName + "' and target version '" +
                                                      targetVersion.VersionName + "'.");
                }
                else
                {
                    if (withPost)
                    {
                        // Caller signaled post, so we run the post here.
                        // If not, the control section will take care of doing the save.

                        // StartEditOperation needed before post.  Post will do the necessary StopEditOperation.
                        ((IWorkspaceEdit) editVersion).StartEditOperation();
                        // Post runs in the same session and only after a reconcile without
                        // conflicts. A post failure throws out of the using block before
                        // SaveAndStop.
                        Post(editVersion, targetVersion);
                    }
                    _context.LogDebug(GetType().Name, "Saving edits.");
                    // If withPost, this will only store the empty edit operation.
                    session.SaveAndStop();
                }
            }

            _context.LogDebug(GetType().Name, "Finished edit session.");
            return hasConflicts;
        }

        private bool Reconcile(IVersion2 editVersion, IVersion2 targetVersion, bool withPost)
        {
            bool conflicts;

            bool bypassLocking = withPost; // Will lock later
            const bool abortIfConflicts = true;
            const bool loadOnly = false;
            const bool isSynchronized = false;

            _context.LogDebug(GetType().Name, "Reconciling edit version '" + editVersion.VersionName +
                                               "' with target version '" + targetVersion.VersionName + "'.");

            Stopwatch _stopwatch = Stopwatch.StartNew();
            try
            {
                // The flags are passed by position, so their order must match Reconcile4's
                // parameters. With abortIfConflicts set, a true result means the reconcile was
                // aborted rather than merged with conflicts.
                conflicts = ((IVersionEdit4)editVersion).Reconcile4(targetVersion.VersionName, bypassLocking,
                    abortIfConflicts, loadOnly, isSynchronized);
            }
            catch (Exception ex)
            {
                _context.LogError(GetType().Name, "Unable to reconcile edit version '" + editVersion.VersionName +
                                                   "' with target version '" + targetVersion.VersionName + "'. " + ex.ToString());
                // Any reconcile exception becomes a 500 naming both versions; the full exception
                // goes only to the log.
                throw new RestException(500,
                    string.Format(Resources.ReconcileVersionFailed, editVersion.VersionName, targetVersion.VersionName),
                    ex.Message);
            }
            _context.LogDebug(GetType().Name, "Reconcile completed in " + _stopwatch.ElapsedMilliseconds + " msec.");

            return conflicts;
        }

        private void Post(IVersion2 editVersion, IVersion2 targetVersion)
        {
            var editVersionEdit = (IVersionEdit4)editVersion;

            // A false CanPost is treated as an error (500), not skipped silently.
            if (editVersionEdit.CanPost())
            {
                _context.LogDebug(GetType().Name, "Posting edit version '" + editVersion.VersionName +
                                                   "' to target version '" + targetVersion.VersionName + "'.");

                Stopwatch _stopwatch = Stopwatch.StartNew();
                try
                {
                    editVersionEdit.Post(targetVersion.VersionName);
                }
                catch (Exception ex)
                {
                    _context.LogError(GetType().Name, "Unable to post from edit version '" + editVersion.VersionName +
                                                       "' to target version '" + targetVersion.VersionName + "'. " +
                                                       ex.ToString());
                    throw new RestException(500,
                        string.Format(Resources.PostVersionFailed, editVersion.VersionName, targetVersion.VersionName),
                        ex.Message);
                }
                _context.LogDebug(GetType().Name, "Post completed in " + _stopwatch.ElapsedMilliseconds + " msec.");
            }
            else
            {
                _context.LogWarning(GetType().Name, "Edit version '" + editVersion.VersionName +
                                                     "' cannot be posted to target version '" + targetVersion.VersionName +
                                                     "'.  Reconcile has not been performed or the reconcile operation has been undone.");
                throw new RestException(500,
                    string.Format(Resources.CannotPostVersion, editVersion.VersionName, targetVersion.VersionName));
            }
        }

        private void ManageLocks(IWorkspace workspace, string lockRootVersionName, string targetVersionName,
            string editVersionName, bool hasReconcileConflicts, bool withPost)
        {
            if (!_lrsInfo.Lrs.ConflictPreventionEnabled)
                return;

            // Acquisition must be checked and prepared before release. GetAcquireLocks fills
            // doNotReleaseObjectIds, and GetReleaseLocks reads it to keep existing event locks
            // that this request just claimed.
            bool isAcquiring = CheckAcquireLocks(workspace, lockRootVersionName, targetVersionName, editVersionName,
                hasReconcileConflicts);

            bool isReleasing = CheckReleaseLocks(lockRootVersionName, targetVersionName, editVersionName, withPost);

            if (!(isAcquiring || isReleasing))
                return;

            string currentUser = LockUtil.GetLockUsername(_context);
            _context.LogDebug(GetType().Name, "Conflict prevention username: " + currentUser);

            RouteLockRepository repo = new RouteLockRepository(_lrsInfo.Lrs.FeatureWorkspace,
                    _lrsInfo.Lrs.UserSchemaPrefix, currentUser);

            // Some ObjectIds of locks to be released (downgrading them to just route locks) cannot be released because
            // they are part of events accessed outside the LRS service (acquired with query/edit paths).
            // This list is used so we don't call acquire/revoke on these objects (minor optimization to reduce calls).
            IList<int> doNotReleaseObjectIds = new List<int>();

            #region Prepare queries

            // One combined query result serves both acquisition and release.
            IList<RouteLock> existingLocks = QueryExistingLocks(repo, currentUser, editVersionName, isAcquiring, isReleasing);

            IList<RouteLock> acquireLocks = null;
            IList<RouteLock> releaseLocks = null;

            if (isAcquiring)
            {
                acquireLocks = GetAcquireLocks(existingLocks, doNotReleaseObjectIds, workspace, currentUser, editVersionName);
            }

            if (isReleasing)
            {
                releaseLocks = GetReleaseLocks(existingLocks, doNotReleaseObjectIds, currentUser, editVersionName);
            }

            #endregion Prepare queries

            // A list is null when its side is inactive, so this also covers that case.
            if (acquireLocks.IsEmpty() && releaseLocks.IsEmpty())
            {
                return;
            }

            // Inserts and deletes share one transaction and are committed together.
            using (SimpleTransaction transaction = new SimpleTransaction(workspace))
            {
                if (!acquireLocks.IsEmpty())
                {
                    Stopwatch _stopWatch = Stopwatch.StartNew();

                    repo.Add(acquireLocks);
                    _context.LogDebug(GetType().Name, "Lock acquisition completed in " + _stopWatch.ElapsedMilliseconds + " msec. Locks added: " + acquireLocks.Count + ".");
                }

                if (!releaseLocks.IsEmpty())
                {
                    Stopwatch _stopWatch = Stopwatch.StartNew();

                    repo.Delete(releaseLocks);
                    _context.LogDebug(GetType().Name, "Lock release completed in " + _stopWatch.ElapsedMilliseconds + " msec. Locks deleted: " + releaseLocks.Count + ".");
                }

                transaction.Commit();
                _context.LogDebug(GetType().Name, "Finished committing edits.");
            }

            // Conflict detection runs only after the new locks are committed. Any rollback uses
            // its own transaction and leaves the releases above in place.
            if (!acquireLocks.IsEmpty())
            {
                UnacquireIfConflictingLocks(repo, workspace, acquireLocks);
            }
        }

        private IList<RouteLock> QueryExistingLocks(RouteLockRepository lockRepo, string currentUser, string editVersion,
            bool isAcquiring, bool isReleasing)
        {
            #region Prepare basic query-fields and validate parameters

            // With no networks the lock table holds no rows, so no query is made.
            if (_lrsInfo.Lrs.Networks.IsEmpty())
            {
                // The table will be empty because the there are no networks.
                return new List<RouteLock>();
            }

            // Stores unique lock objects by their ObjectId values (so we won't get repeated locks, as we
            // do queries twice for every acquire lock - one for figuring out acquiring or releasing and
            // another for figuring out which acquired locks shouldn't actually be released).
            IDictionary<int, RouteLock> uniqueLocks = new Dictionary<int, RouteLock>();
            // Started and stopped around each query, so the logged time is the sum of both.
            Stopwatch _stopWatch = new Stopwatch();

            #endregion Prepare basic query-fields and validate parameters

            if (isReleasing)
            {
                //Utilize NetworkId information to search for all locks created by this user and this version (and no event fc)
                IList<int> networkIds = _lrsInfo.Lrs.Networks.Select(network => network.NetworkId).ToList();
                // Releasing needs every lock by this user in this edit version, across all
                // networks.
                IQueryFilter filter = new QueryFilterClass {WhereClause = LockUtil.BuildWhereClause(networkIds, editVersion, currentUser) };

                _stopWatch.Start();
                List<RouteLock> resultLocks = lockRepo.GetMultipleAsList(filter);
                _stopWatch.Stop();

                foreach (RouteLock rlock in resultLocks)
                {
                    uniqueLocks[rlock.ObjectId] = rlock;
                }
            }

            if (isAcquiring)
            {
                #region Prepare query for acquisitions

                //Utilize NetworkId information to search for all requested locks, regardless of user and version (and no event fc)
                HashSet<int> networkIds = new HashSet<int>();
                HashSet<string> routeIds = new HashSet<string>();

                foreach (var acquireLock in _lockRequest.AcquireLocks)
                {
                    // A layer whose network isn't found adds no network filter, but its route ID
                    // is still queried.
                    int? networkId = _context.MapInfo.FindNetworkIdForLayer(acquireLock.LayerId);
                    if (networkId.HasValue)
                        networkIds.Add(networkId.Value);

                    routeIds.Add(acquireLock.RouteId);
                }
                string whereClauseForNetworkIds = LockUtil.BuildWhereClause(networkIds.ToList());

                #endregion Prepare query for acquisitions

                _stopWatch.Start();
                // Acquiring needs locks on the requested routes for any user or version, because
                // other users' locks block acquisition.
                IList<RouteLock> result = LockUtil.QueryLocksByRouteId(lockRepo, routeIds.ToList(), whereClauseForNetworkIds);
                _stopWatch.Stop();

                foreach (RouteLock rlock in result)
                {
                    // This may override some entries which was also pulled on the earlier query - so no duplicates.
                    uniqueLocks[rlock.ObjectId] = rlock;
                }
            }

            _context.LogDebug(GetType().Name, "Lock query completed in " + _stopWatch.ElapsedMilliseconds + " msec. Locks found: " + uniqueLocks.Count + ".");

            // Keyed by ObjectId, so a lock found by both queries appears once.
            return uniqueLocks.Values.ToList();
        }

        private bool CheckAcquireLocks(IWorkspace workspace, string lockRootVersion, string targetVersion,
            string editVersion, bool hasReconcileConflicts)
        {
            bool isAcquiring = !_lockRequest.AcquireLocks.IsEmpty();

            if (isAcquiring)
            {
                if (hasReconcileConflicts)
                {
                    // Reconcile conflicts take precedence over the version check; either way
                    // nothing is acquired and the status says why. Version names are compared
                    // exactly (ordinal, case-sensitive), while user names are compared ignoring
                    // case.
                    _lockResults.AcquireStatus = esriLockAcquireStatus.esriConflictsDuringReconcile;
                    isAcquiring = false;
                }
                else if (targetVersion != lockRootVersion)
                {
                    _lockResults.AcquireStatus = esriLockAcquireStatus.esriWrongReconcileVersion;
                    isAcquiring = false;
                }
            }

            return isAcquiring;
        }

        private IList<RouteLock> GetAcquireLocks(IList<RouteLock> existingLocks, IList<int> doNotReleaseObjectIds,
            IWorkspace workspace, string currentUser, string editVersion)
        {
            var acquireLocks = new List<RouteLock>();
            // One database time for the whole batch, so all new locks share the same timestamp.
            var currentTime = GdbUtil.GetDatabaseCurrentTime(workspace).Round(); // Rounds to nearest second.

            foreach (var acquireLock in _lockRequest.AcquireLocks)
            {
                var routeId = acquireLock.RouteId;
                var eventLayer = _context.MapInfo.FindEventLayer(acquireLock.LayerId);
                var networkId = eventLayer.ParentNetwork.NetworkId;
                var eventFCName = (eventLayer.EventTable.FeatureClassName ?? "").GetLocalTableName(true);

                // Let's check existing locks for:
                // 1. Lock conflicts: Route already locked by a different user/version, in which case we must
                //    skip the acquire lock instruction.
                // 2. Locks that already exist for the route in question. In this case, we don't want to do an
                //    acquisition: We may have to downgrade one of these locks to just a route lock, though.

                IEnumerable<RouteLock> blockingLocks = existingLocks.Where(rlock =>
                    rlock.NetworkId == networkId && rlock.RouteId.Equals(routeId) &&
                    (String.IsNullOrEmpty(rlock.EventFeatureClass) || rlock.EventFeatureClass.Equals(eventFCName, StringComparison.OrdinalIgnoreCase)));

                // A lock blocks when it is on the same network and route and is either a
                // route-only lock (no event feature class) or on the same event feature class,
                // compared ignoring case.
                bool addToAcquireLocks = true;
                bool downgradeToRouteLock = true;

                foreach (var blockingLock in blockingLocks)
                {
                    // A lock held by this same user in another version also blocks.
                    bool blockedBySomeoneElse = !currentUser.Equals(blockingLock.LockUser, StringComparison.OrdinalIgnoreCase);
                    bool edittedLocally = editVersion != blockingLock.LockVersion;
                    if (blockedBySomeoneElse || edittedLocally)
                    {
                        addToAcquireLocks = false; // No acquire lock
                        downgradeToRouteLock = false; // We're not touching the existing lock, either (this will be reported later as an unavailable lock)

                        _lockResults.AcquireStatus = esriLockAcquireStatus.esriCouldNotAcquireAllLocks;
                        
                        int? lockLayerId = LockUtil.FindLayerIdForLock(blockingLock, _context.MapInfo, _lrsInfo.Id);
                        _lockResults.UnavailableLocks.Add(new DetailedLockInfo(blockingLock,
                            eventLayer.ParentNetwork.Name, lockLayerId));

                        // Stops at the first foreign lock, so each requested item reports at most
                        // one unavailable lock.
                        break;
                    }

                    // If we meet up to here, it's because it's either an event lock or *our* route lock.
                    if (!string.IsNullOrEmpty(blockingLock.EventFeatureClass))
                    {
                        // An own event lock on this feature class is kept as is and shielded from
                        // release. An own route-only lock leaves downgradeToRouteLock set, so a
                        // new event lock is still written.
                        downgradeToRouteLock = false; // Found an existing event lock.
                        doNotReleaseObjectIds.Add(blockingLock.ObjectId);
                    }
                }

                if (addToAcquireLocks) // Not unavailable
                {
                    // Counted as acquired even when an existing own lock means nothing new is
                    // written.
                    _lockResults.AcquiredLocks.Add(acquireLock);

                    if (downgradeToRouteLock)
                    {
                        RouteLock lockInstance = new RouteLock()
                        {
                            NetworkId = networkId,
                            RouteId = routeId,
                            EventFeatureClass = eventFCName,
                            LockUser = currentUser,
                            LockVersion = editVersion,
                            LockDateTime = currentTime
                        };
                        acquireLocks.Add(lockInstance);
                    }
                }
            }

            // With AllOrNone, one unavailable item cancels every acquisition. Clearing
            // doNotReleaseObjectIds also makes existing event locks releasable again.
            if (_lockRequest.AllOrNone && !_lockResults.UnavailableLocks.IsEmpty())
            {
                _lockResults.AcquiredLocks.Clear();
                acquireLocks.Clear();
                doNotReleaseObjectIds.Clear();
            }

            return acquireLocks;
        }

        private bool CheckReleaseLocks(string lockRootVersion, string targetVersion, string editVersion, bool withPost)
        {
            // A null ReleaseLocks (omitted or JSON null) means release all; an empty array means
            // release nothing.
            bool isReleasing = _lockRequest.ReleaseLocks == null || !_lockRequest.ReleaseLocks.IsEmpty();

            if (isReleasing)
            {
                if (!withPost)
                {
                    // A status is set only when release was explicitly asked for. An omitted
                    // releaseLocks without post returns false silently, while "releaseLocks": null
                    // gives esriPostRequired.
                    if (_lockRequest.IsReleaseLocksExplicitlyNull || !_lockRequest.ReleaseLocks.IsEmpty())
                    {
                        _lockResults.ReleaseStatus = esriLockReleaseStatus.esriPostRequired;
                    }
                    return false;
                }
                else if (targetVersion != lockRootVersion)
                {
                    if (_lockRequest.IsReleaseLocksExplicitlyNull || !_lockRequest.ReleaseLocks.IsEmpty())
                    {
                        _lockResults.ReleaseStatus = esriLockReleaseStatus.esriWrongPostVersion;
                    }
                    return false;
                }
            }

            return isReleasing;
        }

        private IList<RouteLock> GetReleaseLocks(IList<RouteLock> existingLocks, IList<int> doNotReleaseObjectIds,
            string currentUser, string editVersion)
        {
            List<RouteLock> releaseLocks = new List<RouteLock>();
            int invalidCount = 0;

            // Only this user's event locks in this edit version can be released. Route-only locks
            // and the ObjectIds shielded during acquisition are never deleted here.
            List<RouteLock> validExistingLocks = existingLocks.Where(rlock =>
                editVersion == rlock.LockVersion && currentUser.Equals(rlock.LockUser, StringComparison.OrdinalIgnoreCase)
                && !String.IsNullOrEmpty(rlock.EventFeatureClass) && !doNotReleaseObjectIds.Contains(rlock.ObjectId)).ToList();

            if (_lockRequest.ReleaseLocks == null)
            {
                // Release *ALL* event route locks created by the user in the specified unposted version! (TO BE RELEASED)
                releaseLocks = validExistingLocks;

                foreach (var releaseLock in releaseLocks)
                {
                    int? layerId = LockUtil.FindLayerIdForLock(releaseLock, _context.MapInfo, _lrsInfo.Id);

                    _lockResults.ReleasedLocks.Add(new ReleasedLockInfo()
                    {
                        RouteId = releaseLock.RouteId,
                        LayerId = layerId
                    });
                }
            }
            else
            {
                foreach (var releaseLock in _lockRequest.ReleaseLocks)
                {
                    var eventLayer = _context.MapInfo.FindEventLayer(releaseLock.LayerId);
                    var networkId = eventLayer.ParentNetwork.NetworkId;
                    var eventFCName = (eventLayer.EventTable.FeatureClassName ?? "").GetLocalTableName(true);

                    // Every matching lock is deleted, but the request item is reported once. An
                    // item with no match counts as not released.
                    var routeLocks = validExistingLocks.Where(rlock =>
                        rlock.NetworkId == networkId && rlock.RouteId.Equals(releaseLock.RouteId) &&
                        eventFCName.Equals(rlock.EventFeatureClass, StringComparison.OrdinalIgnoreCase)).ToList();

                    if (routeLocks.IsEmpty())
                    {
                        ++invalidCount;
                    }
                    else
                    {
                        releaseLocks.AddRange(routeLocks);
                        _lockResults.ReleasedLocks.Add(new ReleasedLockInfo(releaseLock));
                    }
                }
            }

            // A single unmatched item sets esriCouldNotReleaseAllLocks; the matched ones are still
            // released.
            if (invalidCount > 0)
            {
                _lockResults.ReleaseStatus = esriLockReleaseStatus.esriCouldNotReleaseAllLocks;
            }

            return releaseLocks;
        }

        /// <summary>
        /// There may be prior-existing locks that conflict with acquired locks over the next bits of road which
        /// were just secured (because the prior locks held the other bits of road entirely - covering the portions
        /// which were secured just now). We need to identify those conflicts and release them as they are no
        /// longer valid. If it's someone else's lock, then simply reporting back on it will do. But if it's our own
        /// lock that goes stale as a result of acquiring locks, we need to write that down explicitly. Note that this
        /// only applies to locks that we just acquired - so *only* locks created by us. If we were allowed
        /// to create locks that conflicted with our own existing locks, it's because those locks were made within
        /// the same legacy version (it's not a valid condition now, but sometimes the LRS code gets a little
        /// defensive). In any case, the mutual conflicts wouldn't be addressed in this step, anyway.
        /// </summary>
        /// <param name="lockRepo">The route lock repository.</param>
        /// <param name="workspace">The workspace holding the locks.</param>
        /// <param name="addedLocks">The locks that were just added.</param>
        private void UnacquireIfConflictingLocks(RouteLockRepository lockRepo, IWorkspace workspace, IList<RouteLock> addedLocks)
        {
            // For getting the conflict comparison.
            HashSet<int> addedLocksObjectIds = new HashSet<int>();
            HashSet<int> addedLocksNetworkIds = new HashSet<int>();
            HashSet<string> addedLocksRouteIds = new HashSet<string>();

            foreach (var addedLock in addedLocks)
            {
                addedLocksObjectIds.Add(addedLock.ObjectId);
                addedLocksNetworkIds.Add(addedLock.NetworkId);
                addedLocksRouteIds.Add(addedLock.RouteId);
            }

            // For performing query.
            string query = LockUtil.BuildWhereClause(addedLocksNetworkIds.ToList());

            // Above 1000 values the new locks can come back from the query. They all share this
            // user and version, so the test below never counts them as conflicts.
            if (addedLocksObjectIds.Count <= 1000) // Check if query not too long.
                query = query.AppendWhereClause(addedLocksObjectIds.ToList().BuildSqlInClause("ObjectId"), "AND NOT");
            // SQL NOT IN does not support queries with more than 1000 records. If the addedLocksObjectIds.Count is > 1000,
            // we may end up finding some of the newly added locks again...

            // Find possible conflict locks.
            Stopwatch _stopWatch = Stopwatch.StartNew();
            IList<RouteLock> possiblyConflictingLocks = LockUtil.QueryLocksByRouteId(lockRepo, addedLocksRouteIds.ToList(), query);
            _context.LogDebug(GetType().Name, "Lock query for newly conflicted locks completed in " + _stopWatch.ElapsedMilliseconds + " msec. Locks found: " + possiblyConflictingLocks.Count + ".");

            // Check each lock for conflict.
            List<RouteLock> invalidLocks = new List<RouteLock>();
            foreach (var addedLock in addedLocks)
            {
                // Only the first conflicting lock per added lock is reported.
                RouteLock conflictingLock = possiblyConflictingLocks.FirstOrDefault(rlock =>
                {
                    if (addedLock.NetworkId == rlock.NetworkId && addedLock.RouteId == rlock.RouteId)
                    {
                        if (String.IsNullOrEmpty(rlock.EventFeatureClass) ||
                            rlock.EventFeatureClass.Equals(addedLock.EventFeatureClass, StringComparison.OrdinalIgnoreCase))
                        {
                            return addedLock.LockVersion != rlock.LockVersion ||
                                !addedLock.LockUser.Equals(rlock.LockUser, StringComparison.OrdinalIgnoreCase);

                        }
                    }
                    return false;
                });

                if (conflictingLock != null)
                {
                    invalidLocks.Add(addedLock);

                    string networkName = LockUtil.FindNetworkName(_lrsInfo.Lrs, conflictingLock.NetworkId);
                    int? layerId = LockUtil.FindLayerIdForLock(conflictingLock, _context.MapInfo, _lrsInfo.Id);

                    _lockResults.AcquireStatus = esriLockAcquireStatus.esriCouldNotAcquireAllLocks;
                    _lockResults.UnavailableLocks.Add(new DetailedLockInfo(conflictingLock, networkName, layerId));

                    int? addedLockLayerId = LockUtil.FindLayerIdForLock(addedLock, _context.MapInfo, _lrsInfo.Id);
                    if (addedLockLayerId.HasValue)
                    {
                        // Removes the first acquired entry with the same route and layer. If the
                        // added lock's layer can't be found, the entry stays.
                        int index = _lockResults.AcquiredLocks.FindIndex(item =>
                        {
                            if (item.RouteId == addedLock.RouteId)
                            {
                                return item.LayerId == addedLockLayerId;
                            }
                            return false;
                        });
                        if (index != -1)
                            _lockResults.AcquiredLocks.RemoveAt(index);
                    }
                }
            }

            if (invalidLocks.IsEmpty())
                return;

            // With AllOrNone, one conflict rolls back every lock added in this request.
            if (_lockRequest.AllOrNone && !_lockResults.UnavailableLocks.IsEmpty())
            {
                _lockResults.AcquiredLocks.Clear();
                invalidLocks = addedLocks.ToList();
            }

            // Release the 'false' positives (The new added locks that should be rolled back)
            using (SimpleTransaction transaction = new SimpleTransaction(workspace))
            {
                _stopWatch.Restart();
                lockRepo.Delete(invalidLocks);
                transaction.Commit();

                _context.LogDebug(GetType().Name, "Lock deletion completed in " + _stopWatch.ElapsedMilliseconds + " msec. Locks deleted: " + invalidLocks.Count + ".");
            }
        }

        private ReconcileVersionLockRequest ValidateLocksParameter(string paramName, string lrsId)
        {
            ReconcileVersionLockRequest request = new ReconcileVersionLockRequest();

            // An omitted or JSON-null locks parameter yields an empty request with both lists
            // null.
            if (_context.OperationInput.Exists(paramName))
            {
                // Most common: The Arguments object contains the parameter we're looking for.
                JsonObject json;
                if (_context.OperationInput.TryGetJsonObject(paramName, out json) && json != null)
                {
                    bool? allOrNone;
                    if (json.TryGetAsBoolean("allOrNone", out allOrNone) && allOrNone.HasValue)
                        request.AllOrNone = allOrNone.Value;

                    const string releaseLocks = "releaseLocks";
                    request.AcquireLocks = ParseLockInfoArray(json, "acquireLocks", paramName, lrsId);
                    request.ReleaseLocks = ParseLockInfoArray(json, releaseLocks, paramName, lrsId);
                    // Tells an explicit "releaseLocks": null apart from an omitted property; both
                    // leave ReleaseLocks null.
                    request.IsReleaseLocksExplicitlyNull = json.Exists(releaseLocks) && json.IsNull(releaseLocks);
                }
                else if (!_context.OperationInput.IsNull(paramName))  // May be null value
                {
                    throw new RestException(400, string.Format(Resources.InvalidJsonFormat, paramName));
                }
            }

            return request;
        }

        private ICollection<BasicLockInfo> ParseLockInfoArray(JsonObject json, string propertyName, string locksParamName, string lrsId)
        {
            // Returning null rather than an empty set is what CheckReleaseLocks reads as release
            // all.
            if (!json.Exists(propertyName) || json.IsNull(propertyName))
                return null;  // Not specified at all or null

            object obj;
            json.TryGetObject(propertyName, out obj);

            object[] array = obj as object[]; // JSON array
            if (array == null)
                throw new RestException(400, string.Format(Resources.InvalidParameter, locksParamName),
                    string.Format(Resources.PropertyMustBeNullOrJsonArray, propertyName));

            // Collected in a HashSet, so repeated entries collapse as far as BasicLockInfo
            // equality allows.
            ICollection<BasicLockInfo> lockInfos = new HashSet<BasicLockInfo>();
            for (int i = 0; i < array.Length; i++)
            {
                JsonObject item = array[i] as JsonObject;
                // Item positions in messages are 1-based: the third array entry is reported as
                // item 3.
                if (item == null)
                    throw new RestException(400, string.Format(Resources.InvalidParameter, locksParamName),
                        string.Format(Resources.PropertyItemInvalidJsonObject, propertyName, i + 1));

                string routeId;
                JsonUtil.TryGetStringEx(item, "routeId", out routeId);
                if (String.IsNullOrEmpty(routeId))
                    throw new RestException(400, string.Format(Resources.InvalidParameter, locksParamName),
                        string.Format(Resources.PropertyItemInvalidRouteId, propertyName, i + 1));
    
                long? layerId;
                item.TryGetAsLong("layerId", out layerId);                
                // A missing or negative layer ID is rejected; zero is accepted.
                if ((layerId == null || layerId < 0))
                    throw new RestException(400, string.Format(Resources.InvalidParameter, locksParamName),
                        string.Format(Resources.PropertyItemInvalidLayerId, propertyName, i + 1));

                int layerIdValue = (int)layerId.Value; // We're not expecting layer ids greater than int boundaries.
                // The layer must be an internal event layer of this same LRS.
                EventLayerInfo eventLayerInfo = _context.MapInfo.FindEventLayer(layerIdValue);
                if (eventLayerInfo == null)
                    throw new RestException(400, string.Format(Resources.InvalidParameter, locksParamName),
                        string.Format(Resources.PropertyItemLayerNotEventLayer, propertyName, i + 1));
                else if (eventLayerInfo.LrsInfo.Id != lrsId)
                    throw new RestException(400, string.Format(Resources.InvalidParameter, locksParamName),
                        string.Format(Resources.PropertyItemEventLayerHasInvalidLrsId, propertyName, i + 1));
                else if (eventLayerInfo.IsExternal)
                    throw new RestException(400, string.Format(Resources.InvalidParameter, locksParamName),
                        string.Format(Resources.PropertyItemEventLayerNotInternal, propertyName, i + 1));

                lockInfos.Add(new BasicLockInfo()
                {
                    RouteId = routeId,
                    LayerId = layerIdValue                      
                });
            }
            return lockInfos;
        }

        private void ValidateRouteIds(IVersion2 editVersion)
        {
            IEnumerable<BasicLockInfo> lockInfos = Enumerable.Empty<BasicLockInfo>();

            // Acquire and release items are both checked against the edit version.
            if (!_lockRequest.AcquireLocks.IsEmpty())
                lockInfos = lockInfos.Concat(_lockRequest.AcquireLocks);

            if (!_lockRequest.ReleaseLocks.IsEmpty())
                lockInfos = lockInfos.Concat(_lockRequest.ReleaseLocks);

            LockUtil.ValidateRouteIds(lockInfos, _context.MapInfo, _lrsInfo.Lrs, editVersion);
        }
    }
}
