// Stand-in for ArcGIS (ArcObjects Geometry): the vertex arithmetic of curves and the hand-over to NetTopologySuite.
using System;
using System.Collections.Generic;
using System.Linq;
using NetTopologySuite.Operation.Linemerge;
using NetTopologySuite.Operation.Overlay;
using NetTopologySuite.Operation.OverlayNG;
using Nts = NetTopologySuite.Geometries;

namespace ESRI.ArcGIS.Geometry
{
  /// <summary>Lengths, points along and nearest points over the parts (vertex lists) of a curve; distances along run over all parts.</summary>
  internal static class CurveMath
  {
    public static double Length(IReadOnlyList<List<Vertex>> parts)
    {
      double length = 0;
      foreach (List<Vertex> part in parts)
        for (int i = 1; i < part.Count; i++)
          if (!part[i - 1].IsEmpty && !part[i].IsEmpty) length += part[i - 1].Distance(part[i].X, part[i].Y);
      return length;
    }

    /// <summary>The place at the distance along the curve (held to its ends), with z and m interpolated.</summary>
    public static Vertex PointAlong(IReadOnlyList<List<Vertex>> parts, double distance)
    {
      double covered = 0;
      Vertex last = Vertex.Empty;
      foreach (List<Vertex> part in parts)
      {
        for (int i = 0; i < part.Count; i++)
        {
          if (part[i].IsEmpty) continue;
          if (last.IsEmpty || i == 0) { if (last.IsEmpty && distance <= 0) return part[i]; last = part[i]; continue; }
          double length = last.Distance(part[i].X, part[i].Y);
          if (covered + length >= distance) return Vertex.Lerp(last, part[i], length > 0 ? (distance - covered) / length : 0);
          covered += length;
          last = part[i];
        }
      }
      return last;
    }

    /// <summary>The nearest place of the curve to (x, y) (the first one along the curve on a tie), with z and m interpolated.</summary>
    public static Vertex Nearest(IReadOnlyList<List<Vertex>> parts, double x, double y, out double along, out double from, out bool rightSide)
    {
      Vertex best = Vertex.Empty;
      along = from = double.NaN;
      rightSide = false;
      double bestDistance = double.PositiveInfinity;
      foreach (var (a, b, start, t, p, distance) in Segments(parts, x, y))
      {
        if (distance < bestDistance)
        {
          bestDistance = distance;
          best = p;
          along = start + t * a.Distance(b.X, b.Y);
          from = distance;
          rightSide = (b.X - a.X) * (y - a.Y) - (b.Y - a.Y) * (x - a.X) < 0;
        }
      }
      return best;
    }

    /// <summary>For each segment within the radius of (x, y), its nearest place; the same place (x, y and m) is given once.</summary>
    public static List<(Vertex vertex, double along, double from)> AllNear(IReadOnlyList<List<Vertex>> parts, double x, double y, double radius)
    {
      var found = new List<(Vertex vertex, double along, double from)>();
      foreach (var (a, b, start, t, p, distance) in Segments(parts, x, y))
      {
        if (distance > radius) continue;
        if (found.Any(f => f.vertex.SameXY(p) && (f.vertex.M == p.M || double.IsNaN(f.vertex.M) && double.IsNaN(p.M)))) continue;
        found.Add((p, start + t * a.Distance(b.X, b.Y), distance));
      }
      return found;
    }

    /// <summary>Each segment, the distance along the curve where it starts, and its nearest place to (x, y).</summary>
    static IEnumerable<(Vertex a, Vertex b, double start, double t, Vertex p, double distance)> Segments(IReadOnlyList<List<Vertex>> parts, double x, double y)
    {
      double covered = 0;
      foreach (List<Vertex> part in parts)
      {
        var vertices = part.Where(v => !v.IsEmpty).ToList();
        for (int i = 1; i < vertices.Count; i++)
        {
          Vertex a = vertices[i - 1], b = vertices[i];
          double dx = b.X - a.X, dy = b.Y - a.Y, squared = dx * dx + dy * dy;
          double t = squared > 0 ? Math.Max(0, Math.Min(1, ((x - a.X) * dx + (y - a.Y) * dy) / squared)) : 0;
          Vertex p = Vertex.Lerp(a, b, t);
          yield return (a, b, covered, t, p, p.Distance(x, y));
          covered += Math.Sqrt(squared);
        }
      }
    }

    public static void DouglasPeucker(List<Vertex> points, int first, int last, double tolerance, bool[] keep)
    {
      if (last - first < 2) return;
      Vertex a = points[first], b = points[last];
      int farthest = -1;
      double farthestDistance = tolerance;
      for (int i = first + 1; i < last; i++)
      {
        var segment = new List<Vertex> { a, b };
        double distance = Segments(new[] { segment }, points[i].X, points[i].Y).First().distance;
        if (distance > farthestDistance) { farthestDistance = distance; farthest = i; }
      }
      if (farthest < 0) return;
      keep[farthest] = true;
      DouglasPeucker(points, first, farthest, tolerance, keep);
      DouglasPeucker(points, farthest, last, tolerance, keep);
    }
  }

  /// <summary>Hands topology on to NetTopologySuite and brings its results back as the stand-in's geometries.</summary>
  internal static class Topology
  {
    public static readonly Nts.GeometryFactory Factory = new Nts.GeometryFactory();

    /// <summary>
    /// The intersection of the two: a point meets the other geometry within the xy tolerance; lines are overlaid
    /// on the grid of the xy resolution of the first (so that vertices within it meet).
    /// </summary>
    public static Nts.Geometry Overlay(GeometryBase a, GeometryBase b)
    {
      if (b is PointClass) return a.Disjoint(b) ? Nts.Point.Empty : b.ToNts();
      double gridSize = ((ISpatialReferenceResolution)a.SpatialReference).get_XYResolution(true);
      return OverlayNG.Overlay(a.ToNts(), b.ToNts(), SpatialFunction.Intersection, new Nts.PrecisionModel(1 / gridSize));
    }

    public static IEnumerable<Nts.Geometry> Components(Nts.Geometry geometry)
    {
      if (geometry is Nts.GeometryCollection collection)
        return Enumerable.Range(0, collection.NumGeometries).SelectMany(i => Components(collection.GetGeometryN(i)));
      return geometry.IsEmpty ? Enumerable.Empty<Nts.Geometry>() : new[] { geometry };
    }

    /// <summary>The lines of the geometry, merged where they join.</summary>
    public static IEnumerable<IEnumerable<Vertex>> MergedLines(Nts.Geometry geometry)
    {
      var merger = new LineMerger();
      foreach (Nts.LineString line in Components(geometry).OfType<Nts.LineString>()) merger.Add(line);
      return merger.GetMergedLineStrings().Select(line => Vertices(line.Coordinates));
    }

    /// <summary>The outlines of the polygons of the geometry.</summary>
    public static IEnumerable<IEnumerable<Vertex>> Outlines(Nts.Geometry geometry)
    {
      return Components(geometry).OfType<Nts.Polygon>().Select(polygon => Vertices(polygon.Shell.Coordinates));
    }

    static IEnumerable<Vertex> Vertices(Nts.Coordinate[] coordinates)
    {
      return coordinates.Select(c => new Vertex(c.X, c.Y, double.NaN, double.NaN));
    }
  }
}
