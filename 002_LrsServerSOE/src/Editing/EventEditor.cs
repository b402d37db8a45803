/*
 * Applies one layer's batch of adds, updates and deletes to an LRS event table, and rebuilds each
 * event's geometry from its route or routes. Prepare reads route IDs from the request and from the
 * stored rows into EditStatistics, so it must run before ApplyEdits changes those rows. ApplyEdits
 * inserts each add, first retiring date overlaps that share its event ID and merging or retiring
 * measure overlaps with existing rows; it then applies updates and deletes in where-clause
 * batches. The class is also its own IShapeGenerator: GenerateShape splits an event into the time
 * slices of its routes, writes the first slice into the row and inserts the rest. Those inserts
 * and the overlap copies all go through _insertCursor, which is only set inside an ApplyAdd call
 * or an UpdateRows call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Location;
using ESRI.ArcGIS.SOESupport;
using ESRI.Solutions.AdvancedLRS.Core;
using ESRI.Solutions.AdvancedLRS.Core.Cache;
using ESRI.Solutions.AdvancedLRS.Core.DAL;
using ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods;
using ESRI.Solutions.AdvancedLRS.Core.Utils;
using static ESRI.Solutions.AdvancedLRS.Core.Utils.ExtensionMethods;
using ESRI.Solutions.LRSServer.Properties;
using ESRI.Solutions.LRSServer.Utils;
using Maybe = ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods.Maybe;

namespace ESRI.Solutions.LRSServer.Editing
{
    using Parameters;
    using Model;

    /// <summary>
    /// Editor for a single event layer. The constructor resolves the table and field layout, and
    /// the IEventEditor methods then run in order: Prepare, ApplyEdits and Statistics.
    /// </summary>
    internal class EventEditor : BaseEditor, IEventEditor, IShapeGenerator<EventEditor.ShapeOptions>
    {
        private readonly LrsRestContext _context;       // For logging
        /// <summary>
        /// Source of the Adds, Updates and Deletes lists, the feature class, and the retire and
        /// merge switches (RetireByEventId, MergeMeasureOverlap, RetireMeasureOverlap) that drive
        /// ApplyAdd.
        /// </summary>
        private readonly LayerEdits _edits;
        private readonly EventLayerInfo _layerInfo;
        /// <summary>
        /// Shared lookups used throughout: RouteCache returns each dated version of a route,
        /// LineRouteCache returns the routes on a line, RedlineCache returns redlines, and
        /// GetRouteName maps a route ID to its name.
        /// </summary>
        private readonly EditCaches _caches;
        /// <summary>
        /// Created fresh for each editor. Prepare fills it with route IDs and ranges, and
        /// Statistics hands the same instance to the caller.
        /// </summary>
        private readonly EditStatistics _stats;

        private readonly ITable _eventTable;        // Insert & Delete both operate on this
        /// <summary>
        /// Passed to BuildEditChangeFilter and FormatDateTime, so that date literals and edit
        /// filters are written in the dialect of the workspace that owns _eventTable.
        /// </summary>
        private readonly DBMSType _dbmsType;
        /// <summary>
        /// True only for linear event layers. Point events have no to-measure, never merge or
        /// retire measure overlaps, and get a point shape instead of a subcurve.
        /// </summary>
        private readonly bool _isLinearEvent;
        /// <summary>
        /// When set, an event may start on RouteID and end on a different ToRouteID of the same
        /// line. Route ordering, overlap tests and shape building then switch to line-order logic.
        /// </summary>
        private readonly bool _canSpanRoutes;
        /// <summary>
        /// Both the event table and its parent network must support route names. Only then are the
        /// route name fields refreshed from _caches whenever a row is written.
        /// </summary>
        private readonly bool _supportsRouteName;
        /// <summary>
        /// Tolerance used to widen or narrow every measure comparison. The constructor forces it to
        /// be finite and non-negative.
        /// </summary>
        private readonly double _mTolerance;

        /// <summary>
        /// Null outside the scope of one add or one UpdateRows call. Any code that calls
        /// _insertCursor.Get() therefore has to run inside one of those scopes.
        /// </summary>
        private OnDemandInsertCursor _insertCursor;

        #region Field info
        /// <summary>
        /// Each FieldInfo is built from a layer-info field name against _eventTable.Fields, and
        /// supplies both the Name used in SQL and JSON and the Index used in row value maps.
        /// </summary>
        private readonly FieldInfo _eventIdField;
        private readonly FieldInfo _routeIdField;
        private readonly FieldInfo _routeNameField;
        private readonly FieldInfo _toRouteIdField;
        private readonly FieldInfo _toRouteNameField;
        private readonly FieldInfo _fromDateField;
        private readonly FieldInfo _toDateField;
        private readonly FieldInfo _fromMeasureField;
        private readonly FieldInfo _toMeasureField;
        private readonly FieldInfo _fromReferentMethodField;
        private readonly FieldInfo _fromReferentLocationField;
        private readonly FieldInfo _fromReferentOffsetField;
        private readonly FieldInfo _toReferentMethodField;
        private readonly FieldInfo _toReferentLocationField;
        private readonly FieldInfo _toReferentOffsetField;
        private readonly FieldInfo _locErrorField;
        /// <summary>
        /// These flags decide whether IDs are quoted as strings or checked as numbers in where
        /// clauses; see FormatIdLiteral and BuildSqlInClause.
        /// </summary>
        private readonly bool _isStringEventId;
        private readonly bool _isStringRouteId;
        private readonly bool _isStringToRouteId;
        #endregion

        #region Constructor
        /// <summary>
        /// Resolves the physical table behind the layer and its DBMS type, then caches layer flags,
        /// the measure tolerance and field lookups. It throws a 500 RestException when the layer is
        /// neither featurized nor an IRouteEventSource.
        /// </summary>
        public EventEditor(LrsRestContext context, LayerEdits edits, EditCaches caches)
        {
            _context = context;
            _edits = edits;
            _layerInfo = edits.LayerInfo;
            _caches = caches;
            _stats = new EditStatistics();

            // The layer type alone decides whether this editor treats events as linear. Every
            // other layer type takes the point-event path.
            _isLinearEvent = _layerInfo.LayerType == esriLRSLayerType.esriLRSLinearEventLayer;
            _canSpanRoutes = _layerInfo.CanSpanRoutes;
            // Requires support on both sides, because route name values come from the network
            // caches but are written into event table fields.
            _supportsRouteName = _layerInfo.EventTable.SupportsRouteName && _layerInfo.ParentNetwork.SupportsRouteName;

            // (1) Determine the DBMS type and the underlying table of the event
            if (_layerInfo.EventTable.IsFeaturized)
            {
                // Event layers that are based on standalone feature classes are
                // themselves layers (as opposed to tables), so they support .QueryInterface([table])
                // and DBMS-generated SQL queries
                _eventTable = (ITable)_edits.FeatureClass;
                // The featurized branch uses the feature class both as the table and as the source
                // of the DBMS type.
                _dbmsType = _edits.FeatureClass.GetWorkspace().GetDBMSType();
            }
            else if (_edits.FeatureClass is IRouteEventSource)
            {
                // Event layers that are based on feature classes that subtypes that
                // implement IRouteEventSource operate transparently, returning an 
                // instance of IRouteEventTable for its .EventTable property when
                // calling QueryInterface([table]). Route event tables support only
                // a subset of DBMS-generated SQL queries, so use the dbms type of
                // the base table of the event.
                IRouteEventSource routeEventSource = _edits.FeatureClass as IRouteEventSource;
                // Edits and searches go to the route event source's base table. Later searches and
                // inserts therefore work on raw event rows and not on located features.
                _eventTable = routeEventSource.EventTable;
                _dbmsType = _eventTable.GetWorkspace().GetDBMSType();
            }
            else
            {
                // The error is logged before the exception is thrown, so the layer ID also appears
                // in the service log and not only in the REST response.
                _context.LogError(GetType().Name, "Unable to determine the event dataset type for layer ID " + _edits.LayerId);
                throw new RestException(500, string.Format(Resources.UnsupportedEventLayerType, _edits.LayerId));
            }

            // (2) Determine the measure precision/tolerance
            _mTolerance = _edits.FeatureClass.GetMTolerance();
            // Example: a NaN, infinite or negative tolerance becomes 0. All of the "± _mTolerance"
            // comparisons below then behave as exact comparisons.
            if (_mTolerance.IsNaNOrInfinity() || _mTolerance < 0) _mTolerance = 0;

            // (3) Build classes to enable easy access to attribute fields
            IFields fields = _eventTable.Fields;
            // Indexes are taken from _eventTable.Fields rather than from the feature class. Every
            // row and row buffer built later comes from _eventTable, so the indexes match those
            // rows.
            _eventIdField = new FieldInfo(_layerInfo.EventIdFieldName, fields);
            _routeIdField = new FieldInfo(_layerInfo.RouteIdFieldName, fields);
            _routeNameField = new FieldInfo(_layerInfo.RouteNameFieldName, fields);
            _toRouteIdField = new FieldInfo(_layerInfo.ToRouteIdFieldName, fields);
            _toRouteNameField = new FieldInfo(_layerInfo.ToRouteNameFieldName, fields);
            _fromDateField = new FieldInfo(_layerInfo.FromDateFieldName, fields);
            _toDateField = new FieldInfo(_layerInfo.ToDateFieldName, fields);
            _fromMeasureField = new FieldInfo(_layerInfo.FromMeasureFieldName, fields);
            _toMeasureField = new FieldInfo(_layerInfo.ToMeasureFieldName, fields);
            _fromReferentMethodField = new FieldInfo(_layerInfo.FromReferentMethodFieldName, fields);
            _fromReferentLocationField = new FieldInfo(_layerInfo.FromReferentLocationFieldName, fields);
            _fromReferentOffsetField = new FieldInfo(_layerInfo.FromReferentOffsetFieldName, fields);
            _toReferentMethodField = new FieldInfo(_layerInfo.ToReferentMethodFieldName, fields);
            _toReferentLocationField = new FieldInfo(_layerInfo.ToReferentLocationFieldName, fields);
            _toReferentOffsetField = new FieldInfo(_layerInfo.ToReferentOffsetFieldName, fields);
            _locErrorField = new FieldInfo(_layerInfo.LocErrorFieldName, fields);

            // String IDs are quoted and escaped in SQL; any other type must parse as a number (see
            // FormatIdLiteral).
            _isStringEventId = FieldExtensionMethods.IsStringFieldType(fields, _layerInfo.EventIdFieldName);
            _isStringRouteId = FieldExtensionMethods.IsStringFieldType(fields, _layerInfo.RouteIdFieldName);
            _isStringToRouteId = FieldExtensionMethods.IsStringFieldType(fields, _layerInfo.ToRouteIdFieldName);
        }
        #endregion

        #region IEventEditor implementation
        public EventLayerInfo LayerInfo()
        {
            return _layerInfo;
        }
        public LayerEdits LayerEdits()
        {
            return _edits;
        }
        /// <summary>
        /// Records affected routes in two ways: adds and updates contribute the route IDs named in
        /// the request, and updates and deletes contribute the route IDs stored in the rows they
        /// target. Updates are therefore counted for both their new and their old routes.
        /// </summary>
        public void Prepare()
        {
            // Collect Route IDs for routes whose attributes are changing

            CollectRouteIdsFromAttributes(_edits.Adds);
            // This reads request attributes only. The stored route IDs of updated rows are
            // gathered by the where-clause call below, because they can differ from the new
            // values.
            CollectRouteIdsFromAttributes(_edits.Updates);

            CollectRouteIdsByWhereClause(_edits.Updates, esriLRSEditType.Update);
            CollectRouteIdsByWhereClause(_edits.Deletes, esriLRSEditType.Delete);
        }
        /// <summary>
        /// Reads the from-route and, for spanning layers, the to-route from each change's JSON.
        /// Changes without attributes are skipped. The edit type and redline flag are passed
        /// through unchanged.
        /// </summary>
        private void CollectRouteIdsFromAttributes(IList<LayerEditChange> changes)
        {
            foreach (LayerEditChange change in changes)
            {
                if (change.Attributes != null)
                {
                    string fromRouteId;
                    JsonUtil.TryGetStringEx(change.Attributes, _routeIdField.Name, out fromRouteId);
                    // The final argument tells CollectRouteId which side is being recorded: false
                    // for the from-route here, true for the to-route below.
                    _stats.CollectRouteId(fromRouteId, change.EditType, change.IsRedline, false);

                    if (_canSpanRoutes)
                    {
                        string toRouteId;
                        JsonUtil.TryGetStringEx(change.Attributes, _toRouteIdField.Name, out toRouteId);
                        _stats.CollectRouteId(toRouteId, change.EditType, change.IsRedline, true);

                        // Records the from/to pair as one range, so that the routes a spanning
                        // event crosses can be worked out from both ends.
                        _stats.CollectRange(fromRouteId, toRouteId);
                    }
                }
            }
        }
        /// <summary>
        /// Queries the event table for the route IDs currently stored on the rows that each change
        /// targets. When conflict prevention is on and a spanning update changes route IDs, it
        /// hands off to the per-change variant so old and new ranges can be paired.
        /// </summary>
        private void CollectRouteIdsByWhereClause(IList<LayerEditChange> changes, esriLRSEditType editType)
        {
            // All four conditions must hold. Otherwise route IDs are collected in batches and no
            // old range is compared with a new one.
            if (_canSpanRoutes &&
                editType == esriLRSEditType.Update &&
                _layerInfo.LrsInfo.Lrs.ConflictPreventionEnabled &&
                changes.Any(chg => chg.Attributes != null && (chg.Attributes.Exists(_routeIdField.Name) || chg.Attributes.Exists(_toRouteIdField.Name))))
            {
                CollectStationSeriesRouteIdsByWhereClause(changes, editType);
                return;
            }

            // Collect Route IDs for routes that are about to be edited based on the where clause, there
            // is no use in executing a query in the case that an event is added, we already know theroute, we just need 
            // to know how its geometry will change to support calculation of temporalranges

            // Using the same approach as in ApplyDeletes() below
            for (int n = 0; n < changes.Count; n += 100)
            {
                // Changes are grouped in batches of up to 100 filters per query. Example: 250
                // changes give three queries covering indexes 0–99, 100–199 and 200–249.
                int nMax = Math.Min(n + 100, changes.Count);

                IList<string> whereClauses = new List<string>();

                for (int i = n; i < nMax; i++)
                {
                    string whereClause = BuildEditChangeFilter(changes[i], _dbmsType, _eventIdField.Name, _isStringEventId, _fromDateField.Name);
                    whereClauses.Add(whereClause);
                }

                // Blank filters are dropped before the filters are joined with OR, so a change
                // that yields no filter adds nothing to the batch query.
                string combinedWhere = string.Join("OR", whereClauses.Where(item => !item.IsNullOrWhiteSpace()).ToArray());

                IQueryFilter filter = new QueryFilterClass();
                filter.WhereClause = combinedWhere;
                // Only the route ID columns are fetched, with a DISTINCT clause, because route IDs
                // are all this query needs.
                filter.SubFields = _routeIdField.Name;
                if (_canSpanRoutes) filter.AddField(_toRouteIdField.Name);
                filter.AddDistinctClause(_eventTable);      // Reduce the result set here

                using (ComReleaser releaser = new ComReleaser())
                {
                    // A recycling cursor is enough here: each row is read once, and its values are
                    // copied into strings before the next row is fetched.
                    ICursor cursor = _eventTable.Search(filter, true);
                    releaser.ManageLifetime(cursor);

                    IRow row;
                    while ((row = cursor.NextRow()) != null)
                    {
                        // Stored rows are recorded with the redline flag false. The flag from the
                        // request only applies to the attribute-based collection above.
                        string fromRouteId = row.GetValue(_routeIdField).ToNullableString();
                        _stats.CollectRouteId(fromRouteId, editType, false, false);

                        if (_canSpanRoutes)
                        {
                            string toRouteId = row.GetValue(_toRouteIdField).ToNullableString();
                            _stats.CollectRouteId(toRouteId, editType, false, true);

                            _stats.CollectRange(fromRouteId, toRouteId);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Runs one query per change instead of batching, so each stored row can be paired with the
        /// attributes of the change that targets it. That pairing lets both the old range and the
        /// requested range be recorded.
        /// </summary>
        private void CollectStationSeriesRouteIdsByWhereClause(IList<LayerEditChange> changes, esriLRSEditType editType)
        {
            foreach (LayerEditChange change in changes)     // No limit on the number of clauses that can be included in a query
            {
                string where = BuildEditChangeFilter(change, _dbmsType, _eventIdField.Name, _isStringEventId, _fromDateField.Name);

                IQueryFilter filter = new QueryFilterClass();
                filter.WhereClause = where;
                filter.SubFields = _routeIdField.Name + "," + _toRouteIdField.Name;
                filter.AddDistinctClause(_eventTable);      // Reduce the result set here

                using (ComReleaser releaser = new ComReleaser())
                {
                    ICursor cursor = _eventTable.Search(filter, true);
                    releaser.ManageLifetime(cursor);

                    IRow row;
                    while ((row = cursor.NextRow()) != null)
                    {
                        string fromRouteId = row.GetValue(_routeIdField).ToNullableString();
                        string toRouteId = row.GetValue(_toRouteIdField).ToNullableString();

                        // The stored route IDs are recorded first, as the range the row had before
                        // the edit.
                        _stats.CollectRouteId(fromRouteId, editType, false, false);
                        _stats.CollectRouteId(toRouteId, editType, false, true);

                        _stats.CollectRange(fromRouteId, toRouteId);

                        if (change.Attributes != null)
                        {
                            // Compare the route IDs in the range provided by the user in the request attributes with those in the edit feature

                            string fromRouteIdFallback = fromRouteId ?? ""; // if fromRouteId is null, default to empty string, so we'll instead evaluate if the attribute value is also blank or missing
                            // Falling back to the stored IDs means a request that changes only one
                            // end still yields a complete range. The untouched end keeps its
                            // stored value.
                            string toRouteIdFallback = toRouteId ?? ""; // if toRouteId is null, default to empty string, so we'll instead evaluate if the attribute value is also blank or missing

                            // Both out parameters overwrite the stored IDs with the request values
                            // or the fallbacks. Example: stored A→C with a request setting only
                            // the to-route to D records A→C above and A→D below.
                            bool hasFromRouteAttribute = JsonUtil.TryGetStringEx(change.Attributes, _routeIdField.Name, out fromRouteId, fromRouteIdFallback);
                            bool hasToRouteAttribute = JsonUtil.TryGetStringEx(change.Attributes, _toRouteIdField.Name, out toRouteId, toRouteIdFallback);

                            // Skipped when the request names neither route field. The range would
                            // then only repeat the stored range already recorded above.
                            if (hasFromRouteAttribute || hasToRouteAttribute)
                                _stats.CollectRange(fromRouteId, toRouteId);
                        }
                    }
                }
            }
        }
        public EditStatistics Statistics()
        {
            return _stats;
        }
        /// <summary>
        /// Processes adds first, then updates, then deletes. Each add gets its own insert cursor,
        /// which is flushed and released in the finally block even when ApplyAdd throws.
        /// </summary>
        public void ApplyEdits()
        {
            foreach (LayerEditChange change in _edits.Adds)
            {
                _insertCursor = new OnDemandInsertCursor(_eventTable);
                try
                {
                    ApplyAdd(change);
                }
                finally
                {
                    _insertCursor?.Dispose();
                }
                // Cleared after each add so that nothing outside an add's scope can reach a
                // disposed cursor.
                _insertCursor = null;
            }
            ApplyUpdates(_edits.Updates);
            ApplyDeletes(_edits.Deletes);
        }
        /// <summary>
        /// Validates and normalizes one added event's attributes, builds a temporal filter from its
        /// dates, and retires same-ID and measure overlaps. It then inserts one row, or two when a
        /// merge splits the new event's period. Nothing is inserted if the event merged completely
        /// into an existing row.
        /// </summary>
        private void ApplyAdd(LayerEditChange change)
        {
            _context.LogDebug(GetType().Name, "Applying event record add.");

            JsonObject attributes = change.Attributes;
            // Shape options for the new row come from the change. MergeAndRetireMeasureOverlaps
            // builds its own copy with reversal turned off for existing rows.
            var options = new ShapeOptions
            {
                IsRedlineBased = change.IsRedline,
                ReverseDirection = change.ReverseGeometryDirection
            };

            // Examine the geometry attributes

            string eventId;
            string fromRouteId;
            string toRouteId = null;
            JsonUtil.TryGetStringEx(attributes, _eventIdField.Name, out eventId);
            JsonUtil.TryGetStringEx(attributes, _routeIdField.Name, out fromRouteId);
            // For spanning layers a blank end is filled from the other end and written back into
            // the JSON, so the stored row and the overlap search both see a complete pair.
            // Example: RouteID R1 with an empty ToRouteID becomes R1→R1.
            if (_canSpanRoutes)
            {
                JsonUtil.TryGetStringEx(attributes, _toRouteIdField.Name, out toRouteId);
                if (string.IsNullOrEmpty(toRouteId))
                {
                    // By default ToRouteID = RouteID
                    toRouteId = fromRouteId;

                    // Fill in the blank (remove the empty value if present and replace it)
                    if (attributes.Exists(_toRouteIdField.Name))
                        attributes.Delete(_toRouteIdField.Name);

                    attributes.AddString(_toRouteIdField.Name, toRouteId);
                }
                else if (string.IsNullOrEmpty(fromRouteId))
                {
                    // By default RouteID = ToRouteID
                    fromRouteId = toRouteId;

                    // Fill in the blank (remove the empty value if present and replace it)
                    if (attributes.Exists(_routeIdField.Name))
                        attributes.Delete(_routeIdField.Name);

                    attributes.AddString(_routeIdField.Name, fromRouteId);
                }
                // Validated after defaulting. A request that leaves both route IDs blank still
                // fails here, while one that gives only ToRouteID passes because RouteID was
                // copied from it.
                ValidateRequiredAttribute(attributes, _routeIdField);
            }
            else
            {
                ValidateRequiredAttribute(attributes, _routeIdField);
            }

            // The from-measure must be present, of the right type, and a finite number. A missing,
            // unparsable, NaN or infinite value ends the add with a 400.
            ValidateRequiredAttribute(attributes, _fromMeasureField);
            ValidateAttributeType(attributes, _fromMeasureField);
            double? fromMeasure;
            attributes.TryGetAsDouble(_fromMeasureField.Name, out fromMeasure);
            if (!fromMeasure.HasValue || fromMeasure.Value.IsNaNOrInfinity())
                throw new RestException(400, string.Format(Resources.EventMeasureValueIsNaN, _fromMeasureField.Name));

            double? toMeasure = null;
            // Only linear events read a to-measure. For point events toMeasure stays null, and
            // MergeAndRetireMeasureOverlaps, the only place that reads .Value, is called solely in
            // the linear branch.
            if (_isLinearEvent)
            {
                ValidateRequiredAttribute(attributes, _toMeasureField);
                ValidateAttributeType(attributes, _toMeasureField);
                attributes.TryGetAsDouble(_toMeasureField.Name, out toMeasure);
                if (!toMeasure.HasValue || toMeasure.Value.IsNaNOrInfinity())
                    throw new RestException(400, string.Format(Resources.EventMeasureValueIsNaN, _toMeasureField.Name));
            }

            // Examine the time attributes (for time-aware datasets)

            string temporalFilter = "";
            DateTime? fromDate = null;
            DateTime? toDate = null;

            // The temporal filter keeps only rows whose validity meets the new event's range [F,
            // T): a to date that is null or later than F, and a from date that is null or earlier
            // than T. With no dates given the filter stays empty.
            if (attributes.Exists(_fromDateField.Name))
            {
                ValidateAttributeType(attributes, _fromDateField.Name, esriFieldType.esriFieldTypeDate);
                attributes.TryGetAsDate(_fromDateField.Name, out fromDate);
                if (fromDate.HasValue)
                {
                    temporalFilter = temporalFilter.AppendWhereClause(_toDateField.Name + " is null or " + _toDateField.Name + " > " + fromDate.Value.FormatDateTime(_dbmsType), "AND");
                }
            }

            if (attributes.Exists(_toDateField.Name))
            {
                ValidateAttributeType(attributes, _toDateField.Name, esriFieldType.esriFieldTypeDate);
                attributes.TryGetAsDate(_toDateField.Name, out toDate);
                if (toDate.HasValue)
                {
                    temporalFilter = temporalFilter.AppendWhereClause(_fromDateField.Name + " is null or " + _fromDateField.Name + " < " + toDate.Value.FormatDateTime(_dbmsType), "AND");
                }
            }

            // Equal dates are rejected as well, because the range would be empty. Open-ended
            // ranges with only one date pass this check.
            if (fromDate.HasValue && toDate.HasValue &&
                fromDate >= toDate)
            {
                throw new RestException(400, Resources.FromDateEarlierThanToDate);
            }

            // Be sure to retire existing events for which an event ID is specified

            RetireTemporalOverlapsByEventId(eventId, fromDate, toDate, temporalFilter);

            // Merge/retire measure overlaps only for linear events

            var mergeState = new MergeState { NewFromDate = fromDate, NewToDate = toDate };
            // mergeState starts with the request dates. A partial merge narrows NewFromDate or
            // NewToDate, and a split merge records the period the merged row already covers.
            if (_isLinearEvent)
            {
                MergeAndRetireMeasureOverlaps(mergeState, attributes, fromRouteId, toRouteId, fromMeasure.Value, toMeasure.Value, fromDate, toDate, temporalFilter, options);
                // A full merge means an existing row was extended to cover this event for all of
                // its dates, so inserting a row as well would duplicate it.
                if (mergeState.IsFullyMerged)
                {
                    _context.LogDebug(GetType().Name, "New event was fully merged into existing event. No new rows to insert.");
                    return;
                }
            }

            // Finally insert the event record, stripping out any immutable values

            _context.LogDebug(GetType().Name, "Inserting new event record.");

            // Buffers are created from _eventTable, so the indexes in fieldValues and in the
            // FieldInfo objects apply to them directly.
            IRowBuffer newRow = _eventTable.CreateRowBuffer();
            IRowBuffer splitRow = mergeState.IsSplitMerged ? _eventTable.CreateRowBuffer() : null;

            // Maps field indexes to the values taken from the request attributes. These values are
            // copied into both buffers below.
            IDictionary<int, object> fieldValues = ExtractFieldValues(attributes, newRow.Fields);
            if (_supportsRouteName)
            {
                // Route names are looked up from the route IDs, not taken from the request, so
                // they always match the IDs being stored.
                fieldValues[_routeNameField.Index] = _caches.GetRouteName(fromRouteId);
                if (_canSpanRoutes)
                {
                    fieldValues[_toRouteNameField.Index] = _caches.GetRouteName(toRouteId);
                }
            }
            // Defaults are set first and then the request values are applied. Example: a field
            // missing from the request keeps its table default.
            newRow.InitDefaultValues().Set(fieldValues);
            splitRow?.InitDefaultValues().Set(fieldValues);

            // A partial merge leaves this row only the part of the period that the merged row does
            // not cover, e.g. [originalToDate, T) when the old row starts at or before F but ends
            // before T.
            if (mergeState.IsPartiallyMerged)
            {
                _context.LogDebug(GetType().Name, "Changing From/To dates because of partial merge.");

                newRow
                    .SetValue(_fromDateField, mergeState.NewFromDate)
                    .SetValue(_toDateField, mergeState.NewToDate);
            }
            else if (mergeState.IsSplitMerged && splitRow != null)
            {
                _context.LogDebug(GetType().Name, "Changing From/To dates because of split merge.");

                // A split merge covers the middle of the period. Example: new event [F,T), merged
                // row [a,b) with F<a<b<T gives newRow [F,a) and splitRow [b,T).
                newRow.SetValue(_toDateField, mergeState.SplitFromDate);
                splitRow.SetValue(_fromDateField, mergeState.SplitToDate);
            }

            // The shape is built through this editor's GenerateShape, and the row is inserted
            // through the lazily opened cursor that belongs to this add.
            newRow.UpdateShape(this, options).InsertRow(_insertCursor.Get());
            if (splitRow != null)
                splitRow.UpdateShape(this, options).InsertRow(_insertCursor.Get());
        }

        /// <summary>
        /// When the layer retires by event ID, trims or removes stored rows that share the new
        /// event's ID and overlap its dates, leaving the new event as the only version for its
        /// period. Rows are shortened, split in two, or deleted.
        /// </summary>
        private void RetireTemporalOverlapsByEventId(string eventId, DateTime? fromDate, DateTime? toDate, string temporalFilter)
        {
            // Apply temporal where clause and search for all features with this event ID

            if (!_edits.RetireByEventId || string.IsNullOrEmpty(eventId)) return;

            // The ID literal is quoted or validated by FormatIdLiteral before it goes into SQL,
            // and the temporal filter is added with AND.
            string whereClause = _eventIdField.Name + "=" + FormatIdLiteral(eventId, _isStringEventId, _eventIdField.Name);
            whereClause = whereClause.AppendWhereClause(temporalFilter, "AND");
            _context.LogDebug(GetType().Name, "Searching for temporal overlaps [where: " + whereClause + "]");

            using (ComReleaser releaser = new ComReleaser())
            {
                // A non-recycling search is used because rows are changed and stored while the
                // cursor is being read.
                ICursor cursor = _eventTable.Search(whereClause, false, releaser);

                IRow row;
                while ((row = cursor.NextRow()) != null)
                {
                    // The OID here is used only in log messages. Rows without an OID are logged as
                    // -1.
                    int originalOid = row.HasOID ? row.OID : -1;

                    DateTime? originalFromDate = row.GetValue(_fromDateField).ToNullableDateTime();
                    DateTime? originalToDate = row.GetValue(_toDateField).ToNullableDateTime();

                    // A stored row with inverted or equal dates is left untouched and logged
                    // rather than trimmed, because its period cannot be cut meaningfully.
                    if (originalFromDate.HasValue &&
                        originalToDate.HasValue &&
                        originalFromDate >= originalToDate)
                    {
                        _context.LogWarning(GetType().Name, "Skipping row [OID: " + originalOid + "]: From date is not earlier than To date");
                        continue;
                    }

                    // fromDateCut marks a row whose part before the new from date survives;
                    // toDateCut marks a row whose part after the new to date survives. Both decide
                    // the branch below.
                    bool fromDateCut = originalFromDate.CompareFromDates(fromDate) < 0;
                    bool toDateCut = originalToDate.CompareToDates(toDate) > 0;

                    _context.LogDebug(GetType().Name, "Fixing temporal overlap [OID: " + originalOid +
                        "], fromDateCut: " + fromDateCut +
                        ", toDateCut: " + toDateCut);

                    // Route names are refreshed on every row this loop writes, so the stored names
                    // agree with the row's route IDs.
                    if (_supportsRouteName)
                    {
                        string rid = row.GetValue(_routeIdField).ToNullableString();
                        row.SetValue(_routeNameField, _caches.GetRouteName(rid));

                        if (_canSpanRoutes)
                        {
                            string rid2 = row.GetValue(_toRouteIdField).ToNullableString();
                            row.SetValue(_toRouteNameField, _caches.GetRouteName(rid2));
                        }
                    }

                    // Example: stored [a,d) and new [b,c) with a<b<c<d. An inserted copy keeps
                    // [a,b) and the original row becomes [c,d).
                    if (fromDateCut && toDateCut)
                    {
                        row.Copy(true).SetValue(_toDateField, fromDate).InsertRow(_insertCursor.Get());
                        row.SetValue(_fromDateField, toDate).Store();
                    }
                    else if (fromDateCut)
                    {
                        // Only the earlier part survives, so the row ends where the new event
                        // begins.
                        row.SetValue(_toDateField, fromDate).Store();
                    }
                    else if (toDateCut)
                    {
                        // Only the later part survives, so the row starts where the new event
                        // ends.
                        row.SetValue(_fromDateField, toDate).Store();
                    }
                    else
                    {
                        // The new event's dates cover the whole row, so no part of it survives.
                        row.Delete();
                    }
                }
            }
        }
        /// <summary>
        /// For linear events, finds stored rows on the same route, or on routes of the same line,
        /// in overlapping dates. Each is either merged with the new event, when its remaining
        /// attributes match, or cut back. At most one row is merged, and the outcome is reported
        /// through mergeState so ApplyAdd can adjust or skip its own insert.
        /// </summary>
        private void MergeAndRetireMeasureOverlaps(MergeState mergeState, JsonObject attributes,
            string routeId, string toRouteId, double fromMeasure, double toMeasure,
            DateTime? fromDate, DateTime? toDate, string temporalFilter, ShapeOptions shapeOptions)
        {
            // Early exit for non-linear events

            if (!_isLinearEvent) return;

            // Early exit for merge & retire of measure overlaps

            bool mergeMeasureOverlap = _edits.MergeMeasureOverlap;
            bool retireMeasureOverlap = _edits.RetireMeasureOverlap;
            // With both switches off nothing needs to be read, so the search is skipped entirely.
            if (!mergeMeasureOverlap && !retireMeasureOverlap) return;

            bool isRedlineBased = shapeOptions.IsRedlineBased;
            shapeOptions = new ShapeOptions()
            {
                IsRedlineBased = isRedlineBased,
                ReverseDirection = false    // Never apply reversal of direction to existing event records when merging & retiring overlaps
            };

            // Order from/to routes and measures along the line
            
            bool spansMultipleRoutes = _canSpanRoutes && routeId != toRouteId;
            // After this call the from end is the earlier point along the route or line.
            // measuresReversed records whether a swap happened, so referent values can be swapped
            // to match.
            bool measuresReversed = OrderRoutesAndMeasures(spansMultipleRoutes, ref routeId, ref toRouteId, ref fromMeasure, ref toMeasure, fromDate, toDate);

            // Fields ignored when comparing attributes for merging

            List<string> mergeExcludedFields = GetMergeIgnorableFields();

            // Prepare attribute values takings reversal (if any) and referent method (if any) into account

            IDictionary<int, object> fromValuesForFromFields, fromValuesForToFields, 
                toValuesForFromFields, toValuesForToFields;
            // The four maps hold the new event's from or to values aimed at a row's from or to
            // fields. For example, fromValuesForToFields makes an existing row end where the new
            // event starts, and toValuesForFromFields makes it start where the new event ends.
            PrepareMeasureAndReferentValues(attributes, routeId, toRouteId, fromMeasure, toMeasure, measuresReversed,
                out fromValuesForFromFields, out fromValuesForToFields,
                out toValuesForFromFields, out toValuesForToFields);

            // Determine WHERE clause for overlap search

            string whereClause;
            if (_canSpanRoutes)
            {
                // Candidate routes are all routes on the line shared by both ends in some time
                // slice. If none qualify, the routes cannot be ordered and no overlap handling is
                // done.
                HashSet<string> overlappingRouteIds = CollectLineRouteIds(routeId, toRouteId, fromDate, toDate);
                if (overlappingRouteIds.IsEmpty()) return;

                var overlappingRouteIdsList = overlappingRouteIds.ToList();
                // A row matches if either its from-route or its to-route lies on the line, so a
                // stored event that only ends on the line is still found.
                whereClause = overlappingRouteIdsList.BuildSqlInClause(_routeIdField.Name, _isStringRouteId) + 
                    " or " + overlappingRouteIdsList.BuildSqlInClause(_toRouteIdField.Name, _isStringToRouteId);
            }
            else
            {
                whereClause = _routeIdField.Name + "=" + FormatIdLiteral(routeId, _isStringRouteId, _routeIdField.Name);
            }

            // Adding the temporal filter limits the candidates to rows whose dates meet the new
            // event's range.
            whereClause = whereClause.AppendWhereClause(temporalFilter, "AND");

            // Search for overlaps

            _context.LogDebug(GetType().Name, "Searching for measure overlaps [where: " + whereClause + "]");

            using (ComReleaser releaser = new ComReleaser())
            {
                ICursor cursor = _eventTable.Search(whereClause, false, releaser);

                IRow row;
                // The loop ends early once a merge has used up mergeMeasureOverlap and retiring is
                // off. A new event can therefore merge into at most one row.
                while ((mergeMeasureOverlap || retireMeasureOverlap) && (row = cursor.NextRow()) != null)
                {
                    int originalOid = row.HasOID ? row.OID : -1;

                    #region Sanity check: to date is always after from date

                    DateTime? originalFromDate = row.GetValue(_fromDateField).ToNullableDateTime();
                    DateTime? originalToDate = row.GetValue(_toDateField).ToNullableDateTime();

                    if (originalFromDate.HasValue &&
                        originalToDate.HasValue &&
                        originalFromDate >= originalToDate)
                    {
                        _context.LogWarning(GetType().Name, "Skipping row [OID: " + originalOid + "]: From date is not earlier than To date");
                        continue;
                    }

                    #endregion

                    #region Sanity check: from measure is not located after to measure

                    // Stored measures that are NaN or infinite cannot be compared with tolerance,
                    // so such rows are logged and skipped.
                    double originalFromMeasure = row.GetValue(_fromMeasureField).ToDouble();
                    double originalToMeasure = row.GetValue(_toMeasureField).ToDouble();

                    if (originalFromMeasure.IsNaNOrInfinity() || originalToMeasure.IsNaNOrInfinity())
                    {
                        _context.LogWarning(GetType().Name, "Skipping row [OID: " + originalOid + "]: invalid measure value (NaN or Infinity)");
                        continue;
                    }

                    string originalRouteId = row.GetValue(_routeIdField).ToNullableString();
                    string originalToRouteId = null;
                    var originalSpansMultipleRoutes = false;

                    if (_canSpanRoutes)
                    {
                        // A blank end is filled in the row object the same way ApplyAdd fills the
                        // request. This change is written only if the row is later stored.
                        originalToRouteId = row.GetValue(_toRouteIdField).ToNullableString();
                        if (string.IsNullOrEmpty(originalToRouteId))
                        {
                            // By default ToRouteID = RouteID
                            originalToRouteId = originalRouteId;
                            row.SetValue(_toRouteIdField, originalToRouteId);
                        }
                        else if (string.IsNullOrEmpty(originalRouteId))
                        {
                            // By default RouteID = ToRouteID
                            originalRouteId = originalToRouteId;
                            row.SetValue(_routeIdField, originalRouteId);
                        }

                        // The row is treated as spanning only when it has a from-route that
                        // differs from its to-route.
                        originalSpansMultipleRoutes = !string.IsNullOrEmpty(originalRouteId) && originalRouteId != originalToRouteId;
                    }
                    
                    // A row stored with its ends reversed is skipped instead of reinterpreted, so
                    // only consistently ordered rows are merged or cut.
                    bool measuresOutOfOrder = AreMeasuresOutOfOrder(
                        originalSpansMultipleRoutes,
                        originalRouteId,
                        originalToRouteId,
                        originalFromMeasure,
                        originalToMeasure,
                        originalFromDate,
                        originalToDate);

                    if (measuresOutOfOrder)
                    {
                        _context.LogWarning(GetType().Name, "Skipping row [OID: " + originalOid + "]: From measure is not located before To measure");
                        continue;
                    }

                    #endregion

                    // The two date comparisons are kept as integers because the merge outcome
                    // below needs their signs, while the retire branch needs only the cut flags.
                    int cmpFromDates = originalFromDate.CompareFromDates(fromDate);
                    int cmpToDates = originalToDate.CompareToDates(toDate);
                    bool fromDateCut = cmpFromDates < 0;
                    bool toDateCut = cmpToDates > 0;
                    bool mergeOverlap;
                    bool retireOverlap;
                    bool fromMeasureExtend = false;
                    bool toMeasureExtend = false;
                    bool fromMeasureCut = false;
                    bool toMeasureCut = false;

                    #region Determine merge and retire cases

                    // Line-order logic is used whenever either event spans routes or the two sit
                    // on different routes. Plain measure comparison is valid only when both lie
                    // within one route.
                    if (_canSpanRoutes &&
                        (spansMultipleRoutes ||
                         originalSpansMultipleRoutes ||
                         routeId != originalRouteId))
                    {
                        NetworkRoute newEventFromRoute, newEventToRoute, originalFromRoute, originalToRoute;
                        GetRouteFeaturesForCommonTimeSlice(routeId, toRouteId, originalRouteId, originalToRouteId, fromDate, toDate, originalFromDate,
                            originalToDate, out newEventFromRoute, out newEventToRoute, out originalFromRoute, out originalToRoute);

                        // The four route versions come from the first time slice in which they all
                        // exist on one line with line orders. Without such a slice the row and the
                        // new event cannot be placed on a common axis.
                        if (newEventFromRoute == null || newEventToRoute == null || originalFromRoute == null || originalToRoute == null)
                        {
                            _context.LogWarning(GetType().Name, "Skipping row [OID: " + originalOid + "]: does not share a valid time slice with the new event");
                            continue;
                        }

                        // Merge overlap: the old event ends at or after the new event's start and starts at or before the new event's end

                        mergeOverlap = mergeMeasureOverlap &&
                            (originalToRoute.LineOrder > newEventFromRoute.LineOrder ||
                             (originalToRoute.RouteId == newEventFromRoute.RouteId && originalToMeasure >= fromMeasure - _mTolerance)) &&
                            (originalFromRoute.LineOrder < newEventToRoute.LineOrder ||
                             (originalFromRoute.RouteId == newEventToRoute.RouteId && originalFromMeasure <= toMeasure + _mTolerance)) &&
                            IsEventMergeable(row, attributes, mergeExcludedFields);

                        // Extension flags tell whether the merged row must grow at its start or
                        // its end to cover the new event. Later line order, or a larger measure on
                        // the same route, counts as further along.
                        if (mergeOverlap)
                        {
                            fromMeasureExtend = newEventFromRoute.LineOrder < originalFromRoute.LineOrder ||
                                (newEventFromRoute.RouteId == originalFromRoute.RouteId && fromMeasure < originalFromMeasure - _mTolerance);

                            toMeasureExtend = newEventToRoute.LineOrder > originalToRoute.LineOrder ||
                                (newEventToRoute.RouteId == originalToRoute.RouteId && toMeasure > originalToMeasure + _mTolerance);
                        }

                        // Retire overlap: the old event ends after the new event's start and starts before the new event's end

                        retireOverlap = retireMeasureOverlap &&
                            (originalToRoute.LineOrder > newEventFromRoute.LineOrder ||
                             (originalToRoute.RouteId == newEventFromRoute.RouteId && originalToMeasure > fromMeasure + _mTolerance)) &&
                            (originalFromRoute.LineOrder < newEventToRoute.LineOrder ||
                             (originalFromRoute.RouteId == newEventToRoute.RouteId && originalFromMeasure < toMeasure - _mTolerance));

                        // Retire uses strict overlap, with the tolerance narrowing the range, so
                        // events that only touch at an end are not cut.
                        if (retireOverlap)
                        {
                            fromMeasureCut = originalFromRoute.LineOrder < newEventFromRoute.LineOrder ||
                                (originalFromRoute.RouteId == newEventFromRoute.RouteId && originalFromMeasure < fromMeasure - _mTolerance);

                            toMeasureCut = originalToRoute.LineOrder > newEventToRoute.LineOrder ||
                                (originalToRoute.RouteId == newEventToRoute.RouteId && originalToMeasure > toMeasure + _mTolerance);
                        }
                    }
                    else
                    {
                        #region Overlap on same route

                        // Merge overlap && new measures touch or overlap old measures (may cover more at either end)

                        mergeOverlap = mergeMeasureOverlap &&
                            originalToMeasure >= fromMeasure - _mTolerance &&
                            originalFromMeasure <= toMeasure + _mTolerance &&
                            IsEventMergeable(row, attributes, mergeExcludedFields);

                        // Example with tolerance 0.001: stored [10,20] and new [20,30] touch, so
                        // they merge. toMeasureExtend is true (30 > 20.001) and fromMeasureExtend
                        // is false (20 is not below 9.999).
                        if (mergeOverlap)
                        {
                            fromMeasureExtend = fromMeasure < originalFromMeasure - _mTolerance;
                            toMeasureExtend = toMeasure > originalToMeasure + _mTolerance;
                        }

                        // Retire overlap && old measures overlap new measures

                        retireOverlap = retireMeasureOverlap &&
                            originalToMeasure > fromMeasure + _mTolerance &&
                            originalFromMeasure < toMeasure - _mTolerance;

                        // Example: stored [10,30] and new [15,20] overlap, so the row is retired.
                        // fromMeasureCut (10 < 14.999) and toMeasureCut (30 > 20.001) are both
                        // true, which splits it into [10,15] and [20,30].
                        if (retireOverlap)
                        {
                            fromMeasureCut = originalFromMeasure < fromMeasure - _mTolerance;
                            toMeasureCut = originalToMeasure > toMeasure + _mTolerance;
                        }

                        #endregion
                    }

                    #endregion

                    // Route names are refreshed only on rows that will be written, so rows that
                    // are read but left alone are not stored needlessly.
                    if (_supportsRouteName && (mergeOverlap || retireOverlap))     // Only update the route names of overlapping rows
                    {
                        row.SetValue(_routeNameField, _caches.GetRouteName(originalRouteId));
                        if (_canSpanRoutes) row.SetValue(_toRouteNameField, _caches.GetRouteName(originalToRouteId));
                    }

                    #region Apply merge or retire

                    if (mergeOverlap)
                    {
                        _context.LogDebug(GetType().Name, "Merging measure overlap [OID: " + originalOid +
                            "], cmpFromDates: " + cmpFromDates +
                            ", cmpToDates: " + cmpToDates);

                        // If the stored row already covers the new measures, nothing is written
                        // and only mergeState changes. Otherwise dated copies keep the old extent
                        // outside the new dates, and the row itself is clipped to the new dates
                        // and extended.
                        if (fromMeasureExtend || toMeasureExtend)
                        {
                            if (fromDateCut)
                                row.Copy(true).SetValue(_toDateField, fromDate).InsertRow(_insertCursor.Get());
                        
                            if (toDateCut)
                                row.Copy(true).SetValue(_fromDateField, toDate).InsertRow(_insertCursor.Get());

                            if (fromDateCut)
                                row.SetValue(_fromDateField, fromDate);

                            if (toDateCut)
                                row.SetValue(_toDateField, toDate);

                            // Only the ends that grow are overwritten. The geometry is then
                            // rebuilt without reversal and the row is stored.
                            row.SetIf(fromMeasureExtend, fromValuesForFromFields).SetIf(toMeasureExtend, toValuesForToFields).UpdateShape(this, shapeOptions).Store();
                        }

                        // The signs of the comparisons tell ApplyAdd how much of the new period is
                        // still uncovered. Example: stored [a,b) with a≤F and b≥T covers all of
                        // [F,T), so the new event is fully merged.
                        if (cmpFromDates <= 0 && cmpToDates >= 0)
                            mergeState.IsFullyMerged = true;
                        else if (cmpFromDates <= 0 && cmpToDates < 0)
                        {
                            mergeState.IsPartiallyMerged = true;
                            mergeState.NewFromDate = originalToDate;
                        }
                        else if (cmpFromDates > 0 && cmpToDates >= 0)
                        {
                            mergeState.IsPartiallyMerged = true;
                            mergeState.NewToDate = originalFromDate;
                        }
                        else if (cmpFromDates > 0 && cmpToDates < 0)
                        {
                            mergeState.IsSplitMerged = true;
                            mergeState.SplitFromDate = originalFromDate;
                            mergeState.SplitToDate = originalToDate;
                        }

                        // Turning the switch off stops any further merges. Later rows can still be
                        // retired if retiring is enabled.
                        mergeMeasureOverlap = false; // Only allow one merge per new event
                    }
                    else if (retireOverlap) // retire
                    {
                        _context.LogDebug(GetType().Name, "Fixing measure overlap [OID: " + originalOid +
                            "], fromDateCut: " + fromDateCut +
                            ", toDateCut: " + toDateCut +
                            ", fromMeasureCut: " + fromMeasureCut +
                            ", toMeasureCut: " + toMeasureCut);

                        // With both date cuts, the surviving measure pieces are inserted as new
                        // rows for the new event's period, a copy keeps the row's dates before it,
                        // and the original keeps the dates after it.
                        if (fromDateCut && toDateCut)
                        {
                            if (fromMeasureCut)
                                row.Copy(false).SetValue(_fromDateField, fromDate).SetValue(_toDateField, toDate)
                                    .Set(fromValuesForToFields).UpdateShape(this, shapeOptions).InsertRow(_insertCursor.Get());

                            if (toMeasureCut)
                                row.Copy(false).SetValue(_fromDateField, fromDate).SetValue(_toDateField, toDate)
                                    .Set(toValuesForFromFields).UpdateShape(this, shapeOptions).InsertRow(_insertCursor.Get());

                            row.Copy(true).SetValue(_toDateField, fromDate).InsertRow(_insertCursor.Get());
                            row.SetValue(_fromDateField, toDate).Store();
                        }
                        else if (fromDateCut)
                        {
                            // The period before the new from date keeps the full row. Measure
                            // pieces outside the new event are inserted for the dates from that
                            // point on.
                            if (fromMeasureCut)
                                row.Copy(false).SetValue(_fromDateField, fromDate)
                                    .Set(fromValuesForToFields).UpdateShape(this, shapeOptions).InsertRow(_insertCursor.Get());

                            if (toMeasureCut)
                                row.Copy(false).SetValue(_fromDateField, fromDate)
                                    .Set(toValuesForFromFields).UpdateShape(this, shapeOptions).InsertRow(_insertCursor.Get());

                            row.SetValue(_toDateField, fromDate).Store();
                        }
                        else if (toDateCut)
                        {
                            // The mirror case: the row keeps the dates from the new to date
                            // onward, and the measure pieces are inserted for the earlier dates.
                            if (fromMeasureCut)
                                row.Copy(false).SetValue(_toDateField, toDate).Set(fromValuesForToFields).UpdateShape(this, shapeOptions).InsertRow(_insertCursor.Get());

                            if (toMeasureCut)
                                row.Copy(false).SetValue(_toDateField, toDate).Set(toValuesForFromFields).UpdateShape(this, shapeOptions).InsertRow(_insertCursor.Get());

                            row.SetValue(_fromDateField, toDate).Store();
                        }
                        else if (fromMeasureCut && toMeasureCut)
                        {
                            // Same dates, cut at both ends: a copy keeps the part after the new
                            // event's end, and the original is shortened to end at its start.
                            row.Copy(false).Set(toValuesForFromFields).UpdateShape(this, shapeOptions).InsertRow(_insertCursor.Get());
                            row.Set(fromValuesForToFields).UpdateShape(this, shapeOptions).Store();
                        }
                        else if (fromMeasureCut)
                            row.Set(fromValuesForToFields).UpdateShape(this, shapeOptions).Store();
                        else if (toMeasureCut)
                            row.Set(toValuesForFromFields).UpdateShape(this, shapeOptions).Store();
                        else
                            row.Delete();
                    }

                    #endregion
                }
            }
        }

        /// <summary>
        /// Builds a SQL literal for an ID. String IDs are escaped and quoted. Any other ID must
        /// parse as an invariant-culture number and is returned trimmed, e.g. " 42 " becomes 42,
        /// while "4a" ends with a 400.
        /// </summary>
        private static string FormatIdLiteral(string id, bool isString, string fieldName)
        {
            if (isString) return id.EscapeSingleQuotes().Enquote(true);

            double number;
            if (!double.TryParse(id, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                throw new RestException(400, "Invalid numeric value for field '" + fieldName + "'.");

            return id.Trim();
        }

        /// <summary>
        /// Determines the order of the route IDs and measures such that the route ID and measure that occur earliest in the route will always be first
        /// </summary>
        /// <returns>True if the measures were reversed (route IDs are switched as well when spanning multiple routes), otherwise false.</returns>
        private bool OrderRoutesAndMeasures(bool spansMultipleRoutes, ref string fromRouteId, ref string toRouteId,
            ref double fromMeasure, ref double toMeasure, DateTime? eventFromDate, DateTime? eventToDate)
        {
            // The measures are always swapped together with any route swap, so each route ID stays
            // paired with its own measure.
            bool measuresReversed = AreMeasuresOutOfOrder(spansMultipleRoutes, fromRouteId, toRouteId, fromMeasure, toMeasure, eventFromDate, eventToDate);
            if (measuresReversed)
            {
                Swap(ref fromMeasure, ref toMeasure);
                if (spansMultipleRoutes)
                    Swap(ref fromRouteId, ref toRouteId);
            }

            return measuresReversed;
        }

        /// <summary>
        /// For one route, the ends are out of order when the from-measure exceeds the to-measure.
        /// For spanning events only line order matters; if no time slice puts both routes on one
        /// line with orders, the result is false.
        /// </summary>
        private bool AreMeasuresOutOfOrder(bool spansMultipleRoutes, string fromRouteId, string toRouteId,
            double fromMeasure, double toMeasure, DateTime? eventFromDate, DateTime? eventToDate)
        {
            if (!spansMultipleRoutes) return fromMeasure > toMeasure;

            // Compare the line orders of the from and to routes in the first time slice in which both lie on the same line

            var fromRoutes = _caches.RouteCache.Get(fromRouteId).ToList();
            var toRoutes = _caches.RouteCache.Get(toRouteId).ToList();

            // The event's dates clip the routes' date ranges, and each resulting slice is tested
            // using the route versions valid at its FromDate. The first slice with usable line
            // orders decides.
            foreach (TemporalRange timeSlice in fromRoutes.Concat(toRoutes).Select(route => new TemporalRange(route.FromDate, route.ToDate))
                .Clip(new TemporalRange(eventFromDate, eventToDate)).Normalize())
            {
                NetworkRoute fromRoute = fromRoutes.FirstOrDefault(route => route.FromDate.ContainsViewDate(route.ToDate, timeSlice.FromDate));
                NetworkRoute toRoute = toRoutes.FirstOrDefault(route => route.FromDate.ContainsViewDate(route.ToDate, timeSlice.FromDate));

                if (fromRoute == null || toRoute == null) continue;

                if (!string.IsNullOrEmpty(fromRoute.LineId) && !string.IsNullOrEmpty(toRoute.LineId) && fromRoute.LineId == toRoute.LineId)
                {
                    // These routes are all on the same line. Get the order and exit to finish the determination
                    if (fromRoute.LineOrder != null && toRoute.LineOrder != null)
                        return fromRoute.LineOrder > toRoute.LineOrder;
                }
            }

            return false;
        }

        /// <summary>
        /// Gathers every route on the line shared by both ends, over all time slices in which the
        /// ends share a line and have line orders. The set is empty when they never do.
        /// </summary>
        private HashSet<string> CollectLineRouteIds(string fromRouteId, string toRouteId,
            DateTime? eventFromDate, DateTime? eventToDate)
        {
            var result = new HashSet<string>();

            var fromRoutes = _caches.RouteCache.Get(fromRouteId).ToList();
            var toRoutes = _caches.RouteCache.Get(toRouteId).ToList();

            foreach (TemporalRange timeSlice in fromRoutes.Concat(toRoutes).Select(route => new TemporalRange(route.FromDate, route.ToDate))
                .Clip(new TemporalRange(eventFromDate, eventToDate)).Normalize())
            {
                NetworkRoute fromRoute = fromRoutes.FirstOrDefault(route => route.FromDate.ContainsViewDate(route.ToDate, timeSlice.FromDate));
                NetworkRoute toRoute = toRoutes.FirstOrDefault(route => route.FromDate.ContainsViewDate(route.ToDate, timeSlice.FromDate));

                if (fromRoute == null || toRoute == null || string.IsNullOrEmpty(fromRoute.LineId) || string.IsNullOrEmpty(toRoute.LineId) || fromRoute.LineId != toRoute.LineId)
                    continue;

                if (fromRoute.LineOrder.HasValue && toRoute.LineOrder.HasValue)
                {
                    // Only line routes valid at the slice's start are added. UnionWith removes
                    // duplicates across slices.
                    result.UnionWith(_caches.LineRouteCache.Get(fromRoute.LineId)
                        .Where(route => route.FromDate.ContainsViewDate(route.ToDate, timeSlice.FromDate))
                        .Select(route => route.RouteId));
                }
            }

            return result;
        }

        /// <summary>
        /// Finds the first time slice, common to the new event, the existing row and their routes, in which all four routes exist
        /// on the same line and have a line order, and returns these routes. The outputs are null if there is no such time slice.
        /// </summary>
        private void GetRouteFeaturesForCommonTimeSlice(string newEventFromRouteId, string newEventToRouteId, string rowFromRouteId,
            string rowToRouteId, DateTime? newEventFromDate, DateTime? newEventToDate, DateTime? rowFromDate, DateTime? rowToDate,
            out NetworkRoute outNewEventFromRoute, out NetworkRoute outNewEventToRoute, out NetworkRoute outRowFromRoute, out NetworkRoute outRowToRoute)
        {
            // All four outputs are reset first, so a caller that finds no common slice sees nulls
            // rather than values from an earlier call.
            outNewEventFromRoute = outNewEventToRoute = outRowFromRoute = outRowToRoute = null;

            var newEventFromRoutes = _caches.RouteCache.Get(newEventFromRouteId).ToList();
            var newEventToRoutes = _caches.RouteCache.Get(newEventToRouteId).ToList();
            var rowFromRoutes = _caches.RouteCache.Get(rowFromRouteId).ToList();
            var rowToRoutes = _caches.RouteCache.Get(rowToRouteId).ToList();

            // Clipping by both the new event's dates and the stored row's dates keeps only slices
            // in which both events exist.
            foreach (TemporalRange timeSlice in newEventFromRoutes.Concat(newEventToRoutes).Concat(rowFromRoutes).Concat(rowToRoutes)
                                                .Select(route => new TemporalRange(route.FromDate, route.ToDate))
                                                .Clip(new TemporalRange(newEventFromDate, newEventToDate))
                                                .Clip(new TemporalRange(rowFromDate, rowToDate))
                                                .Normalize())
            {
                NetworkRoute newEventFromRoute = newEventFromRoutes.FirstOrDefault(route => route.FromDate.ContainsViewDate(route.ToDate, timeSlice.FromDate));
                NetworkRoute newEventToRoute = newEventToRoutes.FirstOrDefault(route => route.FromDate.ContainsViewDate(route.ToDate, timeSlice.FromDate));
                NetworkRoute rowFromRoute = rowFromRoutes.FirstOrDefault(route => route.FromDate.ContainsViewDate(route.ToDate, timeSlice.FromDate));
                NetworkRoute rowToRoute = rowToRoutes.FirstOrDefault(route => route.FromDate.ContainsViewDate(route.ToDate, timeSlice.FromDate));

                // These null checks associated with this temporal range mean that there isn't a route at this time slice for each of these routes.
                // They do not necessarily mean that there aren't still time slices with their remaining time that would do this, however.
                if (newEventFromRoute == null || newEventToRoute == null || rowFromRoute == null || rowToRoute == null) continue;

                // All four routes must be on the same line
                if (string.IsNullOrEmpty(newEventFromRoute.LineId) || string.IsNullOrEmpty(newEventToRoute.LineId) || string.IsNullOrEmpty(rowFromRoute.LineId) || string.IsNullOrEmpty(rowToRoute.LineId) || newEventFromRoute.LineId != newEventToRoute.LineId || rowFromRoute.LineId != rowToRoute.LineId || newEventFromRoute.LineId != rowFromRoute.LineId)
                    continue;

                // Requiring all four line orders lets the caller compare positions with LineOrder
                // alone.
                if (newEventFromRoute.LineOrder.HasValue && newEventToRoute.LineOrder.HasValue && rowFromRoute.LineOrder.HasValue && rowToRoute.LineOrder.HasValue)
                {
                    outNewEventFromRoute = newEventFromRoute;
                    outNewEventToRoute = newEventToRoute;
                    outRowFromRoute = rowFromRoute;
                    outRowToRoute = rowToRoute;
                    return;
                }
            }
        }

        /// <summary>
        /// Names of location, date and identity fields, which always differ between event versions
        /// and are excluded from the attribute match. Empty names, for fields the layer does not
        /// have, are dropped.
        /// </summary>
        private List<string> GetMergeIgnorableFields()
        {
            return new[]
                        {
                            _eventIdField.Name,
                            _routeIdField.Name,
                            _toRouteIdField.Name,
                            _routeNameField.Name,
                            _toRouteNameField.Name,
                            _fromMeasureField.Name,
                            _toMeasureField.Name,
                            _fromDateField.Name,
                            _toDateField.Name,
                            _fromReferentMethodField.Name,
                            _fromReferentLocationField.Name,
                            _fromReferentOffsetField.Name,
                            _toReferentMethodField.Name,
                            _toReferentLocationField.Name,
                            _toReferentOffsetField.Name,
                            _locErrorField.Name
                        }
                .Where(field => !string.IsNullOrEmpty(field))
                .ToList();
        }

        /// <summary>
        /// Prepare attribute values taking reversal (if any) and referent method (if any) into account
        /// </summary>
        private void PrepareMeasureAndReferentValues(JsonObject attributes, string fromRouteId, string toRouteId,
            double fromMeasure, double toMeasure, bool measuresReversed,
            out IDictionary<int, object> fromValuesForFromFields, out IDictionary<int, object> fromValuesForToFields,
            out IDictionary<int, object> toValuesForFromFields, out IDictionary<int, object> toValuesForToFields)
        {
            // Each map holds values for only one end of a row, so each cut or extension overwrites
            // just that end and leaves the other end's values alone.
            fromValuesForFromFields = new Dictionary<int, object>();
            fromValuesForToFields = new Dictionary<int, object>();
            toValuesForFromFields = new Dictionary<int, object>();
            toValuesForToFields = new Dictionary<int, object>();

            fromValuesForFromFields[_fromMeasureField.Index] = fromMeasure;
            fromValuesForToFields[_toMeasureField.Index] = fromMeasure;
            toValuesForFromFields[_fromMeasureField.Index] = toMeasure;
            toValuesForToFields[_toMeasureField.Index] = toMeasure;

            // Route IDs and names are included only for spanning layers, where the two ends of a
            // row can lie on different routes.
            if (_canSpanRoutes)
            {
                fromValuesForFromFields[_routeIdField.Index] = fromRouteId;
                fromValuesForToFields[_toRouteIdField.Index] = fromRouteId;
                toValuesForFromFields[_routeIdField.Index] = toRouteId;
                toValuesForToFields[_toRouteIdField.Index] = toRouteId;

                if (_supportsRouteName)
                {
                    fromValuesForFromFields[_routeNameField.Index] = _caches.GetRouteName(fromRouteId);
                    fromValuesForToFields[_toRouteNameField.Index] = _caches.GetRouteName(fromRouteId);
                    toValuesForFromFields[_routeNameField.Index] = _caches.GetRouteName(toRouteId);
                    toValuesForToFields[_toRouteNameField.Index] = _caches.GetRouteName(toRouteId);
                }
            }

            // Referent values come straight from the request and are swapped when the measures
            // were reversed, so they stay attached to the same physical end.
            if (_layerInfo.HasReferentLocation)
            {
                bool isInvalidType;
                object fromRefMethod = JsonUtil.GetAsRowValue(attributes, _fromReferentMethodField, out isInvalidType);
                object fromRefLocation = JsonUtil.GetAsRowValue(attributes, _fromReferentLocationField, out isInvalidType);
                object fromRefOffset = JsonUtil.GetAsRowValue(attributes, _fromReferentOffsetField, out isInvalidType);
                object toRefMethod = JsonUtil.GetAsRowValue(attributes, _toReferentMethodField, out isInvalidType);
                object toRefLocation = JsonUtil.GetAsRowValue(attributes, _toReferentLocationField, out isInvalidType);
                object toRefOffset = JsonUtil.GetAsRowValue(attributes, _toReferentOffsetField, out isInvalidType);

                if (measuresReversed)
                {
                    Swap(ref fromRefMethod, ref toRefMethod);
                    Swap(ref fromRefLocation, ref toRefLocation);
                    Swap(ref fromRefOffset, ref toRefOffset);
                }

                fromValuesForFromFields[_fromReferentMethodField.Index] = fromRefMethod;
                fromValuesForFromFields[_fromReferentLocationField.Index] = fromRefLocation;
                fromValuesForFromFields[_fromReferentOffsetField.Index] = fromRefOffset;
                fromValuesForToFields[_toReferentMethodField.Index] = fromRefMethod; // Note double entries (for both pairs of from/to fields)
                fromValuesForToFields[_toReferentLocationField.Index] = fromRefLocation;
                fromValuesForToFields[_toReferentOffsetField.Index] = fromRefOffset;
                toValuesForFromFields[_fromReferentMethodField.Index] = toRefMethod; // Note double entries (for both pairs of from/to fields)
                toValuesForFromFields[_fromReferentLocationField.Index] = toRefLocation;
                toValuesForFromFields[_fromReferentOffsetField.Index] = toRefOffset;
                toValuesForToFields[_toReferentMethodField.Index] = toRefMethod;
                toValuesForToFields[_toReferentLocationField.Index] = toRefLocation;
                toValuesForToFields[_toReferentOffsetField.Index] = toRefOffset;
            }
        }

        /// <summary>
        /// Updates every row matched by each change's filter. When two or more changes share
        /// identical field values and reverse flag, they are grouped into batches of 100; otherwise
        /// each change is applied on its own. Shapes are rebuilt only when a location or date field
        /// changes.
        /// </summary>
        private void ApplyUpdates(IList<LayerEditChange> changes)
        {
            if (changes.IsEmpty()) return;

            _context.LogDebug(GetType().Name, "Applying event record updates.");

            IFields fields = _eventTable.Fields;

            // A change to any of these fields moves the event in place or time, so its geometry
            // must be regenerated.
            int[] affectingFields = {
                _fromMeasureField.Index,
                _toMeasureField.Index,
                _fromDateField.Index,
                _toDateField.Index,
                _routeIdField.Index,
                _toRouteIdField.Index
            };

            // Updated rows are always located on routes, never on redlines.
            var shapeOptions = new ShapeOptions
            {
                IsRedlineBased = false
            };

            bool multiUpdate = false;
            IDictionary<int, object> templateFieldValues;
            bool templateReverseGeomDirection;

            // With a single change multiUpdate stays false, and the per-change loop below handles
            // it.
            if (changes.Count > 1)
            {
                templateFieldValues = ExtractFieldValues(changes[0].Attributes, fields);
                templateReverseGeomDirection = changes[0].ReverseGeometryDirection;

                multiUpdate = changes.All(change => templateReverseGeomDirection == change.ReverseGeometryDirection 
                    && IsEqualFieldSets(templateFieldValues, ExtractFieldValues(change.Attributes, fields), fields));
            }

            if (multiUpdate)
            {
                // All changes carry these same values, so the first change's values stand for
                // every batch.
                IDictionary<int, object> fieldValues = ExtractFieldValues(changes[0].Attributes, fields);
                bool updateShapes = affectingFields.Any(idx => fieldValues.ContainsKey(idx));
                shapeOptions.ReverseDirection = changes[0].ReverseGeometryDirection;

                // Using the same approach as in ApplyDeletes() below
                for (int n = 0; n < changes.Count; n += 100)
                {
                    int nMax = Math.Min(n + 100, changes.Count);

                    IList<string> whereClauses = new List<string>();

                    for (int i = n; i < nMax; i++)
                    {
                        string whereClause = BuildEditChangeFilter(changes[i], _dbmsType, _eventIdField.Name, _isStringEventId, _fromDateField.Name);
                        whereClauses.Add(whereClause);
                    }

                    string combinedWhere = string.Join("OR", whereClauses.Where(item => !item.IsNullOrWhiteSpace()).ToArray());
                    _context.LogDebug(GetType().Name, "Updating event records [where: " + combinedWhere + "]");
                    UpdateRows(combinedWhere, fieldValues, updateShapes, shapeOptions);
                }
            }
            else
            {
                foreach (LayerEditChange ec in changes)
                {
                    string whereClause = BuildEditChangeFilter(ec, _dbmsType, _eventIdField.Name, _isStringEventId, _fromDateField.Name);

                    _context.LogDebug(GetType().Name, "Updating event records [where: " + whereClause + "]");

                    IDictionary<int, object> fieldValues = ExtractFieldValues(ec.Attributes, fields);
                    bool updateShapes = affectingFields.Any(idx => fieldValues.ContainsKey(idx));
                    shapeOptions.ReverseDirection = ec.ReverseGeometryDirection;
                    UpdateRows(whereClause, fieldValues, updateShapes, shapeOptions);
                }
            }
        }

        /// <summary>
        /// Runs the query, applies the same values to every matching row, refreshes route names,
        /// and optionally rebuilds the shape before storing. An empty value map is logged and
        /// skipped. A dedicated insert cursor serves the extra time-slice rows that GenerateShape
        /// may insert.
        /// </summary>
        private void UpdateRows(string query, IDictionary<int, object> fieldValues, bool updateShapes, ShapeOptions shapeOptions = null)
        {
            if (fieldValues.IsEmpty())
            {
                _context.LogWarning(GetType().Name, "Skipping row update: no field values to update.");
                return;
            }

            _insertCursor = new OnDemandInsertCursor(_eventTable);
            try
            {
                using (ComReleaser releaser = new ComReleaser())
                {
                    ICursor cursor = _eventTable.Search(query, false, releaser);

                    IRow row;
                    while ((row = cursor.NextRow()) != null)
                    {
                        // The new values are applied before the route names are refreshed, so the
                        // names follow any route ID this update changes.
                        row.Set(fieldValues);

                        // Refresh the route names from the (possibly updated) route IDs of the row
                        if (_supportsRouteName)
                        {
                            string rid = row.GetValue(_routeIdField).ToNullableString();
                            row.SetValue(_routeNameField, _caches.GetRouteName(rid));

                            if (_canSpanRoutes)
                            {
                                string rid2 = row.GetValue(_toRouteIdField).ToNullableString();
                                row.SetValue(_toRouteNameField, _caches.GetRouteName(rid2));
                            }
                        }

                        if (updateShapes)
                        {
                            // The shape is rebuilt from the row's new values. Extra time slices
                            // become inserted rows, while this row takes the first slice.
                            row.UpdateShape(this, shapeOptions);
                        }

                        row.Store();
                    }
                }
            }
            finally
            {
                _insertCursor?.Dispose();
            }
            _insertCursor = null;
        }

        /// <summary>
        /// Deletes rows matched by the change filters, at most 100 filters per query as in the
        /// other batch loops. No shapes are rebuilt and no rows are read back.
        /// </summary>
        private void ApplyDeletes(IList<LayerEditChange> changes)
        {
            if (changes.IsEmpty()) return;

            _context.LogDebug(GetType().Name, "Applying event record deletes.");

            for (int n = 0; n < changes.Count; n += 100)
            {
                int nMax = Math.Min(n + 100, changes.Count);

                IList<string> whereClauses = new List<string>();

                for (int i = n; i < nMax; i++)
                {
                    string whereClause = BuildEditChangeFilter(changes[i], _dbmsType, _eventIdField.Name, _isStringEventId, _fromDateField.Name);
                    whereClauses.Add(whereClause);
                }

                string combinedWhere = string.Join("OR", whereClauses.Where(item => !item.IsNullOrWhiteSpace()).ToArray());
                _context.LogDebug(GetType().Name, "Deleting event records [where: " + combinedWhere + "]");

                IQueryFilter filter = new QueryFilterClass();
                filter.WhereClause = combinedWhere;

                _eventTable.DeleteSearchedRows(filter);
            }
        }

        #endregion

        #region IShapeGenerator implementation

        /// <summary>
        /// Builds the event's shape for each time slice of its routes. The first slice is written
        /// into this row and every later slice is inserted as a copy through _insertCursor, so an
        /// open cursor scope is required. With no slices the row gets a null shape and a
        /// route-missing error.
        /// </summary>
        public void GenerateShape(IRowBuffer row, ShapeOptions options)
        {
            // A row counts as spanning only when both route IDs are present and differ. Otherwise
            // the single-route path runs, which falls back to ToRouteID when RouteID is blank.
            bool spansMultipleRoutes = false;
            if (_canSpanRoutes)
            {
                string routeId = row.GetValue(_routeIdField).ToNullableString();
                string toRouteId = row.GetValue(_toRouteIdField).ToNullableString();
                spansMultipleRoutes = !string.IsNullOrEmpty(routeId) && !string.IsNullOrEmpty(toRouteId) && routeId != toRouteId;
            }
            var eventTimeSlices = spansMultipleRoutes ? CollectMultiRouteTimeSlices(row, options) : CollectSingleRouteTimeSlices(row, options);
            if (eventTimeSlices.IsEmpty())
            {
                // Store attributes (incl. time attributes) in the first available row (possibly an insert)
                // and make sure it gets flagged with the appropriate error for the event position.
                row.SetShape(null, LocatingError.RouteDoesNotExistAtTime, _locErrorField);
                return;
            }

            // Iterate through the event time slices and either modify the current row or insert a new one...
            // always prioritize updating the first time slice into _this_ row rather than inserting a new row.
            for (var i = 0; i < eventTimeSlices.Count; i++)
            {
                var eventTimeSlice = eventTimeSlices[i];
                // Reusing the current row for the first slice keeps its identity for updates.
                // Copies made from it carry its attributes but get their own dates and shape.
                if (i == 0)
                {
                    row.SetValue(_fromDateField, eventTimeSlice.TimeRange.NullableFromDate)
                        .SetValue(_toDateField, eventTimeSlice.TimeRange.NullableToDate)
                        .SetShape(eventTimeSlice.Shape, eventTimeSlice.LocError, _locErrorField);
                }
                else
                    _eventTable.CopyRow(row, false)
                        .SetValue(_fromDateField, eventTimeSlice.TimeRange.NullableFromDate)
                        .SetValue(_toDateField, eventTimeSlice.TimeRange.NullableToDate)
                        .SetShape(eventTimeSlice.Shape, eventTimeSlice.LocError, _locErrorField)
                        .InsertRow(_insertCursor.Get());
            }
        }

        /// <summary>
        /// Create the updated shape(s)
        /// </summary>
        /// <param name="row">The row being updated</param>
        /// <param name="options">Optional parameters to control shape updating</param>
        /// <returns>A list of objects where each item expresses the temporal extent, resulting shape, and event-specific LocError value</returns>
        /// <remarks>
        /// The items follow the order of the normalized time slices. The caller applies the first item to the current row
        /// and inserts new rows for the remaining items in exactly the order they appear in this list.
        /// </remarks>
        private IList<EventTimeSlice> CollectSingleRouteTimeSlices(IRowBuffer row, ShapeOptions options)
        {
            // Returns one entry per clipped time slice, each with a shape or a locating error.
            // Input errors such as a missing route ID, non-finite measures or a zero-length event
            // return a single entry covering the event's whole range.
            var sanitized = new List<EventTimeSlice>();

            string routeId = row.GetValue(_routeIdField).ToNullableString();
            // For spanning layers a blank RouteID is taken from ToRouteID, matching the defaulting
            // done on add.
            if (_canSpanRoutes && string.IsNullOrEmpty(routeId))
            {
                // When an event is added, routeId maybe blank if toRouteId is provided, it is assumed the toRouteId is to be used
                routeId = row.GetValue(_toRouteIdField).ToNullableString();
            }

            DateTime? fromDate = row.GetValue(_fromDateField).ToNullableDateTime();
            DateTime? toDate = row.GetValue(_toDateField).ToNullableDateTime();
            double fromMeasure = row.GetValue(_fromMeasureField).ToDouble();
            // Point events have no to-measure. NaN is used as a placeholder and is never read for
            // them.
            double toMeasure = _isLinearEvent ? row.GetValue(_toMeasureField).ToDouble() : double.NaN;
            var timeRange = new TemporalRange(fromDate, toDate);

            // A null options object means a route-based shape without reversal.
            bool isRedlineBased = options != null && options.IsRedlineBased;

            #region No route ID specified

            if (string.IsNullOrEmpty(routeId))
            {
                // Keep these catchable in SOE code without breaking the rest of the workflow
                sanitized.Add(new EventTimeSlice(timeRange, LocatingError.NoRouteId));
                return sanitized;
            }

            #endregion

            #region From/To measure is NaN or +/-Infinity, or the from and to measures are equal within tolerance

            if (fromMeasure.IsNaNOrInfinity() || (_isLinearEvent && toMeasure.IsNaNOrInfinity()))
            {
                sanitized.Add(new EventTimeSlice(timeRange, LocatingError.MeasureValueNaN));
                return sanitized;
            }

            // Example with tolerance 0.001: measures 5.0000 and 5.0005 are within tolerance, so
            // the event is flagged ZeroLengthLRSEvent and gets no shape.
            if (_isLinearEvent && fromMeasure.IsWithinTolerance(toMeasure, _mTolerance))
            {
                sanitized.Add(new EventTimeSlice(timeRange, LocatingError.ZeroLengthLRSEvent));
                return sanitized;
            }

            #endregion

            #region Check route or redline time slices

            List<NetworkRoute> routes = null;
            List<Redline> redlines = null;
            List<TemporalRange> allTimeSlices;

            if (isRedlineBased)
            {
                // Redlines have only an effective date, so each one is treated as open-ended from
                // that date.
                redlines = _caches.RedlineCache.Get(routeId).ToList();
                allTimeSlices = redlines.Select(redline => new TemporalRange(redline.EffectiveDate, null)).ToList();
            }
            else
            {
                routes = _caches.RouteCache.Get(routeId).ToList();
                allTimeSlices = routes.Select(route => new TemporalRange(route.FromDate, route.ToDate)).ToList();
            }

            // The event's own range is added before clipping, so at least its full period appears
            // as a slice even when no route or redline exists in it.
            allTimeSlices = allTimeSlices.Concat(Enumerable.Repeat(timeRange, 1))
                .Clip(timeRange).Normalize().ToList();  // Clip it and (re)normalize it for at least one time slice

            foreach (TemporalRange routeTimeSlice in allTimeSlices)
            {
                // A slice's route is the first version valid at the slice start. The result is
                // typed as object because it may be a Redline or a NetworkRoute.
                var route = isRedlineBased
                    ? (object)redlines.FirstOrDefault(redline => redline.EffectiveDate.ContainsViewDate(null, routeTimeSlice.FromDate))
                    : routes.FirstOrDefault(r => r.FromDate.ContainsViewDate(r.ToDate, routeTimeSlice.FromDate));

                if (route == null)
                {
                    // Store attributes (incl. time attributes) in the first available row (possibly an insert)
                    sanitized.Add(new EventTimeSlice(routeTimeSlice, LocatingError.RouteDoesNotExistAtTime));
                    continue;
                }

                // If the shape is not a polyline, the cast yields null and the slice is flagged
                // NullPolyline.
                var polyline = (isRedlineBased ? ((Redline)route).Shape : ((NetworkRoute)route).Shape) as IPolyline;
                if (polyline.IsNullOrEmpty())
                {
                    sanitized.Add(new EventTimeSlice(routeTimeSlice, LocatingError.NullPolyline));
                    continue;
                }

                // The M-awareness check is made only for routes. Redline shapes are measured by
                // FixRedlineMeasures and the redline shape generator.
                if (!isRedlineBased && !polyline.IsMAware())
                {
                    sanitized.Add(new EventTimeSlice(routeTimeSlice, LocatingError.LrsNotMAware));
                    continue;
                }

                #endregion

                // Extract the sub section from the route for the given measures
                IGeometry geom;
                LocatingError eventSpecificLocError = LocatingError.NoError;
                if (isRedlineBased)
                {
                    var fixedRedline = (Redline)route;
                    // Missing redline measures are filled in on the redline object in place before
                    // the shape generator uses them.
                    FixRedlineMeasures(fixedRedline);
                    var redlineShapeGenerator = new RedlineEventShapeGenerator(_edits.FeatureClass.HasZs());
                    geom = _isLinearEvent ? redlineShapeGenerator.CreatePolyline(fixedRedline, fromMeasure, toMeasure) : redlineShapeGenerator.CreatePoint(fixedRedline, fromMeasure);
                }
                else
                {
                    // Routes give a measure-bounded subcurve for linear events, or the first point
                    // at the from-measure for point events, together with an event-specific
                    // locating error.
                    geom = _isLinearEvent
                        ? polyline.GetSubcurveBetweenMsWithLocError(fromMeasure, toMeasure, _mTolerance, out eventSpecificLocError)
                        : polyline.GetFirstPointAtM(fromMeasure, 0);
                }

                // An empty result is stored as null. If nothing more specific was reported, the
                // error becomes MeasureMissingFromRoute.
                if (geom.IsNullOrEmpty())
                {
                    geom = null;
                    if (eventSpecificLocError == LocatingError.NoError) eventSpecificLocError = LocatingError.MeasureMissingFromRoute;
                }

                // Simplification can shrink a subcurve to nothing; that case is turned into a
                // ZeroLengthLRSEvent error.
                if (_isLinearEvent)
                    SimplifyGeometry(ref geom, ref eventSpecificLocError);

                // Reversal applies only to linear shapes and only when the options ask for it.
                if (_isLinearEvent && options != null && options.ReverseDirection)
                    ReverseGeometryDirection(geom);

                sanitized.Add(new EventTimeSlice(routeTimeSlice, eventSpecificLocError, geom));
            }

            return sanitized;
        }

        private IList<EventTimeSlice> CollectMultiRouteTimeSlices(IRowBuffer row, ShapeOptions options)
        {
            // Builds spanning shapes: for each time slice in which both end routes exist on one
            // line in increasing line order, it joins the tail of the from-route, any interior
            // routes, and the head of the to-route. A slice that fails any check gets an error
            // entry instead.
            var sanitized = new List<EventTimeSlice>();

            string fromRouteId = row.GetValue(_routeIdField).ToNullableString();
            string toRouteId = row.GetValue(_toRouteIdField).ToNullableString();
            DateTime? fromDate = row.GetValue(_fromDateField).ToNullableDateTime();
            DateTime? toDate = row.GetValue(_toDateField).ToNullableDateTime();
            double fromMeasure = row.GetValue(_fromMeasureField).ToDouble();
            double toMeasure = row.GetValue(_toMeasureField).ToDouble();
            var timeRange = new TemporalRange(fromDate, toDate);

            #region No route ID specified

            // Both ends are required here, because GenerateShape sends only rows with two distinct
            // non-empty route IDs to this path.
            if (string.IsNullOrEmpty(fromRouteId) || string.IsNullOrEmpty(toRouteId))
            {
                // Keep these catchable in SOE code without breaking the rest of the workflow
                sanitized.Add(new EventTimeSlice(timeRange, LocatingError.NoRouteId));
                return sanitized;
            }

            #endregion

            #region From/To measure is NaN or +/-Infinity

            if (fromMeasure.IsNaNOrInfinity() || toMeasure.IsNaNOrInfinity())
            {
                sanitized.Add(new EventTimeSlice(timeRange, LocatingError.MeasureValueNaN));
                return sanitized;
            }

            #endregion

            // Slices come from the date ranges of both end routes plus the event's own range, all
            // clipped to the event.
            var fromRoutes = _caches.RouteCache.Get(fromRouteId).ToList();
            var toRoutes = _caches.RouteCache.Get(toRouteId).ToList();
            var allTimeSlices = fromRoutes.Concat(toRoutes).Select(route => new TemporalRange(route.FromDate, route.ToDate))
                .Concat(Enumerable.Repeat(timeRange, 1))
                .Clip(timeRange).Normalize().ToList();      // Clip it and (re)normalize it for at least one time slice

            // We must examine every intersected time slice across the two routes spanning this event
            foreach (TemporalRange fromToTimeSlice in allTimeSlices)
            {
                // Collect the intersecting pair of routes for this time slice
                var fromRoute = fromRoutes.FirstOrDefault(route => route.FromDate.ContainsViewDate(route.ToDate, fromToTimeSlice.FromDate));
                var toRoute = toRoutes.FirstOrDefault(route => route.FromDate.ContainsViewDate(route.ToDate, fromToTimeSlice.FromDate));

                // The shapes are read before the null checks. A missing route gives a null line,
                // and that slice is caught by the check just below.
                IPolyline fromLine = Maybe.IfNotNull(fromRoute, route => route.Shape as IPolyline);
                IPolyline toLine = Maybe.IfNotNull(toRoute, route => route.Shape as IPolyline);

                #region Collecting route line information for spanning multiple routes

                // Ensure that both routes exist for the current time slice
                if (fromRoute == null || toRoute == null)
                {
                    // Store attributes (incl. time attributes) in the first available row (possibly an insert)
                    sanitized.Add(new EventTimeSlice(fromToTimeSlice, LocatingError.RouteDoesNotExistAtTime));
                    continue;
                }

                // Ensure that both routes are on the same line
                if (string.IsNullOrEmpty(fromRoute.LineId) || string.IsNullOrEmpty(toRoute.LineId))
                {
                    sanitized.Add(new EventTimeSlice(fromToTimeSlice, LocatingError.RouteMissingLine));
                    continue;
                }
                else if (fromRoute.LineId != toRoute.LineId)
                {
                    sanitized.Add(new EventTimeSlice(fromToTimeSlice, LocatingError.RouteNotOnLine));
                    continue;
                }

                // Ensure that both routes have a Line Order and that it is the correct order relative to each other
                if (!fromRoute.LineOrder.HasValue || !toRoute.LineOrder.HasValue)
                {
                    sanitized.Add(new EventTimeSlice(fromToTimeSlice, LocatingError.RouteMissingLineOrder));
                    continue;
                }
                else if (fromRoute.LineOrder >= toRoute.LineOrder)
                {
                    sanitized.Add(new EventTimeSlice(fromToTimeSlice, LocatingError.InconsistentFromAndToLineOrder));
                    continue;
                }

                // Ensure that both polylines are valid.
                if (fromLine.IsNullOrEmpty() || toLine.IsNullOrEmpty())
                {
                    sanitized.Add(new EventTimeSlice(fromToTimeSlice, LocatingError.NullPolyline));
                    continue;
                }

                // Ensure that both polylines are M-aware.
                if (!fromLine.IsMAware() || !toLine.IsMAware())
                {
                    sanitized.Add(new EventTimeSlice(fromToTimeSlice, LocatingError.LrsNotMAware));
                    continue;
                }

                #endregion

                // At this point, we have the following things:
                // 1) The line to which the routes belong
                // 2) The polylines representing the "from" and "to" routes in their effective time slices
                // 3) The measures that we are seeking

                #region Gathering all the route polylines

                int fromLineOrder = (int)fromRoute.LineOrder;
                // Safe to cast because both line orders were checked for a value above.
                int toLineOrder = (int)toRoute.LineOrder;

                // Get the routes on the line between the "from" and "to" line orders (exclusive)
                var interiorRoutes = _caches.LineRouteCache.Get(fromRoute.LineId)
                                        .Where(route => route.LineOrder > fromLineOrder && route.LineOrder < toLineOrder).ToList();

                // Interior routes can change within the outer slice, so it is split again by their
                // date ranges. Each sub-slice gets its own combined shape.
                List<TemporalRange> interiorTimeSlices = interiorRoutes
                    .Select(route => new TemporalRange(route.FromDate, route.ToDate))
                    .Concat(Enumerable.Repeat(fromToTimeSlice, 1))
                    .Clip(fromToTimeSlice).Normalize().ToList();      // Clip it and (re)normalize it for at least one time slice

                foreach (TemporalRange lineTimeSlice in interiorTimeSlices)
                {
                    // Interior shapes are cloned before use, so joining them does not modify the
                    // cached geometries.
                    List<IPolyline> interiorLines = interiorRoutes.Where(route => route.FromDate.ContainsViewDate(route.ToDate, lineTimeSlice.FromDate))
                        .Select(route => route.Shape.Clone() as IPolyline).Where(geom => !geom.IsNullOrEmpty()).ToList();

                    // Cut the "from" route from the from measure to its end, and the "to" route from its start to the to measure
                    IPolyline geom = fromLine.GetSubcurveBetweenMsWithLocError(fromMeasure, fromLine.ToPoint.M,
                                        _mTolerance, out LocatingError fromSubCurveLocError);

                    // The from-route is cut from the event's from-measure to its end, and the
                    // to-route from its start to the event's to-measure. Each cut reports its own
                    // locating error.
                    IPolyline toGeom = toLine.GetSubcurveBetweenMsWithLocError(
                        toLine.FromPoint.M,
                        toMeasure, _mTolerance, out LocatingError toSubCurveLocError);

                    // Mash the three polylines together
                    IPolyline combinedPolyline = StationSeriesUtil.ConstructLineGeometry(geom, interiorLines, toGeom, true);

                    // Determine the locating error for the combined polyline
                    bool interiorLinesAnySubmittedForGeometry = !interiorLines.IsEmpty();
                    // The final error combines both end cuts and whether any interior line
                    // contributed. The combined polyline is stored with that error.
                    LocatingError finalLocError = StationSeriesUtil.AggregateLocError(
                        fromSubCurveLocError, toSubCurveLocError, geom, toGeom, interiorLinesAnySubmittedForGeometry);

                    if (options != null && options.ReverseDirection)
                        ReverseGeometryDirection(combinedPolyline);

                    sanitized.Add(new EventTimeSlice(lineTimeSlice, finalLocError, combinedPolyline));
                }

                #endregion
            }

            return sanitized;
        }

        /// <summary>
        /// Simplifies a linear event's shape. An empty result, or any exception thrown by Simplify,
        /// sets the shape to null with ZeroLengthLRSEvent. Null, empty and non-topological
        /// geometries are left as they are.
        /// </summary>
        private void SimplifyGeometry(ref IGeometry geom, ref LocatingError locError)
        {
            var topoGeom = geom as ITopologicalOperator;
            if (topoGeom != null && !geom.IsNullOrEmpty())
            {
                try
                {
                    topoGeom.Simplify();

                    // Check for a geometry which has become zero-length after simplification, and fail it with the appropriate error.
                    if (geom.IsEmpty)
                    {
                        geom = null;
                        locError = LocatingError.ZeroLengthLRSEvent;
                    }
                }
                catch (Exception e)
                {
                    _context.LogWarning(GetType().Name, "Error while simplifying event polyline geometry. " + e);

                    geom = null;
                    locError = LocatingError.ZeroLengthLRSEvent;
                }
            }
        }

        /// <summary>
        /// Reverses a polyline in place. Non-polylines and empty shapes are ignored, and a failure
        /// is only logged, leaving the geometry as it was.
        /// </summary>
        private void ReverseGeometryDirection(IGeometry geom)
        {
            var polyline = geom as IPolyline;
            if (polyline != null && !geom.IsNullOrEmpty())
            {
                try
                {
                    polyline.ReverseOrientation();
                }
                catch (Exception e)
                {
                    _context.LogWarning(GetType().Name, "Error while reversing event geometry direction. " + e);
                }
            }
        }

        /// <summary>
        /// Derives missing or non-finite redline measures from the redline's length in network
        /// units. Example: length 120 and ToMeasure 500 give FromMeasure 380; with both missing the
        /// range is 0 to 120.
        /// </summary>
        private void FixRedlineMeasures(Redline redline)
        {
            bool fromMeasureMissing = redline.FromMeasure == null || redline.FromMeasure.Value.IsNaNOrInfinity();
            bool toMeasureMissing = redline.ToMeasure == null || redline.ToMeasure.Value.IsNaNOrInfinity();

            // If one or both measures are not specified, derive a "best guess" range for the redline shape
            if (fromMeasureMissing || toMeasureMissing)
            {
                var polyline = (IPolyline)redline.Shape;
                double length = ConvertRedlineLengthToNetworkUnits(polyline.Length, redline.NetworkId);

                if (fromMeasureMissing && toMeasureMissing)
                {
                    // If both measures are missing, fit the whole redline
                    redline.FromMeasure = 0d;
                    redline.ToMeasure = length;
                }
                else if (fromMeasureMissing)
                {
                    // If the ToMeasure was specified, set the FromMeasure such that the total length fits in the range
                    redline.FromMeasure = redline.ToMeasure - length;
                }
                else if (toMeasureMissing)
                {
                    // If the FromMeasure was specified, extend or truncate the ToMeasure as appropriate to accommodate the length
                    redline.ToMeasure = redline.FromMeasure + length;
                }
            }
        }

        /// <summary>
        /// Converts a length from the redline feature class's coordinate units to the network's
        /// units of measure. Without a network ID, or when no network has that ID, the length is
        /// returned unchanged.
        /// </summary>
        private double ConvertRedlineLengthToNetworkUnits(double length, int? networkId)
        {
            if (networkId != null)
            {
                // Get the network
                Lrs lrs = _layerInfo.LrsInfo.Lrs;
                Network network = lrs.Networks.FirstOrDefault(item => item.NetworkId == (int)networkId);

                if (network != null)
                {
                    // Get the coordinate system units for the redline feature class and the network units of measure
                    esriUnits redlineUnits = lrs.RedlineFeatureClass.GetSpatialReference().GetCoordinateUnits();
                    esriUnits networkUnits = (esriUnits)network.UnitsOfMeasure;

                    // Convert the length from redline units to network units
                    return length.ConvertUnits(redlineUnits, networkUnits);
                }
            }

            return length;
        }

        /// <summary>
        /// Per-call switches for shape generation, passed through UpdateShape to GenerateShape.
        /// </summary>
        internal class ShapeOptions
        {
            /// <summary>
            /// Indicates whether the attributes in the row describe a redline measure
            /// </summary>
            public bool IsRedlineBased { get; set; }

            /// <summary>
            /// Reverse direction of event geometry (line and point)
            /// </summary>
            public bool ReverseDirection { get; set; }
        }

        /// <summary>
        /// One slice's result: its date range, the locating error, and the shape, which is null
        /// whenever no geometry could be built.
        /// </summary>
        private class EventTimeSlice
        {
            public TemporalRange TimeRange;
            public LocatingError LocError;
            public IGeometry Shape;

            public EventTimeSlice(TemporalRange timeRange = null, LocatingError locError = LocatingError.NoError, IGeometry shape = null)
            {
                TimeRange = timeRange;
                LocError = locError;
                Shape = shape;
            }
        }

        #endregion

        /// <summary>
        /// Outcome of MergeAndRetireMeasureOverlaps for one add. Usually at most one of the three
        /// flags is set, since only one merge happens per new event.
        /// </summary>
        private class MergeState
        {
            public bool IsFullyMerged;

            public bool IsPartiallyMerged;
            /// <summary>
            /// NewFromDate and NewToDate start as the request dates. A partial merge replaces one
            /// of them with the merged row's boundary.
            /// </summary>
            public DateTime? NewFromDate;
            public DateTime? NewToDate;
        
            public bool IsSplitMerged;
            /// <summary>
            /// For a split merge these hold the merged row's own dates. ApplyAdd ends the first row
            /// at SplitFromDate and starts the second at SplitToDate.
            /// </summary>
            public DateTime? SplitFromDate;
            public DateTime? SplitToDate;
        }

        /// <summary>
        /// Wraps the ITable.Insert() call in on-demand instantiation so that dependent code can create
        /// insert cursors as late in the transaction as possible, and release them as early as possible,
        /// to reduce flikering pending edits in subscribers while the insert cursor remains open.
        /// </summary>
        private class OnDemandInsertCursor : IDisposable
        {
            /// <summary>
            /// Cleared on Dispose, so Get must not be called after the cursor has been disposed.
            /// </summary>
            private ITable _table;
            private ICursor _cursor;

            public OnDemandInsertCursor(ITable table)
            {
                if (table == null) throw new ArgumentNullException("table");
                _table = table;
            }

            public ICursor Get()
            {
                // The buffered insert cursor is opened on the first Get and reused for every later
                // insert in the same scope.
                return _cursor ?? (_cursor = _table.Insert(true));
            }

            public void Dispose()
            {
                _table = null;
                // If Get was never called, there is nothing to flush or release.
                if (_cursor == null) return;

                try
                {
                    // Flushing writes the buffered inserts. The finally block releases the COM
                    // cursor even if the flush throws, and the exception still reaches the caller.
                    _cursor.Flush();
                }
                finally
                {
                    ComReleaser.ReleaseCOMObject(_cursor);
                    _cursor = null;
                }
            }
        }
    }
}
