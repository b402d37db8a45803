// The host's part: opens the sample workspace (made from data/sample.sql when absent), builds the map service
// over it, starts the LRS server extension, then prints its schema or its answer to one REST request; it exits with 1
// when the extension failed to start.
using System;
using System.IO;
using System.Text;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Server;
using ESRI.Solutions.LRSServer;
using Microsoft.Data.Sqlite;

if (args.Length == 0)
{
  Console.Error.WriteLine("usage: LrsServerHost schema | <resource> [<operation> [<json input>]]");
  return 2;
}

string data = Path.Combine(AppContext.BaseDirectory, "data");
string path = Path.Combine(data, "sample.sqlite");
if (!File.Exists(path))
{
  // Built under a temporary name and then renamed, so an interrupted build never leaves a partial
  // sample.sqlite that later runs would open.
  string temp = path + ".tmp";
  File.Delete(temp);
  // Without pooling, disposing the connection releases the file, so the move below can succeed.
  using (var connection = new SqliteConnection("Data Source=" + temp + ";Pooling=False"))
  {
    connection.Open();
    using var command = connection.CreateCommand();
    command.CommandText = File.ReadAllText(Path.Combine(data, "sample.sql"));
    command.ExecuteNonQuery();
  }
  File.Move(temp, path);
}

IWorkspace workspace = new SqliteWorkspaceFactoryClass().OpenFromFile(path, 0);
var mapServer = new MapServerClass(Path.Combine(data, "service.json"), workspace);
var server = new LRSServer();
int exitCode = 0;
try
{
  server.Init(new ServerObjectHelperClass(mapServer));
}
catch (Exception e)
{
  Console.Error.WriteLine(e.Message);
  exitCode = 1;
}

// The schema or request still runs after a failed Init; the failure only shows in the exit code.
if (args[0] == "schema")
{
  Console.WriteLine(server.GetSchema());
}
else
{
  string operation = args.Length > 1 ? args[1] : "";
  string input = args.Length > 2 ? args[2] : null;
  // A request without JSON input is sent as an empty object.
  byte[] response = server.HandleRESTRequest("", args[0], operation, input ?? "{}", "json", "", out _);
  Console.WriteLine(Encoding.UTF8.GetString(response));
}
return exitCode;
