/*
 * Loads station events from an event feature class into an id-based record cache, one StationEvent
 * per usable row. The constructor resolves the configured route id, event id, date, measure,
 * ahead/back station and direction fields, and the list of direction values meaning that stations
 * run from the route end. Query overrides the base cache's loading step: it restricts the search
 * to those fields plus the object id, optionally adds a temporal filter, and skips rows whose
 * measure or station cannot be used before passing each record to AddRecordToCache with its object
 * id and route id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ESRI.Solutions.AdvancedLRS.Core;
using ESRI.Solutions.AdvancedLRS.Core.Cache;
using ESRI.Solutions.AdvancedLRS.Core.DAL;
using ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods;
using ESRI.Solutions.AdvancedLRS.Core.Utils;
using ESRI.ArcGIS.Geodatabase;
using NLog;

namespace ESRI.Solutions.LRSServer.Utils
{
    /// <summary>
    /// One row's values; Measure comes from the event table's from-measure field, and
    /// IsFromRouteEnd is true when the row's direction value is one of the configured decrease
    /// values.
    /// </summary>
    internal class StationEvent
    {
        public string RouteId;
        public string EventId;
        public DateTime? FromDate;
        public DateTime? ToDate;
        public double Measure;
        public double AheadStation;
        public double BackStation;
        public bool IsFromRouteEnd;
    }

    internal class StationEventCache : IdBasedRecordCache<StationEvent>
    {
        private readonly IFeatureClass _eventFC;
        private readonly FieldInfo _routeIdField;
        private readonly FieldInfo _eventIdField;
        private readonly FieldInfo _fromDateField;
        private readonly FieldInfo _toDateField;
        private readonly FieldInfo _measureField;
        private readonly FieldInfo _aheadStationField;
        private readonly FieldInfo _backStationField;
        private readonly FieldInfo _directionField;
        private readonly IList<string> _measureDecreaseValues;

        public StationEventCache(EventTable eventInfo, IFeatureClass eventFC)
        {
            _eventFC = eventFC;
            var fields = eventFC.Fields;

            // Records are keyed by the route id field, and IsStringId follows that field's type so
            // the base cache can treat ids as strings or not.
            IdFieldName = eventInfo.RouteIdFieldName;
            IsStringId = fields.IsStringFieldType(IdFieldName);
            _routeIdField = new FieldInfo(eventInfo.RouteIdFieldName, fields);
            _eventIdField = new FieldInfo(eventInfo.EventIdFieldName, fields);
            _fromDateField = new FieldInfo(eventInfo.FromDateFieldName, fields);
            _toDateField = new FieldInfo(eventInfo.ToDateFieldName, fields);
            _measureField = new FieldInfo(eventInfo.FromMeasureFieldName, fields);
            _aheadStationField = new FieldInfo(eventInfo.AheadStationField, fields);
            _backStationField = new FieldInfo(eventInfo.BackStationField, fields);
            _directionField = new FieldInfo(eventInfo.StationMeasureIncreaseField, fields);
            // With no direction field (index −1) the decrease list stays empty, so every event
            // gets IsFromRouteEnd = false.
            if (_directionField.Index == -1)
            {
                _measureDecreaseValues = new List<string>();
            }
            else
            {
                _measureDecreaseValues = new List<string>(StationUtils.ParseMeasureDecreaseValues(eventInfo.StationMeasureDecreaseValues));
            }
        }

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        protected override void Query(string whereClause)
        {
            using (var releaser = new ComReleaser())
            {
                var filter = new QueryFilterClass();
                // Only the mapped fields are fetched, and the object id field is added because it
                // supplies each record's cache id.
                filter.SubFields = FieldInfo.GetPresentFields(_routeIdField, _eventIdField, _fromDateField, _toDateField, _measureField, _aheadStationField, _backStationField, _directionField);
                filter.AddFields(_eventFC.OIDFieldName);
                filter.WhereClause = whereClause;
                // TemporalViewDate comes from the base cache; when it is set, the query is
                // narrowed to events valid at that date using the from/to date fields.
                if (TemporalViewDate != null)
                {
                    filter.AppendTemporalFilter(_fromDateField.Name, _toDateField.Name, TemporalViewDate, _eventFC.GetWorkspace(), false);
                }
                _logger.Debug("Cache where clause: " + filter.WhereClause);
                // Passing true asks for a recycling cursor, so each feature's values are copied
                // into a new StationEvent before the next NextFeature call; the releaser frees the
                // cursor when the using block ends.
                var cursor = _eventFC.Search(filter, true);
                releaser.ManageLifetime(cursor);
                IFeature feature;
                while ((feature = cursor.NextFeature()) != null)
                {
                    double measure = feature.GetValue(_measureField).ToDouble();
                    string aheadSt = feature.GetValue(_aheadStationField).ToNullableString();
                    string backSt = feature.GetValue(_backStationField).ToNullableString();
                    double aheadStation;
                    // Rows with a NaN or infinite measure, or an ahead station that does not
                    // parse, are skipped rather than cached.
                    if (measure.IsNaNOrInfinity() ||
                        !StationUtils.TryParseStation(aheadSt, out aheadStation))
                    {
                        continue;
                    }
                    // An empty back station falls back to the ahead station, so a row with no back
                    // value gets equal ahead and back stations.
                    if (string.IsNullOrEmpty(backSt))
                    {
                        backSt = aheadSt;
                    }
                    double backStation;
                    if (!StationUtils.TryParseStation(backSt, out backStation))
                    {
                        continue;
                    }
                    // A null direction becomes "", and matching against the decrease values is an
                    // exact, case-sensitive string comparison.
                    string direction = feature.GetValue(_directionField).ToNullableString() ?? "";
                    bool isFromRouteEnd = _measureDecreaseValues.Any(value => direction == value);
                    // Features without an object id are added with id −1.
                    int id = feature.HasOID ? feature.OID : -1;
                    var ev = new StationEvent
                    {
                        RouteId = feature.GetValue(_routeIdField).ToNullableString(),
                        EventId = feature.GetValue(_eventIdField).ToNullableString(),
                        FromDate = feature.GetValue(_fromDateField).ToNullableDateTime(),
                        ToDate = feature.GetValue(_toDateField).ToNullableDateTime(),
                        Measure = measure,
                        AheadStation = aheadStation,
                        BackStation = backStation,
                        IsFromRouteEnd = isFromRouteEnd
                    };
                    AddRecordToCache(id, ev.RouteId, ev);
                }
            }
        }
    }
}
