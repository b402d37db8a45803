/*
 * Gives each JSON property name a single compile-time constant, so that every reader and writer
 * using the constant spells the name the same way. Each constant is named k followed by its value
 * with the first letter in upper case, for example kRouteId for "routeId". The list is kept in
 * alphabetical order of the values, and a new name belongs in that order. Changing a value renames
 * the property everywhere the constant is used. Being const, the values can also serve as switch
 * case labels.
 */
namespace ESRI.Solutions.LRSServer
{
    /// <summary>
    /// Property names of the JSON objects that the REST operations read and write.
    /// </summary>
    static class JsonConstants
    {
        /// <summary>
        /// The lock names are spread through the list by alphabetical order rather than grouped.
        /// These include kAllowLockTransfer, kConflictPreventionEnabled, kLockRootVersion,
        /// kLockTableFields and the kLock…FieldName keys.
        /// </summary>
        public const string kAllowLockTransfer = "allowLockTransfer";
        public const string kBackStationFieldName = "backStationFieldName";
        public const string kCanSpanRoutes = "canSpanRoutes";
        public const string kCenterlineIdFieldName = "centerlineIdFieldName";
        public const string kConflictPreventionEnabled = "conflictPreventionEnabled";
        /// <summary>
        /// kDatasetName and kFeatureClassName are separate keys, so one cannot be read in place of
        /// the other.
        /// </summary>
        public const string kDatasetName = "datasetName";
        public const string kDateFormat = "dateFormat";
        public const string kDerivedFromMeasureFieldName = "derivedFromMeasureFieldName";
        public const string kDerivedRouteIdFieldName = "derivedRouteIdFieldName";
        public const string kDerivedRouteNameFieldName = "derivedRouteNameFieldName";
        public const string kDerivedToMeasureFieldName = "derivedToMeasureFieldName";
        public const string kDescription = "description";
        public const string kDominanceError = "dominanceError";
        public const string kEventFeatureClassFieldName = "eventFeatureClassFieldName";
        public const string kEventIdFieldName = "eventIdFieldName";
        public const string kFeatureClassName = "featureClassName";
        /// <summary>
        /// kFields is the plain "fields" key and is distinct from kLockTableFields.
        /// </summary>
        public const string kFields = "fields";
        /// <summary>
        /// Many keys come in pairs that differ only by the FieldName suffix, such as kFromDate and
        /// kFromDateFieldName or kMeasure and kMeasureFieldName. Taking the wrong one of a pair
        /// reads or writes a different property.
        /// </summary>
        public const string kFromDate = "fromDate";
        public const string kFromDateFieldName = "fromDateFieldName";
        public const string kFromMeasure = "fromMeasure";
        public const string kFromMeasureFieldName = "fromMeasureFieldName";
        public const string kFromReferentLocationFieldName = "fromReferentLocationFieldName";
        public const string kFromReferentMethodFieldName = "fromReferentMethodFieldName";
        public const string kFromReferentOffsetFieldName = "fromReferentOffsetFieldName";
        public const string kHasDerivedNetworkFields = "hasDerivedNetworkFields";
        public const string kHasReferentLocation = "hasReferentLocation";
        /// <summary>
        /// "id" is the shortest and most general key. It matches any property of that name at the
        /// level where a JSON object is read.
        /// </summary>
        public const string kId = "id";
        public const string kIntersectingLayers = "intersectingLayers";
        public const string kIntersectionIdFieldName = "intersectionIdFieldName";
        public const string kIntersectionNameFieldName = "intersectionNameFieldName";
        public const string kIsDataVersioned = "isDataVersioned";
        public const string kIsDominant = "isDominant";
        public const string kIsRouteEventSource = "isRouteEventSource";
        public const string kIsStaged = "isStaged";
        public const string kIsStationEvent = "isStationEvent";
        public const string kLocErrorFieldName = "locErrorFieldName";
        public const string kLockDateFieldName = "lockDateFieldName";
        public const string kLockRootVersion = "lockRootVersion";
        public const string kLockTableFields = "lockTableFields";
        public const string kLockUserFieldName = "lockUserFieldName";
        public const string kLockVersionFieldName = "lockVersionFieldName";
        public const string kLrs = "lrs";
        /// <summary>
        /// kLrsNetworkId, kNetworkLayerId and kNetworkIdFieldName are three different keys despite
        /// their similar names.
        /// </summary>
        public const string kLrsNetworkId = "lrsNetworkId";
        /// <summary>
        /// kMeasure stands apart from the kFromMeasure and kToMeasure pair.
        /// </summary>
        public const string kMeasure = "measure";
        public const string kMeasureFieldName = "measureFieldName";
        public const string kMeasurePrecision = "measurePrecision";
        public const string kName = "name";
        public const string kNameSeparator = "nameSeparator";
        public const string kNetworkFieldName = "networkFieldName";
        public const string kNetworkIdFieldName = "networkIdFieldName";
        public const string kNetworkLayerId = "networkLayerId";
        public const string kObjectIdFieldName = "objectIdFieldName";
        public const string kParentNetwork = "parentNetwork";
        public const string kParentNetworkDescriptionFieldName = "parentNetworkDescriptionFieldName";
        public const string kReferentOffsetUnits = "referentOffsetUnits";
        /// <summary>
        /// kRouteId and kToRouteId are separate keys, and so are kRouteIdFieldName and
        /// kToRouteIdFieldName.
        /// </summary>
        public const string kRouteId = "routeId";
        public const string kRouteIdFieldName = "routeIdFieldName";
        public const string kRouteNameFieldName = "routeNameFieldName";
        public const string kSectionId = "sectionId";
        public const string kSpatialReferenceInfo = "spatialReferenceInfo";
        public const string kStationFieldName = "stationFieldName";
        public const string kStationMeasureDecreaseValues = "stationMeasureDecreaseValues";
        public const string kStationMeasureDirectionFieldName = "stationMeasureDirectionFieldName";
        public const string kStationUnits = "stationUnits";
        public const string kTemporalViewDate = "temporalViewDate";
        public const string kTimeZoneOffset = "timeZoneOffset";
        public const string kToDate = "toDate";
        public const string kToDateFieldName = "toDateFieldName";
        public const string kToMeasure = "toMeasure";
        public const string kToMeasureFieldName = "toMeasureFieldName";
        public const string kToReferentLocationFieldName = "toReferentLocationFieldName";
        public const string kToReferentMethodFieldName = "toReferentMethodFieldName";
        public const string kToReferentOffsetFieldName = "toReferentOffsetFieldName";
        public const string kToRouteId = "toRouteId";
        public const string kToRouteIdFieldName = "toRouteIdFieldName";
        public const string kToRouteNameFieldName = "toRouteNameFieldName";
        public const string kTranslatedLocations = "translatedLocations";
        public const string kType = "type";
        public const string kUnitsOfMeasure = "unitsOfMeasure";
        /// <summary>
        /// kVersionName and kVersions differ in more than their plural form: "versionName" and
        /// "versions" are distinct strings.
        /// </summary>
        public const string kVersionName = "versionName";
        public const string kVersions = "versions";
    }
}
