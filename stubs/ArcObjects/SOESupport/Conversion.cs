// Stand-in for ArcGIS (ArcGIS Server SOESupport): ESRI JSON geometry and spatial reference to and from the stand-in's geometry objects.
using System;
using System.Collections.Generic;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.SOESupport
{
  /// <summary>
  /// Converts between ESRI JSON and the stand-in's geometries: points <c>{"x","y","z","m"}</c>, multipoints
  /// <c>{"points"}</c>, polylines <c>{"paths"}</c>, polygons <c>{"rings"}</c> (vertices <c>[x, y, z?, m?]</c> as
  /// <c>hasZ</c>/<c>hasM</c> say) and envelopes <c>{"xmin","ymin","xmax","ymax"}</c>, with an optional
  /// <c>spatialReference {"wkid"}</c>. A null geometry gives null.
  /// </summary>
  public static partial class Conversion
  {
    public static JsonObject ToJsonObject(IGeometry geometry, bool includeSpatialReference)
    {
      if (geometry == null) return null;
      bool hasM = geometry is IMAware && ((IMAware)geometry).MAware;
      bool hasZ = geometry is IZAware && ((IZAware)geometry).ZAware;
      var json = new JsonObject();

      switch (geometry.GeometryType)
      {
        case esriGeometryType.esriGeometryPoint:
          var point = (IPoint)geometry;
          if (point.IsEmpty)
          {
            json.AddObject("x", null);
            break;
          }
          json.AddDouble("x", point.X);
          json.AddDouble("y", point.Y);
          if (hasZ) json.AddDouble("z", point.Z);
          if (hasM) json.AddDouble("m", point.M);
          break;
        case esriGeometryType.esriGeometryMultipoint:
          AddFlags(json, hasM, hasZ);
          json.AddArray("points", Vertices((IPointCollection)geometry, hasM, hasZ));
          break;
        case esriGeometryType.esriGeometryPolyline:
        case esriGeometryType.esriGeometryPath:
        case esriGeometryType.esriGeometryLine:
          AddFlags(json, hasM, hasZ);
          json.AddArray("paths", Parts(geometry, hasM, hasZ));
          break;
        case esriGeometryType.esriGeometryPolygon:
          AddFlags(json, hasM, hasZ);
          json.AddArray("rings", Parts(geometry, hasM, hasZ));
          break;
        case esriGeometryType.esriGeometryEnvelope:
          var envelope = (IEnvelope)geometry;
          if (envelope.IsEmpty)
          {
            json.AddObject("xmin", null);
            break;
          }
          json.AddDouble("xmin", envelope.XMin);
          json.AddDouble("ymin", envelope.YMin);
          json.AddDouble("xmax", envelope.XMax);
          json.AddDouble("ymax", envelope.YMax);
          break;
        default:
          throw new NotSupportedException("No ESRI JSON for geometry type " + geometry.GeometryType + ".");
      }

      ISpatialReference sr = geometry.SpatialReference;
      if (includeSpatialReference && sr != null && sr.FactoryCode > 0)
        json.AddJsonObject("spatialReference", ToJsonObject(sr));
      return json;
    }

    static JsonObject ToJsonObject(ISpatialReference spatialReference)
    {
      var json = new JsonObject();
      json.AddLong("wkid", spatialReference.FactoryCode);
      return json;
    }

    static void AddFlags(JsonObject json, bool hasM, bool hasZ)
    {
      if (hasZ) json.AddBoolean("hasZ", true);
      if (hasM) json.AddBoolean("hasM", true);
    }

    static object[] Parts(IGeometry geometry, bool hasM, bool hasZ)
    {
      var collection = geometry as IGeometryCollection;
      if (collection == null)
      {
        var curve = geometry as ICurve;
        if (geometry is IPointCollection || curve == null)
          return new object[] { Vertices((IPointCollection)geometry, hasM, hasZ) };
        return new object[] { new object[] { Vertex(curve.FromPoint, hasM, hasZ), Vertex(curve.ToPoint, hasM, hasZ) } };
      }
      var parts = new object[collection.GeometryCount];
      for (int i = 0; i < parts.Length; i++)
        parts[i] = Vertices((IPointCollection)collection.get_Geometry(i), hasM, hasZ);
      return parts;
    }

    static object[] Vertices(IPointCollection points, bool hasM, bool hasZ)
    {
      var vertices = new object[points.PointCount];
      for (int i = 0; i < vertices.Length; i++)
        vertices[i] = Vertex(points.get_Point(i), hasM, hasZ);
      return vertices;
    }

    static object[] Vertex(IPoint point, bool hasM, bool hasZ)
    {
      var vertex = new List<object> { point.X, point.Y };
      if (hasZ) vertex.Add(point.Z);
      if (hasM) vertex.Add(point.M);
      return vertex.ToArray();
    }

    /// <summary>
    /// The geometry of an ESRI JSON object. The geometry type may be <c>esriGeometryAny</c> (or
    /// <c>esriGeometryNull</c>): the JSON members then tell it.
    /// </summary>
    public static IGeometry ToGeometry(this JsonObject jsonObject, esriGeometryType geometryType)
    {
      if (jsonObject == null) throw new ArgumentNullException("jsonObject");
      esriGeometryType actualType = jsonObject.Exists("x") ? esriGeometryType.esriGeometryPoint
        : jsonObject.Exists("points") ? esriGeometryType.esriGeometryMultipoint
        : jsonObject.Exists("paths") ? esriGeometryType.esriGeometryPolyline
        : jsonObject.Exists("rings") ? esriGeometryType.esriGeometryPolygon
        : jsonObject.Exists("xmin") ? esriGeometryType.esriGeometryEnvelope
        : esriGeometryType.esriGeometryNull;
      if (actualType == esriGeometryType.esriGeometryNull)
        throw new ArgumentException("The JSON object is not a geometry: " + jsonObject.ToJson());
      if (geometryType != esriGeometryType.esriGeometryAny && geometryType != esriGeometryType.esriGeometryNull && geometryType != actualType)
        throw new ArgumentException("The JSON object is not a geometry of type " + geometryType + ": " + jsonObject.ToJson());

      bool? flag;
      bool hasM = jsonObject.TryGetAsBoolean("hasM", out flag) && flag == true;
      bool hasZ = jsonObject.TryGetAsBoolean("hasZ", out flag) && flag == true;
      IGeometry geometry;

      switch (actualType)
      {
        case esriGeometryType.esriGeometryPoint:
          var point = new PointClass();
          double? x, y, z, m;
          if (jsonObject.TryGetAsDouble("x", out x) && x.HasValue && !double.IsNaN(x.Value))
          {
            if (!jsonObject.TryGetAsDouble("y", out y) || !y.HasValue)
              throw new ArgumentException("The point has no y: " + jsonObject.ToJson());
            point.X = x.Value;
            point.Y = y.Value;
            if (jsonObject.TryGetAsDouble("z", out z)) { hasZ = true; point.Z = z ?? double.NaN; }
            if (jsonObject.TryGetAsDouble("m", out m)) { hasM = true; point.M = m ?? double.NaN; }
          }
          geometry = point;
          break;
        case esriGeometryType.esriGeometryMultipoint:
          var multipoint = new MultipointClass();
          foreach (IPoint vertex in ReadVertices(Array(jsonObject, "points"), hasM, hasZ))
            multipoint.AddPoint(vertex);
          geometry = multipoint;
          break;
        case esriGeometryType.esriGeometryPolyline:
          var polyline = new PolylineClass();
          foreach (object part in Array(jsonObject, "paths"))
          {
            var path = new PathClass();
            SetAware(path, hasM, hasZ);
            foreach (IPoint vertex in ReadVertices(part as object[], hasM, hasZ))
              path.AddPoint(vertex);
            polyline.AddGeometry(path);
          }
          geometry = polyline;
          break;
        case esriGeometryType.esriGeometryPolygon:
          var polygon = new PolygonClass();
          foreach (object part in Array(jsonObject, "rings"))
          {
            var ring = new PathClass(); // a polygon holds its rings as paths
            SetAware(ring, hasM, hasZ);
            foreach (IPoint vertex in ReadVertices(part as object[], hasM, hasZ))
              ring.AddPoint(vertex);
            polygon.AddGeometry(ring);
          }
          geometry = polygon;
          break;
        default:
          var envelope = new EnvelopeClass();
          double? xmin, ymin, xmax, ymax;
          if (jsonObject.TryGetAsDouble("xmin", out xmin) && xmin.HasValue && !double.IsNaN(xmin.Value))
          {
            if (!jsonObject.TryGetAsDouble("ymin", out ymin) || !jsonObject.TryGetAsDouble("xmax", out xmax) || !jsonObject.TryGetAsDouble("ymax", out ymax)
              || !ymin.HasValue || !xmax.HasValue || !ymax.HasValue)
              throw new ArgumentException("The envelope lacks a coordinate: " + jsonObject.ToJson());
            envelope.XMin = xmin.Value;
            envelope.YMin = ymin.Value;
            envelope.XMax = xmax.Value;
            envelope.YMax = ymax.Value;
          }
          geometry = envelope;
          break;
      }

      SetAware(geometry, hasM, hasZ);
      JsonObject srJson;
      if (jsonObject.TryGetJsonObject("spatialReference", out srJson) && srJson != null)
        geometry.SpatialReference = ToSpatialReference(srJson);
      return geometry;
    }

    static void SetAware(object geometry, bool hasM, bool hasZ)
    {
      var mAware = geometry as IMAware;
      if (mAware != null && hasM) mAware.MAware = true;
      var zAware = geometry as IZAware;
      if (zAware != null && hasZ) zAware.ZAware = true;
    }

    static object[] Array(JsonObject json, string name)
    {
      object[] items;
      if (!json.TryGetArray(name, out items) || items == null)
        throw new ArgumentException("'" + name + "' is not an array: " + json.ToJson());
      return items;
    }

    static IEnumerable<IPoint> ReadVertices(object[] vertices, bool hasM, bool hasZ)
    {
      if (vertices == null) throw new ArgumentException("A part of the geometry is not an array of vertices.");
      foreach (object item in vertices)
      {
        var coords = item as object[];
        if (coords == null || coords.Length < 2)
          throw new ArgumentException("A vertex of the geometry is not an array [x, y, ...].");
        var point = new PointClass();
        point.X = Coordinate(coords[0]);
        point.Y = Coordinate(coords[1]);
        int next = 2;
        if (hasZ)
        {
          point.ZAware = true;
          point.Z = coords.Length > next ? Coordinate(coords[next]) : 0;
          next++;
        }
        if (hasM)
        {
          point.MAware = true;
          point.M = coords.Length > next ? Coordinate(coords[next]) : double.NaN;
        }
        yield return point;
      }
    }

    static double Coordinate(object value)
    {
      if (value == null) return double.NaN;
      if (value is string)
      {
        if ((string)value == "NaN") return double.NaN;
        throw new ArgumentException("A coordinate of the geometry is not a number: " + value);
      }
      return Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>The spatial reference of an ESRI JSON object: its <c>wkid</c> (or <c>latestWkid</c>).</summary>
    public static ISpatialReference ToSpatialReference(string json)
    {
      return ToSpatialReference(new JsonObject(json));
    }

    static ISpatialReference ToSpatialReference(JsonObject json)
    {
      long? wkid;
      if (!(json.TryGetAsLong("wkid", out wkid) && wkid.HasValue) && !(json.TryGetAsLong("latestWkid", out wkid) && wkid.HasValue))
        throw new ArgumentException("The spatial reference has no wkid: " + json.ToJson());
      return new SpatialReferenceEnvironmentClass().CreateSpatialReference((int)wkid.Value);
    }
  }
}
