// Stand-in for ArcGIS (ArcObjects Geometry): the geometry classes that the LRS server extension and its core library create.
// Vertices carry x, y, z and m; measure work is computed from them, topology is handed on to NetTopologySuite.
using System;
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.esriSystem;
using Nts = NetTopologySuite.Geometries;

namespace ESRI.ArcGIS.Geometry
{
  /// <summary>A vertex: x, y, z and m (NaN when absent).</summary>
  internal struct Vertex
  {
    public double X, Y, Z, M;

    public Vertex(double x, double y, double z, double m) { X = x; Y = y; Z = z; M = m; }

    public static readonly Vertex Empty = new Vertex(double.NaN, double.NaN, double.NaN, double.NaN);

    public static Vertex Of(IPoint p) { return new Vertex(p.X, p.Y, p.Z, p.M); }
    public bool IsEmpty => double.IsNaN(X) || double.IsNaN(Y);
    public bool SameXY(Vertex o) { return X == o.X && Y == o.Y; }
    public double Distance(double x, double y) { return Math.Sqrt((X - x) * (X - x) + (Y - y) * (Y - y)); }

    public static Vertex Lerp(Vertex a, Vertex b, double t)
    {
      if (t <= 0) return a;
      if (t >= 1) return b;
      return new Vertex(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t, a.M + (b.M - a.M) * t);
    }
  }

  /// <summary>The state and operations that all the stand-in's geometries share.</summary>
  public abstract class GeometryBase : IGeometry, IMAware, IZAware
  {
    public abstract esriGeometryType GeometryType { get; }
    public ISpatialReference SpatialReference { get; set; }
    public bool MAware { get; set; }
    public bool ZAware { get; set; }
    public abstract bool IsEmpty { get; }

    internal abstract IEnumerable<Vertex> Vertices();
    internal abstract void Transform(Func<Vertex, Vertex> change);
    internal abstract Nts.Geometry ToNts();
    protected abstract GeometryBase CloneCore();

    public IGeometry Clone()
    {
      GeometryBase clone = CloneCore();
      clone.SpatialReference = SpatialReference;
      clone.MAware = MAware;
      clone.ZAware = ZAware;
      return clone;
    }

    /// <summary>True when every vertex has a measure.</summary>
    public bool MSimple => MAware && Vertices().All(v => !double.IsNaN(v.M));
    public void DropMs() { Transform(v => new Vertex(v.X, v.Y, v.Z, double.NaN)); }
    public void SetConstantZ(double zLevel) { Transform(v => new Vertex(v.X, v.Y, zLevel, v.M)); }

    public IEnvelope Envelope
    {
      get
      {
        var envelope = new EnvelopeClass { SpatialReference = SpatialReference };
        foreach (Vertex v in Vertices().Where(v => !v.IsEmpty))
        {
          if (envelope.IsEmpty) { envelope.XMin = envelope.XMax = v.X; envelope.YMin = envelope.YMax = v.Y; continue; }
          envelope.XMin = Math.Min(envelope.XMin, v.X); envelope.XMax = Math.Max(envelope.XMax, v.X);
          envelope.YMin = Math.Min(envelope.YMin, v.Y); envelope.YMax = Math.Max(envelope.YMax, v.Y);
        }
        return envelope;
      }
    }

    /// <summary>Within one coordinate system this only sets the spatial reference; the stand-in does not project between two.</summary>
    public void Project(ISpatialReference newReferenceSystem)
    {
      if (newReferenceSystem == null) return;
      ISpatialReference current = SpatialReference;
      if (current != null && current.FactoryCode != newReferenceSystem.FactoryCode)
        throw new NotSupportedException("Projecting from the coordinate system with wkid " + current.FactoryCode + " to the one with wkid " +
          newReferenceSystem.FactoryCode + " is not supported by the stand-in.");
      SpatialReference = newReferenceSystem;
    }

    internal double XYTolerance { get { return (SpatialReference as ISpatialReferenceTolerance)?.XYTolerance ?? 0; } }

    // IRelationalOperator (within the xy tolerance where it matters)
    public bool Disjoint(IGeometry other)
    {
      if (IsEmpty || other.IsEmpty) return true;
      var that = (GeometryBase)other;
      return !ToNts().IsWithinDistance(that.ToNts(), Math.Max(XYTolerance, that.XYTolerance));
    }

    // ITopologicalOperator
    public IGeometry Buffer(double distance)
    {
      var polygon = new PolygonClass { SpatialReference = SpatialReference };
      foreach (IEnumerable<Vertex> outline in Topology.Outlines(ToNts().Buffer(distance))) polygon.AddPath(outline);
      return polygon;
    }

    /// <summary>
    /// Points, multipoints and polygons keep this empty body in this stub. In ArcObjects, Simplify
    /// removes the duplicate points of a multipoint and corrects the rings of a polygon.
    /// </summary>
    public virtual void Simplify() { }

    /// <summary>
    /// The common part of this curve and the other geometry: a point, with the z and m of this curve there, when the other is a point;
    /// else the lines, merged into parts that follow this curve's direction, with measures taken from this curve.
    /// It is empty unless the result dimension is that of those parts (0 for a point, 1 for lines).
    /// </summary>
    public IGeometry Intersect(IGeometry other, esriGeometryDimension resultDimension)
    {
      var that = (GeometryBase)other;
      var curve = (CurveBase)this;
      bool dimensionFits = resultDimension == (that is PointClass ? esriGeometryDimension.esriGeometry0Dimension : esriGeometryDimension.esriGeometry1Dimension);
      Nts.Geometry result = IsEmpty || that.IsEmpty || !dimensionFits ? Nts.GeometryCollection.Empty : Topology.Overlay(this, that);
      if (that is PointClass)
      {
        var point = new PointClass { SpatialReference = SpatialReference, MAware = MAware, ZAware = ZAware };
        Nts.Geometry found = Topology.Components(result).FirstOrDefault();
        if (found != null)
        {
          Vertex nearest = CurveMath.Nearest(curve.Parts, found.Coordinate.X, found.Coordinate.Y, out _, out _, out _);
          point.Transform(v => new Vertex(found.Coordinate.X, found.Coordinate.Y, nearest.Z, nearest.M));
        }
        return point;
      }
      var polyline = new PolylineClass { SpatialReference = SpatialReference };
      foreach (IEnumerable<Vertex> line in Topology.MergedLines(result)) polyline.AddPath(line);
      polyline.FollowCurve(curve);
      return polyline;
    }

    /// <summary>Fills the point with the vertex, in this geometry's spatial reference and awareness.</summary>
    internal void Fill(IPoint point, Vertex v)
    {
      point.X = v.X; point.Y = v.Y; point.Z = v.Z; point.M = v.M;
      point.SpatialReference = SpatialReference;
      if (point is GeometryBase geometry) { geometry.MAware = MAware; geometry.ZAware = ZAware; }
    }

    internal PointClass MakePoint(Vertex v)
    {
      var point = new PointClass();
      Fill(point, v);
      return point;
    }
  }

  public partial class PointClass : GeometryBase, IPoint, IMAware, IZAware, IRelationalOperator, ITopologicalOperator
  {
    public double X { get; set; } = double.NaN;
    public double Y { get; set; } = double.NaN;
    public double Z { get; set; } = double.NaN;
    public double M { get; set; } = double.NaN;

    public override esriGeometryType GeometryType => esriGeometryType.esriGeometryPoint;
    public override bool IsEmpty => double.IsNaN(X) || double.IsNaN(Y);
    public new IPoint Clone() { return (IPoint)base.Clone(); }
    protected override GeometryBase CloneCore() { return new PointClass { X = X, Y = Y, Z = Z, M = M }; }
    internal override IEnumerable<Vertex> Vertices() { yield return Vertex.Of(this); }

    internal override void Transform(Func<Vertex, Vertex> change)
    {
      Vertex v = change(Vertex.Of(this));
      X = v.X; Y = v.Y; Z = v.Z; M = v.M;
    }

    internal override Nts.Geometry ToNts() { return Topology.Factory.CreatePoint(new Nts.Coordinate(X, Y)); }
  }

  public partial class MultipointClass : GeometryBase, IMultipoint, IPointCollection, IGeometryCollection, IMAware, IZAware, IZ, IRelationalOperator, ITopologicalOperator
  {
    internal readonly List<Vertex> Points = new List<Vertex>();

    public override esriGeometryType GeometryType => esriGeometryType.esriGeometryMultipoint;
    public override bool IsEmpty => Points.All(v => v.IsEmpty);
    protected override GeometryBase CloneCore() { var clone = new MultipointClass(); clone.Points.AddRange(Points); return clone; }
    internal override IEnumerable<Vertex> Vertices() { return Points; }
    internal override void Transform(Func<Vertex, Vertex> change) { for (int i = 0; i < Points.Count; i++) Points[i] = change(Points[i]); }
    internal override Nts.Geometry ToNts() { return Topology.Factory.CreateMultiPointFromCoords(Points.Where(v => !v.IsEmpty).Select(v => new Nts.Coordinate(v.X, v.Y)).ToArray()); }

    public int PointCount => Points.Count;
    public IndexedProperty<IPoint> Point => new IndexedProperty<IPoint>(get_Point);
    public IPoint get_Point(int index) { return MakePoint(Points[index]); }
    public void AddPoint(IPoint inPoint) { Points.Add(Vertex.Of(inPoint)); }
    public void QueryPoint(int index, IPoint outPoint) { Fill(outPoint, Points[index]); }

    public int GeometryCount => Points.Count;
    public IndexedProperty<IGeometry> Geometry => new IndexedProperty<IGeometry>(get_Geometry);
    public IGeometry get_Geometry(int index) { return get_Point(index); }

    public void AddGeometry(IGeometry inGeometry) { Points.Add(Vertex.Of((IPoint)inGeometry)); }

    public void AddGeometryCollection(IGeometryCollection newGeometries)
    {
      for (int i = 0; i < newGeometries.GeometryCount; i++) AddGeometry(newGeometries.get_Geometry(i));
    }
  }

  public partial class EnvelopeClass : GeometryBase, IEnvelope, IMAware, IZAware, IRelationalOperator
  {
    public double XMin { get; set; } = double.NaN;
    public double YMin { get; set; } = double.NaN;
    public double XMax { get; set; } = double.NaN;
    public double YMax { get; set; } = double.NaN;

    public override esriGeometryType GeometryType => esriGeometryType.esriGeometryEnvelope;
    public override bool IsEmpty => double.IsNaN(XMin) || double.IsNaN(YMin) || double.IsNaN(XMax) || double.IsNaN(YMax);
    protected override GeometryBase CloneCore() { return new EnvelopeClass { XMin = XMin, YMin = YMin, XMax = XMax, YMax = YMax }; }

    internal override IEnumerable<Vertex> Vertices()
    {
      if (IsEmpty) yield break;
      yield return new Vertex(XMin, YMin, double.NaN, double.NaN);
      yield return new Vertex(XMax, YMax, double.NaN, double.NaN);
    }

    internal override void Transform(Func<Vertex, Vertex> change) { }
    internal override Nts.Geometry ToNts() { return Topology.Factory.ToGeometry(new Nts.Envelope(XMin, XMax, YMin, YMax)); }

    /// <summary>Grows each side by dx and dy.</summary>
    public void Expand(double dx, double dy, bool asRatio)
    {
      // asRatio is ignored in this stub, so dx and dy are always distances. ArcObjects with
      // asRatio true instead scales the envelope by those factors about its center.
      XMin -= dx; XMax += dx;
      YMin -= dy; YMax += dy;
    }
  }

  /// <summary>A curve: parts of vertices, with the lengths, points along and nearest points computed from them.</summary>
  public abstract class CurveBase : GeometryBase
  {
    /// <summary>The live vertex lists of the parts.</summary>
    internal abstract IReadOnlyList<List<Vertex>> Parts { get; }

    public override bool IsEmpty => !Parts.Any(part => part.Any(v => !v.IsEmpty));
    internal override IEnumerable<Vertex> Vertices() { return Parts.SelectMany(part => part); }
    internal override void Transform(Func<Vertex, Vertex> change) { foreach (List<Vertex> part in Parts) for (int i = 0; i < part.Count; i++) part[i] = change(part[i]); }

    public double Length => CurveMath.Length(Parts);

    public IPoint FromPoint
    {
      get { return IsEmpty ? new PointClass { SpatialReference = SpatialReference } : MakePoint(Parts.First(part => part.Count > 0)[0]); }
      set { Parts.First(part => part.Count > 0)[0] = Vertex.Of(value); }
    }

    public IPoint ToPoint
    {
      get { return IsEmpty ? new PointClass { SpatialReference = SpatialReference } : MakePoint(Parts.Last(part => part.Count > 0).Last()); }
      set { List<Vertex> part = Parts.Last(p => p.Count > 0); part[part.Count - 1] = Vertex.Of(value); }
    }

    public void QueryPoint(esriSegmentExtension extension, double distanceAlongCurve, bool asRatio, IPoint outPoint)
    {
      // The extension and asRatio are ignored in this stub, so distanceAlongCurve is always read
      // as a distance over all parts. ArcObjects with asRatio true reads it as a fraction of the
      // curve's length.
      Fill(outPoint, CurveMath.PointAlong(Parts, distanceAlongCurve));
    }

    /// <summary>The nearest point of the curve, its distance along the curve (over all parts) and from it, and the side of the input point.</summary>
    public void QueryPointAndDistance(esriSegmentExtension extension, IPoint inPoint, bool asRatio, IPoint outPoint,
      ref double distanceAlongCurve, ref double distanceFromCurve, ref bool bRightSide)
    {
      // asRatio is ignored in this stub, so distanceAlongCurve always comes back as a distance.
      // ArcObjects with asRatio true gives a fraction of the length.
      Fill(outPoint, CurveMath.Nearest(Parts, inPoint.X, inPoint.Y, out distanceAlongCurve, out distanceFromCurve, out bRightSide));
    }

    /// <summary>Every place of the curve within the search radius of the point (one per segment, repeats dropped), nearest along the curve first.</summary>
    public void QueryPointsAndDistances(esriSegmentExtension extension, double searchRadius, IPoint inPoint, bool asRatio,
      ref double distanceAlongCurve, out IEnumPointAndDistance pointsAndDistances)
    {
      // asRatio is ignored in this stub, so the distances are always lengths. ArcObjects with
      // asRatio true gives them as fractions of the curve's length.
      pointsAndDistances = new EnumPointAndDistance(this, CurveMath.AllNear(Parts, inPoint.X, inPoint.Y, searchRadius));
    }

    public virtual void ReverseOrientation() { foreach (List<Vertex> part in Parts) part.Reverse(); }

    internal Nts.LineString ToLineString(List<Vertex> part)
    {
      var coordinates = part.Where(v => !v.IsEmpty).Select(v => new Nts.Coordinate(v.X, v.Y)).ToArray();
      return coordinates.Length < 2 ? null : Topology.Factory.CreateLineString(coordinates);
    }

    internal override Nts.Geometry ToNts()
    {
      var lines = Parts.Select(ToLineString).Where(line => line != null).ToArray();
      return lines.Length == 1 ? lines[0] : Topology.Factory.CreateMultiLineString(lines);
    }
  }

  internal sealed class EnumPointAndDistance : IEnumPointAndDistance
  {
    readonly GeometryBase _owner;
    readonly List<(Vertex vertex, double along, double from)> _found;
    int _next;

    public EnumPointAndDistance(GeometryBase owner, List<(Vertex vertex, double along, double from)> found) { _owner = owner; _found = found; }

    public void Reset() { _next = 0; }

    /// <summary>The next place; past the last one the point is emptied and the distances are NaN.</summary>
    public void QueryNext(IPoint outPoint, out double distanceAlongCurve, out double distanceFromCurve)
    {
      if (_next >= _found.Count)
      {
        _owner.Fill(outPoint, Vertex.Empty);
        distanceAlongCurve = distanceFromCurve = double.NaN;
        return;
      }
      var item = _found[_next++];
      _owner.Fill(outPoint, item.vertex);
      distanceAlongCurve = item.along;
      distanceFromCurve = item.from;
    }
  }

  public partial class LineClass : CurveBase, ILine, IMAware, IZAware
  {
    readonly List<Vertex> _ends = new List<Vertex> { Vertex.Empty, Vertex.Empty };

    internal override IReadOnlyList<List<Vertex>> Parts => new[] { _ends };
    public override esriGeometryType GeometryType => esriGeometryType.esriGeometryLine;

    protected override GeometryBase CloneCore()
    {
      var clone = new LineClass();
      clone._ends[0] = _ends[0];
      clone._ends[1] = _ends[1];
      return clone;
    }
  }

  public partial class PathClass : CurveBase, IPath, ICurve3, IPointCollection, IMAware, IZAware, IZ
  {
    internal readonly List<Vertex> Points = new List<Vertex>();

    internal override IReadOnlyList<List<Vertex>> Parts => new[] { Points };
    public override esriGeometryType GeometryType => esriGeometryType.esriGeometryPath;
    protected override GeometryBase CloneCore() { var clone = new PathClass(); clone.Points.AddRange(Points); return clone; }

    public int PointCount => Points.Count;
    public IndexedProperty<IPoint> Point => new IndexedProperty<IPoint>(get_Point);
    public IPoint get_Point(int index) { return MakePoint(Points[index]); }
    public void AddPoint(IPoint inPoint) { Points.Add(Vertex.Of(inPoint)); }
    public void QueryPoint(int index, IPoint outPoint) { Fill(outPoint, Points[index]); }
  }

  /// <summary>A polyline or polygon: a list of paths (rings).</summary>
  public abstract class PolycurveBase : CurveBase, IGeometryCollection, IPointCollection, IZ
  {
    internal readonly List<PathClass> Paths = new List<PathClass>();

    internal override IReadOnlyList<List<Vertex>> Parts => Paths.Select(path => path.Points).ToList();

    protected override GeometryBase CloneCore()
    {
      var clone = (PolycurveBase)Activator.CreateInstance(GetType());
      foreach (PathClass path in Paths) clone.Paths.Add((PathClass)path.Clone());
      return clone;
    }

    public override void ReverseOrientation()
    {
      base.ReverseOrientation();
      Paths.Reverse();
    }

    // IGeometryCollection: the paths
    public int GeometryCount => Paths.Count;
    public IndexedProperty<IGeometry> Geometry => new IndexedProperty<IGeometry>(get_Geometry);

    public IGeometry get_Geometry(int index)
    {
      PathClass path = Paths[index];
      path.SpatialReference = SpatialReference;
      path.MAware = MAware;
      path.ZAware = ZAware;
      return path;
    }

    /// <summary>Adds a copy of the path.</summary>
    public void AddGeometry(IGeometry inGeometry) { AddPath(((PathClass)inGeometry).Points); }

    internal void AddPath(IEnumerable<Vertex> points)
    {
      var path = new PathClass();
      path.Points.AddRange(points);
      Paths.Add(path);
    }

    public void AddGeometryCollection(IGeometryCollection newGeometries)
    {
      for (int i = 0; i < newGeometries.GeometryCount; i++) AddGeometry(newGeometries.get_Geometry(i));
    }

    // IPointCollection: the vertices of all the paths in order
    public int PointCount => Paths.Sum(path => path.Points.Count);
    public IndexedProperty<IPoint> Point => new IndexedProperty<IPoint>(get_Point);
    public IPoint get_Point(int index) { return MakePoint(VertexAt(index)); }
    public void QueryPoint(int index, IPoint outPoint) { Fill(outPoint, VertexAt(index)); }

    public void AddPoint(IPoint inPoint)
    {
      if (Paths.Count == 0) Paths.Add(new PathClass());
      Paths[Paths.Count - 1].Points.Add(Vertex.Of(inPoint));
    }

    Vertex VertexAt(int index)
    {
      foreach (PathClass path in Paths)
      {
        if (index < path.Points.Count) return path.Points[index];
        index -= path.Points.Count;
      }
      throw new ArgumentOutOfRangeException(nameof(index));
    }

    // IPolycurve
    /// <summary>The stand-in has no true curves: there is nothing to densify.</summary>
    public void Densify(double maxSegmentLength, double maxDeviation) { }

    /// <summary>Douglas-Peucker: drops the vertices within maxAllowableOffset of the simplified line; kept vertices keep their z and m.</summary>
    public void Generalize(double maxAllowableOffset)
    {
      if (!(maxAllowableOffset > 0)) return;
      foreach (PathClass path in Paths)
      {
        if (path.Points.Count < 3) continue;
        var keep = new bool[path.Points.Count];
        keep[0] = keep[keep.Length - 1] = true;
        CurveMath.DouglasPeucker(path.Points, 0, keep.Length - 1, maxAllowableOffset, keep);
        var kept = path.Points.Where((v, i) => keep[i]).ToList();
        path.Points.Clear();
        path.Points.AddRange(kept);
      }
    }

    /// <summary>Orders and orients the parts along the curve and gives their vertices its z and m (used for intersections).</summary>
    internal void FollowCurve(CurveBase curve)
    {
      var parts = curve.Parts;
      foreach (PathClass path in Paths)
      {
        for (int i = 0; i < path.Points.Count; i++)
        {
          Vertex nearest = CurveMath.Nearest(parts, path.Points[i].X, path.Points[i].Y, out _, out _, out _);
          path.Points[i] = new Vertex(path.Points[i].X, path.Points[i].Y, nearest.Z, nearest.M);
        }
        if (path.Points.Count > 1 && Along(parts, path.Points[0]) > Along(parts, path.Points[path.Points.Count - 1])) path.Points.Reverse();
      }
      var ordered = Paths.OrderBy(path => Along(parts, path.Points[0])).ToList();
      Paths.Clear();
      Paths.AddRange(ordered);
      MAware = curve.MAware;
      ZAware = curve.ZAware;
    }

    static double Along(IReadOnlyList<List<Vertex>> parts, Vertex v)
    {
      CurveMath.Nearest(parts, v.X, v.Y, out double along, out _, out _);
      return along;
    }
  }

  public partial class PolylineClass : PolycurveBase, IPolyline, ICurve3, IGeometryCollection, IPointCollection, IMAware, IMSegmentation2, IZAware, IZ, IRelationalOperator, ITopologicalOperator
  {
    public override esriGeometryType GeometryType => esriGeometryType.esriGeometryPolyline;

    /// <summary>Drops repeated vertices and the paths that have no length left.</summary>
    public override void Simplify()
    {
      foreach (PathClass path in Paths)
      {
        var kept = new List<Vertex>();
        foreach (Vertex v in path.Points) if (!v.IsEmpty && (kept.Count == 0 || !kept[kept.Count - 1].SameXY(v))) kept.Add(v);
        path.Points.Clear();
        path.Points.AddRange(kept);
      }
      Paths.RemoveAll(path => path.Points.Count < 2);
    }

    // IMSegmentation
    public double MMin => Ms().DefaultIfEmpty(double.NaN).Min();
    public double MMax => Ms().DefaultIfEmpty(double.NaN).Max();
    IEnumerable<double> Ms() { return Vertices().Where(v => !v.IsEmpty && !double.IsNaN(v.M)).Select(v => v.M); }

    /// <summary>The points where the measure is m, in the order of the paths; a segment of constant measure m gives both its ends. Callers pass no lateral offset.</summary>
    public IGeometryCollection GetPointsAtM(double m, double lateralOffset)
    {
      // lateralOffset is ignored in this stub, so every point lies on the line. ArcObjects moves
      // each found point sideways by that offset.
      var points = new MultipointClass { SpatialReference = SpatialReference, MAware = true, ZAware = ZAware };
      foreach (List<Vertex> part in Parts)
      {
        for (int i = 1; i < part.Count; i++)
        {
          Vertex a = part[i - 1], b = part[i];
          if (a.IsEmpty || b.IsEmpty || double.IsNaN(a.M) || double.IsNaN(b.M) || m < Math.Min(a.M, b.M) || m > Math.Max(a.M, b.M)) continue;
          if (a.M == b.M) { Add(a, b, 0); Add(a, b, 1); }
          else Add(a, b, (m - a.M) / (b.M - a.M));
        }
      }
      return points;

      void Add(Vertex a, Vertex b, double t)
      {
        Vertex v = Vertex.Lerp(a, b, t);
        v.M = m;
        if (!points.Points.Any(p => p.SameXY(v))) points.Points.Add(v);
      }
    }

    /// <summary>The parts of the polyline whose measures are between the two (in either order), in the polyline's direction; parts without length are left out.</summary>
    public IGeometryCollection GetSubcurveBetweenMs(double fromM, double toM)
    {
      double low = Math.Min(fromM, toM), high = Math.Max(fromM, toM);
      var result = new PolylineClass { SpatialReference = SpatialReference, MAware = MAware, ZAware = ZAware };
      foreach (List<Vertex> part in Parts)
      {
        List<Vertex> current = null;
        for (int i = 1; i < part.Count; i++)
        {
          Vertex a = part[i - 1], b = part[i];
          double t0 = 0, t1 = 1;
          bool inside;
          if (a.IsEmpty || b.IsEmpty || double.IsNaN(a.M) || double.IsNaN(b.M)) inside = false;
          else if (a.M == b.M) inside = a.M >= low && a.M <= high;
          else
          {
            double tLow = (low - a.M) / (b.M - a.M), tHigh = (high - a.M) / (b.M - a.M);
            t0 = Math.Max(0, Math.Min(tLow, tHigh));
            t1 = Math.Min(1, Math.Max(tLow, tHigh));
            inside = t0 <= t1;
          }
          if (!inside) { Close(result, ref current); continue; }

          Vertex p0 = Vertex.Lerp(a, b, t0), p1 = Vertex.Lerp(a, b, t1);
          if (current == null || !current[current.Count - 1].SameXY(p0)) { Close(result, ref current); current = new List<Vertex> { p0 }; }
          if (!current[current.Count - 1].SameXY(p1)) current.Add(p1);
          if (t1 < 1) Close(result, ref current);
        }
        Close(result, ref current);
      }
      return result;
    }

    static void Close(PolylineClass result, ref List<Vertex> current)
    {
      if (current != null && current.Count > 1) result.AddPath(current);
      current = null;
    }
  }

  public partial class PolygonClass : PolycurveBase, IGeometryCollection, IPointCollection, IMAware, IZAware, IZ, IRelationalOperator, ITopologicalOperator
  {
    public override esriGeometryType GeometryType => esriGeometryType.esriGeometryPolygon;

    /// <summary>Each ring is the closed outline of a polygon (a buffer has no holes).</summary>
    internal override Nts.Geometry ToNts()
    {
      var polygons = Paths.Select(path => Topology.Factory.CreatePolygon(path.Points.Select(v => new Nts.Coordinate(v.X, v.Y)).ToArray())).ToArray();
      return polygons.Length == 1 ? polygons[0] : Topology.Factory.CreateMultiPolygon(polygons);
    }
  }
}
