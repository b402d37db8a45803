using System.Collections.Generic;
using ESRI.Solutions.AdvancedLRS.Core.Model;

namespace ESRI.Solutions.AdvancedLRS.Core
{
  /// <summary>
  /// An LRS network: a feature class of routes with measures, its route ID, date and line fields, and the
  /// event tables and intersection classes located on it.
  /// </summary>
  public class Network
  {
    public int NetworkId { get; set; }
    public string Name { get; set; }

    /// <summary>The feature class that holds the routes of the network.</summary>
    public string PersistedFeatureClassName { get; set; }
    /// <summary>The route ID field of that feature class (the composite route ID when several fields make it up).</summary>
    public string PersistedFeatureClassRouteIdFieldName { get; set; }
    /// <summary>The fields that make up the route ID.</summary>
    public IList<RouteFieldName> RouteFieldNames { get; set; } = new List<RouteFieldName>();
    /// <summary>Separator between the parts of a composite route ID.</summary>
    public string FieldSeparator { get; set; }

    public string FromDateFieldName { get; set; }
    public string ToDateFieldName { get; set; }

    public bool SupportsRouteName { get; set; }
    public string RouteNameFieldName { get; set; }
    public bool AutoGenerateRouteName { get; set; }

    public bool SupportsLines { get; set; }
    public string LineIdFieldName { get; set; }
    public string LineNameFieldName { get; set; }
    public string LineOrderFieldName { get; set; }

    /// <summary>Units of the measures, an esriUnits value.</summary>
    public int UnitsOfMeasure { get; set; }
    public int MeasuresDisplayPrecision { get; set; }
    /// <summary>Offset of the stored dates from UTC, in hours.</summary>
    public float TimeZoneOffset { get; set; }

    /// <summary>Rules that decide which route dominates where routes are concurrent, in order of priority.</summary>
    public IList<RoutePriorityRule> RoutePriorityRules { get; set; } = new List<RoutePriorityRule>();
    public IList<EventTable> EventTables { get; set; } = new List<EventTable>();
    public IList<IntersectionClass> IntersectionClasses { get; set; } = new List<IntersectionClass>();
  }
}
