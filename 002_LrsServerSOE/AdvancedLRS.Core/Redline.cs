using System;
using ESRI.ArcGIS.Geometry;

namespace ESRI.Solutions.AdvancedLRS.Core
{
  /// <summary>
  /// A redline: a sketch of a route change, effective from a date, spanning FromMeasure to ToMeasure of a network.
  /// </summary>
  public class Redline
  {
    public string RouteId { get; set; }
    public int? NetworkId { get; set; }
    public double? FromMeasure { get; set; }
    public double? ToMeasure { get; set; }
    public DateTime? EffectiveDate { get; set; }
    public IGeometry Shape { get; set; }
  }
}
