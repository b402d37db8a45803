using System;
using System.Collections.Specialized;
using System.IO;
using System.Text.Json;
using JsonNode = System.Text.Json.Nodes.JsonNode;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.SOESupport;
using ESRI.Solutions.LRSServer;
using ESRI.Solutions.LRSServer.Model;
using Microsoft.Data.Sqlite;

namespace LrsServer.Tests
{
  /// <summary>
  /// The map service over a fresh copy of the sample LRS, as the host builds it, with the MapInfo that
  /// LRSServer.Init builds. Calls a registered handler with a context filled as LRSServer.CreateContext fills it.
  /// </summary>
  internal sealed class SampleService : IDisposable
  {
    static readonly string DataFolder = Path.Combine(AppContext.BaseDirectory, "data");
    /// <summary>
    /// Each instance has its own folder, so tests run in parallel never share a database file.
    /// </summary>
    readonly string _folder = Path.Combine(Path.GetTempPath(), "lrs-test-" + Guid.NewGuid().ToString("N"));

    public IMapServer3 MapServer { get; private set; }
    public MapInfo MapInfo { get; private set; }
    public string DatabasePath { get; }

    public SampleService()
    {
      Directory.CreateDirectory(_folder);
      DatabasePath = Path.Combine(_folder, "sample.sqlite");
      // The whole script runs through one command. Microsoft.Data.Sqlite executes each statement
      // in the text in turn.
      Sql(File.ReadAllText(Path.Combine(DataFolder, "sample.sql")));
      Reopen();
    }

    /// <summary>Builds the map service and its MapInfo again over the copy as it is now, the service definition changed by <paramref name="editDefinition"/>.</summary>
    public void Reopen(Action<JsonNode> editDefinition = null)
    {
      // The definition is read fresh from the data folder each time, so edits from an earlier
      // Reopen never pile up.
      JsonNode definition = JsonNode.Parse(File.ReadAllText(Path.Combine(DataFolder, "service.json")));
      editDefinition?.Invoke(definition);
      string path = Path.Combine(_folder, "service.json");
      File.WriteAllText(path, definition.ToJsonString());
      IWorkspace workspace = new SqliteWorkspaceFactoryClass().OpenFromFile(DatabasePath, 0);
      MapServer = new MapServerClass(path, workspace);
      MapInfo = MapInfo.Build(MapServer, new ServerLogger());
    }

    /// <summary>Runs SQL on the sample database directly, to arrange or read back data.</summary>
    public object Sql(string sql)
    {
      // With pooling off, the file is closed once the call ends, which Dispose relies on to delete
      // the folder.
      using var connection = new SqliteConnection("Data Source=" + DatabasePath + ";Pooling=False");
      connection.Open();
      using var command = connection.CreateCommand();
      command.CommandText = sql;
      // This returns the first column of the first row, null when no row is returned, or DBNull
      // for a NULL value.
      return command.ExecuteScalar();
    }

    /// <summary>A resource request: "collection/{id}" binds the variable collection + "ID".</summary>
    public JsonElement Get<T>(string collection = null, int? id = null) where T : ILrsRestHandler, new()
    {
      return Get(new T(), collection, id);
    }

    public JsonElement Get(ILrsRestHandler handler, string collection = null, int? id = null)
    {
      return Call(handler, collection, id, null);
    }

    /// <summary>An operation request with its JSON input.</summary>
    public JsonElement Post<T>(string input, string collection = null, int? id = null) where T : ILrsRestHandler, new()
    {
      return Call(new T(), collection, id, input);
    }

    JsonElement Call(ILrsRestHandler handler, string collection, int? id, string input)
    {
      var boundVariables = new NameValueCollection();
      // The variable is bound only when both parts are given. ("networkLayers", 0) binds
      // networkLayersID = "0".
      if (collection != null && id != null)
        boundVariables[collection + "ID"] = id.Value.ToString();
      var context = new LrsRestContext
      {
        BoundVariables = boundVariables,
        OperationInput = input == null ? null : new JsonObject(input),
        OutputFormat = "json",
        RequestProperties = "",
        ResponseProperties = null,
        Capabilities = "",
        MapServer = MapServer,
        MapInfo = MapInfo,
      };
      object response;
      try
      {
        response = handler.HandleRequest(context);
      }
      catch (RestException ex)
      {
        // A RestException becomes its error response, so tests read "error" instead of catching
        // it. Any other exception fails the test.
        response = ex.ErrorResponse;
      }
      using var document = JsonDocument.Parse(JsonUtil.EncodeResponse(response));
      // The clone outlives the document, which is disposed on return.
      return document.RootElement.Clone();
    }

    public void Dispose()
    {
      SqliteConnection.ClearAllPools();
      // A folder that cannot be deleted is left behind rather than failing the test.
      try { Directory.Delete(_folder, true); } catch (IOException) { }
    }
  }
}
