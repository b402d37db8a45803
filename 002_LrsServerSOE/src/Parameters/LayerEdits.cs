/*
 * Parses one layer entry of an apply-edits request into its layer id, overlap and retire flags,
 * and lists of add, update and delete changes, then validates them. Array items that are not
 * objects are kept as null placeholders, so IsValid can report them with the message for their
 * list. IsValid stops at the first error. LayerInfo and FeatureClass are not set here and are left
 * for callers to fill.
 */
using ESRI.ArcGIS.SOESupport;
using ESRI.Solutions.LRSServer.Properties;
using ESRI.Solutions.LRSServer.Model;
using System.Collections.Generic;
using ESRI.ArcGIS.Geodatabase;
using ESRI.Solutions.AdvancedLRS.Core;
using ESRI.Solutions.AdvancedLRS.Core.Utils;

namespace ESRI.Solutions.LRSServer.Parameters
{
    internal class LayerEdits
    {
        private const bool _defaultMergeMeasureOverlap = false;
        private const bool _defaultRetireMeasureOverlap = false;
        private const bool _defaultRetireByEventId = false;

        /// <summary>
        /// Stays -1 when the id is missing or not a number.
        /// </summary>
        private int _layerId = -1;
        /// <summary>
        /// The flag is nullable so TryGetAsBoolean can write into it. The getter reads null as
        /// false.
        /// </summary>
        private bool? _mergeMeasureOverlap = _defaultMergeMeasureOverlap;
        private bool? _retireMeasureOverlap = _defaultRetireMeasureOverlap;
        private bool? _retireByEventId = _defaultRetireByEventId;

        private IList<LayerEditChange> _adds;
        private IList<LayerEditChange> _updates;
        private IList<LayerEditChange> _deletes;

        public int LayerId { get { return _layerId; } }

        public bool MergeMeasureOverlap { get { return _mergeMeasureOverlap ?? false; } }

        public bool RetireMeasureOverlap { get { return _retireMeasureOverlap ?? false; } }

        public bool RetireByEventId { get { return _retireByEventId ?? false; } }

        /// <summary>
        /// Never returns null.
        /// </summary>
        public IList<LayerEditChange> Adds { get { return _adds ?? new List<LayerEditChange>(); } }

        public IList<LayerEditChange> Updates { get { return _updates ?? new List<LayerEditChange>(); } }

        public IList<LayerEditChange> Deletes { get { return _deletes ?? new List<LayerEditChange>(); } }

        public EventLayerInfo LayerInfo { get; set; }

        public IFeatureClass FeatureClass { get; set; }

        public LayerEdits(JsonObject json)
        {
            System.Int64? id;
            // The 64-bit id is narrowed to int by a cast.
            if (json.TryGetAsLong("id", out id) && id.HasValue)
                this._layerId = (int)id.Value;

            // The flag is read only when present, so an absent flag keeps its false default.
            if (json.Exists("allowMerge"))
                json.TryGetAsBoolean("allowMerge", out _mergeMeasureOverlap);

            if (json.Exists("retireMeasureOverlap"))
                json.TryGetAsBoolean("retireMeasureOverlap", out _retireMeasureOverlap);

            if (json.Exists("retireByEventId"))
                json.TryGetAsBoolean("retireByEventId", out _retireByEventId);

            _adds = this.ParseChangeRecords(json, "adds", esriLRSEditType.Add);
            _updates = this.ParseChangeRecords(json, "updates", esriLRSEditType.Update);
            _deletes = this.ParseChangeRecords(json, "deletes", esriLRSEditType.Delete);
        }

        private IList<LayerEditChange> ParseChangeRecords(JsonObject json, string attributeName, esriLRSEditType editType)
        {
            IList<LayerEditChange> result = new List<LayerEditChange>();

            object[] records = null;
            // A missing or null array yields an empty list.
            if (json.TryGetArray(attributeName, out records) && records != null)
            {
                foreach (object a in records)
                {
                    // Items that are not objects become null entries instead of being dropped. The
                    // list keeps the request's item positions, and IsValid rejects those entries.
                    if (a is JsonObject)
                        result.Add(new LayerEditChange((JsonObject)a, editType));
                    else
                        result.Add(null);
                }
            }
            return result;
        }

        public bool IsValid(out string errorDetail)
        {
            // An entry with no changes in any of the three lists is invalid.
            if (this.Adds.IsEmpty() && this.Updates.IsEmpty() && this.Deletes.IsEmpty())
            {
                errorDetail = Resources.ApplyEditsParams_SpecifyAtLeastOneRecord;
                return false;
            }

            // Adds are checked before updates and deletes. When several lists have errors, only
            // the first one found is reported.
            foreach (LayerEditChange change in Adds)
            {
                if (change == null)
                {
                    errorDetail = Resources.ApplyEditsParams_InvalidAddRecord;
                    return false;
                }

                if (!change.IsValid(out errorDetail))
                    return false;
            }

            foreach (LayerEditChange change in Updates)
            {
                if (change == null)
                {
                    errorDetail = Resources.ApplyEditsParams_InvalidUpdateRecord;
                    return false;
                }

                if (!change.IsValid(out errorDetail))
                    return false;
            }

            foreach (LayerEditChange change in Deletes)
            {
                if (change == null)
                {
                    errorDetail = Resources.ApplyEditsParams_InvalidDeleteRecord;
                    return false;
                }

                if (!change.IsValid(out errorDetail))
                    return false;
            }

            errorDetail = "";
            return true;
        }
    }
}
