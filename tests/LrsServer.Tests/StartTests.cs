/*
 * Tests the server extension's startup and setup. Init fails here with the licence error, and
 * afterwards REST requests answer with that same error. The schema must name each resource and
 * operation, and the sample map must be split into the expected counts of each layer kind.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Server;
using ESRI.Solutions.LRSServer;
using Xunit;

namespace LrsServer.Tests
{
  public class StartTests
  {
    [Fact]
    public void InitRefusesWithoutLicenceAndRequestsAnswerTheLicenceError()
    {
      using var sample = new SampleService();
      var server = new LRSServer();
      // Init fails in this environment, and the exception message is the licence resource text.
      var ex = Assert.ThrowsAny<Exception>(() => server.Init(new ServerObjectHelperClass(sample.MapServer)));
      Assert.Equal(ESRI.Solutions.LRSServer.Properties.Resources.ServerExtensionLicenseNotAvailable, ex.Message);

      // After the failed Init, a request still gets a JSON answer: a 500 error that carries the
      // message Init threw.
      byte[] response = server.HandleRESTRequest("", "", "", "{}", "json", "", out _);
      using var json = JsonDocument.Parse(response);
      var error = json.RootElement.GetProperty("error");
      Assert.Equal(500, error.GetProperty("code").GetInt32());
      Assert.Equal(ex.Message, error.GetProperty("message").GetString());
    }

    [Fact]
    public void SchemaDescribesEveryResourceAndOperation()
    {
      string schema = new LRSServer().GetSchema();
      // Each name only has to appear somewhere in the schema text, in quotes. Where it sits is not
      // checked.
      foreach (string name in new[] { "layers", "networkLayers", "eventLayers", "redlineLayers", "centerlineLayers",
        "calibrationPointLayers", "intersectionLayers", "nonLRSLayers", "tables", "locks",
        "applyEdits", "createVersion", "deleteVersion", "reconcileVersion", "query", "acquire", "release",
        "geometryToMeasure", "measureToGeometry", "translate", "concurrencies", "queryAttributeSet", "checkEvents",
        "geometryToStation", "stationToGeometry" })
        Assert.Contains("\"" + name + "\"", schema);
    }

    [Fact]
    public void MapInfoFindsEachKindOfLayer()
    {
      using var sample = new SampleService();
      var map = sample.MapInfo;
      // The sample service holds two network layers, three event layers and one layer or table of
      // each other kind.
      Assert.Equal(2, map.NetworkLayers.Count);
      Assert.Equal(3, map.EventLayers.Count);
      Assert.Single(map.RedlineLayers);
      Assert.Single(map.CenterlineLayers);
      Assert.Single(map.CalibrationPointLayers);
      Assert.Single(map.IntersectionLayers);
      Assert.Single(map.NonLrsLayers);
      Assert.Single(map.Tables);
    }
  }
}
