/*
 * Parses one add, update or delete record of an apply-edits layer request and checks it against
 * the rules for its edit type. The constructor reads optional properties without failing. A
 * malformed fromDate is only noted there, and IsValid later turns it into an error for updates and
 * deletes. Callers read the parsed values through the getters.
 */
using ESRI.ArcGIS.SOESupport;
using ESRI.Solutions.LRSServer.Properties;
using ESRI.ArcGIS.Geodatabase;
using System;
using ESRI.Solutions.AdvancedLRS.Core.Utils;

namespace ESRI.Solutions.LRSServer.Parameters
{
    internal class LayerEditChange
    {
        public esriLRSEditType EditType { get; private set; }

        private JsonObject _attributes;
        private string _where;
        private bool? _isRedline;
        private string _geometryDirection;
        private string _eventId;
        private DateTime? _fromDate;
        /// <summary>
        /// Records that fromDate was present even when its value was invalid or null, so callers
        /// can tell a missing date from a given one.
        /// </summary>
        private bool _fromDateSpecified;
        private bool _invalidFromDate;

        public JsonObject Attributes { get { return _attributes; } }

        public string Where { get { return _where; } }

        public bool IsRedline
        {
            get
            {
                // A missing or unparsable isRedline counts as false.
                if (!_isRedline.HasValue)
                    return false;
                return _isRedline.Value;
            }
        }

        /// <summary>
        /// Only the exact text oppositeRoute reverses the geometry; any other value, or none, keeps
        /// the direction.
        /// </summary>
        public bool ReverseGeometryDirection { get { return _geometryDirection == "oppositeRoute"; } }

        public string EventId { get { return _eventId; } }

        public DateTime? FromDate { get { return _fromDate; } }

        public bool FromDateSpecified { get { return _fromDateSpecified; } }

        public LayerEditChange(JsonObject json, esriLRSEditType editType)
        {
            EditType = editType;

            json.TryGetJsonObject("attributes", out _attributes);
            json.TryGetAsBoolean("isRedline", out _isRedline);
            JsonUtil.TryGetStringEx(json, "geometryDirection", out _geometryDirection);
            JsonUtil.TryGetStringEx(json, "where", out _where);
            JsonUtil.TryGetStringEx(json, "eventId", out _eventId);

            string fromDateName;
            // The name is assigned inline so the same string is reused for the lookup below.
            _fromDateSpecified = json.Exists(fromDateName = "fromDate");
            if (_fromDateSpecified)
            {
                object obj = JsonUtil.GetAsRowValue(json, fromDateName, esriFieldType.esriFieldTypeDate, out _invalidFromDate);
                // The date is kept only when parsing succeeded and produced a DateTime; otherwise
                // _fromDate stays null.
                if (!_invalidFromDate && obj is DateTime)
                    _fromDate = (DateTime)obj;
            }
        }

        public bool IsValid(out string errorDetail)
        {
            // Adds and updates need at least one attribute.
            if (EditType == esriLRSEditType.Add || EditType == esriLRSEditType.Update)
            {
                if (this.Attributes == null || Attributes.Count == 0)
                {
                    errorDetail = Resources.ApplyEditsParams_AttributesMustContainValue;
                    return false;
                }
            }

            if (EditType == esriLRSEditType.Update || EditType == esriLRSEditType.Delete)
            {
                // 'where' or 'eventId' must be specified for update or delete
                if (string.IsNullOrWhiteSpace(this.Where) && string.IsNullOrEmpty(this.EventId))
                {
                    errorDetail = Resources.ApplyEditsParams_MissingWhereClauseOrEventId;
                    return false;
                }

                // An invalid fromDate is reported only for updates and deletes; on an add it is
                // not checked here.
                if (this._invalidFromDate)
                {
                    errorDetail = Resources.ApplyEditsParams_InvalidDateValue;
                    return false;
                }
            }

            errorDetail = "";
            return true;
        }
    }
}
