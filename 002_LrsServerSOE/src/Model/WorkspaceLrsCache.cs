/*
 * Keeps a per-process list of workspaces already searched for LRS metadata, and defines the info
 * objects that turn network, non-LRS, redline and service-table details into JSON. Lookup matches
 * a workspace with IsSameWorkspace and reads the LRS list through LrsRepository only on a miss. It
 * caches even an empty result, so that workspace is not queried again, while a read that throws is
 * logged and left uncached. The info classes are plain public-field holders filled by their
 * callers, and they serialize on demand through ToDetailJson. NetworkLayerInfo also nests
 * summaries of its LRS and of its child event and intersection layers.
 */
using System.Collections.Generic;
using System.Linq;
using ESRI.Solutions.AdvancedLRS.Core.DAL;
using ESRI.Solutions.AdvancedLRS.Core;
using ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.SOESupport;

namespace ESRI.Solutions.LRSServer.Model
{
    /// <summary>
    /// Goal is to load LRS information on minimal amount of workspaces in same server lifecycle.
    /// Store as list as it is always small.
    /// </summary>
    internal class WorkspaceLrsCache
    {
        /// <summary>
        /// A list is used rather than a dictionary because workspaces are matched with
        /// IsSameWorkspace, not by reference or hash, so each lookup scans it linearly; entries are
        /// only ever added.
        /// </summary>
        private IList<WorkspaceLrs> _cache = new List<WorkspaceLrs>();

        /// <summary>
        /// Find LRS metadata for workspace.
        /// </summary>
        public IList<AdvancedLRS.Core.Lrs> Lookup(IWorkspace workspace, ArcGIS.SOESupport.ServerLogger logger)
        {
            if (workspace == null)
            {
                // workspace should never be null, but don't throw an exception. Just return nothing.
                return new List<AdvancedLRS.Core.Lrs>();
            }

            // The first entry whose workspace IsSameWorkspace as the argument wins, and a hit
            // returns the same list instance that was stored, so every caller shares it.
            var found = _cache.FirstOrDefault(it => it.Workspace.IsSameWorkspace(workspace));
            if (found != null)
            {
                return found.LrsList;
            }

            IList<AdvancedLRS.Core.Lrs> lrsList = null;
            try
            {
                // The workspace is cast with as, so a workspace that is not an IFeatureWorkspace
                // is passed to the repository as null.
                lrsList = LrsRepository.GetMultipleAsList(workspace as IFeatureWorkspace, null);
            }
            catch (System.Exception ex)
            {
                // A failed read is logged with code 9000 and answered with an empty list that is
                // not cached, so the next Lookup for this workspace tries the repository again.
                logger.LogMessage(ArcGIS.SOESupport.ServerLogger.msgType.error, "LRSServer.Init", 9000, "Unable to read LRS metadata: " + ex.ToString());
                return new List<AdvancedLRS.Core.Lrs>();
            }
            // A null result becomes an empty list before caching, so Lookup never returns null and
            // a workspace without LRS is remembered as such.
            lrsList = lrsList ?? new List<AdvancedLRS.Core.Lrs>();
            _cache.Add(new WorkspaceLrs(workspace, lrsList));
            return lrsList;
        }
    }

    /// <summary>
    /// Convenience class for organizing information.
    /// Workspace Based Values: TemporalViewDate(Now/), HasDominanceRules, IsDataVersioned, VersionName
    /// Feature Class Based Values: RouteIdFields, 
    ///                 AutoGenerateRouteName, CompositeRouteIdFieldName, FromDateFieldName, ToDateFieldName, 
    ///                 RouteNameFieldName, SupportsLines, LineIdFieldName, LineNameFieldName, LineOrderFieldName,
    /// </summary>
    internal class NetworkLayerInfo : BaseLayerInfo
    {
        public AdvancedLRS.Core.Network Network;            // LRS Network Metadata
        public System.DateTime? TemporalViewDate;           // Temporal system referencing columns (System based!)
        public bool TemporalViewDateIsNow;                  // When no temporal view, this latches to true.

        public bool HasDominanceRules;
        public bool AutoGenerateRouteName;

        public string CompositeRouteIdFieldName;
        public string[] RouteIdFields;

        public string FromDateFieldName;
        public string ToDateFieldName;
        public string RouteNameFieldName;

        public bool SupportsLines;
        public string LineIdFieldName;
        public string LineNameFieldName;
        public string LineOrderFieldName;

        /// <summary>
        /// Both child lists start empty and are filled elsewhere; ToDetailJson emits only each
        /// child's summary JSON, in list order.
        /// </summary>
        public readonly IList<EventLayerInfo> ChildEventLayers = new List<EventLayerInfo>();
        public readonly IList<IntersectionLayerInfo> ChildIntersectionLayers = new List<IntersectionLayerInfo>();

        /// <summary>Information and Fields for Layer</summary>
        public override JsonObject ToDetailJson()
        {
            var result = new JsonObject();
            result.AddLong("id", LayerId);
            result.AddString("name", LayerName);
            result.AddString("description", LayerDescription);
            result.AddString("type", LayerType.ToString());

            result.AddLong("lrsNetworkId", Network.NetworkId);
            result.AddString("datasetName", Network.Name);
            // The persisted feature class name is passed through the owning LRS's
            // GetFullyQualifiedName rather than written exactly as stored.
            result.AddString("featureClassName", LrsInfo.Lrs.GetFullyQualifiedName(Network.PersistedFeatureClassName));

            // The numeric units value is cast to esriUnits so the JSON carries the enum member
            // name, such as esriMeters, rather than a number.
            var esriUnits = (ESRI.ArcGIS.esriSystem.esriUnits)Network.UnitsOfMeasure;
            result.AddString("unitsOfMeasure", esriUnits.ToString());
            result.AddLong("measurePrecision", Network.MeasuresDisplayPrecision);

            // When TemporalViewDateIsNow is set, the literal "now" is written and TemporalViewDate
            // is ignored; otherwise the nullable date goes through AddDateEx.
            if (TemporalViewDateIsNow)
            {
                result.AddString("temporalViewDate", "now");
            }
            else
            {
                // None / Temporal
                JsonUtil.AddDateEx(result, "temporalViewDate", TemporalViewDate);
            }
            // The network's time zone offset is reported after conversion to minutes.
            result.AddLong("timeZoneOffset", ConvertTimeZoneOffsetToMinutes(Network.TimeZoneOffset));

            result.AddBoolean("isDataVersioned", IsDataVersioned);
            result.AddString("versionName", VersionName);

            result.AddString("dateFormat", DateFormat.ToString());
            // A missing spatial reference passes null to AddJsonObject instead of calling ToJson
            // on it.
            result.AddJsonObject("spatialReferenceInfo", SpatialReference == null ? null : SpatialReference.ToJson());

            result.AddArray("routeIdFields", RouteIdFields);
            // A null separator is written as an empty string, so routeIdSeparator is always a
            // string value.
            result.AddString("routeIdSeparator", Network.FieldSeparator == null ? "" : Network.FieldSeparator);
            result.AddString("compositeRouteIdFieldName", CompositeRouteIdFieldName);
            result.AddString("fromDateFieldName", FromDateFieldName);
            result.AddString("toDateFieldName", ToDateFieldName);
            result.AddString("routeNameFieldName", RouteNameFieldName);

            result.AddBoolean("hasDominanceRules", HasDominanceRules);
            result.AddBoolean("autoGenerateRouteName", AutoGenerateRouteName);

            result.AddBoolean("supportsLines", SupportsLines);
            // The three line field keys appear only when SupportsLines is true; otherwise they are
            // absent rather than null.
            if (SupportsLines)
            {
                result.AddString("lineIdFieldName", LineIdFieldName);
                result.AddString("lineNameFieldName", LineNameFieldName);
                result.AddString("lineOrderFieldName", LineOrderFieldName);
            }

            result.AddJsonObject("lrs", LrsInfo.ToSummaryJson());

            // Child layers contribute only their summary objects, collected into arrays for
            // AddArray.
            result.AddArray("eventLayers", ChildEventLayers.Select(info => info.ToSummaryJson()).ToArray());
            result.AddArray("intersectionLayers", ChildIntersectionLayers.Select(info => info.ToSummaryJson()).ToArray());
            result.AddArray("fields", JsonBuilder.ToJsonArray(LayerFields));
            return result;
        }
    }

    /// <summary>
    /// Starting point for nodes that were not LRS associated.
    /// Workspace Based Values: IsDataVersioned and VersionName
    /// (Additional information is stored as a BaseLayerInfo)
    /// </summary>
    internal class NonLrsLayerInfo : BaseLayerInfo
    {
        /// <summary>
        /// Written out as stored; unlike the network layer, no LRS qualification is applied to this
        /// name.
        /// </summary>
        public string FeatureClassName;

        public override JsonObject ToDetailJson()
        {
            // Emits the same identity, versioning, date format and field keys as the network
            // layer, without LRS, spatial reference or temporal data.
            var result = new JsonObject();

            result.AddLong("id", LayerId);
            result.AddString("name", LayerName);
            result.AddString("description", LayerDescription);
            result.AddString("type", LayerType.ToString());
            result.AddString("featureClassName", FeatureClassName);

            result.AddBoolean("isDataVersioned", IsDataVersioned);
            result.AddString("versionName", VersionName);

            result.AddString("dateFormat", DateFormat.ToString());
            result.AddArray("fields", JsonBuilder.ToJsonArray(LayerFields));
            return result;
        }
    }

    /// <summary>
    /// Convenience class for organizing information.
    /// </summary>
    internal class RedlineInfo : BaseInfo
    {
        public string RouteIdFieldName;
        public string RouteNameFieldName;
        public string FromMeasureFieldName;
        public string ToMeasureFieldName;
        public string EffectiveDateFieldName;
        public string ActivityTypeFieldName;
        public string NetworkFieldName;
        public string FeatureClassName;

        public override JsonObject ToDetailJson()
        {
            // Unlike RedlineLayerInfo, no id, name, description or type keys are emitted, and the
            // field list comes from Fields rather than LayerFields.
            var result = new JsonObject();

            result.AddString("featureClassName", FeatureClassName);

            result.AddBoolean("isDataVersioned", IsDataVersioned);
            result.AddString("versionName", VersionName);

            result.AddString("dateFormat", DateFormat.ToString());
            result.AddString("routeIdFieldName", RouteIdFieldName);
            result.AddString("routeNameFieldName", RouteNameFieldName);
            result.AddString("fromMeasureFieldName", FromMeasureFieldName);
            result.AddString("toMeasureFieldName", ToMeasureFieldName);
            result.AddString("effectiveDateFieldName", EffectiveDateFieldName);
            result.AddString("activityTypeFieldName", ActivityTypeFieldName);
            result.AddString("networkFieldName", NetworkFieldName);

            // The LRS summary is the only nested object; the redline field names above are plain
            // strings.
            result.AddJsonObject("lrs", LrsInfo.ToSummaryJson());
            result.AddArray("fields", JsonBuilder.ToJsonArray(Fields));
            return result;
        }
    }

    /// <summary>
    /// Convenience class for organizing information.
    /// </summary>
    internal class RedlineLayerInfo : BaseLayerInfo
    {
        public string RouteIdFieldName;
        public string RouteNameFieldName;
        public string FromMeasureFieldName;
        public string ToMeasureFieldName;
        public string EffectiveDateFieldName;
        public string ActivityTypeFieldName;
        public string NetworkFieldName;
        public string FeatureClassName;

        public override JsonObject ToDetailJson()
        {
            // Writes the layer identity keys followed by the same redline field-name keys as
            // RedlineInfo, taking the field list from LayerFields.
            var result = new JsonObject();

            result.AddLong("id", LayerId);
            result.AddString("name", LayerName);
            result.AddString("description", LayerDescription);
            result.AddString("type", LayerType.ToString());
            result.AddString("featureClassName", FeatureClassName);

            result.AddBoolean("isDataVersioned", IsDataVersioned);
            result.AddString("versionName", VersionName);

            result.AddString("dateFormat", DateFormat.ToString());
            result.AddString("routeIdFieldName", RouteIdFieldName);
            result.AddString("routeNameFieldName", RouteNameFieldName);
            result.AddString("fromMeasureFieldName", FromMeasureFieldName);
            result.AddString("toMeasureFieldName", ToMeasureFieldName);
            result.AddString("effectiveDateFieldName", EffectiveDateFieldName);
            result.AddString("activityTypeFieldName", ActivityTypeFieldName);
            result.AddString("networkFieldName", NetworkFieldName);

            // The owning LRS is nested in summary form only, as with the network layer.
            result.AddJsonObject("lrs", LrsInfo.ToSummaryJson());
            result.AddArray("fields", JsonBuilder.ToJsonArray(LayerFields));
            return result;
        }
    }

    /// <summary>
    /// Convenience class for organizing information.
    /// 
    /// Kept apart from BaseLayerInfo, as that requires the composition into ArcGIS.Geodatabase.IField -- which
    /// does not suit the service table.
    /// </summary>
    internal class ServiceTableInfo
    {
        public int TableId;
        public string Name;
        public string Description;
        /// <summary>
        /// Holds the geodatabase IFields collection directly, serialized by ToDetailJson rather
        /// than through a layer field list.
        /// </summary>
        public IFields Fields;
        public bool IsDataVersioned;
        public string VersionName;
        public esriLRSDateFormat DateFormat;

        /// <summary>
        /// The summary carries only id and name; ToDetailJson repeats both and adds description,
        /// versioning, date format and fields, and both methods are virtual so derived tables can
        /// extend them.
        /// </summary>
        public virtual JsonObject ToSummaryJson()
        {
            var result = new JsonObject();
            result.AddLong("id", TableId);
            result.AddString("name", Name);
            return result;            
        }

        public virtual JsonObject ToDetailJson()
        {
            var result = new JsonObject();
            result.AddLong("id", TableId);
            result.AddString("name", Name);
            result.AddString("description", Description);
            result.AddBoolean("isDataVersioned", IsDataVersioned);
            result.AddString("versionName", VersionName);

            // The date format enum is written by member name, as in the layer classes.
            result.AddString("dateFormat", DateFormat.ToString());
            result.AddArray("fields", JsonBuilder.ToJsonArray(Fields));
            return result;            
        }
    }
}
