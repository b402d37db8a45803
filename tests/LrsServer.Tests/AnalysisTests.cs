/*
 * Exercises the analysis handlers (attribute sets, event checks and concurrencies). Each test
 * builds a new SampleService, may change its database with Sql, posts a JSON request to a handler
 * for a network layer and asserts on the parsed JSON answer. The sample routes make measures easy
 * to trace: R1 runs along the x axis with each measure equal to its x, while R2's measure m lies
 * at x = m + 500 where the tests touch it. Summary and Concurrencies flatten a response into
 * strings, so one equality checks both the values and their order.
 */
using System.Linq;
using System.Text.Json;
using ESRI.Solutions.LRSServer.Handlers;
using ESRI.Solutions.LRSServer.Properties;
using Xunit;

namespace LrsServer.Tests
{
  public class AnalysisTests
  {
    /// <summary>
    /// A JSON member, not a whole object: it is appended after a comma to each attribute set
    /// request and asks for layer 3's SpeedLimit field, which the section strings read back.
    /// </summary>
    const string SpeedLimits = "\"attributeSet\":[{\"layerId\":3,\"fields\":[\"SpeedLimit\"]}]";

    // "type layerId routeId [eventId] from-to" of each checkEvents result, in order
    static string Summary(JsonElement response)
    {
      // A result without an eventId gives "Gap 3 R1 800-1000", and one with an eventId gives
      // "MeasureNotOnRoute 2 R1 CR-3 3500-3500". Results are joined with "; ", so no results give
      // an empty string.
      return string.Join("; ", response.GetProperty("results").EnumerateArray().Select(r =>
        $"{r.GetProperty("type").GetString()} {r.GetProperty("layerId").GetInt32()} {r.GetProperty("routeId").GetString()} " +
        (r.TryGetProperty("eventId", out var id) ? id.GetString() + " " : "") +
        $"{r.GetProperty("fromMeasure").GetDouble()}-{r.GetProperty("toMeasure").GetDouble()}"));
    }

    // "routeId from-to [dominant|error] sectionId" of each concurrency
    static string[] Concurrencies(JsonElement response)
    {
      // Reads only the first location's concurrencies. A dominant route gets "dominant " and a
      // route with a dominance error gets the error text, so "R2 1500-2000 Tie 2" is a tie in
      // section 2.
      return response.GetProperty("locations")[0].GetProperty("concurrencies").EnumerateArray().Select(c =>
        $"{c.GetProperty("routeId").GetString()} {c.GetProperty("fromMeasure").GetDouble()}-{c.GetProperty("toMeasure").GetDouble()} " +
        (c.GetProperty("isDominant").GetBoolean() ? "dominant " : "") +
        (c.TryGetProperty("dominanceError", out var error) ? error.GetString() + " " : "") +
        c.GetProperty("sectionId").GetInt32()).ToArray();
    }

    [Fact]
    public void QueryAttributeSetSplitsTheRouteAtEveryEventBoundary()
    {
      using var sample = new SampleService();
      // outSR asks for wkid 3857, which the response must echo in spatialReference.
      var response = sample.Post<QueryAttributeSetHandler>(
        "{\"locations\":[{\"routeId\":\"R1\",\"fromMeasure\":0,\"toMeasure\":3000}],\"outSR\":{\"wkid\":3857}," + SpeedLimits + "}",
        "networkLayers", 0);

      Assert.Equal("esriGeometryPolyline", response.GetProperty("geometryType").GetString());
      Assert.Equal(3857, response.GetProperty("spatialReference").GetProperty("wkid").GetInt32());
      // Interpolating the SpeedLimit JsonElement gives its raw number, or an empty string when it
      // is null. That is why the 800-1000 section, which has no speed limit event, ends in a bare
      // space.
      var sections = response.GetProperty("features").EnumerateArray().Select(f => f.GetProperty("attributes")).Select(a =>
        $"{a.GetProperty("route_id").GetString()} {a.GetProperty("from_measure").GetDouble()}-{a.GetProperty("to_measure").GetDouble()} {a.GetProperty("SpeedLimit")}");
      // The route is cut at every event boundary even where the value stays the same: 1800-2000
      // and 2000-3000 both read 70.
      Assert.Equal(new[] { "R1 0-800 55", "R1 800-1000 ", "R1 1000-1800 65", "R1 1800-2000 70", "R1 2000-3000 70" }, sections);
      // features[2] is the 1000-1800 section; its path runs along the x axis with M equal to x, so
      // each vertex is [measure, 0, measure].
      Assert.Equal("[[[1000,0,1000],[1800,0,1800]]]", response.GetProperty("features")[2].GetProperty("geometry").GetProperty("paths").GetRawText());
    }

    [Fact]
    public void QueryAttributeSetAtPointLocationsGivesTheEventThereAndThePoint()
    {
      using var sample = new SampleService();
      // Locations with a single measure, not a range, make the answer a point layer.
      var response = sample.Post<QueryAttributeSetHandler>(
        "{\"locations\":[{\"routeId\":\"R1\",\"measure\":500},{\"routeId\":\"R2\",\"measure\":1000}]," + SpeedLimits + "}", "networkLayers", 0);

      Assert.Equal("esriGeometryPoint", response.GetProperty("geometryType").GetString());
      var points = response.GetProperty("features").EnumerateArray().Select(f =>
        $"{f.GetProperty("attributes").GetProperty("route_id").GetString()}@{f.GetProperty("attributes").GetProperty("measure").GetDouble()} " +
        $"{f.GetProperty("attributes").GetProperty("SpeedLimit")} ({f.GetProperty("geometry").GetProperty("x").GetDouble()},{f.GetProperty("geometry").GetProperty("y").GetDouble()})");
      // R1's measure 500 lies at x 500, while R2's measure 1000 lies at x 1500. R2's measures run
      // 500 behind x, the same offset that makes R2 500-1500 share R1 1000-2000 in the concurrency
      // tests.
      Assert.Equal(new[] { "R1@500 55 (500,0)", "R2@1000 45 (1500,0)" }, points);
    }

    [Fact]
    public void QueryAttributeSetOnAnotherNetworkTakesTheEventsAtTheTranslatedLocations()
    {
      using var sample = new SampleService();
      // The last argument picks network layer 1, so C1 and C2 are routes of that network. The
      // speed limits still come from event layer 3, whose events are expected at the engineering
      // network locations these measures translate to.
      var response = sample.Post<QueryAttributeSetHandler>(
        "{\"locations\":[{\"routeId\":\"C1\",\"measure\":6500},{\"routeId\":\"C2\",\"measure\":200}]," + SpeedLimits + "}", "networkLayers", 1);

      var speedLimits = response.GetProperty("features").EnumerateArray().Select(f =>
        f.GetProperty("attributes").GetProperty("route_id").GetString() + " " + f.GetProperty("attributes").GetProperty("SpeedLimit"));
      Assert.Equal(new[] { "C1 65", "C2 70" }, speedLimits);
    }

    [Theory]
    [InlineData("", 55)]                                   // today: the 45 slice of SL-1 retired on 2015-01-01
    [InlineData(",\"temporalViewDate\":1275350400000", 45)] // 2010-06-01: the 55 slice does not exist yet
    public void QueryAttributeSetTakesTheEventsOfTheTemporalViewDate(string viewDate, int speedLimit)
    {
      using var sample = new SampleService();
      // With an empty viewDate the request has no temporalViewDate member; adding that member is
      // the only difference between the two cases.
      var response = sample.Post<QueryAttributeSetHandler>(
        "{\"locations\":[{\"routeId\":\"R1\",\"fromMeasure\":0,\"toMeasure\":800}]" + viewDate + "," + SpeedLimits + "}", "networkLayers", 0);

      // Assert.Single also checks that 0-800 comes back as one section at either date.
      var section = Assert.Single(response.GetProperty("features").EnumerateArray()).GetProperty("attributes");
      Assert.Equal(speedLimit, section.GetProperty("SpeedLimit").GetInt32());
    }

    [Fact]
    public void CheckEventsFindsGapsOverlapsAndMeasuresNotOnRoute()
    {
      using var sample = new SampleService();
      // eventLayerIds lists layer 3 before layer 2, and the expected summary keeps that order
      // within R1: layer 3's overlap and gap come before layer 2's crash CR-3.
      var response = sample.Post<CheckEventsHandler>("{\"checkGaps\":true,\"checkOverlaps\":true,\"checkMeasuresNotOnRoute\":true," +
        "\"eventLayerIds\":[3,2],\"routeIds\":[\"R1\",\"R2\"]}", "networkLayers", 0);

      // CR-3 is a point event, so its from and to measures are both 3500.
      Assert.Equal("Overlap 3 R1 1800-2000; Gap 3 R1 800-1000; MeasureNotOnRoute 2 R1 CR-3 3500-3500; " +
        "MeasureNotOnRoute 3 R2 SL-5 2000-3000; Gap 3 R2 1500-2000", Summary(response));
      // results[1] is R1's gap; its geometry is the route path between the gap's measures, with M
      // equal to x.
      Assert.Equal("[[[800,0,800],[1000,0,1000]]]", response.GetProperty("results")[1].GetProperty("geometry").GetProperty("paths").GetRawText());
      // results[3] is SL-5's MeasureNotOnRoute result, given as points rather than a path. Its one
      // point carries M 2500, inside the event's 2000-3000 range, at x 2000 and y 1000.
      Assert.Equal("[[2000,1000,2500]]", response.GetProperty("results")[3].GetProperty("geometry").GetProperty("points").GetRawText());
    }

    [Theory]
    [InlineData("\"tolerance\":300", "")]                                       // the 200 long gap and overlap are within tolerance
    [InlineData("\"fromMeasure\":0,\"toMeasure\":900", "Gap 3 R1 800-900")]     // clipped to the measure range
    public void CheckEventsKeepsWithinToleranceAndMeasureRangeWithoutGeometry(string option, string expected)
    {
      using var sample = new SampleService();
      // returnGeometry false is part of both cases, so every result must come without a geometry
      // member, whatever the option.
      var response = sample.Post<CheckEventsHandler>("{\"checkGaps\":true,\"checkOverlaps\":true,\"eventLayerIds\":[3],\"routeIds\":[\"R1\"]," +
        "\"returnGeometry\":false," + option + "}", "networkLayers", 0);

      // With tolerance 300 both 200-long findings (gap 800-1000, overlap 1800-2000) drop out. With
      // the range 0-900 the gap is cut to 800-900, and the overlap, which lies wholly beyond 900,
      // is gone.
      Assert.Equal(expected, Summary(response));
      Assert.All(response.GetProperty("results").EnumerateArray(), r => Assert.False(r.TryGetProperty("geometry", out _)));
    }

    [Theory]
    [InlineData("\"lineIds\":[\"L1\"]", "Overlap 3 R1 1800-2000; Gap 3 R1 800-1000")]
    [InlineData("\"locations\":[{\"routeId\":\"R3\",\"toRouteId\":\"R1\",\"fromMeasure\":3500,\"toMeasure\":1900}]", "Overlap 3 R1 1900-2000")]
    public void CheckEventsTakesTheRoutesOfLines(string locations, string expected)
    {
      using var sample = new SampleService();
      // Moving SL-6 to start at 3200 opens a gap 3000-3200 on R3, which both cases must report
      // after R1's results.
      sample.Sql("UPDATE LRSE_SpeedLimit SET FromMeasure = 3200 WHERE EventId = 'SL-6'");
      var response = sample.Post<CheckEventsHandler>("{\"checkGaps\":true,\"checkOverlaps\":true,\"eventLayerIds\":[3]," + locations + "}", "networkLayers", 0);

      // In the second case the location runs from R3 at 3500 to R1 at 1900. The results cover R1
      // from 1900 on (overlap cut to 1900-2000, gap 800-1000 gone) and R3 up to 3500.
      Assert.Equal(expected + "; Gap 3 R3 3000-3200", Summary(response));
    }

    [Theory]
    [InlineData(800, 1000)]            // exactly touching SL-1 and SL-2
    [InlineData(800.0005, 999.9995)]   // within the M tolerance (0.001) of both
    public void CheckEventsSeesNoGapBetweenTouchingEvents(double from, double to)
    {
      using var sample = new SampleService();
      // SL-7 fills R1's gap 800-1000. In the second case each end is 0.0005 from its neighbour,
      // below the 0.001 M tolerance, so no gap may be reported there.
      sample.Sql($"INSERT INTO LRSE_SpeedLimit (EventId, RouteId, FromMeasure, ToMeasure, FromDate, SpeedLimit) VALUES ('SL-7', 'R1', {from}, {to}, '2000-01-01 00:00:00', 60)");
      var response = sample.Post<CheckEventsHandler>("{\"checkGaps\":true,\"checkOverlaps\":true,\"eventLayerIds\":[3],\"routeIds\":[\"R1\"]}", "networkLayers", 0);

      // Only the existing overlap is left: touching SL-1 and SL-2 must give neither a gap nor an
      // overlap.
      Assert.Equal("Overlap 3 R1 1800-2000", Summary(response));
    }

    [Theory]
    [InlineData("\"eventLayerIds\":[3],\"routeIds\":[\"R1\"]", nameof(Resources.CheckEventsParams_SpecifyAtLeastOneCheck))]
    [InlineData("\"eventLayerIds\":[3],\"checkGaps\":true", nameof(Resources.CheckEventsParams_SpecifyAtLeastOneLocation))]
    public void CheckEventsWithoutACheckOrALocationAnswersItsParameterError(string input, string resource)
    {
      using var sample = new SampleService();
      // A parameter error comes back as the answer's error member, with no exception.
      var error = sample.Post<CheckEventsHandler>("{" + input + "}", "networkLayers", 0).GetProperty("error");

      Assert.Equal(400, error.GetProperty("code").GetInt32());
      // The resource message is formatted with the three location parameter names in this order:
      // locations, routeIds, lineIds.
      Assert.Equal(string.Format(Resources.ResourceManager.GetString(resource), "locations", "routeIds", "lineIds"), error.GetProperty("message").GetString());
    }

    [Fact]
    public void ConcurrenciesFindTheSharedSectionAndItsDominantRoute()
    {
      using var sample = new SampleService();
      // A location with only a routeId covers the whole of R1.
      var response = sample.Post<ConcurrenciesHandler>("{\"locations\":[{\"routeId\":\"R1\"}]}", "networkLayers", 0);

      // R1 (RouteType 1, Interstate) outranks R2 (RouteType 2) by the route priority rule
      Assert.Equal(new[] { "R1 1000-2000 dominant 1", "R2 500-1500 1" }, Concurrencies(response));
      // R1 1000-2000 and R2 500-1500 are the same ground, because R2's measures run 500 behind x;
      // both belong to section 1.
      var concurrency = response.GetProperty("locations")[0].GetProperty("concurrencies")[0];
      // fromDate is the route's start in epoch milliseconds; a null toDate marks a route still in
      // force.
      Assert.Equal(946684800000, concurrency.GetProperty("fromDate").GetInt64());
      Assert.Equal(JsonValueKind.Null, concurrency.GetProperty("toDate").ValueKind);
    }

    [Fact]
    public void ConcurrenciesTellATieOfEqualPriorityAndKeepToTheDateRange()
    {
      using var sample = new SampleService();
      // R5, a US Highway like R2, from 2005 on R2's section 1500-2000
      sample.Sql("INSERT INTO LRSN_EngineeringNetwork VALUES (5, 'R5', 'US-90 Spur', '2005-01-01 00:00:00', NULL, 'L4', 'Spur', 1, 2, " +
        "'{\"hasM\":true,\"paths\":[[[2000,0,0],[2000,500,500]]]}')");

      // R5 lies on x 2000 from y 0 to 500 with M 0-500, the ground of R2's 1500-2000. With equal
      // route types neither route wins, so both carry the Tie error in section 2, while section 1
      // with R1 stays as before.
      Assert.Equal(new[] { "R2 500-1500 1", "R1 1000-2000 dominant 1", "R2 1500-2000 Tie 2", "R5 0-500 Tie 2" },
        Concurrencies(sample.Post<ConcurrenciesHandler>("{\"locations\":[{\"routeId\":\"R2\"}]}", "networkLayers", 0)));
      // up to 2004-01-01, before R5
      Assert.Equal(new[] { "R2 500-1500 1", "R1 1000-2000 dominant 1" },
        Concurrencies(sample.Post<ConcurrenciesHandler>("{\"locations\":[{\"routeId\":\"R2\"}],\"fromDate\":946684800000,\"toDate\":1072915200000}", "networkLayers", 0)));
    }
  }
}
