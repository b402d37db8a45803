/*
 * Holds metadata about LRS layers and the LRS itself, and turns it into JSON objects for REST
 * responses. BaseLayerInfo carries the common fields and builds a short id, name and type summary.
 * Each layer subclass overrides ToDetailJson to write its own field names, plus a nested LRS
 * summary from LrsInfo and a fields array built from LayerFields, so those members must be set
 * before a detail call. Event and intersection layers also read their parent network and dataset
 * objects. LrsInfo keeps a replaceable Lrs reference that RefreshLrs reloads from the repository,
 * and caches lock table field names the first time lock info is requested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.SOESupport;
using ESRI.ArcGIS.esriSystem;
using ESRI.Solutions.AdvancedLRS.Core;
using ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods;

namespace ESRI.Solutions.LRSServer.Model
{
    /// <summary>
    /// Common layer metadata filled in by whoever builds the layer list; every field is public and
    /// mutable, and nothing here validates them.
    /// </summary>
    class BaseLayerInfo
    {

        public int LayerId;
        public string LayerName;
        public string LayerDescription;
        public esriLRSLayerType LayerType;
        public IFields LayerFields;
        public LrsInfo LrsInfo;
        public bool IsDataVersioned;
        public string VersionName;
        public string DefinitionExpression;
        public esriLRSDateFormat DateFormat;

        public SpatialReferenceInfo SpatialReference;

        /// <summary>
        /// Writes only id, name and the enum member name of LayerType, so it needs no LrsInfo,
        /// fields or parent network to be set.
        /// </summary>
        public virtual JsonObject ToSummaryJson()
        {
            var json = new JsonObject();
            json.AddLong(JsonConstants.kId, LayerId);
            json.AddString(JsonConstants.kName, LayerName);
            json.AddString(JsonConstants.kType, LayerType.ToString());
            return json;
        }

        /// <summary>
        /// Unless a subclass overrides this, the detail view is identical to the summary.
        /// </summary>
        public virtual JsonObject ToDetailJson()
        {
            return ToSummaryJson();
        }

        /// <summary>
        /// Turns an hour offset, possibly fractional, into whole minutes for JSON. A NaN or
        /// infinite offset is reported as 0 rather than passed into the int cast.
        /// </summary>
        protected int ConvertTimeZoneOffsetToMinutes(float hoursOffset)
        {
            if (Single.IsNaN(hoursOffset) || Single.IsInfinity(hoursOffset))
                return 0;
            // Math.Round uses its default banker's rounding: 5.5 hours gives 330, -3.75 gives
            // -225, and 0.0125 hours (0.75 minutes) gives 1.
            return (int)Math.Round(hoursOffset * 60f);
        }
    }

    /// <summary>
    /// Detail JSON for a centerline layer: common layer properties plus the centerline id field
    /// name, the LRS summary and the field list.
    /// </summary>
    class CenterlineLayerInfo : BaseLayerInfo
    {
        public string CenterlineIdFieldName;

        public override JsonObject ToDetailJson()
        {
            var json = new JsonObject();
            json.AddLong(JsonConstants.kId, LayerId);
            json.AddString(JsonConstants.kName, LayerName);
            json.AddString(JsonConstants.kDescription, LayerDescription);
            json.AddString(JsonConstants.kType, LayerType.ToString());
            json.AddBoolean(JsonConstants.kIsDataVersioned, IsDataVersioned);
            json.AddString(JsonConstants.kVersionName, VersionName);
            json.AddString(JsonConstants.kDateFormat, DateFormat.ToString());
            json.AddString(JsonConstants.kCenterlineIdFieldName, CenterlineIdFieldName);
            // The same centerline id field name is also written under the literal key
            // "roadwayIdFieldName", so a client reading either key gets the same value.
            json.AddString("roadwayIdFieldName", CenterlineIdFieldName);
            // LrsInfo is dereferenced directly here, so a null LrsInfo throws instead of producing
            // partial JSON.
            json.AddJsonObject(JsonConstants.kLrs, this.LrsInfo.ToSummaryJson());
            json.AddArray(JsonConstants.kFields, JsonBuilder.ToJsonArray(this.LayerFields, true));
            return json;
        }
    }

    /// <summary>
    /// Detail JSON for a calibration point layer: route, network, date-range and measure field
    /// names alongside the common properties.
    /// </summary>
    class CalibrationPointLayerInfo : BaseLayerInfo
    {
        public string RouteIdFieldName;
        public string NetworkFieldName;
        public string FromDateFieldName;
        public string ToDateFieldName;
        public string MeasureFieldName;

        public override JsonObject ToDetailJson()
        {
            var json = new JsonObject();
            json.AddLong(JsonConstants.kId, LayerId);
            json.AddString(JsonConstants.kName, LayerName);
            json.AddString(JsonConstants.kDescription, LayerDescription);
            json.AddString(JsonConstants.kType, LayerType.ToString());
            json.AddBoolean(JsonConstants.kIsDataVersioned, IsDataVersioned);
            json.AddString(JsonConstants.kVersionName, VersionName);
            json.AddString(JsonConstants.kDateFormat, DateFormat.ToString());
            json.AddString(JsonConstants.kRouteIdFieldName, RouteIdFieldName);
            json.AddString(JsonConstants.kNetworkFieldName, NetworkFieldName);
            json.AddString(JsonConstants.kFromDateFieldName, FromDateFieldName);
            json.AddString(JsonConstants.kToDateFieldName, ToDateFieldName);
            json.AddString(JsonConstants.kMeasureFieldName, MeasureFieldName);
            json.AddJsonObject(JsonConstants.kLrs, this.LrsInfo.ToSummaryJson());
            json.AddArray(JsonConstants.kFields, JsonBuilder.ToJsonArray(this.LayerFields, true));
            return json;
        }
    }

    /// <summary>
    /// Metadata for an event layer. Several boolean flags (CanSpanRoutes, HasDerivedNetworkFields,
    /// HasReferentLocation, IsStationEvent) each decide whether the group of field names below them
    /// appears in the detail JSON.
    /// </summary>
    class EventLayerInfo : BaseLayerInfo
    {
        public EventTable EventTable;
        public Network ParentNetwork;
        public NetworkLayerInfo ParentNetworkLayer;
        /// <summary>
        /// Defaults to feet; it is only written out when IsStationEvent is true.
        /// </summary>
        public esriUnits StationUnits = esriUnits.esriFeet;
        public SubtypesInfo Subtypes;

        public string NormalizedTableName;
        public bool IsRouteEventSource;
        public bool IsExternal;
        /// <summary>
        /// Used only when TemporalViewDateIsNow is false; otherwise the detail JSON reports the
        /// literal string "now" and ignores this value.
        /// </summary>
        public DateTime? TemporalViewDate;
        public bool TemporalViewDateIsNow;
        public string EventIdFieldName;
        public string RouteIdFieldName;
        public string RouteNameFieldName;
        public string FromDateFieldName;
        public string ToDateFieldName;
        public string FromMeasureFieldName;
        public string ToMeasureFieldName;
        public string LocErrorFieldName;

        /// <summary>
        /// When false, the to-route id and name fields are left out of the JSON.
        /// </summary>
        public bool CanSpanRoutes;
        public string ToRouteIdFieldName;
        public string ToRouteNameFieldName;

        public bool HasDerivedNetworkFields;
        public string DerivedRouteIdFieldName;
        public string DerivedRouteNameFieldName;
        public string DerivedFromMeasureFieldName;
        public string DerivedToMeasureFieldName;

        /// <summary>
        /// ReferentOffsetUnits and the referent field names are only serialized when this is true.
        /// The to-referent names are further limited to linear event layers.
        /// </summary>
        public bool HasReferentLocation;
        public esriUnits ReferentOffsetUnits;
        public string FromReferentMethodFieldName;
        public string FromReferentLocationFieldName;
        public string FromReferentOffsetFieldName;
        public string ToReferentMethodFieldName;
        public string ToReferentLocationFieldName;
        public string ToReferentOffsetFieldName;

        public bool IsStationEvent;
        public string AheadStationFieldName;
        public string BackStationFieldName;
        public string StationMeasureDirectionFieldName;
        /// <summary>
        /// Values of the measure direction field that mark decreasing stationing; written as a JSON
        /// array next to the direction field name.
        /// </summary>
        public string[] StationMeasureDecreaseValues;

        public override JsonObject ToDetailJson()
        {
            var json = new JsonObject();
            json.AddLong(JsonConstants.kId, LayerId);
            json.AddString(JsonConstants.kName, LayerName);
            json.AddString(JsonConstants.kDescription, LayerDescription);
            json.AddString(JsonConstants.kType, LayerType.ToString());
            // ParentNetwork and EventTable are dereferenced without null checks, so both must be
            // set before this call.
            json.AddLong(JsonConstants.kLrsNetworkId, ParentNetwork.NetworkId);
            json.AddString(JsonConstants.kDatasetName, EventTable.Name);
            json.AddString(JsonConstants.kFeatureClassName, 
                           LrsInfo.Lrs.GetFullyQualifiedName(EventTable.FeatureClassName));
            // The network stores its units as a value that is cast to esriUnits so ToString yields
            // the enum member name instead of a number.
            var units = (esriUnits)ParentNetwork.UnitsOfMeasure;
            json.AddString(JsonConstants.kUnitsOfMeasure, units.ToString());
            json.AddLong(JsonConstants.kMeasurePrecision, ParentNetwork.MeasuresDisplayPrecision);
            // The "now" flag takes priority: when set, the stored TemporalViewDate is never
            // written.
            if (this.TemporalViewDateIsNow)
                json.AddString(JsonConstants.kTemporalViewDate, "now");
            else 
                json.AddDateEx(JsonConstants.kTemporalViewDate, TemporalViewDate);
            // The event table's offset in hours becomes whole minutes, e.g. -5 hours is written as
            // -300.
            json.AddLong(JsonConstants.kTimeZoneOffset, 
                         ConvertTimeZoneOffsetToMinutes(EventTable.TimeZoneOffset));
            json.AddBoolean(JsonConstants.kIsDataVersioned, IsDataVersioned);
            json.AddString(JsonConstants.kVersionName, VersionName);
            json.AddBoolean(JsonConstants.kIsRouteEventSource, this.IsRouteEventSource);
            json.AddBoolean(JsonConstants.kIsStaged, this.IsExternal);
            json.AddString(JsonConstants.kDateFormat, DateFormat.ToString());
            // A missing spatial reference is passed as a null object rather than skipped, unlike
            // the flag-gated groups below.
            json.AddJsonObject(JsonConstants.kSpatialReferenceInfo,
                (this.SpatialReference == null ? null : this.SpatialReference.ToJson()));
            json.AddString(JsonConstants.kEventIdFieldName, EventIdFieldName);
            json.AddString(JsonConstants.kRouteIdFieldName, RouteIdFieldName);
            json.AddString(JsonConstants.kRouteNameFieldName, RouteNameFieldName);
            json.AddString(JsonConstants.kFromMeasureFieldName, FromMeasureFieldName);
            json.AddString(JsonConstants.kToMeasureFieldName, ToMeasureFieldName);
            json.AddString(JsonConstants.kFromDateFieldName, FromDateFieldName);
            json.AddString(JsonConstants.kToDateFieldName, ToDateFieldName);
            json.AddString(JsonConstants.kLocErrorFieldName, LocErrorFieldName);
            json.AddBoolean(JsonConstants.kCanSpanRoutes, CanSpanRoutes);
            // Each flag is always written as a boolean, but its dependent field names appear only
            // when the flag is true, so clients should check the flag before reading them.
            if (CanSpanRoutes)
            {
                json.AddString(JsonConstants.kToRouteIdFieldName, ToRouteIdFieldName);
                json.AddString(JsonConstants.kToRouteNameFieldName, ToRouteNameFieldName);
            }
            json.AddBoolean(JsonConstants.kHasDerivedNetworkFields, HasDerivedNetworkFields);
            if (HasDerivedNetworkFields)
            {
                json.AddString(JsonConstants.kDerivedRouteIdFieldName, DerivedRouteIdFieldName);
                json.AddString(JsonConstants.kDerivedRouteNameFieldName, DerivedRouteNameFieldName);
                json.AddString(JsonConstants.kDerivedFromMeasureFieldName, DerivedFromMeasureFieldName);
                // The derived to-measure name goes through AddStringIfNotEmpty, unlike the other
                // derived names, which are always written once the flag is set.
                json.AddStringIfNotEmpty(JsonConstants.kDerivedToMeasureFieldName, DerivedToMeasureFieldName);
            }
            json.AddBoolean(JsonConstants.kHasReferentLocation, HasReferentLocation);
            if (HasReferentLocation)
            {
                json.AddString(JsonConstants.kReferentOffsetUnits, ReferentOffsetUnits.ToString());
                json.AddString(JsonConstants.kFromReferentMethodFieldName, FromReferentMethodFieldName);
                json.AddString(JsonConstants.kFromReferentLocationFieldName, FromReferentLocationFieldName);
                json.AddString(JsonConstants.kFromReferentOffsetFieldName, FromReferentOffsetFieldName);
                // Point events have only a from-referent location; the to-referent names are
                // written only for linear event layers.
                if (this.LayerType == esriLRSLayerType.esriLRSLinearEventLayer)
                {
                    json.AddString(JsonConstants.kToReferentMethodFieldName, ToReferentMethodFieldName);
                    json.AddString(JsonConstants.kToReferentLocationFieldName, ToReferentLocationFieldName);
                    json.AddString(JsonConstants.kToReferentOffsetFieldName, ToReferentOffsetFieldName);
                }
            }
            json.AddBoolean(JsonConstants.kIsStationEvent, IsStationEvent);
            if (IsStationEvent)
            {
                json.AddString(JsonConstants.kStationUnits, StationUnits.ToString());
                // The ahead station field is published under the plain station key, while the back
                // station has its own key.
                json.AddString(JsonConstants.kStationFieldName, AheadStationFieldName);
                json.AddString(JsonConstants.kBackStationFieldName, BackStationFieldName);
                json.AddString(JsonConstants.kStationMeasureDirectionFieldName, StationMeasureDirectionFieldName);
                json.AddArray(JsonConstants.kStationMeasureDecreaseValues, StationMeasureDecreaseValues);
            }
            json.AddJsonObject(JsonConstants.kLrs, this.LrsInfo.ToSummaryJson());
            // The parent network summary is optional; a null ParentNetworkLayer produces a null
            // object instead of an exception.
            json.AddJsonObject(JsonConstants.kParentNetwork,
                (this.ParentNetworkLayer == null ? null : this.ParentNetworkLayer.ToSummaryJson()));
            json.AddArray(JsonConstants.kFields, JsonBuilder.ToJsonArray(this.LayerFields, true));
            // Subtypes writes its own properties into the same JSON object rather than a nested
            // one, so it runs last, after all the standard keys.
            if (this.Subtypes != null)
                this.Subtypes.ToJson(json);
            return json;
        }
    }

    /// <summary>
    /// Metadata for an intersection layer: its dataset, route and intersection id/name fields, date
    /// and measure fields, and the layers that are intersected to produce it.
    /// </summary>
    class IntersectionLayerInfo : BaseLayerInfo
    {
        public IntersectionClass IntersectionClass;
        public Network ParentNetwork;
        public NetworkLayerInfo ParentNetworkLayer;
        public string RouteIdFieldName;
        public string IntersectionIdFieldName;
        public string IntersectionNameFieldName;
        /// <summary>
        /// Readonly, so the list instance is created once and callers add to it instead of
        /// replacing it. It serializes as an empty array if nothing was added.
        /// </summary>
        public readonly IList<IntersectingLayerInfo> IntersectingLayers = new List<IntersectingLayerInfo>();
        public string ParentNetworkDescriptionFieldName;
        public string FromDateFieldName;
        public string ToDateFieldName;
        public string MeasureFieldName;

        public override JsonObject ToDetailJson()
        {
            var json = new JsonObject();
            json.AddLong(JsonConstants.kId, LayerId);
            json.AddString(JsonConstants.kName, LayerName);
            json.AddString(JsonConstants.kDescription, LayerDescription);
            json.AddString(JsonConstants.kType, LayerType.ToString());
            json.AddBoolean(JsonConstants.kIsDataVersioned, IsDataVersioned);
            json.AddString(JsonConstants.kVersionName, VersionName);
            json.AddString(JsonConstants.kDateFormat, DateFormat.ToString());
            // IntersectionClass and LrsInfo are dereferenced directly; the feature class name is
            // expanded through the LRS into its fully qualified form.
            json.AddString(JsonConstants.kDatasetName, IntersectionClass.Name);
            json.AddString(JsonConstants.kFeatureClassName,
                           LrsInfo.Lrs.GetFullyQualifiedName(IntersectionClass.FeatureClassName));
            json.AddString(JsonConstants.kRouteIdFieldName, RouteIdFieldName);
            json.AddString(JsonConstants.kIntersectionIdFieldName, IntersectionIdFieldName);
            json.AddString(JsonConstants.kIntersectionNameFieldName, IntersectionNameFieldName);
            json.AddString(JsonConstants.kParentNetworkDescriptionFieldName, ParentNetworkDescriptionFieldName);
            json.AddString(JsonConstants.kFromDateFieldName, FromDateFieldName);
            json.AddString(JsonConstants.kToDateFieldName, ToDateFieldName);
            json.AddString(JsonConstants.kMeasureFieldName, MeasureFieldName);
            json.AddJsonObject(JsonConstants.kLrs, this.LrsInfo.ToSummaryJson());
            json.AddJsonObject(JsonConstants.kParentNetwork,
                (this.ParentNetworkLayer == null ? null : this.ParentNetworkLayer.ToSummaryJson()));
            // Each intersecting layer becomes its own object holding its feature class name and
            // name separator.
            json.AddArray(JsonConstants.kIntersectingLayers,
                IntersectingLayers.Select(info => info.ToJson()).ToArray());
            json.AddArray(JsonConstants.kFields, JsonBuilder.ToJsonArray(this.LayerFields, true));
            return json;
        }
    }

    /// <summary>
    /// One layer taking part in intersection generation, as listed in an intersection layer's
    /// detail JSON.
    /// </summary>
    class IntersectingLayerInfo
    {
        public string FeatureClassName;
        public string NameSeparator;
        public JsonObject ToJson()
        {
            var json = new JsonObject();
            json.AddString(JsonConstants.kFeatureClassName, FeatureClassName);
            json.AddString(JsonConstants.kNameSeparator, NameSeparator);
            return json;
        }
    }

    /// <summary>
    /// Abstract base sharing field, LRS, version, date format and spatial reference members. Unlike
    /// BaseLayerInfo it has no id, name or type and leaves ToDetailJson entirely to subclasses.
    /// </summary>
    abstract class BaseInfo
    {
        public IFields Fields;
        public LrsInfo LrsInfo;
        public bool IsDataVersioned;
        public string VersionName;
        public esriLRSDateFormat DateFormat;
        public SpatialReferenceInfo SpatialReference;

        public abstract JsonObject ToDetailJson();
    }

    /// <summary>
    /// Wraps one Lrs object for JSON output. The Lrs reference can be swapped for a freshly loaded
    /// copy, while Id stays fixed from construction.
    /// </summary>
    class LrsInfo
    {
        public string Id;
        /// <summary>
        /// The setter is private so only RefreshLrs can replace the instance.
        /// </summary>
        public Lrs Lrs { get; private set; }
        /// <summary>
        /// Null until the first ToLockInfoJson call, then reused for the life of this object.
        /// </summary>
        private LockTableFieldNames _lockTableFieldNames;

        /// <summary>
        /// Id is the string form of the LRS id at construction; RefreshLrs does not update it.
        /// </summary>
        public LrsInfo(Lrs lrs)
        {
            Lrs = lrs;
            this.Id = lrs.LrsId.ToString();
        }

        /// <summary>
        /// Returns the refreshed base Lrs (from LrsRepository)
        /// </summary>
        /// <returns></returns>
        public Lrs RefreshLrs()
        {
            try
            {
                // Reloads by the current workspace, id and schema prefix, so the new object comes
                // from the same store as the old one.
                var lrs = AdvancedLRS.Core.DAL.LrsRepository.GetSingleByObjectId(Lrs.FeatureWorkspace, Lrs.LrsId, Lrs.UserSchemaPrefix);
                // A null result leaves the previous Lrs in place, so callers always get a usable
                // object back.
                if (lrs != null)
                    Lrs = lrs;
            }
            catch (Exception e)
            {
                // Any failure is only logged, and the stale Lrs is returned, so the lock info
                // built from it may be out of date but is still produced.
                LrsRestContext.LogErrorMessage("Unable to refresh LRS properties from database. " + e.ToString());
            }

            return Lrs;
        }
        
        public JsonObject ToSummaryJson()
        {
            var json = new JsonObject();
            json.AddString(JsonConstants.kId, this.Id);
            json.AddString(JsonConstants.kName, this.Lrs.Name);
            return json;
        }

        public JsonObject ToDetailJson()
        {
            var json = new JsonObject();
            json.AddString(JsonConstants.kId, this.Id);
            json.AddString(JsonConstants.kName, this.Lrs.Name);
            json.AddString(JsonConstants.kDescription, this.Lrs.Description);

            // The as cast yields null when the workspace is not versioned, and that null goes to
            // IfNotNull in place of the version listing.
            JsonObject[] versions = (this.Lrs.FeatureWorkspace as IVersionedWorkspace).IfNotNull(workspace => 
                                                        JsonBuilder.ToJsonArray(workspace.Versions, false));
            json.AddArray(JsonConstants.kVersions, versions);
            
            return json;
        }

        public JsonObject ToLockInfoJson()
        {
            // Refresh first so the conflict-prevention, lock-transfer and default version values
            // come from the stored LRS rather than the copy held since construction.
            RefreshLrs();
            // Fills the field name cache on first use; later calls reuse it without opening the
            // locks table again.
            LookupLockTableFieldNames();
            var tableProps = new JsonObject();
            tableProps.AddString(JsonConstants.kObjectIdFieldName, _lockTableFieldNames.ObjectId);
            tableProps.AddString(JsonConstants.kNetworkIdFieldName, _lockTableFieldNames.NetworkId);
            tableProps.AddString(JsonConstants.kRouteIdFieldName, _lockTableFieldNames.RouteId);
            tableProps.AddString(JsonConstants.kLockUserFieldName, _lockTableFieldNames.LockUser);
            tableProps.AddString(JsonConstants.kLockVersionFieldName, _lockTableFieldNames.LockVersion);
            tableProps.AddString(JsonConstants.kLockDateFieldName, _lockTableFieldNames.LockDateTime);
            tableProps.AddString(JsonConstants.kEventFeatureClassFieldName, _lockTableFieldNames.EventFeatureClass);

            var json = new JsonObject();
            json.AddString(JsonConstants.kId, Id);
            json.AddString(JsonConstants.kName, Lrs.Name);
            json.AddBoolean(JsonConstants.kConflictPreventionEnabled, Lrs.ConflictPreventionEnabled);
            json.AddBoolean(JsonConstants.kAllowLockTransfer, Lrs.AllowLockTransfer);
            // The lock root version reported to clients is the LRS default version name.
            json.AddString(JsonConstants.kLockRootVersion, Lrs.DefaultVersionName);
            json.AddJsonObject(JsonConstants.kLockTableFields, tableProps);
            return json;
        }

        void LookupLockTableFieldNames()
        {
            // If LockTableFields aren't found in ToLockInfoJson() then use defaults

            if (_lockTableFieldNames != null)
                return;

            // The cache is assigned before the try, so if the table can't be opened the default
            // names stay in place, and the failure is not retried on later calls.
            _lockTableFieldNames = new LockTableFieldNames();

            try
            {
                // The case of letters may differ in the table, so we canonicalize those field names.

                var fields = Lrs.FeatureWorkspace.OpenTable(Lrs.UserSchemaPrefix + "Lrs_Locks").Fields;
                // Each default name is replaced in order. If a call throws partway, the names
                // already handled keep their table spelling and the rest keep their defaults.
                _lockTableFieldNames.ObjectId = fields.Canonicalize(_lockTableFieldNames.ObjectId);
                _lockTableFieldNames.NetworkId = fields.Canonicalize(_lockTableFieldNames.NetworkId);
                _lockTableFieldNames.RouteId = fields.Canonicalize(_lockTableFieldNames.RouteId);
                _lockTableFieldNames.LockUser = fields.Canonicalize(_lockTableFieldNames.LockUser);
                _lockTableFieldNames.LockVersion = fields.Canonicalize(_lockTableFieldNames.LockVersion);
                _lockTableFieldNames.LockDateTime = fields.Canonicalize(_lockTableFieldNames.LockDateTime);
                _lockTableFieldNames.EventFeatureClass = fields.Canonicalize(_lockTableFieldNames.EventFeatureClass);
            }
            catch (Exception ex)
            {
                // Logged only as a warning: the lock info JSON is still built, using default
                // names.
                LrsRestContext.LogWarningMessage("Unable to access LRS locks table. " + ex.ToString());
            }
        }

        /// <summary>
        /// Default lock table column names, used as-is when the locks table can't be read.
        /// </summary>
        private class LockTableFieldNames
        {
            public string ObjectId = "ObjectId";
            public string NetworkId = "NetworkId";
            public string RouteId = "RouteId";
            public string LockUser = "LockUser";
            public string LockVersion = "LockVersion";
            public string LockDateTime = "LockDateTime";
            public string EventFeatureClass = "EventFeatureClass";
        }
    }
}
