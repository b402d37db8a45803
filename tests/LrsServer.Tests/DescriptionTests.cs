/*
 * Checks the description resources of the extension: the root, all layers, each layer collection,
 * single layers and the locks resource. Each test builds a SampleService and may change its
 * database with Sql or its map definition with Reopen. It then asks a handler for a resource by
 * collection name and layer id and reads the JSON answer. Layer ids run 0 to 10 across the
 * collections in a fixed order, networks 0-1 and events 2-4 and then one layer each up to the
 * Districts table at 10. An id from the wrong collection must give the LayerNotFound error. Most
 * assertions go through AssertValues, which compares dotted paths into the answer with expected
 * text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using ESRI.ArcGIS.Geodatabase;
using ESRI.Solutions.LRSServer;
using ESRI.Solutions.LRSServer.Handlers;
using ESRI.Solutions.LRSServer.Properties;
using Xunit;

namespace LrsServer.Tests
{
  public class DescriptionTests
  {
    /// <summary>
    /// The LRS id of the sample database, expected wherever a resource names its LRS.
    /// </summary>
    const string LrsId = "5b1f3c2a-7d4e-4f60-9a8b-1c2d3e4f5a6b";

    /// <summary>
    /// Maps each collection name of the REST path to a factory for its handler, so theories given a
    /// collection name get a new handler for each request.
    /// </summary>
    static readonly Dictionary<string, Func<ILrsRestHandler>> Handlers = new Dictionary<string, Func<ILrsRestHandler>>
    {
      ["networkLayers"] = () => new NetworkLayersHandler(), ["eventLayers"] = () => new EventLayersHandler(),
      ["redlineLayers"] = () => new RedlineLayersHandler(), ["centerlineLayers"] = () => new CenterlineLayersHandler(),
      ["calibrationPointLayers"] = () => new CalibrationPointLayersHandler(), ["intersectionLayers"] = () => new IntersectionLayersHandler(),
      ["nonLRSLayers"] = () => new NonLrsLayersHandler(), ["tables"] = () => new TablesHandler(),
    };

    [Fact]
    public void RootSummarizesLayersTablesAndTheLrsWithItsVersions()
    {
      using var sample = new SampleService();
      ((IVersionedWorkspace)new SqliteWorkspaceFactoryClass().OpenFromFile(sample.DatabasePath, 0)).DefaultVersion.CreateVersion("Edits");

      // The Edits version, created on the default version just before this request, must show up
      // in the LRS versions with DEFAULT as its parent.
      var root = sample.Get<RootResourceHandler>();

      Assert.Equal("", root.GetProperty("capabilities").GetString());
      Assert.Equal(new[] { 0, 1 }, Ids(root, "networkLayers"));
      Assert.Equal(new[] { 2, 3, 4 }, Ids(root, "eventLayers"));
      // Ids keep counting across the remaining collections, one layer each, in this collection
      // order.
      Assert.Equal(new[] { 5, 6, 7, 8, 9, 10 }, new[] { "redlineLayers", "centerlineLayers", "calibrationPointLayers",
        "intersectionLayers", "nonLRSLayers", "tables" }.SelectMany(name => Ids(root, name)));
      // eventLayers[1] is layer 3, the speed limit events.
      Assert.Equal("esriLRSLinearEventLayer", root.GetProperty("eventLayers")[1].GetProperty("type").GetString());
      Assert.Equal("Districts", root.GetProperty("tables")[0].GetProperty("name").GetString());
      var lrs = Assert.Single(root.GetProperty("lrs").EnumerateArray());
      Assert.Equal(LrsId, lrs.GetProperty("id").GetString());
      Assert.Equal("SampleLRS", lrs.GetProperty("name").GetString());
      Assert.Equal("Sample linear referencing system", lrs.GetProperty("description").GetString());
      // Keyed by name so that the Edits entry can be looked up; the key list also checks that no
      // other version is reported.
      var versions = lrs.GetProperty("versions").EnumerateArray().ToDictionary(v => v.GetProperty("name").GetString());
      Assert.Equal(new[] { "DEFAULT", "Edits" }, versions.Keys);
      Assert.Equal("DEFAULT", versions["Edits"].GetProperty("parentVersion").GetString());
      // The sample map has a redline layer (id 5), so the root leaves out redlineInfos.
      Assert.False(root.TryGetProperty("redlineInfos", out _));
    }

    [Fact]
    public void RootGivesRedlineInfosWhenTheMapHasNoRedlineLayer()
    {
      using var sample = new SampleService();
      // Removes the sixth entry of the map definition's layers, the redline layer with id 5.
      sample.Reopen(definition => definition["layers"].AsArray().RemoveAt(5));

      // With no redline layer in the map, the root describes the redline feature class through
      // redlineInfos instead.
      var root = sample.Get(new RootResourceHandler());

      Assert.Empty(root.GetProperty("redlineLayers").EnumerateArray());
      var info = Assert.Single(root.GetProperty("redlineInfos").EnumerateArray());
      AssertValues(info, "featureClassName=LRS_Redline", "isDataVersioned=true", "routeIdFieldName=RouteId", "fromMeasureFieldName=FromMeasure",
        "effectiveDateFieldName=EffectiveDate", "activityTypeFieldName=ActivityType", "networkFieldName=NetworkId", "lrs.id=" + LrsId,
        "fields.7.domain.name=dLRSNetworks");
    }

    [Fact]
    public void AllLayersDescribesEveryCollectionInDetail()
    {
      using var sample = new SampleService();
      // One request returns every collection with full layer descriptions, so paths such as
      // networkLayers.1.featureClassName reach detailed entries.
      var layers = sample.Get<AllLayersHandler>();

      Assert.Equal(new[] { 0, 1 }, Ids(layers, "networkLayers"));
      Assert.Equal(new[] { 2, 3, 4 }, Ids(layers, "eventLayers"));
      AssertValues(layers, "networkLayers.1.featureClassName=LRSN_CountyNetwork", "eventLayers.2.stationFieldName=AheadStation",
        "redlineLayers.0.id=5", "centerlineLayers.0.centerlineIdFieldName=RoadwayId", "calibrationPointLayers.0.measureFieldName=Measure",
        "intersectionLayers.0.intersectionIdFieldName=IntersectionId", "nonLRSLayers.0.featureClassName=Landmark",
        "tables.0.fields.1.name=DistrictId");
    }

    [Theory]
    [InlineData("networkLayers", 0, 1)]
    [InlineData("eventLayers", 2, 3, 4)]
    [InlineData("redlineLayers", 5)]
    [InlineData("centerlineLayers", 6)]
    [InlineData("calibrationPointLayers", 7)]
    [InlineData("intersectionLayers", 8)]
    [InlineData("nonLRSLayers", 9)]
    [InlineData("tables", 10)]
    public void BareCollectionDescribesEachOfItsLayers(string collection, params int[] ids)
    {
      using var sample = new SampleService();
      // With a collection name but no id, the handler describes every layer of that collection,
      // and each layer must list at least one field.
      var result = sample.Get(Handlers[collection](), collection);
      Assert.Equal(ids, Ids(result, collection));
      Assert.All(result.GetProperty(collection).EnumerateArray(), layer => Assert.NotEmpty(layer.GetProperty("fields").EnumerateArray()));
    }

    [Fact]
    public void NetworkLayerDescribesItsNetworkFieldsAndChildLayers()
    {
      using var sample = new SampleService();
      // Layer 0 is the engineering network, which has lines, dominance rules, intersections and
      // the event layers; layer 1, the county network, has none of these.
      var engineering = sample.Get<NetworkLayersHandler>("networkLayers", 0);
      var county = sample.Get<NetworkLayersHandler>("networkLayers", 1);

      // An empty expected value, as in temporalViewDate=, matches null or an empty string.
      AssertValues(engineering, "name=Engineering Network", "description=Routes of the engineering network", "type=esriLRSNetworkLayer",
        "lrsNetworkId=1", "datasetName=EngineeringNetwork", "featureClassName=LRSN_EngineeringNetwork", "unitsOfMeasure=esriMeters",
        "measurePrecision=3", "temporalViewDate=", "timeZoneOffset=0", "isDataVersioned=true", "versionName=DEFAULT",
        "dateFormat=esriLRSDateFormatStandard", "spatialReferenceInfo.wkid=3857", "spatialReferenceInfo.xyTolerance=0.001",
        "spatialReferenceInfo.mResolution=0.0001", "routeIdFields.0=RouteId", "compositeRouteIdFieldName=RouteId",
        "fromDateFieldName=FromDate", "toDateFieldName=ToDate", "routeNameFieldName=RouteName", "hasDominanceRules=true",
        "supportsLines=true", "lineIdFieldName=LineId", "lineNameFieldName=LineName", "lineOrderFieldName=LineOrder", "lrs.name=SampleLRS",
        "intersectionLayers.0.id=8", "fields.8.name=RouteType", "fields.8.domain.name=dRouteType", "fields.8.domain.codedValues.1.name=US Highway");
      Assert.Equal(new[] { 2, 3, 4 }, Ids(engineering, "eventLayers"));
      AssertValues(county, "lrsNetworkId=2", "datasetName=CountyNetwork", "supportsLines=false", "hasDominanceRules=false");
      // Without lines, the county network leaves lineIdFieldName out altogether rather than giving
      // it as null.
      Assert.False(county.TryGetProperty("lineIdFieldName", out _));
      Assert.Empty(county.GetProperty("eventLayers").EnumerateArray());
    }

    [Fact]
    public void EventLayerDescribesItsEventTableStationsAndSubtypes()
    {
      using var sample = new SampleService();
      // Layers 2, 3 and 4 are the crash point events, the speed limit linear events and the
      // station events.
      var crashes = sample.Get<EventLayersHandler>("eventLayers", 2);
      var speedLimits = sample.Get<EventLayersHandler>("eventLayers", 3);
      var stations = sample.Get<EventLayersHandler>("eventLayers", 4);

      // A point event has a single measure field, given as fromMeasureFieldName, with
      // toMeasureFieldName null. subtypes.2.code matches defaultSubtypeCode 3, and a default value
      // that a subtype does not set, such as LocError, is null.
      AssertValues(crashes, "type=esriLRSPointEventLayer", "lrsNetworkId=1", "datasetName=Crashes", "featureClassName=LRSE_Crash",
        "unitsOfMeasure=esriMeters", "eventIdFieldName=EventId", "routeIdFieldName=RouteId", "fromMeasureFieldName=Measure",
        "toMeasureFieldName=", "locErrorFieldName=LocError", "isStationEvent=false", "parentNetwork.id=0", "spatialReferenceInfo.wkid=3857",
        "subtypeFieldName=Severity", "defaultSubtypeCode=3", "subtypes.0.name=Fatal", "subtypes.2.code=3",
        "subtypes.1.defaultValues.Severity=2", "subtypes.1.defaultValues.LocError=");
      AssertValues(speedLimits, "type=esriLRSLinearEventLayer", "fromMeasureFieldName=FromMeasure", "toMeasureFieldName=ToMeasure");
      // Speed limits have no subtype field, so the subtypes member is left out.
      Assert.False(speedLimits.TryGetProperty("subtypes", out _));
      AssertValues(stations, "isStationEvent=true", "stationUnits=esriMeters", "stationFieldName=AheadStation",
        "backStationFieldName=BackStation", "stationMeasureDirectionFieldName=StationDirection", "stationMeasureDecreaseValues.0=D");
    }

    [Theory]
    [InlineData("redlineLayers", 5, "type=esriLRSRedlineLayer", "featureClassName=LRS_Redline", "routeNameFieldName=RouteName",
      "toMeasureFieldName=ToMeasure", "effectiveDateFieldName=EffectiveDate", "networkFieldName=NetworkId", "fields.6.domain.name=dActivityType")]
    [InlineData("centerlineLayers", 6, "type=esriLRSCenterlineLayer", "centerlineIdFieldName=RoadwayId", "roadwayIdFieldName=RoadwayId",
      "isDataVersioned=true", "lrs.id=" + LrsId)]
    [InlineData("calibrationPointLayers", 7, "routeIdFieldName=RouteId", "networkFieldName=NetworkId", "fromDateFieldName=FromDate",
      "toDateFieldName=ToDate", "measureFieldName=Measure", "fields.1.domain.codedValues.1.name=CountyNetwork")]
    [InlineData("intersectionLayers", 8, "datasetName=Intersections", "featureClassName=LRSI_Intersection", "intersectionNameFieldName=IntersectionName",
      "parentNetworkDescriptionFieldName=RouteName", "measureFieldName=Measure", "parentNetwork.name=Engineering Network",
      "intersectingLayers.0.featureClassName=LRSN_EngineeringNetwork", "intersectingLayers.0.nameSeparator= & ")]
    [InlineData("nonLRSLayers", 9, "type=esriNonLRSLayer", "description=Not part of the LRS", "featureClassName=Landmark",
      "isDataVersioned=false", "versionName=", "fields.1.name=Name")]
    [InlineData("tables", 10, "name=Districts", "isDataVersioned=false", "dateFormat=esriLRSDateFormatStandard",
      "fields.0.type=esriFieldTypeOID", "fields.2.type=esriFieldTypeString")]
    public void LayerOfEachKindDescribesItsFields(string collection, int id, params string[] expected)
    {
      using var sample = new SampleService();
      // The id is checked on its own first, so a layer from the wrong collection fails on the id
      // before the other values.
      var layer = sample.Get(Handlers[collection](), collection, id);
      AssertValues(layer, "id=" + id);
      // The expected pairs reach into domains too, such as the coded values of the calibration
      // points' field 1, which name the networks.
      AssertValues(layer, expected);
    }

    [Theory]
    [InlineData("networkLayers", 2)]
    [InlineData("eventLayers", 0)]
    [InlineData("redlineLayers", 6)]
    [InlineData("centerlineLayers", 5)]
    [InlineData("calibrationPointLayers", 8)]
    [InlineData("intersectionLayers", 7)]
    [InlineData("nonLRSLayers", 10)]
    [InlineData("tables", 9)]
    [InlineData("tables", 42)]
    public void IdThatIsNoLayerOfTheCollectionAnswersLayerNotFound(string collection, int id)
    {
      using var sample = new SampleService();
      // Each id belongs to another collection, except 42, which is no layer at all; both kinds
      // must answer LayerNotFound.
      AssertLayerNotFound(sample.Get(Handlers[collection](), collection, id));
    }

    [Theory]
    [InlineData("networkLayers", 0, "FromDate <= date'2015-06-26 21:08:25' AND (ToDate IS NULL OR ToDate > date'2015-06-26 21:08:25')", "2015-06-26 21:08:25")]
    [InlineData("networkLayers", 1, "(FromDate <= CURRENT_TIMESTAMP OR FromDate IS NULL) AND (ToDate > CURRENT_TIMESTAMP OR ToDate IS NULL)", "now")]
    [InlineData("networkLayers", 0, "RouteId LIKE 'R%'", null)]
    [InlineData("eventLayers", 3, "FromDate <= date'2012-03-04' AND (ToDate IS NULL OR ToDate > date'2012-03-04')", "2012-03-04 00:00:00")]
    [InlineData("eventLayers", 2, "FromDate <= current_timestamp", "now")]
    public void DefinitionExpressionSetsTheTemporalViewDate(string collection, int id, string expression, string expected)
    {
      using var sample = new SampleService();
      // The test relies on layer ids matching positions in the definition's layers array, so this
      // sets the expression of the requested layer before the service is reopened.
      sample.Reopen(definition => definition["layers"][id]["definitionExpression"] = expression);

      var viewDate = sample.Get(Handlers[collection](), collection, id).GetProperty("temporalViewDate");

      // There are three outcomes: null when the expression has no date condition, "now" when it
      // compares with CURRENT_TIMESTAMP in any letter case, and otherwise the literal date. The
      // literal is read as UTC, so date'2012-03-04' is expected as midnight UTC of that day in
      // epoch milliseconds.
      if (expected == null) Assert.Equal(JsonValueKind.Null, viewDate.ValueKind);
      else if (expected == "now") Assert.Equal("now", viewDate.GetString());
      else Assert.Equal(new DateTimeOffset(DateTime.Parse(expected, CultureInfo.InvariantCulture), TimeSpan.Zero).ToUnixTimeMilliseconds(), viewDate.GetInt64());
    }

    [Theory]
    [InlineData("LRSN_CountyNetwork", "esriGeometryPoint", "networkLayers", 1)]
    [InlineData("LRSE_Crash", "esriGeometryPolygon", "eventLayers", 2)]
    [InlineData("LRS_Centerline", "esriGeometryPoint", "centerlineLayers", 6)]
    [InlineData("LRS_CalibrationPoint", "esriGeometryPolyline", "calibrationPointLayers", 7)]
    [InlineData("LRSI_Intersection", "esriGeometryPolyline", "intersectionLayers", 8)]
    public void LayerOfAnotherShapeIsNotTakenForAnLrsLayer(string featureClass, string shapeType, string collection, int id)
    {
      using var sample = new SampleService();
      // Gives the feature class a shape type its kind of layer cannot have, such as points for a
      // network or polygons for point events.
      sample.Sql("UPDATE GDB_Catalog SET ShapeType = '" + shapeType + "' WHERE TableName = '" + featureClass + "'");
      // The service is reopened so that the layers are classified again from the changed catalog.
      sample.Reopen();

      AssertLayerNotFound(sample.Get(Handlers[collection](), collection, id));
      // The layer joins the non-LRS layers next to layer 9. The ids are sorted because every
      // tested id is below 9.
      Assert.Equal(new[] { id, 9 }, Ids(sample.Get(new NonLrsLayersHandler(), "nonLRSLayers"), "nonLRSLayers").OrderBy(i => i));
    }

    [Fact]
    public void LocksDescribeConflictPreventionAndTheLockTable()
    {
      using var sample = new SampleService();
      // The locks resource lists the one LRS with its conflict prevention settings and the lock
      // table's field names.
      var lrs = Assert.Single(sample.Get<LocksHandler>().GetProperty("lrs").EnumerateArray());
      AssertValues(lrs, "id=" + LrsId, "name=SampleLRS", "conflictPreventionEnabled=true", "allowLockTransfer=true", "lockRootVersion=DEFAULT",
        "lockTableFields.objectIdFieldName=ObjectId", "lockTableFields.networkIdFieldName=NetworkId", "lockTableFields.routeIdFieldName=RouteId",
        "lockTableFields.lockUserFieldName=LockUser", "lockTableFields.lockVersionFieldName=LockVersion",
        "lockTableFields.lockDateFieldName=LockDateTime", "lockTableFields.eventFeatureClassFieldName=EventFeatureClass");
    }

    [Fact]
    public void LocksReadTheLrsAndTheLockTableAsTheyAreAtRequestTime()
    {
      using var sample = new SampleService();
      // Edits the LRS metadata JSON in place, turning both flags off and renaming the default
      // version. It also rebuilds Lrs_Locks with upper-case column names, and the service is not
      // reopened afterwards.
      sample.Sql("UPDATE Lrs_Metadata SET Description = replace(replace(replace(Description, '\"conflictPreventionEnabled\": true', '\"conflictPreventionEnabled\": false'), " +
        "'\"allowLockTransfer\": true', '\"allowLockTransfer\": false'), '\"defaultVersionName\": \"DEFAULT\"', '\"defaultVersionName\": \"LockRoot\"'); " +
        "DROP TABLE Lrs_Locks; CREATE TABLE Lrs_Locks (OBJECTID INTEGER PRIMARY KEY, NETWORKID INTEGER, ROUTEID TEXT, LOCKUSER TEXT, " +
        "LOCKVERSION TEXT, LOCKDATETIME DATETIME, EVENTFEATURECLASS TEXT)");

      var lrs = sample.Get<LocksHandler>().GetProperty("lrs")[0];

      // The metadata's defaultVersionName is reported as lockRootVersion, and the field names come
      // back in the new table's upper case.
      AssertValues(lrs, "conflictPreventionEnabled=false", "allowLockTransfer=false", "lockRootVersion=LockRoot",
        "lockTableFields.objectIdFieldName=OBJECTID", "lockTableFields.routeIdFieldName=ROUTEID", "lockTableFields.lockDateFieldName=LOCKDATETIME");
    }

    static int[] Ids(JsonElement result, string collection)
    {
      // Ids of a collection in the order the response lists them; callers compare the array
      // exactly, so order matters.
      return result.GetProperty(collection).EnumerateArray().Select(layer => layer.GetProperty("id").GetInt32()).ToArray();
    }

    static void AssertLayerNotFound(JsonElement result)
    {
      // A missing layer is answered with an error member, code 400 and the LayerNotFound resource
      // text.
      var error = result.GetProperty("error");
      Assert.Equal(400, error.GetProperty("code").GetInt32());
      Assert.Equal(Resources.LayerNotFound, error.GetProperty("message").GetString());
    }

    /// <summary>Each "path=value": a dotted path of keys and array indexes; an empty value is null.</summary>
    static void AssertValues(JsonElement json, params string[] expected)
    {
      foreach (string item in expected)
      {
        // Splits at the first '=', so an expected value may itself contain '=' or spaces, as in
        // "nameSeparator= & ".
        int equals = item.IndexOf('=');
        JsonElement value = json;
        foreach (string key in item.Substring(0, equals).Split('.'))
          value = value.ValueKind == JsonValueKind.Array ? value[int.Parse(key)] : value.GetProperty(key);
        // Strings compare by their text and every other kind by its raw JSON, so numbers and
        // booleans are written as in JSON (1, true); null compares as empty.
        string text = value.ValueKind switch
        {
          JsonValueKind.Null => "",
          JsonValueKind.String => value.GetString(),
          _ => value.GetRawText(),
        };
        // On failure the message gives the expected pair and the text actually found.
        Assert.True(item.Substring(equals + 1) == text, item + " but was " + text);
      }
    }
  }
}
