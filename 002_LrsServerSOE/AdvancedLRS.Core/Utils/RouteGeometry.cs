using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.Geometry;
using ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods;

namespace ESRI.Solutions.AdvancedLRS.Core.Utils
{
  /// <summary>
  /// Geometry operations on route shapes.
  /// </summary>
  public static class RouteGeometry
  {
    /// <summary>
    /// One polyline holding the paths of all the polylines in order (null and empty ones are skipped), without
    /// topological union. Its spatial reference is the given one, else the first input's; it is M- and Z-aware when
    /// an input is. Paths are not merged (<paramref name="mergeTouchingPaths"/> is not used).
    /// </summary>
    public static IPolyline UnionPolylinesFastNoCloning(IEnumerable<IPolyline> polylines, ISpatialReference spatialReference,
      bool simplify, bool mergeTouchingPaths)
    {
      List<IPolyline> parts = polylines.Where(polyline => !polyline.IsNullOrEmpty()).ToList();

      IPolyline result = new PolylineClass();
      ((IMAware)result).MAware = parts.Any(polyline => polyline.IsMAware());
      ((IZAware)result).ZAware = parts.Any(polyline => polyline is IZAware zAware && zAware.ZAware);
      result.SpatialReference = spatialReference ?? parts.Select(polyline => polyline.SpatialReference).FirstOrDefault(sr => sr != null);

      var resultPaths = (IGeometryCollection)result;
      foreach (IPolyline polyline in parts)
      {
        var paths = (IGeometryCollection)polyline;
        for (int i = 0; i < paths.GeometryCount; i++)
        {
          IGeometry path = paths.get_Geometry(i);
          if (!path.IsNullOrEmpty()) resultPaths.AddGeometry(path);
        }
      }

      if (simplify) ((ITopologicalOperator)result).Simplify();
      return result;
    }
  }
}
