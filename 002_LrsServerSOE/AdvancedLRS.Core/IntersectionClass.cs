using System.Collections.Generic;

namespace ESRI.Solutions.AdvancedLRS.Core
{
  /// <summary>
  /// An LRS intersection feature class of a network: points where its routes meet the intersecting feature classes.
  /// </summary>
  public class IntersectionClass
  {
    public string Name { get; set; }
    public string FeatureClassName { get; set; }
    public string IntersectionIdFieldName { get; set; }
    public string IntersectionNameFieldName { get; set; }
    public string RouteIdFieldName { get; set; }
    public string MeasureFieldName { get; set; }
    public string FromDateFieldName { get; set; }
    public string ToDateFieldName { get; set; }
    /// <summary>The field of the network feature class that describes a route in intersection names.</summary>
    public string ParentNetworkDescriptionFieldName { get; set; }
    public IList<IntersectingFeatureClass> IntersectingFeatureClassNames { get; set; } = new List<IntersectingFeatureClass>();
  }

  /// <summary>
  /// A feature class whose crossings with the routes make intersections, and the separator used in their names.
  /// </summary>
  public class IntersectingFeatureClass
  {
    public string FeatureClassName { get; set; }
    public string NameSeparator { get; set; }
  }
}
