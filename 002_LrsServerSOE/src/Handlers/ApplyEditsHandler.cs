using System;
using System.Collections.Generic;
using System.Diagnostics;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.SOESupport;
using ESRI.Solutions.AdvancedLRS.Core;
using ESRI.Solutions.AdvancedLRS.Core.Cache;
using ESRI.Solutions.AdvancedLRS.Core.DAL;
using ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods;
using ESRI.Solutions.AdvancedLRS.Core.Utils;
using ESRI.Solutions.LRSServer.Editing;
using ESRI.Solutions.LRSServer.Model;
using ESRI.Solutions.LRSServer.Parameters;
using ESRI.Solutions.LRSServer.Properties;
using ESRI.Solutions.LRSServer.Utils;
using System.Linq;

namespace ESRI.Solutions.LRSServer.Handlers
{
    /// <summary>
    /// Applies the edits of one request to one or more event layers. Every step before the edit
    /// session only validates, loads or checks, so a rejected request stops before anything is
    /// written.
    /// </summary>
    internal class ApplyEditsHandler : ILrsRestHandler
    {
        private const string _editsParameter = "edits";

        private LrsRestContext _context;

        private IDictionary<String, EditCaches> _caches = new Dictionary<string, EditCaches>();

        public object HandleRequest(LrsRestContext context)
        {
            _context = context;

            // Can handle edits for more than one layer
            // There may be nothing to do this time around
            IList<LayerEdits> layerEdits = ValidateEditsParameter();
            // But we still need a workspace to be able to handle versioning properly
            IWorkspace workspace = GetEditWorkspace(layerEdits);
            // GetEditWorkspace returns null only for an empty list, so an empty edits array ends
            // here with a 500.
            if (workspace == null)
            {
                throw new RestException(500, Resources.InvalidEditWorkspace);
            }
            LrsLayerUtil.RefreshVersion(workspace as IVersion);

            // Only the first layer's LRS is refreshed. ValidateEditsParameter checks that layers
            // share a workspace, not that they share an LRS.
            if (!layerEdits.IsEmpty())
            {
                // All edits must be for the same LRS, so there is no need to check them
                layerEdits[0].LayerInfo.LrsInfo.RefreshLrs();
            }

            // Having checked everything else, we can go ahead and validate and prepare the edits
            IList<IEventEditor> editors = PrepareEditors(layerEdits, workspace);

            // Since it doesn't provide anything else, we use this to preload routes
            CacheRoutesAndRedlines(editors, layerEdits, workspace);

            // Data ownership
            CheckLocks(editors, workspace);

            // And now we can get serious.
            context.LogDebug(GetType().Name, "Starting edit session.");
            // All layers go through one session. SaveAndStop is reached only if every editor
            // succeeds, and an exception skips it and leaves the session to Dispose.
            using (var session = new ReconcilingEditSession(workspace))
            {
                // While the edits are stored as whole rows, the way they are applied
                // doesn't break things down by row, but rather by attribute (and of course geometry)
                var sw = new Stopwatch();
                foreach (var editor in editors)
                {
                    context.LogDebug(GetType().Name, "Applying edits to layer ID " + editor.LayerInfo().LayerId + ".");
                    sw.Restart();
                    editor.ApplyEdits();
                    context.LogDebug(GetType().Name, "Layer edits applied in " + sw.ElapsedMilliseconds + " msec.");
                }

                // After all the edits are done, save them and stop the session
                sw.Restart();
                session.SaveAndStop();
                context.LogDebug(GetType().Name, "Saved edit session in " + sw.ElapsedMilliseconds + " msec.");
            }

            // Done
            return JsonBuilder.BuildSuccessObject();
        }

        private IList<LayerEdits> ValidateEditsParameter()
        {
            IList<JsonObject> editsList = ValidationUtil.GetJsonObjectArray(_context.OperationInput, _editsParameter, required: true);

            var returnList = new List<LayerEdits>();
            IWorkspace workspace = null;

            for (int i = 0; i < editsList.Count; i++)
            {
                var edits = new LayerEdits(editsList[i]);
                string errorMessage;
                if (!edits.IsValid(out errorMessage))
                {
                    // Item numbers in messages are one-based, so i + 1.
                    throw new RestException(400, string.Format(Resources.InvalidParameter, _editsParameter),
                        string.Format(Resources.InvalidItemWithDetails, i + 1, errorMessage));
                }

                if (edits.LayerId < 0)
                {
                    throw new RestException(400, string.Format(Resources.InvalidParameter, _editsParameter),
                        string.Format(Resources.InvalidItemLayerId, i + 1));
                }

                EventLayerInfo layer = _context.MapInfo.FindEventLayer(edits.LayerId);
                if (layer != null)
                {
                    if (layer.IsExternal)
                    {
                        throw new RestException(400, string.Format(Resources.InvalidParameter, _editsParameter),
                            string.Format(Resources.ItemExternalEventLayerNotEditable, i + 1));
                    }

                    edits.LayerInfo = layer;
                }
                else
                {
                    throw new RestException(400, string.Format(Resources.InvalidParameter, _editsParameter),
                        string.Format(Resources.ItemLayerNotEditable, i + 1));
                }

                IFeatureClass fc = _context.GetDataSource(edits.LayerId);
                IWorkspace fcWs = fc.GetWorkspace();
                if (!IsSupportedEditingWorkspace(fcWs))
                {
                    throw new RestException(400, string.Format(Resources.InvalidParameter, _editsParameter),
                        string.Format(Resources.ItemWorkspaceNotEditable, i + 1));
                }
                // The first layer's workspace is the reference. Every later layer must match it so
                // that a single edit session can cover all of them.
                if (workspace == null)
                {
                    workspace = fcWs;
                }
                else if (!workspace.IsSameWorkspace(fcWs))
                {
	                throw new RestException(400, string.Format(Resources.InvalidParameter, _editsParameter), Resources.EditableLayersMustHaveSameWorkspace);
                }
                // This may be replaced in GetEditWorkspace when a gdbVersion is requested.
                edits.FeatureClass = fc;
                returnList.Add(edits);
            }

            return returnList;
        }

        private Boolean IsSupportedEditingWorkspace(IWorkspace ws)
        {
            if (ws == null)
            {
                return false;
            }

            // Only remote database workspaces are accepted. Any other workspace type is rejected
            // for editing.
            if (ws.Type != esriWorkspaceType.esriRemoteDatabaseWorkspace)
            {
                return false;
            }

            return true;
        }

        private IWorkspace GetEditWorkspace(IList<LayerEdits> layerEdits)
        {
            if (layerEdits.IsEmpty())
            {
                return null;
            }

            // All edited features come from the same workspace
            IWorkspace sourceWorkspace = layerEdits[0].FeatureClass.GetWorkspace();

            // The default result is to just stick with the source workspace
            IWorkspace result = ValidationUtil.GetGdbVersion(sourceWorkspace, _context.OperationInput, "gdbVersion");

            if (result == null)
            {
                // The empty default applies when the workspace is not an IVersion. It is used only
                // for the log line.
                var defaultVersionName = Maybe.Select(sourceWorkspace as IVersion, version => version.VersionName, "");
                _context.LogDebug(GetType().Name, "Applying edits to GDB version " + defaultVersionName + " configured in map document.");
                return sourceWorkspace;
            }

            // Use the requested version.
            // Need to update event feature classes to point at the right place
            sourceWorkspace = result;
            String versionName = (result as IVersion).VersionName;
            _context.LogDebug(GetType().Name, "Applying edits to GDB version " + versionName );
            // The feature classes are reopened against the requested version, so editors write
            // there rather than to the map document's version.
            foreach (var edit in layerEdits)
            {
                EventLayerInfo info = edit.LayerInfo;
                edit.FeatureClass = DynamicFeatureClass.GetEventFeatureClass(
                    info.LrsInfo.Lrs,
                    info.ParentNetwork,
                    info.EventTable,
                    info.EventTable.Name,
                    gdbVersion: versionName);
            }

            return result;
        }

        private IList<IEventEditor> PrepareEditors(IList<LayerEdits> layerEdits, IWorkspace editWorkspace)
        {
            IList<IEventEditor> editors = new List<IEventEditor>();
            var sw = new Stopwatch();

            foreach (LayerEdits le in layerEdits)
            {
                sw.Restart();
                // This is fetched before the editor is created so that layers on the same network
                // share one set of caches.
                EditCaches cache = GetEditCaches(le.LayerInfo, editWorkspace);
                IEventEditor editor;
                switch (le.LayerInfo.LayerType)
                {
                    case esriLRSLayerType.esriLRSLinearEventLayer:
                    case esriLRSLayerType.esriLRSPointEventLayer:
                        editor = new EventEditor(_context, le, cache);
                        break;
                    default:
	                    // Only linear and point event layers can be edited.
	                    throw new RestException(400, string.Format(Resources.UnsupportedEditLayerType, le.LayerId));
                }
                editor.Prepare();
                editors.Add(editor);
                _context.LogDebug(GetType().Name, "Prepared layer " + le.LayerId + " editor in " + sw.ElapsedMilliseconds + " msec.");
            }
            return editors;
        }

        private void CheckLocks(IList<IEventEditor> editors, IWorkspace editWorkspace)
        {
            // Fast exit if we don't need to check
            if (!(editWorkspace is IVersion) || editors.IsEmpty() || !editors[0].LayerInfo().LrsInfo.Lrs.ConflictPreventionEnabled)
            {
                return;
            }

            String version = ((IVersion)editWorkspace).VersionName;
            String username = LockUtil.GetLockUsername(_context);
            _context.LogDebug(GetType().Name, "Conflict prevention username: " + username);

            // We are going to do two things:
            // 1. Check for routes in areas where we are editing that are locked by someone else
            // (Technically, we could do this more cheaply by examining only locked routes, but we could get into trouble versus very long-lived locks)
            // 2. Determine what locks, if any, we need to add (via BasicLockInfo -> RouteLock)
            ICollection<int> networkIds = new HashSet<int>();
            // Multiple scenarios/events may affect the same routes, so that's where the HashSets come in
            ISet<string> routeIds = new HashSet<string>();
            foreach (IEventEditor editor in editors)
            {
                // Layers that can span routes take no part in either the lock query or the lock
                // check.
                if (!editor.LayerInfo().CanSpanRoutes)
                {
                    networkIds.Add(editor.LayerInfo().ParentNetwork.NetworkId);
                    routeIds.UnionWith(editor.Statistics().AddedRouteIds());
                    routeIds.UnionWith(editor.Statistics().UpdatedRouteIds());
                    routeIds.UnionWith(editor.Statistics().DeletedRouteIds());
                }
            }

            // Locks are limited to the touched networks, this version and this user.
            String where = LockUtil.BuildWhereClause(networkIds.ToList(), version, username);
            Lrs lrs = editors[0].LayerInfo().LrsInfo.Lrs;
            var repository = new RouteLockRepository(lrs.FeatureWorkspace, lrs.UserSchemaPrefix, username);
            var sw = Stopwatch.StartNew();
            // Different event layers can have overlapping routes, so we need to store locks by route ID and ignore the event feature class
            var lockList = LockUtil.QueryLocksByRouteId(repository, routeIds.ToList(), where);
            _context.LogDebug(GetType().Name, "Lock query completed in " + sw.ElapsedMilliseconds + " msec. Locks found: " + lockList.Count + ".");

            // Now check if everything we need is present
            var missingLockList = new HashSet<BasicLockInfo>();
            foreach (IEventEditor editor in editors)
            {
                if (!editor.LayerInfo().CanSpanRoutes)
                {
                    EventLayerInfo eLayer = editor.LayerInfo();

                    int networkId = eLayer.ParentNetwork.NetworkId;
                    // We will have to pull apart whole table names when we want to store specific kinds of locks (by layer)...
                    string eventFC = (eLayer.EventTable.FeatureClassName ?? "").GetLocalTableName(true);
                    foreach (string routeId in editor.Statistics().AddedRouteIds().Concat(editor.Statistics().UpdatedRouteIds()).Concat(editor.Statistics().DeletedRouteIds()).Distinct())
                    {
                        // If the total list includes the route with the same network and event feature classes, we're fine, otherwise, we need to report it
                        if (!lockList.Any(rlock => rlock.NetworkId == networkId && rlock.RouteId == routeId && (String.IsNullOrEmpty(rlock.EventFeatureClass) || (eventFC.Equals(rlock.EventFeatureClass, StringComparison.OrdinalIgnoreCase)))))
                        {
                            missingLockList.Add(new BasicLockInfo { LayerId = eLayer.LayerId, RouteId = routeId });
                        }
                    }
                }
            }

            // Every missing lock is gathered first, so one error lists all of them.
            if (!missingLockList.IsEmpty())
            {
                JsonObject errorObject = JsonBuilder.BuildErrorObject(400, Resources.EditLocksNotAcquired);
                errorObject.AddArray("missingLocks", missingLockList.Select(item => item.ToJson()).ToArray());
                throw new RestException(errorObject);
            }
        }

        private void CacheRoutesAndRedlines(IList<IEventEditor> editors, IList<LayerEdits> edits, IWorkspace editWorkspace)
        {
            var sw = Stopwatch.StartNew();
            // Loaded features are shared per network, but edits can be declared in any order, so we need to determine the full set to be cached per network
            foreach (IEventEditor ee in editors)
            {
                EditCaches caches = GetEditCaches(ee.LayerInfo(), editWorkspace);
                caches.RouteIdsForRouteCaching.UnionWith(ee.Statistics().AddedRouteIds());
                caches.RouteIdsForRouteCaching.UnionWith(ee.Statistics().UpdatedRouteIds());
                caches.RouteIdsForRedlineCaching.UnionWith(ee.Statistics().AddedRedlineRouteIds());
                if (caches.SupportsLines)
                {
                    caches.RouteIdsForLineCaching.UnionWith(ee.Statistics().AddedLineRouteIds());
                    caches.RouteIdsForLineCaching.UnionWith(ee.Statistics().UpdatedLineRouteIds());
                    // If we are applying data ownership checks/conflict prevention locking, we need to pre-check deletes for spatial constraints, too
                    if (ee.LayerInfo().LrsInfo.Lrs.ConflictPreventionEnabled)
                    {
                        caches.RouteIdsForRouteCaching.UnionWith(ee.Statistics().DeletedLineRouteIds());
                        caches.RouteIdsForLineCaching.UnionWith(ee.Statistics().DeletedLineRouteIds());
                    }
                }
            }
            // We can do one load of the cache for each LRS/network, which is much faster
            foreach (EditCaches caches in _caches.Values)
            {
                caches.RouteCache.Load(caches.RouteIdsForRouteCaching);
                caches.RedlineCache.Load(caches.RouteIdsForRedlineCaching);
                if (caches.SupportsLines)
                {
                    ICollection<string> lineRouteIds = caches.RouteIdsForLineCaching;
                    // The line cache is keyed by line ID, which is read from routes already in the
                    // route cache, so the route cache must load first. A line route that is not in
                    // the route cache, or whose LineId is empty, adds nothing.
                    var lineIdsToCache = caches.RouteCache.GetAll().Where(route => !String.IsNullOrEmpty(route.LineId) && lineRouteIds.Contains(route.RouteId)).Select(route => route.LineId).ToHashSet();
                    caches.LineRouteCache.Load(lineIdsToCache);
                }
            }
            _context.LogDebug(GetType().Name, "Route features loaded in " + sw.ElapsedMilliseconds + " msec.");
        }

        private EditCaches GetEditCaches(EventLayerInfo eventLayer, IWorkspace editWorkspace)
        {
            String networkKey = LrsLayerUtil.LrsNetworkKey(eventLayer.LrsInfo, eventLayer.ParentNetwork);
            // There is one EditCaches per LRS and network key. The edit workspace passed on the
            // first call for a key is the one the caches keep.
            return _caches.GetOrAdd(networkKey, () => { return new EditCaches(eventLayer.LrsInfo, eventLayer.ParentNetwork, editWorkspace); });
        }
    }
}
