// Stand-in for ArcGIS (ArcGIS Server SOESupport): ESRI JSON geometry and spatial reference to and from the stand-in's geometry objects.
using System;
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.SOESupport
{
  /// <summary>
  /// Converts between ESRI JSON and the stand-in's geometries: points <c>{"x","y","z","m"}</c>, multipoints
  /// <c>{"points"}</c> (written only) and polylines <c>{"paths"}</c> (vertices <c>[x, y, z?, m?]</c> as
  /// <c>hasZ</c>/<c>hasM</c> say), with an optional <c>spatialReference {"wkid"}</c>. A null geometry gives null.
  /// </summary>
  public static partial class Conversion
  {
    public static JsonObject ToJsonObject(IGeometry geometry, bool includeSpatialReference)
    {
      if (geometry == null) return null;
      var shape = (GeometryBase)geometry;
      bool hasM = shape.MAware, hasZ = shape.ZAware;
      var json = new JsonObject();

      switch (shape)
      {
        case PointClass point:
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
        case MultipointClass multipoint:
          AddFlags(json, hasM, hasZ);
          json.AddArray("points", Vertices(multipoint.Points, hasM, hasZ));
          break;
        case PolylineClass polyline:
          AddFlags(json, hasM, hasZ);
          json.AddArray("paths", polyline.Parts.Select(part => (object)Vertices(part, hasM, hasZ)).ToArray());
          break;
        default:
          // Polygons, envelopes and other geometry types throw here, whereas SOESupport also
          // writes them as ESRI JSON, such as polygons with "rings".
          throw new NotSupportedException("No ESRI JSON for geometry type " + geometry.GeometryType + ".");
      }

      ISpatialReference sr = geometry.SpatialReference;
      if (includeSpatialReference && sr != null && sr.FactoryCode > 0)
      {
        var srJson = new JsonObject();
        srJson.AddLong("wkid", sr.FactoryCode);
        json.AddJsonObject("spatialReference", srJson);
      }
      return json;
    }

    static void AddFlags(JsonObject json, bool hasM, bool hasZ)
    {
      if (hasZ) json.AddBoolean("hasZ", true);
      if (hasM) json.AddBoolean("hasM", true);
    }

    static object[] Vertices(IEnumerable<Vertex> vertices, bool hasM, bool hasZ)
    {
      return vertices.Select(v =>
      {
        var vertex = new List<object> { v.X, v.Y };
        if (hasZ) vertex.Add(v.Z);
        if (hasM) vertex.Add(v.M);
        return (object)vertex.ToArray();
      }).ToArray();
    }

    /// <summary>The point or polyline of an ESRI JSON object (the JSON members tell which).</summary>
    public static IGeometry ToGeometry(this JsonObject jsonObject, esriGeometryType geometryType)
    {
      bool? flag;
      bool hasM = jsonObject.TryGetAsBoolean("hasM", out flag) && flag == true;
      bool hasZ = jsonObject.TryGetAsBoolean("hasZ", out flag) && flag == true;
      GeometryBase geometry;

      // The geometryType argument is ignored in this stub, whereas the SOESupport method builds
      // the geometry type it is given.
      if (jsonObject.Exists("x"))
      {
        var point = new PointClass();
        double? x, y, z, m;
        if (jsonObject.TryGetAsDouble("x", out x) && x.HasValue)
        {
          jsonObject.TryGetAsDouble("y", out y);
          point.X = x.Value;
          point.Y = y.Value;
          if (jsonObject.TryGetAsDouble("z", out z)) { hasZ = true; point.Z = z ?? double.NaN; }
          if (jsonObject.TryGetAsDouble("m", out m)) { hasM = true; point.M = m ?? double.NaN; }
        }
        geometry = point;
      }
      else
      {
        var polyline = new PolylineClass();
        object[] paths;
        jsonObject.TryGetArray("paths", out paths);
        foreach (object[] path in paths)
          polyline.AddPath(path.Select(item =>
          {
            var c = (object[])item;
            return new Vertex(Coordinate(c[0]), Coordinate(c[1]), hasZ ? Coordinate(c[2]) : double.NaN, hasM ? Coordinate(c[hasZ ? 3 : 2]) : double.NaN);
          }));
        geometry = polyline;
      }

      if (hasM) geometry.MAware = true;
      if (hasZ) geometry.ZAware = true;
      JsonObject srJson;
      if (jsonObject.TryGetJsonObject("spatialReference", out srJson) && srJson != null)
        geometry.SpatialReference = ToSpatialReference(srJson);
      return geometry;
    }

    static double Coordinate(object value)
    {
      return value == null ? double.NaN : Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>The spatial reference of an ESRI JSON object: its <c>wkid</c>.</summary>
    public static ISpatialReference ToSpatialReference(string json)
    {
      return ToSpatialReference(new JsonObject(json));
    }

    static ISpatialReference ToSpatialReference(JsonObject json)
    {
      long? wkid;
      json.TryGetAsLong("wkid", out wkid);
      // Only wkid is read here, while ESRI JSON may give a spatial reference by wkt instead, which
      // SOESupport also reads.
      return new SpatialReferenceEnvironmentClass().CreateSpatialReference((int)wkid.Value);
    }
  }
}
