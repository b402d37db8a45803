using System;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods;
using ESRI.Solutions.AdvancedLRS.Core.Utils;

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

    /// <summary>
    /// The route of a row of a network feature class, read from the fields (an absent field gives null).
    /// </summary>
    internal static NetworkRoute Read(IRow row, FieldInfo routeId, FieldInfo routeName, FieldInfo fromDate, FieldInfo toDate,
      FieldInfo lineId, FieldInfo lineName, FieldInfo lineOrder)
    {
      return new NetworkRoute
      {
        RouteId = row.GetValue(routeId).ToNullableString(),
        RouteName = row.GetValue(routeName).ToNullableString(),
        FromDate = row.GetValue(fromDate).ToNullableDateTime(),
        ToDate = row.GetValue(toDate).ToNullableDateTime(),
        LineId = row.GetValue(lineId).ToNullableString(),
        LineName = row.GetValue(lineName).ToNullableString(),
        LineOrder = row.GetValue(lineOrder).ToNullableInt(),
        Shape = (row as IFeature)?.Shape
      };
    }
  }
}
