/*
 * Supports route locking in a REST service by turning the request user into a lock owner name and
 * mapping a lock to its map layer ID. It also builds filters and batched queries over the lock
 * repository and checks lock requests before they are acted on. Request checking runs in two
 * stages: ValidateLockInfoArray parses each routeId/layerId pair and checks the layer against the
 * map and LRS. ValidateRouteIds then confirms those route IDs exist in the network feature class
 * or, failing that, the redline feature class of the edit version. Failures become RestException
 * with status 400 for bad input or 500 for missing configuration.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.SOESupport;
using ESRI.Solutions.AdvancedLRS.Core;
using ESRI.Solutions.AdvancedLRS.Core.DAL;
using ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods;
using ESRI.Solutions.AdvancedLRS.Core.Utils;
using ESRI.Solutions.LRSServer.Model;
using ESRI.Solutions.LRSServer.Parameters;
using ESRI.Solutions.LRSServer.Properties;

namespace ESRI.Solutions.LRSServer.Utils
{
    internal static class LockUtil
    {
        /// <summary>
        /// Returned when the request carries no user name, so a lock owner is never empty.
        /// </summary>
        private static readonly string AnonymousWebUser = @":AnonymousWebUser";

        /// <summary>
        ///   Gets the lock username for the current user.
        /// </summary>
        /// <returns>
        ///   The lock username for the current user.
        /// </returns>
        public static string GetLockUsername(LrsRestContext context)
        {
            string user = context.GetRequestUser();
            if (string.IsNullOrEmpty(user))
                return AnonymousWebUser;
            // A name of the form "name@domain" becomes "domain\name", for example "jsmith@corp"
            // gives "corp\jsmith"; the split is at the first '@', so "a@b@c" gives "b@c\a". Names
            // without '@' are returned unchanged.
            var sepIdx = user.IndexOf('@');
            if (sepIdx != -1)
            {
                var name = user.Substring(0, sepIdx);
                var domain = user.Substring(sepIdx + 1);
                user = domain + @"\" + name;
            }
            return user;
        }

        /// <summary>
        ///   Returns the name of the network with the specified network ID, or the empty string if not defined.
        /// </summary>
        /// <param name="lrs">The LRS.</param>
        /// <param name="networkId">The network ID.</param>
        /// <returns>The network name, or the empty string if not found.</returns>
        public static string FindNetworkName(Lrs lrs, int networkId)
        {
            // FirstOrDefault yields null when no network has the ID, and the empty string is
            // passed as the fallback for that case.
            return lrs.Networks.FirstOrDefault(net => net.NetworkId == networkId).Maybe(net => net.Name, @"");
        }

        /// <summary>
        ///   Find the layer ID for a specified lock based on its network ID and event layer.
        /// </summary>
        /// <param name="rlock">The route lock.</param>
        /// <param name="mapInfo">The map to search.</param>
        /// <param name="lrsId">The LRS ID.</param>
        /// <returns>
        ///   The layer ID, or <c>null</c> if a corresponding layer cannot be found.
        /// </returns>
        public static int? FindLayerIdForLock(RouteLock rlock, MapInfo mapInfo, string lrsId)
        {
            // Stays null when no layer of the given LRS matches the lock.
            int? layerId = null;

            // An empty event feature class name marks a lock on a network layer; otherwise the
            // lock belongs to an event layer.
            if (string.IsNullOrEmpty(rlock.EventFeatureClass))
            {
                // Lock applied to network layer.
                NetworkLayerInfo lockLayer = mapInfo.NetworkLayers.FirstOrDefault(
                    layer => layer.LrsInfo.Id == lrsId && layer.Network.NetworkId == rlock.NetworkId);
                if (lockLayer != null)
                    layerId = lockLayer.LayerId;
            }
            else
            {
                // Lock applied to event layer
                string tableName = rlock.EventFeatureClass.GetLocalTableName();
                // Only event layers of the given LRS are considered, and the lock's local table
                // name is compared with each layer's normalized table name ignoring case; the
                // first match wins.
                EventLayerInfo lockLayer = mapInfo.EventLayers.FirstOrDefault(
                    layer => layer.LrsInfo.Id == lrsId &&
                             tableName.Equals(layer.NormalizedTableName, System.StringComparison.OrdinalIgnoreCase));
                if (lockLayer != null)
                    layerId = lockLayer.LayerId;
            }

            return layerId;
        }

        /// <summary>
        ///   Builds the where clause for querying locks.
        /// </summary>
        /// <param name="networkIds">The network ids, or null if not specified.</param>
        /// <param name="versionName">Name of the version.</param>
        /// <param name="userName">Name of the user.</param>
        /// <returns></returns>
        public static string BuildWhereClause(IList<int> networkIds = null, string versionName = null, string userName = null)
        {
            // Each supplied filter is joined with AND; when no argument is given the result is the
            // empty string. With a version and a user, the result is a LockVersion equality
            // followed by AND and an UPPER(LockUser) comparison.
            string where = "";
            if (!string.IsNullOrEmpty(versionName))
            {
                where = where.AppendWhereClause(
                    @"LockVersion=" + versionName.EscapeSingleQuotes().Enquote(), @"AND");
            }
            // The user name is upper-cased with invariant culture before escaping so it compares
            // against UPPER(LockUser) without regard to case.
            if (!string.IsNullOrEmpty(userName))
            {
                where = where.AppendWhereClause(
                    @"UPPER(LockUser)=" + userName.ToUpperInvariant().EscapeSingleQuotes().Enquote(), @"AND");
            }
            // Network IDs are added as an IN clause on NetworkId.
            if (!networkIds.IsEmpty())
            {
                where = where.AppendWhereClause(networkIds.BuildSqlInClause(@"NetworkId"), @"AND");
            }
            return where;
        }

        /// <summary>
        /// Queries, in batches, the locks for the specified routes.
        /// </summary>
        /// <param name="lockRepo">The lock repo.</param>
        /// <param name="routeIds">The route IDs.</param>
        /// <param name="extraWhereClause">The extra where clause or null.</param>
        /// <returns></returns>
        public static IList<RouteLock> QueryLocksByRouteId(RouteLockRepository lockRepo, IList<string> routeIds, string extraWhereClause)
        {
            // Route IDs are queried at most 1000 at a time to keep each IN clause bounded. For
            // 2500 IDs the batches cover indexes 0 to 999, 1000 to 1999 and 2000 to 2499; an empty
            // list runs no query and returns an empty list.
            const int BATCH_SIZE = 1000;
            var results = new List<RouteLock>();
            for (int i = 0; i < routeIds.Count; i += BATCH_SIZE)
            {
                int j = System.Math.Min(i + BATCH_SIZE, routeIds.Count);
                IQueryFilter qf = new QueryFilterClass();
                qf.WhereClause = routeIds.BuildSqlInClause(i, j, @"RouteId", stringFields: true);
                // The extra filter is appended to every batch, so each query combines its slice of
                // route IDs with the same condition.
                qf.AppendWhereClause(extraWhereClause, @"AND");
                IList<RouteLock> batch = lockRepo.GetMultipleAsList(qf, recycleCursors: true);

                // Results keep the order of the batches; nothing is deduplicated across batches.
                results.AddRange(batch);
            }

            return results;
        }

        /// <summary>
        /// Validates that conflict prevention is enabled, otherwise throws a RestException.
        /// </summary>
        /// <param name="lrsInfo">The LRS information.</param>
        public static void ValidateConflictPreventionEnabled(LrsInfo lrsInfo)
        {
            // The LRS is refreshed before checking so the current setting is used. Locking
            // requires both conflict prevention and a versioned workspace; if either is missing
            // the request fails with 400.
            Lrs lrs = lrsInfo.RefreshLrs();
            if (!lrs.ConflictPreventionEnabled || !(lrs.FeatureWorkspace is IVersion))
                throw new RestException(400, Resources.ConflictPreventionDisabled);
        }

        /// <summary>
        /// Gets the lock root version name for the specified LRS information.
        /// </summary>
        /// <param name="lrs">The LRS.</param>
        /// <returns></returns>
        public static string GetLockRootVersionName(Lrs lrs)
        {
            // The lock root version is the LRS default version name; when it is not set the call
            // fails with 500.
            string rootVerName = lrs.DefaultVersionName;
            if (string.IsNullOrEmpty(rootVerName))
                throw new RestException(500, Resources.LockRootVersionNotConfigured);
            try
            {
                // Opening the version checks that it exists; any failure there is reported as a
                // 500 that names the version.
                IVersion rootVer = (IVersion)LrsLayerUtil.GetVersionedWorkspace(lrs.FeatureWorkspace, rootVerName,
                                                                      VersionType.gdbVersion);
            }
            catch
            {
                throw new RestException(500, string.Format(Resources.LockRootVersionNotFound, rootVerName));
            }
            return rootVerName;
        }

        //Validates the array of lock information, in the form [{ routeId: string, layerId: int }*]
        public static ICollection<BasicLockInfo> ValidateLockInfoArray(JsonObject json, string paramName,
            MapInfo mapInfo, string lrsId, bool allowNetworkLayerIds)
        {
            // Validated pairs are collected into a set and returned to the caller.
            ICollection<BasicLockInfo> locks = new HashSet<BasicLockInfo>();
            IList<JsonObject> routeJsonArray = ValidationUtil.GetJsonObjectArray(json, paramName, true);
            for (int i = 0; i < routeJsonArray.Count; i++)
            {
                JsonObject o = routeJsonArray[i];

                string routeId;
                o.TryGetStringEx("routeId", out routeId);
                // Item numbers in error messages are 1-based (i + 1), so the first array element
                // is reported as item 1.
                if (string.IsNullOrEmpty(routeId))
                    throw new RestException(400, string.Format(Resources.InvalidParameter, paramName), string.Format(Resources.InvalidItemProperty, i+1, "routeId"));
                long? lyrId;
                o.TryGetAsLong("layerId", out lyrId);
                // layerId must be present and not negative.
                if (!lyrId.HasValue || lyrId.Value < 0)
                    throw new RestException(400, string.Format(Resources.InvalidParameter, paramName), string.Format(Resources.InvalidItemProperty, i + 1, "layerId"));
                
                int layerId = (int) lyrId.Value;
                // Event layers are checked first; such a layer must belong to the same LRS and
                // must not be external.
                EventLayerInfo eventLayerInfo = mapInfo.FindEventLayer(layerId);
                if (eventLayerInfo != null)
                {
                    if (eventLayerInfo.LrsInfo.Id != lrsId)
                        throw new RestException(400, string.Format(Resources.InvalidParameter, paramName), string.Format(Resources.ItemEventLayerHasInvalidLrsId, i + 1));
                    if (eventLayerInfo.IsExternal)
                        throw new RestException(400, string.Format(Resources.InvalidParameter, paramName), string.Format(Resources.ItemEventLayerNotInternal, i + 1));
                }
                else
                {
                    // A layer that is not an event layer is accepted only when network layer IDs
                    // are allowed. It must then be a network layer of the same LRS, and each
                    // failure has its own message.
                    if (!allowNetworkLayerIds)
                        throw new RestException(400, string.Format(Resources.InvalidParameter, paramName), string.Format(Resources.ItemLayerNotEventLayer, i + 1));
                    NetworkLayerInfo networkLayerInfo = mapInfo.FindNetworkLayer(layerId);
                    if (networkLayerInfo == null)
                        throw new RestException(400, string.Format(Resources.InvalidParameter, paramName), string.Format(Resources.ItemLayerNotEventOrNetworkLayer, i + 1));
                    if (networkLayerInfo.LrsInfo.Id != lrsId)
                        throw new RestException(400, string.Format(Resources.InvalidParameter, paramName), string.Format(Resources.ItemNetworkLayerHasInvalidLrsId, i + 1));
                }

                locks.Add(new BasicLockInfo { RouteId = routeId, LayerId = layerId});
            }
            return locks;
        }

        //Validates that all route ids in lock object exist in the underlying network.
        public static void ValidateRouteIds(IEnumerable<BasicLockInfo> locks, MapInfo mapInfo, Lrs lrs,
            IVersion2 editVersion)
        {
            // Times the lookups for the debug log written after the network loop.
            Stopwatch stopWatch = Stopwatch.StartNew();

            //Gather route ids by network id
            var routeIds = new Dictionary<int, HashSet<string>>();
            foreach (BasicLockInfo lockInfo in locks)
            {
                // Locks whose layer has no network ID are not grouped and so are never checked.
                int? networkId = mapInfo.FindNetworkIdForLayer(lockInfo.LayerId);
                if (networkId.HasValue)
                    routeIds.GetOrAdd(networkId.Value).Add(lockInfo.RouteId);
            }

            //Iterate over networks and search appropriate feature class for qualified routes
            foreach (var kvp in routeIds)
            {
                int networkId = kvp.Key;
                HashSet<string> uniqueIds = kvp.Value;

                try
                {
                    //Search network feature class for route ids
                    using (ComReleaser comReleaser = new ComReleaser())
                    {
                        // First throws if the network ID is unknown; the catch below turns that
                        // into a warning.
                        Network network = lrs.Networks.First(net => net.NetworkId == networkId);
                        IFeatureClass networkFc = DynamicFeatureClass.GetNetworkFeatureClass(lrs,
                            network, editVersion.VersionName);

                        string fieldName = network.PersistedFeatureClassRouteIdFieldName;
                        int fieldIndex = networkFc.FindField(fieldName);
                        bool useQuotes = networkFc.Fields.IsStringFieldType(fieldName);

                        IQueryFilter qf = new QueryFilterClass();
                        qf.SubFields = fieldName;
                        // All unique IDs for one network go into a single IN clause, quoted when
                        // the route ID field is a string field. SubFields and the distinct clause
                        // limit the result to the route ID values.
                        qf.WhereClause = uniqueIds.ToList().BuildSqlInClause(fieldName, useQuotes);
                        qf.AddDistinctClause(networkFc);

                        // The cursor is owned by the ComReleaser and released when the using block
                        // ends.
                        IFeatureCursor cursor = networkFc.Search(qf, true);
                        comReleaser.ManageLifetime(cursor);

                        IFeature feature;
                        while ((feature = cursor.NextFeature()) != null)
                        {
                            string routeId = feature.Value[fieldIndex].ToNullableString();
                            // Each found ID is removed, so the set ends up holding only the IDs
                            // that were not found.
                            uniqueIds.Remove(routeId);
                        }
                    }

                    //Search redline feature class for any missed route ids
                    if (!uniqueIds.IsEmpty())
                    {
                        // IDs not found in the network are looked up in the redline feature class
                        // opened from the edit version, using the redline route ID field.
                        using (ComReleaser comReleaser = new ComReleaser())
                        {
                            IFeatureClass redlineFc =
                                ((IFeatureWorkspace) editVersion).OpenFeatureClass(lrs.GetFullyQualifiedName(lrs.RedlineFCName));
                            string fieldName = lrs.FieldNames.Redline.RouteId;
                            int fieldIndex = redlineFc.FindField(fieldName);
                            bool useQuotes = redlineFc.Fields.IsStringFieldType(fieldName);

                            IQueryFilter qf = new QueryFilterClass();
                            qf.SubFields = fieldName;
                            qf.WhereClause = uniqueIds.ToList().BuildSqlInClause(fieldName, useQuotes);
                            qf.AddDistinctClause(redlineFc);

                            IFeatureCursor cursor = redlineFc.Search(qf, true);
                            comReleaser.ManageLifetime(cursor);

                            IFeature feature;
                            while ((feature = cursor.NextFeature()) != null)
                            {
                                string routeId = feature.Value[fieldIndex].ToNullableString();
                                uniqueIds.Remove(routeId);
                            }
                        }
                    }
                }
                catch (System.Exception e)
                {
                    LrsRestContext.LogWarningMessage(
                        @"Unable to validate route IDs for locking on LRS network ID " + networkId +
                        @". " + e);
                    // On any error the network's set is cleared after a warning is logged, so its
                    // IDs are treated as found and do not cause a 400.
                    uniqueIds.Clear();
                }
            }

            LrsRestContext.LogDebugMessage(@"Route ID validation completed in " + stopWatch.ElapsedMilliseconds + @" msec.");

            //Assemble error message for any missing route ids
            var errorMessages = new List<string>();
            // Each network that still has missing IDs yields one message naming the network and
            // listing the IDs, comma-separated.
            foreach (var kvp in routeIds)
            {
                HashSet<string> uniqueIds = kvp.Value;
                if (!uniqueIds.IsEmpty())
                {
                    int networkId = kvp.Key;
                    string networkName = lrs.Networks.First(net => net.NetworkId == networkId).Name;
                    errorMessages.Add(string.Format(Resources.NetworkRouteIdsNotFound, networkName,
                        string.Join(@", ", uniqueIds.ToArray())));
                }
            }

            // All missing IDs across networks are reported together in one 400 error.
            if (!errorMessages.IsEmpty())
                throw new RestException(400, Resources.RouteIdsNotFoundInNetworksAndRedlines, errorMessages);
        }
    }
}
