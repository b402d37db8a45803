using System;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;

namespace ESRI.Solutions.AdvancedLRS.Core
{
  /// <summary>
  /// An LRS event table of a network: where its records are stored and which fields hold the route,
  /// measures, dates, referent locations and stations of each event.
  /// </summary>
  public class EventTable
  {
    public string Name { get; set; }

    /// <summary>True when the events are stored in a feature class (FeatureClassName) with their shapes.</summary>
    public bool IsFeaturized { get; set; }
    public string FeatureClassName { get; set; }
    /// <summary>The table that holds the event records when they are not featurized (a route event source).</summary>
    public string TableName { get; set; }
    /// <summary>True when the event table is stored in the LRS geodatabase; false for an external event table.</summary>
    public bool IsLocal { get; set; } = true;

    public string EventIdFieldName { get; set; }
    public string RouteIdFieldName { get; set; }
    public bool SupportsRouteName { get; set; }
    public string RouteNameFieldName { get; set; }
    public string FromDateFieldName { get; set; }
    public string ToDateFieldName { get; set; }
    public string FromMeasureFieldName { get; set; }
    public string ToMeasureFieldName { get; set; }
    public string LocErrorFieldName { get; set; }
    /// <summary>Offset of the stored dates from UTC, in hours.</summary>
    public float TimeZoneOffset { get; set; }

    /// <summary>True when a (linear) event may start on one route and end on another route of the same line.</summary>
    public bool CanSpanRoutes { get; set; }
    public string ToRouteIdFieldName { get; set; }
    public string ToRouteNameFieldName { get; set; }

    public bool StoreFieldsFromDerivedNetworkWithEventRecords { get; set; }
    public string DerivedRouteIdFieldName { get; set; }
    public string DerivedRouteNameFieldName { get; set; }
    public string DerivedFromMeasureFieldName { get; set; }
    public string DerivedToMeasureFieldName { get; set; }

    public bool StoreReferentLocationWithEventRecords { get; set; }
    public esriUnits ReferentOffsetUnits { get; set; }
    public string FromReferentMethodFieldName { get; set; }
    public string FromReferentLocationFieldName { get; set; }
    public string FromReferentOffsetFieldName { get; set; }
    public string ToReferentMethodFieldName { get; set; }
    public string ToReferentLocationFieldName { get; set; }
    public string ToReferentOffsetFieldName { get; set; }

    public EventReferenceOffsetType ReferenceOffsetType { get; set; }
    public esriUnits StationUnitOfMeasure { get; set; } = esriUnits.esriFeet;
    public string AheadStationField { get; set; }
    public string BackStationField { get; set; }
    /// <summary>The field that tells whether stations increase with the measures of the route.</summary>
    public string StationMeasureIncreaseField { get; set; }
    /// <summary>The values of StationMeasureIncreaseField (comma separated) that mean stations decrease as measures increase.</summary>
    public string StationMeasureDecreaseValues { get; set; }

    /// <summary>
    /// Opens the table that holds the event records in the given workspace (a version of the LRS workspace):
    /// the event feature class, or the event table when the events are not featurized. Null when it cannot be opened.
    /// </summary>
    public ITable GetExternalTable(IFeatureWorkspace workspace, string userSchemaPrefix)
    {
      string name = IsFeaturized ? FeatureClassName : TableName;
      if (!string.IsNullOrEmpty(userSchemaPrefix) && !name.Contains("."))
        name = userSchemaPrefix + name;
      try
      {
        return workspace.OpenTable(name);
      }
      catch (Exception)
      {
        return null;
      }
    }
  }
}
