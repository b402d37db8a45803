/*
 * Answers the lock query operation: it resolves the LRS from the lrsId parameter, requires
 * conflict prevention on it, and runs the caller's where clause through a lock repository opened
 * with the current lock user's name. Each lock found is returned as detailed JSON that also
 * carries its network's name and the map layer id it belongs to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.SOESupport;
using ESRI.Solutions.AdvancedLRS.Core;
using ESRI.Solutions.AdvancedLRS.Core.DAL;
using ESRI.Solutions.LRSServer.Model;
using ESRI.Solutions.LRSServer.Parameters;
using ESRI.Solutions.LRSServer.Properties;
using ESRI.Solutions.LRSServer.Utils;

namespace ESRI.Solutions.LRSServer.Handlers
{
    /// <summary>
    ///   Handles request for querying the locks of an LRS
    /// </summary>
    internal class QueryLocksHandler : ILrsRestHandler
    {
        private const string _whereParameter = "where";

        public object HandleRequest(LrsRestContext context)
        {
            LrsInfo lrsInfo = ValidationUtil.GetLrsId(context.MapInfo, context.OperationInput, "lrsId");
            LockUtil.ValidateConflictPreventionEnabled(lrsInfo);
            Lrs lrs = lrsInfo.Lrs;

            // GetString gives null when the where parameter is missing, so the filter gets an
            // empty where clause rather than null.
            string whereClause = ValidationUtil.GetString(context.OperationInput, _whereParameter) ?? "";

            string username = LockUtil.GetLockUsername(context);
            RouteLockRepository lockRepo = new RouteLockRepository(lrs.FeatureWorkspace, lrs.UserSchemaPrefix, username);

            IList<RouteLock> locks;
            try
            {
                // A malformed where clause fails here or in GetMultipleAsList. Either way the full
                // exception is logged and the client gets a 400 that names the where parameter,
                // with the exception message as detail.
                IQueryFilter filter = new QueryFilterClass { WhereClause = whereClause };
                locks = lockRepo.GetMultipleAsList(filter);
            }
            catch (Exception ex)
            {
                context.LogError(GetType().Name, "Unable to query the locks with where clause '" + whereClause + "'. " + ex.ToString());
                throw new RestException(400, string.Format(Resources.InvalidParameter, _whereParameter), ex.Message);
            }

            // Select is lazy, so the network name and layer id lookups run only when ToArray
            // enumerates the sequence below.
            var lockInfos = locks.Select(rlock => new DetailedLockInfo(rlock,
                                                                       LockUtil.FindNetworkName(lrs, rlock.NetworkId),
                                                                       LockUtil.FindLayerIdForLock(rlock, context.MapInfo, lrsInfo.Id)));

            JsonObject result = new JsonObject();
            result.AddArray("locks", lockInfos.Select(info => info.ToJson()).ToArray());
            return result;
        }
    }
}
