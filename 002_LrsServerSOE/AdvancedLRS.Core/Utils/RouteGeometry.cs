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
    /// an input is. <paramref name="mergeTouchingPaths"/> joins a path to the previous one when it starts where that ends.
    /// </summary>
    public static IPolyline UnionPolylinesFastNoCloning(IEnumerable<IPolyline> polylines, ISpatialReference spatialReference,
      bool simplify, bool mergeTouchingPaths)
    {
      List<IPolyline> parts = (polylines ?? Enumerable.Empty<IPolyline>()).Where(polyline => !polyline.IsNullOrEmpty()).ToList();

      IPolyline result = new PolylineClass();
      ((IMAware)result).MAware = parts.Any(polyline => polyline.IsMAware());
      ((IZAware)result).ZAware = parts.Any(polyline => polyline is IZAware zAware && zAware.ZAware);
      result.SpatialReference = spatialReference ?? parts.Select(polyline => polyline.SpatialReference).FirstOrDefault(sr => sr != null);
      if (parts.Count == 0) return result;

      var outPaths = new List<IPath>();
      foreach (IPolyline polyline in parts)
      {
        var paths = (IGeometryCollection)polyline;
        for (int i = 0; i < paths.GeometryCount; i++)
        {
          var path = paths.get_Geometry(i) as IPath;
          if (path.IsNullOrEmpty()) continue;

          IPath last = outPaths.LastOrDefault();
          if (mergeTouchingPaths && last != null && AreEqual(last.ToPoint, path.FromPoint))
          {
            IPath merged = new PathClass();
            var mergedPoints = (IPointCollection)merged;
            var lastPoints = (IPointCollection)last;
            var pathPoints = (IPointCollection)path;
            for (int p = 0; p < lastPoints.PointCount; p++) mergedPoints.AddPoint(lastPoints.get_Point(p));
            for (int p = 1; p < pathPoints.PointCount; p++) mergedPoints.AddPoint(pathPoints.get_Point(p));
            outPaths[outPaths.Count - 1] = merged;
            continue;
          }
          outPaths.Add(path);
        }
      }

      var resultPaths = (IGeometryCollection)result;
      foreach (IPath path in outPaths) resultPaths.AddGeometry(path);

      if (simplify) ((ITopologicalOperator)result).Simplify();
      return result;
    }

    private static bool AreEqual(IPoint a, IPoint b)
    {
      return a != null && b != null && a.X == b.X && a.Y == b.Y;
    }
  }
}
