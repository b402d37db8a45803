/*
 * Tests for the locating handlers: geometry to measure, measure to geometry, translate, geometry
 * to station and station to geometry. Each test posts to a fresh sample service, with network jobs
 * on networkLayers 0 and station jobs on eventLayers 4. Small helpers turn the response JSON into
 * compact strings, such as points as "x,y", paths as vertex lists and results as route@measure, so
 * each expectation is one comparison. Locations come back in the order they were sent, so tests
 * index them by position. The failure cases check both the status and that no geometry is
 * returned.
 */
using System.Linq;
using System.Text.Json;
using ESRI.ArcGIS.Geodatabase;
using ESRI.Solutions.LRSServer.Handlers;
using ESRI.Solutions.LRSServer.Properties;
using Xunit;

namespace LrsServer.Tests
{
  public class LocatingTests
  {
    const long Year2005 = 1104537600000; // 2005-01-01, while R4 (retired 2010-01-01) still exists

    static JsonElement[] Locations(JsonElement result) { return result.GetProperty("locations").EnumerateArray().ToArray(); }

    static string Status(JsonElement location) { return location.GetProperty("status").GetString(); }

    /// <summary>
    /// Doubles use default formatting, so whole numbers print without decimals, for example "500"
    /// rather than "500.0".
    /// </summary>
    static string Point(JsonElement point) { return point.GetProperty("x").GetDouble() + "," + point.GetProperty("y").GetDouble(); }

    /// <summary>Each path as "x,y,m x,y,m ...", paths joined by " | ".</summary>
    static string Paths(JsonElement polyline)
    {
      // Each vertex is an [x,y,m] array, printed as its numbers joined by commas.
      return string.Join(" | ", polyline.GetProperty("paths").EnumerateArray().Select(path =>
        string.Join(" ", path.EnumerateArray().Select(v => string.Join(",", v.EnumerateArray().Select(n => n.GetDouble()))))));
    }

    /// <summary>geometryToMeasure results as "routeId@measure (x,y)".</summary>
    static string[] Results(JsonElement location)
    {
      // One location can have several results, for example a point on a segment that two routes
      // share.
      return location.GetProperty("results").EnumerateArray()
        .Select(r => r.GetProperty("routeId").GetString() + "@" + r.GetProperty("measure").GetDouble() + " (" + Point(r.GetProperty("geometry")) + ")").ToArray();
    }

    /// <summary>geometryToStation results as "routeId station eventId (x,y)".</summary>
    static string[] Stations(JsonElement location)
    {
      return location.GetProperty("results").EnumerateArray().Select(r => r.GetProperty("routeId").GetString() + " " +
        r.GetProperty("station").GetString() + " " + r.GetProperty("eventId").GetString() + " (" + Point(r.GetProperty("geometry")) + ")").ToArray();
    }

    static JsonElement MeasureToGeometry(SampleService sample, string location, string more = "")
    {
      // The more argument is appended after the locations array, so it starts with a comma. Only
      // the first location's result is returned.
      return Locations(sample.Post<MeasureToGeometryHandler>("{\"locations\":[" + location + "]" + more + "}", "networkLayers", 0))[0];
    }

    [Fact]
    public void GeometryToMeasureLocatesPointsOnTheirRoutes()
    {
      using var sample = new SampleService();
      // The second location names R2, so only R2 is searched for it.
      var result = sample.Post<GeometryToMeasureHandler>("""
        {"locations":[{"geometry":{"x":500,"y":0}}, {"routeId":"R2","geometry":{"x":2040,"y":600}}, {"geometry":{"x":1500,"y":0}}],
         "inSR":3857, "outSR":{"wkid":3857}}
        """, "networkLayers", 0);

      Assert.Equal("esriMeters", result.GetProperty("unitsOfMeasure").GetString());
      Assert.Equal(3857, result.GetProperty("spatialReference").GetProperty("wkid").GetInt32());
      var locations = Locations(result);
      Assert.Equal("esriLocatingOK", Status(locations[0]));
      Assert.Equal(new[] { "R1@500 (500,0)" }, Results(locations[0]));
      Assert.Equal("esriLocatingOK", Status(locations[1]));
      // The point (2040,600) is located at the nearest point on R2, (2000,600), which is at M
      // 2100.
      Assert.Equal(new[] { "R2@2100 (2000,600)" }, Results(locations[1]));
      // R1 and R2 share (1000,0)-(2000,0)
      Assert.Equal("esriLocatingMultipleLocation", Status(locations[2]));
      // The results are sorted because the test does not fix the order of multiple results.
      Assert.Equal(new[] { "R1@1500 (1500,0)", "R2@1000 (1500,0)" }, Results(locations[2]).OrderBy(r => r));
    }

    [Fact]
    public void GeometryToMeasureFindsRoutesWithinTheTolerance()
    {
      using var sample = new SampleService();
      // With a tolerance of 6, y=5 reaches R1 and y=10 does not. The third location has a route
      // but no geometry.
      var locations = Locations(sample.Post<GeometryToMeasureHandler>("""
        {"locations":[{"geometry":{"x":2500,"y":5}}, {"geometry":{"x":2500,"y":10}}, {"routeId":"R1"}], "tolerance":6}
        """, "networkLayers", 0));

      Assert.Equal(new[] { "R1@2500 (2500,0)" }, Results(locations[0]));
      Assert.Equal("esriLocatingCannotFindLocation", Status(locations[1]));
      Assert.Empty(Results(locations[1]));
      Assert.Equal("esriLocatingCannotFindLocation", Status(locations[2]));
    }

    [Theory]
    [InlineData("", "esriLocatingCannotFindRoute", "esriLocatingCannotFindLocation")]
    [InlineData(",\"temporalViewDate\":1104537600000", "esriLocatingOK", "esriLocatingOK")]
    public void RetiredRouteIsLocatedOnlyAtAnEarlierViewDate(string viewDate, string measureStatus, string geometryStatus)
    {
      using var sample = new SampleService();
      // R4 is retired, so without a view date neither job finds it; at the 2005 view date both
      // succeed.
      var atMeasure = MeasureToGeometry(sample, "{\"routeId\":\"R4\",\"measure\":250}", viewDate);
      var atPoint = Locations(sample.Post<GeometryToMeasureHandler>("{\"locations\":[{\"geometry\":{\"x\":250,\"y\":500}}]" + viewDate + "}", "networkLayers", 0))[0];

      Assert.Equal(measureStatus, Status(atMeasure));
      Assert.Equal(geometryStatus, Status(atPoint));
      if (measureStatus == "esriLocatingOK")
      {
        Assert.Equal("250,500", Point(atMeasure.GetProperty("geometry")));
        Assert.Equal(new[] { "R4@250 (250,500)" }, Results(atPoint));
      }
      else
      {
        Assert.Equal(JsonValueKind.Null, atMeasure.GetProperty("geometry").ValueKind);
        Assert.Empty(Results(atPoint));
      }
    }

    [Fact]
    public void MeasureToGeometryLocatesPointsRangesAndRangesAcrossRoutesOfALine()
    {
      using var sample = new SampleService();
      // The three requests are a single measure, a range on one route, and a range that runs from
      // R1 onto R3.
      var locations = Locations(sample.Post<MeasureToGeometryHandler>("""
        {"locations":[{"routeId":"R1","measure":700}, {"routeId":"R2","fromMeasure":250,"toMeasure":1000},
                      {"routeId":"R1","fromMeasure":2500,"toMeasure":3500,"toRouteId":"R3"}], "outSR":3857}
        """, "networkLayers", 0));

      Assert.All(locations, l => Assert.Equal("esriLocatingOK", Status(l)));
      Assert.Equal("esriGeometryPoint", locations[0].GetProperty("geometryType").GetString());
      Assert.Equal("700,0", Point(locations[0].GetProperty("geometry")));
      Assert.Equal("esriGeometryPolyline", locations[1].GetProperty("geometryType").GetString());
      // The range from 250 to 1000 on R2 follows R2's vertices, including the bend at (1000,0)
      // with M 500.
      Assert.Equal("1000,-250,250 1000,0,500 1500,0,1000", Paths(locations[1].GetProperty("geometry")));
      Assert.Equal("R3", locations[2].GetProperty("toRouteId").GetString());
      // The range across routes gives one path per route, and both meet at M 3000.
      Assert.Equal("2500,0,2500 3000,0,3000 | 3000,0,3000 3500,0,3500", Paths(locations[2].GetProperty("geometry")));
    }

    [Fact]
    public void MeasureToGeometryTakesReversedMeasuresAsTheSameRange()
    {
      using var sample = new SampleService();
      // The from measure is larger than the to measure.
      var reversed = MeasureToGeometry(sample, "{\"routeId\":\"R1\",\"fromMeasure\":1200,\"toMeasure\":400}");

      Assert.Equal("esriLocatingOK", Status(reversed));
      // The range still comes back in increasing measure, from 400 to 1200.
      Assert.Equal("400,0,400 1000,0,1000 1200,0,1200", Paths(reversed.GetProperty("geometry")));
    }

    [Theory]
    [InlineData("{\"measure\":500}", "esriLocatingInvalidRouteId")]
    [InlineData("{\"routeId\":\"XX\",\"measure\":500}", "esriLocatingCannotFindRoute")]
    [InlineData("{\"routeId\":\"R1\",\"measure\":\"NaN\"}", "esriLocatingInvalidMeasure")]
    [InlineData("{\"routeId\":\"R1\",\"fromMeasure\":500}", "esriLocatingInvalidMeasure")]
    [InlineData("{\"routeId\":\"R1\",\"fromMeasure\":500,\"toMeasure\":500}", "esriLocatingInvalidMeasure")]
    [InlineData("{\"routeId\":\"R1\",\"measure\":3500}", "esriLocatingCannotFindLocation")]
    [InlineData("{\"routeId\":\"R1\",\"fromMeasure\":4000,\"toMeasure\":5000}", "esriLocatingCannotFindExtent")]
    [InlineData("{\"routeId\":\"R1\",\"fromMeasure\":100,\"toMeasure\":300,\"toRouteId\":\"R2\"}", "esriLocatingDifferentLineIds")]
    public void MeasureToGeometryReportsTheLocatingErrorWithoutGeometry(string location, string status)
    {
      using var sample = new SampleService();
      // The cases are: no routeId, an unknown route, a NaN measure, only a from measure, equal
      // from and to, a measure past R1, a range wholly past R1, and a toRouteId on another line.
      var result = MeasureToGeometry(sample, location);

      Assert.Equal(status, Status(result));
      Assert.Equal(JsonValueKind.Null, result.GetProperty("geometry").ValueKind);
    }

    [Theory]
    [InlineData("{\"routeId\":\"R1\",\"fromMeasure\":2500,\"toMeasure\":3500}", "esriLocatingToPartialMatch", "2500,0,2500 3000,0,3000")]
    [InlineData("{\"routeId\":\"R1\",\"fromMeasure\":-500,\"toMeasure\":500}", "esriLocatingFromPartialMatch", "0,0,0 500,0,500")]
    public void MeasureToGeometryCutsARangePastTheRouteEndAsAPartialMatch(string location, string status, string paths)
    {
      using var sample = new SampleService();
      // The range sticks out past R1's end (M 3000) or its start (M 0). The part on the route is
      // returned, and the status tells which end was cut.
      var result = MeasureToGeometry(sample, location);

      Assert.Equal(status, Status(result));
      Assert.Equal(paths, Paths(result.GetProperty("geometry")));
    }

    [Fact]
    public void MeasureToGeometryReadsTheNetworkInTheGdbVersion()
    {
      using var sample = new SampleService();
      ((IVersionedWorkspace)sample.MapInfo.LrsInfos[0].Lrs.FeatureWorkspace).DefaultVersion.CreateVersion("ed1");
      sample.Sql("UPDATE LRSN_EngineeringNetwork SET RouteId = 'R2 renamed' WHERE RouteId = 'R2'");

      Assert.Equal("esriLocatingCannotFindRoute", Status(MeasureToGeometry(sample, "{\"routeId\":\"R2\",\"measure\":1000}")));
      var inVersion = MeasureToGeometry(sample, "{\"routeId\":\"R2\",\"measure\":1000}", ",\"gdbVersion\":\"ed1\"");
      Assert.Equal("esriLocatingOK", Status(inVersion));
      Assert.Equal("1500,0", Point(inVersion.GetProperty("geometry")));
    }

    [Fact]
    public void TranslateLocatesRouteLocationsOnTheOtherNetwork()
    {
      using var sample = new SampleService();
      // The locations are moved onto the routes of network layer 1. The unknown route XX has no
      // translation.
      var locations = Locations(sample.Post<TranslateHandler>("""
        {"locations":[{"routeId":"R1","measure":1500}, {"routeId":"R2","measure":250}, {"routeId":"R1","fromMeasure":500,"toMeasure":2500},
                      {"routeId":"XX","measure":100}], "targetNetworkLayerIds":[1]}
        """, "networkLayers", 0));

      // A translated location has either a measure or a from and to measure, which are printed as
      // "from-to".
      string[] Translated(JsonElement location) => location.GetProperty("translatedLocations").EnumerateArray().Select(t =>
        t.GetProperty("networkLayerId").GetInt32() + "/" + t.GetProperty("routeId").GetString() + "@" +
        (t.TryGetProperty("measure", out var m) ? m.GetDouble() + "" : t.GetProperty("fromMeasure").GetDouble() + "-" + t.GetProperty("toMeasure").GetDouble())).ToArray();
      Assert.Equal(new[] { "1/C1@6500" }, Translated(locations[0]));
      Assert.Equal(new[] { "1/C3@450" }, Translated(locations[1]));
      // The R1 range from 500 to 2500 crosses two target routes, so it comes back as two pieces,
      // on C1 and C2.
      Assert.Equal(new[] { "1/C1@5500-7000", "1/C2@0-500" }, Translated(locations[2]).OrderBy(t => t));
      Assert.Equal("XX", locations[3].GetProperty("routeId").GetString());
      // An unknown route still returns its routeId, with an empty list of translations.
      Assert.Empty(Translated(locations[3]));
    }

    [Theory]
    [InlineData("[{\"measure\":100}]", "[1]", "locations", "Item 1 has an invalid 'routeId' property.")]
    [InlineData("[{\"routeId\":\"R1\",\"measure\":100}]", "[2]", "targetNetworkLayerIds", "Layer 2 is not a network layer.")]
    public void TranslateRejectsAMissingRouteIdOrATargetThatIsNoNetwork(string locations, string targets, string parameter, string details)
    {
      using var sample = new SampleService();
      var error = sample.Post<TranslateHandler>("{\"locations\":" + locations + ",\"targetNetworkLayerIds\":" + targets + "}", "networkLayers", 0).GetProperty("error");

      Assert.Equal(400, error.GetProperty("code").GetInt32());
      Assert.Equal(string.Format(Resources.InvalidParameter, parameter), error.GetProperty("message").GetString());
      // The details are compared as literal text, not through resources.
      Assert.Equal(details, error.GetProperty("details")[0].GetString());
    }

    [Fact]
    public void GeometryToStationGivesTheStationsOfPointsInTheStationDirection()
    {
      using var sample = new SampleService();
      // Layer 4 holds the station events, and its station units are reported.
      var result = sample.Post<GeometryToStationHandler>("""
        {"locations":[{"geometry":{"x":500,"y":0}}, {"routeId":"R2","geometry":{"x":2000,"y":500}}, {"geometry":{"x":1500,"y":0}},
                      {"routeId":"XX","geometry":{"x":500,"y":0}}, {"routeId":"R3","geometry":{"x":3500,"y":0}}]}
        """, "eventLayers", 4);

      Assert.Equal("esriMeters", result.GetProperty("stationUnits").GetString());
      var locations = Locations(result);
      // M 500 on R1 lies in ST-1's span and reads as station 105+00.
      Assert.Equal(new[] { "R1 105+00.000 ST-1 (500,0)" }, Stations(locations[0]));
      // ST-3 counts up from R2's end (M 2500 at "0+00")
      Assert.Equal(new[] { "R2 5+00.000 ST-3 (2000,500)" }, Stations(locations[1]));
      Assert.Equal("esriLocatingMultipleLocation", Status(locations[2]));
      Assert.Equal(new[] { "R1 115+00.000 ST-2 (1500,0)", "R2 15+00.000 ST-3 (1500,0)" }, Stations(locations[2]).OrderBy(s => s));
      // The route XX does not exist, so no station can be found.
      Assert.Equal("esriLocatingCannotFindRoute", Status(locations[3]));
      // R3 has no station events
      Assert.Equal("esriLocatingCannotFindLocation", Status(locations[4]));
    }

    [Fact]
    public void StationToGeometryLocatesStationsAndStationRanges()
    {
      using var sample = new SampleService();
      var locations = Locations(sample.Post<StationToGeometryHandler>("""
        {"locations":[{"routeId":"R1","station":"115+00"}, {"routeId":"R1","station":"205+00"}, {"routeId":"R2","station":"5+00"},
                      {"routeId":"R1","fromStation":"105+00","toStation":"205+00"}]}
        """, "eventLayers", 4));

      Assert.All(locations, l => Assert.Equal("esriLocatingOK", Status(l)));
      // The helper prints the point geometries followed by the station events that were used.
      string Located(JsonElement l) => string.Join(" ", l.GetProperty("geometries").EnumerateArray().Select(Point)) + " " +
        string.Join(" ", l.GetProperty("stationEvents").EnumerateArray().Select(e => e.ToString()));
      // 115+00 counts back from ST-2's back station 120+00 at M 2000; 205+00 ahead from its ahead station 200+00
      Assert.Equal("1500,0 {\"eventId\":\"ST-2\"}", Located(locations[0]));
      Assert.Equal("2500,0 {\"eventId\":\"ST-2\"}", Located(locations[1]));
      Assert.Equal("2000,500 {\"eventId\":\"ST-3\"}", Located(locations[2]));
      Assert.Equal("esriGeometryPolyline", locations[3].GetProperty("geometryType").GetString());
      // The station range from 105+00 to 205+00 runs from M 500 to 2500, from ST-1 into ST-2.
      Assert.Equal("500,0,500 1000,0,1000 2000,0,2000 2500,0,2500", Paths(locations[3].GetProperty("geometries")[0]));
      Assert.Equal("{\"fromEventId\":\"ST-1\",\"toEventId\":\"ST-2\"}", locations[3].GetProperty("stationEvents")[0].ToString());
    }

    [Theory]
    [InlineData("{\"station\":\"105+00\"}", "esriLocatingInvalidRouteId")]
    [InlineData("{\"routeId\":\"XX\",\"station\":\"105+00\"}", "esriLocatingCannotFindRoute")]
    [InlineData("{\"routeId\":\"R1\",\"station\":\"abc\"}", "esriLocatingInvalidMeasure")]
    [InlineData("{\"routeId\":\"R1\",\"station\":\"50+00\"}", "esriLocatingCannotFindLocation")]
    [InlineData("{\"routeId\":\"R1\",\"fromStation\":\"105+00\",\"toStation\":\"900+00\"}", "esriLocatingCannotFindLocation")]
    public void StationToGeometryReportsTheLocatingError(string location, string status)
    {
      using var sample = new SampleService();
      // The cases are: no routeId, an unknown route, an unreadable station, a station outside
      // every event, and a range whose end is out of reach.
      var result = Locations(sample.Post<StationToGeometryHandler>("{\"locations\":[" + location + "]}", "eventLayers", 4))[0];

      Assert.Equal(status, Status(result));
      Assert.Empty(result.GetProperty("geometries").EnumerateArray());
    }

    [Theory]
    [InlineData(99)]
    [InlineData(3)]
    public void StationJobsRefuseAnUnknownOrNonStationEventLayer(int layerId)
    {
      using var sample = new SampleService();
      // Layer 99 does not exist, and layer 3 is an event layer without stations, so each gives its
      // own message.
      string message = layerId == 99 ? string.Format(Resources.EventLayerIdNotFound, layerId) : Resources.EventLayerNotStationEvent;
      var toGeometry = sample.Post<StationToGeometryHandler>("{\"locations\":[{\"routeId\":\"R1\",\"station\":\"105+00\"}]}", "eventLayers", layerId);
      var toStation = sample.Post<GeometryToStationHandler>("{\"locations\":[{\"geometry\":{\"x\":500,\"y\":0}}]}", "eventLayers", layerId);

      // Both station jobs give the same error for the same layer.
      Assert.Equal(400, toGeometry.GetProperty("error").GetProperty("code").GetInt32());
      Assert.Equal(message, toGeometry.GetProperty("error").GetProperty("message").GetString());
      Assert.Equal(message, toStation.GetProperty("error").GetProperty("message").GetString());
    }
  }
}
