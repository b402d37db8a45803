using System;
using ESRI.ArcGIS.Geometry;

namespace ESRI.Solutions.AdvancedLRS.Core
{
  /// <summary>
  /// A route of a network in one time slice (FromDate to ToDate, open when null), with its line and shape.
  /// </summary>
  public class NetworkRoute
  {
    public string RouteId { get; set; }
    public string RouteName { get; set; }
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
    public string LineId { get; set; }
    public string LineName { get; set; }
    public int? LineOrder { get; set; }
    /// <summary>The route polyline with measures.</summary>
    public IGeometry Shape { get; set; }
  }
}
